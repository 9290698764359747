using System.Net;

namespace Ixrovik.Server.Security;

/// <summary>
/// The one page frame every native auth page (sign-in, setup, password change, CMS sign-in steps)
/// renders into: a centred card with the shared form styles.
/// </summary>
internal static class AuthPageLayout
{
    private const string Styles = """
        body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;background:#f4f5f7;font-family:system-ui,-apple-system,"Segoe UI",sans-serif;color:#1d2330}
        main{background:#fff;border-radius:8px;box-shadow:0 2px 12px rgba(0,0,0,.08);padding:32px;width:100%;max-width:380px}
        h1{font-size:1.4rem;margin:0 0 8px}
        .lead{color:#5a6272;margin:0 0 16px}
        .alert{background:#fdecec;color:#a11b1b;border-radius:4px;padding:8px 12px}
        .field{display:flex;flex-direction:column;gap:4px;margin-bottom:12px}
        .field input{padding:8px;border:1px solid #c9ced8;border-radius:4px;font-size:1rem}
        .check{display:block;margin-bottom:12px}
        .button{display:block;width:100%;padding:10px;border-radius:4px;border:1px solid #c9ced8;background:#fff;text-align:center;text-decoration:none;color:inherit;font-size:1rem;cursor:pointer;box-sizing:border-box}
        .button.primary{background:#2f5bea;border-color:#2f5bea;color:#fff}
        .providers{display:flex;flex-direction:column;gap:8px;margin-bottom:12px}
        .divider{text-align:center;color:#8a91a0;margin:12px 0}
        footer{margin-top:16px;text-align:center;font-size:.9rem}
        """;

    /// <summary>
    /// The title is encoded here; the body and <paramref name="headExtra"/> are markup the caller
    /// has already encoded.
    /// </summary>
    public static string Render(string title, string body, string? headExtra = null)
        => $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
            <meta charset="utf-8" />
            <meta name="viewport" content="width=device-width, initial-scale=1" />
            <title>{WebUtility.HtmlEncode(title)}</title>
            {headExtra}
            <style>{Styles}</style>
            </head>
            <body>
            <main>
            {body}
            </main>
            </body>
            </html>
            """;
}
