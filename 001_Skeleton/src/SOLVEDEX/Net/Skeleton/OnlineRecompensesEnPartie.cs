using System;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les récompenses portées en partie, vues par l'interface : celles de chaque siège publiées
    /// par la chambre, la roue d'emotes du siège local, la demande d'emote à envoyer au serveur et
    /// les emotes jouées qu'il diffuse. Le serveur décide : une demande n'est qu'une demande.
    /// </summary>
    public static class OnlineRecompensesEnPartie
    {
        public const string Tag = "NET_RECOMPENSES_EN_PARTIE";

        private static readonly object verrou = new object();
        private static int demandeEnAttente = -1;
        private static double prochaineEmotePermiseA;

        /// <summary>Une emote jouée est arrivée du serveur.</summary>
        public static event Action<EmoteJoueeV29> EmoteJouee;

        /// <summary>Le siège du joueur local ; -1 hors partie.</summary>
        public static int SiegeLocal
        {
            get
            {
                var runtime = PlayableOnlineRuntime.Instance;
                return runtime != null ? runtime.LocalSlot : -1;
            }
        }

        /// <summary>Les récompenses publiées pour ce siège, ou null.</summary>
        public static SeatRewardsV29 Recompenses(int siege) => OnlineSeatRecompenses.Get(siege);

        /// <summary>Les récompenses du siège local, dont sa roue d'emotes ; null hors partie.</summary>
        public static SeatRewardsV29 RoueLocale
        {
            get
            {
                int siege = SiegeLocal;
                return siege >= 0 ? Recompenses(siege) : null;
            }
        }

        /// <summary>Le disque du siège quand le backend le connaît ; vide sinon.</summary>
        public static string Frisbee(int siege)
        {
            SeatRewardsV29 recompenses = Recompenses(siege);
            return recompenses != null && recompenses.DisqueConnu ? recompenses.SkinDeDisque ?? string.Empty : string.Empty;
        }

        /// <summary>Les secondes d'attente avant la prochaine emote permise, selon la dernière cadence servie.</summary>
        public static double SecondesAvantProchaineEmote
        {
            get
            {
                lock (verrou) return Math.Max(0d, prochaineEmotePermiseA - Time.realtimeSinceStartupAsDouble);
            }
        }

        /// <summary>
        /// Demande l'emote de cet emplacement de la roue locale. Faux avec la raison quand la
        /// demande ne peut pas partir : hors partie, emplacement vide, demande déjà en attente ou
        /// cadence encore en cours.
        /// </summary>
        public static bool DemanderEmote(int index, out string raison)
        {
            raison = string.Empty;
            if (index < 0 || index >= SeatRewardsV29.EmplacementsDeRoue) { raison = "index-hors-roue"; return false; }
            SeatRewardsV29 roue = RoueLocale;
            if (roue == null) { raison = "hors-partie"; return false; }
            if (roue.Emote(index).Length == 0) { raison = "emote-vide"; return false; }
            lock (verrou)
            {
                if (demandeEnAttente >= 0) { raison = "demande-en-attente"; return false; }
                if (prochaineEmotePermiseA > Time.realtimeSinceStartupAsDouble) { raison = "cadence"; return false; }
                demandeEnAttente = index;
            }
            return true;
        }

        /// <summary>Prend la demande en attente pour l'envoyer au serveur ; faux sans demande.</summary>
        public static bool TryPrendreLaDemande(out int index)
        {
            lock (verrou)
            {
                index = demandeEnAttente;
                demandeEnAttente = -1;
                return index >= 0;
            }
        }

        /// <summary>La cadence servie : plus d'emote avant ce délai.</summary>
        public static void NoterLaCadence(double secondes)
        {
            lock (verrou) prochaineEmotePermiseA = Time.realtimeSinceStartupAsDouble + Math.Max(0d, secondes);
        }

        /// <summary>Une emote diffusée par le serveur est publiée à l'interface.</summary>
        public static void PublierLEmote(EmoteJoueeV29 emote)
        {
            Action<EmoteJoueeV29> abonnes = EmoteJouee;
            if (abonnes == null) return;
            try { abonnes(emote); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
