/*
 * Draws a goal's progress as a row of tokens inside a RectTransform, or as a numeric count once
 * the goal exceeds the readable maximum. Poser always clears the row through Vider first, so each
 * call rebuilds the row from nothing. Within the goal, the order is gains, then team kills, then
 * suicides, then empty slots. Largeur gives the width that the same arguments will occupy, so a
 * caller can size the row before or after drawing it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La décompte d'un objectif en jetons : acquis pleins, pénalités,
    /// restants vides.
    ///
    /// La rangée se vide ici et y seule : Vider détruit chaque enfant.
    ///
    /// Au-delà d'un maximum lisible, la rangée ne trace plus de jetons mais
    /// un compte en chiffres.
    /// </summary>
    public static class UI2Jetons
    {
        public const string NomDeRangee = "Jetons";

        /// <summary>Au-delà, la rangée ne trace plus de jetons mais un compte
        /// lisible.</summary>
        public const int MaximumLisible = 20;

        public const int MaximumDuJeu = 30;

        public const string NomDeCompte = "Compte";

        /// <summary>Dessine la décompte.</summary>
        public static void Poser(RectTransform rangee, int acquis, int objectif,
                                 float diametre, float pas,
                                 Color teintePlein, Color teinteVide,
                                 Sprite piecePlein, Sprite pieceVide,
                                 Sprite lueur = null, Color lueurTeinte = default(Color),
                                 Penalites penalites = default(Penalites),
                                 int maximumLisible = MaximumLisible)
        {
            if (rangee == null) return;
            Vider(rangee);
            // A goal of zero or less leaves the row empty, after it has been cleared.
            if (objectif <= 0) return;

            // Each count is clamped to the room left by the ones before it. Example: acquis 5,
            // objectif 8, teamKills 2, suicides 4 gives gains 5, team kills 2 and suicides 1.
            // Without a penalty sprite, both penalty counts are zero.
            var gains = Mathf.Clamp(acquis, 0, objectif);
            var teamKills = penalites.piece != null
                ? Mathf.Clamp(penalites.teamKills, 0, objectif - gains)
                : 0;
            var suicides = penalites.piece != null
                ? Mathf.Clamp(penalites.suicides, 0, objectif - gains - teamKills)
                : 0;
            // Max(1, …) keeps a goal of 1 drawable as a token even when maximumLisible is zero or
            // negative. The count view shows only gains, so penalties are dropped there.
            if (objectif > Mathf.Max(1, maximumLisible))
            {
                Compte(rangee, gains, objectif, teintePlein);
                return;
            }
            for (var i = 0; i < objectif; i++)
            {
                var estAcquis = i < gains;
                // Slot order in the row: [0, gains) is gained, [gains, gains+teamKills) is team
                // kills, the next suicides slots use the penalty sprite, and the rest are empty.
                var penalite = i >= gains + teamKills && i < gains + teamKills + suicides;
                var penaliteDequipe = i >= gains && i < gains + teamKills;
                var forme = penalite ? penalites.piece : (estAcquis || penaliteDequipe ? piecePlein : pieceVide);
                // A slot with no sprite is skipped but still keeps its x position, so it leaves a
                // gap instead of shifting later tokens.
                if (forme == null) continue;

                // Tokens are anchored to the left middle and centred at i*pas + diametre/2, so
                // token 0 touches the left edge.
                var carre = UI2Build.CreateRect("Jeton" + i, rangee);
                UI2Build.SetAnchoredBox(carre, new Vector2(0.0f, 0.5f),
                                        new Vector2(0.0f, 0.5f),
                                        new Vector2((i * pas) + (diametre * 0.5f), 0.0f),
                                        new Vector2(diametre, diametre));

                // La lueur, derrière le jeton acquis : elle dépasse d'un
                // quart de diamètre de chaque côté.
                if (estAcquis && lueur != null)
                {
                    var halo = UI2Build.CreateImage("Lueur", carre, lueurTeinte, lueur);
                    UI2Build.SetAnchoredBox(halo.rectTransform,
                                            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                            Vector2.zero,
                                            new Vector2(diametre * 1.5f, diametre * 1.5f));
                    halo.raycastTarget = false;
                }

                // Team-kill slots reuse the full sprite but take the greyed TeinteDuJetonEteint
                // tint.
                var piece = UI2Build.CreateImage("Disque", carre,
                                                 penalite ? penalites.teinte
                                                 : (estAcquis ? teintePlein : (penaliteDequipe ? TeinteDuJetonEteint : teinteVide)),
                                                 forme);
                UI2Build.Stretch(piece.rectTransform);
                piece.type = Image.Type.Simple;
                piece.preserveAspect = true;
                piece.raycastTarget = false;
            }
        }

        /// <summary>
        /// Le compte quand l'objectif dépasse la rangée : le numérateur
        /// acquis et son dénominateur, en chiffres lisibles, couleur pleine.
        /// </summary>
        private static void Compte(RectTransform rangee, int acquis, int objectif, Color teinte)
        {
            // The text stretches over the whole row, reads for example "12 / 25", and uses the
            // full tint.
            var compte = new GameObject(NomDeCompte, typeof(RectTransform));
            var rect = compte.GetComponent<RectTransform>();
            rect.SetParent(rangee, false);
            UI2Build.Stretch(rect);

            var texte = compte.AddComponent<TextMeshProUGUI>();
            texte.text = acquis.ToString() + " / " + objectif.ToString();
            texte.color = teinte;
            texte.fontSize = 28;
            texte.alignment = TextAlignmentOptions.Left;
            texte.enableWordWrapping = false;
            texte.raycastTarget = false;
        }

        /// <summary>Largeur qu'occupe l'objectif sur la rangée.</summary>
        public static float Largeur(int objectif, float diametre, float pas,
                                    int maximumLisible = MaximumLisible)
        {
            if (objectif <= 0) return 0.0f;
            // This matches Poser's layout: 3 tokens with diametre 20 and pas 24 give 2*24 + 20 =
            // 68. The count view reserves four diameters.
            return objectif > Mathf.Max(1, maximumLisible) ? diametre * 4.0f : ((objectif - 1) * pas) + diametre;
        }

        public static void Vider(RectTransform rangee)
        {
            if (rangee == null) return;
            // Children are gathered before any is destroyed, because DestroyImmediate outside play
            // mode removes each child at once and would shift the indices that GetChild uses.
            var retirés = new List<GameObject>();
            for (var i = 0; i < rangee.childCount; i++)
            {
                retirés.Add(rangee.GetChild(i).gameObject);
            }
            for (var i = 0; i < retirés.Count; i++)
            {
                if (Application.isPlaying) Object.Destroy(retirés[i]);
                else Object.DestroyImmediate(retirés[i]);
            }
        }

        /// <summary>La teinte du jeton éteint : gris translucide.</summary>
        public static readonly Color TeinteDuJetonEteint = new Color(0.92f, 0.92f, 0.92f, 0.5f);

        public struct Penalites
        {
            public int suicides;
            public int teamKills;
            public Sprite piece;
            public Color teinte;
            public int Total
            {
                // Negative counts add nothing to the total.
                get { return Mathf.Max(0, suicides) + Mathf.Max(0, teamKills); }
            }
        }
    }
}
