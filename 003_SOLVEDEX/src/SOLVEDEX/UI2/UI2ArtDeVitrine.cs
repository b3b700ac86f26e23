/*
 * Shows one cosmetic preview at a time in a fixed slot by switching among several host objects: a
 * sprite image, a framed portrait, a banner plate, a title pill, a medal and generic reward art.
 * Every entry point goes through Allumer, which drops any pending poster request, hides the poster
 * and turns on at most one host. Accessories show a thumbnail sprite, or, when the studio can
 * render the key, keep that sprite under a live mini-scene attached to the art image. Medal and
 * poster images arrive through callbacks, and each callback compares its key with the latest
 * requested key stored in a field, so late answers for an earlier choice are dropped.
 */
using SOLVEDEX.Recompenses;
using SOLVEDEX.Simulation;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2ArtDeVitrine : MonoBehaviour
    {
        [Tooltip("La vignette d'un ACCESSOIRE (ou le glyphe de la carte « sans »).")]
        public Image art;
        [Tooltip("L'icône cadrée (familles icône et cadre).")]
        public RectTransform hotePortrait;
        [Tooltip("La plaque d'une bannière.")]
        public RectTransform hoteBanniere;
        [Tooltip("La pilule d'un titre.")]
        public RectTransform hoteTitre;
        [Tooltip("L'insigne d'une médaille (ou le glyphe « aucune »).")]
        public Image medaille;
        [Tooltip("L'art générique des familles « en partie » (emotes, effets, disque, palette, visage).")]
        public RectTransform hoteRecompense;
        [Tooltip("La police du kit, prêtée aux peintres qui écrivent (titre, emote texte).")]
        public TMP_FontAsset police;

        /// <summary>
        /// Key of the latest medal request; set to null while the "none" glyph is shown, so any
        /// pending callback is ignored.
        /// </summary>
        [NonSerialized] string medailleDemandee;
        /// <summary>
        /// Poster overlay, created on first use next to the frame and destroyed in OnDestroy.
        /// </summary>
        [NonSerialized] RawImage affiche;
        /// <summary>
        /// Latest poster request as "kind/key"; Allumer resets it to null, which cancels any
        /// pending callback.
        /// </summary>
        [NonSerialized] string afficheDemandee;
        /// <summary>
        /// Created once on the art image and reused for every later accessory.
        /// </summary>
        [NonSerialized] UI2MiniScene miniScene;

        /// <summary>
        /// Top margin handed to the mini-scene before each render; callers set it before
        /// PoserUnAccessoire.
        /// </summary>
        [NonSerialized] public float margeHauteDeLaMiniScene;

        /// <summary>
        /// Empties the mini-scene itself, because Allumer(Hote.Art) keeps it; with no sprite or no
        /// art image, every host ends up switched off.
        /// </summary>
        public void PoserUneVignette(Sprite vignette, bool glypheDuVide)
        {
            ViderLaMiniScene();
            Allumer(art != null && vignette != null ? Hote.Art : Hote.Aucun);
            PoserLeRepli(vignette, glypheDuVide);
        }

        /// <summary>
        /// Returns true when something is shown: a sprite in the thumbnail path, or always once a
        /// live render starts on an existing art image.
        /// </summary>
        public bool PoserUnAccessoire(string cle, HatType type, Sprite portrait)
        {
            bool pieceDeStudio = !string.IsNullOrEmpty(cle) && UI2StudioDeMiniatures.EstUnePieceDeStudio(cle);
            bool piePyron = !pieceDeStudio && !string.IsNullOrEmpty(cle) && UI2Cosmetiques.EstUnePieceGeneree(cle);
            bool jeSaitRendre = !string.IsNullOrEmpty(cle) && !piePyron && UI2StudioDeMiniatures.SaitRendre(cle, type);
            // Studio pieces use the given portrait or a known one; generated pieces and empty keys
            // use only the given portrait; any other key loads a thumbnail by key and type.
            Sprite vignette = pieceDeStudio
                ? (portrait != null ? portrait : UI2PiecesDeStudio.PortraitConnu(cle))
                : piePyron || string.IsNullOrEmpty(cle)
                    ? portrait
                    : UI2CosmeticThumbnails.Charger(cle, type);
            // Without a live render, the plain thumbnail path is used and the result reports
            // whether a sprite exists.
            if (!jeSaitRendre)
            {
                PoserUneVignette(vignette, false);
                return vignette != null;
            }

            Allumer(art != null ? Hote.Art : Hote.Aucun);
            if (art == null) return false;
            // The thumbnail stays set under the mini-scene as a fallback image.
            PoserLeRepli(vignette, false);
            if (miniScene == null) miniScene = UI2MiniScene.Assurer(art);
            if (miniScene != null)
            {
                // The margin is applied before Poser so the render uses it.
                miniScene.PoserLaMargeHaute(margeHauteDeLaMiniScene);
                miniScene.Poser(cle, type);
            }
            return true;
        }

        /// <summary>
        /// A null sprite disables the image and clears its color. The glyph for an empty slot is
        /// drawn in soft ink at half scale, and a real sprite is drawn white at full scale, with
        /// aspect kept in both cases.
        /// </summary>
        void PoserLeRepli(Sprite vignette, bool glypheDuVide)
        {
            if (art == null) return;
            art.sprite = vignette;
            art.enabled = vignette != null;
            art.preserveAspect = true;
            art.color = vignette == null ? Color.clear : glypheDuVide ? UI2Clair.EncreDouce : Color.white;
            art.rectTransform.localScale = glypheDuVide ? new Vector3(0.5f, 0.5f, 1f) : Vector3.one;
        }

        void ViderLaMiniScene()
        {
            if (miniScene != null) miniScene.Vider();
        }

        /// <summary>
        /// Hides every host and the poster.
        /// </summary>
        public void Vider()
        {
            Allumer(Hote.Aucun);
        }

        /// <summary>
        /// Builds the reward art pieces ahead of time; does nothing without a reward host.
        /// </summary>
        public void PrechaufferLArtDesRecompenses()
        {
            if (hoteRecompense != null) UI2ArtDeRecompense.Assurer(hoteRecompense, police).PrecreerLesPieces();
        }

        /// <summary>
        /// Only these four kinds get a poster over the reward art.
        /// </summary>
        public static bool MontreUneAffiche(string kind)
        {
            return kind == "aura" || kind == "dash_trail" || kind == "spawn_effect" || kind == "victory_effect";
        }

        /// <summary>
        /// Skips the request when the same kind/key is already shown with a texture. Otherwise it
        /// records the key, hides the old poster and asks for a texture. The callback drops the
        /// result if this component was destroyed, the texture is null, or another request has
        /// replaced this one since.
        /// </summary>
        void DemanderLAffiche(string kind, string cle)
        {
            string demandee = kind + "/" + cle;
            if (string.Equals(afficheDemandee, demandee, StringComparison.Ordinal)
                && affiche != null && affiche.gameObject.activeSelf
                && affiche.texture != null) return;

            afficheDemandee = demandee;
            EteindreLAffiche();
            ApercusEnJeu.DemanderLAffiche(kind, cle, this, delegate (Texture2D tex)
            {
                if (this == null || tex == null) return;
                if (!string.Equals(afficheDemandee, demandee, StringComparison.Ordinal)) return;
                MontrerLAffiche(kind, tex);
            });
        }

        /// <summary>
        /// The frame is the art image's rect, or the reward host when there is no art image; with
        /// neither, nothing is shown.
        /// </summary>
        void MontrerLAffiche(string kind, Texture2D tex)
        {
            RectTransform cadre = art != null ? art.rectTransform : hoteRecompense;
            if (cadre == null) return;

            if (affiche == null)
            {
                // The poster is created under the frame's parent, is not saved with the scene,
                // uses this object's layer and does not take raycasts.
                var gameObject = new GameObject("Affiche", typeof(RectTransform));
                gameObject.hideFlags = HideFlags.DontSave;
                gameObject.layer = this.gameObject.layer;
                RectTransform surface = (RectTransform)gameObject.transform;
                surface.SetParent(cadre.parent, false);
                affiche = gameObject.AddComponent<RawImage>();
                affiche.raycastTarget = false;
                UI2MasqueDeClip.Assurer(affiche, 14f, 0f);
            }

            RectTransform grille = affiche.rectTransform;
            // Copies the frame's anchors, pivot, position and size so the poster covers the frame
            // exactly.
            grille.anchorMin = cadre.anchorMin;
            grille.anchorMax = cadre.anchorMax;
            grille.pivot = cadre.pivot;
            grille.anchoredPosition = cadre.anchoredPosition;
            grille.sizeDelta = cadre.sizeDelta;
            // Placed right after the frame among its siblings so it draws on top of it.
            grille.SetSiblingIndex(cadre.GetSiblingIndex() + 1);
            affiche.texture = tex;

            Rect aire = grille.rect;
            Vector3 cadrage = CadrageDeLAffiche(kind);
            affiche.uvRect = Recadrage(tex.width, tex.height, aire.width, aire.height, cadrage.z, new Vector2(cadrage.x, cadrage.y));
            if (!affiche.gameObject.activeSelf) affiche.gameObject.SetActive(true);
            // Once the poster is visible, the reward art under it is hidden.
            if (hoteRecompense != null && hoteRecompense.gameObject.activeSelf) hoteRecompense.gameObject.SetActive(false);
        }

        /// <summary>
        /// Packs the crop centre into x and y and the zoom into z, as Recadrage expects.
        /// </summary>
        public static Vector3 CadrageDeLAffiche(string kind)
        {
            switch (kind)
            {
                case "dash_trail": return UI2Clair.Vitrine.AfficheCadrageTrainee;
                case "victory_effect": return UI2Clair.Vitrine.AfficheCadrageVictoire;
                default: return UI2Clair.Vitrine.AfficheCadrageAutourDeLaCreature;
            }
        }

        /// <summary>
        /// Returns a UV rect that fills the area without stretching, cropping the source around the
        /// centre and clamped inside the texture. Example: a 200×100 source in a 100×100 area at
        /// zoom 1 gives height 1, width 1×1/2 = 0.5, and with centre 0.5 the rect is (0.25, 0, 0.5,
        /// 1). A 100×200 source gives width 2 &gt; 1, so width becomes 1 and height 0.5/1 = 0.5.
        /// Sizes and zoom below 1 count as 1, which also guards against division by zero.
        /// </summary>
        public static Rect Recadrage(float ls, float hs, float la, float ha, float zoom, Vector2 centre)
        {
            float ratioSource = Mathf.Max(1f, ls) / Mathf.Max(1f, hs);
            float ratioZone = Mathf.Max(1f, la) / Mathf.Max(1f, ha);
            float taille = 1f / Mathf.Max(1f, zoom);
            float largeur = taille * ratioZone / ratioSource;
            if (largeur > 1f) { largeur = 1f; taille = ratioSource / ratioZone; }
            taille = Mathf.Min(1f, taille);
            return new Rect(
                Mathf.Clamp(centre.x - largeur * 0.5f, 0f, 1f - largeur),
                Mathf.Clamp(centre.y - taille * 0.5f, 0f, 1f - taille),
                largeur, taille);
        }

        /// <summary>
        /// Only deactivates the poster; the object and its texture stay for reuse.
        /// </summary>
        void EteindreLAffiche()
        {
            if (affiche != null && affiche.gameObject.activeSelf) affiche.gameObject.SetActive(false);
        }

        /// <summary>
        /// The poster lives under the frame's parent, so it is removed here: Destroy in play mode,
        /// DestroyImmediate in the editor.
        /// </summary>
        void OnDestroy()
        {
            if (affiche != null)
            {
                if (Application.isPlaying) Destroy(affiche.gameObject);
                else DestroyImmediate(affiche.gameObject);
                affiche = null;
            }
        }

        public void PoserUneRecompense(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur ma, float dephasage, string langue, float hauteurTitre, float corpsTitre)
        {
            PoserUneRecompense(e, ma, dephasage, langue, hauteurTitre, corpsTitre, false);
        }

        /// <summary>
        /// When ceQueChangeLEmplacement is true, an icon is shown without the card's frame and a
        /// frame without the card's icon; otherwise the player's card ma fills the other half. ma
        /// must be non-null for titles, and for icons and frames unless that flag is set.
        /// </summary>
        public void PoserUneRecompense(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur ma, float dephasage, string langue, float hauteurTitre, float corpsTitre, bool ceQueChangeLEmplacement)
        {
            if (e == null) { Vider(); return; }

            switch (e.kind)
            {
                // Icons and frames share the portrait host; only the side taken from the entry
                // differs.
                case "icon":
                    Allumer(Hote.Portrait);
                    if (hotePortrait != null)
                    {
                        UI2IconeCadree portrait = UI2IconeCadree.Assurer(hotePortrait);
                        portrait.Poser(e.cle, ceQueChangeLEmplacement ? null : ma.cadre, dephasage);
                        TenirLePortraitDansSaZone();
                    }
                    return;

                case "frame":
                    Allumer(Hote.Portrait);
                    if (hotePortrait != null)
                    {
                        UI2IconeCadree portrait = UI2IconeCadree.Assurer(hotePortrait);
                        portrait.Poser(ceQueChangeLEmplacement ? null : ma.icone, e.cle, dephasage);
                        TenirLePortraitDansSaZone();
                    }
                    return;

                case "banner":
                    Allumer(Hote.Banniere);
                    if (hoteBanniere != null)
                    {
                        UI2BanniereDeCarte.Assurer(hoteBanniere).Poser(e.cle, UI2FormatDeBanniere.Plaque, hoteBanniere, 14f, 0f, false, dephasage, null);
                    }
                    return;

                case "title":
                    Allumer(Hote.Titre);
                    if (hoteTitre != null)
                    {
                        UI2TitreDeCarte titre = UI2TitreDeCarte.Assurer(hoteTitre, police);
                        titre.Regler(0.5f, hauteurTitre, corpsTitre, 34f, true, true);
                        titre.Poser(e.cle, null, ma.palette);
                    }
                    return;

                case "medal":
                    Allumer(Hote.Medaille);
                    PoserLaMedaille(e.cle, e.aucune);
                    return;

                default:
                    Allumer(Hote.Recompense);
                    if (hoteRecompense != null)
                    {
                        UI2ArtDeRecompense.Assurer(hoteRecompense, police).Poser(e.kind, e.cle, e.forme, e.rang, e.aucune, ma, dephasage, langue);
                    }
                    // The poster is requested after Allumer, because Allumer clears the request
                    // key and hides the poster.
                    if (!e.aucune && !string.IsNullOrEmpty(e.cle) && MontreUneAffiche(e.kind))
                    {
                        DemanderLAffiche(e.kind, e.cle);
                    }
                    return;
            }
        }

        /// <summary>
        /// Forces the portrait host to a fixed scale, writing it only when it differs by more than
        /// 0.001; the caller has already checked that hotePortrait is not null.
        /// </summary>
        void TenirLePortraitDansSaZone()
        {
            const float echelleDuCadre = 0.71428573f;
            if (Mathf.Abs(hotePortrait.localScale.x - echelleDuCadre) > 0.001f) hotePortrait.localScale = new Vector3(echelleDuCadre, echelleDuCadre, 1f);
        }

        /// <summary>
        /// With "none" or an empty key, a prohibit glyph is shown in soft ink at half scale,
        /// enabled only if the glyph exists. Otherwise the image stays hidden until a sprite comes,
        /// either returned at once by Image or delivered later to the callback, which checks that
        /// the key is still the current one.
        /// </summary>
        void PoserLaMedaille(string cle, bool aucune)
        {
            if (medaille == null) return;

            if (aucune || string.IsNullOrEmpty(cle))
            {
                medailleDemandee = null;
                medaille.sprite = UI2CalquesDeCarte.Glyphe("UI2_IcoClair_Prohibit");
                medaille.color = UI2Clair.EncreDouce;
                medaille.enabled = medaille.sprite != null;
                medaille.rectTransform.localScale = new Vector3(0.5f, 0.5f, 1f);
                return;
            }

            medaille.rectTransform.localScale = Vector3.one;
            medaille.color = Color.white;
            medaille.enabled = false;
            string demandee = cle;
            medailleDemandee = demandee;
            Sprite image = UI2ContenuDeCarte.Image("medal", demandee, UI2ContenuDeCarte.VarianteDeMedaille(92f), delegate (Sprite sprite)
            {
                if (this == null || medaille == null || sprite == null) return;
                if (!string.Equals(medailleDemandee, demandee, StringComparison.Ordinal)) return;
                medaille.sprite = sprite;
                medaille.enabled = true;
            });
            if (image != null)
            {
                medaille.sprite = image;
                medaille.enabled = true;
            }
        }

        /// <summary>
        /// One value per host; Aucun switches them all off.
        /// </summary>
        enum Hote
        {
            Aucun,
            Art,
            Portrait,
            Banniere,
            Titre,
            Medaille,
            Recompense
        }

        /// <summary>
        /// Always stops any pending poster first. The mini-scene is kept only when the art host is
        /// chosen, and each host is then set on or off to match h.
        /// </summary>
        void Allumer(Hote h)
        {
            afficheDemandee = null;
            EteindreLAffiche();
            if (h != Hote.Art) ViderLaMiniScene();
            Activer(art != null ? art.gameObject : null, h == Hote.Art);
            Activer(hotePortrait != null ? hotePortrait.gameObject : null, h == Hote.Portrait);
            Activer(hoteBanniere != null ? hoteBanniere.gameObject : null, h == Hote.Banniere);
            Activer(hoteTitre != null ? hoteTitre.gameObject : null, h == Hote.Titre);
            Activer(medaille != null ? medaille.gameObject : null, h == Hote.Medaille);
            Activer(hoteRecompense != null ? hoteRecompense.gameObject : null, h == Hote.Recompense);
        }

        /// <summary>
        /// Ignores missing objects and calls SetActive only when the state actually changes.
        /// </summary>
        static void Activer(GameObject piece, bool allume)
        {
            if (piece == null) return;
            if (piece.activeSelf != allume) piece.SetActive(allume);
        }
    }
}
