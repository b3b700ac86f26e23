using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les glyphes fixes du système — cadenas, plus, croix et les autres symboles,
    /// chacun obtenu par le nom de son matériau.
    /// </summary>
    public static class UI2Glyphes
    {
        /// <summary>Le matériau du cadenas.</summary>
        public const string MateriauDuCadenas = "UI2Glyphe_Cadenas";

        /// <summary>Le matériau du plus.</summary>
        public const string MateriauDuPlus = "UI2Glyphe_Plus";

        /// <summary>La croix — mêmes bras que le plus.</summary>
        public const string MateriauDeLaCroix = "UI2Glyphe_Croix";

        /// <summary>La demi-épaisseur commune des bras du plus et de la croix — l'épais du
        /// cadenas, pour que les trois glyphes fixes fassent la même famille.</summary>
        public const float Trait = 0.22f;

        /// <summary>La marge d'air entre les bords du glyphe et le carré dessiné.</summary>
        public const float Marge = 0.04f;

        /// <summary>L'anneau.</summary>
        public const string MateriauDeLAnneau = "UI2Glyphe_Anneau";

        /// <summary>La case encore à cocher du bilan.</summary>
        public const string MateriauDuCarreCreux = "UI2Glyphe_CarreCreux";

        /// <summary>Le triangle creux du cran d'avertissement.</summary>
        public const string MateriauDuTriangleCreux = "UI2Glyphe_TriangleCreux";

        /// <summary>Les trois barres du sélecteur de profil.</summary>
        public const string MateriauDesTroisTraits = "UI2Glyphe_TroisTraits";
        /// <summary>L'œil — montrer, afficher le mot de passe.</summary>
        public const string MateriauDeLaVue = "UI2Glyphe_Vue";        /// <summary>Le nœud central de partage, partout où il apparaît.</summary>
        public const string MateriauDuPartage = "UI2Glyphe_Partager";        /// <summary>La gâchette — le bouton d'action premier de la manette.</summary>
        public const string MateriauDeLaGachette = "UI2Glyphe_Gachette";        /// <summary>L'image de la souris.</summary>
        public const string MateriauDeLaSouris = "UI2Glyphe_Souris";        /// <summary>Le clic gauche de la souris mis en valeur.</summary>
        public const string MateriauDeLaSourisGauche = "UI2Glyphe_SourisGauche";        /// <summary>Le clic droit de la souris mis en valeur.</summary>
        public const string MateriauDeLaSourisDroite = "UI2Glyphe_SourisDroite";        /// <summary>La croix pleine — le signe d'une touche du clavier.</summary>
        public const string MateriauDeLaCroixPleine = "UI2Glyphe_CroixPleine";        /// <summary>La bille de la molette de la souris.</summary>
        public const string MateriauDeLaBille = "UI2Glyphe_Bille";        /// <summary>La croix de direction de la manette.</summary>
        /// <summary>
        /// Every material named in this class also appears in APrechauffer below. A glyph added
        /// here without an entry there is left out of that list.
        /// </summary>
        public const string MateriauDeLaCroixManette = "UI2Glyphe_CroixManette";
        /// <summary>
        /// Mettre un glyphe sur une surface — le matériau posé et le sprite retiré.
        /// Renvoie faux, sans rien toucher, pour une image ou un glyphe absent, ou quand
        /// le glyphe est déjà posé ; sinon les deux propriétés d'un coup, pour ne pas
        /// risquer un <see cref="Image"/> sans matériau.
        /// </summary>
        public static bool Poser(Image image, string materiau)
        {
            // The material is looked up before the image is checked, so a missing image and an
            // unknown glyph name both end in the same false return with nothing changed.
            Material matiere = UI2Surface.MateriauPartage(materiau);
            // The false return when sprite is null and the material is already this one lets
            // callers tell whether anything changed. An image that still has a sprite is always
            // rewritten, even with the same material.
            if (image == null || matiere == null
                || (image.sprite == null && image.material == matiere))
            {
                return false;
            }
            // With the sprite gone, the Image draws its rect with the material alone, so the
            // glyph's shape comes only from the material.
            image.sprite = null;
            image.material = matiere;
            // With no sprite there is no aspect to keep, so the glyph fills the whole rect.
            image.preserveAspect = false;
            return true;
        }

        /// <summary>Le pictogramme du statut d'un palier : la coche s'il est réclamé,
        /// le cadenas sinon.</summary>
        public static void PoserLeStatutDuPalier(Image image, bool reclame)
        {
            // The tick has no named constant here. The result is ignored, so an unknown material
            // leaves the image as it was.
            Poser(image, reclame ? "UI2Glyphe_Coche" : MateriauDuCadenas);
        }

        /// <summary>
        /// Les matériaux des glyphes à préchauffer, chacun par son seul nom.
        /// </summary>
        public static readonly string[] APrechauffer =
        {
            "UI2Glyphe_Losange",
            "UI2Glyphe_Coche",
            MateriauDuCadenas, MateriauDuPlus, MateriauDeLaCroix,
            "UI2Glyphe_Cercle", "UI2Glyphe_Triangle",
            "UI2Glyphe_Etoile4", "UI2Glyphe_Etoile5",
            MateriauDeLAnneau, MateriauDuCarreCreux, MateriauDuTriangleCreux,
            MateriauDesTroisTraits,
            MateriauDeLaVue, MateriauDuPartage,
            MateriauDeLaGachette, MateriauDeLaSouris,
            MateriauDeLaSourisGauche, MateriauDeLaSourisDroite,
            MateriauDeLaCroixPleine, MateriauDeLaBille, MateriauDeLaCroixManette,
        };
    }
}
