using System;
using System.Globalization;
using System.Linq;
namespace Quabetro.Hardware.Services.Payment;

/// <summary>
/// Protocole texte du boîtier MDB-USB : commandes ASCII, réponses <c>v,…</c> et <c>d,…</c>.
/// Les montants sont échangés en euros (« 1.50 »).
/// </summary>
public static class MdbProtocol
{
    /// <summary>Montant maximal accepté, en centimes.</summary>
    public const int MaxAmountCents = 65535;

    /// <summary>Identifiant de produit envoyé avec la demande et la clôture.</summary>
    public const int SessionProductId = 1;

    // Commandes que nous émettons.
    public const string Version = "V";
    public const string EnableAlwaysIdle = "D,2";
    public const string Disable = "D,0";
    public const string EnableReader = "D,READER,1";
    public const string Status = "D,STATUS";

    public const string CancelRequest = "D,REQ,-1";
    public const string Revert = "D,END,-1";

    public static string Request(int amountCents, int decimals = 2)
        => $"D,REQ,{FormatAmount(amountCents, decimals)},{SessionProductId}";

    /// <summary>Clôture d'une séance acceptée : à partir du firmware 3.8 elle porte l'identifiant
    /// du produit (D,END,&lt;produit&gt;), sinon D,END nu.</summary>
    public static string End(Version? firmware)
        => firmware is not null && firmware >= new Version(3, 8) ? $"D,END,{SessionProductId}" : "D,END";

    /// <summary>Montant en euros pour le plugin (0 à 3 décimales).</summary>
    public static string FormatAmount(int amountCents, int decimals = 2)
    {
        if (amountCents < 0 || amountCents > MaxAmountCents)
            throw new ArgumentOutOfRangeException(nameof(amountCents), amountCents, "Montant hors des limites MDB.");
        // Out-of-range decimals are clamped, not rejected.
        decimals = Math.Clamp(decimals, 0, 3);
        // The division is decimal and the invariant culture always gives a dot. For example, 150
        // cents at 2 decimals gives "1.50", and 65535 gives "655.35".
        return (amountCents / 100m).ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>Montant reçu du plugin (euros) en centimes ; illisible ou négatif → null.</summary>
    public static int? ParseAmountCents(string raw)
    {
        // The invariant culture means "1,50" does not read as one euro fifty.
        if (!decimal.TryParse(raw.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return null;
        // Rounds half away from zero. For example, "1.505" gives 150.5, which becomes 151 cents,
        // and "-0.10" gives null.
        return value >= 0 ? (int)Math.Round(value * 100, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Interprète une ligne du boîtier (<c>v,…</c> ou <c>d,…</c>).
    /// Une ligne non comprise est rendue telle quelle (journalisée, ignorée) — jamais d'exception.
    /// </summary>
    public static MdbMessage Parse(string line)
    {
        var raw = (line ?? string.Empty).Trim();
        // A blank or null line yields Unknown with an empty Raw, so Split is never reached with
        // nothing in it.
        if (raw.Length == 0) return new MdbMessage.Unknown(raw);

        var parts = raw.Split(',', StringSplitOptions.TrimEntries);
        // For example, "v,3.8.1" gives Raw "3.8.1" and Version 3.8.1. Text that is not a version
        // keeps Raw with Parsed null.
        if (parts[0] == "v" && parts.Length >= 2)
            return new MdbMessage.FirmwareVersion(parts[1],
                System.Version.TryParse(parts[1], out var v) ? v : null);

        if (parts[0].Equals("d", StringComparison.Ordinal) && parts.Length >= 2)
        {
            // Unlike the other tags, ERR is matched case-insensitively.
            if (parts[1].Equals("ERR", StringComparison.OrdinalIgnoreCase))
                // Le message humain peut contenir des virgules : on reprend le reste de la ligne.
                return new MdbMessage.Error(string.Join(',', parts.Skip(2)).Trim('"'));

            if (parts[1] == "STATUS" && parts.Length >= 3)
                switch (parts[2])
                {
                    case "RESET": return new MdbMessage.Reset();
                    case "INIT": return new MdbMessage.Init();
                    case "IDLE": return new MdbMessage.Idle();
                    case "VEND": return new MdbMessage.Vending();
                    case "CREDIT": return new MdbMessage.Credit();
                    // RESULT with value 1 is an approval. Any other RESULT value, or none, falls
                    // through to Declined.
                    case "RESULT" when parts.Length >= 4 && parts[3] == "1":
                        // Accordée : montant optionnel.
                        return new MdbMessage.Approved(parts.Length >= 5 ? ParseAmountCents(parts[4]) : null);
                    case "RESULT":
                        return new MdbMessage.Declined();
                }
        }
        // Covers STATUS with no third field and unknown STATUS values.
        return new MdbMessage.Unknown(raw);
    }
}
