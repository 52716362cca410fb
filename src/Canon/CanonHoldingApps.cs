using System.Diagnostics;

namespace Quabetro.Hardware.Services.Canon;

/// <summary>Programmes en cours qui peuvent tenir le boîtier Canon et empêcher la session.</summary>
internal static class CanonHoldingApps
{
    /// <summary>Début du nom de processus → nom montré à l'opérateur.</summary>
    private static readonly (string Process, string Label)[] Known =
    [
        ("EOS Utility", "EOS Utility"),
        ("EOSUtility", "EOS Utility"),
        ("EOS Webcam Utility", "EOS Webcam Utility"),
        ("EOSWebcam", "EOS Webcam Utility"),
        ("Microsoft.Photos", "Photos de Windows (import)"),
        ("PhotosApp", "Photos de Windows (import)"),
        ("dslrBooth", "dslrBooth"),
    ];

    public static bool AnyRunning() => ListRunning().Count > 0;

    /// <summary>Noms des programmes en cours, sans doublon ; vide si la liste des processus est illisible.</summary>
    public static IReadOnlyList<string> ListRunning()
    {
        var found = new List<string>();
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string name;
                    try { name = process.ProcessName; }
                    catch { continue; }
                    foreach (var (prefix, label) in Known)
                        if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !found.Contains(label))
                            found.Add(label);
                }
            }
        }
        catch
        {
            // Liste des processus illisible : personne n'est désigné.
        }
        return found;
    }
}
