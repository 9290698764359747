/*
 * Delegates item-name proposals and invalid-item exception creation to a native adapter that is
 * requested on every call. InvalidItem returns the exception and leaves the throw to the caller.
 */
using System;
using Ixrovik.Content;
using Ixrovik.Content.Contracts;
using Newtonsoft.Json.Linq;

#nullable disable
namespace Ixrovik.Utils;

internal static class RestoreFormats
{
    private static INativeRestoreFormats Native => NativeAdapterAccess.Create<INativeRestoreFormats>("Native item restore formats");

    public static string ProposeValidItemName(string name)
    {
        return Native.ProposeValidItemName(name);
    }

    public static Exception InvalidItem(string message)
    {
        return Native.CreateInvalidItemException(message);
    }
}
