using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // La table des sections de navigation : chiffre, terme, écran, place dans l'arc
    // et pastille de chaque section.
    public static class UI2TableDesSections
    {
        public enum Section
        {
            /// <summary>
            /// The numeric values double as indices into Sections and as digit minus one.
            /// </summary>
            Creatures = 0,
            Collection = 1,
            Passe = 2,
            Defis = 3,
            Boutique = 4,
        }

        public enum Pastille
        {
            Aucune = 0,
            PaliersDuPasse = 1,
            DefisNonVus = 2,
        }

        public sealed class Entree
        {
            public readonly Section section;
            public readonly int chiffre;
            public readonly string terme;
            public readonly string ecran;
            public readonly bool dansLArc;
            public readonly Pastille pastille;

            public Entree(Section section, int chiffre, string terme, string ecran, bool dansLArc, Pastille pastille)
            {
                this.section = section;
                this.chiffre = chiffre;
                this.terme = terme;
                this.ecran = ecran;
                this.dansLArc = dansLArc;
                this.pastille = pastille;
            }
        }

        // Rangées dans l'ordre de leurs chiffres ; la Collection reste hors de l'arc.
        public static readonly Entree[] Sections = new Entree[]
        {
            new Entree(Section.Creatures, 1, "ui2_nav_creatures", "UI2PageDesCreatures", true, Pastille.Aucune),
            new Entree(Section.Collection, 2, "ui2_nav_collection", "UI2CollectionScreen", false, Pastille.Aucune),
            new Entree(Section.Passe, 3, "ui2_nav_passe", "UI2PassScreen", true, Pastille.PaliersDuPasse),
            new Entree(Section.Defis, 4, "ui2_nav_defis", "UI2PageDesDefis", true, Pastille.DefisNonVus),
            new Entree(Section.Boutique, 5, "ui2_nav_boutique", "UI2BoutiqueScreen", true, Pastille.Aucune),
        };

        public const string TermeAmis = "ui2_nav_amis";

        // Les touches de lettre : F pour les amis, C pour la Collection.
        public const char ToucheAmis = 'F';
        public const char ToucheCollection = 'C';

        // LB cherche l'entrée précédente, RB la suivante. Renvoie -1, 0 ou 1.
        public static int SensDesEpaules(bool lb, bool rb)
        {
            // Both shoulders held, or neither, cancel out to no movement.
            if (lb == rb) return 0;
            return rb ? 1 : -1;
        }

        /// <summary>
        /// Relies on each enum value matching the entry's index in Sections; reordering either
        /// breaks the lookup.
        /// </summary>
        public static Entree De(Section section) => Sections[(int)section];

        public static Entree DuChiffre(int chiffre)
        {
            // Digits run from 1 to the table length; anything outside returns null rather than
            // throwing.
            if (chiffre < 1 || chiffre > Sections.Length) return null;
            return Sections[chiffre - 1];
        }

        public static Entree DeLEcran(string ecran)
        {
            if (string.IsNullOrEmpty(ecran)) return null;
            for (int i = 0; i < Sections.Length; i++)
                if (string.Equals(Sections[i].ecran, ecran, StringComparison.Ordinal)) return Sections[i];
            return null;
        }

        // L'entrée voisine d'un sens. La boucle compte une place hors des sections
        // (depuis null, ou au-delà d'une extrémité) qui renvoie null.
        public static Entree Voisine(Section? depuis, int sens)
        {
            int compte = Sections.Length + 1;
            // Place 0 is the empty slot; section n sits at place n+1.
            int ou = depuis.HasValue ? (int)depuis.Value + 1 : 0;
            // Sections plus one empty slot form a ring. With five sections, count is 6: from
            // Boutique (place 5) going right gives (5+1)%6 = 0, so null; from null going left
            // gives (0-1+6)%6 = 5, Boutique.
            int voulue = ((ou + Math.Sign(sens)) % compte + compte) % compte;
            return voulue == 0 ? null : Sections[voulue - 1];
        }
    }
}
