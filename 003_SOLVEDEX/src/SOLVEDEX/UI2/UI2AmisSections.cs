using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Classement et groupage de la famille SOCIAL, en pur.
    /// La liste des amis servie par le backend est a plat ;
    /// l'ecran l'attend en sections visibles et repliables, avec les bloques dessous.
    /// Les etats de presence viennent tous du champ presence d'un ami deja
    /// renvoye : en partie, en ligne, ou hors ligne (pas en ligne du tout),
    /// et un bloque n'a pas d'etat de jeu.
    /// </summary>
    public static class UI2AmisSections
    {
        /// <summary>
        /// Les sections, dans l'ordre d'affichage. <c>EnPartie</c> est la plus utile ;
        /// <c>Bloques</c> vit apres les trois de jeu, mais se plie comme eux.
        /// </summary>
        public enum Section
        {
            /// <summary>
            /// The numeric values index the plis array and the groupes array in Composer, and the
            /// loop there stops before Bloques, so Bloques must stay last.
            /// </summary>
            EnPartie = 0,
            EnLigne = 1,
            HorsLigne = 2,
            Bloques = 3
        }

        /// <summary>
        /// Must equal the number of Section values; PlisNeufs and Composer size their arrays with
        /// it.
        /// </summary>
        public const int NombreDeSections = 4;

        /// <summary>Une ligne du plan : un en-tete de section avec son compte, ou une carte.</summary>
        public enum Genre
        {
            EnTete = 0,
            Ami = 1,
            Bloque = 2
        }

        /// <summary>
        /// Options de comparaison de <see cref="Invariant"/>. Avec la culture
        /// courante, des noms accentues sortaient dans un ordre different selon l'OS ou la
        /// langue regionale du joueur.
        /// </summary>
        private const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;
        /// <summary>
        /// Culture-neutral comparison with case and accents ignored, so names sort the same on
        /// every machine; ties then fall to ordinal keys so the order is total.
        /// </summary>
        private static readonly CompareInfo Invariant = System.Globalization.CultureInfo.InvariantCulture.CompareInfo;

        public struct Entree
        {
            public Genre genre;
            public Section section;
            /// <summary>Pour <see cref="Genre.Ami"/>.</summary>
            public UI2Social.Ami ami;
            /// <summary>Pour <see cref="Genre.Bloque"/>.</summary>
            public UI2Blocage.Bloque bloque;
            /// <summary>Pour <see cref="Genre.EnTete"/> : nombre de cartes de la section.</summary>
            public int compte;
            /// <summary>Pour <see cref="Genre.EnTete"/> : la section s'affiche.</summary>
            public bool depliee;
        }

        /// <summary>
        /// L'etat de chaque section pendant que l'ecran tourne : null = pas encore choisi,
        /// <c>HorsLigne</c> se rouvre seule quand il n'y a personne en ligne a afficher.
        /// </summary>
        public static Nullable<bool>[] PlisNeufs()
        {
            // Every slot starts null, so each section follows DeplieeParDefaut until the player
            // toggles it.
            return new Nullable<bool>[NombreDeSections];
        }

        /// <summary>A quelle section d'affichage appartient un ami, a partir de son presence.</summary>
        public static Section SectionDe(UI2Social.Ami ami)
        {
            // Anyone not online is offline, whatever their presence field says.
            if (!ami.enLigne)
            {
                return Section.HorsLigne;
            }

            // In match only when the presence was actually served and its state is exactly
            // "in_match" (ordinal, case-sensitive); an online friend with any other state or no
            // served presence counts as online.
            return ami.presenceServie && string.Equals(ami.presence.state, "in_match", StringComparison.Ordinal)
                ? Section.EnPartie
                : Section.EnLigne;
        }

        /// <summary>Il y a au moins un ami en ligne ou en partie dans liste.</summary>
        public static bool QuelquUnEstEnLigne(IList<UI2Social.Ami> amis)
        {
            // A null list is treated like an empty one, so the offline section opens by default.
            if (amis == null)
            {
                return false;
            }

            for (int i = 0; i < amis.Count; i++)
            {
                if (amis[i].enLigne)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Position par defaut d'une section pour un ecran encore neuf : hors ligne se replie
        /// des qu'il y a un ami en ligne, les bloques restent plies, les autres ouverts.
        /// </summary>
        public static bool DeplieeParDefaut(Section section, bool quelquUnEnLigne)
        {
            // Any other section, including EnPartie and EnLigne, is unfolded by default.
            switch (section)
            {
                case Section.HorsLigne:
                    return !quelquUnEnLigne;
                case Section.Bloques:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// La section s'affiche-t-elle ? La recherche les montre toutes : le joueur qui
        /// cherche cherche aussi dans ce qu'il a plie plus tot.
        /// </summary>
        public static bool EstDepliee(Section section, Nullable<bool>[] plis, bool rechercheEnCours, bool quelquUnEnLigne)
        {
            // During a search every section shows, whatever the player folded, without touching
            // the stored choice.
            if (rechercheEnCours)
            {
                return true;
            }

            int i = (int)section;
            // A section outside the array, or one the player never toggled, falls back to the
            // default position.
            if (plis != null && i >= 0 && i < plis.Length && plis[i].HasValue)
            {
                return plis[i].Value;
            }

            return DeplieeParDefaut(section, quelquUnEnLigne);
        }

        /// <summary>Bascule une section dans le tableau des plis de l'ecran.</summary>
        public static void Basculer(Section section, Nullable<bool>[] plis, bool depliee)
        {
            int i = (int)section;
            // An index outside the array is ignored, so a short or null array never throws.
            if (plis == null || i < 0 || i >= plis.Length)
            {
                return;
            }

            // Stores the opposite of the position the caller saw: passing depliee=true folds the
            // section, false unfolds it.
            plis[i] = !depliee;
        }

        /// <summary>Un ami correspond a la recherche sur son nom, son handle ou son account id.</summary>
        public static bool Correspond(UI2Social.Ami ami, string recherche)
        {
            // A null or whitespace-only search matches everyone.
            string cle = (recherche ?? string.Empty).Trim();
            if (cle.Length == 0)
            {
                return true;
            }

            return Contient(ami.displayName, cle) || Contient(ami.handle, cle) || Contient(ami.accountId, cle);
        }

        /// <summary>Un joueur bloque correspond a la recherche sur son nom ou son SOLVEDEX ID.</summary>
        public static bool Correspond(UI2Blocage.Bloque bloque, string recherche)
        {
            string cle = (recherche ?? string.Empty).Trim();
            if (cle.Length == 0)
            {
                return true;
            }

            return Contient(bloque.displayName, cle) || Contient(bloque.solvedexId, cle);
        }

        private static bool Contient(string texte, string recherche)
        {
            // Substring match ignoring case by ordinal rules; a null or empty field never matches.
            return !string.IsNullOrEmpty(texte) && texte.IndexOf(recherche, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Ordre par nom, puis handle, puis account id, sans culture de l'environnement.
        /// </summary>
        public static int Comparer(UI2Social.Ami a, UI2Social.Ami b)
        {
            // Null names compare as empty, so friends without a name sort first.
            int parNom = Invariant.Compare(a.displayName ?? string.Empty, b.displayName ?? string.Empty, Options);
            if (parNom != 0)
            {
                return parNom;
            }

            int parHandle = Invariant.Compare(a.handle ?? string.Empty, b.handle ?? string.Empty, Options);
            // The account id decides last with an ordinal compare, so two friends with the same
            // name and handle still get a stable order.
            return parHandle != 0 ? parHandle : string.CompareOrdinal(a.accountId ?? string.Empty, b.accountId ?? string.Empty);
        }

        public static int Comparer(UI2Blocage.Bloque a, UI2Blocage.Bloque b)
        {
            // Sorts on the displayed name, not on the raw field, so the list order matches what
            // the player reads.
            int parNom = Invariant.Compare(UI2Blocage.NomAffichable(a), UI2Blocage.NomAffichable(b), Options);
            return parNom != 0 ? parNom : string.CompareOrdinal(a.solvedexId ?? string.Empty, b.solvedexId ?? string.Empty);
        }

        /// <summary>
        /// Plan du panneau : les sections non vides dans l'ordre fixe, chacune avec son
        /// en-tete puis ses amis tries, puis la section des bloques quand il y en a.
        /// Une section sans personne n'a pas d'en-tete non plus : sans personne du tout,
        /// la liste est vide.
        /// </summary>
        public static List<Entree> Composer(IList<UI2Social.Ami> amis, IList<UI2Blocage.Bloque> bloques, string recherche, Nullable<bool>[] plis)
        {
            List<Entree> plan = new List<Entree>();
            // Same trimming as Correspond, so "  " counts as no search and does not force every
            // section open.
            bool rechercheEnCours = !string.IsNullOrEmpty((recherche ?? string.Empty).Trim());
            // Computed on the full list before filtering, so a search does not change which
            // sections are folded by default.
            bool enLigne = QuelquUnEstEnLigne(amis);

            List<UI2Social.Ami>[] groupes = new List<UI2Social.Ami>[NombreDeSections];
            for (int i = 0; i < NombreDeSections; i++)
            {
                groupes[i] = new List<UI2Social.Ami>();
            }

            if (amis != null)
            {
                for (int i = 0; i < amis.Count; i++)
                {
                    UI2Social.Ami ami = amis[i];
                    if (Correspond(ami, recherche))
                    {
                        // Only friends matching the search are grouped; a section that ends up
                        // empty gets no header below.
                        groupes[(int)SectionDe(ami)].Add(ami);
                    }
                }
            }

            // Stops before Bloques: blocked players come from their own list, not from the friend
            // groups.
            for (int s = 0; s < (int)Section.Bloques; s++)
            {
                List<UI2Social.Ami> groupe = groupes[s];
                if (groupe.Count == 0)
                {
                    continue;
                }

                groupe.Sort(Comparer);

                Section section = (Section)s;
                bool depliee = EstDepliee(section, plis, rechercheEnCours, enLigne);
                // The header carries the section's full count even when folded, so the count shows
                // on a folded section.
                plan.Add(new Entree { genre = Genre.EnTete, section = section, compte = groupe.Count, depliee = depliee });
                if (depliee)
                {
                    for (int i = 0; i < groupe.Count; i++)
                    {
                        plan.Add(new Entree { genre = Genre.Ami, section = section, ami = groupe[i] });
                    }
                }
            }

            // Blocked players are filtered by the same search but sorted with their own comparer.
            List<UI2Blocage.Bloque> bloquesRetenus = new List<UI2Blocage.Bloque>();
            if (bloques != null)
            {
                for (int i = 0; i < bloques.Count; i++)
                {
                    if (Correspond(bloques[i], recherche))
                    {
                        bloquesRetenus.Add(bloques[i]);
                    }
                }
            }

            if (bloquesRetenus.Count > 0)
            {
                bloquesRetenus.Sort(Comparer);
                bool depliee = EstDepliee(Section.Bloques, plis, rechercheEnCours, enLigne);
                plan.Add(new Entree { genre = Genre.EnTete, section = Section.Bloques, compte = bloquesRetenus.Count, depliee = depliee });
                if (depliee)
                {
                    for (int i = 0; i < bloquesRetenus.Count; i++)
                    {
                        plan.Add(new Entree { genre = Genre.Bloque, section = Section.Bloques, bloque = bloquesRetenus[i] });
                    }
                }
            }

            return plan;
        }

        /// <summary>Nombre de cartes du plan, sans les en-tetes de section.</summary>
        public static int Lignes(List<Entree> entrees)
        {
            int compte = 0;
            // A null plan counts as zero cards.
            for (int i = 0; entrees != null && i < entrees.Count; i++)
            {
                if (entrees[i].genre != Genre.EnTete)
                {
                    compte++;
                }
            }

            return compte;
        }

        /// <summary>Terme de la section tel qu'il est enregistre dans le lexique.</summary>
        public static string TermeDeLaSection(Section section)
        {
            switch (section)
            {
                case Section.EnPartie:
                    return "ui2_social_section_en_partie";
                case Section.EnLigne:
                    return "ui2_social_section_en_ligne";
                case Section.HorsLigne:
                    return "ui2_social_section_hors_ligne";
            }

            // Bloques and any unknown value share the blocked term.
            return "ui2_social_bloques";
        }

        /// <summary>Repli de banque de la section, jeton compte.</summary>
        public static string RepliDeLaSection(Section section)
        {
            switch (section)
            {
                case Section.EnPartie:
                    return "IN MATCH ({0})";
                case Section.EnLigne:
                    return "ONLINE ({0})";
                case Section.HorsLigne:
                    return "OFFLINE ({0})";
            }

            // The "{0}" token takes the section's card count.
            return "BLOCKED ({0})";
        }
    }
}
