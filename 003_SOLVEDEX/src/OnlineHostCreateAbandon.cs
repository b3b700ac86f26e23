using SOLVEDEX.Online;
using UnityEngine;

/// <summary>Abandon côté client de la création de partie de l'hôte : garde la clé d'idempotence de la création en vol et, si la création échoue au niveau transport (statut 0), envoie un unique HOST_CREATE_ABANDON puis consigne la réponse du serveur. L'annulation locale ne se rappelle pas.</summary>
public sealed class OnlineHostCreateAbandon
{
    public enum Etat
    {
        Aucun,       // rien annulé depuis l'armement
        RienEnVol,   // aucune création en vol : aucun abandon émis
        EnCours,     // POST en vol
        Acceptee,    // abandon accepté côté serveur
        NonConfirmee // transport indisponible/refus retenu
    }

    public Etat Dernier { get; private set; }
    /// <summary>Compteur des appels d'annulation (0 sur le chemin heureux — preuve d'intégrité).</summary>
    public int Annulations { get; private set; }
    public bool CreationEnVol { get { return !string.IsNullOrEmpty(cleEnVol); } }
    /// <summary>État servi, state verbatim — jamais confirmation de consommation.</summary>
    public string EtatServi { get; private set; } = string.Empty;
    private string cleEnVol;

    public string Armer()
    {
        cleEnVol = SolvedexOnlineServicePrimitives.GenerateMatchIdempotencyKey();
        Dernier = Etat.Aucun;
        EtatServi = string.Empty;
        return cleEnVol;
    }

    public void Rearmer(string cle)
    {
        if (string.IsNullOrEmpty(cle)) return;
        cleEnVol = cle;
        Dernier = Etat.Aucun;
        EtatServi = string.Empty;
    }

    /// <summary>Appelé à chaque réponse de création (succès comme échec) : succès ou échec avec statut ⇒ plus rien à rétracter, on décolle ; statut zéro ⇒ abandon en coroutine, null sinon.</summary>
    public System.Collections.IEnumerator Reponse(SolvedexOnlineServiceClient service, bool reussie, long statut)
    {
        // A null return means there is no coroutine to start, and callers must handle it.
        if (!CreationEnVol) return null; // jamais enclenché ou déjà confirmé par un abandon précédent
        // A nonzero status means the server answered, so there is nothing to retract. Only status
        // 0, a transport failure with an unknown outcome, triggers an abandon.
        if (reussie || statut != 0) { cleEnVol = null; return null; } // échec honnête ou succès frais : rien à rétracter
        Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_ABANDON_AFTER_TRANSPORT_FAILURE");
        return Annuler(service);
    }

    public System.Collections.IEnumerator Annuler(SolvedexOnlineServiceClient service)
    {
        string cle = cleEnVol;
        // The key is cleared before anything else, so a second cancel or a later response finds
        // nothing in flight and cannot send a second abandon.
        cleEnVol = null; // aucune annulation après un abandon
        EtatServi = string.Empty;
        // Counted even when nothing was in flight, so the counter records calls, not abandons
        // actually sent.
        Annulations++;
        if (string.IsNullOrEmpty(cle)) { Dernier = Etat.RienEnVol; return null; }
        if (service == null) { Dernier = Etat.NonConfirmee; Debug.LogWarning("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_ABANDON_REFUSED status=0 reason=service-absent"); return null; }
        Dernier = Etat.EnCours;
        Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_ABANDON_REQUESTED");
        return Abandonner(service, cle);
    }

    private System.Collections.IEnumerator Abandonner(SolvedexOnlineServiceClient service, string cle)
    {
        SolvedexOnlineServiceClient.Result<string> resultat = null;
        yield return service.AbandonMatchCreate(cle, value => resultat = value);
        // After the yield, a re-arm or a cancel may have changed the state. In that case the stale
        // result is dropped so it cannot overwrite the newer state.
        if (CreationEnVol || Dernier != Etat.EnCours) yield break; // arrêt/nouvelle création superposés
        if (resultat != null && resultat.Success) { Dernier = Etat.Acceptee; EtatServi = resultat.Value ?? string.Empty; Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_ABANDON_ACCEPTED state=" + EtatServi); }
        else { Dernier = Etat.NonConfirmee; Debug.LogWarning("[SOLVEDEXOnline] ONLINE_MATCH_CREATE_ABANDON_REFUSED status=" + (resultat != null ? resultat.StatusCode : 0L) + " reason=" + (resultat != null && !string.IsNullOrEmpty(resultat.Failure) ? resultat.Failure : "none") + " consequence=machine-s-eteint-d-elle-meme"); }
    }
}
