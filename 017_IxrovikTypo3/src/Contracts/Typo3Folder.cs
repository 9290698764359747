using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Ixrovik.Typo3.Contracts;

/// <summary>
/// One folder of the TYPO3 installation, addressed by the storage uid and the folder identifier,
/// <c>3:/homepage/images/</c>.
/// </summary>
/// <remarks>
/// <para>
/// The identifier is the folder identifier of TYPO3's own FAL model: it starts and ends with a slash,
/// and the root is <c>/</c>. The separator between storage and identifier is <c>:</c>.
/// </para>
/// <para>
/// Beyond the parts this asserts only that the storage is a positive uid and that the spelling is no
/// longer than <see cref="MaxSpelling"/>. Whether the folder exists is not checked here.
/// </para>
/// </remarks>
internal sealed record Typo3Folder
{
    /// <summary>
    /// The longest spelling <c>storage:identifier</c> that is accepted.
    /// </summary>
    public const int MaxSpelling = 128;

    private Typo3Folder(long storage, string identifier)
    {
        Storage = storage;
        Identifier = identifier;
    }

    /// <summary>The FAL storage uid.</summary>
    public long Storage { get; }

    /// <summary>The folder identifier inside the storage: leading and trailing slash, <c>/</c> for the root.</summary>
    public string Identifier { get; }

    /// <summary>Whether this folder is a storage root: identifier <c>/</c>.</summary>
    public bool IsRoot => this.Identifier == '/'.ToString();

    /// <summary>The last component of the identifier: its name in the folder above it, <c>null</c> at a root.</summary>
    public string? Name
        => this.IsRoot ? null : this.Identifier.TrimEnd('/')[(this.Identifier.TrimEnd('/').LastIndexOf('/') + 1)..];

    /// <summary>The enclosing folder, <c>null</c> at a root. Syntactic: no access to TYPO3 involved.</summary>
    public Typo3Folder? Parent
    {
        get
        {
            if (this.IsRoot)
                return null;
            var trimmed = this.Identifier.TrimEnd('/');
            // Keeps everything up to and including the slash before the last component, so
            // /homepage/images/ gives /homepage/, and /homepage/ gives the root /.
            return new Typo3Folder(this.Storage, trimmed[..(trimmed.LastIndexOf('/') + 1)]);
        }
    }

    /// <summary>
    /// The folder of <paramref name="storage"/> with <paramref name="identifier"/>, or <c>null</c> when the
    /// storage uid is not positive, the spelling is not a folder identifier, or the whole spelling exceeds
    /// <see cref="MaxSpelling"/>.
    /// </summary>
    public static Typo3Folder? Of(long storage, string identifier)
    {
        // Builds the folder only when the storage is positive and the identifier is well formed,
        // leaving the length check to the next step.
        var folder = storage > 0 && IsIdentifier(identifier) ? new Typo3Folder(storage, identifier) : null;
        // Rejects a spelling over MaxSpelling after building it, since the length counts the
        // storage digits too: storage 3 with a 126-character identifier gives 128 and passes, 127
        // gives 129 and fails.
        return folder is { } ok && ok.ToString().Length <= Typo3Folder.MaxSpelling ? ok : null;
    }

    /// <summary>
    /// The folder containing the file with <paramref name="fileIdentifier"/> (TYPO3's own file identifier,
    /// split after its last slash), or <c>null</c> when that is not a file identifier with a folder in it.
    /// Syntactic: the file need not exist.
    /// </summary>
    public static Typo3Folder? OfFile(long storage, string? fileIdentifier)
        => fileIdentifier is ['/', .., not '/']
            ? Typo3Folder.Of(storage, fileIdentifier[..(fileIdentifier.LastIndexOf('/') + 1)])
            : null;

    /// <summary>
    /// Reads the spelling <c>storage:identifier</c>.
    /// </summary>
    /// <remarks>
    /// The storage must be its canonical spelling: non-empty ASCII digits without a leading zero.
    /// </remarks>
    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out Typo3Folder? folder)
    {
        folder = null;
        var separator = text?.IndexOf(':') ?? -1;
        // Covers null text, text without a colon, and an empty storage before the colon.
        if (separator <= 0)
            return false;
        // Splits at the first colon only, so any later colon stays part of the identifier, where
        // IsIdentifier judges it.
        var storage = text![..separator];
        // The leading-zero and ASCII-digit checks come before long.TryParse so that 03:/ and
        // signed or spaced storages fail, which gives each folder one spelling; a uid beyond
        // long.MaxValue fails TryParse.
        if (storage[0] is not '0' && storage.All(char.IsAsciiDigit)
            && long.TryParse(storage, NumberStyles.None, CultureInfo.InvariantCulture, out var uid)
            && Typo3Folder.Of(uid, text[(separator + 1)..]) is { } parsed)
        {
            folder = parsed;
            return true;
        }
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
        => FormattableString.Invariant($"{this.Storage}:{this.Identifier}");

    /// <summary>
    /// A TYPO3 folder identifier: a slash, then any number of components each ending in a slash (so the
    /// string ends in one), nothing else. <c>//</c>, <c>/./</c>, <c>/../</c>, backslash and control
    /// characters are excluded, so one folder has one spelling.
    /// </summary>
    private static bool IsIdentifier([NotNullWhen(true)] string? identifier)
        => identifier is [.., '/'] && identifier[0] is '/'
            && !identifier.Contains("//", StringComparison.Ordinal)
            && !identifier.Contains("/../", StringComparison.Ordinal)
            && !identifier.Contains("/./", StringComparison.Ordinal)
            && !identifier.Contains('\\')
            && !identifier.Any(char.IsControl);
}
