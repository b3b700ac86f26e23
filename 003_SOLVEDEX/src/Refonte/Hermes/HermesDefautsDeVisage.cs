/*
 * Reads the optional face_defaults object of a contract into eye, mouth, head-bottom and eye-ink
 * defaults, keeping each valid part and dropping unreadable ones, then applies them to a rig. Lire
 * returns null when the object is missing or yields nothing it keeps. PoserLAncreAsync measures
 * the baked body along the anchor's right axis to place the eye anchor. PoserLeMateriauDuVisage
 * clones the face material to tint it or enable the split-mouth keyword. PoserLAncre blocks on the
 * async path with no defer agent or timer.
 */
using System;
using System.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>Les défauts du visage (<c>face_defaults</c>) que livre le contrat.</summary>
    public sealed class HermesDefautsDeVisage
    {
        /// <summary>
        /// Lower bound for mouth y and head-bottom y, so either may sit slightly below the figure's
        /// base; eye y must stay within 0..1.
        /// </summary>
        public const float YMinimum = -0.05f;

        public Yeux yeux;
        public Color? encre;
        public bool? boucheAllumee;
        public EtatDeLaBouche etatBouche;
        public Vector2 bouche;
        public string regleBouche;
        public string raisonBoucheNulle;
        public BasDeTete basDeTete;

        /// <summary>
        /// True only when head_bottom parsed; without it, BouchePosee and BoucheNulle are false
        /// whatever the mouth state.
        /// </summary>
        public bool EstV5 => basDeTete != null;

        public bool BouchePosee => EstV5 && etatBouche == EtatDeLaBouche.Posee;

        public bool BoucheNulle => EstV5 && etatBouche == EtatDeLaBouche.Nulle;

        /// <summary>Sans objet <c>face_defaults</c>, c'est le contrat v4 : rien n'est lu.</summary>
        public static HermesDefautsDeVisage Lire(JObject contrat) => (contrat?["face_defaults"] as JObject) is { } obj ? LireObjet(obj) : null;

        /// <summary>
        /// Garde la part valide de l'objet : un défaut illisible est ignoré, sans condamner les
        /// autres. L'objet sans défaut lisible vaut donc absent, comme un contrat v4.
        /// </summary>
        private static HermesDefautsDeVisage LireObjet(JObject objet)
        {
            var defauts = new HermesDefautsDeVisage();
            // All five fields must be valid or the eyes are dropped together; ecart and taille
            // must be strictly positive, and relief must be a JSON boolean, not a string.
            if (objet["eyes_position"] is JObject occulte
                && Nombre(occulte["x"], 0f, 1f, out var x)
                && Nombre(occulte["y"], 0f, 1f, out var y)
                && Nombre(occulte["ecart"], 0f, 1f, out var ecart) && ecart > 0f
                && Nombre(occulte["taille"], 0f, 1f, out var taille) && taille > 0f
                && occulte["relief"]?.Type == JTokenType.Boolean)
            {
                defauts.yeux = new Yeux
                {
                    x = x, y = y, ecart = ecart, taille = taille,
                    relief = (bool)occulte["relief"], regle = Texte(occulte["regle"]),
                };
            }
            // A missing key gives a C# null and leaves the state Absente; an explicit JSON null
            // arrives as a token of type Null and is handled below.
            if (objet["mouth_position"] is { } bouche)
            {
                // « mouth_position = null » dit expressément qu'il n'y a pas de bouche posée. Un
                // autre type n'est pas cette phrase, c'est une erreur : la bouche reste absente.
                if (bouche.Type == JTokenType.Null)
                {
                    defauts.etatBouche = EtatDeLaBouche.Nulle;
                    defauts.raisonBoucheNulle = Texte(objet["mouth_position_raison"]);
                }
                else if (bouche is JObject occluse
                    && Nombre(occluse["x"], 0f, 1f, out x) && Nombre(occluse["y"], YMinimum, 1f, out y))
                {
                    defauts.etatBouche = EtatDeLaBouche.Posee;
                    defauts.bouche = new Vector2(x, y);
                    defauts.regleBouche = Texte(occluse["regle"]);
                }
            }
            // Only y is required; base and regle stay null when they are not strings.
            if (objet["head_bottom"] is JObject menton
                && Nombre(menton["y"], YMinimum, 1f, out y))
            {
                defauts.basDeTete = new BasDeTete { y = y, socle = Texte(menton["base"]), regle = Texte(menton["regle"]) };
            }
            // Une valeur autre que "on" ou "off" laisse l'interrupteur indécis.
            defauts.boucheAllumee = Texte(objet["mouth"]) switch
            {
                "on" => true,
                "off" => false,
                _ => (bool?)null,
            };
            // Each channel may reach 16, so values above 1 are kept as given, e.g. [2, 1, 0.5];
            // alpha is always 1.
            if ((objet["eye_ink"] as JObject)?["teinte"] is JArray teinte && teinte.Count == 3
                && Nombre(teinte[0], 0f, 16f, out var r)
                && Nombre(teinte[1], 0f, 16f, out var v)
                && Nombre(teinte[2], 0f, 16f, out var b))
            {
                defauts.encre = new Color(r, v, b, 1f);
            }
            // The mouth state and the on/off switch alone do not keep the object: it survives only
            // when eyes, ink or head bottom parsed.
            if (defauts.yeux == null && defauts.encre == null && defauts.basDeTete == null && !defauts.EstV5) return null;
            return defauts;
        }

        private static bool Nombre(JToken token, float min, float max, out float valeur)
        {
            valeur = 0f;
            // Only JSON numbers count, so a string such as "0.5" is refused; bounds are inclusive,
            // so 1.0 passes and 1.0001 fails, leaving valeur at 0.
            if (token == null || (token.Type != JTokenType.Float && token.Type != JTokenType.Integer)) return false;
            double v = (double)token;
            if (double.IsNaN(v) || double.IsInfinity(v) || v < min || v > max) return false;
            valeur = (float)v;
            return true;
        }

        private static string Texte(JToken token) =>
            token == null || token.Type != JTokenType.String ? null : (string)token;

        public static bool PoserLAncre(HermesDefautsDeVisage defauts,
            SkinnedMeshRenderer corps, HermesRuntimeCosmeticAssembly.FaceAnchorResult ancre,
            Action<string> journal)
        {
            // Blocks the caller until the async path completes.
            return PoserLAncreAsync(defauts, corps, ancre, journal, null, null).GetAwaiter().GetResult();
        }

        /// <summary>Place l'ancre des yeux d'après <c>eyes_position</c>, mesurée sur le corps cuit.</summary>
        /// <param name="corps">Le corps dont on mesure la largeur.</param>
        public static async Task<bool> PoserLAncreAsync(HermesDefautsDeVisage defauts,
            SkinnedMeshRenderer corps, HermesRuntimeCosmeticAssembly.FaceAnchorResult ancre,
            Action<string> journal, IDeferAgent agent, Action<string, double> mesurer)
        {
            var yeux = defauts?.yeux;
            // Without eyes, or with relief false, the anchor is left unchanged and false is
            // returned.
            if (yeux == null || !yeux.relief) return false;
            var tranches = new HermesWorkSlices(agent, mesurer);
            var mesh = new Mesh();
            try
            {
                // The current skinned pose is baked into a temporary mesh, destroyed in the
                // finally block even if measuring throws.
                corps.BakeMesh(mesh, true);
                var sommets = mesh.vertices;
                var monde = corps.transform.localToWorldMatrix;
                var droite = ancre.capRight;
                // Run through HermesWorkSlices under "defauts-yeux": each vertex is put in world
                // space and projected on capRight, x keeps the minimum and y the maximum.
                var d = await tranches.Calculer("defauts-yeux", () =>
                {
                    float gauche = float.PositiveInfinity, gch = float.NegativeInfinity;
                    foreach (var v in sommets)
                    {
                        float t = Vector3.Dot(monde.MultiplyPoint3x4(v), droite);
                        gauche = Mathf.Min(gauche, t);
                        gch = Mathf.Max(gch, t);
                    }
                    return new Vector2(gauche, gch);
                });
                // A width already set is kept; otherwise the measured extent is used, e.g.
                // projections from -0.4 to 0.6 give 1.0.
                if (ancre.figureWidth <= 0f) ancre.figureWidth = d.y - d.x;
                // x counts inward from the maximum edge: with maximum 0.6, width 1.0 and x 0.3,
                // the center lies at 0.3 along capRight.
                float centre = d.y - yeux.x * ancre.figureWidth;
                // Only the component along capRight is replaced; the other components of
                // centerWorld are kept, then y is overwritten.
                ancre.centerWorld += (centre - Vector3.Dot(ancre.centerWorld, ancre.capRight)) * ancre.capRight;
                // y is a fraction of height above minY, e.g. minY 0, figureHeight 2 and y 0.4 give
                // 0.8.
                ancre.centerWorld.y = ancre.minY + yeux.y * ancre.figureHeight;
                // taille is a fraction of width: with taille 0.1 and width 1.0, the diameter is
                // about 0.423 and fitRadius about 0.130.
                float diametre = yeux.taille * ancre.figureWidth / 0.23632f;
                ancre.fitRadius = diametre / 3.25f;
                ancre.faceWidthFromContract = true;
                ancre.achievedFraction = yeux.y;
                journal?.Invoke($"- Visage : eyes_position lu à la source ({yeux.regle}).");
                return true;
            }
            finally { HermesRuntimeCosmeticAssembly.DestroyObject(mesh); }
        }

        /// <summary>
        /// Pose sur le visage (et le modèle mort) un exemplaire du matériau, teint de l'encre du
        /// contrat ou ouvert à la bouche séparée ; null s'il n'y a rien à changer.
        /// </summary>
        public static Material PoserLeMateriauDuVisage(HermesDefautsDeVisage defauts,
            CreatureFaceController face, Renderer mort, string nom)
        {
            // Pure white ink counts as no tint.
            bool encre = defauts != null && defauts.encre.HasValue && !defauts.encre.Value.Equals(Color.white);
            bool paire = face != null && face.PossedeUneBoucheEtendue;
            // Nothing is changed when there is neither tint nor extended mouth.
            if (!encre && !paire) return null;
            // A new material instance leaves the source asset untouched; when both apply, the name
            // carries the ink suffix.
            var materiau = new Material(face.Renderer.sharedMaterial) { name = nom + (encre ? "_EncreDefaut" : "_VisageBouche") };
            if (encre) materiau.SetColor("_Color", defauts.encre.Value);
            if (paire) materiau.EnableKeyword("_VISAGE_BOUCHE_SEPAREE");
            // Face and corpse renderer share this one instance, so later changes reach both.
            face.Renderer.sharedMaterial = materiau;
            if (mort != null) mort.sharedMaterial = materiau;
            // Sets the current cell again and refreshes dead faces after the material swap.
            face.SetCell(face.CurrentCell);
            face.AppliquerAuxVisagesMorts();
            return materiau;
        }

        /// <summary>
        /// Eye position, spacing and size as fractions of the figure, validated by LireObjet.
        /// </summary>
        public sealed class Yeux
        {
            public float x;
            public float y;
            public float ecart;
            public float taille;
            public bool relief;
            public string regle;
        }

        public sealed class BasDeTete
        {
            public float y;
            public string socle;
            public string regle;
        }

        /// <summary>
        /// Absente when the key is missing or malformed, Nulle for an explicit null, Posee for
        /// valid coordinates.
        /// </summary>
        public enum EtatDeLaBouche
        {
            Absente = 0,
            Nulle = 1,
            Posee = 2,
        }
    }
}
