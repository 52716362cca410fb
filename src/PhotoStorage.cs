namespace Quabetro.Hardware.Services;

/// <summary>
/// Storage for a session's photos on a folder the operator picks, usually on a removable drive.
///
/// A path is revalidated here before anything is written: it must be rooted and must already
/// exist. File and event names are single path segments. <see cref="Browse"/> moves around the
/// tree without writing, answers <c>Listing.Error</c> rather than throwing, and backs the folder picker.
/// </summary>
public static class PhotoStorage
{
    /// <summary>One drive or folder in a listing.</summary>
    public sealed record Entry(string Name, string Path, string? Detail = null);

    public sealed record Listing(
        bool Ok,
        string? Path,
        string? Parent,
        IReadOnlyList<Entry> Entries,
        string? Error = null);

    /// <summary>
    /// Drives to offer: ready volumes other than network, optical and RAM drives. The root of
    /// <c>Environment.GetFolderPath(SpecialFolder.Windows)</c> is compared so the boot drive is flagged.
    /// </summary>
    public sealed record Volume(
        string Root,
        string? Label,
        long FreeBytes,
        long TotalBytes,
        bool Removable,
        bool System);

    public static IReadOnlyList<Volume> Volumes()
    {
        try
        {
            // An empty string here means no drive gets flagged as the system drive, since the
            // comparison below requires a non-empty root.
            var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
            var volumes = new List<Volume>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // An empty card reader or an unformatted card is skipped.
                    if (!drive.IsReady)
                        continue;
                    // Skipping these leaves fixed, removable and unknown drive types in the list.
                    switch (drive.DriveType)
                    {
                        case DriveType.NoRootDirectory:
                        case DriveType.Network:
                        case DriveType.CDRom:
                        case DriveType.Ram:
                            continue;
                    }
                    var root = drive.RootDirectory.FullName;
                    volumes.Add(new Volume(
                        root,
                        string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel,
                        drive.AvailableFreeSpace,
                        drive.TotalSize,
                        drive.DriveType == DriveType.Removable,
                        !string.IsNullOrEmpty(systemRoot)
                            && string.Equals(root, systemRoot, StringComparison.OrdinalIgnoreCase)));
                }
                catch
                {
                    // One drive we cannot read must not take the picker down with it.
                }
            }
            return volumes;
        }
        catch
        {
            // No drives rather than an error.
            return Array.Empty<Volume>();
        }
    }

    /// <summary>
    /// With no path, lists the ready drives with their free space; otherwise the visible
    /// subfolders of the path, sorted by name.
    /// </summary>
    public static Listing Browse(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // Free space is shown in whole gibibytes, rounded down: 1,610,612,736 free bytes
                // shows as 1.
                var drives = DriveInfo.GetDrives()
                    .Where(d => d.IsReady)
                    .Select(d => new Entry(
                        string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.Name : $"{d.VolumeLabel} ({d.Name.TrimEnd('\\', '/')})",
                        d.RootDirectory.FullName,
                        $"{d.AvailableFreeSpace / (1024L * 1024 * 1024)} Go libres"))
                    .ToList();
                return new Listing(true, null, null, drives);
            }
            // A relative path resolves against the process's current directory, so the listing may
            // not be where the operator expects.
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            if (!dir.Exists)
                return new Listing(false, dir.FullName, null, Array.Empty<Entry>(), "Dossier introuvable.");
            // Null at a drive root, which is how the picker knows there is nothing above.
            var parent = dir.Parent?.FullName;
            var entries = dir.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(d => new Entry(d.Name, d.FullName))
                .ToList();
            return new Listing(true, dir.FullName, parent, entries);
        }
        catch (Exception error)
        {
            // Any failure, including access denied on a folder, comes back as a listing with the
            // exception message and no entries.
            return new Listing(false, path, null, Array.Empty<Entry>(), error.Message);
        }
    }

    /// <summary>
    /// Proves the folder exists and accepts a write by writing and then deleting a probe file.
    /// </summary>
    public static (bool Ok, string? Error) Check(string? root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            return (false, "Chemin de dossier invalide.");
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full))
                return (false, "Dossier introuvable.");
            // A fresh GUID name keeps the probe from colliding with an existing file or with a
            // probe left by an earlier run.
            var probe = Path.Combine(full, $".quabetro-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return (true, null);
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "Écriture refusée dans ce dossier — choisissez-en un autre.");
        }
        catch (Exception error)
        {
            return (false, error.Message);
        }
    }

    private const string EventRoot = ".";
    private const string ManifestName = "manifest.json";

    private static readonly HashSet<string> AllowedSubfolders = new(StringComparer.Ordinal)
    {
        "originals", "finals", "gif", "video", "voice",
    };

    /// <summary>
    /// <paramref name="containedSource"/> is a file already on this machine (a capture) to copy;
    /// <paramref name="bytes"/> is content that was never a file (the render PNG, the manifest).
    /// Exactly one is used.
    /// </summary>
    public static (bool Ok, string? Path, string? Error) Export(
        string root,
        string eventFolder,
        string subfolder,
        string fileName,
        string? containedSource,
        byte[]? bytes)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            return (false, null, "Dossier de stockage invalide.");
        var eventName = SafeSegment(eventFolder);
        var file = SafeSegment(fileName);
        if (eventName is null || file is null)
            return (false, null, "Nom de dossier ou de fichier invalide.");
        // The manifest is the only thing written outside a named subfolder, and it goes at the
        // event root; nothing else may name its own path.
        var atRoot = subfolder == EventRoot;
        // "." is accepted only together with the manifest name; any other subfolder must be one of
        // the fixed names, compared case-sensitively.
        if (atRoot ? file != ManifestName : subfolder is null || !AllowedSubfolders.Contains(subfolder))
            return (false, null, "Sous-dossier inconnu.");
        if (containedSource is null && bytes is null)
            return (false, null, "Rien à écrire.");
        try
        {
            var full = Path.GetFullPath(root);
            if (!Directory.Exists(full))
                return (false, null, "Dossier de stockage introuvable — clé ou disque débranché ?");
            // The event and file names have passed SafeSegment, and subfolder is either "." or a
            // fixed name, so the destination stays inside root.
            var directory = atRoot ? Path.Combine(full, eventName) : Path.Combine(full, eventName, subfolder!);
            Directory.CreateDirectory(directory);
            var dest = Path.Combine(directory, file);
            // Write through a sibling temp name; copying straight at the destination would
            // leave a half-written image behind a name that reads as finished if the card
            // disappears mid-copy.
            var temp = dest + ".part";
            try
            {
                if (containedSource is not null)
                    File.Copy(containedSource, temp, overwrite: true);
                else
                    File.WriteAllBytes(temp, bytes!);
                // The destination name appears only once the content is complete; an existing file
                // of that name is replaced.
                File.Move(temp, dest, overwrite: true);
            }
            catch
            {
                // Cleanup is best effort; the original exception is rethrown below rather than one
                // from the delete.
                try
                {
                    File.Delete(temp);
                }
                catch
                {
                }
                throw;
            }
            return (true, dest, null);
        }
        catch (Exception error)
        {
            // Callers get the exception message instead of an exception, the same way Browse and
            // Check report failures.
            return (false, null, error.Message);
        }
    }

    private static string? SafeSegment(string? raw)
    {
        // Surrounding whitespace is dropped, so " photo.jpg " is stored as "photo.jpg".
        var value = raw?.Trim();
        // "." and ".." would point at the same or parent folder instead of naming a new segment.
        if (string.IsNullOrEmpty(value) || value == "." || value == "..")
            return null;
        if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return null;
        // Separators and ':' are rejected explicitly as well, because the invalid-character set
        // differs between operating systems.
        if (value.Contains('/') || value.Contains('\\') || value.Contains(':'))
            return null;
        return value;
    }
}
