using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'etat de fond des envois, pour l'accueil et partout ou l'on n'a pas a ouvrir l'atelier.
    /// 
    /// On compte les dossiers servis encore actifs (non termines, ou prets mais pas encore vus) :
    ///   1. aucun : la puce ne montre rien ;
    ///   2. plusieurs : une phrase de nombre, en attente si l'un d'eux reclame le joueur ;
    ///   3. un seul : la phrase propre de ce dossier.
    /// </summary>
    public static class UI2PuceDAtelier
    {
        /// <summary>Le code des phrases d'etat d'envoi de la puce.</summary>
        public const string Tag = "UI2_PUCE_ATELIER";

        /// <summary>
        /// La puce de l'accueil : lit les dossiers (<see cref="UI2Creation.Dossiers"/>) et les
        /// notifications de pret que le joueur n'a pas lues
        /// (<see cref="UI2NotificationsDeCreation.LivraisonNonVue"/>).
        /// </summary>
        public static Resume ResumePourLAccueil()
        {
            return Resumer(UI2Creation.Dossiers, UI2NotificationsDeCreation.LivraisonNonVue);
        }

        /// <summary>
        /// Le calcul, separe des dossiers et des notifications pour pouvoir le lire sans UnityEngine.
        /// </summary>
        public static Resume Resumer(
            IList<UI2Creation.Dossier> dossiers,
            Func<UI2Creation.Dossier, bool> livraisonNonVue)
        {
            Resume resultat = new Resume { terme = string.Empty };
            if (dossiers == null)
            {
                return resultat;
            }

            UI2Creation.Dossier dernier = null;
            int actifs = 0;
            bool attente = false;
            for (int i = 0; i < dossiers.Count; i++)
            {
                UI2Creation.Dossier candidat = dossiers[i];
                // Only served dossiers count; null entries and unserved ones are skipped.
                if (candidat == null || !candidat.instantane.servi)
                {
                    continue;
                }
                UI2Creation.EtatDeDossier etat = candidat.Etat;

                // Une livraison non lue reste a montrer, meme quand le dossier est deja termine.
                bool pretNonVue = etat == UI2Creation.EtatDeDossier.Prete && livraisonNonVue != null && livraisonNonVue(candidat);
                if (UI2Atelier.Terminal(etat) && !pretNonVue)
                {
                    continue;
                }
                actifs++;
                dernier = candidat;
                // One waiting dossier is enough to switch the plural phrase and tone to waiting.
                attente |= pretNonVue ||
                           etat == UI2Creation.EtatDeDossier.AttenteDuChoix ||
                           UI2Atelier.AttendLAccord(etat);
            }

            if (actifs == 0)
            {
                return resultat; // aucun envoi : rien a montrer
            }
            resultat.visible = true;
            resultat.nombre = actifs;

            // With several active dossiers no single target is set; the count becomes the phrase
            // argument, e.g. 3 active gives arguments { 3 }.
            if (actifs > 1)
            {
                resultat.terme = attente ? "ui2_cux_puce_plusieurs_attente" : "ui2_cux_puce_plusieurs";
                resultat.arguments = new object[] { actifs };
                resultat.ton = attente ? Ton.Attend : Ton.Calme;
                return resultat;
            }

            // With exactly one active dossier, dernier is that dossier.
            resultat.cible = dernier;
            PoserLaPhraseDUnDossier(ref resultat, dernier);
            return resultat;
        }

        /// <summary>La phrase et le ton d'un dossier seul actif.</summary>
        private static void PoserLaPhraseDUnDossier(ref Resume resultat, UI2Creation.Dossier dossier)
        {
            // Checks run in priority order: ready, awaiting a choice, awaiting agreement, paused,
            // queued, boards, then the generic preparing phrase.
            UI2Creation.EtatDeDossier etat = dossier.Etat;
            if (etat == UI2Creation.EtatDeDossier.Prete)
            {
                resultat.ton = Ton.Attend;
                resultat.terme = dossier.Sujet == UI2Creation.Sujet.Accessoire
                    ? "ui2_cux_annonce_prete_piece_titre"
                    : "ui2_cux_annonce_prete_creature_titre";
                return;
            }
            if (etat == UI2Creation.EtatDeDossier.AttenteDuChoix)
            {
                resultat.ton = Ton.Attend;
                resultat.terme = "ui2_cux_puce_choix";
                return;
            }
            if (UI2Atelier.AttendLAccord(etat))
            {
                resultat.ton = Ton.Attend;
                resultat.terme = "ui2_cux_puce_avis";
                return;
            }

            UI2Atelier.SituationDeFile situation = UI2Atelier.Situation(dossier, etat, false);
            if (situation == UI2Atelier.SituationDeFile.EnPause)
            {
                resultat.ton = Ton.Pause;
                resultat.terme = "ui2_cux_puce_pause";
                return;
            }
            if (situation == UI2Atelier.SituationDeFile.EnFile)
            {
                int position = UI2Creation.PositionDuDossierDansLaFile(dossier);
                // A negative position means unknown and shows the plain queue phrase; 0 means it
                // is the player's turn; only a positive position is passed as an argument, e.g. 4
                // gives { 4 }.
                resultat.terme = position < 0
                    ? "ui2_cux_puce_file"
                    : (position == 0 ? "ui2_cux_puce_file_tour" : "ui2_cux_puce_file_position");
                resultat.arguments = position > 0 ? new object[] { position } : null;
                return;
            }
            if (etat == UI2Creation.EtatDeDossier.PreparationDesPlanches &&
                dossier.instantane.phase == UI2CreationContrat.Phase.PlanchesEnCours)
            {
                resultat.terme = "ui2_cux_puce_planches";
                resultat.arguments = new object[] { UI2Atelier.PlanchesPretes(dossier) };
                return;
            }
            resultat.terme = "ui2_cux_puce_prepare";
        }

        /// <summary>Le resultat du widget.</summary>
        public struct Resume
        {
            /// <summary>Faux quand aucun envoi n'est actif.</summary>
            public bool visible;

            /// <summary>Le terme de palette de la phrase (<see cref="UI2CreationPresentation"/>).</summary>
            public string terme;

            /// <summary>Les arguments de la phrase (la position dans la file, le nombre d'envois).</summary>
            public object[] arguments;

            /// <summary>Le ton visuel (<see cref="Ton"/>).</summary>
            public Ton ton;

            /// <summary>Le dossier que la puce montre ; null si aucun ou s'il y en a plusieurs.</summary>
            public UI2Creation.Dossier cible;

            /// <summary>Le nombre d'envois encore actifs.</summary>
            public int nombre;

            /// <summary>La phrase, en langue du joueur : pour le journal et les tests.</summary>
            public string Texte
            {
                get
                {
                    if (!visible)
                    {
                        return string.Empty;
                    }
                    // Null arguments are replaced by an empty array before formatting.
                    return UI2CreationPresentation.Texte(terme, arguments ?? new object[0]);
                }
            }
        }

        /// <summary>Le ton visuel de la puce.</summary>
        public enum Ton
        {
            /// <summary>Le calme : rien d'urgent, un envoi tranquille.</summary>
            Calme,

            /// <summary>L'attente : une action est offerte au joueur.</summary>
            Attend,

            /// <summary>La pause : l'envoi est en pause.</summary>
            Pause,
        }
    }
}
