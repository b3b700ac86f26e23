using System;
using UnityEngine;

/// <summary>
/// Tags journalisés par la translation frontière en ligne.
/// </summary>
public static class OnlineSessionPresentation
{
    public const string RegisteredTag = "ONLINE_PRESENTATION_REGISTERED";
    public const string UnpresentedTag = "ONLINE_PRESENTATION_UNPRESENTED";
    public const string PresenterThrewTag = "ONLINE_PRESENTATION_PRESENTER_THREW";

    private static IOnlineSessionPresenter presenter;

    /// <summary>
    /// Vrai tant qu'aucun présentateur UI2 n'a pris en charge les annonces. Sert de bascule
    /// pour les voies qui décideraient encore de pousser un menu ou un overlay legacy.
    /// </summary>
    public static bool LegacyMenusMayBeShown { get { return presenter == null; } }

    /// <summary>Le dernier présentateur actif.</summary>
    public static IOnlineSessionPresenter Presenter { get { return presenter; } }

    /// <summary>
    /// Installe le présentateur de session. Le dernier enregistré gagne : UI2 prend la frontière quand
    /// son tuyau existe, sans que le transport en connaisse la classe.
    /// </summary>
    public static void Register(IOnlineSessionPresenter candidate)
    {
        // A null candidate is ignored, so it cannot clear the current presenter.
        if (candidate == null) return;
        presenter = candidate;
        Debug.Log("[SOLVEDEXNet] " + RegisteredTag + " presenter=" + candidate.GetType().Name
            + " legacyMenus=masques");
    }

    /// <summary>
    /// Retire un présentateur seulement s'il est encore celui qui est installé.
    /// Un vieil OnDestroy ne doit pas désactiver un UI2 nouveau venu avant lui.
    /// </summary>
    public static void Unregister(IOnlineSessionPresenter candidate)
    {
        // Reference comparison keeps a newer presenter installed when an older one unregisters
        // late.
        if (candidate == null || presenter != candidate) return;
        presenter = null;
        Debug.Log("[SOLVEDEXNet] " + RegisteredTag + " presenter=aucun legacyMenus=autorises");
    }

    public static void ResetForTests()
    {
        presenter = null;
    }

    /// <summary>
    /// Annonce via la présentation UI2, sans aucune branche menu legacy.
    /// Retourne faux quand aucun présentateur n'est installé ; sinon vrai, que UI2 ait
    /// présenté l'annonce ou non (l'échec est alors journalisé).
    /// </summary>
    public static bool TryAnnounce(OnlineSessionAnnouncementKind kind, string reason, string message)
    {
        // The field is copied to a local so one call uses a single presenter even if another
        // registers meanwhile.
        var p = presenter;
        if (p == null) return false;
        bool presented;
        try
        {
            presented = p.PresentSessionAnnouncement(kind, reason, message);
        }
        catch (Exception exception)
        {
            presented = false;
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=" + kind
                + " reason=" + reason + " type=" + exception.GetType().Name
                + " message=" + exception.Message);
        }
        if (!presented)
        {
            Debug.LogError("[SOLVEDEXNet] " + UnpresentedTag + " kind=" + kind
                + " reason=" + reason + " message=" + message
                + " consequence=aucun-ecran-legacy-empile");
        }
        // True means a presenter owned the announcement, so callers never fall back to legacy
        // screens, even on failure.
        return true;
    }

    /// <summary>
    /// Ouvre les menus en ligne basés uniquement sur UI2 quand le présentateur existe.
    /// </summary>
    public static bool TryPresentMatchMenu()
    {
        var p = presenter;
        if (p == null) return false;
        try
        {
            return p.PresentMatchMenu();
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=match-menu type=" + exception.GetType().Name
                + " message=" + exception.Message);
            // A throwing presenter reports not presented, and callers then decide the fallback.
            return false;
        }
    }

    /// <summary>
    /// Referme les panneaux rematch/retrait (état terminal ou retrait du prompt),
    /// SANS quitter la session ni toucher au menu principal.
    /// </summary>
    public static bool TryDismissMatchOverlays(string reason)
    {
        var p = presenter;
        if (p == null) return false;
        try
        {
            return p.DismissMatchOverlays(reason);
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=match-overlays reason=" + reason
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Retour au menu principal après match : destruction terminale de la
    /// session + ouverture Mode de jeu hors jouabilité, en un seul tour.
    /// </summary>
    public static bool TryPresentMainMenu(string reason)
    {
        var p = presenter;
        if (p == null) return false;
        try
        {
            return p.PresentMainMenu(reason);
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=main-menu reason=" + reason
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Présente un avis de siège quand le présentateur sait le faire.
    /// </summary>
    public static bool TryPresentSeatNotice(OnlineSeatNoticeKind kind, int slot)
    {
        // Seat notices need the optional interface; a presenter without it returns false.
        var p = presenter as IOnlineSeatNoticePresenter;
        if (p == null) return false;
        try
        {
            return p.PresentSeatNotice(kind, slot);
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=seat-notice"
                + " notice=" + kind + " slot=" + slot
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
            return false;
        }
    }

    public static bool TryRetainSignedSeatName(int slot, string signedName)
    {
        // An empty name is rejected before the presenter is looked up.
        if (string.IsNullOrEmpty(signedName)) return false;
        var p = presenter as IOnlineSeatNamePresenter;
        if (p == null) return false;
        try
        {
            p.RetainSignedSeatName(slot, signedName);
            // Success here only means the call did not throw; the method gives no other result.
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=seat-name slot=" + slot
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
            return false;
        }
    }

    /// <summary>Diagnostic local d'une opération en ligne échouée.</summary>
    public static bool TryPresentOnlineOperationFailure(
        bool create, long statusCode, string serviceError)
    {
        var p = presenter as IOnlineCreateFailurePresenter;
        if (p == null) return false;
        try { return p.PresentOnlineOperationFailure(create, statusCode, serviceError); }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag
                + " kind=operation-failure create=" + create
                + " status=" + statusCode + " error=" + serviceError
                + " type=" + exception.GetType().Name
                + " message=" + exception.Message);
            return false;
        }
    }

    /// <summary>Annonce une nouvelle tentative de création.</summary>
    public static void TryPresentCreateRetry(int attempt, long statusCode, string serviceError)
    {
        var p = presenter as IOnlineCreateFailurePresenter;
        if (p == null) return;
        try { p.PresentCreateRetry(attempt, statusCode, serviceError); }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag
                + " kind=create-retry attempt=" + attempt
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    /// <summary>
    /// Lobby de rematch propre à l'UI2 : jamais le comportement legacy qui
    /// rouvre directement la jouabilité sur RematchStart.
    /// </summary>
    public static bool TryPresentRematchLobby(int localSlot, string sessionCode)
    {
        var p = presenter;
        if (p == null) return false;
        bool presented;
        try
        {
            presented = p.PresentRematchLobby(localSlot, sessionCode);
        }
        catch (Exception exception)
        {
            presented = false;
            Debug.LogError("[SOLVEDEXNet] " + PresenterThrewTag + " kind=rematch-lobby slot=" + localSlot
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
        }
        if (!presented)
        {
            Debug.LogError("[SOLVEDEXNet] " + UnpresentedTag + " kind=rematch-lobby slot=" + localSlot
                + " consequence=aucun-ecran-legacy-empile");
        }
        // Like announcements, any installed presenter owns the rematch lobby even if it failed, so
        // legacy rematch never reopens play.
        return true;
    }
}
