using System;

using DG.Tweening;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La carte du joueur local posée sur l'en-tête de profil du hub : bannière
    /// du thème en fond, icône encadrée à gauche, titre et médaille sous le
    /// pseudo. Les lignes natives de rang et d'XP sont recalées sous le pseudo.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDuBandeau : MonoBehaviour
    {
        public const string NomDeLaBanniere = "BanniereDeCarte";
        public const string NomDeLIcone = "IconeDeCarte";
        public const string NomDuTitre = "TitreDeCarte";

        [NonSerialized] private RectTransform hoteBanniere;
        [NonSerialized] private RectTransform hoteIcone;
        [NonSerialized] private RectTransform hoteTitre;
        [NonSerialized] private TMP_FontAsset police;
        [NonSerialized] private bool demandee;
        [NonSerialized] private int versionVue = int.MinValue;
        private static readonly Vector3[] Coins = new Vector3[4];

        /// <summary>
        /// Pose la carte native sur l'en-tête de profil du hub : icône de 88 px,
        /// titre à 128 px. Idempotent — retourne null sans rien faire si l'en-tête
        /// n'est pas construit.
        /// </summary>
        public static UI2CarteDuBandeau Poser(UI2HubScreen ecran)
        {
            if (ecran == null || ecran.bandeauPseudo == null) return null;

            // Le parent du pseudo doit porter une UI2Surface ; sinon l'en-tête
            // n'est pas celui attendu et rien n'est posé.
            var repere = ecran.bandeauPseudo.rectTransform.parent as RectTransform;
            if (repere == null || repere.GetComponent<UI2Surface>() == null) return null;

            if (!repere.TryGetComponent(out UI2CarteDuBandeau plaque))
                plaque = repere.gameObject.AddComponent<UI2CarteDuBandeau>();
            plaque.Greffer(ecran);
            plaque.Peindre(ouverture: true);
            return plaque;
        }

        /// <summary>
        /// La vue suit les changements de carte publique sans que chaque appelant
        /// doive savoir quoi redessiner.
        /// </summary>
        private void LateUpdate()
        {
            // Tant que Greffer n'a pas construit l'icône, rien n'est repeint.
            if (hoteIcone != null && versionVue != UI2CartesDeJoueurs.Version)
                Peindre(ouverture: false);
        }

        /// <summary>
        /// Pose la forme de la carte sur l'en-tête texte du hub : bannière étirée,
        /// icône de 88 px à 64 px du bord, pseudo et titre à 128 px, lignes de
        /// rang et d'XP sous eux. Idempotent.
        /// </summary>
        private void Greffer(UI2HubScreen ecran)
        {
            var carte = (RectTransform)transform;
            police = ecran.bandeauPseudo.font;

            // L'hôte de la bannière, juste après le bouton de profil.
            if (hoteBanniere == null)
            {
                hoteBanniere = Trouver(carte, NomDeLaBanniere);
                UI2CalquesDeCarte.Etirer(hoteBanniere);
                var profil = ecran.bandeauBoutonProfil != null ? ecran.bandeauBoutonProfil.transform : null;
                // The banner sits right after the profile button only when that button is a direct
                // child of the card; otherwise it goes to index 0, behind every sibling. Either
                // way it stays behind the icon and text drawn after it.
                hoteBanniere.SetSiblingIndex(profil != null && profil.parent == carte
                    ? profil.GetSiblingIndex() + 1 : 0);
            }

            const float icone = 88f;
            if (hoteIcone == null)
            {
                hoteIcone = Trouver(carte, NomDeLIcone);
                hoteIcone.anchorMin = hoteIcone.anchorMax = new Vector2(0f, 0.5f);
                hoteIcone.pivot = new Vector2(0.5f, 0.5f);
                hoteIcone.sizeDelta = new Vector2(icone, icone);
                hoteIcone.anchoredPosition = new Vector2(64f, 0f);
                // The icon is placed right after the banner so it draws above the banner but below
                // the later siblings; this needs hoteBanniere already set, which the block above
                // guarantees.
                hoteIcone.SetSiblingIndex(hoteBanniere.GetSiblingIndex() + 1);
            }

            // Le portrait natif est caché : son parent direct, jamais la racine du
            // bandeau (l'icône de la carte y vit).
            var portraitNatif = ecran.bandeauPortrait != null ? ecran.bandeauPortrait.transform.parent : null;
            // Only hide the portrait's parent when it is a distinct direct child of the card:
            // hiding the card itself, or an ancestor deeper in the tree, would take the card's own
            // icon down with it.
            if (portraitNatif != null && portraitNatif != carte && portraitNatif.parent == carte
                && portraitNatif.gameObject.activeSelf)
                portraitNatif.gameObject.SetActive(false);

            // Pseudo : à 128 px du bord ; sa largeur s'arrête sur le bouton
            // renommer quand il existe.
            const float titreX = 128f;
            Replacer(ecran.bandeauPseudo.rectTransform, titreX, 30f, true);
            float pseudoBord = carte.rect.width;
            if (ecran.bandeauBoutonRenommer != null)
            {
                var renommer = (RectTransform)ecran.bandeauBoutonRenommer.transform;
                renommer.anchoredPosition = new Vector2(renommer.anchoredPosition.x, 30f);
                // The rename button's left edge is measured in the card's space, minus an 8 px
                // gap, so the name stops before the button whatever the button's anchors are.
                pseudoBord = BordGaucheDans(carte, renommer) - 8f;
            }
            var rtPseudo = ecran.bandeauPseudo.rectTransform;
            // Width runs from x = 128 to that edge, never below 64 px; for example a 500 px card
            // with the button edge at 420 gives 420 - 128 = 292 px.
            rtPseudo.sizeDelta = new Vector2(Mathf.Max(64f, pseudoBord - titreX), rtPseudo.sizeDelta.y);

            // Le titre porté sous le pseudo, dans sa propre rangée.
            if (hoteTitre == null)
                hoteTitre = Trouver(carte, NomDuTitre);
            // The title row keeps 12 + 24 + 8 = 44 px clear on the right; a 500 px card gives 456
            // - 128 = 328 px of width, floored at 64.
            float titreBord = carte.rect.width - 12f - 24f - 8f;
            hoteTitre.anchorMin = hoteTitre.anchorMax = new Vector2(0f, 0.5f);
            hoteTitre.pivot = new Vector2(0f, 0.5f);
            hoteTitre.sizeDelta = new Vector2(Mathf.Max(64f, titreBord - titreX), 28f);
            hoteTitre.anchoredPosition = new Vector2(titreX, -2f);

            // Les lignes natives — rang (gauche) et XP (droite) — recentrées sur la
            // rangée sous le titre.
            if (ecran.bandeauRang != null) Replacer(ecran.bandeauRang.rectTransform, titreX, -34f, true);
            // NaN for x keeps the current horizontal position; only the row moves down to -34 px.
            if (ecran.bandeauXp != null) Replacer(ecran.bandeauXp.rectTransform, float.NaN, -34f);
            var barre = ecran.bandeauXpRemplissage != null && ecran.bandeauXpRemplissage.transform.parent != null
                ? ecran.bandeauXpRemplissage.transform.parent as RectTransform : null;
            if (barre != null) Replacer(barre, float.NaN, -34f);
        }

        /// <summary>
        /// Peint la carte du joueur local : bannière, icône et titre. À
        /// l'ouverture, la rangée du titre est aussi réglée.
        /// </summary>
        private void Peindre(bool ouverture)
        {
            // The version is recorded before painting so LateUpdate does not repaint again in the
            // same frame for the same version.
            versionVue = UI2CartesDeJoueurs.Version;
            // The account rewards are requested once per component, on the first paint, not on
            // every version change.
            if (!demandee)
            {
                demandee = true;
                UI2RecompensesDuCompte.Demander();
            }
            var carte = UI2CartesDeJoueurs.Locale;
            // Tant que la carte locale n'est pas connue, l'icône est celle de la
            // créature du joueur.
            if (!UI2CartesDeJoueurs.LocaleConnue)
                carte = carte.Avec("icon", IconeDeMaCreature());
            var haut = (RectTransform)transform;

            var banniere = UI2BanniereDeCarte.Assurer(hoteBanniere);
            banniere.Poser(carte.banniere, UI2FormatDeBanniere.Plaque, haut,
                rayonDeLaForme: 28f, retraitDeLaForme: 2f, figee: false, dephasageDeLInstance: 0f);
            banniere.PoserLeFondu(false, 0.16f, 0.33f, 0.78f, 0.56f, UI2Clair.CarteDeJoueur.BandeauVerre);

            var icone = UI2IconeCadree.Assurer(hoteIcone);
            icone.Poser(carte.icone, carte.cadre, 0f);

            var titre = UI2TitreDeCarte.Assurer(hoteTitre, police);
            // Row settings are applied only when the card is first laid down; later repaints from
            // LateUpdate keep whatever the row already has.
            if (ouverture)
                titre.Regler(0f, 28f, 15f, 30f, true);
            titre.Poser(carte.titre, carte.medaille, carte.palette);
        }

        /// <summary>L'icône de la créature du joueur : un nom en `chr_` passe par
        /// son portrait de création (`portrait:creation:`), tout autre par son
        /// portrait de lanceur (`portrait:cast:`, échappé).</summary>
        private static string IconeDeMaCreature()
        {
            string espece = UI2Stubs.CreatureNom;
            if (string.IsNullOrWhiteSpace(espece)) return null;
            espece = espece.Trim();
            // Ordinal comparison so the prefix test does not depend on the current culture; only
            // the cast form is URI-escaped.
            return espece.StartsWith("chr_", StringComparison.Ordinal)
                ? "portrait:creation:" + espece
                : "portrait:cast:" + Uri.EscapeDataString(espece);
        }

        /// <summary>
        /// L'enfant direct nommé <paramref name="nom"/>, créé s'il manque.
        /// </summary>
        private static RectTransform Trouver(RectTransform carte, string nom)
        {
            // Find looks only at direct children by name, so repeated calls reuse the same child
            // instead of creating duplicates.
            var deja = carte.Find(nom);
            if (deja != null) return (RectTransform)deja;
            var neuf = new GameObject(nom, typeof(RectTransform));
            var rt = (RectTransform)neuf.transform;
            rt.SetParent(carte, false);
            return rt;
        }

        private static void Replacer(RectTransform rt, float x, float y, bool pivotAGauche = false)
        {
            if (rt == null) return;
            if (pivotAGauche) rt.pivot = new Vector2(0f, 0.5f);
            // NaN is the marker for keeping the existing x; any other value, including 0, replaces
            // it.
            rt.anchoredPosition = new Vector2(float.IsNaN(x) ? rt.anchoredPosition.x : x, y);
        }

        /// <summary>Bord gauche de <paramref name="piece"/> mesuré dans le repère
        /// de <paramref name="repere"/>.</summary>
        private static float BordGaucheDans(RectTransform repere, RectTransform piece)
        {
            piece.GetWorldCorners(Coins);
            // Corner 0 is the bottom-left in world space; subtracting rect.xMin turns the local
            // position into a distance from the card's left edge.
            return repere.InverseTransformPoint(Coins[0]).x - repere.rect.xMin;
        }
    }

    /// <summary>
    /// La plaque horizontale d'un joueur : bannière étirée sur la plaque, cadre
    /// procédural, portrait carré de 112 px à gauche, pseudo et titre à 186 px.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CartePlaque : MonoBehaviour
    {
        public float rayon = 20f;
        [Tooltip("L'hôte de la bannière (étiré sur la plaque) : `UI2BanniereDeCarte` s'y pose.")]
        public RectTransform hoteBanniere;
        [Tooltip("Le vrai cadre : `UI2CalqueAnime` mode Bord, étiré sur la plaque (+ marge de lueur).")]
        public Image cadre;
        [Tooltip("La boîte du portrait (diamètre `PlaquePortrait`) : `UI2IconeCadree` s'y pose.")]
        public RectTransform hoteIcone;
        [Tooltip("La rangée du titre (+ médaille), alignée à gauche : `UI2TitreDeCarte` s'y pose.")]
        public RectTransform hoteTitre;
        public TextMeshProUGUI pseudo;
        public float corpsDuTitre;
        public TextMeshProUGUI corpsAuMoinsDe;
        [NonSerialized] private UI2CarteDeJoueur carte;
        [NonSerialized] private bool posee;
        /// <summary>Choisit le fondu plus léger de la bannière.</summary>
        [NonSerialized] public bool fonduLeger;
        /// <summary>Transmis au dessin du cadre.</summary>
        [NonSerialized] public bool bordFonduSiDeBase;
        /// <summary>Phase du dégradé propre à cette instance : des cartes côte à
        /// côte d'une même liste sont de thèmes souvent identiques, un dégradé
        /// synchrone les ferait battre à l'unisson.</summary>
        [NonSerialized] private float dephasage;
        [NonSerialized] private bool fige;

        public UI2CarteDeJoueur Carte => carte;

        /// <summary>Construit une plaque complète sous <paramref name="parent"/> —
        /// bannière, cadre, portrait, pseudo et rangée du titre.</summary>
        public static UI2CartePlaque Construire(string nom, RectTransform parent,
            Vector2 taille, TMP_FontAsset police)
        {
            var go = new GameObject(nom, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = taille;
            var plaque = go.AddComponent<UI2CartePlaque>();
            plaque.rayon = 20f;

            plaque.hoteBanniere = NouveauRect("Banniere", rt);
            UI2CalquesDeCarte.Etirer(plaque.hoteBanniere);

            // Le vrai cadre : un calque procédural en mode bord, débordant de
            // 16 px autour de la plaque.
            var cadre = UI2CalquesDeCarte.Procedural("Cadre", rt, UI2CalqueAnime.Mode.Bord, UI2Clair.TeinteBord);
            // The negative inset makes the frame overflow the plaque by 16 px on every side,
            // matching bordMarge below so the glow has room.
            UI2CalquesDeCarte.Etirer(cadre.rectTransform, -16f);
            var anim = cadre.gameObject.GetComponent<UI2CalqueAnime>();
            anim.bordMarge = 16f;
            anim.filetBlanc = true;
            // The first component is the corner radius, kept equal to the plaque's rayon so the
            // frame follows the banner's cut.
            anim.parametres = new Vector4(plaque.rayon, 5f, 0f, 0f);
            plaque.cadre = cadre;

            const float icone = 112f;
            plaque.hoteIcone = NouveauRect("Icone", rt);
            plaque.hoteIcone.anchorMin = plaque.hoteIcone.anchorMax = new Vector2(0f, 0.5f);
            plaque.hoteIcone.pivot = new Vector2(0.5f, 0.5f);
            plaque.hoteIcone.sizeDelta = new Vector2(icone, icone);
            plaque.hoteIcone.anchoredPosition = new Vector2(96f, 0f);

            // Le pseudo en gras 40, encre pleine ; pseudo et titre sont alignés
            // à 186 px.
            float titreX = 186f;
            // Name and title share the width from x = 186 to 24 px short of the right edge; a 600
            // px plaque gives 600 - 186 - 24 = 390 px, and nothing clamps it for narrow plaques.
            float titreLargeur = taille.x - titreX - 24f;
            var nomRt = NouveauRect("Pseudo", rt);
            nomRt.anchorMin = nomRt.anchorMax = new Vector2(0f, 0.5f);
            nomRt.pivot = new Vector2(0f, 0.5f);
            nomRt.sizeDelta = new Vector2(titreLargeur, 48f);
            nomRt.anchoredPosition = new Vector2(titreX, 20f);
            var nomTexte = nomRt.gameObject.AddComponent<TextMeshProUGUI>();
            if (police != null) nomTexte.font = police;
            nomTexte.fontSize = 40f;
            nomTexte.fontStyle = FontStyles.Bold;
            nomTexte.color = UI2Clair.Encre;
            nomTexte.alignment = TextAlignmentOptions.Left;
            nomTexte.enableWordWrapping = false;
            nomTexte.overflowMode = TextOverflowModes.Ellipsis;
            nomTexte.raycastTarget = false;
            plaque.pseudo = nomTexte;

            plaque.hoteTitre = NouveauRect("Titre", rt);
            plaque.hoteTitre.anchorMin = plaque.hoteTitre.anchorMax = new Vector2(0f, 0.5f);
            plaque.hoteTitre.pivot = new Vector2(0f, 0.5f);
            plaque.hoteTitre.sizeDelta = new Vector2(titreLargeur, 38f);
            plaque.hoteTitre.anchoredPosition = new Vector2(titreX, -26f);
            return plaque;
        }

        private static RectTransform NouveauRect(string nom, RectTransform parent)
        {
            var go = new GameObject(nom, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>Pose la carte : bannière, portrait, titre, puis le cadre.</summary>
        public void Poser(UI2CarteDeJoueur carteDuJoueur, string pseudoTexte,
            float dephasageDeLInstance, bool figee)
        {
            // Defaults are filled in before anything is drawn, so the banner, icon, title and
            // frame all read the same completed card.
            carte = carteDuJoueur.AvecDefauts();
            dephasage = dephasageDeLInstance;
            fige = figee;
            // Text is assigned only when it changes, to avoid a TextMeshPro rebuild on every pose;
            // a null text leaves the current name untouched.
            if (pseudo != null && pseudoTexte != null && pseudo.text != pseudoTexte)
                pseudo.text = pseudoTexte;
            var haut = (RectTransform)transform;

            if (hoteBanniere != null)
            {
                var banniere = UI2BanniereDeCarte.Assurer(hoteBanniere);
                banniere.Poser(carte.banniere, UI2FormatDeBanniere.Plaque, haut,
                    rayonDeLaForme: rayon,
                    retraitDeLaForme: 2f,
                    figee: figee,
                    dephasageDeLInstance: dephasage,
                    montee: contenu => PeindreLeCadre());
                if (fonduLeger)
                    banniere.PoserLeFondu(false, 0.38f, 0.60f, 0.28f, 2.2f, UI2Clair.Blanc);
                else
                    banniere.PoserLeFondu(false, 0.3f, 0.52f, 0.8f, 0.68f, UI2Clair.Blanc);
            }

            if (hoteIcone != null)
            {
                var icone = UI2IconeCadree.Assurer(hoteIcone);
                icone.Poser(carte.icone, carte.cadre, dephasage);
            }

            if (hoteTitre != null)
            {
                var titre = UI2TitreDeCarte.Assurer(hoteTitre,
                    pseudo != null ? pseudo.font : null);
                // À la première pose, le corps du titre vaut corpsDuTitre (16 par
                // défaut), au moins celui de corpsAuMoinsDe quand il est donné.
                if (!posee)
                {
                    float corps = corpsDuTitre > 0 ? corpsDuTitre : 16f;
                    if (corpsAuMoinsDe != null)
                        corps = Mathf.Max(corps, corpsAuMoinsDe.fontSize);
                    // The row height is at least 30 px and otherwise 1.6 times the font size; a
                    // body of 22 gives a 35.2 px row.
                    titre.Regler(0f, Mathf.Max(30f, corps * 1.6f), corps, 34f, !figee);
                }
                titre.Poser(carte.titre, carte.medaille, carte.palette);
            }
            posee = true;
            // The frame is also painted immediately, so it shows even before or without the banner
            // callback.
            PeindreLeCadre();
        }

        /// <summary>
        /// Le vrai cadre d'une plaque, aux couleurs tirées de la bannière quand
        /// elle est posée.
        /// </summary>
        private void PeindreLeCadre()
        {
            UI2CalquesDeCarte.PeindreLeVraiCadre(cadre,
                hoteBanniere != null ? hoteBanniere.GetComponent<UI2BanniereDeCarte>() : null,
                carte.palette, rayon,
                5f, 16f,
                dephasage, fige, bordFonduSiDeBase);
        }
    }

    /// <summary>
    /// La carte verticale d'un joueur : bannière étirée sur la carte, vrai cadre,
    /// portrait encadré et rangée du titre (titre + médaille) sous le pseudo.
    /// Idempotent.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteVerticale : MonoBehaviour
    {
        [Tooltip("Le rayon de la carte (découpe de la bannière, forme du cadre).")]
        public float rayon = 20f;
        [Tooltip("L'hôte de la bannière (étiré sur la carte) : `UI2BanniereDeCarte` s'y pose.")]
        public RectTransform hoteBanniere;
        [Tooltip("Le vrai cadre de la carte (D7) : `UI2CalqueAnime` mode Bord, étiré sur la carte (+ marge de lueur).")]
        public Image cadre;
        [Tooltip("La boîte du portrait (diamètre `CartePortrait`) : `UI2IconeCadree` s'y pose.")]
        public RectTransform hoteIcone;
        [Tooltip("La rangée du titre (+ médaille) : `UI2TitreDeCarte` s'y pose.")]
        public RectTransform hoteTitre;
        public TextMeshProUGUI pseudo;

        [NonSerialized] private UI2CarteDeJoueur carte;
        [NonSerialized] private bool posee;
        /// <summary>Phase du dégradé propre à cette instance : des cartes côte à
        /// côte d'une même liste sont de thèmes souvent identiques, un dégradé
        /// synchrone les ferait battre à l'unisson.</summary>
        [NonSerialized] private float dephasage;
        [NonSerialized] private bool fige;
        [NonSerialized] private DG.Tweening.Sequence entree;

        public UI2CarteDeJoueur Carte => carte;


        public void Poser(UI2CarteDeJoueur carteDuJoueur, string pseudoTexte,
            float dephasageDeLInstance, bool figee)
        {
            carte = carteDuJoueur.AvecDefauts();
            dephasage = dephasageDeLInstance;
            fige = figee;
            if (pseudo != null && pseudoTexte != null && pseudo.text != pseudoTexte)
                pseudo.text = pseudoTexte;
            var haut = (RectTransform)transform;

            // La bannière d'abord : quand son contenu est posé, le cadre est
            // repeint.
            if (hoteBanniere != null)
            {
                var banniere = UI2BanniereDeCarte.Assurer(hoteBanniere);
                banniere.Poser(carte.banniere, UI2FormatDeBanniere.Carte, haut,
                    rayonDeLaForme: rayon,
                    retraitDeLaForme: 2f,
                    figee: figee,
                    dephasageDeLInstance: dephasage,
                    montee: contenu => PeindreLeCadre());
                banniere.PoserLeFondu(true, 0.5f, 0.62f, 0.88f, 0.68f, UI2Clair.Blanc);
            }

            if (hoteIcone != null)
            {
                var icone = UI2IconeCadree.Assurer(hoteIcone);
                icone.Poser(carte.icone, carte.cadre, dephasage);
            }

            // Le titre centré en x, réglé à la première pose.
            if (hoteTitre != null)
            {
                var titre = UI2TitreDeCarte.Assurer(hoteTitre,
                    pseudo != null ? pseudo.font : null);
                // Row settings are applied on the first pose only, so re-posing a card with new
                // data keeps its layout.
                if (!posee)
                    titre.Regler(0.5f, 30f, 16f, 34f, !figee);
                titre.Poser(carte.titre, carte.medaille, carte.palette);
            }

            posee = true;
            PeindreLeCadre();
        }

        /// <summary>
        /// Le vrai cadre de la carte, aux couleurs tirées de la bannière quand
        /// elle est posée.
        /// </summary>
        private void PeindreLeCadre()
        {
            UI2CalquesDeCarte.PeindreLeVraiCadre(cadre,
                hoteBanniere != null ? hoteBanniere.GetComponent<UI2BanniereDeCarte>() : null,
                carte.palette, rayon,
                5f, 16f,
                dephasage, fige, false);
        }

        /// <summary>
        /// L'apparition du portrait : il entre à 0,72 échelle et grandit en
        /// 0,36 s après <paramref name="retard"/> + 0,18 s ; les rangs 4 et plus
        /// y joignent des particules. Sans effet quand l'animation est coupée.
        /// </summary>
        public void Entrer(float retard)
        {
            // Any running entrance is killed first so calling Entrer again never stacks two scale
            // tweens on the icon.
            entree = UI2Motion.Tuer(entree);
            if (hoteIcone == null) return;
            // Scale is reset to 1 before the early returns, so a skipped animation never leaves a
            // shrunken icon.
            hoteIcone.localScale = Vector3.one;

            float duree = UI2Motion.DureeClaire(0.36f);
            float depart = UI2Motion.EchelleClaire(0.72f);
            // No tween when animation is off or when the start scale already equals 1, since there
            // would be nothing to grow.
            if (UI2Motion.PoserSansAnimer(duree) || Mathf.Approximately(depart, 1f)) return;

            hoteIcone.localScale = Vector3.one * depart;
            entree = UI2Motion.Sequence(gameObject);
            entree.AppendInterval(retard + 0.18f);
            entree.Append(hoteIcone
                .DOScale(1f, duree)
                .SetEase(Ease.OutBack));
            // If the sequence is killed midway, the icon is snapped back to full scale instead of
            // staying partly grown.
            entree.OnKill(() => { if (hoteIcone != null) hoteIcone.localScale = Vector3.one; });
            var icone = hoteIcone.GetComponent<UI2IconeCadree>();
            // Particles need the icon's content to be known; ranks 4 and up celebrate, rank 5 and
            // up with 28 particles, otherwise 14.
            if (icone != null && icone.Contenu != null && icone.Contenu.Rang >= 4)
                UI2Particules.Celebrer(hoteIcone, retard + 0.18f + duree * 0.4f,
                    icone.Contenu.Rang >= 5 ? 28 : Mathf.Max(4, 14));
        }

        private void OnDisable()
        {
            // Les tweens ne doivent pas repeindre un objet désactivé.
            entree = UI2Motion.Tuer(entree);
            // Disabling mid-animation would otherwise leave the icon at its partial scale when the
            // card is shown again.
            if (hoteIcone != null) hoteIcone.localScale = Vector3.one;
        }
    }
}
