using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests
{
    /// <summary>
    /// One device-wide write to a translatable record: optionally its fields in a language.
    /// </summary>
    /// <remarks>
    /// The write phase of the two-phase edit protocol (<c>IXROVIK-EDIT-PROTOCOL.md</c>): a plan is
    /// always read first, and the device refuses the write — re-reading the record device-side, never
    /// trusting a length or a mtime — when <see cref="Expect"/> does not match, even for a single-byte
    /// mismatch. <paramref name="Fields"/> is optional. <c>Side</c> is deliberately not modelled.
    /// <para>
    /// <b>Envelope fields</b> (mirroring the request envelope):
    /// <list type="bullet">
    /// <item><description><see cref="Table"/> — the record's table, as named in the at-rest file's
    /// <c>&lt;table&gt;</c>.</description></item>
    /// <item><description><see cref="Uid"/> — the record's identity shared with the client; and for
    /// a page write the same file identity as the read-back.</description></item>
    /// <item><description><see cref="Expect"/> — the version tokens the device re-reads; on any
    /// mismatch the whole write is refused (<c>status</c>: <c>conflict</c>) and the refusal carries
    /// the fresh read of every record the expectation named.</description></item>
    /// <item><description><see cref="Fields"/> — the final field values, keyed by database
    /// column; <c>null</c> writes none.</description></item>
    /// </list></para>
    /// </remarks>
    /// <param name="Table">The record's table, as named in the at-rest file's <c>&lt;table&gt;</c>.</param>
    /// <param name="Uid">The record's identity shared with the client.</param>
    /// <param name="Language">TYPO3 sys_language_uid — a live language of the site. Fields write that
    /// language's translation only.</param>
    /// <param name="Expect">Version tokens the device re-reads; every one must still match
    /// all languages; on a mismatch the write is refused (<c>conflict</c>). Required: the
    /// protocol forbids blindness.</param>
    /// <param name="Fields">Final field values, keyed by database column; omitted or <c>null</c> writes none.</param>
    public sealed record LocalizeRequest(
        string Table,
        long Uid,
        int Language,
        IReadOnlyList<string> Expect,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, JsonNode?>? Fields = null);
}
