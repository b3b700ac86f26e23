using System.Globalization;

namespace CaldeVik.TouchControls
{
    /// <summary>L'adaptateur entre les réglages tactiles et les options du jeu.
    ///
    /// <para>C'est le seul point de contact du sous-système avec
    /// <c>SettingsManager</c>. Un réglage absent donne <see cref="ReglagesTactiles.Neutres"/>.</para></summary>
    public static class ReglagesTactilesDuJeu
    {
        /// <summary>
        /// Null when no SettingsManager exists. Every caller below treats null as either neutral
        /// values or a no-op.
        /// </summary>
        private static GameOptions Options()
        {
            // InstanceExists plutôt qu'Instance : la lecture ne doit rien créer.
            return Singleton<SettingsManager>.InstanceExists ? Singleton<SettingsManager>.Instance.GameOptions : null;
        }

        /// <summary>Les réglages enregistrés — ou <see cref="ReglagesTactiles.Neutres"/>
        /// sans <c>SettingsManager</c>.</summary>
        public static ReglagesTactiles Lire()
        {
            return DepuisLesOptions(Options());
        }

        /// <summary>Le calcul pur, sur un <see cref="GameOptions"/> fourni — ce qu’<see cref="Lire"/>
        /// applique.</summary>
        public static ReglagesTactiles DepuisLesOptions(GameOptions o)
        {
            // Scale and opacity are clamped both here and on write, so values stay in the same
            // range whichever way they pass.
            return o == null
                ? ReglagesTactiles.Neutres
                : new ReglagesTactiles
                {
                    // Un réglage arrivé d’une sauvegarde plus ancienne ou altérée reste borné.
                    Taille = DispositionTactile.BornerLaTaille(o.touchControlsScale),
                    Opacite = DispositionTactile.BornerLOpacite(o.touchControlsOpacity),
                    Gaucher = o.touchControlsLeftHanded,
                    DecalagesMm = DispositionTactile.LireLesDecalages(o.touchControlsOffsets)
                };
        }

        /// <summary>Écrit la sélection dans les options — le sens inverse, testable sans
        /// <c>SettingsManager</c>, et ce qu’<see cref="Enregistrer"/> fait avec les vraies.</summary>
        public static void VersLesOptions(ReglagesTactiles r, GameOptions o)
        {
            // Without options there is nowhere to write, so the call does nothing.
            if (o == null) return;

            o.touchControlsScale = DispositionTactile.BornerLaTaille(r.Taille);
            o.touchControlsOpacity = DispositionTactile.BornerLOpacite(r.Opacite);
            o.touchControlsLeftHanded = r.Gaucher;
            o.touchControlsOffsets = DispositionTactile.EcrireLesDecalages(r.DecalagesMm);
            // Every write stamps layout version 2, whatever version the options held before.
            o.touchControlsLayoutVersion = 2;
        }

        /// <summary>Si le coup au corps à corps s’oriente au glissement (option du joueur).</summary>
        public static bool MeleeOrientable()
        {
            var o = Options();
            return o != null && o.touchControlsMeleeDrag;
        }

        /// <summary>Applique la sélection aux options et les enregistre.
        /// <c>SaveOptions(null)</c> : pas de callback.</summary>
        public static void Enregistrer(ReglagesTactiles r)
        {
            var o = Options();
            // With no SettingsManager, nothing is applied and nothing is saved.
            if (o == null) return;
            VersLesOptions(r, o);
            Singleton<SettingsManager>.Instance.SaveOptions(null);
        }

        /// <summary>Une empreinte comparable : les mêmes valeurs font le même texte.</summary>
        public static string Signature(GameOptions o)
        {
            // Invariant culture and at most three decimals make the text the same on any device
            // locale: 0.75 gives "0.75" and 1 gives "1". Null options give "neutres", which has no
            // slash, so it never matches real settings.
            return o == null
                ? "neutres"
                : o.touchControlsScale.ToString("0.###", CultureInfo.InvariantCulture) + "/" +
                  o.touchControlsOpacity.ToString("0.###", CultureInfo.InvariantCulture) + "/" +
                  (o.touchControlsLeftHanded ? "g" : "d") + "/" +
                  (o.touchControlsOffsets ?? string.Empty);
        }

        public static string SignatureCourante() => Signature(Options());

        /// <summary>Une empreinte `struct`, comparable sans construire de texte.</summary>
        public struct Empreinte
        {
            /// <summary>
            /// When neutres is true the other fields keep their defaults, so two fingerprints taken
            /// without settings compare equal.
            /// </summary>
            public bool neutres;
            public float taille;
            public float opacite;
            public bool gaucher;
            public string decalages;

            /// <summary>
            /// Floats are compared exactly, so only an unchanged stored value counts as equal.
            /// Offsets are compared ordinally, and null only equals null.
            /// </summary>
            public bool Egale(Empreinte autre) =>
                neutres == autre.neutres && taille == autre.taille && opacite == autre.opacite
                && gaucher == autre.gaucher
                && string.Equals(decalages, autre.decalages, System.StringComparison.Ordinal);
        }

        public static Empreinte EmpreinteCourante()
        {
            var o = Options();
            return o == null
                ? new Empreinte { neutres = true }
                : new Empreinte
                {
                    taille = o.touchControlsScale,
                    opacite = o.touchControlsOpacity,
                    gaucher = o.touchControlsLeftHanded,
                    decalages = o.touchControlsOffsets
                };
        }
    }
}
