using SOLVEDEX.Net;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Un emplacement d'équipement de la vitrine dans sa TUILE : l'art de l'objet
    /// équipé (accessoire ou récompense ouverte), les miniatures des emotes, le
    /// glyphe de famille quand il est vide, la pastille du nom de l'objet porté et
    /// le point « nouveau ».
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2EmplacementDeVitrine : MonoBehaviour
    {
        [Tooltip("L'identité de la famille (catégorie d'accessoire ou `kind` de récompense, `UI2FamillesDeVitrine`).")]
        public string famille;

        public UI2ButtonStyle bouton;

        [Tooltip("L'opacité de toute la tuile (la transition la fond dans son entrée du rail).")]
        public CanvasGroup groupe;

        [Tooltip("L'art de l'objet équipé.")]
        public UI2ArtDeVitrine art;

        [Tooltip("Emotes : les quatre premières emotes de la roue, en 2 × 2 (nul ailleurs).")]
        public UI2ArtDeVitrine[] miniatures;

        [Tooltip("Le glyphe plat de la famille, montré quand l'emplacement est vide.")]
        public Image glyphe;

        public TextMeshProUGUI nom;

        [Tooltip("Le point « nouveau » (la famille porte un objet jamais regardé).")]
        public GameObject point;

        [Tooltip("⭐ `refonte-ui-ux` (lot D1, `COL-PC`) : la pastille du nom de l'objet porté, au pied de la carte (« Canotier de paille », « Sans lunettes ») ; nulle au téléphone (`COL-IP` : le nom se tait).")]
        public GameObject pastilleDeLObjet;

        public TextMeshProUGUI nomDeLObjet;

        public bool Plein { get; private set; }

        /// <summary>
        /// Pose le nom de l'objet porté de la famille dans sa pastille du bas de
        /// l'emplacement. Un nom vide cache la pastille.
        /// </summary>
        public void PoserLeNomDeLObjet(string nomAffiche)
        {
            // The pill shows only when both pieces exist and the name is non-empty; a null name is
            // written as an empty string.
            bool a = pastilleDeLObjet != null && nomDeLObjet != null && !string.IsNullOrEmpty(nomAffiche);
            // The text is written only when it differs, so repeated calls do not dirty the
            // TextMeshPro mesh.
            if (nomDeLObjet != null && nomDeLObjet.text != (nomAffiche ?? string.Empty)) { nomDeLObjet.text = nomAffiche ?? string.Empty; }
            Allumer(pastilleDeLObjet, a);
        }

        /// <summary>
        /// Pose (ou vide) l'emplacement d'accessoires : l'art de l'objet, ou, vide,
        /// le glyphe plat de la famille.
        /// </summary>
        public void PoserUnAccessoire(string cle, HatType type, Sprite portrait)
        {
            // The slot counts as full only if the art accepted the accessory; a null or empty key,
            // or a refusal by the art, leaves it empty.
            Plein = art != null && !string.IsNullOrEmpty(cle) && art.PoserUnAccessoire(cle, type, portrait);
            // An empty slot clears its art so no earlier item lingers behind the glyph.
            if (art != null && !Plein) { art.Vider(); }
            Allumer(glyphe != null ? glyphe.gameObject : null, !Plein);
        }

        /// <summary>
        /// Pose (ou vide) un emplacement de récompense : l'art de la récompense
        /// ouverte, ou, vide, le glyphe plat.
        /// </summary>
        public void PoserUneRecompense(UI2EditeurDeCarte.Entree e, UI2CarteDeJoueur ma, string langue)
        {
            // A null entry and an entry flagged as none both leave the slot empty.
            Plein = e != null && !e.aucune;
            if (art != null)
            {
                if (Plein) { art.PoserUneRecompense(e, ma, 0f, langue, 36f, 17f, true); }
                else { art.Vider(); }
            }
            Allumer(glyphe != null ? glyphe.gameObject : null, !Plein);
        }

        /// <summary>
        /// Les emotes : les miniatures portées sur leurs cases ; le glyphe plat
        /// reste visible quand aucune emote n'est posée.
        /// </summary>
        public void PoserLesMiniatures(UI2EditeurDeCarte.Entree[] emotes, UI2CarteDeJoueur ma, string langue)
        {
            // hors de la variante compacte, l'art des emotes est recadré sur les
            // ancres du 2 × 2 pc s'il ne les porte pas déjà
            RectTransform artDesEmotes = miniatures != null && miniatures.Length > 0 && miniatures[0] != null && miniatures[0].transform.parent != null
                ? miniatures[0].transform.parent.parent as RectTransform : null;
            // Anchors are rewritten only when they differ from the wide 2 × 2 values, and never on
            // the compact variant, which keeps its own layout.
            if (artDesEmotes != null && !UI2VarianteCompacte.EstUneVariante(this)
                && (artDesEmotes.anchorMin != UI2Clair.Vitrine.TuileEmotesArtMinPc || artDesEmotes.anchorMax != UI2Clair.Vitrine.TuileEmotesArtMaxPc))
            {
                artDesEmotes.anchorMin = UI2Clair.Vitrine.TuileEmotesArtMinPc;
                artDesEmotes.anchorMax = UI2Clair.Vitrine.TuileEmotesArtMaxPc;
                // Zero offsets make the rect fill exactly the area between the new anchors.
                artDesEmotes.offsetMin = artDesEmotes.offsetMax = Vector2.zero;
            }

            bool algonkien = false;
            // Thumbnails beyond the emote array get a null entry and are cleared, so a short array
            // empties the remaining cells.
            for (int i = 0; miniatures != null && i < miniatures.Length; i++)
            {
                UI2EditeurDeCarte.Entree e = emotes != null && i < emotes.Length ? emotes[i] : null;
                if (miniatures[i] == null) { continue; }
                if (e != null && !e.aucune) { algonkien = true; miniatures[i].PoserUneRecompense(e, ma, 0f, langue, 36f, 17f); }
                else { miniatures[i].Vider(); }
            }
            // The slot is full as soon as one thumbnail holds an emote; the main art is always
            // cleared because emotes show only as thumbnails.
            Plein = algonkien;
            if (art != null) { art.Vider(); }
            Allumer(glyphe != null ? glyphe.gameObject : null, !algonkien);
        }

        public void PoserLeNouveau(bool nouveau) => Allumer(point, nouveau);

        private static void Allumer(GameObject piece, bool allume)
        {
            // SetActive is called only on a real change, which avoids repeated enable and disable
            // callbacks.
            if (piece != null && piece.activeSelf != allume) { piece.SetActive(allume); }
        }
    }
}
