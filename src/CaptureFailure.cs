using System;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Classe les erreurs renvoyées par un boîtier (ou la caméra du PC en secours) en codes courts
/// lisibles sans analyser de phrases libres. Distinguer « le boîtier n'est pas joignable » de
/// « le boîtier est là mais a refusé la prise » (carte pleine, carte verrouillée, autre logiciel
/// qui pilote) est la priorité.
///
/// On parcourt l'exception puis ses <see cref="Exception.InnerException"/> : la première qui
/// porte un code l'emporte.
/// </summary>
public static class CaptureFailure
{
    public const string NotFound = "camera_not_found";
    public const string RemoteRejected = "remote_rejected";
    public const string Busy = "camera_busy";
    public const string Disconnected = "camera_disconnected";
    public const string CardMissing = "card_missing";
    public const string CardFull = "card_full";
    public const string CardLocked = "card_locked";
    public const string FocusFailed = "focus_failed";
    public const string DiskError = "disk_error";
    public const string NoPhoto = "no_photo";

    /// <summary>
    /// Raisonne sur le message seul, sans exiger le type d'exception. Les branches les plus
    /// spécifiques passent en premier.
    /// </summary>
    public static string? InferCode(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return null;
        // The message is lowercased once. Every marker is lowercase and matched ordinally.
        var e = error.ToLowerInvariant();
        // Remote rejection is tested first, so a message that also carries a later marker is still
        // classed as rejected.
        if (Has(e, "commande à distance", "pc à distance", "pc remote", "accès refusé par le boîtier",
            "0x9201", "remote control")) return RemoteRejected;
        // Carte absente avant les autres marqueurs de carte.
        if (Has(e, "pas de carte", "no card", "carte mémoire indisponible")) return CardMissing;
        if (Has(e, "carte sd du boîtier verrouillée", "card locked", "write-protected")) return CardLocked;
        // This runs after the lock test, so a message naming both a locked and a full card gives
        // card_locked.
        if (Has(e, "illisible ou pleine", "mémoire pleine", "store full", "card full")) return CardFull;
        if (Has(e, "disque plein", "écriture de la photo impossible", "écriture jpeg échouée",
            "no space left", "disk full")) return DiskError;
        if (Has(e, "mise au point impossible", "out of focus", "af_ng")) return FocusFailed;
        // This comes before Busy and Disconnected, so a missing photo is not reclassed by a word
        // like "occupé" in the same message.
        if (Has(e, "aucune photo reçue", "attendant la photo", "transfert de la photo")) return NoPhoto;
        // Both apostrophe forms are listed because an ordinal match treats ' and ’ as different
        // characters.
        if (Has(e, "occupé", "busy", "in use", "aucun ne s'ouvre", "aucun ne s’ouvre",
            "un autre logiciel", "autre application", "comm_port")) return Busy;
        if (Has(e, "débranché", "éteint", "disconnected", "session fermée", "device gone",
            "en veille")) return Disconnected;
        // NotFound is last because markers like "not found" are generic.
        if (Has(e, "aucun boîtier", "aucune webcam", "aucune caméra", "no camera", "introuvable",
            "not found", "module nikon indisponible", "module sony indisponible",
            "edsdk indisponible", "module canon incomplet")) return NotFound;
        return null;
    }

    public static string? CodeOf(Exception ex)
    {
        // Du plus proche vers la racine : la première couche qui donne un code l'emporte, voir classe.
        for (var e = ex; e != null; e = e.InnerException)
        {
            var code = InferCode(e.Message);
            if (code != null) return code;
        }
        // Dernier recours structurel : le type d'une des couches suffit à classer.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is TimeoutException) return NoPhoto;
            if (e is System.IO.IOException) return DiskError;
        }
        return null;
    }

    /// <summary>
    /// 504 is for a deadline overrun. 503 is for a body that is unreachable or held elsewhere.
    /// Anything else, including null, gets 422.
    /// </summary>
    public static int StatusFor(string? code) => code switch
    {
        CaptureDeadline.Code => 504,
        NotFound or Disconnected or Busy or RemoteRejected => 503,
        _ => 422
    };

    static bool Has(string haystack, params string[] needles)
    {
        foreach (var n in needles)
            if (haystack.Contains(n, StringComparison.Ordinal)) return true;
        return false;
    }
}
