/*
 * Applies one requested visual variant to a single active TextMeshPro label for diagnostics, and
 * can read back what that label actually carries. The SOLVEDEX_F10_FORCE variable is read once and
 * cached; when it is empty nothing runs. Appliquer splits the instruction into state and site with
 * Decouper, resolves the site to exactly one label with Trouver (which compares each label's
 * hierarchy path built by Chemin), and dispatches the state through Poser to the style, colour,
 * material, shader-float or uv0.w helpers. It then stores the outcome in JournalDePose and yields
 * rest frames. EtatReellementPorte reuses the same site resolution and can also take the site from
 * the UI2F10Timing instruction.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2.Diagnostics
{
    /// <summary>SOLVEDEX_F10_FORCE — levier de diagnostic : pose une variante precise sur un libelle
    /// TMP designe par le suffixe de son chemin de hierarchie (consigne &lt;etat&gt;:&lt;site&gt;).
    /// Desarme : zero comportement. Arme : pose LA variante, journalise site/etat et ce qui a
    /// ete pose, puis laisse passer des frames de repos afin que la suite continue.
    /// Un chemin absent ou ambigu ne pose RIEN et le dit.</summary>
    public static class UI2F10Force
    {
        /// <summary>
        /// Expected value is &lt;etat&gt;:&lt;site&gt;, for example bold:Canvas/Menu/Titre; an
        /// absent or empty value leaves every member here disarmed.
        /// </summary>
        public const string ForceEnvironmentVariable = "SOLVEDEX_F10_FORCE";
        /// <summary>
        /// Number of idle frames Appliquer yields after a successful application; parsed by
        /// FramesDeRepos.
        /// </summary>
        public const string FramesEnvironmentVariable = "SOLVEDEX_F10_FORCE_FRAMES";

        public const string Tag = "UI2_F10_FORCE";

        public static readonly Color32 GoldText = new Color32(214, 173, 128, 255);
        /// <summary>
        /// Applied as the component colour by couleur-selection and as the vertex colour by the
        /// perimee-* variants.
        /// </summary>
        public static readonly Color32 GoldBright = new Color32(240, 217, 168, 255);

        /// <summary>
        /// Used whenever the frames variable is missing, not an integer or negative.
        /// </summary>
        private const int FramesParDefaut = 12;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Lue une fois depuis la variable d'environnement, puis figee pour la session.
        private static int arme = -1;
        /// <summary>
        /// Filled only by the Arme getter, so Consigne must go through Arme before this is
        /// meaningful.
        /// </summary>
        private static string consigne = string.Empty;
        /// <summary>
        /// Last outcome string, either a REFUS message or the report returned by Poser; overwritten
        /// on each Appliquer run.
        /// </summary>
        private static string journalDePose = string.Empty;

        /// <summary>
        /// Tri-state cache: -1 means the variable has not been read yet, 0 disarmed, 1 armed; the
        /// first access reads the environment and later accesses reuse that answer for the session.
        /// </summary>
        public static bool Arme
        {
            get
            {
                if (arme < 0)
                {
                    consigne = UI2Dev.ReadGuardedEnvironmentVariable(ForceEnvironmentVariable);
                    arme = string.IsNullOrEmpty(consigne) ? 0 : 1;
                }

                return arme == 1;
            }
        }

        /// <summary>
        /// Touching Arme first guarantees the cached instruction has been read before it is
        /// returned.
        /// </summary>
        public static string Consigne
        {
            get
            {
                _ = Arme;
                return consigne ?? string.Empty;
            }
        }

        public static string JournalDePose => journalDePose;

        /// <summary>
        /// Returning arme to -1 makes the next Arme access read the environment again.
        /// </summary>
        public static void ResetForTests()
        {
            arme = -1;
            consigne = string.Empty;
            journalDePose = string.Empty;
        }

        /// <summary>
        /// Unlike Arme, this reads the environment on every access; "-3" or "abc" both yield 12,
        /// while "0" is accepted and gives no rest at all.
        /// </summary>
        public static int FramesDeRepos
        {
            get
            {
                string raw = UI2Dev.ReadGuardedEnvironmentVariable(FramesEnvironmentVariable);
                return !string.IsNullOrEmpty(raw)
                    && int.TryParse(raw, NumberStyles.Integer, Inv, out int value)
                    && value >= 0
                        ? value
                        : FramesParDefaut;
            }
        }

        /// <summary>
        /// Coroutine meant to be driven by a MonoBehaviour; every refusal ends it at once without
        /// rest frames, while a success always ends with FramesDeRepos null yields.
        /// </summary>
        public static IEnumerator Appliquer()
        {
            if (!Arme)
            {
                yield break;
            }

            // Rejects instructions with no colon or an empty side, for example "bold" or ":Titre".
            if (!Decouper(Consigne, out string etat, out string site))
            {
                journalDePose = "REFUS consigne=" + Consigne + " (format attendu <etat>:<site>)";
                Debug.LogError("[BBBUI2] " + Tag + " " + journalDePose);
                yield break;
            }

            // Null covers both no match and several matches; in the ambiguous case Trouver has
            // already logged the count.
            TMP_Text cible = Trouver(site);
            if (cible == null)
            {
                journalDePose = "REFUS site=" + site + " introuvable parmi les libelles actifs";
                Debug.LogError("[BBBUI2] " + Tag + " " + journalDePose);
                yield break;
            }

            // An unknown state or a missing material or property still arrives here as a REFUS
            // string and is logged with Debug.Log, not as an error.
            journalDePose = Poser(cible, etat, site);
            Debug.Log("[BBBUI2] " + Tag + " " + journalDePose + " frame=" + Time.frameCount.ToString(Inv));

            // Une pause de frames pour laisser ensuite la scene se poursuivre.
            int repos = FramesDeRepos;
            // Each null yield waits one frame, so the default of 12 keeps the coroutine alive for
            // 12 frames after the change.
            for (int i = 0; i < repos; i++)
            {
                yield return null;
            }
        }

        // --- le meme site, lu inversement : etat EFFECTIF du libelle et de sa geometrie ---
        public static string EtatReellementPorte()
        {
            // Reads back the effective state of the targeted label; the site comes from the force
            // instruction when that is armed, otherwise from the second colon field of the timing
            // instruction, and an empty string means neither is armed.
            string site;
            if (Arme)
            {
                if (!Decouper(Consigne, out _, out site))
                {
                    return "consigne illisible";
                }
            }
            else if (UI2F10Timing.Arme)
            {
                // For a timing instruction such as echelle:Titre:1.2 the site is the middle field
                // "Titre"; fewer than two fields is reported as unreadable.
                string[] morceaux = UI2F10Timing.Consigne.Split(':');
                if (morceaux.Length < 2)
                {
                    return "consigne de timing illisible";
                }
                site = morceaux[1].Trim();
            }
            else
            {
                return string.Empty;
            }

            TMP_Text cible = Trouver(site);
            if (cible == null)
            {
                return "site introuvable au declic";
            }

            // textInfo reflects the last mesh generation; no rebuild is forced here, so the values
            // describe what is currently rendered.
            TMP_TextInfo info = cible.textInfo;
            StringBuilder etat = new StringBuilder(160);
            etat.Append("consigne=").Append(Consigne);
            etat.Append(" site=").Append(site);
            etat.Append(" texte=").Append(cible.text);
            etat.Append(" pt=").Append(cible.fontSize.ToString("0.###", Inv));
            etat.Append(" style=").Append(cible.fontStyle.ToString());
            etat.Append(" couleurComposant=").Append(((Color32)((Graphic)cible).color).ToString());
            etat.Append(" materiau=").Append(cible.fontSharedMaterial == null ? "(null)" : cible.fontSharedMaterial.name);

            // Empty text, or a label whose mesh has not been generated, stops the report after the
            // component-level fields.
            if (info == null || info.characterCount == 0)
            {
                etat.Append(" AUCUN CARACTERE RENDU");
                return etat.ToString();
            }

            // Finds the first glyph that actually produces geometry; spaces and other invisible
            // characters are skipped.
            int premier = -1;
            for (int i = 0; i < info.characterCount; i++)
            {
                if (info.characterInfo[i].isVisible)
                {
                    premier = i;
                    break;
                }
            }

            if (premier < 0)
            {
                etat.Append(" AUCUN CARACTERE VISIBLE");
                return etat.ToString();
            }

            // Vertex data lives in the mesh of the glyph's material reference, and each visible
            // glyph's quad starts at vertexIndex.
            TMP_CharacterInfo c = info.characterInfo[premier];
            TMP_MeshInfo mesh = info.meshInfo[c.materialReferenceIndex];
            int v = c.vertexIndex;
            etat.Append(" car=").Append(c.character);
            etat.Append(" scale=").Append(c.scale.ToString("R", Inv));
            etat.Append(" uv0w=").Append(mesh.uvs0[v].w.ToString("R", Inv));
            // Normalises uv0.w by point size, with size clamped to 0.0001 so a zero size cannot
            // divide by zero; for example w 0.9 at 36 pt gives 0.025.
            etat.Append(" uv0wParPt=").Append((mesh.uvs0[v].w / Mathf.Max(0.0001f, cible.fontSize)).ToString("R", Inv));
            etat.Append(" couleurSommet=").Append(((Color32)mesh.colors32[v]).ToString());
            etat.Append(" lossyScale=").Append(cible.transform.lossyScale.ToString("R"));
            return etat.ToString();
        }

        /// <summary>
        /// Splits at the first colon only, so any further colons stay in the site; both parts are
        /// trimmed and must be non-empty.
        /// </summary>
        private static bool Decouper(string c, out string etat, out string site)
        {
            etat = null;
            site = null;
            if (string.IsNullOrEmpty(c))
            {
                return false;
            }

            int deux = c.IndexOf(':');
            // A colon at position 0 means an empty state and a final colon means an empty site, so
            // both are refused before any substring is taken.
            if (deux <= 0 || deux >= c.Length - 1)
            {
                return false;
            }

            etat = c.Substring(0, deux).Trim();
            site = c.Substring(deux + 1).Trim();
            // Catches whitespace-only parts such as " :Titre", which pass the index check but trim
            // to empty.
            return etat.Length > 0 && site.Length > 0;
        }

        // Resolution du site par suffixe du chemin de hierarchie COMPLET parmi les libelles
        // actifs : un site ambigu (plusieurs libelles) ne renvoie rien.
        internal static TMP_Text Trouver(string site)
        {
            // Inactive objects are excluded by the search itself; the sort mode None leaves the
            // order unspecified, which is why a single match is required.
            TMP_Text[] tous = UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            TMP_Text trouve = null;
            int compte = 0;
            for (int i = 0; i < tous.Length; i++)
            {
                TMP_Text t = tous[i];
                // isActiveAndEnabled also drops labels whose component is disabled on an active
                // object.
                if (t == null || !t.isActiveAndEnabled)
                {
                    continue;
                }

                // Plain ordinal suffix test on the full path, so a site "Titre" also matches
                // ".../SousTitre"; including a leading "/" anchors it on a name boundary.
                if (Chemin(t).EndsWith(site, StringComparison.Ordinal))
                {
                    compte++;
                    if (trouve == null)
                    {
                        trouve = t;
                    }
                }
            }

            // Every match is counted, not just the first, so that an ambiguous site yields null
            // instead of whichever label the search returned first.
            if (compte > 1)
            {
                Debug.LogError("[BBBUI2] " + Tag + " site=" + site + " AMBIGU (" + compte.ToString(Inv) + " libelles) — le levier ne pose rien");
                return null;
            }

            return trouve;
        }

        /// <summary>
        /// Builds the slash-separated path from the root down, for example Canvas/Menu/Titre.
        /// </summary>
        private static string Chemin(Component c)
        {
            StringBuilder b = new StringBuilder(c.name);
            // Each ancestor name is prepended with a separator, which is why the loop walks upward
            // while the result reads downward.
            for (Transform t = c.transform.parent; t != null; t = t.parent)
            {
                b.Insert(0, '/');
                b.Insert(0, t.name);
            }

            return b.ToString();
        }

        /// <summary>
        /// Maps a state name to one variant and returns the report line that becomes JournalDePose;
        /// the uvw-* states only rescale uv0.w, while perimee-* states rescale it and also paint
        /// the vertices GoldBright.
        /// </summary>
        private static string Poser(TMP_Text t, string etat, string site)
        {
            switch (etat)
            {
                case "neutre":
                    // The neutral state changes nothing and only rebuilds the mesh, giving a
                    // control run for comparison.
                    t.ForceMeshUpdate(false, false);
                    return "etat=neutre site=" + site + " (temoin : rien pose)";

                case "bold":
                    // Bold is OR-ed into the existing flags, so italic or other styles already set
                    // are kept.
                    t.fontStyle = t.fontStyle | FontStyles.Bold;
                    t.ForceMeshUpdate(false, false);
                    return "etat=bold site=" + site + " style=" + t.fontStyle.ToString();

                case "couleur-selection":
                    ((Graphic)t).color = GoldBright;
                    t.ForceMeshUpdate(false, false);
                    return "etat=couleur-selection site=" + site + " couleur=" + ((Color32)((Graphic)t).color).ToString();

                case "materiau-encre":
                    return PoserMateriau(t, site, "TMP_Encre_Regular");

                case "dilate-005":
                    return PoserFloat(t, site, "_FaceDilate", 0.05f);

                case "weight-025":
                    return PoserFloat(t, site, "_WeightNormal", 0.25f);

                case "uvw-090":
                    return PoserUvw(t, site, 0.9f, false);

                case "uvw-096":
                    return PoserUvw(t, site, 0.96f, false);

                case "uvw-114":
                    return PoserUvw(t, site, 1.14f, false);

                case "uvw-116":
                    return PoserUvw(t, site, 1.1633f, false);

                case "uvw-120":
                    return PoserUvw(t, site, 1.2f, false);

                case "perimee-114":
                    return PoserUvw(t, site, 1.14f, true);

                case "perimee-116":
                    return PoserUvw(t, site, 1.1633f, true);

                default:
                    return "REFUS etat=" + etat + " inconnu";
            }
        }

        /// <summary>
        /// Resolves a material by name and assigns it as the label's shared font material, or
        /// returns a refusal when neither lookup finds it.
        /// </summary>
        private static string PoserMateriau(TMP_Text t, string site, string nom)
        {
            // Charge depuis Resources, sinon cherche parmi tous les materiaux charges (inactifs compris).
            Material m = Resources.Load<Material>("UI2/Materials/" + nom);
            if (m == null)
            {
                // Fallback scan over every loaded Material, including ones not referenced by the
                // scene; the first exact name match wins.
                Material[] tous = Resources.FindObjectsOfTypeAll<Material>();
                for (int i = 0; i < tous.Length && m == null; i++)
                {
                    if (tous[i] != null && tous[i].name == nom)
                    {
                        m = tous[i];
                    }
                }
            }

            if (m == null)
            {
                return "REFUS materiau=" + nom + " introuvable";
            }

            // Assigning the shared material affects this label's rendering; the name read back in
            // the report confirms what was actually set.
            t.fontSharedMaterial = m;
            t.ForceMeshUpdate(false, false);
            return "etat=materiau site=" + site + " materiau=" + t.fontSharedMaterial.name;
        }

        /// <summary>
        /// Adds delta to a float shader property of the label's material and reports the value
        /// before and after, for example _FaceDilate 0.1 becoming 0.15.
        /// </summary>
        private static string PoserFloat(TMP_Text t, string site, string prop, float delta)
        {
            // In TextMeshPro, fontMaterial gives this label its own material instance, so the
            // change does not go through the shared material.
            Material m = t.fontMaterial;
            if (m == null || !m.HasProperty(prop))
            {
                return "REFUS propriete=" + prop + " absente du materiau";
            }

            float avant = m.GetFloat(prop);
            m.SetFloat(prop, avant + delta);
            // Dilation and weight change how much room the glyphs need, so padding is recomputed
            // before the mesh is rebuilt.
            t.UpdateMeshPadding();
            t.ForceMeshUpdate(false, false);
            return "etat=" + prop + " site=" + site + " avant=" + avant.ToString("R", Inv) + " apres=" + m.GetFloat(prop).ToString("R", Inv);
        }

        // Multiplie uv0.w aux quatre sommets de chaque glyphe visible (et, au besoin, pose la
        // couleur GoldBright sur ces sommets), puis pousse les donnees de sommets vers le mesh.
        private static string PoserUvw(TMP_Text t, string site, float facteur, bool avecCouleur)
        {
            // Rebuilding first makes textInfo match the current text before its vertex arrays are
            // edited.
            t.ForceMeshUpdate(false, false);
            TMP_TextInfo info = t.textInfo;
            if (info == null || info.characterCount == 0)
            {
                return "REFUS site=" + site + " aucun caractere";
            }

            // NaN marks "not yet recorded", so only the first visible glyph's original uv0.w is
            // kept for the report.
            float before = float.NaN;
            int comptes = 0;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (!c.isVisible)
                {
                    continue;
                }

                TMP_MeshInfo mesh = info.meshInfo[c.materialReferenceIndex];
                // Each visible glyph owns four consecutive vertices starting at vertexIndex, and
                // all four are scaled.
                for (int v = c.vertexIndex; v < c.vertexIndex + 4; v++)
                {
                    Vector4 u = mesh.uvs0[v];
                    if (float.IsNaN(before))
                    {
                        before = u.w;
                    }

                    // Scaling keeps the sign of w; with factor 1.14 a w of 0.5 becomes 0.57 and
                    // -0.5 becomes -0.57.
                    u.w = Mathf.Sign(u.w) * Mathf.Abs(u.w) * facteur;
                    mesh.uvs0[v] = u;
                    if (avecCouleur)
                    {
                        mesh.colors32[v] = GoldBright;
                    }
                }

                comptes++;
            }

            // Only the streams actually edited are pushed back, so colours are uploaded only for
            // the perimee-* states.
            TMP_VertexDataUpdateFlags drapeaux = avecCouleur
                ? TMP_VertexDataUpdateFlags.Uv0 | TMP_VertexDataUpdateFlags.Colors32
                : TMP_VertexDataUpdateFlags.Uv0;
            t.UpdateVertexData(drapeaux);

            // uv0.w du premier glyphe visible apres pose.
            float apres = float.NaN;
            // Read back after the upload, so the report shows the value the mesh now carries
            // rather than the computed one.
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                if (c.isVisible)
                {
                    apres = info.meshInfo[c.materialReferenceIndex].uvs0[c.vertexIndex].w;
                    break;
                }
            }

            return "etat=uvw x" + facteur.ToString("0.####", Inv) + (avecCouleur ? "+goldBright" : string.Empty) +
                   " site=" + site + " caracteres=" + comptes.ToString(Inv) +
                   " uv0w avant=" + before.ToString("R", Inv) + " apres=" + apres.ToString("R", Inv);
        }
    }
}
