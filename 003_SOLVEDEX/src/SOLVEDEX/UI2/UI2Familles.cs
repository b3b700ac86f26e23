using UnityEngine;

namespace SOLVEDEX.UI2
{
    [System.Serializable]
    public struct UI2VarianteDeRole
    {
        public UI2Role role;
        public float multiplicateur;
        public UI2TypeDePiece type;
        public Vector2 plafondDEmploi;

        /// <summary>
        /// The usage cap applies only when both dimensions are positive; the zero vector from De
        /// means no cap.
        /// </summary>
        public bool ADesPlafond => plafondDEmploi.x > 0f && plafondDEmploi.y > 0f;

        public static UI2VarianteDeRole De(UI2Role role, float multiplicateur = 1f,
            UI2TypeDePiece type = UI2TypeDePiece.Tranchee)
        {
            return new UI2VarianteDeRole
            {
                role = role,
                multiplicateur = multiplicateur,
                type = type,
                plafondDEmploi = Vector2.zero
            };
        }

        public static UI2VarianteDeRole Plafonnee(UI2Role role, Vector2 plafond,
            float multiplicateur = 1f, UI2TypeDePiece type = UI2TypeDePiece.Tranchee)
        {
            UI2VarianteDeRole variante = De(role, multiplicateur, type);
            variante.plafondDEmploi = plafond;
            return variante;
        }
    }

    public static class UI2Familles
    {
        public const string FamilleVideTag = "UI2_FAMILLE_VIDE";

        public static UI2VarianteDeRole[] Variantes(UI2Famille famille)
        {
            switch (famille)
            {
                case UI2Famille.PlaqueDePrix:
                    return plaqueDePrix;
                case UI2Famille.Cartouche:
                    return cartouche;
                case UI2Famille.PlaqueOreilles:
                    return plaqueOreilles;
                default:
                    Debug.LogError("[BBBUI2] " + FamilleVideTag + " famille=" + famille
                        + " consequence=aucune-piece-choisie");
                    // An unknown family yields an empty array rather than null, so callers can
                    // loop without a null check and simply choose no piece.
                    return new UI2VarianteDeRole[0];
            }
        }

        /// <summary>
        /// This list should hold exactly the families handled in Variantes; any other family only
        /// produces the empty-family error.
        /// </summary>
        public static readonly UI2Famille[] Toutes =
        {
            UI2Famille.PlaqueDePrix, UI2Famille.Cartouche, UI2Famille.PlaqueOreilles
        };

        private static readonly UI2VarianteDeRole[] plaqueDePrix =
        {
            UI2VarianteDeRole.Plafonnee(UI2Role.PlaqueParcheminMince, new Vector2(280f, 225f), 1f,
                UI2TypeDePiece.Tranchee),
            UI2VarianteDeRole.De(UI2Role.BoutonPrimaire, 1f, UI2TypeDePiece.Tranchee)
        };

        private static readonly UI2VarianteDeRole[] cartouche =
        {
            UI2VarianteDeRole.De(UI2Role.CartoucheMince, 1f, UI2TypeDePiece.Tranchee),
            UI2VarianteDeRole.De(UI2Role.Onglet, 1f, UI2TypeDePiece.Tranchee)
        };

        private static readonly UI2VarianteDeRole[] plaqueOreilles =
        {
            UI2VarianteDeRole.De(UI2Role.PlaqueOreillesMince, 1f, UI2TypeDePiece.Tranchee),
            UI2VarianteDeRole.De(UI2Role.PlaqueOreilles, 1f, UI2TypeDePiece.Tranchee)
        };
    }
}
