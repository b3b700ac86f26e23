using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    public static class RecompenseFamilles
    {
        // Familles de profil : icône, cadre, bannière, titre.
        public const string Icone = "icon";
        public const string Cadre = "frame";
        public const string Banniere = "banner";
        public const string Titre = "title";

        public const string Emote = "emote";

        // Le cosmétique du disque.
        public const string Frisbee = "boomerang";

        // Effets joués en partie.
        public const string Aura = "aura";
        public const string TraineeDeDash = "dash_trail";
        public const string Apparition = "spawn_effect";
        public const string Victoire = "victory_effect";

        public const string Medaille = "medal";

        public const string Palette = "palette";
        public const string Visage = "faceplate";

        /// <summary>
        /// Membership list for `EstConnue`: a family missing here gets no address.
        /// </summary>
        public static readonly string[] Toutes = new string[]
        {
            Icone, Cadre, Banniere, Titre, Emote, Frisbee, Aura, TraineeDeDash, Apparition, Victoire, Medaille, Palette, Visage
        };

        /// Les familles d'effets qui jouent en partie.
        public static readonly string[] EffetsEnPartie = new string[]
        {
            Frisbee, Aura, TraineeDeDash, Apparition, Victoire
        };

        public static bool EstConnue(string kind)
        {
            return System.Array.IndexOf(Toutes, kind) >= 0;
        }

        /// Vrai pour les effets qui jouent en partie.
        public static bool EstUnEffetEnPartie(string kind)
        {
            return System.Array.IndexOf(EffetsEnPartie, kind) >= 0;
        }

        /// Adresse Addressables dérivée de la famille et de la clé de contenu. Vide pour une famille
        /// inconnue ou une clé vide (rien à charger).
        public static string Adresse(string kind, string contentKey)
        {
            return EstConnue(kind) && !string.IsNullOrEmpty(contentKey)
                && !string.IsNullOrEmpty(SolvedexRegistreDeContenu.Normaliser(contentKey))
                ? SolvedexRegistreDeContenu.AdresseDeRecompense(kind, contentKey) : string.Empty;
        }
    }
}
