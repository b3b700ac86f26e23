using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les glyphes de la monnaie des jetons, réunis dans un asset de données chargé
    /// depuis les ressources.
    /// </summary>
    public sealed class UI2GlyphesDesJetons : ScriptableObject
    {
        /// <summary>La même racine que toute donnée fabriquée des éditeurs UI2.</summary>
        public const string ResourcePath = "UI2/UI2GlyphesDesJetons";

        /// <summary>Le glyphe plat du compteur des jetons (à la place du cristal bleu).</summary>
        [Tooltip("Le glyphe plat du compteur des jetons (à la place du cristal bleu).")]
        public Sprite glyphe;

        /// <summary>
        /// Medals are matched to tiers by position only. Reordering either this array or
        /// ColonnesExpliquees shifts which medal each tier gets.
        /// </summary>
        [Tooltip("Les médailles des trois paliers achetables, dans l'ordre de " +
                 "`UI2JetonDeCreation.ColonnesExpliquees` (C, A, S).")]
        public Sprite[] medailles = Array.Empty<Sprite>();

        /// <summary>
        /// Static state shared by every caller: the loaded asset, the callbacks waiting for it, and
        /// whether a load is under way.
        /// </summary>
        private static UI2GlyphesDesJetons charge;
        private static readonly List<Action<UI2GlyphesDesJetons>> enAttente
            = new List<Action<UI2GlyphesDesJetons>>();
        private static bool enVol;

        /// <summary>
        /// Donner les glyphes quand ils sont là — au plus une demande en vol ; les
        /// demandes arrivées entre-temps attendent la même. Si l'asset manque, chacune
        /// reçoit null.
        /// </summary>
        public static void Demander(Action<UI2GlyphesDesJetons> quand)
        {
            if (quand == null) { return; }
            // Once the asset is loaded, the callback runs at once, inside this call. Before that,
            // it runs later, from the load's completion.
            if (charge != null) { quand(charge); return; }

            enAttente.Add(quand);
            if (enVol) { return; }
            enVol = true;

            ResourceRequest requete = Resources.LoadAsync<UI2GlyphesDesJetons>(ResourcePath);
            requete.completed += _ =>
            {
                // The flag is cleared first. A load that found nothing leaves charge null, so the
                // next call starts a new load.
                enVol = false;
                charge = requete.asset as UI2GlyphesDesJetons;
                if (charge == null)
                {
                    Debug.LogWarning(
                        "[BBBUI2] UI2_GLYPHES_JETONS_ABSENTS chemin="
                        + $"{ResourcePath} consequence=cristal-bleu-garde");
                }
                // The waiting list is copied and cleared before any callback runs. A callback that
                // calls Demander again then adds to a fresh list instead of the one being walked.
                Action<UI2GlyphesDesJetons>[] prets = enAttente.ToArray();
                enAttente.Clear();
                for (int i = 0; i < prets.Length; i++) { prets[i](charge); }
            };
        }

        /// <summary>
        /// La médaille d'un palier, à sa place dans
        /// `UI2JetonDeCreation.ColonnesExpliquees` ; null pour un palier inconnu ou
        /// sans médaille.
        /// </summary>
        public Sprite MedailleDu(string tier)
        {
            // An unknown tier gives -1, which returns null just like a tier whose position lies
            // past the medals array.
            int position = Array.IndexOf(
                UI2JetonDeCreation.ColonnesExpliquees, tier);
            if (position < 0 || medailles == null || position >= medailles.Length)
            {
                return null;
            }
            return medailles[position];
        }
    }
}
