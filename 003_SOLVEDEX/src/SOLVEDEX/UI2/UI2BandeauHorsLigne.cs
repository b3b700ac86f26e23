using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'aiguillage d'affichage du bandeau "pas de réseau" : la puce, ou le bandeau d'avant.
    ///
    /// On regarde d'abord la capsule de la coque : si elle est là, on pose la puce à sa
    /// gauche, dans la place libre depuis la marge. Sinon, si le menu dessine une pilule des
    /// soldes, la puce se pose juste à gauche d'elle, ou se réduit à son icône en rond quand
    /// le texte n'y tient pas. Sans l'une ni l'autre on retombe sur la marge haute, sous la
    /// légende des monnaies. Le contrôleur EtatDuReseau reste l'unique juge du réseau, ce
    /// lecteur n'en tient pas une copie.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BandeauHorsLigne : MonoBehaviour
    {
        public enum Forme
        {
            /// <summary>Marge haute, centrée, sous la légende des monnaies.</summary>
            PoseDAvant,

            /// <summary>Puce posée à côté de la capsule ou de la pilule des soldes.</summary>
            Puce,

            /// <summary>Plaque réduite à son icône, en rond à côté de la pilule des soldes.</summary>
            Reduite
        }

        private UI2Bandeau bandeau;
        private RectTransform hote;
        private float prochaineSonde;
        private float prochaineLecture;
        private string texteAffiche;
        private static float prochaineSondePartagee;

        public const string NomDeLaPuce = "BandeauHorsLigne";

        /// <summary>Marge entre le bord gauche de la page et la puce.</summary>
        public const float MargeGaucheAuPc = 32f;

        /// <summary>Espace entre la fin du bandeau et la capsule.</summary>
        public const float EcartAvantLaCapsule = 24f;

        /// <summary>Marge de part et d'autre de la puce posée à côté de la pilule des soldes.</summary>
        public const float MargeAuTelephone = 12f;

        /// <summary>La même clé que le titre partagé des menus d'avant-jeu.</summary>
        public const string TermeTitre = "ui2_hors_ligne_titre";

        /// <summary>Le corps s'agrandit jusqu'ici tant qu'il tient.</summary>
        public const float CorpsMaxiAuPc = 18f;

        /// <summary>Le corps ne descend pas plus bas.</summary>
        public const float CorpsPlancherAuPc = 13f;

        /// <summary>Le retrait horizontal de la puce posée à côté de la capsule.</summary>
        public const int RetraitAuPc = 12;

        /// <summary>Le retrait horizontal de la plaque, gabarit du prefab.</summary>
        private const int RetraitHorizontalDeLaBrique = 24;

        /// <summary>Le retrait vertical de la plaque, gabarit du prefab.</summary>
        private const int RetraitVerticalDeLaBrique = 8;

        /// <summary>Le <c>minHeight</c> de la plaque, gabarit du prefab.</summary>
        private const float HauteurMinimaleDeLaBrique = 56f;

        /// <summary>
        /// L'instant, en temps affichable, de la prochaine tentative de sonde. Zéro ou moins :
        /// rien n'est en route.
        /// </summary>
        public static float ProchaineSonde { get; private set; }

        /// <summary>Les secondes avant le prochain essai ; -1 s'il n'y en aura pas.</summary>
        public static int SecondesAvantLaProchaineSonde
        {
            get
            {
                // Rounded up so that 0.2 s left still shows 1; e.g. a deadline 4.1 s away gives 5.
                return ProchaineSonde <= 0f
                    ? -1
                    : Mathf.Max(0, Mathf.CeilToInt(ProchaineSonde - Time.unscaledTime));
            }
        }

        /// <summary>
        /// Le temps avant le prochain essai du réseau, pour qui voudrait l'afficher ailleurs
        /// que dans la puce ; jamais négatif.
        /// </summary>
        public static float SecondesAvantLaSonde
        {
            get { return Mathf.Max(0f, prochaineSondePartagee - Time.unscaledTime); }
        }

        private void Update()
        {
            // Throttled to four reads a second on unscaled time, so the checks keep running while
            // the game is paused.
            float maintenant = Time.unscaledTime;
            if (maintenant < prochaineLecture) return;
            prochaineLecture = maintenant + 0.25f;

            UI2BackendClient client = UI2BackendClient.Courant;
            // With the network back, no client or no live session, the chip goes away;
            // EtatDuReseau stays the only judge of the network state.
            if (!UI2EtatDuReseau.HorsLigne || client == null || !client.SessionVivante)
            {
                Eteindre();
                return;
            }

            // One retry every 5 seconds at most; the shared copy lets static readers show the
            // countdown without holding this instance.
            if (maintenant >= prochaineSonde)
            {
                prochaineSonde = maintenant + 5f;
                prochaineSondePartagee = prochaineSonde;
                UI2EtatDuReseau.Reessayer();
            }
            // Copied on every pass that gets this far, so readers see the current deadline; it
            // keeps its last value once the chip is put out.
            ProchaineSonde = prochaineSonde;

            UI2MenuBase sommet = UI2Menus.SommetQuiReste();
            // The chip follows the top screen left on the stack; a screen that shows its own
            // offline state gets none.
            RectTransform voulu = SePoseChez(sommet) ? sommet.Wrapper : null;
            if (voulu == null)
            {
                Eteindre();
                return;
            }
            // A changed host means a fresh instance, since the chip is parented under the host's
            // shell and takes its layer.
            if (bandeau == null || hote != voulu) Poser(voulu);
            if (bandeau == null) return;

            string texte = Texte();
            // The layout is rebuilt only when the sentence changes, not on every throttled pass.
            if (!string.Equals(texte, texteAffiche, StringComparison.Ordinal))
            {
                texteAffiche = texte;
                Tenir();
            }
        }

        /// <summary>
        /// Le bandeau se pose sur l'écran du sommet, sauf sur le Title Screen et sur les
        /// écrans qui affichent eux-mêmes leur état hors ligne.
        /// </summary>
        public static bool SePoseChez(UI2MenuBase sommet)
        {
            // Null counts as no screen, so the caller turns the chip off.
            return sommet != null
                && !(sommet is UI2TitleScreen)
                && !sommet.AfficheSonEtatHorsLigne
                && !(sommet is IUI2PoseSonEtatHorsLigne);
        }

        /// <summary>
        /// L'hôte de la puce : la coque de l'écran quand il en a une, sinon le wrapper lui-même.
        /// </summary>
        public static RectTransform HoteDeLaPuce(RectTransform wrapper)
        {
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(wrapper);
            return chrome != null ? (RectTransform)chrome.transform : wrapper;
        }

        public static UI2Bandeau PoserLaPuce(RectTransform wrapper)
        {
            GameObject prefab = UI2Bricks.Load("Bandeau");
            if (prefab == null || wrapper == null) return null;

            RectTransform hote = HoteDeLaPuce(wrapper);
            // Instantiated without keeping world position, so it takes its placement from the
            // host's rect.
            GameObject instance = UnityEngine.Object.Instantiate(prefab, hote, false);
            instance.name = NomDeLaPuce;

            UI2Bandeau puce = instance.GetComponent<UI2Bandeau>();
            if (puce == null)
            {
                Detruire(instance);
                return null;
            }
            // The Bandeau component is switched off so that this class alone places and shows the
            // chip.
            puce.enabled = false;
            if (puce.groupe != null)
            {
                puce.groupe.alpha = 1f;
                puce.groupe.blocksRaycasts = true;
                puce.groupe.interactable = true;
            }
            // Without a named plate, the first Graphic found in the prefab becomes the touch
            // target.
            Graphic toucheta = puce.plaque != null
                ? puce.plaque.GetComponent<Graphic>()
                : instance.GetComponentInChildren<Graphic>();
            if (toucheta != null)
            {
                toucheta.raycastTarget = true;
                // Added only when missing, so a chip that is laid out again never gets a second
                // retry handler.
                if (toucheta.GetComponent<UI2ToucherPourReessayer>() == null)
                {
                    toucheta.gameObject.AddComponent<UI2ToucherPourReessayer>();
                }
                UI2Tooltip infobulle = InfobulleDe(wrapper);
                if (infobulle != null)
                {
                    UI2TooltipSource source = toucheta.GetComponent<UI2TooltipSource>();
                    if (source == null)
                    {
                        source = toucheta.gameObject.AddComponent<UI2TooltipSource>();
                    }
                    source.infobulle = infobulle;
                    // The tooltip text is read lazily, so hovering always shows the current state,
                    // not the state at the time the chip was placed.
                    source.LireLeTitre = () => TexteDeLInfobulle(
                        UI2EtatDuReseau.DerniereReponse,
                        UI2EtatDuReseau.SondeEnVol);
                    source.LireLaDescription = () => string.Empty;
                }
            }

            // La puce prend le layer de son hôte, pas celui du prefab.
            AlignerLeLayer(instance.transform, hote.gameObject.layer);

            instance.SetActive(true);
            return puce;
        }

        /// <summary>L'infobulle que la puce emprunte à l'écran qui l'accueille.</summary>
        private static UI2Tooltip InfobulleDe(RectTransform wrapper)
        {
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(wrapper);
            if (chrome != null && chrome.infobulle != null) return chrome.infobulle;
            UI2MenuBase hote = wrapper != null ? wrapper.GetComponentInParent<UI2MenuBase>() : null;
            return hote != null ? hote.GetComponentInChildren<UI2Tooltip>(true) : null;
        }

        /// <summary>
        /// Le texte de la puce : le titre, puis sous lui la phrase des données au corps de
        /// <paramref name="corpsDeLaDeuxiemeLigne"/>.
        /// </summary>
        public static string TexteDeLaPuce(DateTime derniereReponse, float corpsDeLaDeuxiemeLigne)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string titre = UI2Strings.Resolve(TermeTitre, langue, "OFFLINE");
            // The size tag uses invariant culture, so a comma locale never writes "17,5" into the
            // rich text; e.g. 17f gives "<size=17>".
            return titre + "\n<size=" + corpsDeLaDeuxiemeLigne.ToString("0.##", CultureInfo.InvariantCulture) + ">"
                + Donnees(derniereReponse, langue) + "</size>";
        }

        /// <summary>
        /// Le détail que le survol de la puce montre : les mêmes phrases que le bandeau.
        /// </summary>
        public static string TexteDeLInfobulle(DateTime derniereReponse, bool sondeEnVol)
        {
            return TexteDuBandeau(derniereReponse, sondeEnVol);
        }

        private static string Donnees(DateTime derniereReponse, string langue)
        {
            // MinValue means no reply has been dated, so the session sentence is used instead of a
            // time.
            return derniereReponse == DateTime.MinValue
                ? UI2Strings.Resolve("ui2_hors_ligne_donnees", langue, "Data kept from your session.")
                : UI2Strings.Format("ui2_hors_ligne_donnees_de", langue,
                    "Data kept from {0}.", derniereReponse.ToString("HH:mm", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Pose le texte du bandeau sur un Bandeau déjà là, en l'habillant de sa forme :
        /// puce à côté de la capsule, puce ou rond à côté de la pilule des soldes, sinon
        /// le bandeau d'avant sous la légende des monnaies. Renvoie la forme posée.
        /// </summary>
        public static Forme EcrireLaPuce(UI2Bandeau puce, RectTransform wrapper, DateTime derniereReponse, bool sondeEnVol)
        {
            // With nothing to write into, the old shape is reported and nothing is changed.
            if (puce == null || wrapper == null) return Forme.PoseDAvant;
            RectTransform boite = puce.plaque != null ? puce.plaque : (RectTransform)puce.transform;
            RectTransform repere = boite.parent as RectTransform;
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(wrapper);
            // The capsule comes first: free space runs from the left margin to 24 px before the
            // capsule.
            if (chrome != null && chrome.capsule != null && repere != null)
            {
                Rect capsule = BoiteDans(chrome.capsule, repere);
                float depart = repere.rect.xMin + MargeGaucheAuPc;
                float butee = capsule.xMin - EcartAvantLaCapsule;

                // Le corps descend d'un point à la fois tant que le libellé prend plus de
                // deux lignes, jusqu'au plancher.
                float corps = CorpsMaxiAuPc;
                // Tries 18, 17 and so on down to 13 at most; the body size shrinks until the label
                // fits on two lines, and the floor always ends the loop.
                while (true)
                {
                    EcrireEnPuce(puce, boite, TexteDeLaPuce(derniereReponse, corps), butee - depart, RetraitAuPc);
                    if (corps <= CorpsPlancherAuPc || LignesDuLibelle(puce) <= 2) break;
                    corps = Mathf.Max(CorpsPlancherAuPc, corps - 1f);
                }

                RetirerLaTenue(boite);
                Poser(boite, repere,
                    new Vector2(0f, 0.5f),
                    new Vector2(depart, capsule.center.y));
                // Called after the chip is placed, so the shell follows the chip's final position.
                chrome.SuivreLaPuceHorsLigne();
                Vector3 p = boite.localPosition;
                // Z is reset to zero so the chip stays flat in its canvas.
                boite.localPosition = new Vector3(p.x, p.y, 0f);
                return Forme.Puce;
            }

            // Sans capsule : à gauche de la pilule des soldes, là où le menu en dessine une.
            RectTransform pilule = PiluleDesSoldes(wrapper);
            if (pilule != null && repere != null)
            {
                Rect cible = BoiteDans(pilule, repere);

                // La place libre va du contenu déjà posé à gauche jusqu'à la pilule.
                float fin = FinDuContenuAGauche(wrapper, repere, cible, boite);
                // A 12 px margin on each side; e.g. a pill at x=400 with content ending at 100
                // leaves 400-12-112 = 276 px.
                float place = cible.xMin - MargeAuTelephone - (fin + MargeAuTelephone);

                EcrireEnPuce(puce, boite, TexteDeLaPuce(derniereReponse, 17f), place, RetraitHorizontalDeLaBrique);

                // Tient-il à côté de la pilule, sur sa hauteur ?
                if (boite.rect.width <= place + 0.5f)
                {
                    if (boite.rect.height <= cible.height + 0.5f)
                    {
                        Poser(boite, repere, new Vector2(1f, 0.5f), new Vector2(cible.xMin - MargeAuTelephone, cible.center.y));
                        return Forme.Puce;
                    }
                }

                // Ni place, ni hauteur : la plaque se réduit à son icône, en rond de la
                // hauteur de la pilule.
                EcrireEnRond(puce, boite, cible.height);
                Poser(boite, repere, new Vector2(1f, 0.5f), new Vector2(cible.xMin - MargeAuTelephone, cible.center.y));
                // Even the round form can overlap the content on the left; this is only logged,
                // and the chip is still placed.
                if (boite.rect.xMin + boite.anchoredPosition.x < fin)
                {
                    Debug.LogWarning("[BBBUI2] UI2_ETAT_RESEAU PUCE_SANS_PLACE ecran=" + wrapper.root.name);
                }
                return Forme.Reduite;
            }

            // Le bandeau d'avant : la forme du prefab restaurée d'abord, puis le texte.
            RestaurerLaForme(puce);
            puce.PoserLeTexte(TexteDuBandeau(derniereReponse, sondeEnVol), true);

            // Sous la légende des monnaies, pas par-dessus : les deux se liraient en mêlé.
            Vector2 ancrageBan = new Vector2(0.5f, 1f);
            // The anchor and pivot are set to the top centre, so the y value is measured down from
            // the top edge.
            boite.anchorMax = boite.pivot = ancrageBan;
            boite.anchorMin = ancrageBan;
            boite.anchoredPosition = new Vector2(0f, OrdonneeSousLaLegende(wrapper, UI2Bandeau.OrdonneeDeReposChez(wrapper)));
            return Forme.PoseDAvant;
        }

        /// <summary>La pilule des soldes de la marge haute, là où le menu en dessine une.</summary>
        public static RectTransform PiluleDesSoldes(RectTransform wrapper)
        {
            IUI2PiluleDesSoldes fiche = (wrapper != null ? wrapper.GetComponentInParent<UI2MenuBase>() : null)
                as IUI2PiluleDesSoldes;
            RectTransform pilule = fiche != null ? fiche.PiluleDesSoldes : null;
            // A pill that is not active in the hierarchy counts as absent, so the top-margin
            // fallback is used.
            return pilule != null && pilule.gameObject.activeInHierarchy ? pilule : null;
        }

        /// <summary>
        /// Le bord droit de ce qui occupe déjà la gauche du menu, à hauteur de la pilule :
        /// les éléments visibles du menu, hors la puce elle-même et hors ce qui s'étire sur
        /// plus de la moitié du panneau.
        /// </summary>
        private static float FinDuContenuAGauche(RectTransform wrapper, RectTransform repere, Rect pilule, RectTransform puce)
        {
            // La marge d'origine reste le plancher.
            float fin = repere.rect.xMin;
            UI2MenuBase fiche = wrapper.GetComponentInParent<UI2MenuBase>();
            Transform racine = fiche != null ? fiche.transform : wrapper;
            Rect panneau = repere.rect;
            foreach (Graphic g in racine.GetComponentsInChildren<Graphic>(false))
            {
                // Disabled and almost transparent graphics (alpha under 0.05) do not count as
                // occupying space.
                if (!g.enabled || g.color.a < 0.05f) continue;
                // The chip's own graphics would otherwise push its own start point to the right.
                if (g.transform.IsChildOf(puce)) continue;

                // Ce que le canvas a retiré de l'affichage ne compte pas.
                if (g.canvasRenderer.cull) continue;

                TMP_Text tm = g as TMP_Text;
                if (tm != null && string.IsNullOrWhiteSpace(tm.text)) continue;

                // Filled text is measured by its glyph bounds, not its rect, so a wide text box
                // with short words does not use up the space.
                Rect r = tm != null && tm.textInfo != null && tm.textInfo.characterCount > 0
                    ? BoiteDans(tm.rectTransform, repere, tm.textBounds)
                    : BoiteDans(g.rectTransform, repere);
                // Ce qui s'étire sur plus de la moitié du panneau ne compte pas.
                if (r.width > panneau.width * 0.5f || r.height > panneau.height * 0.5f) continue;
                if (r.xMin >= pilule.xMin - 0.5f) continue;   // nulle part à gauche de la pilule
                if (r.yMax < pilule.yMin || r.yMin > pilule.yMax) continue; // hors de sa hauteur

                fin = Mathf.Max(fin, r.xMax);
            }
            return fin;
        }

        /// <summary>
        /// Le nombre de lignes que le texte posé dans la plaque a pris.
        /// </summary>
        public static int LignesDuLibelle(UI2Bandeau puce)
        {
            if (puce == null || puce.libelle == null) return 0;
            puce.libelle.ForceMeshUpdate();
            return puce.libelle.textInfo == null ? 0 : puce.libelle.textInfo.lineCount;
        }

        /// <summary>Pose le texte dans la capsule trouvée, les paddings selon la place.</summary>
        private static void EcrireEnPuce(UI2Bandeau puce, RectTransform boite, string texte, float place, int retrait)
        {
            // Un passage précédent dans le même Bandeau a pu éteindre le titre ou changer
            // la plaque : elle reprend d'abord la forme du prefab.
            RestaurerLaForme(puce);

            HorizontalLayoutGroup groupe = boite.GetComponent<HorizontalLayoutGroup>();
            // The padding is rewritten only when the value differs, which avoids dirtying the
            // layout for nothing.
            if (groupe != null && groupe.padding.left != retrait)
            {
                groupe.padding = new RectOffset(retrait, retrait, 8, 8);
            }

            // Kept at 1 or more so that zero or negative space never yields a zero or negative
            // maximum width.
            puce.largeurMaxiDuTexte = Mathf.Max(1f, place);
            puce.PoserLeTexte(texte, true);
            LayoutRebuilder.ForceRebuildLayoutImmediate(boite);

            // Trop large pour la place : la largeur préférée du texte se réduit d'autant.
            if (boite.rect.width - place > 0.5f && puce.mesureDuTexte != null)
            {
                // The plate's own width (padding and icon) is taken from the space first; the rest
                // goes to the text.
                float own = boite.rect.width - puce.mesureDuTexte.preferredWidth;
                puce.mesureDuTexte.preferredWidth = Mathf.Max(1f, place - own);
                LayoutRebuilder.ForceRebuildLayoutImmediate(boite);
            }

            // Left alignment is set after the write, so it overrides whatever PoserLeTexte may
            // have set.
            if (puce.libelle != null) puce.libelle.alignment = TextAlignmentOptions.Left;
        }

        /// <summary>
        /// Une forme qu'aucun texte ne remplit : le titre éteint, la plaque réduite à
        /// son icône en rond de diamètre <paramref name="cote"/>. Le padding égal recentre
        /// l'icône, et le minHeight suit le diamètre.
        /// </summary>
        private static void EcrireEnRond(UI2Bandeau puce, RectTransform boite, float cote)
        {
            puce.PoserLeTexte(string.Empty, true);
            if (puce.libelle != null) puce.libelle.gameObject.SetActive(false);

            HorizontalLayoutGroup groupe = boite.GetComponent<HorizontalLayoutGroup>();
            RectTransform gabIcone = puce.icone != null ? (RectTransform)puce.icone.transform : null;
            // Without an icon, 24 is used as the icon size.
            float cote2 = gabIcone != null ? gabIcone.rect.height : EcartAvantLaCapsule;
            if (groupe != null)
            {
                // The padding is half of what is left over; e.g. a 40 px pill with a 24 px icon
                // gives 8 on each side. It never goes below zero.
                int cadre = Mathf.Max(0, Mathf.RoundToInt((cote - cote2) * 0.5f));
                groupe.padding = new RectOffset(cadre, cadre, cadre, cadre);
            }

            LayoutElement loge = boite.GetComponent<LayoutElement>();
            if (loge != null) loge.minHeight = cote;
            LayoutRebuilder.ForceRebuildLayoutImmediate(boite);
        }

        /// <summary>
        /// Remet à leur forme de prefab le titre, la hauteur minimale de la plaque et
        /// son retrait.
        /// </summary>
        private static void RestaurerLaForme(UI2Bandeau puce)
        {
            if (puce.libelle != null && !puce.libelle.gameObject.activeSelf)
                puce.libelle.gameObject.SetActive(true);

            Component boite = puce.plaque != null ? (Component)puce.plaque : (Component)puce.transform;
            HorizontalLayoutGroup groupe = boite.GetComponent<HorizontalLayoutGroup>();
            LayoutElement loge = boite.GetComponent<LayoutElement>();
            // Compared first so that an unchanged value does not mark the layout dirty again.
            if (loge != null && loge.minHeight != HauteurMinimaleDeLaBrique) loge.minHeight = HauteurMinimaleDeLaBrique;
            if (groupe != null && groupe.padding.left != RetraitHorizontalDeLaBrique)
                groupe.padding = new RectOffset(RetraitHorizontalDeLaBrique, RetraitHorizontalDeLaBrique, RetraitVerticalDeLaBrique, RetraitVerticalDeLaBrique);
        }

        /// <summary>La tenue d'un pied de coque n'a rien à faire sous un bandeau du réseau.</summary>
        private static void RetirerLaTenue(RectTransform boite)
        {
            UI2DevantLesVitrines tenue = boite.GetComponent<UI2DevantLesVitrines>();
            if (tenue != null) Detruire(tenue);
        }

        /// <summary>
        /// Une boîte ancrée au centre de son parent, de pivot choisi, posée au point voulu.
        /// </summary>
        private static void Poser(RectTransform boite, RectTransform hote, Vector2 pivot, Vector2 point)
        {
            Vector2 centre = new Vector2(0.5f, 0.5f);
            boite.anchorMin = boite.anchorMax = centre;
            boite.pivot = pivot;
            // The anchors are at the centre, so the point measured in the host's rect is shifted
            // by the host's rect centre.
            boite.anchoredPosition = point - hote.rect.center;
        }

        private static Rect BoiteDans(RectTransform r, RectTransform repere)
        {
            return BoiteDans(r, repere, new Bounds(r.rect.center, r.rect.size));
        }

        private static Rect BoiteDans(RectTransform r, RectTransform repere, Bounds locales)
        {
            // Both corners are passed through world space and then into repere, so rects under
            // different parents can be compared; min and max are taken again in case of a flip.
            Vector3 a = repere.InverseTransformPoint(r.TransformPoint(locales.min));
            Vector3 b = repere.InverseTransformPoint(r.TransformPoint(locales.max));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private static void Detruire(UnityEngine.Object o)
        {
            // Destroy is deferred and works only while playing; in the editor, DestroyImmediate is
            // needed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        private void Tenir()
        {
            if (bandeau == null || hote == null) return;
            EcrireLaPuce(bandeau, hote, UI2EtatDuReseau.DerniereReponse, UI2EtatDuReseau.SondeEnVol);
            // The group is forced back to visible, since the prefab's group may start faded.
            if (bandeau.groupe != null) bandeau.groupe.alpha = 1f;
        }

        /// <summary>
        /// L'ordonnée du bandeau sous la légende des monnaies de l'écran, mesurée en direct :
        /// 8 px sous son bord bas, jamais plus haut que <paramref name="repos"/>.
        /// </summary>
        private static float OrdonneeSousLaLegende(RectTransform hote, float repos)
        {
            UI2LegendeDesMonnaies legende = hote != null ? hote.GetComponentInChildren<UI2LegendeDesMonnaies>(false) : null;
            RectTransform bande = legende != null ? legende.transform as RectTransform : null;
            if (bande == null) return repos;
            Vector3[] coins = new Vector3[4];
            bande.GetWorldCorners(coins);
            // Corner 0 is the bottom left; the result is negative when measured down from the
            // host's top edge.
            float mesurée = hote.InverseTransformPoint(coins[0]).y - hote.rect.yMax;
            // Min keeps the chip at or below its rest height, and 8 px below the legend.
            return Mathf.Min(repos, mesurée - 8f);
        }

        private static string Texte()
        {
            return TexteDuBandeau(UI2EtatDuReseau.DerniereReponse, UI2EtatDuReseau.SondeEnVol);
        }

        /// <summary>
        /// Ce que le bandeau dit : de quand datent les données, puis une reconnexion en
        /// cours ou que le toucher retente.
        /// </summary>
        public static string TexteDuBandeau(DateTime derniereReponse, bool sondeEnVol)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string donnees = derniereReponse == DateTime.MinValue
                ? UI2Strings.Resolve("ui2_hors_ligne_donnees", langue, "Data kept from your session.")
                : UI2Strings.Format("ui2_hors_ligne_donnees_de", langue,
                    "Data kept from {0}.", derniereReponse.ToString("HH:mm", CultureInfo.InvariantCulture));
            string conte = UI2Strings.Resolve(
                sondeEnVol ? "ui2_hors_ligne_reconnexion" : "ui2_hors_ligne_reessayer",
                langue, sondeEnVol ? "Reconnecting…" : "Tap to retry.");
            return UI2Strings.Format("ui2_hors_ligne_bandeau", langue, "OFFLINE — {0} {1}", donnees, conte);
        }

        private void Poser(RectTransform voulu)
        {
            // The old chip is always destroyed before a new one is placed, so there is never more
            // than one per host.
            Eteindre();
            bandeau = PoserLaPuce(voulu);
            if (bandeau == null) return;
            hote = voulu;
            // Cleared so the next Update writes the text and runs the layout.
            texteAffiche = null;
            Debug.Log("[BBBUI2] UI2_ETAT_RESEAU bandeau=pose hote=" + voulu.name);
        }

        /// <summary>
        /// Pose le layer donné sur l'objet et tous ses descendants.
        /// </summary>
        private static void AlignerLeLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (int enfant = 0; enfant < t.childCount; enfant++)
            {
                AlignerLeLayer(t.GetChild(enfant), layer);
            }
        }

        private void Eteindre()
        {
            if (bandeau != null) Destroy(bandeau.gameObject);
            bandeau = null;
            hote = null;
        }

        /// <summary>
        /// Destroying on disable keeps no orphan chip on a screen once the reader stops.
        /// </summary>
        private void OnDisable() { Eteindre(); }
    }
}
