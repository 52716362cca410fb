using System.Reflection;
using System.Runtime.InteropServices;

namespace Quabetro.Hardware.Services.Canon;

/// <summary>
/// Trouve EDSDK.dll sans l'initialiser : dossier de l'application (ou son sous-dossier EDSDK),
/// sinon la recherche ordinaire des bibliothèques natives.
/// </summary>
internal static class EdsLoader
{
    /// <summary>Dossier où le module a été trouvé, null tant qu'il ne l'a pas été.</summary>
    public static string? DllDirectory { get; private set; }

    public static bool TryPrepare(out string? reason)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "EDSDK") })
        {
            if (!File.Exists(Path.Combine(dir, EdsNative.DllName))) continue;
            DllDirectory = dir;
            // Les DLL dont dépend EDSDK.dll sont cherchées dans son dossier.
            if (OperatingSystem.IsWindows()) EdsNative.SetDllDirectory(dir);
            break;
        }
        if (!NativeLibrary.TryLoad(EdsNative.DllName, Assembly.GetExecutingAssembly(), null, out _))
        {
            reason = "Module Canon introuvable dans l’installation — réinstallez Quabetro.";
            return false;
        }
        reason = null;
        return true;
    }
}
