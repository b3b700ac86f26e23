/*
 * Turns a snapshot of an online match rejoin into presentation choices. EtatDe reduces the
 * Instantane fields to an Etat, and the term, glyph and flag helpers read that Etat, together with
 * whether the flow started from the home screen. Statut builds the localized status line with the
 * attempt number and countdown. A second set of helpers handles in-match notices (Avis): their
 * glyph, title and text terms, whether they persist, and whether the bot-plays-for-you notice may
 * show once DelaiAvantLeBotPourToi has passed. SuiteDe maps a rejoin outcome to the follow-up the
 * interface shows.
 */
using System;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    public static class UI2RetourEnPartie
    {
        public const string Tag = "UI2_RETOUR_EN_PARTIE";

        public const string CauseAccueil = "accueil";

        public const float DelaiAvantLeBotPourToi = 0.5f;

        /// <summary>
        /// Reconnecting outranks the stage; otherwise only a Waiting stage shows anything. Within
        /// Waiting, the invited, loading and loaded phases show loading, a seated client shows
        /// nothing, and any other phase shows the waiting state.
        /// </summary>
        public static Etat EtatDe(Instantane instantane)
        {
            if (instantane.Reconnecting)
            {
                return Etat.Reconnexion;
            }

            if (instantane.Stage != OnlineRejoinStage.Waiting)
            {
                return Etat.Aucun;
            }

            switch (instantane.Phase)
            {
                case OnlineRejoinClientPhase.Invited:
                case OnlineRejoinClientPhase.Loading:
                case OnlineRejoinClientPhase.Loaded:
                    return Etat.Chargement;
                case OnlineRejoinClientPhase.Seated:
                    return Etat.Aucun;
                default:
                    return Etat.Attente;
            }
        }

        public static bool Montre(Etat etat)
        {
            return etat != Etat.Aucun;
        }

        public static string TermeDuTitre(Etat etat, bool depuisLAccueil)
        {
            switch (etat)
            {
                case Etat.Reconnexion:
                    return depuisLAccueil ? "ui2_retour_titre_accueil" : "ui2_retour_titre_reconnexion";
                case Etat.Attente:
                    return "ui2_retour_titre_attente";
                case Etat.Chargement:
                    return "ui2_retour_titre_chargement";
                default:
                    return "ui2_retour_titre_reconnexion";
            }
        }

        public static string TermeDuCorps(Etat etat, bool depuisLAccueil)
        {
            switch (etat)
            {
                case Etat.Reconnexion:
                    return depuisLAccueil ? "ui2_retour_corps_accueil" : "ui2_retour_corps_perte";
                case Etat.Attente:
                    return "ui2_retour_corps_attente";
                case Etat.Chargement:
                    return "ui2_retour_corps_chargement";
                default:
                    return "ui2_retour_corps_perte";
            }
        }

        /// <summary>
        /// Only Attente and Reconnexion produce text. For Reconnexion with a scheduled attempt
        /// still in the future, it shows the next attempt number and the seconds rounded up;
        /// otherwise a connecting line shows the attempt number. Example: Scheduled,
        /// AttemptsStarted 2 and 3.4 s left gives attempt 3 in 4 s.
        /// </summary>
        public static string Statut(Instantane instantane, string langue)
        {
            Etat etat = EtatDe(instantane);

            if (etat == Etat.Attente)
            {
                return UI2Strings.Resolve("ui2_retour_statut_place", langue, "Your spot is saved");
            }

            if (etat != Etat.Reconnexion)
            {
                return string.Empty;
            }

            int secondes = SecondesAffichees(instantane);

            if (instantane.Stage == OnlineRejoinStage.Scheduled && secondes > 0)
            {
                // Clamped to at least 1, so a negative counter never shows attempt 0 or below.
                string prochain = Math.Max(1, instantane.AttemptsStarted + 1)
                    .ToString(CultureInfo.InvariantCulture);
                return UI2Strings.Format("ui2_retour_statut_essai", langue, "Attempt {0} in {1} s", prochain, secondes.ToString(CultureInfo.InvariantCulture));
            }

            // In a scheduled stage the next attempt has not started yet, hence the +1; otherwise
            // the started count is the current attempt.
            int essai = instantane.Stage == OnlineRejoinStage.Scheduled ? instantane.AttemptsStarted + 1 : instantane.AttemptsStarted;
            return UI2Strings.Format("ui2_retour_statut_connexion", langue, "Attempt {0} · connecting…", Math.Max(1, essai).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns zero unless the stage is scheduled with a positive, non-NaN delay. The tiny
        /// subtraction stops an exact whole value from rounding up one step: 3.0 gives 3, 2.2 gives
        /// 3 and 0.3 gives 1.
        /// </summary>
        public static int SecondesAffichees(Instantane instantane)
        {
            if (instantane.Stage != OnlineRejoinStage.Scheduled || double.IsNaN(instantane.SecondsUntilNextAttempt) || instantane.SecondsUntilNextAttempt <= 0d)
            {
                return 0;
            }

            // Un arrondi plancher montrerait « 0 s » alors qu'un essai passe dans moins d'une seconde.
            double secondes = instantane.SecondsUntilNextAttempt - 1e-06;
            return (int)Math.Ceiling(secondes);
        }

        public static bool StatutEnSucces(Etat etat)
        {
            return etat == Etat.Attente;
        }

        public static string GlypheDe(Etat etat)
        {
            return GlypheDe(etat, false);
        }

        /// <summary>
        /// Reconnexion and Aucun share the default glyph, which depends on whether the flow started
        /// from the home screen.
        /// </summary>
        public static string GlypheDe(Etat etat, bool depuisLAccueil)
        {
            switch (etat)
            {
                case Etat.Attente:
                    return "Hourglass";
                case Etat.Chargement:
                    return "Play";
                default:
                    return depuisLAccueil ? "GameController" : "ArrowsClockwise";
            }
        }

        public static bool EmblemePeint(Etat etat, bool depuisLAccueil)
        {
            return etat == Etat.Reconnexion && !depuisLAccueil;
        }

        public static bool AnneauTourne(Etat etat)
        {
            return etat == Etat.Reconnexion || etat == Etat.Chargement;
        }

        public static bool EmblemeJaune(Etat etat)
        {
            return etat == Etat.Chargement;
        }

        public static bool Eclats(Etat etat)
        {
            return etat == Etat.Attente || etat == Etat.Chargement;
        }

        /// <summary>
        /// Abandoning is offered while reconnecting or waiting, but not while loading.
        /// </summary>
        public static bool PeutAbandonner(Etat etat)
        {
            return etat == Etat.Reconnexion || etat == Etat.Attente;
        }

        /// <summary>
        /// Any outcome other than these three yields Rien.
        /// </summary>
        public static Suite SuiteDe(OnlineRejoinOutcome issue)
        {
            switch (issue)
            {
                case OnlineRejoinOutcome.Resumed:
                    return Suite.AvisDeMainReprise;
                case OnlineRejoinOutcome.Abandoned:
                    return Suite.ToastAbandon;
                case OnlineRejoinOutcome.Departed:
                    return Suite.ToastDepart;
                default:
                    return Suite.Rien;
            }
        }

        public static bool AccueilProposeLaPartie(bool matchProposable, bool campagneActive)
        {
            return matchProposable && !campagneActive;
        }

        /// <summary>
        /// Maps BotJouePourToi onto BotRemplace's index; every other value returns its own numeric
        /// value.
        /// </summary>
        public static int IndexDuGlyphe(Avis avis)
        {
            return avis == Avis.BotJouePourToi ? (int)Avis.BotRemplace : (int)avis;
        }

        public static string GlypheDeLAvis(Avis avis)
        {
            switch (avis)
            {
                case Avis.JoueurDeRetour:
                    return "HandWaving";
                case Avis.BotRemplace:
                case Avis.BotJouePourToi:
                    return "Robot";
                case Avis.OffreDeVictoire:
                    return "Crown";
                default:
                    return "Play";
            }
        }

        public static string TermeDuTitreDeLAvis(Avis avis)
        {
            switch (avis)
            {
                case Avis.JoueurDeRetour:
                    return "ui2_annonce_retour_titre";
                case Avis.BotRemplace:
                    return "ui2_annonce_bot_titre";
                case Avis.BotJouePourToi:
                    return "ui2_annonce_bot_pour_toi_titre";
                case Avis.OffreDeVictoire:
                    return "ui2_annonce_victoire_titre";
                default:
                    return "ui2_annonce_main_titre";
            }
        }

        public static string TermeDuTexteDeLAvis(Avis avis)
        {
            switch (avis)
            {
                case Avis.JoueurDeRetour:
                    return "ui2_annonce_retour_texte";
                case Avis.BotRemplace:
                    return "ui2_annonce_bot_texte";
                case Avis.BotJouePourToi:
                    // The generic text for BotJouePourToi assumes keyboard and mouse; a caller
                    // that knows the device can call TermeDeLaReprise directly.
                    return TermeDeLaReprise(UI2Peripherique.Genre.ClavierSouris);
                case Avis.OffreDeVictoire:
                    return "ui2_annonce_victoire_texte";
                default:
                    return "ui2_annonce_main_texte";
            }
        }

        /// <summary>
        /// Only JoueurDeRetour and BotRemplace insert a player name; other notices resolve their
        /// term, using the term itself as the fallback. A blank name becomes "PLAYER n", where n is
        /// the seat plus one and negative seats are clamped to 0. Example: seat 2 with no name
        /// gives PLAYER 3.
        /// </summary>
        public static string TitreDeLAvis(Avis avis, string nom, int siege, string langue)
        {
            string terme = TermeDuTitreDeLAvis(avis);

            if (avis != Avis.JoueurDeRetour && avis != Avis.BotRemplace)
            {
                return UI2Strings.Resolve(terme, langue, terme);
            }

            string joueur = string.IsNullOrWhiteSpace(nom)
                ? UI2Strings.Format("ui2_annonce_joueur", langue, "PLAYER {0}", (Math.Max(0, siege) + 1).ToString(CultureInfo.InvariantCulture))
                : nom.Trim();

            return UI2Strings.Format(terme, langue, "{0}", joueur);
        }

        public static bool AvisDePartieVivants(NetworkMenuSessionRuntime.SessionPhase phase)
        {
            return phase == NetworkMenuSessionRuntime.SessionPhase.MatchStarting
                || phase == NetworkMenuSessionRuntime.SessionPhase.Playing;
        }

        public static bool AvisPersistant(Avis avis)
        {
            return avis == Avis.OffreDeVictoire || avis == Avis.BotJouePourToi;
        }

        /// <summary>
        /// True only while Playing, for a seat in 0..5, with no reconnect and an Idle rejoin stage,
        /// and only when the seat's bit is set in masqueBot. Example: seat 2 with mask 0b00000100
        /// returns true.
        /// </summary>
        public static bool BotJouePourMoi(
            NetworkMenuSessionRuntime.SessionPhase phase,
            int siegeLocal,
            byte masqueBot,
            OnlineRejoinStage etapeDeRetour,
            bool reconnexion)
        {
            if (phase != NetworkMenuSessionRuntime.SessionPhase.Playing)
            {
                return false;
            }

            if (siegeLocal < 0 || siegeLocal >= 6)
            {
                return false;
            }

            if (reconnexion || etapeDeRetour != OnlineRejoinStage.Idle)
            {
                return false;
            }

            return (masqueBot & (1 << siegeLocal)) != 0;
        }

        /// <summary>
        /// A negative depuis always returns false; otherwise at least 0.5 s must have passed since
        /// depuis.
        /// </summary>
        public static bool AvisDuBotPourToiAffichable(bool botJouePourMoi, double depuis, double maintenant)
        {
            return botJouePourMoi && depuis >= 0d && maintenant - depuis >= DelaiAvantLeBotPourToi;
        }

        /// <summary>
        /// Anything other than a gamepad or touch, including keyboard and mouse, uses the keyboard
        /// term.
        /// </summary>
        public static string TermeDeLaReprise(UI2Peripherique.Genre peripherique)
        {
            switch (peripherique)
            {
                case UI2Peripherique.Genre.Manette: return "ui2_annonce_bot_pour_toi_pad";
                case UI2Peripherique.Genre.Tactile: return "ui2_annonce_bot_pour_toi_doigt";
                default: return "ui2_annonce_bot_pour_toi_clavier";
            }
        }

        public enum Etat
        {
            Aucun = 0,

            Reconnexion = 1,

            Attente = 2,

            Chargement = 3
        }

        public struct Instantane
        {
            public bool Reconnecting;

            public OnlineRejoinStage Stage;

            public OnlineRejoinClientPhase Phase;

            public int AttemptsStarted;

            public double SecondsUntilNextAttempt;

            public bool DepuisLAccueil;

            public OnlineRejoinOutcome LastOutcome;
        }

        public enum Avis
        {
            MainReprise = 0,

            JoueurDeRetour = 1,

            BotRemplace = 2,

            OffreDeVictoire = 3,

            BotJouePourToi = 4
        }

        public enum Suite
        {
            Rien = 0,

            AvisDeMainReprise = 1,

            ToastAbandon = 2,

            ToastDepart = 3
        }
    }
}
