using System;

/// <summary>
/// La fenêtre de chargement des corps et des pièces générées d'un match : l'état de chaque siège
/// ou emplacement, leur bilan, la borne de la fenêtre et le motif qui la ferme. Une entrée qui
/// n'attend rien (SansDonnee, Vide) ne compte pas; Pret compte comme prêt; une entrée en route
/// tient la fenêtre ouverte; toute autre retombe sur le repli (cast du siège, emplacement vide).
/// </summary>
public static class OnlineSeatChargementPolitique
{
    public enum Etat : byte
    {
        SansDonnee = 0,
        Vide = SansDonnee,
        Pret,
        GrantEnCours,
        EnValidation,
        EnVol,
        RefusDuGrant,
        GrantDestocke,
        RefusTemporaire,
        FabriqueRefusee,
        ManqueADistance,
        Replie
    }

    public struct Bilan
    {
        public int attendus;
        public int prets;
        public int enVol;
        public int replis;
    }

    public static Bilan Evaluer(Etat[] etats, int nombre)
    {
        Bilan bilan = default(Bilan);
        if (etats == null)
            return bilan;
        int borne = Math.Min(nombre, etats.Length);
        for (int i = 0; i < borne; i++)
        {
            Etat etat = etats[i];
            if (etat == Etat.SansDonnee)
                continue;
            bilan.attendus++;
            if (etat == Etat.Pret)
                bilan.prets++;
            else if (EstEnRoute(etat))
                bilan.enVol++;
            else
                bilan.replis++;
        }
        return bilan;
    }

    public static bool EstEnRoute(Etat etat)
    {
        return etat == Etat.GrantEnCours || etat == Etat.EnValidation || etat == Etat.EnVol;
    }

    /// <summary>La borne demandée, raccourcie à la fenêtre que le serveur accorde quand il en donne une.</summary>
    public static double BorneEffectiveSecondes(double demandeeSecondes, double fenetreServeurSecondes)
    {
        double demandee = double.IsNaN(demandeeSecondes) || demandeeSecondes < 0d ? 0d : demandeeSecondes;
        if (double.IsNaN(fenetreServeurSecondes) || fenetreServeurSecondes <= 0d)
            return demandee;
        return Math.Min(demandee, fenetreServeurSecondes);
    }

    public static bool Expiree(double ouverteA, double maintenant, double borneSecondes)
    {
        return maintenant - ouverteA >= borneSecondes;
    }

    /// <summary>Vide tant que la fenêtre doit rester ouverte; sinon le motif de sa fermeture.</summary>
    public static string Motif(Bilan bilan, bool expiree)
    {
        if (bilan.enVol == 0)
            return bilan.attendus == 0 ? "rien-a-attendre" : bilan.replis == 0 ? "tous-prets" : "prets-et-replis";
        return expiree ? "borne-atteinte" : string.Empty;
    }

    public static string Cause(Etat etat)
    {
        switch (etat)
        {
            case Etat.SansDonnee: return "sans-donnee";
            case Etat.Pret: return "pret";
            case Etat.GrantEnCours: return "grant-en-cours";
            case Etat.EnValidation: return "validation-en-cours";
            case Etat.EnVol: return "chargement-en-vol";
            case Etat.RefusDuGrant: return "grant-refuse";
            case Etat.GrantDestocke: return "grant-destocke";
            case Etat.RefusTemporaire: return "refus-temporaire";
            case Etat.FabriqueRefusee: return "fabrique-refusee";
            case Etat.ManqueADistance: return "manque-a-distance";
            case Etat.Replie: return "replie";
            default: return "inconnue";
        }
    }

    public static string Reparation(Etat etat)
    {
        switch (etat)
        {
            case Etat.GrantEnCours:
            case Etat.EnValidation:
            case Etat.EnVol:
                return "manche-suivante";
            case Etat.RefusTemporaire:
            case Etat.GrantDestocke:
                return "nouvel-essai-au-prochain-match";
            case Etat.RefusDuGrant:
                return "acquerir-le-paquet";
            case Etat.FabriqueRefusee:
                return "paquet-a-reconstruire";
            case Etat.ManqueADistance:
                return "fabrique-relancee-au-prochain-chargement";
            case Etat.Replie:
                return "aucune";
            default:
                return "aucune";
        }
    }
}
