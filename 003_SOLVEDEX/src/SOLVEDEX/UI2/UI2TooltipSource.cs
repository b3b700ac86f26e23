using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    // Legende d'une case, d'un bouton ou d'une ligne.
    // Elle se place sur l'enfant qui recoit la souris:
    // case, colonne, rangee plus fine a la hauteur d'une humeur,
    // ou ligne tout entiere. Quand la souris y reste, la fenetre
    // repond par le titre, la description et la touche juste.
    //
    // Le terme se lit au moment où l'on survole.
    // On peut aussi le poser à la main avec « Valeur ».
    public sealed class UI2TooltipSource : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler, IPointerClickHandler
    {
        public UI2Tooltip infobulle;
        public string termeTitre;
        public string termeDescription;
        public Placement placement = Placement.SelonLaPlaque;

        // Reglages de placement et de largeur de la plaque.
        public bool aligneAuBordDroit;
        public bool aligneAuBordGauche;
        public bool plaqueResserree;

        // Un appui ouvre la notice et la tient un moment;
        // un second appui la relache.
        public bool ouvrirALAppui;
        private bool tenueParLAppui;
        private float finDeLaTenue;

        private BaseEventData evenementDeSelection;
        private bool demandeActive;

        public string Valeur { get; set; }

        // Terme lu quand la notice monte.
        // Pour un terme qui peut changer entre deux ouvertures.
        public System.Func<string> LireLaValeur { get; set; }
        public System.Func<System.Collections.Generic.IList<UI2Tooltip.Pastille>> LireLesPastilles { get; set; }

        // Texte lu à l'ouverture, pour un terme qui vit ailleurs que le champ.
        public System.Func<string> LireLeTitre { get; set; }
        public System.Func<string> LireLaDescription { get; set; }

        public System.Func<string> LireLaTouche { get; set; }

        // Detail ouvert d'un clic sur un enfant passif, ou par OuvrirLeDetail.
        public System.Func<UI2Detail> LireLeDetail { get; set; }

        /// <summary>
        /// Evaluates the detail reader once; a reader that returns an empty detail counts as no
        /// detail.
        /// </summary>
        public bool AUnDetail => LireLeDetail != null && !LireLeDetail().Vide;

        public bool OuvrirLeDetail()
        {
            if (LireLeDetail == null) return false;
            UI2Detail detail = LireLeDetail();
            if (detail.Vide) return false;
            // The hold is dropped before hiding so that a later release does not close a notice
            // that another owner reopened.
            tenueParLAppui = false;
            Retirer();
            return UI2Detail.Ouvrir(detail);
        }

        public enum Placement
        {
            SelonLaPlaque,
            AuDessus,
            AuDessous,
            ADroite,
            AGauche,
        }

        public bool EstSurvole { get; private set; }
        public bool EstSelectionne { get; private set; }
        public bool SelectionPoseeParLePointeur { get; private set; }
        public bool SelectionEstUnFocus =>
            UI2FocusReel.EstUnFocus(evenementDeSelection);

        // Une seule demande suffit. Souris, tapis et touches gardent
        // chacun son drapeau; la notice ne disparait que lorsque plus aucun ne la retient.
        public bool ADesProprietaires =>
            EstSurvole && !SurvolSansGeste ||
            FocusDuJoueur || tenueParLAppui;

        // Survol ou selection arrives pendant le silence d'ouverture,
        // sans geste du joueur: ils ne retiennent pas la notice.
        public bool SurvolSansGeste { get; private set; }
        public bool SelectionSansGeste { get; private set; }

        public bool FocusDuJoueur =>
            EstSelectionne && SelectionEstUnFocus && !SelectionSansGeste;

        public void OnPointerClick(PointerEventData eventData)
        {
            // L'enfant passif repond d'abord. Le bouton parent
            // ne reçoit le clic que s'il ouvre l'objet lui-même.
            if (AUnDetail && GetComponent<UnityEngine.UI.Selectable>() == null)
            {
                OuvrirLeDetail();
                return;
            }

            if (!ouvrirALAppui || infobulle == null) return;
            // A second press while the hold is active releases it instead of restarting the timer.
            if (tenueParLAppui)
            {
                Relacher();
                return;
            }
            tenueParLAppui = true;
            // The hold runs for 3.5 seconds of unscaled time, so a paused timescale does not
            // freeze it.
            finDeLaTenue = Time.unscaledTime + 3.5f;
            demandeActive = true;
            // A press opens the notice at once, with no hover delay.
            AfficherSelonLaModalite(true);
        }

        private void Update()
        {
            // The hold expires here even if no other event arrives.
            if (tenueParLAppui && Time.unscaledTime >= finDeLaTenue)
                Relacher();

            // Le curseur avait fui le bouton pendant l'animation. Il revient immobile:
            // la souris quitte le silence sans bouger, donc rien ne le redessine.
            if (SurvolSansGeste && !UI2Tooltip.SilenceDOuverture)
                ReprendreApresLeSilence();
        }

        public void ReprendreApresLeSilence()
        {
            if (!SurvolSansGeste || UI2Tooltip.SilenceDOuverture) return;
            SurvolSansGeste = false;
            ActualiserLaDemande(false);
        }

        private void Relacher()
        {
            tenueParLAppui = false;
            // After the hold ends, a real focus that is still present keeps the notice and
            // switches it to immediate mode.
            ActualiserLaDemande(FocusDuJoueur);
            if (!ADesProprietaires) Retirer();
        }

        public void PoserLaModalite(bool selection, bool actif)
        {
            // An AxisEventData is passed as the selection event so the selection counts as
            // focus-like navigation and not as a pointer.
            Appliquer(selection, actif,
                selection && actif ? new AxisEventData(null) : null);
        }

        // Juste après un changement de mode de sélection.
        public void PoserLaSelectionDuPointeur(bool actif) =>
            Appliquer(true, actif, new PointerEventData(null));

        private void Appliquer(bool selection, bool actif, BaseEventData evenement)
        {
            if (selection)
            {
                EstSelectionne = actif;
                // The stored event is cleared on deselect so that SelectionEstUnFocus does not
                // read a stale event.
                evenementDeSelection = actif ? evenement : null;
                SelectionPoseeParLePointeur =
                    actif && evenement is PointerEventData;
                if (!actif)
                    SelectionSansGeste = false;
            }
            else EstSurvole = actif;
            ActualiserLaDemande(selection && actif && FocusDuJoueur);
        }

        private void ActualiserLaDemande(bool focusReel)
        {
            // Acts only on transitions of ownership, which avoids hiding and showing again while
            // the owner set changes and stays non-empty.
            bool ancienne = demandeActive;
            bool nouvelle = ADesProprietaires;
            demandeActive = nouvelle;
            if (nouvelle && !ancienne)
                AfficherSelonLaModalite(focusReel);
            else if (!nouvelle && ancienne)
                Retirer();
            else if (nouvelle && focusReel)
                // Souris pendant un focus clavier: la notice passe au focus.
                AfficherSelonLaModalite(true);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Arrivee droit sur un bouton immobile, demandee pendant l'animation:
            // aucun mouvement ne viendra la redessiner a la fin de la vue.
            SurvolSansGeste = UI2Tooltip.SilenceDOuverture;
            PoserLaModalite(false, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SurvolSansGeste = false;
            PoserLaModalite(false, false);
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Un menu ouvert par-dessus comme calque garde le focus de l'ecran
            // derriere lui. Une notice ne s'affiche pas sur ce calque passif.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;

            // Une selection posee par le systeme pendant le silence,
            // sans navigation ni pointeur, n'est pas un geste du joueur.
            if (UI2Tooltip.SilenceDOuverture && Application.isPlaying)
                UI2Tooltip.SurveillerLeSilence(
                    UI2Tooltip.UnGesteDansCetteImage(), Time.frameCount);
            // Only navigation or pointer events count as player gestures; any other event type
            // raised during the silence does not hold the notice.
            SelectionSansGeste = UI2Tooltip.SilenceDOuverture &&
                !(eventData is AxisEventData) && !(eventData is PointerEventData);
            Appliquer(true, true, eventData);
        }

        private void OnEnable()
        {
            // Unsubscribing before subscribing keeps a repeated OnEnable from adding a duplicate
            // handler.
            UI2Peripherique.Change -= SurChangementDePeripherique;
            UI2Peripherique.Change += SurChangementDePeripherique;
        }

        private void SurChangementDePeripherique() =>
            ActualiserLaDemande(FocusDuJoueur);

        public void OnDeselect(BaseEventData eventData)
        {
            // Le sélectable de ce qui vit sous un Canvas masqué reste sélectionné
            // pendant que l'on navigue sur un autre menu: ce n'est pas un vrai départ.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            PoserLaModalite(true, false);
        }

        public void Afficher() =>
            AfficherSelonLaModalite(false);

        // Ouverture immédiate pour un focus du joueur ou un appui;
        // notice demandée avec retard sinon.
        public void AfficherSelonLaModalite(bool immediat)
        {
            if (infobulle == null) return;

            var lireValeur = LireLaValeur;
            // The value is refreshed just before display, so a changing term is read at opening
            // time.
            if (lireValeur != null) Valeur = lireValeur();

            if (immediat) infobulle.Montrer(this);
            else infobulle.Demander(this);
        }

        public void Retirer()
        {
            if (infobulle != null) infobulle.Cacher(this);
        }

        // L'objet change d'état sans passer par un événement UI:
        // restart, retour menu, décès d'un organe, bascule hors écran.
        // On relâche la notice pour ne pas garder un pointeur mort.
        private void OnDisable()
        {
            UI2Peripherique.Change -= SurChangementDePeripherique;
            EstSurvole = false;
            EstSelectionne = false;
            SelectionPoseeParLePointeur = false;
            SurvolSansGeste = false;
            SelectionSansGeste = false;
            evenementDeSelection = null;
            demandeActive = false;
            tenueParLAppui = false;
            Retirer();
        }
    }
}
