using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le vocabulaire sonore des menus UI2 : chaque son comporte une sémantique,
    /// et les interactions homonymes l'emploient de la même manière d'un menu à l'autre.
    /// </summary>
    public static class UI2Sons
    {
        /// <summary>Crans sonores d'une roue de récompense.</summary>
        public enum Cran : int
        {
            /// <summary>Rotation en cours.</summary>
            Tic = 0,
            /// <summary>Appui sur le bouton.</summary>
            Appui = 1,
            /// <summary>Prix ou coût annoncé.</summary>
            Confirmation = 2,
            /// <summary>Achat confirmé.</summary>
            Succes = 3,
            /// <summary>Accueil de la récompense.</summary>
            Fete = 4,
            /// <summary>Échec d'achat.</summary>
            Refus = 5,
            /// <summary>Entrée d'une modale.</summary>
            Navigation = 6,
            /// <summary>La partie recherchée est prête à recevoir le joueur.</summary>
            PartieTrouvee = 7
        }


        #region tics

        public const string Tag = "UI2_SON";

        /// <summary>Une fenêtre par identifiant sonore : un même son rejoué trop vite
        /// ne devient pas une rafale, sans brider d'autres sons.</summary>
        public const float MemeSonMin = 0.05f;

        /// <summary>Variation de hauteur, même écart dans les deux sens.</summary>
        public const float VariationHauteur = 0.04f;

        /// <summary>Bornes des sons brefs; les sons longs gardent leur timbre.</summary>
        public const float SonCourtMax = 0.15f;

        /// <summary>Plafond de tics d'un compteur.</summary>
        public const int TicsCompteurMax = 12;

        /// <summary>Cadence plancher d'un flash.</summary>
        public const float FlashIntervalleMin = 0.34f;

        /// <summary>Sortie de remplacement des bancs d'essai : quand elle est posée,
        /// les sons y sont envoyés au lieu de l'AudioManager.</summary>
        internal static System.Action<string> SortieDesBancs;

        /// <summary>
        /// Last play time for each sound identifier, in unscaled seconds. This is shared by every
        /// menu, so the throttle window covers all callers.
        /// </summary>
        private static readonly Dictionary<string, float> dernierJeu = new Dictionary<string, float>();

        #endregion

        #region Sons de menu

        /// <summary>Ouverture d'une modale.</summary>
        public const string OuvertureDeModale = "event:/ui/show";

        /// <summary>Ouverture d'une alerte bloquante distincte du menu ordinaire.</summary>
        public const string OuvertureDAlerte = "event:/ui/show_alert";

        /// <summary>Fermeture de modale.</summary>
        public const string Retour = "event:/ui/back";

        /// <summary>Toast de succès et progression.</summary>
        public const string ToastSucces = "event:/ui/progress_show";

        /// <summary>Toast d'erreur.</summary>
        public const string ToastErreur = "event:/ui/nope";

        /// <summary>Toast informatif.</summary>
        public const string ToastInfo = "event:/ui/show";

        /// <summary>Notification sociale durablement affichée.</summary>
        public const string NotificationSociale = "event:/ui/show_alert";

        public const string Ouverture = "event:/ui/on";
        public const string Survol = "event:/ui/select";
        public const string Envoi = "event:/ui/submit";
        public const string Refus = "event:/ui/nope";
        public const string Bulle = "event:/ui/show";
        public const string Curseur = "event:/ui/slider";
        public const string BasculeAllumee = "event:/ui/on";
        public const string BasculeEteinte = "event:/ui/off";
        public const string BotAjoute = "event:/ui/add_bot";
        public const string BotRetire = "event:/ui/remove_bot";

        /// <summary>
        /// A higher value wins. A closing sound never replaces an opening or notification sound
        /// that is queued in the same frame.
        /// </summary>
        private const int PrioriteFermeture = 0;
        private const int PrioriteToast = 1;
        private const int PrioriteOuverture = 2;
        private const int PrioriteNotification = 3;

        /// <summary>Son associé à un cran de roue.</summary>
        public static string SonDuCran(Cran cran)
        {
            switch (cran)
            {
                case Cran.Tic: return Survol;
                case Cran.Appui: return Envoi;
                case Cran.Confirmation: return ToastSucces;
                case Cran.Succes: return "event:/ui/unlock_item";
                case Cran.Fete: return "event:/ui/unlock_item";
                case Cran.Refus: return Refus;
                case Cran.Navigation: return OuvertureDeModale;
                case Cran.PartieTrouvee: return "event:/ui/show_seeker";
                default: return null;
            }
        }

        /// <summary>Intensité de vibration associée à un cran.</summary>
        public static float VibrationManette(Cran cran)
        {
            switch (cran)
            {
                case Cran.Confirmation: return 0.08f;
                case Cran.Succes: return 0.12f;
                // Celebration vibration reuses SonCourtMax, so it is 0.15.
                case Cran.Fete: return SonCourtMax;
                case Cran.PartieTrouvee: return 0.30f;
                default: return 0f;
            }
        }

        /// <summary>Joue le son d'un cran et sa vibration.</summary>
        public static void Jouer(Cran cran)
        {
            Jouer(SonDuCran(cran));
            UI2Vibrations.Cran(cran);
        }

        /// <summary>Décision sans moteur audio, pour qu'elle reste testable en éditeur.</summary>
        public static bool Autorise(string son, float maintenant)
        {
            if (string.IsNullOrEmpty(son))
                return false;
            if (dernierJeu.TryGetValue(son, out float dernier)
                && maintenant - dernier < MemeSonMin - 0.0001f && maintenant >= dernier)
                return false;
            dernierJeu[son] = maintenant;
            return true;
        }

        /// <summary>Joue un son bref, soumis à la fenêtre par identifiant.</summary>
        public static void Jouer(string evenement)
        {
            if (string.IsNullOrEmpty(evenement) || !PeutSonner())
                return;
            if (!Autorise(evenement, Time.unscaledTime))
                return;
            Sortir(evenement);
        }

        /// <summary>Tic dont le nombre ne dépasse jamais <paramref name="max"/>.</summary>
        public static bool TicCompte(string evenement, ref int tics, int max)
        {
            if (string.IsNullOrEmpty(evenement) || tics >= max || !PeutSonner())
                return false;
            dernierJeu[evenement] = Time.unscaledTime;
            Sortir(evenement);
            tics++;
            return true;
        }

        private static bool PeutSonner()
        {
            // The test-bench output takes precedence even outside play mode. Otherwise this
            // requires play mode and an existing AudioManager.
            return SortieDesBancs != null
                || (Application.isPlaying && Singleton<AudioManager>.InstanceExists);
        }

        private static void Sortir(string evenement)
        {
            if (SortieDesBancs != null)
                SortieDesBancs(evenement);
            else
                Singleton<AudioManager>.Instance.PlayOneShot(evenement);
            // Counted only when a sound is actually emitted, including to the test bench.
            Joues++;
            Dernier = evenement;
        }

        #endregion

        #region Sons de commandes

        /// <summary>Ajout ou retrait d'un bot.</summary>
        public static void SiegeDeBot(bool ajoute)
        {
            Demander(ajoute ? BotAjoute : BotRetire, PrioriteToast);
        }

        /// <summary>Cran de curseur.</summary>
        public static void CranDeCurseur()
        {
            Demander(Curseur, PrioriteToast);
        }

        /// <summary>Bascule visiblement allumée ou éteinte.</summary>
        public static void Bascule(bool allumee)
        {
            Demander(allumee ? BasculeAllumee : BasculeEteinte, PrioriteToast);
        }

        #endregion

        #region Modales

        /// <summary>Nombre de sons émis et dernier son émis, pour la validation sans haut-parleur.</summary>
        public static int Joues { get; private set; }
        public static string Dernier { get; private set; }

        /// <summary>Son d'entrée d'un écran ouvert en modale, sauf pour les écrans
        /// qui portent eux-mêmes leur son d'entrée.</summary>
        public static void OuvertureDEcran(UI2MenuBase ecran, bool enModale)
        {
            if (ecran == null)
                return;
            // Screens that carry their own entry sound also cancel anything already queued, so no
            // second opening sound plays over them.
            if (SonneSonEntree(ecran))
            {
                Annuler();
                return;
            }
            if (!enModale || ecran.EstUnOverlayDeJeu)
                return;
            Demander(ecran is UI2AlertModal ? OuvertureDAlerte : OuvertureDeModale, PrioriteOuverture);
        }

        /// <summary>Fermeture d'une modale.</summary>
        public static void FermetureDEcran(UI2MenuBase ecran)
        {
            if (ecran == null || ecran.EstUnOverlayDeJeu)
                return;
            Demander(Retour, PrioriteFermeture);
        }

        /// <summary>Son d'un toast selon son type.</summary>
        public static void Toast(UI2Toast.Type type)
        {
            Demander(type == UI2Toast.Type.Erreur ? ToastErreur
                : (type == UI2Toast.Type.Succes ? ToastSucces : ToastInfo), PrioriteToast);
        }

        /// <summary>Notification sociale.</summary>
        public static void Notification()
        {
            Demander(NotificationSociale, PrioriteNotification);
        }


        #endregion

        #region File d'attente

        private static string enAttente;
        private static int prioriteEnAttente = -1;
        private static Tween minuterie;

        /// <returns>true si l'écran porte lui-même son son
        /// d'entrée (<see cref="Cran.PartieTrouvee"/>).</returns>
        public static bool SonneSonEntree(UI2MenuBase ecran)
        {
            return ecran is UI2ReadyCheckModal;
        }

        /// <summary>
        /// Keeps a single sound per zero-delay timer. Equal or higher priority replaces the queued
        /// sound; lower priority is dropped. Example: a close (0) after an open (2) in the same
        /// frame is ignored.
        /// </summary>
        private static void Demander(string son, int priorite)
        {
            if (!Application.isPlaying || string.IsNullOrEmpty(son))
                return;
            if (enAttente != null && priorite < prioriteEnAttente)
                return;
            enAttente = son;
            prioriteEnAttente = priorite;
            // Only one timer is scheduled. Later requests just overwrite the queued sound that the
            // timer will play.
            if (minuterie == null || !minuterie.IsActive())
                minuterie = UI2Mouvement.Minuterie(0f, JouerLAttente);
        }

        private static void Annuler()
        {
            enAttente = null;
            prioriteEnAttente = -1;
        }

        /// <summary>
        /// The queue is cleared before playing, so a request made during playback starts a new
        /// cycle. The queued sound still goes through the throttle window.
        /// </summary>
        private static void JouerLAttente()
        {
            string son = enAttente;
            Annuler();
            minuterie = null;
            Jouer(son);
        }

        #endregion
    }
}
