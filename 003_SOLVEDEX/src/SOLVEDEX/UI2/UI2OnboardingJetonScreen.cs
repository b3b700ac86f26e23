/*
 * Drives the onboarding modal that offers a newly granted creation token. Ouvrir is the gate: it
 * refuses while creation dossiers are active or a draft is at confirmation, asks
 * UI2JetonDeCreation whether to open, prepares the marked column, pushes the screen, and only then
 * marks the offer as proposed. Setup and Init bind the buttons once. Init also sets the initial
 * focus, fills the columns through Poser and places the featured creature. The create button
 * acknowledges, closes and routes to the atelier. The later link, the close prompt and cancel
 * input all go through PlusTard. gesteEnCours blocks a second gesture until Cleanup or Preparer
 * resets it.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Modal d'onboarding à l'arrivée d'un jeton de création. L'acquittement est écrit AVANT l'aiguillage
    // vers l'atelier.
    public sealed class UI2OnboardingJetonScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2OnboardingJetonScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2OnboardingJetonScreen";
        public const string MissingTag = "UI2_ONBOARDING_JETON_ABSENT";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI sousTitre;

        public Colonne[] colonnes;

        public UI2ButtonStyle boutonCreer;
        public UI2ButtonStyle lienPlusTard;
        public UI2ButtonStyle promptFermer;
        public UI2CreatureStage vedette;

        public const string VedetteTag = "UI2_ONBOARDING_VEDETTE";

        public UI2ButtonStyle lienCommentJouer;

        public const string CreerScreenName = "UI2AtelierScreen";

        private string colonneMarquee;
        private bool gesteEnCours;
        private bool cableUneFois;

        public string ColonneMarquee
        {
            get { return colonneMarquee; }
        }

        public static bool Ouvrir()
        {
            if (UI2Creation.DossiersActifs > 0 || UI2Creation.EtapeDuBrouillon == UI2Creation.Etape.Confirmation)
            {
                return false;
            }
            string colonne;
            string cause;
            if (!UI2JetonDeCreation.DoitSOuvrir(out colonne, out cause))
            {
                UI2JetonDeCreation.Journaliser("ouverture=refusee", "cause=" + cause);
                return false;
            }
            var ecran = UI2Menus.Get(CatalogName) as UI2OnboardingJetonScreen;
            if (ecran == null)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag + " connus=" + UI2Menus.Count
                    + " consequence=le-jeton-offert-reste-invisible");
                return false;
            }
            // Preparer runs before Open so that Init, which runs on opening, already knows the
            // marked column for focus and halos.
            ecran.Preparer(colonne);
            if (!UI2Menus.Open(CatalogName))
            {
                UI2JetonDeCreation.Journaliser("ouverture=refusee", "cause=pile-refuse");
                return false;
            }
            // The offer is marked as proposed only after the menu stack has accepted the screen.
            UI2JetonDeCreation.MarquerPropose();
            UI2JetonDeCreation.Journaliser("ouverture=ok", "colonne=" + colonne);
            return true;
        }

        public void Preparer(string colonne)
        {
            colonneMarquee = colonne;
            gesteEnCours = false;
            // If the screen is already open it is refreshed at once; otherwise Init will call
            // Poser.
            if (IsOpen)
            {
                Poser();
            }
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // Runs before base.Init, so initialSelection is already assigned when the base
            // initialisation executes.
            PoserLeFocusInitial();
            base.Init();
            CablerUneFois();
            Poser();
            PoserLaVedetteDuJour();
        }

        public void PoserLaVedetteDuJour()
        {
            if (vedette == null || !Application.isPlaying)
            {
                return;
            }
            var noms = UI2CreatureCatalog.NomsConnus();
            // The index is derived from the current UTC date and the count of known creatures; a
            // null list is passed as zero. A negative result means there is nothing to show, and
            // the stage is hidden.
            int amorce = UI2TitleScreen.IndexDeLaVedette(DateTime.UtcNow, noms != null ? noms.Count : 0);
            if (amorce < 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_ONBOARDING_VEDETTE etat=aucun-cast consequence=scene-vide");
                vedette.gameObject.SetActive(false);
                return;
            }
            bool posee = vedette.Poser(noms[amorce], UI2TailleCreature.Vedette, HatType.None);
            Debug.Log("[BBBUI2] UI2_ONBOARDING_VEDETTE creature=" + noms[amorce]
                + " index=" + amorce + " sur=" + noms.Count + " posee=" + (posee ? 1 : 0));
            if (!posee)
            {
                vedette.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Both OnSetup and Init call this method. The flag makes every call after the first a
        /// no-op, so the handlers are bound only once per instance.
        /// </summary>
        private void CablerUneFois()
        {
            if (cableUneFois)
            {
                return;
            }
            cableUneFois = true;
            // Le modal se tient à jour lui-même: le rappel UI2Creation.Change s'abonne au montage et se retire au démontage.
            LierEvenement("creation-onboarding", () => UI2Creation.Change += Poser, () => UI2Creation.Change -= Poser);
            if (colonnes != null)
            {
                foreach (var c in colonnes)
                {
                    if (c != null)
                    {
                        // Every column button opens the same token information modal, whatever the
                        // column's tier.
                        Brancher(c.bouton, () => UI2Menus.OpenModal("UI2TokenInfoModal"));
                    }
                }
            }
            Brancher(boutonCreer, CreerMaCreature);
            Brancher(lienPlusTard, PlusTard);
            Brancher(promptFermer, PlusTard);
            Brancher(lienCommentJouer, OuvrirCommentJouer);
        }

        private void OuvrirCommentJouer()
        {
            if (!UI2Menus.Open("UI2HowToScreen"))
            {
                Debug.LogWarning("[BBBUI2] UI2_ONBOARDING_COMMENT_JOUER resultat=refus cause=ecran-absent");
            }
        }

        private void Brancher(UI2ButtonStyle style, UnityEngine.Events.UnityAction geste)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, geste);
        }

        // Mise à jour: au montage, à chaque changement de création et à la préparation.
        public void Poser()
        {
            if (colonnes == null)
            {
                return;
            }
            var palette = UI2Palette.Current;
            for (int i = 0; i < colonnes.Length; i++)
            {
                var colonne = colonnes[i];
                if (colonne == null)
                {
                    continue;
                }
                if (colonne.exemple != null)
                {
                    colonne.exemple.text = UI2CreationPresentation.Exemple(i);
                }
                if (colonne.accroche != null)
                {
                    colonne.accroche.text = UI2CreationPresentation.Texte(
                        new[] { "ui2_u1_beep", "ui2_u1_boop", "ui2_u1_bap" }[i]);
                }
                if (colonne.nom != null)
                {
                    colonne.nom.text = UI2JetonDeCreation.NomDuTier(
                        colonne.tier, UI2Strings.CurrentLanguageCode());
                }
                bool marque = !string.IsNullOrEmpty(colonneMarquee)
                    && string.Equals(colonne.tier, colonneMarquee, StringComparison.Ordinal);
                if (colonne.halo != null && colonne.halo.gameObject.activeSelf != marque)
                {
                    colonne.halo.gameObject.SetActive(marque);
                }
                if (colonne.nom != null && palette != null)
                {
                    colonne.nom.color = UI2Clair.Encre;
                }
            }
        }

        public void PoserLeFocusInitial()
        {
            // The create button is the default focus. A column whose tier equals the marked column
            // replaces it, and if several match, the last one wins. When nothing is found,
            // initialSelection is left unchanged.
            GameObject premier = boutonCreer != null ? boutonCreer.gameObject : null;
            if (colonnes != null)
            {
                foreach (var c in colonnes)
                {
                    if (c != null && c.tier == colonneMarquee && c.bouton != null)
                    {
                        premier = c.bouton.gameObject;
                    }
                }
            }
            foreach (var region in GetComponentsInChildren<UI2RegionDeFocus>())
            {
                if (region.nomRegion == "OnboardingCartes" && premier != null)
                {
                    region.premiereSelection = premier.GetComponent<UnityEngine.UI.Selectable>();
                }
            }
            if (premier == null)
            {
                return;
            }
            initialSelection = premier;
            UI2JetonDeCreation.Journaliser(
                "focus=cta",
                "regime=" + (UI2Peripherique.ManetteActive ? "manette" : "clavier-souris"));
        }

        // Geste primaire: acquitter puis aiguiller vers l'atelier.
        public void CreerMaCreature()
        {
            if (gesteEnCours)
            {
                return;
            }
            string echec;
            if (!UI2JetonDeCreation.JetonToujoursLa(out echec))
            {
                UI2JetonDeCreation.Journaliser(
                    "cta=refuse",
                    "cause=" + echec + " consequence=aucune-route");
                return;
            }
            if (UI2CreationPresentation.CompteAVerifier)
            {
                // The account screen opens without setting gesteEnCours, so the player can come
                // back and press again.
                UI2Menus.Open("UI2AccountScreen");
                return;
            }
            if (UI2CreationPresentation.AdmissionEnAttente() != null)
            {
                return;
            }
            gesteEnCours = true;
            Acquitter(UI2JetonDeCreation.Decision.CreerMaintenant);
            UI2JetonDeCreation.Journaliser("cta=ok", "route=" + CreerScreenName);
            Fermer();
            UI2AtelierScreen.OuvrirUneNouvelleDemande(
                UI2AtelierPresentation.Origine.Accueil, true, string.Empty, colonneMarquee);
        }

        public void PlusTard()
        {
            if (gesteEnCours)
            {
                return;
            }
            // The flag is set even when no acknowledgement is sent, so a repeated cancel or close
            // press during closing does nothing.
            gesteEnCours = true;
            if (UI2JetonDeCreation.PlusTardAcquitte)
            {
                Acquitter(UI2JetonDeCreation.Decision.PlusTard);
            }
            else
            {
                UI2JetonDeCreation.Journaliser(
                    "plus-tard=sans-acquittement",
                    "consequence=l-invitation-revient-a-la-prochaine-session");
            }
            Fermer();
        }

        private static void Acquitter(UI2JetonDeCreation.Decision decision)
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UI2JetonDeCreation.Journaliser(
                    "acquittement=impossible",
                    "cause=aucun-client consequence=drapeau-toujours-arme");
                return;
            }
            // The request is sent with a null second argument. When no client exists, the flag
            // stays armed and nothing is retried here.
            client.AcquitterLOnboardingDuJeton(decision, null);
        }

        public bool Fermer()
        {
            // In play mode the screen closes only when it is open and on top, so it never pops
            // another menu. Outside play mode it closes the top menu unconditionally.
            if (Application.isPlaying)
            {
                if (!IsOpen || !IsTopMenu())
                {
                    return false;
                }
            }
            UI2Menus.CloseTop();
            return true;
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            // Cancel input acts like "later", but only while this modal is the top menu.
            if (ReadCancelDown())
            {
                PlusTard();
            }
        }

        public override void Cleanup()
        {
            // Resetting the flag lets the next opening accept gestures again; colonneMarquee is
            // kept until the next Preparer.
            gesteEnCours = false;
            base.Cleanup();
        }

        [Serializable]
        public sealed class Colonne
        {
            public string tier;
            public Image sceau;
            public TextMeshProUGUI nom;
            public TextMeshProUGUI accroche;
            public TextMeshProUGUI exemple;
            public Image halo;
            public UI2ButtonStyle bouton;
        }
    }
}
