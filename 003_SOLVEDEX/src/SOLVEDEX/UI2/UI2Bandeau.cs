using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Le bandeau de confirmation partagé par toutes les baies de l'application. Il est appelé
    // par le geste qui se conclut, porte un libellé résolu dans la langue courante et, au
    // besoin, un glyphe. Il disparaît tout seul après son séjour.
    //   · `Instancier(RectTransform hote)` — fabrique la brique sous un hôte donné, ré-alignée
    //     sur le layer de l'hôte.
    //   · `Annoncer(terme, repli, avecIcone, hote)` — pose un libellé résolu via UI2Strings
    //     (langue courante, repli si terme inconnu).
    //   · `AnnoncerLaRaison(codeDeRaison, hote)` — pose le libellé d'un code de refus.
    //     Code vide → aucun bandeau, false.
    //   · `Courante` — référence statique vers la boîte instanciée (auto-nettoyée à OnDestroy).
    //   · `ResetForTests()` — remet `courante = null`.
    //   · Cycle de vie : entrée 0,2 s, séjour selon la durée de lecture, sortie 0,35 s.
    /// <summary>
    /// Le bandeau d'annonce posé sous la pilule du sommet, qui disparaît seul après son séjour.
    /// Points d'entrée : <c>Annoncer</c> (libellé + glyphe optionnels), <c>AnnoncerLaRaison</c>
    /// (raison de refus serveur) et <c>Instancier</c> pour un hôte donné.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2Bandeau : MonoBehaviour
    {
        public const string GesteTag = "UI2_BANDEAU";

        public const float DureeEntree = 0.2f;
        public const float DureeSejour = 2.5f;
        public const float DureeSortie = 0.35f;

        public const float LargeurDeTexteParDefaut = 820f;
        public const float MargeDeMesure = 10f;
        public const int LignesMax = 2;

        public CanvasGroup groupe;
        public Image icone;
        public TextMeshProUGUI libelle;
        public RectTransform plaque;
        public LayoutElement mesureDuTexte;
        public float largeurMaxiDuTexte;

        private float chrono;
        private float sejour = DureeSejour;
        private bool vivant;
        private static UI2Bandeau courante;

        // Vrai quand la voie du bandeau est à droite de la rangée de la pilule.
        private bool voieADroite;

        // La vitrine du sommet de l'hôte, d'où l'on lit la boîte visuelle de la pilule.
        private UnityEngine.RectTransform navDeLHote;

        // L'hôte qui fournit lui-même une voie au bandeau, quand il n'y a pas de vitrine du sommet.
        private UnityEngine.MonoBehaviour voieDeLHote;

        private const float ToleranceDePose = 0.001f;

        // Les baies devant lesquelles le bandeau est posé, gardées d'une pose à l'autre.
        private UI2DevantLesVitrines tenueDevant;

        // Le glyphe de la brique, ré-appliqué quand l'appelant n'en fournit pas.
        private UnityEngine.Sprite glypheDeLaBrique;
        private bool glypheDeLaBriqueReleve;

        // Vrai quand le texte ne tient pas en deux lignes dans la voie : le bandeau retourne sous la pilule.
        private bool horsDeLaVoie;

        private static readonly Vector3[] CoinsMonde = new Vector3[4];

        public static UI2Bandeau Courante => courante;

        // La ligne sous la pilule : (70 + hud.y·0.5 + 16) px. {hote} n'intervient pas.
        public static float OrdonneeDeReposChez(RectTransform hote) => OrdonneeDeRepos;

        /// <summary>
        /// The rest line sits below the pill's top edge. For example, with a Hud.y of 100 it is
        /// -(70 + 50 + 16) = -136 px, measured down from the host's top edge. The value is negative
        /// because PoserSousLaPilule anchors and pivots at the top centre.
        /// </summary>
        public static float OrdonneeDeRepos => -(70f + UI2Clair.Hud.y * 0.5f + 16f);

        // La vitrine du sommet d'un hôte — s'il en est un —, trouvée par son type.
        private static bool LireLaNavDeLHote(RectTransform hote, out RectTransform nav, out Rect boite)
        {
            nav = null;
            boite = default;
            if (hote == null) return false;
            var sommet = hote.GetComponentInParent<UI2MenuBase>() as UI2HubScreen;
            if (sommet == null || sommet.navCreatures == null) return false;
            var onglets = sommet.navCreatures.GetComponentInParent<UI2OngletsClair>();
            nav = onglets != null ? onglets.transform as RectTransform : null;
            return LireLaBoiteVisuelleDeLaNav(hote, nav, out boite);
        }

        // Le relevé VISUEL de la pilule : la nav, son fond et la capsule de retour, réunis en une boîte.
        public static bool LireLaBoiteVisuelleDeLaNav(RectTransform hote, RectTransform nav, out Rect boite)
        {
            if (!LireLaBoite(hote, nav, out boite)) return false;
            if (nav.Find("Fond") is RectTransform fond && LireLaBoite(hote, fond, out var fondBoite))
            {
                boite = Rect.MinMaxRect(Mathf.Min(boite.xMin, fondBoite.xMin), Mathf.Min(boite.yMin, fondBoite.yMin), Mathf.Max(boite.xMax, fondBoite.xMax), Mathf.Max(boite.yMax, fondBoite.yMax));
            }
            // La capsule « Retour » est comptée dans la boîte quand elle est visible.
            var sommet = nav.GetComponentInParent<UI2HubScreen>(true);
            var retour = sommet != null ? sommet.CapsuleRetour : null;
            if (retour != null && LireLaBoite(hote, retour, out var retourBoite))
                boite = Rect.MinMaxRect(Mathf.Min(boite.xMin, retourBoite.xMin), Mathf.Min(boite.yMin, retourBoite.yMin), Mathf.Max(boite.xMax, retourBoite.xMax), Mathf.Max(boite.yMax, retourBoite.yMax));
            return true;
        }

        // La boîte visuelle d'une pièce active, en repère de l'hôte, lue sur ses coins monde.
        public static bool LireLaBoite(RectTransform hote, RectTransform piece, out Rect boite)
        {
            boite = default;
            if (hote == null || piece == null || !piece.gameObject.activeInHierarchy) return false;
            // CoinsMonde is one static buffer that every call overwrites, so no array is allocated
            // per measurement. Read the corners before the next LireLaBoite call.
            piece.GetWorldCorners(CoinsMonde);
            // Corners 0 and 2 are bottom-left and top-right in world space. The Min/Max below
            // keeps the box ordered even if the host's transform flips an axis.
            var a = hote.InverseTransformPoint(CoinsMonde[0]);
            var b = hote.InverseTransformPoint(CoinsMonde[2]);
            boite = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            // A zero-width or zero-height piece counts as unreadable, just like an inactive one.
            return boite.width > 0 && boite.height > 0;
        }

        // La bande où peut s'installer le bandeau, du côté choisi de la rangée jusqu'au bord de l'hôte.
        private static void VoieDeLaNav(RectTransform hote, Rect nav, bool aDroite, out float gauche, out float droite)
        {
            if (aDroite)
            {
                // The lane keeps 16 px of air from the row and 64 px from the host edge. For
                // example, with a row ending at x = 300 and a host xMax of 960, the right lane
                // runs from 316 to 896.
                gauche = nav.xMax + 16f;
                droite = hote.rect.xMax - 64f;
            }
            else
            {
                gauche = hote.rect.xMin + 64f;
                droite = nav.xMin - 16f;
            }
        }

        // Vrai quand la boîte visible déborde à gauche de la nav elle-même.
        private static bool AileAGauche(RectTransform hote, RectTransform nav, Rect navVisible)
        {
            // The 4 px tolerance ignores rounding noise. The visible box has to reach clearly past
            // the nav's own left edge, which happens when the back capsule sits on the left,
            // before the lane switches to the right.
            return LireLaBoite(hote, nav, out var boite) && navVisible.xMin < boite.xMin - 4f;
        }

        // La largeur de la plaque hors texte : marges du layout, glyphe et espacement.
        private float HorsTexte()
        {
            var layout = plaque != null ? plaque.GetComponent<HorizontalLayoutGroup>() : GetComponent<HorizontalLayoutGroup>();
            // Only the horizontal padding counts here, because the plate is laid out in a single
            // row.
            float padding = layout != null ? layout.padding.horizontal : 0;
            // The icon only counts while it is active. PoserLeTexte therefore toggles it before
            // measuring, so the lane width matches the shown glyph.
            if (icone != null && icone.gameObject.activeSelf)
            {
                var element = icone.GetComponent<LayoutElement>();
                float largeurIcone = element != null && element.preferredWidth > 0 ? element.preferredWidth : icone.rectTransform.rect.width;
                padding += largeurIcone + (layout != null ? layout.spacing : 0);
            }
            return padding;
        }

        // La voie du bandeau en repère de l'hôte : lue sur la vitrine du sommet, sinon demandée à l'hôte.
        private bool LireLaVoie(RectTransform hote, out float gauche, out float droite, out Rect rangee)
        {
            gauche = droite = 0;
            rangee = default;
            // This is reset first, so a failed read never leaves the side chosen by an earlier
            // placement.
            voieADroite = false;
            if (hote == null) return false;
            if (navDeLHote != null)
            {
                if (!LireLaBoiteVisuelleDeLaNav(hote, navDeLHote, out rangee)) return false;
                voieADroite = AileAGauche(hote, navDeLHote, rangee);
                VoieDeLaNav(hote, rangee, voieADroite, out gauche, out droite);
                return true;
            }
            var voie = voieDeLHote != null ? voieDeLHote as IUI2VoieDuBandeau : null;
            return voie != null && voie.LireLaVoieDuBandeau(hote, out gauche, out droite, out rangee);
        }

        private void Reposer()
        {
            var boite = plaque != null ? plaque : transform as RectTransform;
            var hote = boite != null ? boite.parent as RectTransform : null;
            if (!LireLaVoie(hote, out float gauche, out float droite, out var rangee))
            {
                PoserSousLaPilule(boite, hote, tenueDevant);
                return;
            }
            // The banner goes back under the pill in any of four cases: the text was found too
            // long for the lane, the lane can't even hold the padding and glyph, the lane is too
            // narrow on a compact variant, or no lane could be read.
            if (horsDeLaVoie || droite - gauche <= HorsTexte() || VoieTropEtroite(hote, gauche, droite))
            {
                PoserSousLaPilule(boite, hote, tenueDevant);
                return;
            }
            // Le bandeau est centré verticalement sur la rangée, sans dépasser son bord haut,
            // et accroché au bord de la voie côté rangée.
            float vutos = Mathf.Min(rangee.center.y + boite.rect.height * 0.5f, rangee.yMax);
            var bord = new Vector2(0.5f, 0.5f);
            // Pivot x = 1 makes the plate's right edge sit on droite, and pivot x = 0 makes its
            // left edge sit on gauche.
            var piedDeLaume = voieADroite ? new Vector2(1, 1) : new Vector2(0, 1);
            bool refaire = false;
            if (boite.anchorMin != bord || boite.anchorMax != bord)
            {
                boite.anchorMin = bord;
                boite.anchorMax = bord;
                refaire = true;
            }
            if (boite.pivot != piedDeLaume)
            {
                boite.pivot = piedDeLaume;
                refaire = true;
            }
            // The anchors are at the centre, so the lane coordinates, which are in the host's
            // local space, are shifted by the host rect's centre.
            var position = new Vector2((voieADroite ? droite : gauche) - hote.rect.center.x, vutos - hote.rect.center.y);
            // Anchors or pivot that just changed always force a write. Otherwise the position is
            // only written when it moved more than the tolerance, so calling this every frame does
            // not keep dirtying the layout.
            if (refaire || AReposer(boite, position, tenueDevant))
                boite.anchoredPosition = position;
        }

        // Sur une variante compacte, une voie de moins de 320 px renvoie le bandeau sous la pilule.
        private static bool VoieTropEtroite(RectTransform hote, float gauche, float droite)
        {
            return UI2VarianteCompacte.EstUneVariante(hote) && droite - gauche < 320f;
        }

        private static void PoserSousLaPilule(RectTransform boite, RectTransform hote, UI2DevantLesVitrines devant)
        {
            if (boite == null) return;
            var centreHaut = new Vector2(0.5f, 1f);
            bool refaire = false;
            if (boite.anchorMin != centreHaut || boite.anchorMax != centreHaut || boite.pivot != centreHaut)
            {
                boite.anchorMin = centreHaut;
                boite.anchorMax = centreHaut;
                boite.pivot = centreHaut;
                refaire = true;
            }
            var position = new Vector2(0f, OrdonneeDeReposChez(hote));
            if (refaire || AReposer(boite, position, devant)) boite.anchoredPosition = position;
        }

        // Ne repose que si la position de base s'écarte de plus que la tolérance.
        private static bool AReposer(RectTransform boite, Vector2 position, UI2DevantLesVitrines devant)
        {
            // The squared distance is compared to the squared tolerance (1e-6), which avoids a
            // square root. The base anchoring is read through UI2DevantLesVitrines, which is given
            // the devant instance for this banner.
            return (UI2DevantLesVitrines.AncrageDeBase(boite, devant) - position).sqrMagnitude > ToleranceDePose * ToleranceDePose;
        }

        // {avecIcone} montre ou cache le glyphe ; {hote} peut être fourni par l'appelant.
        public static bool Annoncer(string terme, string repli, bool avecIcone, RectTransform hote = null)
        {
            var bandeau = Instancier(hote);
            if (bandeau == null) return false;
            bandeau.Poser(terme, repli, avecIcone);
            return true;
        }

        // Le chemin avec un glyphe propre à l'appelant.
        public static bool Annoncer(string terme, string repli, Sprite glyphe, RectTransform hote)
        {
            var bandeau = Instancier(hote);
            if (bandeau == null) return false;
            bandeau.PoserLeTexte(UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli), true, glyphe);
            return true;
        }

        // Le libellé d'un code de refus serveur. Code vide ⇒ rien.
        public static bool AnnoncerLaRaison(string codeDeRaison, RectTransform hote = null)
        {
            if (string.IsNullOrEmpty(codeDeRaison)) return false;
            var bandeau = Instancier(hote);
            if (bandeau == null) return false;
            bandeau.PoserLeTexte(UI2Capabilities.ReasonText(codeDeRaison), true);
            Debug.Log($"[BBBUI2] {GesteTag} raison={codeDeRaison}");
            return true;
        }

        // Sans hôte demandé, le bandeau courant est réutilisé s'il est encore affiché ; sinon
        // l'hôte est le sommet qui reste. Un bandeau posé chez un autre hôte est détruit.
        public static UI2Bandeau Instancier(RectTransform hoteDemande)
        {
            var hote = hoteDemande;
            if (hote == null)
            {
                // A banner that is still shown is reused as is when no host is requested, even if
                // a different top menu is now the one that remains.
                if (courante != null && HoteEncoreAffiche(courante)) return courante;
                var sommet = UI2Menus.SommetQuiReste();
                hote = sommet != null ? sommet.Wrapper : null;
            }
            if (hote == null)
            {
                Debug.LogWarning($"[BBBUI2] {GesteTag} statut=aucun-sommet consequence=message-perdu");
                return null;
            }

            // The same host means the same banner. Its text is only replaced by the caller's next
            // Poser.
            if (courante != null && courante.transform.parent == hote)
            {
                return courante;
            }
            if (courante != null)
            {
                // At most one banner exists: the one under another host is destroyed before a new
                // one is built.
                UnityEngine.Object.Destroy(courante.gameObject);
                courante = null;
            }

            var prefab = UI2Bricks.Load("Bandeau");
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, hote, false);
            go.name = prefab.name;

            var boiteNaive = go.transform as RectTransform;
            // The new banner is placed under the pill right away, so it never shows at the
            // prefab's own anchoring before its first PoserLeTexte.
            if (boiteNaive != null) PoserSousLaPilule(boiteNaive, hote, null);

            AlignerLeLayer(go, hote.gameObject.layer);
            // A localization failure only costs the prefab's static labels. The banner is still
            // returned and shown.
            try { UI2Strings.Apply(go); }
            catch (Exception error) { Debug.LogWarning($"[BBBUI2] {GesteTag} statut=libelles-refuses cause={error.GetType().Name}"); }

            var bandeau = go.GetComponent<UI2Bandeau>();
            if (bandeau == null)
            {
                Debug.LogError($"[BBBUI2] {GesteTag} statut=brique-sans-composant consequence=message-perdu");
                // A prefab without this component is destroyed so it doesn't stay orphaned under
                // the host, and courante keeps its previous value (null at this point).
                UnityEngine.Object.Destroy(go);
                return null;
            }

            courante = bandeau;
            return bandeau;
        }

        // Un bandeau dont l'hôte est inactif ou en sortie n'est plus affiché.
        private static bool HoteEncoreAffiche(UI2Bandeau vue)
        {
            var parent = vue != null ? vue.transform.parent : null;
            if (parent == null || !parent.gameObject.activeInHierarchy) return false;
            // A host that is active but whose menu is leaving counts as no longer shown, so the
            // next announcement picks the top menu that remains.
            return !UI2Transitions.EstEnSortie(parent.GetComponentInParent<UI2MenuBase>());
        }

        private static void AlignerLeLayer(GameObject racine, int layer)
        {
            racine.layer = layer;
            var transform = racine.transform;
            // Every descendant is given the host's layer, so a camera that culls by layer renders
            // the whole banner.
            for (int i = 0; i < transform.childCount; i++) AlignerLeLayer(transform.GetChild(i).gameObject, layer);
        }

        public void Poser(string terme, string repli, bool avecIcone)
        {
            string texte = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
            PoserLeTexte(texte, avecIcone);
        }

        public void PoserLeTexte(string texte, bool avecIcone)
        {
            PoserLeTexte(texte, avecIcone, null);
        }

        public void PoserLeTexte(string texte, bool avecIcone, Sprite glyphe)
        {
            if (icone != null)
            {
                // The prefab's own sprite is recorded only once, before any caller glyph replaces
                // it. A later call without a glyph then falls back to the brick's sprite, not to
                // the last caller's.
                if (!glypheDeLaBriqueReleve)
                {
                    glypheDeLaBrique = icone.sprite;
                    glypheDeLaBriqueReleve = true;
                }
                var sprite = glyphe != null ? glyphe : glypheDeLaBrique;
                if (icone.sprite != sprite) icone.sprite = sprite;
                icone.gameObject.SetActive(avecIcone);
            }
            var hote = transform.parent as RectTransform;
            // The nav and the host lane are re-read on every announcement because the same banner
            // can be reused after the layout has changed.
            if (!LireLaNavDeLHote(hote, out navDeLHote, out _)) navDeLHote = null;
            voieDeLHote = navDeLHote == null && hote != null ? hote.GetComponentInParent<IUI2VoieDuBandeau>() as MonoBehaviour : null;
            if (libelle != null)
            {
                libelle.text = texte ?? string.Empty;
                if (mesureDuTexte != null)
                {
                    // La largeur maximale du texte : réduite à la voie quand le texte y tient en
                    // deux lignes, sinon le bandeau retourne sous la pilule.
                    float largeurMaxi = mesureDuTexte.preferredWidth > 0 ? mesureDuTexte.preferredWidth : LargeurDeTexteParDefaut;
                    // A positive largeurMaxiDuTexte overrides everything. Otherwise the cap is at
                    // least 820 px, even when the layout element prefers less.
                    largeurMaxi = largeurMaxiDuTexte > 0 ? largeurMaxiDuTexte : Mathf.Max(largeurMaxi, LargeurDeTexteParDefaut);
                    horsDeLaVoie = false;
                    if (LireLaVoie(hote, out float gauche, out float droite, out _) && !VoieTropEtroite(hote, gauche, droite))
                    {
                        float bornes = droite - gauche - HorsTexte();
                        // Inside the lane, the width only narrows to the lane when that still
                        // gives at most two lines. For example, with a 500 px lane and 80 px of
                        // padding and glyph, the cap becomes 420. If the text would need three
                        // lines there, it flags horsDeLaVoie instead.
                        if (bornes > 0 && LignesA(bornes) <= 2) largeurMaxi = Mathf.Min(largeurMaxi, bornes);
                        else if (bornes > 0) horsDeLaVoie = true;
                    }
                    largeurMaxi = PlafondPourDeuxLignes(hote, largeurMaxi, libelle.text);
                    var attendu = libelle.GetPreferredValues(libelle.text, largeurMaxi, 0);
                    // The 10 px margin keeps TMP from wrapping the last word on a measurement that
                    // is exactly tight. The result stays within [1, largeurMaxi], so empty text
                    // still gets a width of 1.
                    mesureDuTexte.preferredWidth = Mathf.Clamp(attendu.x + MargeDeMesure, 1f, largeurMaxi);
                }
            }
            gameObject.SetActive(true);
            chrono = 0f;
            vivant = true;
            // The stay grows with the text length, starting from the default of 2.5 s. It is
            // computed after the text is set, so it counts the resolved string, and an empty text
            // counts as 0 characters.
            sejour = UI2Motion.DureeDeLecture(libelle != null ? libelle.text.Length : 0, DureeSejour);
            // En jeu, l'entrée part de l'opacité nulle ; hors jeu, le bandeau est posé visible.
            AppliquerLOpacite(Application.isPlaying || VoieDuPlayPourLesBancs ? 0f : 1f);

            var boite = plaque != null ? plaque : transform as RectTransform;
            // The layout is rebuilt before Reposer so the plate's height and width match the new
            // text and icon.
            if (boite != null) LayoutRebuilder.ForceRebuildLayoutImmediate(boite);
            Reposer();
            var devant = UI2DevantLesVitrines.Assurer(boite);
            tenueDevant = devant;
            if (devant != null) devant.Poser();
        }

        // Le nombre de lignes du texte livré à {largeur}, compté à la hauteur d'une ligne « Ag ».
        private int LignesA(float largeur)
        {
            if (libelle == null || string.IsNullOrEmpty(libelle.text) || largeur <= 0) return 1;
            float lineHeight = libelle.GetPreferredValues("Ag", 0, 0).y;
            float hauteur = libelle.GetPreferredValues(libelle.text, largeur, 0).y;
            // A font with no measurable line height counts as one line rather than dividing by
            // zero.
            if (!(lineHeight > 0)) return 1;
            // The height is rounded to whole lines. For example, 2.4 line heights counts as 2, so
            // a little extra leading doesn't add a line. The count is never below 1.
            return Mathf.Max(1, Mathf.RoundToInt(hauteur / lineHeight));
        }

        // Sous la pilule, élargit le plafond par pas de 32 px jusqu'à ce que le texte tienne en
        // deux lignes, dans la largeur de l'hôte moins 128 px et la plaque hors texte.
        private float PlafondPourDeuxLignes(RectTransform hote, float plafond, string texte)
        {
            // Widening only applies under the pill. In the lane, the cap already comes from the
            // lane.
            if (!horsDeLaVoie && navDeLHote != null) return plafond;
            float max = hote != null ? hote.rect.width - 128f - HorsTexte() : plafond;
            // The cap is left as is when the host leaves no extra room beyond it, or when the text
            // already fits in two lines.
            if (max <= plafond || LignesA(plafond) <= LignesMax) return plafond;
            float mesure = plafond;
            while (mesure < max && LignesA(mesure) > LignesMax) mesure = Mathf.Min(max, mesure + 32f);
            // If the text still needs more than two lines at the widest width, it is shown on
            // three or more lines, and this is only logged.
            if (LignesA(mesure) > LignesMax)
                Debug.LogWarning($"[BBBUI2] {GesteTag} message-trop-long caracteres={texte?.Length ?? 0} lignes={LignesA(mesure)} consequence=trois-lignes-sous-la-pilule");
            return mesure;
        }

        public void Retirer()
        {
            vivant = false;
            // The banner is hidden but courante keeps pointing at it, so Instancier can reuse and
            // reactivate it.
            AppliquerLOpacite(0f);
            // Caché, pas détruit : la prochaine annonce le réactive.
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Outside play mode the fade never advances, so a banner placed in the editor stays at
            // full opacity.
            if (!vivant || !Application.isPlaying) return;

            // La voie peut bouger avec la mise en page : le bandeau est reposé à chaque passe.
            if (navDeLHote != null || voieDeLHote != null) Reposer();

            // Unscaled time keeps the fade running while the game's timeScale is 0, for example in
            // a paused menu.
            chrono += Time.unscaledDeltaTime;

            if (chrono < DureeEntree)
            {
                // The entry fades linearly: 0.1 s into the 0.2 s entry, alpha is 0.5.
                AppliquerLOpacite(chrono / DureeEntree);
                return;
            }

            if (chrono < DureeEntree + sejour)
            {
                AppliquerLOpacite(1f);
                return;
            }

            float sortie = chrono - DureeEntree - sejour;
            if (sortie >= DureeSortie) { Retirer(); return; }

            // The exit fades linearly: 0.175 s into the 0.35 s exit, alpha is 0.5.
            AppliquerLOpacite(1f - sortie / DureeSortie);
        }

        private void AppliquerLOpacite(float alpha)
        {
            if (groupe != null) groupe.alpha = Mathf.Clamp01(alpha);
        }

        private void OnDestroy()
        {
            // The check only clears the reference when it points at this instance, so destroying
            // an old banner does not drop a newer one.
            if (courante == this) courante = null;
        }

        // Remet l'état statique à zéro entre deux scénarios de test.
        public static void ResetForTests()
        {
            courante = null;
            // The bench flag is static too, so it is cleared here, or it would leak into the next
            // scenario.
            VoieDuPlayPourLesBancs = false;
        }

        public static bool VoieDuPlayPourLesBancs;
    }
}
