namespace Ixrovik.Typo3.Protocol.Requests
{
    /// <summary>
    /// A v2-native media folder — <see cref="Storage"/> and <see cref="Identifier"/> name the folder
    /// as the device does (a storage's uid within the serving device and a v1 combined
    /// identifier, minus the storage prefix, e.g. <c>/Sheets/2026-05/</c>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The family's <b>native command shapes</b>: parameterized, namespaced commands the device
    /// answers with its native view of the resource — the carrier of the
    /// card-response-as-invitation pattern, answering every command by disclosing forward
    /// commands (children, parent, back-up) so no listing shape is ever hardcoded, and of the
    /// end-to-end alignment analysis ("from his device"). v1 addresses folders by a client path
    /// (<see cref="MediaPath"/>); this is the device-native addressing, sitting beside it the
    /// way native join shapes sit beside path shapes, and v2's adapter commands will address
    /// folders the same way and return native views — so v1 resource paths are transitional,
    /// not the long-term addressing.
    /// </para>
    /// <para>
    /// <b>Why the name begins "media-":</b> a v1 TYPO3 folder identifier begins with the
    /// storage's <i>uid as an ASCII decimal string</i> and a colon (<c>2:/Sheets/</c>), and the
    /// <c>!</c> character is never part of such a prefix — so <c>2:/Sheets/</c> is an
    /// unambiguous v1 path while <c>!media-2::/Sheets/</c> is an unambiguous native reference,
    /// carried unchanged by v1 transports the way <c>!note-…</c> is. v2's device-native
    /// identifier scheme has type-named roots with no storage prefix, so the prefixed form
    /// selects the style; prefix-less references belong to v2 entirely, and at retirement every
    /// v1 seam is deleted wholesale.
    /// </para>
    /// </remarks>
    /// <param name="Storage">The storage's uid within the serving device (<c>sys_file_storage</c>.uid).</param>
    /// <param name="Identifier">The folder's v1 identifier within the storage — leading and
    /// trailing slash as the device gives it (<c>/Sheets/2026-05/</c>).</param>
    public sealed record MediaFolder(long Storage, string Identifier);
}
