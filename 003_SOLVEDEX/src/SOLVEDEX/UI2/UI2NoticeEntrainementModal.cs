/*
 * Shows the consent notice for training data and records the player's decision. OnSetup and Init
 * both bind the three buttons, and a flag keeps that binding to a single pass. Init makes the
 * modal ready for a new decision, shows the privacy button only when a link can be opened, and
 * puts the first selection on refuse. Accept, refuse and cancel all go through Conclure, which
 * logs the outcome once and closes the top menu.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Modale d'accord des données d'entraînement (UI2_NOTICE_ENTRAINEMENT_BOTS).
    ///
    /// UI2 ne capte rien : on choisit « d'accord » ou « refuser » ; la confidentialité
    /// se lit en secondaire. Fermer sans choix ne vaut pas accord.
    /// </summary>
    public sealed class UI2NoticeEntrainementModal : UI2MenuBase
    {
        public const string CatalogName = "UI2NoticeEntrainementModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2NoticeEntrainementModal";

        public const string DecisionTag = "UI2_NOTICE_ENTRAINEMENT_BOTS";

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;
        public UI2ButtonStyle boutonDAccord;
        public UI2ButtonStyle boutonRefuser;
        public UI2ButtonStyle boutonEnSavoirPlus;
        public UI2RegionDeFocus region;

        /// <summary>
        /// Becomes true on the first call to CablerUneFois, so the later call from Init does not
        /// add the listeners a second time.
        /// </summary>
        bool cable;
        /// <summary>
        /// Set by the first decision. It blocks a second log and a second CloseTop until Init
        /// clears it.
        /// </summary>
        bool sortie;

        // Modale non annulable : fermer sans choix ne vaut pas accord.
        public override bool SeFermeAuClicHorsDuPanneau => false;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // Cleared on each Init so a reopened modal can take a decision again.
            sortie = false;
            base.Init();
            CablerUneFois();

            bool lien = LienDisponible();
            // SetActive is called only when the wanted state differs from the current one.
            if (boutonEnSavoirPlus != null && boutonEnSavoirPlus.gameObject.activeSelf != lien)
                boutonEnSavoirPlus.gameObject.SetActive(lien);

            // La première sélection se pose sur « refuser ».
            if (region != null)
                region.premiereSelection = boutonRefuser != null ? boutonRefuser.GetComponent<Selectable>() : null;
        }

        private void CablerUneFois()
        {
            if (cable) return;
            cable = true;
            Lier(BoutonDe(boutonDAccord), Accepter);
            Lier(BoutonDe(boutonRefuser), Refuser);
            Lier(BoutonDe(boutonEnSavoirPlus), EnSavoirPlus);
        }

        private static Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        private static bool LienDisponible()
        {
            // Both conditions must hold: links can be opened, and the policy holds a non-empty
            // privacy link.
            return UI2LiensOfficiels.PeutOuvrirUnLien && !string.IsNullOrEmpty(LienDeConfidentialite());
        }

        private static string LienDeConfidentialite()
        {
            var portrait = UI2MiseAJour.Politique;
            // Returns null until the policy has been received, which hides the privacy button.
            return portrait.Recue ? portrait.LienDeConfidentialite : null;
        }

        /// <summary>Répond oui.</summary>
        public void Accepter() => Conclure("d-accord");

        public void Refuser() => Conclure("refus");

        /// <summary>Fermeture par annulation : ni oui ni non.</summary>
        public void FermerSansChoix() => Conclure("fermee-sans-choix");

        private void Conclure(string issue)
        {
            if (sortie) return;
            sortie = true;
            Debug.Log("[BBBUI2] " + DecisionTag + " issue=" + issue);
            UI2Menus.CloseTop();
        }

        public void EnSavoirPlus()
        {
            string lien = LienDeConfidentialite();
            // On failure the modal only logs a warning. It stays open and records no decision.
            if (string.IsNullOrEmpty(lien) || !UI2LiensOfficiels.Ouvrir(lien))
                Debug.LogWarning("[BBBUI2] " + DecisionTag + " lien=non-ouvert consequence=la-notice-reste-ouverte");
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen || !IsTopMenu() || sortie) return;
            // Cancel is not read on the entry frame. If ImageDeLaDerniereEntree is 120, cancel is
            // read from frame 121 on.
            if (Time.frameCount <= ImageDeLaDerniereEntree) return;

            if (ReadCancelDown()) FermerSansChoix();
        }
    }
}
