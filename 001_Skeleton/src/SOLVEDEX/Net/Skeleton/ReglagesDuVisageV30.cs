using System;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les réglages du visage d'une créature : trois éléments (œil gauche, œil droit, bouche) de
    /// cinq valeurs chacun. L'axe 0 est la visibilité (-1 éteint, 0 défaut, 1 montré) ; les axes
    /// 1 à 4 sont des réglages entre -100 et 100. Tout à zéro est le visage par défaut.
    /// </summary>
    public struct ReglagesDuVisageV30 : IEquatable<ReglagesDuVisageV30>
    {
        public const int Elements = 3;
        public const int Axes = 5;
        public const int Minimum = -100;
        public const int Maximum = 100;

        public static readonly string[] NomsDesElements = { "left_eye", "right_eye", "mouth" };

        public static readonly ReglagesDuVisageV30 Defaut = default(ReglagesDuVisageV30);

        // Les quinze valeurs à plat, élément par élément ; null vaut le défaut.
        private int[] valeurs;

        public bool EstDefaut
        {
            get
            {
                if (valeurs == null) return true;
                for (int i = 0; i < valeurs.Length; i++) if (valeurs[i] != 0) return false;
                return true;
            }
        }

        public int Valeur(int element, int axe)
        {
            if (valeurs == null || element < 0 || element >= Elements || axe < 0 || axe >= Axes) return 0;
            return valeurs[element * Axes + axe];
        }

        /// <summary>Les mêmes réglages avec une valeur changée ; faux hors contrat.</summary>
        public bool TryAvec(int element, int axe, int valeur, ref ReglagesDuVisageV30 resultat)
        {
            if (element < 0 || element >= Elements || axe < 0 || axe >= Axes || !ValeurConforme(axe, valeur)) return false;
            var copie = new int[Elements * Axes];
            if (valeurs != null) Array.Copy(valeurs, copie, copie.Length);
            copie[element * Axes + axe] = valeur;
            resultat = new ReglagesDuVisageV30 { valeurs = copie };
            return true;
        }

        /// <summary>Les réglages des quinze valeurs servies à plat ; la raison nomme le premier écart.</summary>
        public static bool TryCreate(int[] plats, ref ReglagesDuVisageV30 resultat, ref string raison)
        {
            if (plats == null || plats.Length != Elements * Axes)
            {
                raison = "face_settings_length_invalid";
                return false;
            }
            for (int i = 0; i < plats.Length; i++)
            {
                if (!ValeurConforme(i % Axes, plats[i]))
                {
                    raison = "face_settings_value_invalid:" + NomsDesElements[i / Axes] + ":" + (i % Axes);
                    return false;
                }
            }
            var copie = new int[plats.Length];
            Array.Copy(plats, copie, copie.Length);
            resultat = new ReglagesDuVisageV30 { valeurs = copie };
            return true;
        }

        private static bool ValeurConforme(int axe, int valeur)
        {
            return axe == 0 ? valeur >= -1 && valeur <= 1 : valeur >= Minimum && valeur <= Maximum;
        }

        public bool Equals(ReglagesDuVisageV30 autre)
        {
            for (int i = 0; i < Elements * Axes; i++)
                if (Valeur(i / Axes, i % Axes) != autre.Valeur(i / Axes, i % Axes)) return false;
            return true;
        }

        public override bool Equals(object autre) => autre is ReglagesDuVisageV30 r && Equals(r);

        public override int GetHashCode()
        {
            int h = 17;
            for (int i = 0; i < Elements * Axes; i++) h = h * 31 + Valeur(i / Axes, i % Axes);
            return h;
        }

        public static bool operator ==(ReglagesDuVisageV30 a, ReglagesDuVisageV30 b) => a.Equals(b);
        public static bool operator !=(ReglagesDuVisageV30 a, ReglagesDuVisageV30 b) => !a.Equals(b);

        public override string ToString()
        {
            if (EstDefaut) return "visage:defaut";
            return "visage:" + string.Join(",", valeurs);
        }
    }
}
