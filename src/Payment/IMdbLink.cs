namespace Quabetro.Hardware.Services.Payment;

/// <summary>
/// Liaison vers le boîtier MDB : une trame ASCII par ligne dans chaque sens. Le port série réel
/// (<see cref="SerialMdbLink"/>) ou le simulateur (<see cref="SimulatedMdbLink"/>).
/// </summary>
public interface IMdbLink : IDisposable
{
    /// <summary>Port ouvert, ou <c>null</c> tant que la liaison n'est pas établie.</summary>
    string? PortName { get; }

    /// <summary>Ouvre la liaison ; chaque ligne reçue passe à <paramref name="onLine"/>, une rupture à <paramref name="onFault"/>.</summary>
    bool TryOpen(Action<string> onLine, Action<Exception> onFault);

    void Send(string command);

    void Close();
}
