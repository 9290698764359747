namespace Ixrovik.Server.ContentMounts.Settings;

/// <summary>
/// Bước tiếp theo của đăng nhập CMS — một URL để mở (<c>LinkUrl</c>), kèm CMS, nhãn và
/// trạng thái của luồng đăng nhập.
/// </summary>
internal sealed record StoreSignIn(string LinkUrl, string Cms, string Label, string State);
