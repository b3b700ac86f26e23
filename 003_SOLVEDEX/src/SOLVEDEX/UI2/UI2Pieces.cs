using System.Text;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Une planche résolue, déballée : la pièce que le site a le droit de tailler.</summary>
    public struct UI2Piece
    {
        public UI2Famille famille;
        public UI2Role role;
        public Sprite planche;
        public Color teinte;
        public float multiplicateur;
        public UI2TypeDePiece type;
        /// <summary>La bordure mesurée dans l'espace rendu du site (mult appliquée) — nulle pour une pièce simple.</summary>
        public Vector2 bordureRendue;

        /// <summary>
        /// A simple piece has a zero rendered border, so its minimal box is zero and it fits any
        /// box.
        /// </summary>
        public Vector2 BoiteMinimale => this.bordureRendue;
    }

    /// <summary>
    /// Le choix de la pièce d'une famille de rôles selon la case qu'elle doit couvrir : les variantes
    /// sont parcourues de la plus grosse à la plus petite, et la bordure de chaque planche est mesurée
    /// dans l'espace rendu du site (divisée par le multiplicateur du rôle).
    ///
    /// Quand aucune variante ne porte la case, la pièce n'est PAS posée : `UI2_9S_EMPLOI_IMPOSSIBLE`.
    /// Une planche absente est signalée par `UI2_PIECE_NON_RESOLUE`.
    /// </summary>
    public static class UI2Pieces
    {
        public const string EmploiImpossibleTag = "UI2_9S_EMPLOI_IMPOSSIBLE";
        public const string PieceNonResolueTag = "UI2_PIECE_NON_RESOLUE";
        /// <summary>
        /// Half a pixel of slack on each axis, so a box that rounds just under the border still
        /// counts as fitting.
        /// </summary>
        public const float Tolerance = 0.5f;

        /// <summary>
        /// Choisit la pièce la plus grosse qui entre en `boite` : une variante dont le plafond d'emploi
        /// est dépassé est écartée ; les autres sont éligibles si leur bordure rendue entre dans la case
        /// à Tolerance près. Quand AUCUNE variante ne tient la case, rien n'est posé et l'inventaire des
        /// minimales rendues est loggué.
        /// </summary>
        public static bool TryChoisir(UI2Famille famille, Vector2 boite, string contexte, out UI2Piece piece)
        {
            piece = default;
            var variantes = UI2Familles.Variantes(famille);
            if (variantes.Length == 0)
            {
                return false;
            }
            // Variants are walked from the last index down, so the last entry is tried first as
            // the largest; the first one that fits wins.
            for (int i = variantes.Length - 1; i >= 0; i--)
            {
                var variante = variantes[i];
                if (!TryDecrire(famille, variante, out var decrite))
                {
                    // One unresolved sheet aborts the whole choice, even if a smaller variant
                    // could have fitted.
                    return false;
                }
                // A variant with a usage ceiling is skipped when the box exceeds that ceiling on
                // either axis, again with the tolerance.
                if (variante.ADesPlafond && (boite.x > variante.plafondDEmploi.x + Tolerance || boite.y > variante.plafondDEmploi.y + Tolerance))
                {
                    continue;
                }
                if (Porte(decrite, boite))
                {
                    piece = decrite;
                    return true;
                }
            }
            // grep : UI2_9S_EMPLOI_IMPOSSIBLE famille=<f> site=<nom[s]> boite=<x>x<y> consequence=piece-NON-posee
            //        issues=(a)monter-le-multiplicateur-de-la-variante|(b)agrandir-la-boite|(c)poser-en-Image.Type.Simple-si-le-dessin-est-indivisible
            //        |(d)faire-dessiner-la-planche-de-ce-regime-de-taille
            Debug.LogError($"[BBBUI2] {EmploiImpossibleTag} famille={famille} site={(string.IsNullOrEmpty(contexte) ? "(sans-site)" : contexte)} boite={Cote(boite)}{Inventaire(famille, variantes)} consequence=piece-NON-posee issues=(a)monter-le-multiplicateur-de-la-variante|(b)agrandir-la-boite|(c)poser-en-Image.Type.Simple-si-le-dessin-est-indivisible|(d)faire-dessiner-la-planche-de-ce-regime-de-taille");
            // Nothing is placed here; piece stays default and the error lists every variant's
            // minimum and ceiling.
            return false;
        }

        /// <summary>
        /// Vérifie qu'un rôle, à ce multiplicateur, tient une boîte donnée : sa bordure rendue doit
        /// entrer dans la boîte sur les deux axes à Tolerance près.
        /// </summary>
        public static bool TryVerifierEmploi(UI2Role role, float multiplicateur, Vector2 boite, string contexte)
        {
            var planche = UI2Theme.Sprite(role);
            if (planche == null)
            {
                Debug.LogError($"[BBBUI2] {PieceNonResolueTag} role={role} site={contexte} consequence=emploi-NON-verifie");
                return false;
            }
            var bordure = BordureRendue(planche, multiplicateur);
            // Example: a 39.6 x 40 box still fits a 40 x 40 border because of the 0.5 tolerance.
            if (boite.x + Tolerance >= bordure.x && boite.y + Tolerance >= bordure.y)
            {
                return true;
            }
            // grep : UI2_9S_EMPLOI_IMPOSSIBLE role=<r> site=<s> boite=<x>x<y> minimale=<x>x<y> mult=<m>
            Debug.LogError($"[BBBUI2] {EmploiImpossibleTag} role={role} site={(string.IsNullOrEmpty(contexte) ? "(sans-site)" : contexte)} boite={Cote(boite)} minimale={Cote(bordure)} multiplicateur={multiplicateur:0.##} consequence=piece-NON-posee");
            return false;
        }

        /// <summary>La case minimale (px, espace rendu du site) sous laquelle le rôle à ce multiplicateur casse.</summary>
        public static Vector2 BoiteMinimale(UI2Role role, float multiplicateur)
        {
            var planche = UI2Theme.Sprite(role);
            // A missing sheet yields a zero minimum, which is indistinguishable from a simple
            // piece.
            return planche == null ? Vector2.zero : BordureRendue(planche, multiplicateur);
        }

        public static bool TryDecrire(UI2Famille famille, UI2VarianteDeRole variante, out UI2Piece piece)
        {
            piece = default;
            var planche = UI2Theme.Sprite(variante.role);
            if (planche == null)
            {
                Debug.LogError($"[BBBUI2] {PieceNonResolueTag} famille={famille} role={variante.role} consequence=famille-non-resolue-aucune-piece-choisie");
                return false;
            }
            piece.famille = famille;
            piece.role = variante.role;
            piece.planche = planche;
            piece.teinte = UI2Theme.Teinte(variante.role);
            // The multiplier is clamped to 0.01 at least so the border division below never
            // divides by zero or flips sign.
            piece.multiplicateur = Mathf.Max(0.01f, variante.multiplicateur);
            piece.type = variante.type;
            piece.bordureRendue = variante.type == UI2TypeDePiece.Simple ? Vector2.zero : BordureRendue(planche, piece.multiplicateur);
            return true;
        }

        /// <summary>La bordure de la planche dans l'espace RENDU du site : (border / ppu × 100) / mult, par axe.</summary>
        public static Vector2 BordureRendue(Sprite planche, float multiplicateur)
        {
            if (planche == null)
            {
                return Vector2.zero;
            }
            Vector4 bordure = planche.border;
            // Example: border left+right 64 texels, 100 ppu, multiplier 2 gives 64 × 100 / 100 / 2
            // = 32 px. Both divisors are clamped to 0.01.
            float facteur = 100f / Mathf.Max(0.01f, planche.pixelsPerUnit) / Mathf.Max(0.01f, multiplicateur);
            return new Vector2((bordure.x + bordure.z) * facteur, (bordure.y + bordure.w) * facteur);
        }

        private static bool Porte(UI2Piece piece, Vector2 boite)
        {
            return boite.x + Tolerance >= piece.bordureRendue.x
                && boite.y + Tolerance >= piece.bordureRendue.y;
        }

        /// <summary>L'inventaire des variantes tentées : chaque rôle avec sa minimale et, s'il en a un, son plafond.</summary>
        private static string Inventaire(UI2Famille famille, UI2VarianteDeRole[] variantes)
        {
            var inventaire = new StringBuilder();
            for (int i = 0; i < variantes.Length; i++)
            {
                inventaire.Append($" variante[{i}]={variantes[i].role}");
                // Each variant is described again only to build the log line; an unresolved one
                // logs its own error as well.
                if (TryDecrire(famille, variantes[i], out var piece))
                {
                    inventaire.Append($"(minimale={Cote(piece.bordureRendue)}{(variantes[i].ADesPlafond ? $",plafond={Cote(variantes[i].plafondDEmploi)}" : "")})");
                }
                else
                {
                    inventaire.Append("(planche-non-resolue)");
                }
            }
            return inventaire.ToString();
        }

        private static string Cote(Vector2 v) => $"{v.x:0.#}x{v.y:0.#}";
    }
}
