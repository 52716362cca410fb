using System;

namespace Quabetro.Hardware.Services;

/// <summary>
/// État d'avancement d'une prise de vue, quel que soit le SDK : pour le diagnostic d'un
/// délai dépassé (voir <see cref="CaptureDeadline"/>).
/// </summary>
public interface ICaptureProgress
{
    /// <summary>Étape de capture en cours (pose vérifiée, prise de vue, réception, etc.), ou null.</summary>
    string CaptureStage { get; }

    /// <summary>
    /// Ce sur quoi le service attend encore, ou null. Par défaut null : les services qui ne
    /// pilotent pas de SDK n'ont rien à attendre.
    /// </summary>
    public string BusyWith => null;
}

/// <summary>
/// Budget de temps d'une capture et message d'échec.
/// </summary>
public static class CaptureDeadline
{
    /// <summary>
    /// Code machine d'un délai de capture dépassé (voir <see cref="CaptureFailure.StatusFor"/>).
    /// </summary>
    public const string Code = "capture_timeout";

    /// <summary>
    /// Budget au-delà duquel une capture est abandonnée avec diagnostic.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(40);

    public const string UnknownStage = "étape inconnue";

    /// <summary>
    /// Étape annoncée quand le fil du boîtier attendu est pris par l'ouverture de la session.
    /// </summary>
    public const string OpenSessionStage = "ouverture de la session, le boîtier ne répond pas";

    /// <summary>
    /// Étape annoncée quand le fil du boîtier est pris par une autre tâche.
    /// </summary>
    public const string WaitThreadStage =
        "attente du fil du boîtier, pris par une autre tâche";

    const string RestartAdvice =
        "Redémarrez la borne.";

    /// <summary>
    /// Contrôles communs aux boîtiers pilotés par SDK.
    /// </summary>
    const string TetheredAdvice =
        "Éteignez puis rallumez le boîtier, vérifiez le câble USB et qu’aucun autre logiciel " +
        "ne le pilote (EOS Utility, dslrBooth, Photos de Windows…) ; si cela continue, redémarrez la borne.";

    const string WebcamAdvice =
        "Fermez les logiciels qui utilisent la caméra (Teams, Zoom…), vérifiez « Autoriser les applications " +
        "de bureau à accéder à votre caméra » dans Paramètres Windows → Confidentialité et sécurité → Caméra, " +
        "ou choisissez l’appareil dans Réglages → Matériel.";

    public static string Describe(string? backend, string? stage, TimeSpan waited, string? busyWith = null)
    {
        // A thread wait whose busyWith mentions OpenSession is reported as the session-opening
        // stage.
        if (stage == WaitThreadStage && IsOpeningSession(busyWith)) stage = OpenSessionStage;
        // After that substitution, only a plain thread wait remains. It gets the restart advice
        // even for SDK-driven bodies.
        bool sessionOpen = stage == WaitThreadStage;
        string advice = sessionOpen ? RestartAdvice : TetheredAdvice;
        // A null or unknown backend falls through to the generic "Caméra" with the restart advice.
        var (device, hint) = backend switch
        {
            "canon-edsdk" => ("Boîtier Canon", advice),
            "nikon-ptp"   => ("Boîtier Nikon", advice),
            "sony-ptp"    => ("Boîtier Sony", advice),
            "windows-opencv" => ("Webcam", WebcamAdvice),
            _ => ("Caméra", RestartAdvice)
        };
        // Seconds are rounded to a whole number, so 40.6 s shows "41 s". A blank or null stage
        // shows UnknownStage.
        return $"{device} : aucune photo après {waited.TotalSeconds:0} s — " +
               $"arrêté à l’étape « {(string.IsNullOrWhiteSpace(stage) ? UnknownStage : stage)} ». {hint}";
    }

    /// <summary>
    /// Vrai quand <c>busyWith</c> indique que l'OpenSession du boîtier est en cours.
    /// </summary>
    private static bool IsOpeningSession(string? busyWith) =>
        busyWith != null && busyWith.Contains("OpenSession", StringComparison.Ordinal);
}
