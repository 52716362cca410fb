using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services.Payment;

/// <summary>Liaison série vers le boîtier MDB — 115 200 bds, une trame ASCII par ligne (LF).</summary>
/// <remarks>
/// La séquence d'initialisation suit le script constructeur (<c>modele_standard.mds</c>) ;
/// le dialecte est décodé par <see cref="MdbProtocol"/>.
/// </remarks>
public sealed class SerialMdbLink : IMdbLink
{
    /// <summary>
    /// Fixed line speed; every candidate port is opened at this rate, so a box set to another speed
    /// never answers the probe.
    /// </summary>
    private const int Baud = 115_200;

    /// <summary>Port imposé par la configuration, ou <c>null</c> pour le chercher parmi les séries disponibles.</summary>
    private readonly string? _forcedPort;
    private readonly ILogger _log;

    private SerialPort? _port;
    private Thread? _reader;
    private volatile bool _closing;
    private readonly object _gate = new();

    public SerialMdbLink(string? forcedPort, ILogger log)
    {
        // Blank or whitespace configuration counts as "not forced" and falls back to scanning
        // every port.
        _forcedPort = string.IsNullOrWhiteSpace(forcedPort) ? null : forcedPort.Trim();
        _log = log;
    }

    public string? PortName
    {
        // Reports a name only while the port is open, so a closed or lost link reads as null,
        // never as a stale name.
        get { lock (_gate) return _port?.IsOpen == true ? _port.PortName : null; }
    }

    public bool TryOpen(Action<string> onLine, Action<Exception> onFault)
    {
        // Any previous port and reader thread are released first, so reconnecting never leaves two
        // readers on the line.
        Close();
        foreach (var name in _forcedPort != null ? [_forcedPort] : SafePortNames())
        {
            SerialPort? port = null;
            try
            {
                port = NewPort(name);
                port.Open();
                // Stale bytes from before the probe would otherwise be parsed as the answer to
                // "V".
                port.DiscardInBuffer();
                port.Write("V\n");                 // le boîtier se décrit

                // A port that opens but does not identify as the box is released and the scan
                // moves on.
                if (!AnswersAsQibixx(port)) { port.Dispose(); continue; }
                // The probe timeout applies only while searching; the reader thread must block
                // indefinitely between frames.
                port.ReadTimeout = Timeout.Infinite;
                // _closing is reset under the gate before the reader starts, otherwise its loop
                // would exit at once after a previous Close.
                lock (_gate) { _port = port; _closing = false; }
                _log.LogInformation("[payment] boîtier MDB trouvé sur {Port}", name);
                StartReader(port, onLine, onFault);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or TimeoutException or ArgumentException)
            {
                port?.Dispose();                   // port occupé, absent, ou pas un QIBIXX
            }
        }
        return false;
    }

    /// <summary>Les ports disponibles, sans doublons et triés. Seul un accès refusé ou une
    /// plateforme non prise en charge empêche de les lister.</summary>
    private static string[] SafePortNames()
    {
        // Case-insensitive de-duplication and sorting give a stable probe order when the OS lists
        // a name twice.
        try { return SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException) { return []; }
    }

    private static SerialPort NewPort(string name) => new(name, Baud, Parity.None, 8, StopBits.One)
    {
        NewLine = "\n",
        Encoding = Encoding.ASCII,           // les réponses QIBIXX sont en ASCII — pas d'UTF-8 d'.NET
        ReadTimeout = (int)ProbeTimeout.TotalMilliseconds,
        WriteTimeout = 1000,
        DtrEnable = true,
        RtsEnable = true,
    };

    /// <summary>Sur un port étranger — un terminal CB, un modem — rien ne répond : on passe au suivant.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// On reste en lecture jusqu'à recevoir une réponse en
    /// <see cref="MdbMessage.FirmwareVersion"/> — un seul <c>ReadLine</c> ferait qu'un matériel qui
    /// émet d'abord autre chose serait rejeté.
    /// </summary>
    private static bool AnswersAsQibixx(SerialPort port)
    {
        // The deadline bounds the whole probe, so a device that keeps sending unrelated lines is
        // still rejected after 1.2 s.
        var deadline = DateTime.UtcNow + ProbeTimeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // Each ReadLine can itself wait up to the full timeout, so the probe can last up
                // to about twice ProbeTimeout.
                if (MdbProtocol.Parse(port.ReadLine()) is MdbMessage.FirmwareVersion) return true;
            }
            catch (TimeoutException) { return false; }
        }
        return false;
    }

    private void StartReader(SerialPort port, Action<string> onLine, Action<Exception> onFault)
    {
        // Un thread dédié plutôt que ReadLineAsync : la lecture série est bloquante, et le
        // poster à un callback s'écrit plus simplement qu'une boucle de Task.
        _reader = new Thread(() =>
        {
            while (!_closing)
            {
                // Trailing CR is stripped so CRLF senders produce the same frames as LF-only ones.
                try { onLine(port.ReadLine().TrimEnd('\r')); }
                catch (Exception ex) when (!_closing) { onFault(ex); break; }
                catch { break; }                   // port fermé pendant l'attente
            }
        }) { IsBackground = true, Name = "mdb-reader" };
        _reader.Start();
    }

    public void Send(string command)
    {
        lock (_gate)
        {
            // Writes happen under the gate so they cannot race with Close disposing the port.
            if (_port?.IsOpen != true) throw new IOException("Boîtier MDB non connecté.");
            _log.LogInformation("[payment] → {Command}", command);
            _port.Write(command + "\n");
        }
    }

    public void Close()
    {
        SerialPort? port;
        // _closing is set before the port is closed so the reader treats the resulting exception
        // as shutdown, not a fault.
        lock (_gate) { _closing = true; port = _port; _port = null; }
        try { port?.Close(); }                     // débloque le ReadLine du thread de lecture
        catch (IOException) { }
        port?.Dispose();
        _reader = null;
    }

    public void Dispose() => Close();
}
