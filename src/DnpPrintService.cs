using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Impression via l'API de base de .NET : <c>PrintDocument</c> +
/// <c>PrinterSettings</c>, imprimante désignée par nom exact. Pour les pilotes qui l'exposent, la
/// découpe est réglée par le PrintTicket ou par la partie privée du DevMode DNP.
/// </summary>
public sealed class DnpPrintService : IPrintService
{
    private static readonly TimeSpan InventoryCacheTtl = TimeSpan.FromMinutes(5);

    private const double HundredthsPerMm = 3.937007874015748;

    private readonly ILogger<DnpPrintService> _logger;

    /// <summary>
    /// Imprimante forcée par la variable d'environnement <c>HARDWARE_PRINTER</c> ; elle passe avant
    /// toute sélection automatique.
    /// </summary>
    private readonly string? _configuredPrinter;
    private IReadOnlyList<PrinterInventoryRow>? _inventoryCache;
    private DateTime _inventoryCacheAt;

    // Cache court du nom par défaut : sans lui, /api/health le recherchait à chaque sondage
    // via PrinterSettings().
    private string? _defaultPrinter;
    private DateTime _defaultPrinterAt;

    // Verrou du cache d'inventaire.
    private readonly object _inventoryGate = new();

    public DnpPrintService(ILogger<DnpPrintService> logger)
    {
        _logger = logger;
        var env = Environment.GetEnvironmentVariable("HARDWARE_PRINTER")?.Trim();
        _configuredPrinter = string.IsNullOrWhiteSpace(env) ? null : env;
    }

    public Task<PrintResult> PrintAsync(string imagePath, int copies, string? printer = null,
        PrintAlignment? alignment = null, PrintMedia? media = null,
        CancellationToken cancellationToken = default)
    {
        static string Job() => Guid.NewGuid().ToString("N")[..12];
        var jobId = Job();

        var inventory = LoadPrinterInventory();
        var printerName = string.IsNullOrWhiteSpace(printer) ? ResolveDefaultPrinter(inventory) : printer.Trim();
        var align = (alignment ?? PrintAlignment.Identity).Clamped();

        if (string.IsNullOrWhiteSpace(printerName))
        {
            // An empty name may come from a stale cache (printer installed in the last five
            // minutes), so one forced enumeration is tried before reporting that no printer
            // exists.
            inventory = LoadPrinterInventory(forceRefresh: true);
            printerName = string.IsNullOrWhiteSpace(printer) ? ResolveDefaultPrinter(inventory) : printer.Trim();
        }
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return Task.FromResult(new PrintResult(false, jobId,
                "Aucune imprimante installée sur cette machine.",
                null, null));
        }
        if (!File.Exists(imagePath))
        {
            var shown = PrintImageSource.Describe(imagePath);
            _logger.LogWarning("[print] fichier introuvable job={JobId} path={Path}", jobId, shown);
            return Task.FromResult(new PrintResult(false, jobId, "Fichier introuvable : " + shown, null, null));
        }

        PrinterInventoryRow? meta;
        printerName = ResolvePrinterName(printerName, inventory, out meta);
        // A missing inventory row or a queue that PrinterSettings rejects both suggest the cache
        // is out of date; the name is resolved once more against a fresh list.
        if (meta == null || !PrinterSettingsLooksValid(printerName))
        {
            inventory = LoadPrinterInventory(forceRefresh: true);
            printerName = ResolvePrinterName(printerName, inventory, out meta);
        }

        // Le spouleur refuse de soumettre à une imprimante signalée hors ligne (WorkOffline,
        // courant après une veille machine). On tente de la remettre en ligne avant de soumettre —
        // best effort : sans les droits suffisants l'état reste tel quel.
        if (meta?.Offline == true)
        {
            bool cleared;
            try { cleared = WinPrinterProbe.TryClearWorkOffline(printerName); }
            catch (Exception ex) { _logger.LogDebug(ex, "[print] remise en ligne impossible printer={Printer}", printerName); cleared = false; }
            _logger.LogWarning("[print] imprimante marquée hors ligne (veille ?) job={JobId} printer={Printer} — tirage envoyé quand même, remise en ligne {Cleared}",
                jobId, printerName, cleared ? "faite" : "refusée (droits)");
        }

        var model = meta?.DriverName;
        if (string.IsNullOrWhiteSpace(model))
            model = printerName;

        // GDI+ doit tourner en STA : on dédie un thread pour les appels System.Drawing.Printing.
        var tcs = new TaskCompletionSource<PrintResult>();
        var thread = new Thread(() =>
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Le fichier est lu d'un coup : l'appelant peut le supprimer ou le remplacer
                // juste après la mise en file.
                var printBytes = File.ReadAllBytes(imagePath);
                using var imageStream = new MemoryStream(printBytes);
                using var image = Image.FromStream(imageStream);
                using var doc = new PrintDocument();
                doc.PrinterSettings.PrinterName = printerName;
                // Copies is a short and drivers expect a sane range, so any request is held
                // between 1 and 99; zero or negative counts print once.
                doc.PrinterSettings.Copies = (short)Math.Clamp(copies, 1, 99);
                doc.DocumentName = "Quabetro-" + jobId;
                doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                doc.OriginAtMargins = false;

                // Checked after setting PrinterName, because an unknown name only shows up here;
                // the cache is dropped so the next call enumerates again.
                if (!doc.PrinterSettings.IsValid)
                {
                    InvalidatePrinterInventory();
                    var ids = string.Join(", ", inventory.Select(p => p.Name));
                    var message = string.IsNullOrEmpty(ids)
                        ? $"Imprimante introuvable : « {printerName} ». Aucune imprimante installée sur cette machine."
                        : $"Imprimante introuvable : « {printerName} ». Disponibles : {ids}.";
                    tcs.SetResult(new PrintResult(false, jobId, message, printerName, model));
                    return;
                }

                // Format : la feuille choisie dans les options du job, sinon le format par défaut du
                // driver ; l'orientation suit l'image.
                var paper = ApplyMedia(doc, image, media);

                doc.PrintPage += (_, e) =>
                {
                    if (e.Graphics == null)
                    {
                        e.HasMorePages = false;
                        return;
                    }

                    // Les marges matérielles décalent l'origine : on les retranche pour travailler
                    // dans le repère de la feuille.
                    var bounds = e.MarginBounds;
                    // Subtracting the hard margins moves drawing back to the sheet's corner;
                    // without it every print would be shifted by the printer's unprintable edge.
                    var originX = -e.PageSettings.HardMarginX;
                    var originY = -e.PageSettings.HardMarginY;

                    // Fit factor keeps the whole image inside the margin box. Example: box 600x400
                    // hundredths, image 1800x1200 px gives min(0.333, 0.333) = 0.333, so the
                    // picture is drawn 600x400 before the alignment scale is applied.
                    var fit = Math.Min(bounds.Width / (float)image.Width, bounds.Height / (float)image.Height);
                    var scale = fit * (float)(align.ScalePct / 100.0);
                    var w = image.Width * scale;
                    var h = image.Height * scale;
                    // Offsets come in millimetres and Graphics works in hundredths of an inch
                    // here: 2 mm × 3.937 ≈ 7.9 hundredths.
                    var dx = (float)(align.OffsetXmm * HundredthsPerMm);
                    var dy = (float)(align.OffsetYmm * HundredthsPerMm);
                    var x = originX + bounds.X + (bounds.Width - w) / 2f + dx;
                    var y = originY + bounds.Y + (bounds.Height - h) / 2f + dy;

                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    e.Graphics.DrawImage(image, x, y, w, h);
                    e.HasMorePages = false;
                };

                doc.Print();
                _logger.LogInformation("[print] job={JobId} copies={Copies} printer={Printer} paper={Paper} align={Align} path={Path}",
                    jobId, copies, printerName, paper, align.ToString(), imagePath);
                tcs.SetResult(new PrintResult(true, jobId, null, printerName, model));
            }
            catch (Exception ex)
            {
                InvalidatePrinterInventory();
                _logger.LogError(ex, "[print] failed job={JobId}", jobId);
                // TrySetResult, because a result may already have been set before the exception
                // was raised.
                tcs.TrySetResult(new PrintResult(false, jobId, ex.Message, printerName, model));
            }
        });
        if (OperatingSystem.IsWindows())
            thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();

        // Only the wait is cancelled: once the STA thread has called Print, the job still reaches
        // the spooler even if the caller gives up.
        return tcs.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Résout le nom voulu contre l'inventaire Windows (correspondance tolérante) puis, si
    /// l'imprimante choisie est un doublon hors ligne, la jumelle en ligne.
    /// </summary>
    private string ResolvePrinterName(string printerName, IReadOnlyList<PrinterInventoryRow> inventory, out PrinterInventoryRow? meta)
    {
        var candidates = inventory.Select(p => p.Candidate);
        var resolved = PrinterNameMatcher.ResolveWithFallback(printerName, candidates);
        if (resolved != null)
            resolved = PrinterNameMatcher.PreferOnlineTwin(resolved, inventory.Select(p => p.Candidate));

        if (resolved != null && resolved != printerName)
        {
            _logger.LogInformation("[print] imprimante « {Wanted} » → « {Resolved} »", printerName, resolved);
            printerName = resolved;
        }

        meta = inventory.FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase));
        return printerName;
    }

    /// <summary>
    /// Vrai quand l'imprimante est une file utilisable selon <c>PrinterSettings.IsValid</c> ;
    /// toute exception vaut faux.
    /// </summary>
    private static bool PrinterSettingsLooksValid(string printerName)
    {
        try
        {
            var ps = new PrinterSettings { PrinterName = printerName };
            return ps.IsValid;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Applique le format du job sur le document — la feuille choisie dans les options gagne, sinon
    /// le format par défaut du driver — et impose l'orientation du tirage d'après l'image.
    /// Retourne le libellé de ce qui sort, pour le log du tirage.
    /// </summary>
    private string ApplyMedia(PrintDocument doc, Image image, PrintMedia? media)
    {
        var paperSizes = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
        var withNames = paperSizes.Select(s => new PaperOption(s.PaperName ?? "", s.Width, s.Height)).ToList();

        var def = doc.DefaultPageSettings.PaperSize;
        var defaultPaper = new PaperOption(def.PaperName ?? "", def.Width, def.Height);
        var picked = PaperMatcher.Pick(withNames, media, defaultPaper);
        var paper = "défaut driver";
        // Record equality on name and both dimensions: the driver default is kept untouched and
        // only labelled.
        if (picked != null && picked == defaultPaper)
            paper = picked.Name + " (défaut driver)";
        else if (picked != null)
        {
            // Match strict nom + dimensions : si le driver expose deux feuilles au même nom aux
            // dimensions différentes, on prend la bonne et non la première venue.
            var i = withNames.IndexOf(picked);
            doc.DefaultPageSettings.PaperSize = paperSizes[i];
            paper = picked.Name;
        }
        else if (media != null && !string.IsNullOrWhiteSpace(media.Paper))
        {
            _logger.LogWarning("[print] aucun format du driver pour paper={Paper} layout={Layout} — format par défaut gardé. Formats proposés : {Sizes}",
                media.Paper, media.Layout ?? "single", string.Join(", ", withNames.Select(o => $"{o.Name} ({o.Width}x{o.Height})")));
        }
        var effective = doc.DefaultPageSettings.PaperSize;
        // Orientation is decided after the final paper size is known, since a newly chosen sheet
        // can change which way the image fits best.
        doc.DefaultPageSettings.Landscape = PaperMatcher.NeedsLandscape(image.Width, image.Height, effective.Width, effective.Height);

        // Une feuille déjà coupée par le pilote n'a pas besoin de réglage de découpe.
        if (PaperMatcher.UsesPhotoSheet(media) && !PaperMatcher.IsCutVariant(effective.PaperName ?? ""))
        {
            // Both cut paths run in turn; each returns an empty string when it sets nothing, so
            // the log label only gains what actually changed.
            paper += ApplyDriverCut(doc, media);   // PrintTicket du pilote
            paper += ApplyDnpCut(doc, media);      // DNP : DevMode privé
        }
        return paper;
    }

    /// <summary>
    /// Règle la découpe par la partie privée du DevMode des pilotes DNP (2 pouces pour les
    /// bandelettes, aucune sinon). Retourne le libellé à ajouter au log du tirage, vide si rien
    /// n'a été réglé.
    /// </summary>
    private string ApplyDnpCut(PrintDocument doc, PrintMedia? media)
    {
        var printerName = doc.PrinterSettings.PrinterName;
        string? driverName;
        try
        {
            driverName = WinPrinterProbe.ReadPrinter(printerName)?.DriverName;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[print] pilote illisible printer={Printer}", printerName);
            return string.Empty;
        }
        if (!DnpPrivateDevmode.IsDnpDriver(driverName)) return string.Empty;

        var twoUp = PaperMatcher.IsTwoUp(media);
        try
        {
            // previous is null when the former cut setting could not be read, which the label
            // shows as "?".
            var previous = WinDnpCut.Apply(doc, twoUp, out var capabilityRecognized);
            if (!capabilityRecognized)
            {
                _logger.LogWarning("[print] découpe DNP non réglée : partie privée du pilote « {Driver} » non reconnue printer={Printer}",
                    driverName, printerName);
                return string.Empty;
            }
            return $" · découpe DNP {(twoUp ? "2 pouces" : "aucune")} (avant : {(!previous.HasValue ? "?" : previous.Value ? "2 pouces" : "aucune")})";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[print] découpe DNP non réglée printer={Printer}", printerName);
            return string.Empty;
        }
    }

    /// <summary>
    /// Découpe réglée par le PrintTicket du pilote (format coupé ou option de découpe). Best
    /// effort : à défaut, le tirage part avec les préférences d'impression.
    /// </summary>
    private string ApplyDriverCut(PrintDocument doc, PrintMedia? media)
    {
        var twoUp = PaperMatcher.IsTwoUp(media);
        var outcome = WinPrintTicket.ApplyCut(doc, doc.PrinterSettings.PrinterName, twoUp);
        if (outcome == null)
        {
            if (twoUp)
            {
                _logger.LogWarning("[print] bandelettes sans découpe : le pilote de {Printer} ne propose ni format coupé ni option de découpe lisible — la feuille sort entière",
                    doc.PrinterSettings.PrinterName);
            }
            return string.Empty;
        }
        if (!outcome.Applied)
        {
            _logger.LogWarning("[print] découpe du pilote non réglée ({Reason}) — le tirage part avec les préférences d'impression",
                outcome.Message);
            return string.Empty;
        }
        return " · " + outcome.Message;
    }

    public PrinterList ListPrinters()
    {
        try
        {
            var inventory = LoadPrinterInventory(forceRefresh: true);
            var selected = ResolveDefaultPrinter(inventory);

            var list = inventory
                .Select(p => new PrinterDevice(
                    p.Name,
                    string.Equals(p.Name, selected, StringComparison.OrdinalIgnoreCase) || p.IsDefault,
                    p.Status,
                    p.Offline,
                    p.Transport))
                .ToList();

            if (!string.IsNullOrWhiteSpace(selected))
            {
                // Une seule désignation visible : l'imprimante sélectionnée, pas l'imprimante Windows.
                list = list
                    .Select(p => p with { IsDefault = string.Equals(p.Name, selected, StringComparison.OrdinalIgnoreCase) })
                    .ToList();
            }

            return new PrinterList(
                true,
                list,
                selected,
                list.Count == 0
                    ? "Aucune imprimante installée. Ajoutez-en une dans Paramètres Windows (USB, Wi‑Fi ou Print to PDF), puis actualisez."
                    : null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[print] printer enumeration failed");
            return new PrinterList(false, Array.Empty<PrinterDevice>(), null, ex.Message);
        }
    }

    /// <summary>
    /// Diagnostic pour l'écran d'admin : spouleur, pilote, transport, papier offert et jobs de la
    /// file. Entièrement de la lecture ; les codes d'état sont traduits en phrases exploitables.
    /// </summary>
    public PrinterDiagnosis Diagnose(string? printer, IReadOnlyList<PrintMedia> media)
    {
        var name = string.IsNullOrWhiteSpace(printer) ? ResolveDefaultPrinter() : printer.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return new PrinterDiagnosis(true, null, false, false, null, null, null, null, null, null, null,
                "Aucune imprimante installée sur cette machine.");

        // Each read goes through Safe so one failing source leaves its field null instead of
        // failing the whole diagnosis.
        var spooler = Safe(() => WinPrinterProbe.ReadPrinter(name), "spouleur", name);
        // A null spooler read means the queue cannot be reached from this station, so it is
        // reported as not installed.
        if (spooler == null)
            // La file est injoignable depuis la station : la dire absente plutôt que de la
            // déclarer installée.
            return new PrinterDiagnosis(true, name, false, false, null, null, null, null, null, null, null, null);

        var errors = PrinterFacts.ErrorsFromStatus(spooler.Status);
        var transport = PrinterFacts.TransportOf(name, spooler.Port, spooler.Network, spooler.DriverName);
        var driver = Safe(() => WinPrinterProbe.ReadDriver(name), "pilote", name)
            ?? (string.IsNullOrEmpty(spooler.DriverName) ? null : new PrinterDriverInfo(spooler.DriverName, null, null, null));

        return new PrinterDiagnosis(
            true,
            name,
            true,
            spooler.WorkOffline || errors.Contains("offline"),
            transport,
            spooler.Port,
            driver,
            transport == "usb" ? Safe(() => WinPrinterProbe.ReadUsb(spooler.Port), "USB", name) : null,
            errors,
            Safe(() => WinPrinterProbe.ReadQueue(name), "file", name),
            Safe(() => ReadPaper(name, media), "papier", name),
            null);
    }

    /// <summary>
    /// État vivant de l'imprimante pour la poll /api/health : une lecture du spouleur (pas de
    /// sous-processus) + le compte des jobs en file. Aucun listing des imprimantes ici.
    /// </summary>
    public PrinterLiveState LiveState(string? printer)
    {
        // The health poll uses the one-minute cached name so each poll does not construct
        // PrinterSettings.
        var name = string.IsNullOrWhiteSpace(printer) ? CachedDefaultPrinter() : printer.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return new PrinterLiveState(true, null, false, false, null, null, "Aucune imprimante installée sur cette machine.");

        var spooler = Safe(() => WinPrinterProbe.ReadPrinter(name), "spouleur", name);
        if (spooler == null)
            return new PrinterLiveState(true, name, false, false, null, null, null);

        var errors = PrinterFacts.ErrorsFromStatus(spooler.Status);
        return new PrinterLiveState(
            true,
            name,
            true,
            spooler.WorkOffline || errors.Contains("offline"),
            errors,
            Safe(() => WinPrinterProbe.ReadQueue(name), "file", name),
            null);
    }

    private string? CachedDefaultPrinter()
    {
        // Not locked: concurrent polls may both refresh, which only repeats a lookup.
        if (_defaultPrinter != null && DateTime.UtcNow - _defaultPrinterAt < TimeSpan.FromMinutes(1))
            return _defaultPrinter;
        _defaultPrinter = ResolveDefaultPrinter();
        _defaultPrinterAt = DateTime.UtcNow;
        return _defaultPrinter;
    }

    /// <summary>
    /// Libère du papier bloqué sans éteindre l'imprimante : supprime chaque job de la file. Windows
    /// peut refuser de supprimer celui que l'imprimante traite, ce que renvoie le compte d'échecs.
    /// </summary>
    public PrintQueueClearResult ClearQueue(string? printer)
    {
        var name = string.IsNullOrWhiteSpace(printer) ? ResolveDefaultPrinter() : printer.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return new PrintQueueClearResult(false, 0, 0, "Aucune imprimante installée sur cette machine.");
        try
        {
            var result = WinPrinterProbe.ClearQueue(name);
            _logger.LogInformation("[print] file vidée printer={Printer} supprimées={Deleted} refusées={Failed}",
                name, result.Deleted, result.Failed);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[print] vidage de la file impossible printer={Printer}", name);
            return new PrintQueueClearResult(false, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Papier offert par le driver : format par défaut, formats annoncés (40 au plus) et format
    /// choisi pour chaque contrat (même logique que <see cref="ApplyMedia"/>), avec la capacité de
    /// découpe lue quand un contrat en bandelettes la demande.
    /// </summary>
    private static PrinterPaperInfo? ReadPaper(string name, IReadOnlyList<PrintMedia> media)
    {
        var ps = new PrinterSettings { PrinterName = name };
        if (!ps.IsValid) return null;
        var offered = ps.PaperSizes.Cast<PaperSize>()
            .Select(s => new PaperOption(s.PaperName ?? "", s.Width, s.Height))
            .ToList();
        var defSize = ps.DefaultPageSettings.PaperSize;
        var defaultPaper = new PaperOption(defSize.PaperName ?? "", defSize.Width, defSize.Height);
        var twoUpMedia = media.Any(m => PaperMatcher.IsTwoUp(m));
        // Cut capability is read only when at least one contract asks for strips, to avoid driver
        // queries otherwise.
        var cut = twoUpMedia ? WinPrintTicket.ReadCutFeature(name) : null;
        var privateCut = twoUpMedia && DnpPrivateDevmode.IsDnpDriver(WinPrinterProbe.ReadPrinter(name)?.DriverName);
        return new PrinterPaperInfo(
            PrinterFacts.Describe(defaultPaper),
            offered.Take(40).Select(PrinterFacts.Describe).ToList(),
            PrinterFacts.Picks(offered, defaultPaper, media, cut, privateCut));
    }

    /// <summary>
    /// Exécute une lecture de diagnostic : un échec est journalisé et rendu comme <c>null</c> au
    /// lieu de faire tomber tout le diagnostic.
    /// </summary>
    private T? Safe<T>(Func<T> read, string what, string printer) where T : class
    {
        try { return read(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[print] diagnostic : lecture {What} impossible printer={Printer}", what, printer);
            return null;
        }
    }

    private string? ResolveDefaultPrinter(IReadOnlyList<PrinterInventoryRow>? inventory = null)
    {
        // The environment override wins even if that printer is absent from the inventory.
        if (!string.IsNullOrWhiteSpace(_configuredPrinter))
            return _configuredPrinter;

        inventory ??= LoadPrinterInventory();
        // An empty inventory falls back to the Windows default printer name, which may still be
        // null.
        if (inventory.Count == 0)
            return SystemDefaultPrinter();

        return PrinterNameMatcher.PickAutomatic(inventory.Select(p => p.Candidate));
    }

    private static string? SystemDefaultPrinter()
    {
        try
        {
            var name = new PrinterSettings().PrinterName;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    private void InvalidatePrinterInventory()
    {
        lock (_inventoryGate)
        {
            _inventoryCache = null;
            _inventoryCacheAt = default;
        }
    }

    private IReadOnlyList<PrinterInventoryRow> LoadPrinterInventory(bool forceRefresh = false)
    {
        lock (_inventoryGate)
        {
            // The check and the refill are in separate locks, so two callers may both enumerate;
            // the last one to finish writes the cache.
            if (!forceRefresh && _inventoryCache != null && DateTime.UtcNow - _inventoryCacheAt < InventoryCacheTtl)
                return _inventoryCache;
        }

        // Énumération hors verrou : elle peut rester bloquée plusieurs secondes.
        var loaded = LoadPrinterInventoryUncached();
        lock (_inventoryGate)
        {
            _inventoryCache = loaded;
            _inventoryCacheAt = DateTime.UtcNow;
            return _inventoryCache;
        }
    }

    /// <summary>
    /// Inventaire Windows complet : nom exact, imprimante par défaut et état hors ligne. Le nom exact
    /// est rendu à <c>PrintDocument</c> pour ne plus dépendre d'une énumération partielle de .NET.
    /// </summary>
    private IReadOnlyList<PrinterInventoryRow> LoadPrinterInventoryUncached()
    {
        try
        {
            var rows = QueryWin32Printers();
            // An empty WMI result is treated like a failure and falls through to
            // InstalledPrinters.
            if (rows.Count > 0) return rows;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[print] WMI enumeration unavailable, falling back to InstalledPrinters");
        }

        var defaultName = SystemDefaultPrinter();
        var fallback = new List<PrinterInventoryRow>();
        try
        {
            foreach (string printer in PrinterSettings.InstalledPrinters)
            {
                if (string.IsNullOrWhiteSpace(printer)) continue;
                WinPrinterProbe.SpoolerPrinter? sp = null;
                // Per-printer spooler reads may fail; the row is still added with an unknown port
                // and driver.
                try { sp = WinPrinterProbe.ReadPrinter(printer); } catch { }
                var transport = PrinterFacts.TransportOf(printer, sp?.Port, sp?.Network == true, sp?.DriverName);
                fallback.Add(new PrinterInventoryRow(
                    printer,
                    string.Equals(printer, defaultName, StringComparison.OrdinalIgnoreCase),
                    false,
                    DescribeTransport(transport),
                    transport,
                    sp?.DriverName));
            }
        }
        catch { }

        return fallback;
    }

    /// <summary>
    /// Énumération Win32_Printer via PowerShell ; le processus est coupé s'il ne se termine pas
    /// dans les huit secondes.
    /// </summary>
    private List<PrinterInventoryRow> QueryWin32Printers()
    {
        // DriverName inclus : la découpe se décide sur le pilote, pas sur le nom de la file.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-NoProfile");
        psi.ArgumentList.Add("-NonInteractive");
        psi.ArgumentList.Add("-Command");
        psi.ArgumentList.Add(
            "Get-CimInstance Win32_Printer | Select-Object Name,Default,WorkOffline,PrinterStatus,Network,PortName,DriverName | ConvertTo-Json -Compress");
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("powershell non démarré");
        // Both outputs are read while waiting, so a full pipe cannot stall the process and the
        // eight-second limit still applies.
        var stdoutRead = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(8000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("énumération imprimantes trop lente");
        }
        var stdout = stdoutRead.Result;
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"powershell exit {process.ExitCode}");

        var json = stdout.Trim();
        if (json.Length == 0) return new List<PrinterInventoryRow>();
        using var doc = JsonDocument.Parse(json);
        // ConvertTo-Json emits a bare object instead of an array when there is a single printer,
        // so both shapes are accepted.
        var list = doc.RootElement.ValueKind == JsonValueKind.Array
            ? doc.RootElement.EnumerateArray().ToList()
            : new List<JsonElement> { doc.RootElement };
        var rows = new List<PrinterInventoryRow>();
        foreach (var p in list)
        {
            var name = p.TryGetProperty("Name", out var n) ? n.GetString() : null;
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Only a JSON true counts; a missing property or null leaves the flag false.
            var isDefault = p.TryGetProperty("Default", out var d) && d.ValueKind == JsonValueKind.True;
            var offline = p.TryGetProperty("WorkOffline", out var w) && w.ValueKind == JsonValueKind.True;
            var network = p.TryGetProperty("Network", out var nw) && nw.ValueKind == JsonValueKind.True;
            var portName = p.TryGetProperty("PortName", out var pn) ? pn.GetString() : null;
            var driverName = p.TryGetProperty("DriverName", out var dn) && dn.ValueKind == JsonValueKind.String
                ? dn.GetString() : null;
            // A missing or non-integer status gives null, which adds no status word.
            var status = p.TryGetProperty("PrinterStatus", out var st) && st.TryGetInt32(out var code) ? code : (int?)null;

            var transport = PrinterFacts.TransportOf(name, portName, network, driverName);
            var parts = new List<string> { DescribeTransport(transport) };
            var state = DescribePrinterStatus(status);
            if (state != null) parts.Add(state);
            if (offline) parts.Add("hors ligne");
            rows.Add(new PrinterInventoryRow(name, isDefault, offline, string.Join(" · ", parts), transport, driverName));
        }
        return rows;
    }

    private static string DescribeTransport(string transport) => transport switch
    {
        "network" => "Réseau / Wi‑Fi",
        "usb" => "USB",
        "virtual" => "Virtuelle",
        _ => "Locale"
    };

    private static string? DescribePrinterStatus(int? code) => code switch
    {
        3 => "prête",
        4 => "impression…",
        5 => "préchauffage",
        6 => "impression stoppée",
        7 => "hors ligne",
        1 => "autre",
        _ => null
    };

    /// <summary>
    /// Name is the exact spooler name passed back to PrintDocument; Candidate exposes only what the
    /// name matcher uses.
    /// </summary>
    private sealed record PrinterInventoryRow(
        string Name,
        bool IsDefault,
        bool Offline,
        string Status,
        string Transport,
        string? DriverName = null)
    {
        public PrinterCandidate Candidate => new(Name, IsDefault, Offline, Transport);
    }
}
