using System;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Le placement réglé d'une pièce cosmétique : sept axes entiers dans -100..100
    /// (côté, hauteur, avant, tangage, lacet, roulis, taille). 0 partout est le défaut ;
    /// la valeur physique d'un axe vient de l'enveloppe de sa catégorie.
    /// </summary>
    [Serializable]
    public struct CosmeticPlacement : IEquatable<CosmeticPlacement>
    {
        public const int NombreDAxes = 7;
        public const int Minimum = -100;
        public const int Maximum = 100;

        public static readonly CosmeticPlacement Defaut = default(CosmeticPlacement);

        private int x, y, z, tangage, lacet, roulis, taille;

        public int X { get { return x; } }
        public int Y { get { return y; } }
        public int Z { get { return z; } }
        public int Tangage { get { return tangage; } }
        public int Lacet { get { return lacet; } }
        public int Roulis { get { return roulis; } }
        public int Taille { get { return taille; } }

        public bool EstDefaut { get { return Equals(Defaut); } }

        /// <summary>L'axe 0..6 (translations 0..2, rotations 3..5, échelle 6).</summary>
        public int this[int axe]
        {
            get
            {
                switch (axe)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return tangage;
                    case 4: return lacet;
                    case 5: return roulis;
                    case 6: return taille;
                    default: throw new ArgumentOutOfRangeException("axe");
                }
            }
        }

        /// <summary>Le sélecteur d'un axe ramené à -1..1.</summary>
        public float Normalise(int axe)
        {
            return this[axe] / (float)Maximum;
        }

        public static bool TryCreate(int x, int y, int z, int tangage, int lacet, int roulis, int taille,
            out CosmeticPlacement placement, out string refus)
        {
            return TryCreate(new[] { x, y, z, tangage, lacet, roulis, taille }, out placement, out refus);
        }

        /// <summary>Les sept valeurs dans l'ordre des axes ; refus nommé sinon.</summary>
        public static bool TryCreate(int[] valeurs, out CosmeticPlacement placement, out string refus)
        {
            placement = Defaut;
            refus = null;
            if (valeurs == null || valeurs.Length != NombreDAxes)
            {
                refus = "placement_axes_count";
                return false;
            }
            for (int i = 0; i < NombreDAxes; i++)
            {
                if (valeurs[i] < Minimum || valeurs[i] > Maximum)
                {
                    refus = "placement_axis_out_of_range:" + i;
                    return false;
                }
            }
            placement.x = valeurs[0];
            placement.y = valeurs[1];
            placement.z = valeurs[2];
            placement.tangage = valeurs[3];
            placement.lacet = valeurs[4];
            placement.roulis = valeurs[5];
            placement.taille = valeurs[6];
            return true;
        }

        /// <summary>Ce placement avec un axe changé ; en cas de refus, <paramref name="resultat"/> ne change pas.</summary>
        public bool TryAvec(int axe, int valeur, ref CosmeticPlacement resultat, ref string refus)
        {
            if (axe < 0 || axe >= NombreDAxes)
            {
                refus = "placement_axis_unknown:" + axe;
                return false;
            }
            int[] valeurs = Valeurs();
            valeurs[axe] = valeur;
            CosmeticPlacement forme;
            string raison;
            if (!TryCreate(valeurs, out forme, out raison))
            {
                refus = raison;
                return false;
            }
            resultat = forme;
            return true;
        }

        public int[] Valeurs()
        {
            return new[] { x, y, z, tangage, lacet, roulis, taille };
        }

        public bool Equals(CosmeticPlacement autre)
        {
            return x == autre.x && y == autre.y && z == autre.z && tangage == autre.tangage
                && lacet == autre.lacet && roulis == autre.roulis && taille == autre.taille;
        }

        public override bool Equals(object obj)
        {
            return obj is CosmeticPlacement && Equals((CosmeticPlacement)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int h = x;
                h = h * 31 + y;
                h = h * 31 + z;
                h = h * 31 + tangage;
                h = h * 31 + lacet;
                h = h * 31 + roulis;
                return h * 31 + taille;
            }
        }

        public static bool operator ==(CosmeticPlacement a, CosmeticPlacement b) { return a.Equals(b); }
        public static bool operator !=(CosmeticPlacement a, CosmeticPlacement b) { return !a.Equals(b); }

        /// <summary>Les sept valeurs en tableau JSON, dans l'ordre où le serveur les sert.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder("[");
            int[] valeurs = Valeurs();
            for (int i = 0; i < valeurs.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(valeurs[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.Append(']').ToString();
        }
    }
}
