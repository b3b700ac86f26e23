/*
 * Serializable shapes for the reward catalogue. Each entry pairs a kind and content_key with
 * localized texts, effect placement settings and a palette.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    [Serializable]
    public sealed class TexteDeRecompense
    {
        public string langue;
        public string nom;
        public string texte;
    }

    [Serializable]
    public sealed class ParametresVfx
    {
        /// <summary>
        /// Initial values for a new instance: anchor sol, scale 1, and every other field zero,
        /// false or null.
        /// </summary>
        public string ancre = "sol";
        public float hauteur;
        public float echelle = 1f;
        public string equipeDApercu;
        public bool couleursFixes;
    }

    [Serializable]
    public sealed class ParametresPalette
    {
        public string principale;
        public string secondaire;
        public string accent;
    }

    [Serializable]
    public sealed class EntreeDeRecompense
    {
        public string kind;
        public string content_key;
        public TexteDeRecompense[] textes;
        public ParametresVfx vfx;
        public ParametresPalette palette;
    }

    [Serializable]
    public sealed class DonneesDuCatalogueDeRecompenses
    {
        public int version;
        public EntreeDeRecompense[] objets;
    }
}
