using System;
using System.Globalization;
using UnityEngine;
using ParticleGradient = UnityEngine.ParticleSystem.MinMaxGradient;

namespace SOLVEDEX.Recompenses
{
    public struct JeuDeCouleurs
    {
        public Color principale, secondaire, accent;

        public Color Couleur(RoleDePalette role)
        {
            switch (role)
            {
                case RoleDePalette.Secondaire: return secondaire;
                case RoleDePalette.Accent: return accent;
                default: return principale;
            }
        }
    }

    /// <summary>
    /// La couleur d'un joueur, appliquée aux effets qui ne sont pas des personnages :
    /// l'aura, la traînée du dash, l'effet d'apparition, la victoire. Le frisbee
    /// n'est pas ici.
    /// </summary>
    static public class PaletteDesEffets
    {
        /// <summary>
        /// La luminosité minimale d'une couleur de palette : en dessous, Lisible
        /// la rehausse.
        /// </summary>
        public const float LuminositeMin = 0.5f;

        /// <summary>
        /// Un système dont le nom porte cette marque garde sa couleur.
        /// </summary>
        public const string MarqueEquipe = "Equipe";

        /// <summary>
        /// Un système dont le nom porte cette marque prend la couleur accentuée.
        /// </summary>
        public const string MarqueAccent = "Accent";

        /// <summary>
        /// Un système dont le nom porte cette marque prend la couleur secondaire.
        /// </summary>
        public const string MarqueCoeur = "Coeur";

        static public bool EstDEquipe(string nom)
        {
            return !string.IsNullOrEmpty(nom)
                && nom.IndexOf(MarqueEquipe, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Les sortes d'effets qui prennent la couleur du joueur.
        /// </summary>
        static public bool Peint(string kind)
        {
            return kind == "aura"
                || kind == "dash_trail"
                || kind == "spawn_effect"
                || kind == "victory_effect";
        }

        /// <summary>
        /// Lit les trois couleurs « #rrggbb » de la palette, refusée sinon.
        /// Renvoie les couleurs un peu éclairées : un halo trop noir se perdrait
        /// sur le fond sombre.
        /// </summary>
        static public bool TryLire(ParametresPalette donnees, out JeuDeCouleurs jeu)
        {
            jeu = default(JeuDeCouleurs);
            if (donnees == null)
            {
                return false;
            }
            Color principale, secondaire, accent;
            if (!TryCouleur(donnees.principale, out principale)
                || !TryCouleur(donnees.secondaire, out secondaire)
                || !TryCouleur(donnees.accent, out accent))
            {
                return false;
            }
            // Each colour is lifted independently, so the three can end up at different
            // brightness; the set is only written once all three have parsed.
            jeu.principale = Lisible(principale);
            jeu.secondaire = Lisible(secondaire);
            jeu.accent = Lisible(accent);
            return true;
        }

        /// <summary>
        /// « #rrggbb », six chiffres hexadécimaux (une espace autour tolérée) ;
        /// refusé sinon.
        /// </summary>
        static public bool TryCouleur(string hex, out Color couleur)
        {
            couleur = Color.white;
            if (string.IsNullOrEmpty(hex))
            {
                return false;
            }
            // Trim runs before the '#' is stripped, so spaces inside, such as "# ffffff", still
            // fail the length or parse test.
            string hexa = hex.Trim();
            if (hexa.StartsWith("#", StringComparison.Ordinal))
            {
                hexa = hexa.Substring(1);
            }
            uint rvb;
            // The length check rejects short forms like "#fff" and anything with a sign or "0x",
            // which HexNumber parsing alone would not stop; six hex digits always fit a uint.
            if (hexa.Length != 6
                || !uint.TryParse(hexa, NumberStyles.HexNumber,
                                  CultureInfo.InvariantCulture, out rvb))
            {
                return false;
            }
            couleur = new Color(
                ((rvb >> 16) & 0xff) / 255f,
                ((rvb >> 8) & 0xff) / 255f,
                (rvb & 0xff) / 255f);
            return true;
        }

        /// <summary>
        /// Rehausse une couleur trop sombre pour se voir : on conserve la teinte,
        /// on relève la lumière, alpha à 1. Une couleur déjà claire passe telle
        /// quelle.
        /// </summary>
        static public Color Lisible(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Brightness here is the largest channel, not perceived luminance; any colour with one
            // channel at 0.5 or more keeps its channels and only gets alpha forced to 1.
            if (max >= LuminositeMin)
            {
                return new Color(c.r, c.g, c.b, 1f);
            }
            // A near-zero max would make the factor blow up or divide by zero, so pure or almost
            // pure black becomes mid grey instead.
            if (max <= 0.0001f)
            {
                // noir : ni teinte ni proportions, donc du gris
                return new Color(LuminositeMin, LuminositeMin, LuminositeMin, 1f);
            }
            // Scales every channel by the same factor, so hue and channel ratios stay; e.g. (0.1,
            // 0.2, 0.05) has max 0.2, f = 2.5, giving (0.25, 0.5, 0.125).
            float f = LuminositeMin / max;
            return new Color(c.r * f, c.g * f, c.b * f, 1f);
        }

        /// <summary>
        /// Le rôle d'un système, d'après son nom. Rien de reconnu, la
        /// couleur principale : un effet nouveau n'est pas perdu.
        /// </summary>
        static public RoleDePalette Role(string nomDuSysteme)
        {
            if (!string.IsNullOrEmpty(nomDuSysteme))
            {
                // Accent is tested before Coeur, so a name carrying both marks gets the accent
                // colour; matching is a case-insensitive substring search.
                if (nomDuSysteme.IndexOf(MarqueAccent, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return RoleDePalette.Accent;
                }
                if (nomDuSysteme.IndexOf(MarqueCoeur, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return RoleDePalette.Secondaire;
                }
            }
            return RoleDePalette.Principale;
        }

        /// <summary>
        /// Les couleurs rvb du dégradé à la couleur du joueur, alpha inchangé.
        /// Entre deux couleurs ou deux dégradés, le second prend la couleur
        /// secondaire.
        /// </summary>
        static public ParticleGradient Recolorer(
            ParticleGradient g, RoleDePalette role, JeuDeCouleurs jeu)
        {
            Color t = jeu.Couleur(role);
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleGradient(Rvb(g.color, t));

                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleGradient(
                        Rvb(g.colorMin, t),
                        Rvb(g.colorMax, jeu.secondaire));

                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // The constructor from one gradient sets Gradient mode, so RandomColor would
                    // be lost without reassigning mode here.
                    return new ParticleGradient(Repeindre(g.gradient, t))
                    {
                        mode = g.mode
                    };

                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleGradient(
                        Repeindre(g.gradientMin, t),
                        Repeindre(g.gradientMax, jeu.secondaire));

                // Any other mode is returned untouched and keeps its authored colours.
                default:
                    return g;
            }
        }

        /// <summary>
        /// Rend aux systèmes d'aurore les couleurs de leur matériau.
        /// </summary>
        static internal void RemettreLesCouleursDAurore(ParticleSystem[] systemes)
        {
            MaterialPropertyBlock bloc = null;
            for (int i = 0; i < systemes.Length; i++)
            {
                // Passing no palette writes the material's own colours back into the block,
                // undoing an earlier Peindre.
                PoserLesCouleursDAurore(systemes[i], null, ref bloc);
            }
        }

        /// <returns>Faux si le système n'est pas une aurore : il ne se
        /// peint pas.</returns>
        static bool PoserLesCouleursDAurore(
            ParticleSystem systeme, JeuDeCouleurs? jeu,
            ref MaterialPropertyBlock bloc)
        {
            // Team-marked systems are skipped before the material is read, so they keep their own
            // colours even on an aurora material.
            if (systeme == null || EstDEquipe(systeme.gameObject.name))
            {
                return false;
            }
            ParticleSystemRenderer rendu = systeme.GetComponent<ParticleSystemRenderer>();
            Material mat = rendu != null ? rendu.sharedMaterial : null;
            // A system counts as aurora only if the _Aurore vector's x is positive and all four
            // colour properties exist; otherwise its start colour is recoloured.
            if (mat == null
                || !mat.HasProperty("_Aurore")
                || mat.GetVector("_Aurore").x <= 0f
                || !mat.HasProperty("_AuroreBas")
                || !mat.HasProperty("_AuroreMilieu")
                || !mat.HasProperty("_AuroreHaut")
                || !mat.HasProperty("_CouleurCoeur"))
            {
                return false;
            }
            Color bas = mat.GetColor("_AuroreBas");
            Color milieu = mat.GetColor("_AuroreMilieu");
            Color haut = mat.GetColor("_AuroreHaut");
            Color coeur = mat.GetColor("_CouleurCoeur");
            if (jeu != null)
            {
                // la valeur de l'auteur, la teinte de la palette
                JeuDeCouleurs j = (JeuDeCouleurs)jeu;
                bas = AvecValeurDAuteur(bas, j.principale);
                milieu = AvecValeurDAuteur(milieu, j.principale);
                haut = AvecValeurDAuteur(haut, j.accent);
                coeur = AvecValeurDAuteur(coeur, j.secondaire);
            }

            if (bloc == null)
            {
                bloc = new MaterialPropertyBlock();
            }
            // Clearing then reading the renderer's block keeps its other per-renderer overrides
            // while replacing only the four aurora colours; one block is reused across systems.
            bloc.Clear();
            rendu.GetPropertyBlock(bloc);
            bloc.SetColor("_AuroreBas", bas);
            bloc.SetColor("_AuroreMilieu", milieu);
            bloc.SetColor("_AuroreHaut", haut);
            bloc.SetColor("_CouleurCoeur", coeur);
            rendu.SetPropertyBlock(bloc);
            return true;
        }

        /// <summary>
        /// La teinte de la palette, la valeur de la couleur d'auteur et son
        /// alpha.
        /// </summary>
        static Color AvecValeurDAuteur(Color source, Color palette)
        {
            // The authored colour's brightest channel scales the palette colour; e.g. source max
            // 0.6 and palette (1, 0.5, 0) give (0.6, 0.3, 0), with the source alpha.
            float valeur = Mathf.Max(0f, Mathf.Max(source.r, Mathf.Max(source.g, source.b)));
            return new Color(palette.r * valeur, palette.g * valeur, palette.b * valeur, source.a);
        }

        static public void Peindre(GameObject instance, JeuDeCouleurs jeu)
        {
            if (instance == null)
            {
                return;
            }
            // les aurores prennent leurs couleurs dans le matériau : leur
            // couleur de départ reste blanche
            MaterialPropertyBlock bloc = null;
            JeuDeCouleurs blanc = new JeuDeCouleurs
            {
                principale = Color.white,
                secondaire = Color.white,
                accent = Color.white
            };
            // Inactive children are included, so effects enabled later are already coloured.
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systemes.Length; ++i)
            {
                if (EstDEquipe(systemes[i].gameObject.name))
                {
                    continue;
                }
                ParticleSystem.MainModule main = systemes[i].main;
                // This must run before start colour is set: an aurora gets white start colours so
                // the material tint is not multiplied by the palette a second time.
                bool aurore = PoserLesCouleursDAurore(systemes[i], jeu, ref bloc);
                main.startColor = Recolorer(
                    main.startColor, Role(systemes[i].gameObject.name),
                    aurore ? blanc : jeu);
            }
            TrailRenderer[] traces =
                instance.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < traces.Length; ++i)
            {
                if (EstDEquipe(traces[i].gameObject.name))
                {
                    continue;
                }
                // Trails use their name's role like particle systems but have no aurora path.
                traces[i].colorGradient = Repeindre(
                    traces[i].colorGradient,
                    jeu.Couleur(Role(traces[i].gameObject.name)));
            }
        }

        /// <summary>
        /// L'alpha d'origine, le rvb choisi.
        /// </summary>
        static Color Rvb(Color origine, Color rvb)
        {
            return new Color(rvb.r, rvb.g, rvb.b, origine.a);
        }

        /// <summary>
        /// Un dégradé de même mode et de mêmes places, sa couleur remplacée
        /// partout : ses clés d'alpha restent.
        /// </summary>
        static Gradient Repeindre(Gradient g, Color c)
        {
            if (g == null)
            {
                return null;
            }
            GradientColorKey[] cles = g.colorKeys;
            for (int i = 0; i < cles.Length; ++i)
            {
                // Only RGB is replaced; key times and alpha keys are kept, and key colour alpha is
                // forced to 1.
                cles[i].color = new Color(c.r, c.g, c.b, 1f);
            }
            Gradient nouveau = new Gradient { mode = g.mode };
            nouveau.SetKeys(cles, g.alphaKeys);
            return nouveau;
        }
    }
}
