using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le battement de la messagerie privée : la liste des conversations à sa cadence, puis le
    /// fil ouvert à la cadence servie. Un geste à la fois par piste ; un délai du serveur est
    /// tenu ; une réponse d'un compte quitté est ignorée.
    /// </summary>
    public static class UI2MessagesPrivesEnDirect
    {
        public const string Tag = "UI2_DM_DIRECT";

        private sealed class Piste
        {
            public bool arme;
            public bool enVol;
            public double prochain;
            public double reculJusqua;
            public int echecs;
            public string room = string.Empty;
        }

        private static readonly Piste liste = new Piste();
        private static readonly Piste fil = new Piste();
        private static int generation;

        /// <summary>La liste se relit toutes les 20 s, 300 s quand le canal temps réel couvre le chat.</summary>
        public static double CadenceDeLaListe => UI2CanalTempsReel.CouvreLeSujet("chat") ? 300d : 20d;

        public static void BattreLaListe(double maintenant, Action<Action<int, bool>> lancer, Func<double> horloge)
        {
            if (!liste.arme) { liste.arme = true; liste.prochain = maintenant; }
            bool demandee = UI2MessagesPrives.ConsommerLaRelectureDeLaListe();
            if (liste.enVol || maintenant < liste.reculJusqua || lancer == null)
            {
                if (demandee) UI2MessagesPrives.DemanderUneRelectureDeLaListe();
                return;
            }
            if (!demandee && maintenant < liste.prochain) return;
            Lancer(liste, maintenant, lancer, horloge, () => CadenceDeLaListe);
        }

        public static void BattreLeFil(double maintenant, string room, Func<double> cadence,
            Action<Action<int, bool>> lancer, Func<double> horloge)
        {
            // Une autre conversation repart à neuf : son premier poll part aussitôt.
            if (!fil.arme || !string.Equals(fil.room, room ?? string.Empty, StringComparison.Ordinal))
            {
                fil.arme = true;
                fil.room = room ?? string.Empty;
                fil.prochain = maintenant;
                fil.echecs = 0;
            }
            bool demande = UI2MessagesPrives.ConsommerLePollDuFil();
            if (fil.enVol || maintenant < fil.reculJusqua || lancer == null)
            {
                if (demande) UI2MessagesPrives.DemanderUnPollDuFilPrive();
                return;
            }
            if (!demande && maintenant < fil.prochain) return;
            Lancer(fil, maintenant, lancer, horloge,
                () => cadence != null ? cadence() : UI2MessagesPrives.CadenceParDefaut);
        }

        private static void Lancer(Piste piste, double maintenant, Action<Action<int, bool>> lancer,
            Func<double> horloge, Func<double> cadence)
        {
            int generationDuDepart = generation;
            bool rendu = false;
            piste.enVol = true;
            lancer((retryAfter, reussi) =>
            {
                if (rendu) return;
                rendu = true;
                piste.enVol = false;
                if (generationDuDepart != generation) return;
                double reception = horloge != null ? horloge() : maintenant;
                piste.echecs = reussi ? 0 : piste.echecs + 1;
                double pas = cadence();
                double echeance = reception + (retryAfter > 0 ? retryAfter : pas);
                if (retryAfter <= 0 && !reussi)
                    echeance = Math.Min(echeance, UI2CanalTempsReel.EcheanceDeRepli(reception, piste.echecs, pas));
                piste.prochain = echeance;
                piste.reculJusqua = retryAfter > 0 ? reception + retryAfter : 0d;
            });
        }

        /// <summary>Ramène les échéances sans allonger un terme déjà plus proche.</summary>
        public static void RapprocherLesEcheances(double plafondDeLaListe, double plafondDuFil)
        {
            if (liste.arme && liste.prochain > plafondDeLaListe) liste.prochain = plafondDeLaListe;
            if (fil.arme && fil.prochain > plafondDuFil) fil.prochain = plafondDuFil;
        }

        /// <summary>Plus de fil ouvert : sa piste est oubliée, la liste continue.</summary>
        public static void OublierLeFil()
        {
            fil.arme = false;
            fil.room = string.Empty;
        }

        /// <summary>Hors de la vue : les deux pistes se désarment, le recul reste.</summary>
        public static void Desarmer()
        {
            liste.arme = false;
            OublierLeFil();
        }

        public static void OublierLeCompte()
        {
            Desarmer();
            // Une réponse encore en vol pour l'ancien compte est ignorée.
            generation++;
            liste.prochain = 0d; liste.reculJusqua = 0d; liste.echecs = 0;
            fil.prochain = 0d; fil.reculJusqua = 0d; fil.echecs = 0;
        }

        public static void ResetForTests()
        {
            OublierLeCompte();
            liste.enVol = false;
            fil.enVol = false;
        }

    }
}
