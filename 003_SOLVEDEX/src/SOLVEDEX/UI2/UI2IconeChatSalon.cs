using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Icône du chat, montrée sur les écrans du lobby (hors panneau chat).
    /// Deux rôles, aucun autre :
    ///
    /// 1. Ouvrir/fermer la zone de chat bornée de l'hôte : l'icône ne
    ///    « possède » pas le chat, elle le bascule.
    /// 2. Signaler un message non lu par une pastille qui pulse.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2IconeChatSalon : MonoBehaviour
    {
        public const string Tag = "UI2_ICONE_CHAT";

        public UI2ButtonStyle bouton;
        public Image pastille;
        public GameObject panneau;
        public GameObject racine;
        public const float DureeDePulsation = 1.6f;
        public const float AlphaBas = 0.45f;
        public const float AlphaHaut = 1f;
        private bool cable;
        private Color teinteDeBase;
        private bool teinteLue;
        public UI2ZoneChatLobby zone;

        private void Awake()
        {
            Cabler();
        }

        private void OnEnable()
        {
            Cabler();
            Appliquer();
        }

        /// <summary>Idempotent : branche le bouton et lit la teinte de la pastille une seule fois.</summary>
        public void Cabler()
        {
            if (cable) return;
            cable = true;
            Button b = bouton != null ? bouton.GetComponent<Button>() : null;
            if (b != null) b.onClick.AddListener(Basculer);
            if (pastille != null && !teinteLue)
            {
                teinteDeBase = pastille.color;
                teinteLue = true;
            }
        }

        /// <summary>
        /// Bascule la zone bornée, seulement si elle est intégrée à l'hôte ou
        /// si l'icône est visible ; une ouverture hors icône visible rafraîchit le salon.
        /// </summary>
        public void Basculer()
        {
            // When the zone is not embedded and the icon is hidden, a click changes nothing except
            // reapplying visibility.
            if (zone != null && (zone.integree || UI2ChatSalon.IconeVisible))
            {
                // The open state must be read before toggling, so that only an opening triggers a
                // refresh.
                bool ouverture = !zone.Ouverte;
                zone.Basculer();
                if (ouverture && !UI2ChatSalon.IconeVisible) UI2ChatSalon.Rafraichir();
            }
            Appliquer();
        }

        private void Update()
        {
            // Nothing runs outside play mode, so the edit-mode colour is never overwritten.
            if (!Application.isPlaying) return;
            Appliquer();
            Pulser();
        }

        public void Appliquer()
        {
            bool hoteDuPanneau = zone != null && zone.integree;
            // For an embedded zone, the icon shows only while the zone is closed. Otherwise it
            // follows the global icon visibility.
            bool affichee = hoteDuPanneau ? !zone.Ouverte : UI2ChatSalon.IconeVisible;
            if (racine != null && racine.activeSelf != affichee) racine.SetActive(affichee);
            // Hiding the icon of a non-embedded zone also closes that zone, so no open chat is
            // left without its toggle.
            if (!hoteDuPanneau && !affichee && zone != null && zone.Ouverte) zone.Fermer(false);

            if (pastille == null) return;
            bool montrer = affichee && UI2ChatSalon.IconeVisible
                && UI2ChatSalon.NonLu && !UI2ChatSalon.PanneauOuvert;
            // SetActive is called only on a change, since this runs every frame.
            if (pastille.gameObject.activeSelf != montrer) pastille.gameObject.SetActive(montrer);
        }

        /// <summary>
        /// Le signal n'est pas statique : un point qui ne bouge pas ne se voit pas.
        /// </summary>
        private void Pulser()
        {
            // Until the base tint has been read, nothing is written, so the default transparent
            // colour is never applied.
            if (pastille == null || !pastille.gameObject.activeSelf || !teinteLue) return;
            UI2IconeChatLobby.Teinter(pastille, teinteDeBase, UI2IconeChatLobby.PhaseDePulsation());
        }

    }
}
