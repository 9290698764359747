using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Web;

// -------------------------------------------------------------------------
// HttpCookie / HttpCookieCollection
// -------------------------------------------------------------------------

/// <summary>
/// Mutable cookie model used by classic <c>System.Web</c> code. Its values are passed to
/// <see cref="IResponseCookies.Append(string, string, Microsoft.AspNetCore.Http.CookieOptions)"/>
/// when the cookie is appended to a response.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Default <see cref="Path"/> is <c>"/"</c>.</item>
///   <item>Default <see cref="SameSite"/> is Lax.</item>
///   <item>Cookies in the response collection are appended when the response starts; cookies appended
///         after the response has started are dropped.</item>
///   <item><c>default(DateTime)</c> for <see cref="Expires"/> yields a session-scoped cookie
///         (no Expires attribute).</item>
/// </list>
/// </remarks>
public class HttpCookie
{
    public HttpCookie(string name, string value = "")
    {
        Name = name;
        Value = value;
        Path = "/";
        SameSite = SameSiteMode.Lax;
    }

    public string Name { get; set; }
    public string Value { get; set; }
    public DateTime Expires { get; set; }
    public bool HttpOnly { get; set; }
    public bool Secure { get; set; }
    public string? Path { get; set; }
    public string? Domain { get; set; }
    public SameSiteMode SameSite { get; set; }
}

/// <summary>
/// Insertion-ordered collection of <see cref="HttpCookie"/> objects.
/// The name indexer returns the first cookie whose name matches case-insensitively.
/// </summary>
public class HttpCookieCollection : List<HttpCookie>
{
    public new HttpCookie this[string name]
    {
        // Returns null when no cookie matches, despite the non-nullable return type.
        get { return this.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))!; }
    }

    public void Add(string name, string value)
    {
        Add(new HttpCookie(name, value));
    }

    public void Set(HttpCookie cookie)
    {
        ArgumentNullException.ThrowIfNull(cookie);
        // Removes every cookie with that name, case-insensitively, before adding, so Set leaves
        // exactly one entry.
        Remove(cookie.Name);
        Add(cookie);
    }

    public void Remove(string name)
    {
        RemoveAll(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public HttpCookie Get(string name) => this[name];

    public string[] AllKeys
    {
        // Names may repeat, since Add does not de-duplicate.
        get { return this.Select(c => c.Name).ToArray(); }
    }
}

/// <summary>
/// Thin classic-API shim around <see cref="Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider"/>.
/// Unknown extensions map to <c>application/octet-stream</c>.
/// </summary>
public static class MimeMapping
{
    /// <summary>
    /// Shared resolver instance.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider Provider = new();

    public static string GetMimeMapping(string fileName)
    {
        // Lookup is by the file name's extension; a null name is treated as empty, which falls
        // back to octet-stream.
        if (!Provider.TryGetContentType(fileName ?? string.Empty, out var mimeType))
        {
            return "application/octet-stream";
        }

        return mimeType;
    }
}

// -------------------------------------------------------------------------
// HttpFileCollectionBase / HttpPostedFileBase
// -------------------------------------------------------------------------

/// <summary>
/// Adapter from ASP.NET Core's <see cref="IFormFileCollection"/> to the
/// classic <c>HttpFileCollectionBase</c>.
/// </summary>
public class HttpFileCollectionBase
{
    private readonly Microsoft.AspNetCore.Http.HttpRequest _request;

    public HttpFileCollectionBase(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        _request = request;
    }

    private IFormFileCollection Form
    {
        get
        {
            // Also covers a null request (mock), returning an empty collection instead of
            // throwing.
            if (_request?.HasFormContentType != true)
            {
                IFormFileCollection empty = new FormFileCollection();
                return empty;
            }

            // Reading Form parses the body on first access and is cached by ASP.NET Core
            // afterwards.
            return _request.Form.Files;
        }
    }

    /// <summary>Number of uploaded files in this request.</summary>
    public int Count => Form.Count;

    /// <summary>Retrieves a file by its zero-based index.</summary>
    public HttpPostedFileBase this[int index] => new(Form[index]);

    /// <summary>Retrieves a file by field name.</summary>
    public HttpPostedFileBase? this[string name]
    {
        get
        {
            // GetFile returns the first file whose form field name matches.
            IFormFile? file = Form.GetFile(name);
            return file is null ? null : new HttpPostedFileBase(file);
        }
    }

    /// <summary>All field names present in the upload.</summary>
    public string[] AllKeys => Form.Select(f => f.Name).ToArray();
}

/// <summary>
/// Adapter from ASP.NET Core's <see cref="IFormFile"/> to the classic
/// <c>HttpPostedFileBase</c>.
/// </summary>
public class HttpPostedFileBase
{
    private readonly IFormFile _inner;

    public HttpPostedFileBase(IFormFile inner)
    {
        _inner = inner;
    }

    /// <summary>Original filename the client sent with the upload.</summary>
    public string FileName => _inner.FileName;

    /// <summary>Byte length of the uploaded file body.</summary>
    public int ContentLength => (int)_inner.Length;

    /// <summary>MIME type of the uploaded file as declared by the client.</summary>
    public string ContentType => _inner.ContentType;

    /// <summary>Readable stream of the file content.</summary>
    public Stream InputStream => _inner.OpenReadStream();

    /// <summary>Saves the file to the given server-side path.</summary>
    public void SaveAs(string filename)
    {
        using FileStream stream = File.Create(filename);
        // File.Create overwrites any existing file at the path.
        _inner.CopyTo(stream);
    }
}
