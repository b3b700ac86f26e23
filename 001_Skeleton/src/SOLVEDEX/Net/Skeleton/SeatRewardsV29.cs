using System;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les récompenses équipées d'un siège, servies par le backend avec son apparence : les clés
    /// de contenu du profil (icône, cadre, bannière, titre, médaille), des effets joués en partie,
    /// du disque, et la roue des huit emotes. Une clé absente est la chaîne vide.
    /// </summary>
    public sealed class SeatRewardsV29
    {
        public const int EmplacementsDeRoue = 8;

        private readonly string[] emotes;

        public SeatRewardsV29(
            string icone,
            string cadre,
            string banniere,
            string titre,
            string medaille,
            string palette,
            string faceplate,
            string aura,
            string traineeDeDash,
            string effetDApparition,
            string effetDeVictoire,
            bool disqueConnu,
            string skinDeDisque,
            string[] emotes,
            ReglagesDuVisageV30 visage = default(ReglagesDuVisageV30))
        {
            Icone = icone ?? string.Empty;
            Cadre = cadre ?? string.Empty;
            Banniere = banniere ?? string.Empty;
            Titre = titre ?? string.Empty;
            Medaille = medaille ?? string.Empty;
            Palette = palette ?? string.Empty;
            Faceplate = faceplate ?? string.Empty;
            Aura = aura ?? string.Empty;
            TraineeDeDash = traineeDeDash ?? string.Empty;
            EffetDApparition = effetDApparition ?? string.Empty;
            EffetDeVictoire = effetDeVictoire ?? string.Empty;
            DisqueConnu = disqueConnu;
            SkinDeDisque = disqueConnu ? skinDeDisque ?? string.Empty : string.Empty;
            Visage = visage;
            this.emotes = new string[EmplacementsDeRoue];
            for (int i = 0; i < EmplacementsDeRoue; i++)
            {
                this.emotes[i] = emotes != null && i < emotes.Length && emotes[i] != null
                    ? emotes[i] : string.Empty;
            }
        }

        public string Icone { get; }
        public string Cadre { get; }
        public string Banniere { get; }
        public string Titre { get; }
        public string Medaille { get; }
        public string Palette { get; }
        public string Faceplate { get; }
        public string Aura { get; }
        public string TraineeDeDash { get; }
        public string EffetDApparition { get; }
        public string EffetDeVictoire { get; }

        /// <summary>Vrai quand le backend connaît le disque du siège : SkinDeDisque le porte.</summary>
        public bool DisqueConnu { get; }

        public string SkinDeDisque { get; }

        /// <summary>Les réglages du visage portés par le siège ; le visage par défaut quand le backend n'en sert pas.</summary>
        public ReglagesDuVisageV30 Visage { get; }

        /// <summary>La clé de l'emote à cet emplacement de roue, ou la chaîne vide.</summary>
        public string Emote(int emplacement)
        {
            return emplacement >= 0 && emplacement < EmplacementsDeRoue ? emotes[emplacement] : string.Empty;
        }

        public override string ToString()
        {
            int roue = 0;
            for (int i = 0; i < EmplacementsDeRoue; i++)
            {
                if (emotes[i].Length > 0)
                {
                    roue++;
                }
            }
            StringBuilder texte = new StringBuilder(96);
            texte.Append("icon=").Append(Ou(Icone))
                .Append(" frame=").Append(Ou(Cadre))
                .Append(" banner=").Append(Ou(Banniere))
                .Append(" title=").Append(Ou(Titre))
                .Append(" aura=").Append(Ou(Aura))
                .Append(" disque=").Append(DisqueConnu ? Ou(SkinDeDisque) : "inconnu")
                .Append(" emotes=").Append(roue);
            return texte.ToString();
        }

        private static string Ou(string valeur)
        {
            return valeur.Length == 0 ? "-" : valeur;
        }
    }
}
