namespace Quabetro.Hardware.Services.Nikon;

/// <summary>A Windows Portable-Devices device as the OS enumerates it, before it is opened.</summary>
internal sealed record WpdDeviceEntry(string PnpId, string FriendlyName, string Manufacturer, string Description);
