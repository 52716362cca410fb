/*
 * Lists the devices that Windows Portable Devices reports, each with its friendly name,
 * manufacturer and description, and sorts them by brand with case-insensitive substring tests.
 * Device IDs come from a two-call pattern: the first call, with no buffer, returns the count, and
 * the second fills an array of string pointers, which this code frees one by one and then as a
 * whole.
 */
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Nikon;

/// <summary>Les appareils que Windows Portable Devices voit, avant toute ouverture.</summary>
internal static class WpdInventory
{
    public static IReadOnlyList<WpdDeviceEntry> Enumerate()
    {
        var manager = WpdClsid.Create<IPortableDeviceManager>(WpdClsid.PortableDeviceManager);
        manager.RefreshDeviceList();
        uint count = 0;
        // A null buffer asks only for the number of devices.
        Check(manager.GetDevices(0, ref count), "inventaire des appareils");
        if (count == 0) return [];
        // One pointer per device: three devices in a 64-bit process take 24 bytes.
        var ids = Marshal.AllocCoTaskMem((int)count * nint.Size);
        try
        {
            Check(manager.GetDevices(ids, ref count), "inventaire des appareils");
            var devices = new List<WpdDeviceEntry>((int)count);
            for (var i = 0; i < count; i++)
            {
                var slot = Marshal.ReadIntPtr(ids, i * nint.Size);
                var id = Marshal.PtrToStringUni(slot) ?? "";
                // Each ID string is released as soon as it is copied; the pointer array itself is
                // freed in the finally block.
                Marshal.FreeCoTaskMem(slot);
                devices.Add(new WpdDeviceEntry(id,
                    Read(manager.GetDeviceFriendlyName, id),
                    Read(manager.GetDeviceManufacturer, id),
                    Read(manager.GetDeviceDescription, id)));
            }
            return devices;
        }
        finally
        {
            Marshal.FreeCoTaskMem(ids);
        }
    }

    public static bool IsNikon(WpdDeviceEntry device) => Names(device, "nikon");

    public static bool IsCanon(WpdDeviceEntry device) => Names(device, "canon");

    public static bool IsSony(WpdDeviceEntry device) => Names(device, "sony");

    /// <summary>Le nom de l'appareil sans le mot de la marque qui l'ouvre : « Nikon Z 6 » → « Z 6 ».</summary>
    public static string ModelName(WpdDeviceEntry device)
    {
        var name = (device.FriendlyName.Length > 0 ? device.FriendlyName : device.Description).Trim();
        // The brand must be followed by a space, so « NikonZ6 » comes back unchanged.
        foreach (var brand in new[] { "Nikon", "Canon", "Sony" })
            if (name.StartsWith(brand + " ", StringComparison.OrdinalIgnoreCase))
                return name[(brand.Length + 1)..].Trim();
        return name;
    }

    private static bool Names(WpdDeviceEntry device, string brand) =>
        device.Manufacturer.Contains(brand, StringComparison.OrdinalIgnoreCase)
        || device.FriendlyName.Contains(brand, StringComparison.OrdinalIgnoreCase)
        || device.Description.Contains(brand, StringComparison.OrdinalIgnoreCase);

    private delegate int StringRead(string pnpId, nint buffer, ref uint length);

    /// <summary>Lecture en deux temps (taille, puis texte) ; "" quand l'appareil ne répond pas.</summary>
    private static string Read(StringRead read, string id)
    {
        uint length = 0;
        // The first call passes a null buffer to learn the length in characters; a failing code or
        // an empty value yields "".
        if (read(id, 0, ref length) < 0 || length == 0) return "";
        // Two bytes per UTF-16 character.
        var buffer = Marshal.AllocCoTaskMem((int)length * 2);
        try
        {
            return read(id, buffer, ref length) < 0 ? "" : Marshal.PtrToStringUni(buffer) ?? "";
        }
        finally
        {
            Marshal.FreeCoTaskMem(buffer);
        }
    }

    private static void Check(int hr, string step)
    {
        if (hr < 0) throw new WpdException(step, hr);
    }
}
