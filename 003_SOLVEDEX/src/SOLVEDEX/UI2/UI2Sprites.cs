using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les sprites de l'interface par leur nom ou leur adresse : une adresse de vignette se résout
    /// par le registre de contenu, un nom par les atlas du catalogue. Un sprite résolu reste en
    /// cache ; une demande rend le sprite (null s'il manque) tant que son porteur existe.
    /// </summary>
    public static class UI2Sprites
    {
        private static readonly Dictionary<string, Sprite> resolus = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>Le sprite tout de suite, ou null s'il manque.</summary>
        public static Sprite Immediat(string adresse)
        {
            if (string.IsNullOrEmpty(adresse)) return null;
            Sprite sprite;
            if (resolus.TryGetValue(adresse, out sprite) && sprite != null) return sprite;
            sprite = SolvedexRegistreDeContenu.EstUneVignette(adresse)
                ? SolvedexRegistreDeContenu.ResoudreVignette<Sprite>(adresse)
                : DansUnAtlas(adresse);
            if (sprite != null) resolus[adresse] = sprite;
            return sprite;
        }

        /// <summary>Le sprite de ce nom dans les atlas du catalogue, ou null.</summary>
        public static Sprite DansUnAtlas(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant)) return null;
            SpriteAtlas[] atlas = UI2AtlasCatalog.Atlas;
            for (int i = 0; i < atlas.Length; i++)
            {
                Sprite sprite = atlas[i] != null ? atlas[i].GetSprite(identifiant) : null;
                if (sprite != null) return sprite;
            }
            return null;
        }

        /// <summary>Demande un sprite pour un porteur : la réponse ne lui parvient que s'il existe encore.</summary>
        public static void Demander(string adresse, UnityEngine.Object porteur, Action<Sprite> quand)
        {
            Sprite sprite = Immediat(adresse);
            if (quand == null || porteur == null) return;
            quand(sprite);
        }

        /// <summary>Met une vignette en cache avant son affichage ; vrai quand elle a été résolue ici.</summary>
        public static bool PrechaufferUneVignette(string adresse)
        {
            if (string.IsNullOrEmpty(adresse) || resolus.ContainsKey(adresse)) return false;
            return Immediat(adresse) != null;
        }
    }
}
