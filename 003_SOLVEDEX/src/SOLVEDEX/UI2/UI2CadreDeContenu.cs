using SOLVEDEX.Recompenses;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // ================================================================
    // La coquille des icônes d'items : le disque du portrait,
    //      les calques d'image en couleurs et la voie « un seul sprite »
    //      pour les petites tailles.
    // ================================================================

    /// <summary>
    /// La coquille des icônes d'items : adapte ses calques au
    /// diamètre réel du portrait.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CadreDeContenu : MonoBehaviour
    {
        /// <summary>Les trois régimes : animé, figé, et léger (un seul
        /// sprite aplati pour les petites tailles).</summary>
        public enum Regime
        {
            Anime,
            Fige,
            Leger,
        }

        /// <summary>Le régime courant (Fige avant le premier raffinement).</summary>
        public Regime RegimeCourant => regime;

        /// <summary>Le rang de la rareté.</summary>
        public int Rang => UI2RaretesDeRecompenses.RangDeLaLettre(rarete);

        /// <summary>La rareté (D, C, B, A, S) — la FORME la porte déjà ; sert au
        /// repli et aux bancs.</summary>
        [Tooltip("La rareté (D, C, B, A, S) — la FORME la porte déjà ; sert au repli et aux bancs.")]
        public string rarete = "D";

        /// <summary>Le disque (procédural, `UI2CalqueAnime` mode Disque) :
        /// le fond du portrait.</summary>
        [Tooltip("Le disque (procédural, `UI2CalqueAnime` mode Disque) : le fond du portrait.")]
        public Image disque;

        /// <summary>L'emplacement du portrait (même boîte que le disque) :
        /// la coquille y pose l'icône équipée.</summary>
        [Tooltip("L'emplacement du portrait (même boîte que le disque) : la coquille y pose l'icône équipée.")]
        public RectTransform portrait;

        /// <summary>Les calques d'image, dans l'ordre de la hiérarchie.</summary>
        [Tooltip("Les calques d'image, dans l'ordre de la hiérarchie.")]
        public Calque[] calques = new Calque[0];

        /// <summary>
        /// La voie « un seul sprite » (tous les calques aplatis, centre
        /// transparent), éteinte hors des petites tailles.
        /// </summary>
        [Tooltip("La voie « un seul sprite » (tous les calques aplatis, centre transparent), éteinte hors des petites tailles.")]
        public Image complet;

        public Sprite completPetit;
        public Sprite completGrand;

        [System.NonSerialized]
        private Regime regime = Regime.Fige;

        /// <summary>
        /// Un calque du rendu en couleurs : l'image, ses variantes petite et
        /// grande, et s'il s'agit d'une étincelle.
        /// </summary>
        [System.Serializable]
        public sealed class Calque
        {
            public Image image;

            /// <summary>L'image `_t96` (168 px) : portrait jusqu'à 96 px.</summary>
            [Tooltip("L'image `_t96` (168 px) : portrait jusqu'à 96 px.")]
            public Sprite petit;

            /// <summary>L'image `_t256` (448 px) : portrait au-delà.</summary>
            [Tooltip("L'image `_t256` (448 px) : portrait au-delà.")]
            public Sprite grand;

            /// <summary>Une étincelle : absente sous `SeuilEtincelles`.</summary>
            [Tooltip("Une étincelle : absente sous `SeuilEtincelles`.")]
            public bool etincelle;
        }

        /// <summary>
        /// Adapte les calques au diamètre réel du disque : sous 64 px la
        /// voie « un seul sprite » (si présente) ; à partir de 64 px les
        /// étincelles ; à partir de 80 px l'animation ; au-delà de 96 px
        /// les grandes variantes.
        /// </summary>
        public void Adapter(float diametre, float dephasage)
        {
            // Light mode needs the flattened sprite; with no sprite assigned, small sizes keep the
            // separate layers.
            bool leger = diametre < 64f && complet != null;
            // Large sprites only above 96 px; exactly 96 keeps the small ones.
            bool anime = diametre > 96f;
            bool calme = diametre >= 80f;
            bool tout = diametre >= 64f;

            // Priority: light under 64 px, then animated from 80 px, else frozen. Example: 72 px
            // with a flat sprite is Light, without one it is Frozen.
            regime = leger ? Regime.Leger : calme ? Regime.Anime : Regime.Fige;
            diametreAdapte = diametre;

            if (complet != null)
            {
                // Prefers the variant for the size but takes the other if it is missing; outside
                // light mode the sprite is cleared.
                Poser(complet, leger ? (anime ? Choisir(completGrand, completPetit) : Choisir(completPetit, completGrand)) : null);
                complet.gameObject.SetActive(leger);
            }

            if (calques == null)
            {
                return;
            }

            for (int i = 0; i < calques.Length; i++)
            {
                Calque calque = calques[i];
                if (calque == null || calque.image == null)
                {
                    continue;
                }

                // Sparkles appear only from 64 px; in light mode every separate layer is hidden.
                bool actif = !leger && (!calque.etincelle || tout);
                if (calque.image.gameObject.activeSelf != actif)
                {
                    calque.image.gameObject.SetActive(actif);
                }

                if (actif)
                {
                    Sprite voulu = anime ? Choisir(calque.grand, calque.petit) : Choisir(calque.petit, calque.grand);
                    // A layer with neither variant keeps whatever sprite it already had.
                    if (voulu != null)
                    {
                        Poser(calque.image, voulu);
                    }

                    UI2CalqueAnime anime2 = calque.image.GetComponent<UI2CalqueAnime>();
                    if (anime2 != null)
                    {
                        // Under 80 px the effects freeze.
                        anime2.Figer(!calme);
                        anime2.Dephaser(dephasage);
                    }
                }
            }

            if (disque != null)
            {
                UI2CalqueAnime anime3 = disque.GetComponent<UI2CalqueAnime>();
                if (anime3 != null)
                {
                    anime3.Figer(!calme);
                }
            }
        }

        /// <summary>Le diamètre du dernier raffinement (-1 avant le premier).</summary>
        public float DiametreAdapte => diametreAdapte;

        [System.NonSerialized]
        private float diametreAdapte = -1f;

        private static Sprite Choisir(Sprite prefere, Sprite repli) =>
            prefere != null ? prefere : repli;

        private static void Poser(Image image, Sprite sprite)
        {
            if (image != null && image.sprite != sprite)
            {
                image.sprite = sprite;
            }
        }
    }
}
