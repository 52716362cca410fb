namespace Quabetro.Hardware.Services;

// État de la carte mémoire du boîtier.
public static class CameraCard
{
    /// <summary>
    /// Stable lowercase codes sent to the interface; the UI matches on these exact strings.
    /// </summary>
    public const string Ok = "ok";
    public const string Missing = "missing";
    public const string Full = "full";
    public const string Unreadable = "unreadable";
    public const string Locked = "locked";

    // Sous ce seuil d'espace libre (64 Mo), la carte est considérée pleine.
    public const ulong FullBelowBytes = 64UL * 1024 * 1024;
}
