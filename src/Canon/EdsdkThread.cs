using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services.Canon;

/// <summary>
/// Le fil du boîtier Canon : un <see cref="DeviceThread"/> dont la pompe appelle
/// <see cref="EdsNative.EdsGetEvent"/>, puisque le SDK ne livre ses événements qu'au fil qui pompe.
/// </summary>
internal sealed class EdsdkThread : DeviceThread
{
    private const int PumpEveryMs = 5;

    public EdsdkThread(string name, Func<bool> start, Func<int> tick, Action stop, ILogger logger)
        : base(name, start, tick, stop, Pump, "Canon", "canon", logger)
    {
    }

    /// <summary>Une passe de la pompe ; ne lève jamais (le fil l'appelle sans try).</summary>
    private static void Pump()
    {
        try
        {
            EdsNative.EdsGetEvent();
        }
        catch
        {
            // SDK absent ou arrêté : rien à pomper.
        }
    }

    /// <summary>Attend environ <paramref name="ms"/> en pompant les événements du SDK.</summary>
    public static void SleepPumping(int ms)
    {
        var until = Environment.TickCount64 + ms;
        do
        {
            Pump();
            var left = until - Environment.TickCount64;
            if (left > 0) Thread.Sleep((int)Math.Min(left, PumpEveryMs));
        }
        while (Environment.TickCount64 < until);
    }
}
