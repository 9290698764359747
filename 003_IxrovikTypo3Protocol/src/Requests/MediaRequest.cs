using System.Text.Json.Serialization;

namespace Ixrovik.Typo3.Protocol.Requests;

// The one record every media command carries. Creating an asset needs a storage, a folder and a name;
// editing or removing one needs its file and the token it was shown. One shape, so the client sends one
// shape whatever it asks for, and the fields a command doesn't use are left out of the document.
public sealed record MediaRequest(
    string Operation,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MediaFolder? Folder,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Name,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? File,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Content,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Expect)
{
    /// <summary>
    /// These strings are written as the Operation value, so changing one changes what every factory
    /// sends.
    /// </summary>
    public const string Upload = "upload";
    public const string Replace = "replace";
    public const string Delete = "delete";

    // Upload takes no Expect because it carries no token: a new asset has no prior state.
    public static MediaRequest UploadOf(long storage, string identifier, string name, byte[] bytes)
        => new(Upload, new MediaFolder(storage, identifier), name, File: null, Base64(bytes), Expect: null);

    // Replace and delete both send the token the file was shown with as their expectation.
    public static MediaRequest ReplaceOf(long file, byte[] bytes, string token)
        => new(Replace, Folder: null, Name: null, file, Base64(bytes), new[] { token });

    /// <summary>
    /// Delete carries no Content, so only Operation, File and Expect are written.
    /// </summary>
    public static MediaRequest DeleteOf(long file, string token)
        => new(Delete, Folder: null, Name: null, file, Content: null, new[] { token });

    /// <summary>
    /// Content travels as a base64 string inside the JSON document; an empty array gives an empty
    /// string, which is still written.
    /// </summary>
    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes);
}
