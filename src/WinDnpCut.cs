using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Reads/sets the DNP QW410's cutter flag on Windows by editing the private block of the
/// print document's DEVMODE directly.
/// </summary>
internal static class WinDnpCut
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr handle);

    /// <summary>
    /// Sets the cut flag in the document's devmode.
    /// Returns the PREVIOUS flag (null if it could not be read)
    /// and null if applied==false.
    /// </summary>
    public static bool? Apply(PrintDocument doc, bool cut, out bool applied)
    {
        applied = false;
        IntPtr hDevmode = doc.PrinterSettings.GetHdevmode(doc.DefaultPageSettings);
        if (hDevmode == IntPtr.Zero) return null;
        try
        {
            IntPtr p = GlobalLock(hDevmode);
            if (p == IntPtr.Zero) return null;
            bool? previous;
            try
            {
                // DEVMODE size is dmSize plus dmDriverExtra, read from offsets 68 and 70; masking
                // with 0xFFFF keeps values above 32767 from going negative.
                int dmSize = (Marshal.ReadInt16(p, 68) & 0xFFFF) + (Marshal.ReadInt16(p, 70) & 0xFFFF);
                var buf = new byte[dmSize];
                Marshal.Copy(p, buf, 0, dmSize);
                previous = DnpPrivateDevmode.ReadCut(buf);
                // On failure nothing is written back, applied stays false and the settings are
                // left untouched.
                if (!DnpPrivateDevmode.SetCut(buf, cut)) return null;
                Marshal.Copy(buf, 0, p, dmSize);
            }
            finally
            {
                GlobalUnlock(hDevmode);
            }

            // The edited block must be handed back to both settings objects; changes to the locked
            // memory alone are not used by the print job.
            doc.PrinterSettings.SetHdevmode(hDevmode);
            doc.DefaultPageSettings.SetHdevmode(hDevmode);
            applied = true;
            return previous;
        }
        finally
        {
            // GetHdevmode returns a copy the caller owns, so it is freed on every path, including
            // after SetHdevmode.
            GlobalFree(hDevmode);
        }
    }
}
