using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Fenêtre de présentation : elle dit ce que sont les jetons et permet de les obtenir,
    /// ou dit pourquoi on ne le peut pas.
    /// </summary>
    public sealed class UI2TokenInfoModal : UI2MenuBase
    {
        public const string CatalogName = "UI2TokenInfoModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2TokenInfoModal";

        public override bool SeFermeAuClicHorsDuPanneau => true;

        public UnityEngine.UI.Image[] sceaux;
        public TMPro.TextMeshProUGUI[] noms;
        public TMPro.TextMeshProUGUI[] promesses;
        public TMPro.TextMeshProUGUI[] citations;
        public UI2CreatureStage[] vitrines;
        public UnityEngine.UI.Image[] silhouettes;
        public UI2ButtonStyle boutonFermer;
        public TMPro.TextMeshProUGUI[] soldes;

        public UI2ButtonStyle boutonObtenir;
        public const string ObtenirTag = "UI2_TOKINFO_OBTENIR";

        public TMPro.TextMeshProUGUI raison;
        public TMPro.TextMeshProUGUI sources;

        /// <summary>
        /// Écran où l'on achète des jetons, lu dans la table des sections.
        /// </summary>
        public string boutiqueScreenName => UI2TableDesSections.De(UI2TableDesSections.Section.Boutique).ecran;

        /// <summary>Écran du passe de saison, où s'achètent les jetons de saison.</summary>
        public string passeScreenName = "UI2PassScreen";

        /// <summary>
        /// Où aller chercher des jetons.
        /// </summary>
        public enum DestinationDObtention { Aucune, Compte, Boutique, Passe }

        /// <summary>
        /// Où mener l'achat : un compte à vérifier passe avant la boutique, une boutique qui vend
        /// des jetons passe avant le passe.
        /// </summary>
        public static DestinationDObtention Destination(bool compteAVerifier, bool compteJoignable,
            bool boutiqueVendDesJetons, bool boutiqueJoignable, bool passeJoignable)
        {
            // Priority is strict: a pending account check ends the decision even when the shop or
            // the pass could be reached. Example: (true, false, true, true, true) gives Aucune,
            // not Boutique.
            if (compteAVerifier) return compteJoignable ? DestinationDObtention.Compte : DestinationDObtention.Aucune;
            // A shop that sells tokens but cannot be reached yields Aucune; the pass is not tried
            // as a fallback.
            if (boutiqueVendDesJetons) return boutiqueJoignable ? DestinationDObtention.Boutique : DestinationDObtention.Aucune;
            return passeJoignable ? DestinationDObtention.Passe : DestinationDObtention.Aucune;
        }

        public DestinationDObtention DestinationCourante()
            => DestinationCourante(UI2CreationPresentation.CompteAVerifier, UI2Boutique.VendDesJetons);

        /// <summary>
        /// Les deux valeurs lues une seule fois alimentent la destination, la raison et l'état du
        /// bouton, puisqu'elles doivent dire la même chose.
        /// </summary>
        private DestinationDObtention DestinationCourante(bool compteAVerifier, bool boutiqueVendDesJetons)
            => Destination(compteAVerifier,
                UI2Menus.Has("UI2AccountScreen"),
                boutiqueVendDesJetons,
                Joignable(boutiqueScreenName, "shop"),
                Joignable(passeScreenName, "season_pass"));

        /// <summary>
        /// A route counts only if it has a screen name, that screen is registered, and its
        /// capability is available.
        /// </summary>
        private static bool Joignable(string ecran, string capacite)
            => !string.IsNullOrEmpty(ecran) && UI2Menus.Has(ecran) && UI2Capabilities.IsAvailable(capacite);

        /// <summary>
        /// Mène au compte s'il est à vérifier, sinon à la boutique qui vend ou au passe : tout chemin
        /// qui se ferme est consigné.
        /// </summary>
        public void Obtenir()
        {
            // Un compte à vérifier passe d'abord par l'écran du compte.
            if (UI2CreationPresentation.CompteAVerifier)
            {
                // With the account screen missing, the click does nothing and the modal stays
                // open. Poser has already greyed the button in that case.
                if (!UI2Menus.Has("UI2AccountScreen")) return;
                // The modal is closed first so the next screen opens on top of the stack, not over
                // this modal.
                Fermer();
                UI2Menus.Open("UI2AccountScreen");
                return;
            }

            // Relevée une seule fois : la destination et le message se nourrissent de la même valeur.
            var vendDesJetons = UI2Boutique.VendDesJetons;
            // False is passed because the account branch above has already returned. The shop flag
            // is read once so the warning below reports the same value that chose the route.
            var destination = DestinationCourante(false, vendDesJetons);
            var destinationEcran = destination switch
            {
                DestinationDObtention.Passe => passeScreenName,
                DestinationDObtention.Boutique => boutiqueScreenName,
                _ => null,
            };
            if (destinationEcran == null)
            {
                // Reached only when the shop's route was refused or the pass was closed. "absente"
                // means the shop sells tokens but cannot be reached; "sans-jetons" means the pass
                // was the only candidate.
                Debug.LogWarning($"[BBBUI2] UI2_TOKINFO_OBTENIR boutique={(vendDesJetons ? "absente" : "sans-jetons")} passe=ferme consequence=aucune-route");
                return;
            }
            Fermer();
            // Captured before the switch so the shelf request set just below can be withdrawn if
            // the screen refuses to open. Otherwise the shop could later open on the credits shelf
            // with no request behind it.
            var demandeBoutique = destination == DestinationDObtention.Boutique;
            if (destination == DestinationDObtention.Boutique)
                UI2BoutiqueScreen.RayonDemande = UI2ModeleDeLaBoutique.Rayon.Credits;
            var ouverte = UI2Menus.Basculer(destinationEcran);
            // Si l'écran ne s'ouvre pas, la consigne de rayon est retirée.
            if (demandeBoutique && !ouverte) UI2BoutiqueScreen.RayonDemande = null;
            Debug.Log($"[BBBUI2] UI2_TOKINFO_OBTENIR {(destination == DestinationDObtention.Boutique ? "boutique" : "passe")}={(ouverte ? "ouverte" : "refusee")}");
        }

        /// <summary>
        /// Retire la fenêtre du haut de la pile des menus.
        /// </summary>
        public void Fermer() => UI2Menus.CloseTop();

        private bool cable;

        private UI2ModaleHauteurVivante hauteurVivante;
        private bool hauteurCherchee;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Poser();
        }

        private void CablerUneFois()
        {
            // OnSetup and Init both call this method. Without the flag, button listeners and event
            // bindings would be added twice and Poser would run twice per change.
            if (cable) return;
            cable = true;
            // Removing before adding keeps a single Poser subscription even if the bind action
            // runs more than once.
            LierEvenement("creation-jetons",
                () => { UI2Creation.Change -= Poser; UI2Creation.Change += Poser; },
                () => UI2Creation.Change -= Poser);
            // Un changement d'état des domaines peut changer la destination : la fenêtre se repose.
            LierEvenement("domaines-jetons",
                () => UI2EtatsDeDomaine.Change += Poser,
                () => UI2EtatsDeDomaine.Change -= Poser);
            var fermer = boutonFermer != null ? boutonFermer.GetComponent<Button>() : null;
            if (fermer != null) Lier(fermer, Fermer);
            var obtenir = boutonObtenir != null ? boutonObtenir.GetComponent<Button>() : null;
            if (obtenir != null) Lier(obtenir, Obtenir);
        }

        public override void Resume()
        {
            base.Resume();
            Poser();
        }

        private void Update()
        {
            // Only the topmost open modal reacts to cancel, so one press closes only one layer.
            // The isPlaying check keeps this from running in edit mode.
            if (Application.isPlaying && IsOpen && IsTopMenu() && ReadCancelDown()) Fermer();
        }

        public void Poser()
        {
            // Un compte à vérifier passe avant la boutique et le passe.
            var compteAVerifier = UI2CreationPresentation.CompteAVerifier;
            // La boutique vend-elle des jetons ? Une boutique qui n'en vend pas n'est pas un chemin.
            var vendDesJetons = UI2Boutique.VendDesJetons;
            var destination = DestinationCourante(compteAVerifier, vendDesJetons);
            var joignable = destination != DestinationDObtention.Aucune;

            if (boutonObtenir != null)
            {
                boutonObtenir.SetUsable(joignable);
                boutonObtenir.label.text = UI2CreationPresentation.Texte(
                    compteAVerifier ? "ui2_u1_compte" : "ui2_tokinfo_obtenir");
            }

            // Le refus dit sa cause : un bouton grisé sans phrase ne dirait pas pourquoi.
            if (raison != null)
            {
                raison.text = compteAVerifier
                    ? UI2CreationPresentation.Texte("ui2_u1_compte_requis")
                    : joignable ? string.Empty
                    : UI2CreationPresentation.Texte("ui2_u1_obtention_fermee");
                // The reason line is shown only when it has text. So it appears for a pending
                // account check or a closed route, and is hidden when a route is open.
                raison.gameObject.SetActive(!string.IsNullOrEmpty(raison.text));
                var blocDeRefus = raison.GetComponentInParent<UI2BlocDeRefus>(true);
                if (blocDeRefus != null)
                {
                    // The refusal block follows the reason's own active flag. It must be set
                    // before Appliquer and before DisposerLeRefus measures the height.
                    blocDeRefus.gameObject.SetActive(raison.gameObject.activeSelf);
                    blocDeRefus.Appliquer();
                }
            }

            // Le pied ne s'affiche que si une destination est joignable et qu'aucun compte n'est à vérifier.
            if (sources != null)
            {
                // The footer is hidden when a refusal is shown, so only one explanation appears at
                // a time.
                sources.gameObject.SetActive(joignable && !compteAVerifier);
            }

            PoserLePied(vendDesJetons);

            // Runs after the reason and footer visibility are final, since the height depends on
            // which rows are active.
            DisposerLeRefus();
            // Chaque palier reçoit son nom, sa promesse, son exemple, la vitrine de sa créature et son solde.
            for (var i = 0; i < UI2Creation.Paliers.Length; i++)
            {
                var palier = UI2Creation.Paliers[i];
                if (noms != null && i < noms.Length && noms[i] != null)
                    noms[i].text = UI2Creation.NomDuPalier(palier, UI2Strings.CurrentLanguageCode());
                if (promesses != null && i < promesses.Length && promesses[i] != null)
                    promesses[i].text = UI2CreationPresentation.Texte(
                        new[] { "ui2_u1_beep", "ui2_u1_boop", "ui2_u1_bap" }[i]);
                if (citations != null && i < citations.Length && citations[i] != null)
                    citations[i].text = UI2CreationPresentation.Exemple(i);
                if (vitrines != null && i < vitrines.Length && vitrines[i] != null)
                    vitrines[i].Poser(UI2Creation.CreatureIllustrant(palier), UI2TailleCreature.Vignette, HatType.None);
                if (soldes != null && i < soldes.Length && soldes[i] != null)
                    soldes[i].text = UI2CreationPresentation.Solde(palier, true);
            }
        }

        /// <summary>
        /// Recalcule la hauteur de la fenêtre après que le bloc de refus a changé.
        /// </summary>
        public void DisposerLeRefus()
        {
            // The lookup runs once, including inactive children. A missing component is remembered
            // as null and is not searched for again.
            if (!hauteurCherchee)
            {
                hauteurCherchee = true;
                hauteurVivante = GetComponentInChildren<UI2ModaleHauteurVivante>(true);
            }
            if (hauteurVivante == null) return;
            // A negative value is treated as unset and replaced with 64.
            if (hauteurVivante.hautFixeMinimum < 0f) hauteurVivante.hautFixeMinimum = 64f;

            var contenu = hauteurVivante.contenu;
            if (contenu != null)
            {
                // Les rangées actives sont reconstruites avant le contenu, pour que sa hauteur soit juste.
                for (var i = 0; i < contenu.childCount; i++)
                    if (contenu.GetChild(i) is RectTransform stade && stade != null && stade.gameObject.activeSelf)
                        LayoutRebuilder.ForceRebuildLayoutImmediate(stade);
                // Children are rebuilt before their parent. Otherwise the content would size
                // itself from the children's stale preferred heights.
                LayoutRebuilder.ForceRebuildLayoutImmediate(contenu);
            }
            hauteurVivante.Reposer();
        }

        /// <summary>
        /// Terme du pied selon que la boutique vend des jetons ou non.
        /// </summary>
        public static string TermeDuPied(bool laBoutiqueVendDesJetons)
            => laBoutiqueVendDesJetons ? "ui2_tokinfo_pied" : "ui2_tokinfo_pied_sans_boutique";

        /// <summary>
        /// Pose le pied : il nomme la boutique quand elle vend des jetons, sinon il ne la nomme pas.
        /// </summary>
        public void PoserLePied(bool laBoutiqueVendDesJetons)
        {
            if (sources == null) return;
            var terme = TermeDuPied(laBoutiqueVendDesJetons);
            var localise = sources.GetComponent<I2.Loc.Localize>();
            // The term is changed only when it differs, so the localizer does not redo its work on
            // every Poser. The text is then written directly as well.
            if (localise != null && localise.Term != terme) localise.SetTerm(terme);
            sources.text = UI2CreationPresentation.Texte(terme);
        }
    }
}
