/*
 * Finds a layout's device by id, returning the first match in list order, or null when none
 * matches.
 */
namespace Ixrovik.Utils;

public static class LayoutDocumentDevices
{
    public static Ixrovik.Content.Layout.Model.DeviceLayout? GetDevice(
        this Ixrovik.Content.Layout.Model.LayoutDocument document,
        Guid id)
    {
        return document.Devices.FirstOrDefault(device => device.DeviceId == id);
    }
}
