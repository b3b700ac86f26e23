/*
 * Shows one page of a single screen at a time, chosen from the top entry of a stack (`pile`), and
 * fills the header to match: the back label, the sub-title, the new-request and dossier buttons,
 * and a back button widened or shortened against the title. It also handles keyboard and gamepad
 * focus. Before a push, the focused element is remembered on the top entry; later it is found
 * again by row key or object name, falling back to a per-page target and then to the back button.
 * Overlay surfaces are kept in `surfaces`, paired index by index with `ouvreurs`, the Selectable
 * that opened each one, so closing the top surface can hand focus back to its opener. Small
 * helpers build explicit navigation chains and stitch a page's ordered elements to the back button
 * and the bottom action.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // L'Atelier : un seul ecran, une pile d'etats ; chaque page est posee selon le sommet de la pile.
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        /// <summary>
        /// Serialized references for the arrival page: the row list and its template row, a banner,
        /// the empty and closed states, a focus region, and the tabs; each of the three tab arrays
        /// starts with four slots, the same count as `comptes`.
        /// </summary>
        [Serializable]
        public sealed class PageArrivee
        {
            public RectTransform racine;
            public RectTransform liste;
            public ScrollRect defilement;
            public GameObject ligneModele;
            public UI2ButtonStyle afficherLaSuite;
            public RectTransform banniere;
            public TextMeshProUGUI banniereTexte;
            public RectTransform vide;               // aucun dossier en cours
            public TextMeshProUGUI videTitre;
            public UI2ButtonStyle videNouvelleDemande;
            public RectTransform ferme;              // l'atelier est ferme
            public TextMeshProUGUI fermeTitre;
            public UI2RegionDeFocus region;
            public UI2ButtonStyle[] rubriques = new UI2ButtonStyle[4];
            public TextMeshProUGUI[] libelles = new TextMeshProUGUI[4];
            public GameObject[] marques = new GameObject[4];
        }

        /// <summary>
        /// Pool of row objects; `lignesPosees` holds the rows currently placed in the list.
        /// </summary>
        private readonly UI2ReserveBriques reserveDesLignes = new UI2ReserveBriques();
        private readonly List<UI2LigneDAtelier> lignesPosees = new List<UI2LigneDAtelier>();
        private readonly List<UI2Creation.Dossier> dossiersDeLaRubrique = new List<UI2Creation.Dossier>();
        private readonly List<UI2Creation.Brouillon> brouillonsDeLaRubrique = new List<UI2Creation.Brouillon>();
        /// <summary>
        /// Four counters, one per tab slot in `PageArrivee`.
        /// </summary>
        private readonly int[] comptes = new int[4];
        private readonly List<string> clesDesLignes = new List<string>();
        private float sauvegardeDue = -1f;          // < 0 : pas prevu
        private string refusDEnvoi = string.Empty;  // vide : rien a montrer
        private string attenteDuRefus = string.Empty;
        private bool versionDeLAppareilChoisie = true;
        private bool aideEnCreature = true;
        private int ficheDe = -1;        // -1 : aucune fiche
        private readonly List<int> seriesExposees = new List<int>(2);
        private readonly UI2ReserveBriques reserveDesJalons = new UI2ReserveBriques(32);
        private readonly List<UI2JalonDAtelier> jalonsPoses = new List<UI2JalonDAtelier>(24);
        private string renommageAncienNom = string.Empty;
        private string identifiantDemande = string.Empty;
        private string tenueDemandee = string.Empty;
        private double attente3DDepuis = -1d;
        private double attenteDepuis = -1d;          // -1 : pas d'attente
        private double pretDepuis = -1d;             // -1 : pas pose
        private string refusDEquipement = string.Empty;
        private string decouverteMarquee = string.Empty;
        private float basDeLaCarteAvis = -1f;
        private string attenduDeLAdresse = string.Empty;
        private string adresseMemorisee = string.Empty;

        /// <summary>
        /// The stack whose top entry (`Sommet`) decides the posed page and also stores that page's
        /// remembered focus and, for forms, its tab.
        /// </summary>
        private readonly UI2AtelierPile pile = new UI2AtelierPile();
        private readonly TextesPosesAvantLOuverture textesPoses = new TextesPosesAvantLOuverture();
        private string dossierPose = string.Empty;  // vide : rien a dessiner
        private readonly List<GameObject> surfaces = new List<GameObject>(3);   // les surfaces ouvertes, par-dessus la boite
        // La case qui a ouvert chaque surface (meme indexation que surfaces) : a la fermeture, le focus y redescend.
        private readonly List<Selectable> ouvreurs = new List<Selectable>(3);
        private string compte = string.Empty;
        private float largeurDuRetour = -1f;    // mesuree une fois du bouton Retour

        public static bool PreparationSousLaCache = true;
        public static readonly string[] GlyphesDeLHote = new string[]
        {
            "Files", "Sparkle", "FolderSimple", "Wrench", "CheckEpais", "Gift", "PaperPlaneTilt", "Hourglass",
            "NotePencil", "CalendarBlank", "Pause", "X", "FileX", "Clock", "Ticket", "TroisD"
        };

        private static readonly Unity.Profiling.ProfilerMarker MarqueurAfficher = new Unity.Profiling.ProfilerMarker("UI2Atelier.Afficher");
        private static readonly Unity.Profiling.ProfilerMarker MarqueurEnTete = new Unity.Profiling.ProfilerMarker("UI2Atelier.EnTete");
        private static readonly Unity.Profiling.ProfilerMarker MarqueurSurfaces = new Unity.Profiling.ProfilerMarker("UI2Atelier.Surfaces");
        private static readonly Unity.Profiling.ProfilerMarker MarqueurFocus = new Unity.Profiling.ProfilerMarker("UI2Atelier.FocusEtTransition");
        private static readonly Unity.Profiling.ProfilerMarker MarqueurInit = new Unity.Profiling.ProfilerMarker("UI2Atelier.Init");
        /// <summary>
        /// Twelve profiler markers, one per page name from Aucune to Absent, in a fixed order.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker[] MarqueursDesPages = new[]
        {
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Aucune"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Arrivee"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Formulaire"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Recu"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Conflit"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Dessins"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Suivi"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Avis"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Revelation"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Issue"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Cadeau"),
            new Unity.Profiling.ProfilerMarker("UI2Atelier.Page.Absent"),
        };
        /// <summary>
        /// Several page values share one container: Suivi and Absent use `suivi`, while Avis,
        /// Revelation and Cadeau use `vitrine`, as `ActiverLaPage` and `RacineDeLaPage` both show.
        /// </summary>
        public UI2AtelierScreen.PageArrivee arrivee = new UI2AtelierScreen.PageArrivee();
        public UI2AtelierScreen.PageFormulaire formulaire = new UI2AtelierScreen.PageFormulaire();
        public UI2AtelierScreen.PageRecu recu = new UI2AtelierScreen.PageRecu();
        public UI2AtelierScreen.PageConflit conflit = new UI2AtelierScreen.PageConflit();
        public UI2AtelierScreen.PageDessins dessins = new UI2AtelierScreen.PageDessins();
        public UI2AtelierScreen.PageSuivi suivi = new UI2AtelierScreen.PageSuivi();
        public UI2AtelierScreen.PageVitrine vitrine = new UI2AtelierScreen.PageVitrine();
        public UI2AtelierScreen.PageIssue issue = new UI2AtelierScreen.PageIssue();
        public UI2AtelierScreen.SurfaceDossier panneauDossier = new UI2AtelierScreen.SurfaceDossier();
        public UI2AtelierScreen.SurfaceInspection inspection = new UI2AtelierScreen.SurfaceInspection();
        public UI2AtelierScreen.SurfaceRenommer renommer = new UI2AtelierScreen.SurfaceRenommer();
        public UI2AtelierScreen.SurfaceAide aide = new UI2AtelierScreen.SurfaceAide();

        // Une seule page active a la fois ; la mascotte accompagne les pages qui lui laissent la place.
        private void ActiverLaPage(PagePosee page)
        {
            Activer(arrivee.racine, page == PagePosee.Arrivee);
            Activer(formulaire.racine, page == PagePosee.Formulaire);
            Activer(recu.racine, page == PagePosee.Recu);
            Activer(conflit.racine, page == PagePosee.Conflit);
            Activer(dessins.racine, page == PagePosee.Dessins);
            Activer(suivi.racine, page == PagePosee.Suivi || page == PagePosee.Absent);
            Activer(vitrine.racine, page == PagePosee.Avis || page == PagePosee.Revelation || page == PagePosee.Cadeau);
            Activer(issue.racine, page == PagePosee.Issue);
            // The mascot is hidden on Dessins, Avis, Revelation and Cadeau, and also on a form
            // shown in the compact variant; it is shown on every other real page.
            bool formulaireCompact = page == PagePosee.Formulaire && UI2VarianteCompacte.EstUneVariante(this);
            Activer(mascotte, page == PagePosee.Arrivee || (page == PagePosee.Formulaire && !formulaireCompact)
                || page == PagePosee.Recu || page == PagePosee.Conflit || page == PagePosee.Suivi || page == PagePosee.Issue
                || page == PagePosee.Absent);
        }

        /// <summary>
        /// The piece is toggled only when `activeSelf` differs from the wanted state, and a null
        /// reference is ignored, so an unwired page root does not throw.
        /// </summary>
        private static void Activer(Component piece, bool actif)
        { if (piece != null && piece.gameObject.activeSelf != actif) piece.gameObject.SetActive(actif); }

        private static void Activer(GameObject piece, bool actif)
        { if (piece != null && piece.activeSelf != actif) piece.SetActive(actif); }

        private void JouerLaTransition()
        {
            // With no content group there is nothing to fade.
            if (contenu == null) return;
            // While help is open, the page content stays fully transparent beneath it.
            if (AideOuverte()) { contenu.alpha = 0f; return; }
            // In the editor outside play mode, or when motion is not at full level, the content
            // appears at once at full opacity.
            if (!Application.isPlaying || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) { contenu.alpha = 1f; return; }
            contenu.alpha = 0f;
            // Fades from 0 to 1 over 0.18 s; `SetUpdate(true)` makes the tween ignore
            // `Time.timeScale`, so it still runs while the game is paused.
            Suivre(contenu.DOFade(1f, 0.18f).SetUpdate(true));
        }

        private void PoserLEnTete(UI2AtelierPile.Entree sommet, PagePosee page)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // `accueil` is true only on a receipt entry while a send is in progress; it is passed
            // to the stack to choose the back wording.
            string major; bool accueil = sommet.sorte == UI2AtelierPile.Sorte.Recu && EnvoiEnCours();
            string cle = pile.TermeDuRetour(out major, accueil);
            // A non-empty `major` text takes precedence over the resolved key; an unknown key
            // resolves to an empty label.
            Ecrire(retourLibelle, major.Length > 0 ? major : UI2Strings.Resolve(cle, langue, string.Empty));
            // Runs after the label is written, because the width calculation measures the current
            // label text.
            AjusterLeRetour(langue);
            string soustitre = "";
            switch (page)
            {
                case PagePosee.Formulaire: soustitre = UI2Strings.Resolve("ui2_at_nouvelle_demande", langue, "New request"); break;
                case PagePosee.Suivi: soustitre = UI2AtelierPresentation.TitreDuDossier(UI2Creation.DossierDe(sommet.dossierId), langue); break;
                case PagePosee.Dessins:
                case PagePosee.Avis:
                    // En variante compacte, le sous-titre porte le titre du dossier.
                    if (UI2VarianteCompacte.EstUneVariante(this))
                        soustitre = UI2AtelierPresentation.TitreDuDossier(UI2Creation.DossierDe(sommet.dossierId), langue);
                    break;
            }
            // An empty sub-title hides its object instead of leaving a blank line.
            if (sousTitre != null) { sousTitre.gameObject.SetActive(soustitre.Length > 0); Ecrire(sousTitre, soustitre); }
            // The new-request button appears only on the arrival page, and only when
            // `NouvellesDemandesPossibles` allows it.
            bool nouvelle = page == PagePosee.Arrivee && NouvellesDemandesPossibles();
            Activer(boutonNouvelleDemande, nouvelle);
            // On dossier-related pages, the dossier button also needs the top entry's `dossierId`
            // to resolve to an existing dossier.
            bool dessins = page == PagePosee.Dessins || page == PagePosee.Suivi || page == PagePosee.Avis || page == PagePosee.Revelation || page == PagePosee.Issue;
            Activer(boutonDossier, dessins && UI2Creation.DossierDe(sommet.dossierId) != null);
        }

        private void AjusterLeRetour(string langue)
        {
            // With any of the three references missing, the button keeps its current size.
            if (boutonRetour == null || retourLibelle == null || titre == null) return;
            // Un bouton etire par le layout est du territoire du layout : son espace porte le libelle.
            UI2ActionLayout actionLayout = boutonRetour.GetComponent<UI2ActionLayout>();
            if (actionLayout != null && actionLayout.enabled) return;
            // Le Retour prend la place dont il a besoin, jusqu'au bord du titre ; au-dela, il se replie
            // sur le terme court.
            RectTransform button = (RectTransform)boutonRetour.transform;
            RectTransform insetTransform = titre.rectTransform.parent as RectTransform;
            RectTransform headerTransform = button.parent as RectTransform;
            // Both rectangles must sit under the same header, because every X position below is
            // expressed in the header's frame.
            if (insetTransform == null || headerTransform == null || insetTransform.parent != headerTransform)
                return;
            // The first measured width is kept for good and acts as the button's minimum width.
            if (largeurDuRetour < 0f) largeurDuRetour = button.rect.width;

            // Largeur plancher du bouton : marges du Contenu, largeurs de ses autres elements actifs et
            // espacements du groupe.
            float layoutFloor = 0f;
            // Everything in the button's content except the label: left plus right insets, the
            // preferred width of each other active child, and one spacing per counted child, since
            // the label plus n other children leave n gaps.
            RectTransform content = button.Find("Contenu") as RectTransform;
            if (content != null)
            {
                // `offsetMin.x` is the left inset and `offsetMax.x` is minus the right inset, so
                // their difference is the total horizontal inset; for example, 12 and -12 give 24.
                layoutFloor += content.offsetMin.x - content.offsetMax.x;
                HorizontalLayoutGroup group = content.GetComponent<HorizontalLayoutGroup>();
                int group_children = 0;
                foreach (RectTransform child_rt in content)
                {
                    if (child_rt == retourLibelle.rectTransform) continue;
                    if (!child_rt.gameObject.activeSelf) continue;
                    layoutFloor += Mathf.Max(0f, LayoutUtility.GetPreferredWidth(child_rt));
                    group_children++;
                }
                // Example: insets of 24, one icon 20 wide and spacing 8 with no padding give a
                // floor of 52.
                if (group != null) layoutFloor += group_children * group.spacing + group.padding.horizontal;
            }
            // Left edge of the button in the header's frame: its pivot position minus the part of
            // its width that lies left of the pivot.
            float startX = PositionLocale(button, headerTransform).x - button.pivot.x * button.rect.width;
            // Room from that left edge to the left edge of the title inset, keeping a 16-unit gap
            // before the title.
            float contentLimit = PositionLocale(insetTransform, headerTransform).x - insetTransform.pivot.x * insetTransform.rect.width - 16f - startX;
            // The label's unconstrained preferred width plus the floor and 2 units of slack,
            // rounded up to a whole unit.
            float needed = Mathf.Ceil(retourLibelle.GetPreferredValues(retourLibelle.text, float.PositiveInfinity, float.PositiveInfinity).x + layoutFloor + 2f);
            if (needed > contentLimit)
            {
                // When the long label does not fit, the short back term replaces it and is
                // measured again; if even that does not fit, the button is clamped below.
                Ecrire(retourLibelle, UI2Strings.Resolve("ui2_at_retour", langue, "Back"));
                needed = Mathf.Ceil(retourLibelle.GetPreferredValues(retourLibelle.text, float.PositiveInfinity,
                              float.PositiveInfinity).x + layoutFloor + 2f);
            }
            // The authored width is always the lower bound. Example: with an authored width of
            // 120, a need of 150 and a limit of 140, the result is 140; with a need of 100 it is
            // 120; with a limit of 90 it stays 120.
            float width = Mathf.Min(Mathf.Max(largeurDuRetour, needed), Mathf.Max(largeurDuRetour, contentLimit));
            if (!Mathf.Approximately(width, button.rect.width))
            {
                button.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                // Moves the button so its left edge stays at `startX` at the new width; this is
                // `PositionLocale` run backwards, taking the pivot into account.
                button.anchoredPosition = new Vector2(startX + button.pivot.x * width - (button.anchorMin.x - headerTransform.pivot.x) * headerTransform.rect.width, button.anchoredPosition.y);
            }
        }

        // La position du rectangle dans le repere de son conteneur.

        private static Vector2 PositionLocale(RectTransform r, RectTransform parent)
        {
            // Uses `anchorMin` only, so the result is the pivot position relative to the parent's
            // pivot when the rectangle's anchors meet at one point.
            return new Vector2(
                (r.anchorMin.x - parent.pivot.x) * parent.rect.width,
                (r.anchorMin.y - parent.pivot.y) * parent.rect.height) + r.anchoredPosition;
        }

        private static bool NouvellesDemandesPossibles()
        {
            // When rights are known for the account, a closed workshop or rights that are not open
            // block new requests; in every other case an account name must also be present.
            if (UI2Creation.DroitsServisPourLeCompte)
            {
                if (UI2Creation.Droits.atelier == UI2CreationContrat.EtatDAtelier.Ferme || !UI2Creation.Droits.ouverts)
                    return false;
            }
            return UI2Creation.Compte.Length > 0;
        }

        private void NouvelleDemande()
        {
            // Remembers the current focus first, so that popping back to this page puts the
            // selection where it was.
            MemoriserLeFocusDeLaPage();
            string brouillon = PreparerUneNouvelleDemande(true, string.Empty, string.Empty, false, string.Empty);
            // A new form entry goes on top of the stack with the draft id, and the screen is then
            // redrawn from that new top.
            pile.Empiler(new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Formulaire, brouillonId = brouillon });
            Afficher(true);
        }

        private static void Focaliser(Selectable cible)
        {
            // A null or inactive target leaves the current selection unchanged.
            if (cible == null || !cible.gameObject.activeInHierarchy) return;
            // A travers UIManager quand il existe ; sans le gestionnaire, l'EventSystem reste le seul chemin.
            if (UIManager.InstanceExists) UIManager.Instance.SetSelectedGameObject(cible.gameObject);
            else if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(cible.gameObject);
        }

        /// <summary>
        /// Returns null for a missing or inactive button, so `??` chains such as the ones in
        /// `CoudreAuCadre` and `FocusInitialDeLaPage` fall through to the next candidate.
        /// </summary>
        private static Selectable Sel(UI2ButtonStyle style)
        { return (style != null && style.gameObject.activeInHierarchy) ? style.GetComponent<Selectable>() : null; }

        private bool FocusDansLEcran()
        {
            GameObject selectionne = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            // True only for an active selected object somewhere under this screen's transform.
            return selectionne != null && selectionne.activeInHierarchy && selectionne.transform.IsChildOf(transform);
        }

        private void MemoriserLeFocusDeLaPage()
        {
            UI2AtelierPile.Entree sommet = pile.Sommet;
            // Focus is remembered only when something under this screen is selected; a selection
            // outside the screen leaves the earlier memory intact.
            if (sommet == null || EventSystem.current == null) return;
            GameObject selectionne = EventSystem.current.currentSelectedGameObject;
            if (selectionne == null || !selectionne.transform.IsChildOf(transform)) return;
            UI2LigneDAtelier ligne = selectionne.GetComponentInParent<UI2LigneDAtelier>();
            // Rows are stored by key rather than by object, so a row can be found again after the
            // list is rebuilt from the pool.
            sommet.focus = ligne != null ? "ligne:" + ligne.Cle : selectionne.name; // un nom qui ne se retrouve pas retombe sur le premier coup
            // Form entries also keep the current tab, so the same tab can be shown when the form
            // is posed again.
            if (sommet.sorte == UI2AtelierPile.Sorte.Formulaire)
                sommet.rubrique = rubriqueCourante;
        }

        // Le coup initial : la main posee sur l'entree memorisee si elle se retrouve, sinon sur celle de la
        // page ; rien tant qu'une surface est ouverte.
        private void PoserLeFocusInitial()
        {
            UI2AtelierPile.Entree sommet = pile.Sommet;
            if (surfaces.Count > 0) return;
            // The remembered focus wins when it can still be found; otherwise the page's own
            // initial target is used.
            Selectable cible = sommet != null ? RetrouverLeFocus(sommet.focus) : null;
            if (cible != null) { Focaliser(cible); return; }
            Focaliser(FocusInitialDeLaPage(pagePosee));
        }

        // Retrouver l'entree memorisee : par la cle de ligne, sinon par le nom de l'objet dans la page posee.
        private Selectable RetrouverLeFocus(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return null;
            if (cle.StartsWith("ligne:", System.StringComparison.Ordinal))
            {
                // The key after the `ligne:` prefix selects the row, and focus goes to its main
                // selectable.
                UI2LigneDAtelier ligne = LigneDe(cle.Substring("ligne:".Length));
                return ligne != null ? ligne.Principal : null;
            }
            RectTransform racine = RacineDeLaPage(pagePosee);
            if (racine == null) return null;
            // Name lookup searches only the posed page; with duplicate names, the first one in
            // hierarchy order wins.
            Transform cible = TrouverParNom(racine, cle);
            Selectable selectable = cible != null ? cible.GetComponent<Selectable>() : null;
            // A match that is hidden or not interactable counts as not found, so the caller falls
            // back to the page's initial target.
            return selectable != null && selectable.gameObject.activeInHierarchy && selectable.IsInteractable() ? selectable : null;
        }

        /// <summary>
        /// Depth-first, pre-order search that checks the root itself first; `childCount` includes
        /// inactive children, so these are searched too.
        /// </summary>
        private static Transform TrouverParNom(Transform racine, string nom)
        {
            if (racine.name == nom) return racine;
            for (int i = 0; i < racine.childCount; i++)
            {
                Transform trouve = TrouverParNom(racine.GetChild(i), nom);
                if (trouve != null) return trouve;
            }
            return null;
        }

        private RectTransform RacineDeLaPage(PagePosee page)
        {
            switch (page)
            {
                case PagePosee.Arrivee: return arrivee.racine;
                case PagePosee.Formulaire: return formulaire.racine;
                case PagePosee.Recu: return recu.racine;
                case PagePosee.Conflit: return conflit.racine;
                case PagePosee.Dessins: return dessins.racine;
                case PagePosee.Suivi:
                case PagePosee.Absent: return suivi.racine;
                case PagePosee.Avis:
                case PagePosee.Revelation:
                case PagePosee.Cadeau: return vitrine.racine;
                case PagePosee.Issue: return issue.racine;
            }
            // A page with no root, such as Aucune, yields null, and name lookups then find
            // nothing.
            return null;
        }

        // Le coup initial d'une page ; a defaut, le Retour.
        private Selectable FocusInitialDeLaPage(PagePosee page)
        {
            Selectable cible;
            switch (page)
            {
                case PagePosee.Arrivee: cible = FocusInitialDeLArrivee(); break;
                case PagePosee.Formulaire: cible = FocusInitialDuFormulaire(); break;
                case PagePosee.Recu: cible = FocusInitialDuRecu(); break;
                case PagePosee.Conflit: cible = FocusInitialDuConflit(); break;
                case PagePosee.Dessins: cible = FocusInitialDesDessins(); break;
                case PagePosee.Suivi:
                case PagePosee.Absent: cible = FocusInitialDuSuivi(); break;
                case PagePosee.Avis:
                case PagePosee.Revelation:
                case PagePosee.Cadeau: cible = FocusInitialDeLaVitrine(); break;
                case PagePosee.Issue: cible = FocusInitialDeLIssue(); break;
                // Aucune and any other unlisted page have no target of their own.
                default: cible = null; break;
            }
            // The back button is the last resort; if it is inactive as well, the result is null
            // and `Focaliser` does nothing.
            return cible ?? Sel(boutonRetour);
        }

        private void OuvrirUneSurface(GameObject racine)
        {
            if (racine == null) return;
            // The opener is whatever is selected at the moment the surface opens; it may be null.
            Selectable declencheur = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
                ? EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>() : null;
            // Reopening a surface that is already open moves it to the top of the list rather than
            // adding it twice.
            surfaces.Remove(racine); // pas de doublon dans la pile des surfaces ouvertes
            int indice = ouvreurs.Count;
            surfaces.Add(racine);
            ouvreurs.Add(declencheur);
            // On a reopen, `surfaces` did not grow but `ouvreurs` did, so the opener just added is
            // removed again. Example: [A,B] with [a,b]; reopening A gives [B,A] and [a,b,x], then
            // [a,b].
            if (ouvreurs.Count > surfaces.Count) ouvreurs.RemoveAt(indice);
            racine.SetActive(true);
            // Last sibling, so it draws above the page and above any surface opened earlier.
            racine.transform.SetAsLastSibling();
            // Une surface apparait en fondu quand le mouvement est integral ; sinon elle est pleine d'emblee.
            CanvasGroup fondu = racine.GetComponent<CanvasGroup>();
            if (fondu != null && Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                fondu.alpha = 0f;
                Suivre(fondu.DOFade(1f, 0.2f).SetUpdate(true));
            }
            else if (fondu != null) fondu.alpha = 1f;
            Verrouiller();
        }

        private void FermerLaSurfaceDuSommet(bool rendreLeFocus)
        {
            if (surfaces.Count == 0) return;
            int indice = surfaces.Count - 1;
            GameObject racine = surfaces[indice];
            // The opener is read only when its index exists, so unequal list lengths cannot throw
            // here.
            Selectable ouvreur = indice < ouvreurs.Count ? ouvreurs[indice] : null;
            surfaces.RemoveAt(indice);
            if (indice < ouvreurs.Count) ouvreurs.RemoveAt(indice);
            if (racine != null) racine.SetActive(false);
            // Called after the root is deactivated, with the root itself, which may be null.
            SurSurfaceFermee(racine);
            if (rendreLeFocus)
            {
                // Focus goes back to the opener if it can still take focus; failing that, the
                // page's initial focus is restored only when no surface remains, and otherwise the
                // selection is left as it is.
                if (ouvreur != null && ouvreur.gameObject.activeInHierarchy && ouvreur.IsInteractable()) Focaliser(ouvreur);
                else if (surfaces.Count == 0) PoserLeFocusInitial();
            }
            Verrouiller();
        }

        // Les surfaces se ferment de la plus recente a la plus ancienne ; seule la derniere rend le focus.
        private void FermerToutesLesSurfaces(bool rendreLeFocus)
        {
            while (surfaces.Count > 0) FermerLaSurfaceDuSommet(rendreLeFocus && surfaces.Count == 1);
            // Each known surface root is forced off even if it was never put in the list.
            Activer(panneauDossier.racine, false);
            Activer(inspection.racine, false);
            Activer(renommer.racine, false);
            Activer(aide.racine, false);
            RefermerLaFiche();
            MasquerLaPageSousLAide(false);
        }

        private bool SurfaceOuverte(GameObject racine)
        { return racine != null && surfaces.Contains(racine); }

        /// <summary>
        /// The text is assigned only when it differs by ordinal comparison, which spares
        /// TextMeshPro a rebuild; a null value is written as an empty string.
        /// </summary>
        private static void Ecrire(TextMeshProUGUI texte, string valeur)
        { if (texte != null && !string.Equals(texte.text, valeur, System.StringComparison.Ordinal)) texte.text = valeur ?? string.Empty; }
        // Un terme dans la langue courante, ou son repli.
        private static string Texte(string terme, string repli = "")
        { return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli); }

        /// <summary>
        /// Both `Format` overloads pass an empty fallback, so an unknown term gives whatever
        /// `UI2Strings.Format` makes of an empty template.
        /// </summary>
        private static string Format(string terme, string valeur)
        { return UI2Strings.Format(terme, UI2Strings.CurrentLanguageCode(), string.Empty, valeur); }

        private static string Format(string terme, string valeur, string seconde)
        { return UI2Strings.Format(terme, UI2Strings.CurrentLanguageCode(), string.Empty, valeur, seconde); }
        private static System.DateTime MaintenantLocal()
        {
            // Local wall-clock time, not UTC.
            return System.DateTime.Now;
        }
        // Chaine la navigation explicite d'une liste de cases, a l'horizontale ou a la verticale ; les cases
        // absentes ou inactives sont retirees de la liste.
        private static void Chainer(List<Selectable> ordre, bool horizontal)
        {
            // Runs backwards so removing an entry does not shift the indices still to be visited.
            for (int i = ordre.Count - 1; i >= 0; i--) if (ordre[i] == null || !ordre[i].gameObject.activeInHierarchy) ordre.RemoveAt(i);
            for (int i = 0; i < ordre.Count; i++)
            {
                Navigation nav = ordre[i].navigation;
                nav.mode = Navigation.Mode.Explicit;
                Selectable avant = i > 0 ? ordre[i - 1] : null, apres = i < ordre.Count - 1 ? ordre[i + 1] : null;
                // A horizontal chain clears up and down; a vertical chain leaves left and right as
                // they were. Example: a vertical [A,B,C] gives A down to B, B up to A and down to
                // C, C up to A's neighbour B; the two ends keep null links for `CoudreAuCadre` to
                // fill.
                if (horizontal) { nav.selectOnLeft = avant; nav.selectOnRight = apres; nav.selectOnUp = null; nav.selectOnDown = null; }
                else { nav.selectOnUp = avant; nav.selectOnDown = apres; }
                ordre[i].navigation = nav;
            }
        }

        private void CoudreAuCadre(List<Selectable> ordre)
        {
            // The bottom action is the dossier button when it is active; otherwise it is the
            // new-request button.
            Selectable retour = Sel(boutonRetour), actionBas = Sel(boutonDossier) ?? Sel(boutonNouvelleDemande);
            Selectable premier = ordre != null && ordre.Count > 0 ? ordre[0] : null;
            Selectable dernier = ordre != null && ordre.Count > 0 ? ordre[ordre.Count - 1] : null;
            if (retour != null)
            {
                Navigation nav = retour.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnRight = actionBas;
                // Down from Back goes to the first page element, or to the bottom action when the
                // page has no elements.
                nav.selectOnDown = premier ?? actionBas;
                retour.navigation = nav;
            }
            if (actionBas != null)
            {
                Navigation nav = actionBas.navigation;
                nav.mode = Navigation.Mode.Explicit;
                nav.selectOnLeft = retour;
                // Down from the bottom action goes to the first element and up goes to the last,
                // so vertical movement loops around the page.
                nav.selectOnDown = premier;
                nav.selectOnUp = dernier;
                actionBas.navigation = nav;
            }
            // Only an empty up link is filled; after `Chainer`, the first element always has one,
            // and in a horizontal chain every element's up link is null.
            if (premier != null && premier.navigation.selectOnUp == null)
            {
                Navigation nav = premier.navigation;
                nav.selectOnUp = retour;
                premier.navigation = nav;
            }
            // An empty down link on the last element leads to the bottom action, or to Back when
            // there is no bottom action.
            if (dernier != null && dernier.navigation.selectOnDown == null)
            {
                Navigation nav = dernier.navigation;
                nav.selectOnDown = actionBas ?? retour;
                dernier.navigation = nav;
            }
        }

        private static void Voisins(Selectable a, Selectable b, bool horizontal)
        {
            // Nothing is linked unless both elements exist and are active; only the pair of
            // directions along the chosen axis is changed.
            if (a == null || b == null || !a.gameObject.activeInHierarchy || !b.gameObject.activeInHierarchy) return;
            Navigation na = a.navigation, nb = b.navigation;
            na.mode = Navigation.Mode.Explicit; nb.mode = Navigation.Mode.Explicit;
            if (horizontal) { na.selectOnRight = b; nb.selectOnLeft = a; }
            else { na.selectOnDown = b; nb.selectOnUp = a; }
            a.navigation = na; b.navigation = nb;
        }
    }
}
