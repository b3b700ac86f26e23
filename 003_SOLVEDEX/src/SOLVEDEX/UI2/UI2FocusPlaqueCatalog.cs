using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Mappe chaque sprite nu du bandeau et des bannieres vers sa planche de focus.</summary>
    public sealed class UI2FocusPlaqueCatalog : ScriptableObject
    {
        /// <summary>Emplacement du catalogue charge au premier etat de focus.</summary>
        public const string ResourcePath = "UI2/UI2FocusPlaques";

        /// <summary>
        /// The threshold constants sit in the 0..1 alpha range.
        /// </summary>
        public const float AlphaOpaque = 0.1f;
        public const float AlphaCentreMinimum = 0.75f;
        public const float FractionOpaqueMinimum = 0.55f;

        [Serializable]
        public struct Entree
        {
            /// <summary>
            /// Entries are matched on this field by reference; with duplicates, the first match in
            /// list order wins.
            /// </summary>
            public Sprite source;
            public Sprite masquePlein;
            public float alphaCentre;
            public float fractionOpaque;
        }

        [SerializeField] private List<Entree> entrees = new List<Entree>();

        [SerializeField] private Sprite socle;
        [SerializeField] private Sprite lueur;
        [SerializeField] private Sprite sousLigne;
        [SerializeField] private Sprite sousLigneEclat;

        /// <summary>
        /// Loaded lazily by the first lookup and kept for the session; a failed load is retried on
        /// each call while it stays null.
        /// </summary>
        private static UI2FocusPlaqueCatalog courant;

        public IReadOnlyList<Entree> Entrees { get { return entrees; } }

        /// <summary>Planche du socle halo, null si le dossier generes ne l'a pas encore produit.</summary>
        public static Sprite Socle
        {
            get { if (courant == null) { courant = Resources.Load<UI2FocusPlaqueCatalog>(ResourcePath); } return courant != null ? courant.socle : null; }
        }

        public static Sprite Lueur
        {
            get { if (courant == null) { courant = Resources.Load<UI2FocusPlaqueCatalog>(ResourcePath); } return courant != null ? courant.lueur : null; }
        }

        public static Sprite SousLigne
        {
            get { if (courant == null) { courant = Resources.Load<UI2FocusPlaqueCatalog>(ResourcePath); } return courant != null ? courant.sousLigne : null; }
        }

        public static Sprite SousLigneEclat
        {
            get { if (courant == null) { courant = Resources.Load<UI2FocusPlaqueCatalog>(ResourcePath); } return courant != null ? courant.sousLigneEclat : null; }
        }

        /// <summary>Pertinence propre a chaque entree, pas un seuil unique.</summary>
        public static bool ValeursFormentUnePlaque(float alphaCentre, float fractionOpaque)
        {
            // Both conditions are needed and the bounds are inclusive. For example, centre 0.75
            // with fraction 0.55 passes, while centre 0.9 with fraction 0.5 fails.
            return alphaCentre >= AlphaCentreMinimum && fractionOpaque >= FractionOpaqueMinimum;
        }

        /// <summary>La source est dessinee en opacite totale sur un masque sans dressing.</summary>
        public static bool EstPleine(Sprite sprite)
        {
            Entree entree;
            return EssayerTrouver(sprite, out entree)
                && ValeursFormentUnePlaque(entree.alphaCentre, entree.fractionOpaque);
        }

        /// <summary>Sprite a afficher : le sprite lui-meme s'il forme une plaque, sinon son masque plein ; null faute d'entree.</summary>
        public static Sprite Resoudre(Sprite sprite)
        {
            Entree entree;
            if (!EssayerTrouver(sprite, out entree))
            {
                return null;
            }
            // If the sprite is not a plaque and masquePlein is unset, this returns null even
            // though an entry exists.
            return ValeursFormentUnePlaque(entree.alphaCentre, entree.fractionOpaque) ? sprite : entree.masquePlein;
        }

        /// <summary>Outil d'Editor : remplace les entrees sur le catalogue courant.</summary>
        public void Remplacer(IList<Entree> valeurs, Sprite plancheDeSocle, Sprite plancheDeLueur, Sprite plancheDeSousLigne, Sprite plancheDEclatDeSousLigne)
        {
            entrees.Clear();
            if (valeurs != null)
            {
                entrees.AddRange(valeurs);
            }
            socle = plancheDeSocle;
            lueur = plancheDeLueur;
            sousLigne = plancheDeSousLigne;
            sousLigneEclat = plancheDEclatDeSousLigne;
            // Makes this asset the live catalogue at once, even if a different asset was loaded
            // from Resources.
            courant = this;
        }

        /// <summary>Les bancs oublient le catalogue courant.</summary>
        public static void ResetForTests()
        {
            courant = null;
        }

        private static bool EssayerTrouver(Sprite sprite, out Entree entree)
        {
            // On every false return, the out value is a default Entree with null sprites and zero
            // values.
            entree = new Entree();
            if (sprite == null)
            {
                return false;
            }
            if (courant == null)
            {
                courant = Resources.Load<UI2FocusPlaqueCatalog>(ResourcePath);
            }
            if (courant == null || courant.entrees == null)
            {
                return false;
            }
            for (int i = 0; i < courant.entrees.Count; i++)
            {
                if (courant.entrees[i].source == sprite)
                {
                    entree = courant.entrees[i];
                    return true;
                }
            }
            return false;
        }
    }
}
