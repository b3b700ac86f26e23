/*
 * Rebuilds a live Unity object tree from a file that has already been read, working in a fixed
 * order: textures, then materials, then meshes, then the optional chassis, nodes, components,
 * component payloads, values, and finally activation. Later stages look objects up by index in the
 * lists built by earlier stages through Ressource, so the order of the stages matters. Slow copies
 * go through the host's HorsDuFil runner, and Point gives the host a chance to yield or cancel
 * between units of work. Everything created is collected in a Resultat, which destroys the partial
 * build when any stage throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using SOLVEDEX.Replays;
using Refonte.Hermes;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace SOLVEDEX.Assemblage.Fab2
{
    public static class FabRejeu
    {
        /// <summary>
        /// These are the options Rejouer uses. A texture format the device cannot upload becomes a
        /// blank RGBA32 texture holding only its metadata, and the replay does not fail.
        /// </summary>
        public static Options OptionsDuBinaire()
        {
            return new Options { TexturesNonTeleversablesEnMetadonnees = true };
        }

        /// <summary>
        /// Runs the async replay inline. These options set no Point, HorsDuFil or Abandon delegate,
        /// so every await inside finishes at once and the task is already complete on return. Any
        /// delegate that truly suspends would leave the task unfinished, and this method throws in
        /// that case.
        /// </summary>
        public static Resultat Rejouer(FabFichierLu f, FabDonneur donneur, HermesRuntimeDonorTemplate gabaritDeDonneur, FabContrats contrats, IList<Shader> shaders)
        {
            // If the task faulted, it still counts as completed. GetResult then rethrows the
            // original exception.
            Task<Resultat> t = RejouerAsync(f, donneur, gabaritDeDonneur, contrats, shaders, OptionsDuBinaire());
            if (!t.IsCompleted) throw new InvalidOperationException("rejeu : le rejeu synchrone n'a pas fini dans l'appel");
            return t.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns a fully built Resultat, which the caller now owns. On any failure, including
        /// cancellation, the partial result is disposed before the exception goes on.
        /// </summary>
        public static async Task<Resultat> RejouerAsync(FabFichierLu f, FabDonneur donneur, HermesRuntimeDonorTemplate gabaritDeDonneur, FabContrats contrats, IList<Shader> shaders, Options o)
        {
            if (o == null) throw new ArgumentNullException("o");
            Resultat r = new Resultat();
            try
            {
                await Remplir(r, f, donneur, gabaritDeDonneur, contrats, shaders, o);
                return r;
            }
            catch
            {
                // Destroys every object created so far, so a failed replay leaves no hidden
                // objects or assets behind.
                r.Dispose();
                throw;
            }
        }

        /// <summary>
        /// This is the yield and cancel checkpoint, called after each texture, material, mesh half,
        /// node batch and stage. The host's Point delegate runs first, then Abandon is polled. Any
        /// non-null reason cancels the replay with a message starting "rejeu-abandonne:".
        /// </summary>
        static async Task Point(Options o)
        {
            if (o.Point != null) await o.Point();
            if (o.Abandon != null)
            {
                string motif = o.Abandon();
                if (motif != null) throw new OperationCanceledException("rejeu-abandonne:" + motif);
            }
        }
        /// <summary>
        /// Hands work to the host's runner, which may run it elsewhere, under a label. With no
        /// runner, the work runs inline on the calling thread.
        /// </summary>
        static async Task HorsDuFil(Options o, string nom, Action travail)
        {
            if (o.HorsDuFil != null) await o.HorsDuFil(nom, travail);
            else travail();
        }
        static void Etape(Options o, string nom)
        {
            if (o.Etape != null) o.Etape(nom);
        }

        /// <summary>
        /// Only the three codes listed here are accepted. Any other byte fails the replay before a
        /// texture is allocated.
        /// </summary>
        static TextureFormat FormatDeTexture(byte format)
        {
            switch (format)
            {
                case 1: return TextureFormat.BC7;
                case 2: return TextureFormat.ASTC_4x4;
                case 3: return TextureFormat.ASTC_5x5;
                default: throw new InvalidOperationException("rejeu : format de texture " + format);
            }
        }

        static async Task Remplir(Resultat r, FabFichierLu f, FabDonneur donneur, HermesRuntimeDonorTemplate gabaritDeDonneur, FabContrats contrats, IList<Shader> shaders, Options o)
        {
            FabStructure s = f.Structure;
            // Only profile 1 instantiates the donor chassis and builds the inventory. Without it,
            // any node or component that must come from the donor is refused later.
            bool avecChassis = f.Entete.Profil == 1;

            Etape(o, "rejeu-textures");
            // Starts as true. It drops to false as soon as one texture is only a metadata
            // placeholder.
            r.TexturesTeleversees = true;
            foreach (FabTexture source in f.Textures)
            {
                bool lineaire = source.ColorSpace == 2;
                TextureFormat format = FormatDeTexture(source.Format);
                Texture2D texture;
                if (SystemInfo.SupportsTextureFormat(format))
                {
                    // The texture is created with its mip count but no pixel data. Its raw buffer
                    // is then filled directly from the file blocks.
                    texture = new Texture2D((int)source.Width, (int)source.Height, format, (int)source.MipCount, lineaire, true);
                    r.Textures.Add(texture);
                    NativeArray<byte> vue = texture.GetRawTextureData<byte>();
                    // The stored block size must equal the texture's own raw buffer size exactly,
                    // so the copy below can neither overrun nor leave bytes unfilled.
                    if (vue.Length != source.TailleDesBlocs)
                        throw new InvalidOperationException("rejeu : blocs de " + source.TailleDesBlocs + " octets pour une vue de " + vue.Length);
                    // The file's read state is entered around any work that touches its data. The
                    // finally block exits it even if the copy throws.
                    f.EntrerEnLecture();
                    try
                    {
                        await HorsDuFil(o, "rejeu-copie-texture", () =>
                        {
                            // Blocks already held in a managed array take priority. Otherwise the
                            // bytes are sliced from the file's native source, starting at Debut.
                            byte[] poses = source.BlocsPoses;
                            if (poses != null)
                            {
                                vue.CopyFrom(poses);
                                return;
                            }
                            NativeArray<byte>.Copy(source.Source, source.Debut, vue, 0, source.TailleDesBlocs);
                        });
                    }
                    finally
                    {
                        f.SortirDeLecture();
                    }
                    // Mipmaps are not recalculated, because the file supplies every level. A
                    // texture not marked Readable drops its CPU copy after upload.
                    texture.Apply(false, !source.Readable);
                }
                else if (o.TexturesNonTeleversablesEnMetadonnees)
                {
                    r.TexturesTeleversees = false;
                    // This placeholder keeps the size, mip count and sampler settings, but no
                    // pixels are uploaded. Materials can still bind it by index.
                    texture = new Texture2D((int)source.Width, (int)source.Height, TextureFormat.RGBA32, (int)source.MipCount, lineaire, true);
                    r.Textures.Add(texture);
                    texture.Apply(false, !source.Readable);
                }
                else throw new NotSupportedException("rejeu : format GPU non supporte par ce peripherique : " + format);

                // Sampler settings are applied on both paths, so a placeholder matches the real
                // texture except for its contents.
                texture.name = source.Nom;
                texture.filterMode = (FilterMode)source.Filter;
                texture.wrapModeU = (TextureWrapMode)source.WrapU;
                texture.wrapModeV = (TextureWrapMode)source.WrapV;
                texture.wrapModeW = (TextureWrapMode)source.WrapW;
                texture.anisoLevel = (int)source.Aniso;
                texture.mipMapBias = source.MipBias;
                await Point(o);
            }

            Etape(o, "rejeu-materiaux");
            // Shaders are matched by exact name. Null entries are skipped, and when names repeat,
            // the first shader in the list wins.
            Dictionary<string, Shader> parNom = new Dictionary<string, Shader>(StringComparer.Ordinal);
            if (shaders != null)
            {
                foreach (Shader candidat in shaders)
                    if (candidat != null && !parNom.ContainsKey(candidat.name)) parNom[candidat.name] = candidat;
            }
            foreach (FabMateriau materiau in s.Materiaux)
            {
                // The material stores indices into its shader contract. Tags, passes, keywords and
                // property names are all resolved through that contract.
                FabShader contrat = contrats.Shaders[(int)materiau.Shader];
                Shader shader;
                if (!parNom.TryGetValue(contrat.Nom, out shader))
                    throw new InvalidOperationException("rejeu : shader du contrat absent de la liste sérialisée : " + contrat.Nom);
                Material m = new Material(shader) { name = materiau.Nom };
                r.Materiaux.Add(m);
                m.renderQueue = materiau.Queue;
                m.globalIlluminationFlags = (MaterialGlobalIlluminationFlags)materiau.Gi;
                m.doubleSidedGI = materiau.DoubleSidedGi;
                m.enableInstancing = materiau.Instancing;
                foreach (FabTagDeMateriau tag in materiau.Tags)
                    m.SetOverrideTag(contrat.Tags[(int)tag.Tag].Nom, contrat.Tags[(int)tag.Tag].Valeurs[(int)tag.Valeur]);
                // Bit q of PassMask enables contract pass q. For example, a mask of 5 enables
                // passes 0 and 2 and disables pass 1.
                for (int q = 0; q < contrat.Passes.Count; q++)
                    m.SetShaderPassEnabled(contrat.Passes[q], ((int)materiau.PassMask & 1 << q) != 0);
                foreach (uint motCle in materiau.Keywords)
                    m.EnableKeyword(new LocalKeyword(shader, contrat.MotsCles[(int)motCle]));
                foreach (FabProprieteFloat p in materiau.Floats)
                    m.SetFloat(contrat.Proprietes[(int)p.Prop].Nom, p.Valeur);
                foreach (FabProprieteInt p in materiau.Ints)
                    m.SetInteger(contrat.Proprietes[(int)p.Prop].Nom, p.Valeur);
                foreach (FabPropriete4 p in materiau.Colors)
                    m.SetColor(contrat.Proprietes[(int)p.Prop].Nom, new Color(p.Valeur[0], p.Valeur[1], p.Valeur[2], p.Valeur[3]));
                foreach (FabPropriete4 p in materiau.Vectors)
                    m.SetVector(contrat.Proprietes[(int)p.Prop].Nom, new Vector4(p.Valeur[0], p.Valeur[1], p.Valeur[2], p.Valeur[3]));
                foreach (FabProprieteTexture p in materiau.Textures)
                {
                    string nom = contrat.Proprietes[(int)p.Prop].Nom;
                    // Texture references resolve against r.Textures, which is why textures are
                    // built before materials. Scale and offset are applied after the texture is
                    // bound.
                    m.SetTexture(nom, Ressource(r, donneur, p.Ref) as Texture);
                    m.SetTextureScale(nom, new Vector2(p.Scale[0], p.Scale[1]));
                    m.SetTextureOffset(nom, new Vector2(p.Offset[0], p.Offset[1]));
                }
                await Point(o);
            }

            Etape(o, "rejeu-maillages");
            foreach (FabMaillage lu in f.Maillages)
            {
                Preparation prep = null;
                try
                {
                    f.EntrerEnLecture();
                    try
                    {
                        // Vertex and index arrays are prepared inside the file's read state and
                        // through the host runner. The Mesh itself is created and filled
                        // afterwards, on the calling thread.
                        await HorsDuFil(o, "rejeu-preparation-maillage", () => { prep = Preparer(lu); });
                    }
                    finally
                    {
                        f.SortirDeLecture();
                    }
                    Mesh mesh = new Mesh { name = lu.Nom };
                    // Index format 1 selects 16-bit indices, and every other value selects 32-bit.
                    // PoserLesIndicesEtLaPeau reads this back from the mesh.
                    mesh.indexFormat = lu.IndexFormat == 1 ? IndexFormat.UInt16 : IndexFormat.UInt32;
                    r.Maillages.Add(mesh);
                    PoserLesSommets(mesh, prep);
                    await Point(o);
                    PoserLesIndicesEtLaPeau(mesh, lu, prep);
                    await Point(o);
                }
                finally
                {
                    // Native buffers are freed whether or not filling the mesh succeeded. The Mesh
                    // already holds its own copy of the data.
                    if (prep != null) prep.Dispose();
                }
            }

            Etape(o, "rejeu-chassis");
            Dictionary<string, UnityEngine.Object> inventaire = null;
            if (avecChassis)
            {
                // The holder is created inactive, before the chassis is instantiated under it, so
                // no chassis object becomes active while the build is still in progress. Without a
                // parent, it is hidden and excluded from saving. Nothing in this method
                // reactivates the holder, so the caller decides when the result goes live.
                r.Porteur = new GameObject(string.IsNullOrEmpty(o.NomDuPorteur) ? "~FabRejeu" : o.NomDuPorteur);
                if (o.Parent == null) r.Porteur.hideFlags = HideFlags.HideAndDontSave;
                r.Porteur.SetActive(false);
                if (o.Parent != null) r.Porteur.transform.SetParent(o.Parent, false);
                GameObject chassis = gabaritDeDonneur.InstantiateChassis(r.Porteur.transform);
                await Point(o);
                // The inventory keys every transform, GameObject and component under the chassis
                // root. Donor nodes and components are matched against it through their Cle.
                inventaire = Inventaire(chassis.transform);
            }

            Etape(o, "rejeu-noeuds");
            int n = s.Noeuds.Count;
            r.Noeuds = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                FabNoeud noeud = s.Noeuds[i];
                // OriginKind 1 reuses an existing chassis transform, found by key in the
                // inventory. Every other node gets a fresh GameObject.
                if (noeud.OriginKind == 1)
                {
                    UnityEngine.Object trouve;
                    if (inventaire == null || !inventaire.TryGetValue(donneur.Noeuds[(int)noeud.Origin].Cle, out trouve))
                        throw new InvalidOperationException("rejeu : nœud du donneur absent");
                    r.Noeuds[i] = (Transform)trouve;
                }
                else
                {
                    GameObject go = new GameObject(noeud.Nom);
                    if (noeud.Parent < 0)
                    {
                        // Roots start inactive and are listed in Racines. This keeps their
                        // subtrees dormant until the activation stage, and it lets Dispose destroy
                        // them when there is no holder.
                        go.SetActive(false);
                        r.Racines.Add(go);
                        go.transform.SetParent(r.Porteur != null ? r.Porteur.transform : o.Parent, false);
                    }
                    else go.transform.SetParent(r.Porteur != null ? r.Porteur.transform : null, false);
                    r.Noeuds[i] = go.transform;
                }
            }
            // Parenting starts only after every node exists, because a node's parent index can
            // point forward in the array.
            for (int i = 0; i < n; i++)
                if (s.Noeuds[i].Parent >= 0) r.Noeuds[i].SetParent(r.Noeuds[s.Noeuds[i].Parent], false);
            // Sibling indices are set only after all parenting is done. A later SetParent would
            // append a child and shift the siblings placed before it.
            for (int i = 0; i < n; i++)
                if (s.Noeuds[i].Parent >= 0) r.Noeuds[i].SetSiblingIndex((int)s.Noeuds[i].Sibling);
            // Donor nodes and components that the file marks as removed are destroyed at once, so
            // that they do not appear in the component check below.
            foreach (uint retire in s.NoeudsRetires)
            {
                UnityEngine.Object trouve;
                if (inventaire == null || !inventaire.TryGetValue(donneur.Noeuds[(int)retire].Cle, out trouve))
                    throw new InvalidOperationException("rejeu : nœud à retirer absent");
                UnityEngine.Object.DestroyImmediate(((Transform)trouve).gameObject);
            }
            foreach (uint retire in s.ComposantsRetires)
            {
                UnityEngine.Object trouve;
                if (inventaire == null || !inventaire.TryGetValue(donneur.Composants[(int)retire].Cle, out trouve))
                    throw new InvalidOperationException("rejeu : composant à retirer absent");
                UnityEngine.Object.DestroyImmediate(trouve);
            }
            // Node 0 is taken as the root of the result.
            r.Racine = r.Noeuds[0];
            await Point(o);

            Etape(o, "rejeu-composants");
            r.Composants = new Component[n][];
            for (int i = 0; i < n; i++)
            {
                FabNoeud noeud = s.Noeuds[i];
                // Slot 0 of every node's component list is always its Transform. Only slots from 1
                // onward are looked up in the registry.
                r.Composants[i] = new Component[noeud.Composants.Count];
                for (int j = 0; j < noeud.Composants.Count; j++)
                {
                    FabComposant c = noeud.Composants[j];
                    if (j == 0)
                    {
                        r.Composants[i][0] = r.Noeuds[i];
                        continue;
                    }
                    FabTypeDuRegistre type = FabRegistre.ParId((int)c.Type);
                    if (type == null) throw new InvalidOperationException("rejeu : type inconnu " + c.Type);
                    if (c.OriginKind == 1)
                    {
                        UnityEngine.Object trouve;
                        if (inventaire == null || !inventaire.TryGetValue(donneur.Composants[(int)c.Origin].Cle, out trouve))
                            throw new InvalidOperationException("rejeu : composant du donneur absent");
                        r.Composants[i][j] = (Component)trouve;
                    }
                    else if (c.OriginKind == 2)
                    {
                        UnityEngine.Object trouve;
                        if (inventaire == null || !inventaire.TryGetValue(donneur.Composants[(int)c.Origin].Cle, out trouve))
                            throw new InvalidOperationException("rejeu : source de substitution absente");
                        Component ancien = (Component)trouve;
                        string json = JsonUtility.ToJson(ancien);
                        UnityEngine.Object.DestroyImmediate(ancien);
                        Component nouveau = r.Noeuds[i].gameObject.AddComponent(type.Type);
                        JsonUtility.FromJsonOverwrite(json, nouveau);
                        r.Composants[i][j] = nouveau;
                    }
                    else r.Composants[i][j] = r.Noeuds[i].gameObject.AddComponent(type.Type);
                    // A null from AddComponent fails the replay and names the registry type.
                    if (r.Composants[i][j] == null) throw new InvalidOperationException("rejeu : composant non ajouté " + type.Nom);
                }
                await Point(o);
            }
            // Each node's components must match the recorded list in both count and order. Any
            // extra component, missing component or swapped position stops the replay, because
            // payloads and references address components by position.
            for (int i = 0; i < n; i++)
            {
                Component[] presents = r.Noeuds[i].GetComponents<Component>();
                if (presents.Length != r.Composants[i].Length)
                    throw new InvalidOperationException("rejeu : composants de " + r.Noeuds[i].name + " : " + presents.Length + " au lieu de " + r.Composants[i].Length);
                for (int j = 0; j < presents.Length; j++)
                    if (presents[j] != r.Composants[i][j])
                        throw new InvalidOperationException("rejeu : ordre des composants de " + r.Noeuds[i].name);
            }

            Etape(o, "rejeu-charges");
            // Prepared payloads are keyed by (node index, component index). Appliquer's default
            // branch looks them up with the same pair.
            Dictionary<(int, int), FabChargeDuMoteur.Preparee> charges = new Dictionary<(int, int), FabChargeDuMoteur.Preparee>();
            await HorsDuFil(o, "rejeu-charges", () =>
            {
                for (int i = 0; i < n; i++)
                {
                    FabNoeud noeud = s.Noeuds[i];
                    for (int j = 1; j < noeud.Composants.Count; j++)
                    {
                        FabComposant c = noeud.Composants[j];
                        // Only types from 100 up with a non-zero Mode are prepared. A component
                        // that reaches Appliquer's default branch with a non-zero Mode and a type
                        // under 100, other than 1 to 6, finds no entry and is refused.
                        if (c.Type >= 100u && c.Mode != 0) charges[(i, j)] = PreparerLaCharge(f, contrats, i, j, c);
                    }
                }
            });
            await Point(o);

            Etape(o, "rejeu-valeurs");
            for (int i = 0; i < n; i++)
            {
                FabNoeud noeud = s.Noeuds[i];
                GameObject go = r.Noeuds[i].gameObject;
                go.name = noeud.Nom;
                go.layer = (int)noeud.Layer;
                // With a donor, the tag comes from the donor's labels. Otherwise it comes from the
                // "tags" list of the contract's donor section. The tag is written only when it
                // differs.
                string etiquette = donneur != null ? donneur.Etiquettes[(int)noeud.Tag] : contrats.Donneur["tags"][(int)noeud.Tag].Chaine;
                if (go.tag != etiquette) go.tag = etiquette;
                r.Noeuds[i].localPosition = new Vector3(noeud.Position[0], noeud.Position[1], noeud.Position[2]);
                r.Noeuds[i].localRotation = new Quaternion(noeud.Rotation[0], noeud.Rotation[1], noeud.Rotation[2], noeud.Rotation[3]);
                r.Noeuds[i].localScale = new Vector3(noeud.Scale[0], noeud.Scale[1], noeud.Scale[2]);
            }
            await Point(o);
            for (int i = 0; i < n; i++)
            {
                FabNoeud noeud = s.Noeuds[i];
                for (int j = 1; j < noeud.Composants.Count; j++)
                    Appliquer(r, donneur, charges, i, j, noeud.Composants[j], r.Composants[i][j]);
                await Point(o);
            }

            Etape(o, "rejeu-activation");
            // Activation runs last, so components are configured before any object becomes active.
            // Nodes under the inactive holder still stay inactive in the hierarchy.
            for (int i = 0; i < n; i++)
                r.Noeuds[i].gameObject.SetActive(s.Noeuds[i].Active);
            await Point(o);
        }

        /// <summary>
        /// Needs the component type in the contract, with its field list. Otherwise it refuses with
        /// "charge_illisible". The pre-parsed value is optional and stays null when there is no
        /// entry for (i, j).
        /// </summary>
        static FabChargeDuMoteur.Preparee PreparerLaCharge(FabFichierLu f, FabContrats contrats, int i, int j, FabComposant c)
        {
            FabTypeDeComposant type;
            if (contrats == null || !contrats.Types.TryGetValue((long)c.Type, out type) || type.Champs == null)
                throw new FabRefusDeRejeu("charge_illisible", "type hors contrat " + c.Type.ToString(CultureInfo.InvariantCulture));
            FabJsonValeur analysee;
            f.ChargesAnalysees.TryGetValue((i, j), out analysee);
            return FabChargeDuMoteur.Preparer(f.Charges[(int)c.Payload], type.Champs, analysee);
        }

        static void Appliquer(Resultat r, FabDonneur donneur, Dictionary<(int, int), FabChargeDuMoteur.Preparee> charges, int i, int j, FabComposant c, Component cible)
        {
            // Enabled value 2 leaves the component's enabled state as it is. A value of 1 enables
            // it, and any other value disables it.
            if (c.Enabled != 2)
            {
                bool actif = c.Enabled == 1;
                Behaviour comportement = cible as Behaviour;
                if (comportement != null) comportement.enabled = actif;
                Renderer rendu = cible as Renderer;
                if (rendu != null) rendu.enabled = actif;
                Collider2D collisionneur = cible as Collider2D;
                if (collisionneur != null) collisionneur.enabled = actif;
            }

            switch (c.Type)
            {
                case 1:
                {
                    SkinnedMeshRenderer peau = (SkinnedMeshRenderer)cible;
                    AppliquerUnRendu(r, donneur, c.Rendu, peau);
                    peau.sharedMesh = Ressource(r, donneur, c.Mesh) as Mesh;
                    // A stored quality of 3 maps to Bone4, because SkinQuality's values are 0, 1,
                    // 2 and 4. Other values are cast directly.
                    peau.quality = c.Quality != 3 ? (SkinQuality)c.Quality : SkinQuality.Bone4;
                    peau.updateWhenOffscreen = c.UpdateWhenOffscreen;
                    peau.skinnedMotionVectors = c.SkinnedMotionVectors;
                    peau.rootBone = Ressource(r, donneur, c.RootBone) as Transform;
                    // Each bone reference is resolved separately. A reference that does not
                    // resolve to a Transform leaves a null slot.
                    Transform[] os = new Transform[c.Bones.Count];
                    for (int k = 0; k < os.Length; k++) os[k] = Ressource(r, donneur, c.Bones[k]) as Transform;
                    peau.bones = os;
                    // Bounds are stored as a centre and half-extents, so the size is doubled. For
                    // example, half-extents of (1, 2, 0.5) give a size of (2, 4, 1).
                    peau.localBounds = new Bounds(new Vector3(c.LocalBounds[0], c.LocalBounds[1], c.LocalBounds[2]), 2 * new Vector3(c.LocalBounds[3], c.LocalBounds[4], c.LocalBounds[5]));
                    return;
                }
                case 2:
                    AppliquerUnRendu(r, donneur, c.Rendu, (Renderer)cible);
                    return;
                case 3:
                    ((MeshFilter)cible).sharedMesh = Ressource(r, donneur, c.Mesh) as Mesh;
                    return;
                case 4:
                {
                    Animator animateur = (Animator)cible;
                    animateur.runtimeAnimatorController = Ressource(r, donneur, c.Controller) as RuntimeAnimatorController;
                    animateur.avatar = Ressource(r, donneur, c.Avatar) as Avatar;
                    animateur.cullingMode = (AnimatorCullingMode)c.Culling;
                    animateur.updateMode = (AnimatorUpdateMode)c.Update;
                    // Flags is a bit field. Bit 0 is root motion and bit 6 is
                    // layersAffectMassCenter. For example, Flags = 5 turns on root motion and
                    // writeDefaultValuesOnDisable only.
                    animateur.applyRootMotion = (c.Flags & 1) != 0;
                    animateur.keepAnimatorStateOnDisable = (c.Flags & 2) != 0;
                    animateur.writeDefaultValuesOnDisable = (c.Flags & 4) != 0;
                    animateur.stabilizeFeet = (c.Flags & 8) != 0;
                    animateur.logWarnings = (c.Flags & 16) != 0;
                    animateur.fireEvents = (c.Flags & 32) != 0;
                    animateur.layersAffectMassCenter = (c.Flags & 64) != 0;
                    animateur.speed = c.Speed;
                    animateur.feetPivotActive = c.FeetPivot;
                    return;
                }
                case 5:
                {
                    CircleCollider2D cercle = (CircleCollider2D)cible;
                    cercle.radius = c.Radius;
                    cercle.offset = new Vector2(c.Offset[0], c.Offset[1]);
                    return;
                }
                case 6:
                    ((Rigidbody2D)cible).linearDamping = c.LinearDamping;
                    return;
                default:
                {
                    // Mode 0 means the component has no payload, so its defaults from AddComponent
                    // or the donor stay as they are.
                    if (c.Mode == 0) return;
                    FabChargeDuMoteur.Preparee charge;
                    if (charges == null || !charges.TryGetValue((i, j), out charge))
                        throw new FabRefusDeRejeu("charge_illisible", "charge non préparée c:" + i.ToString(CultureInfo.InvariantCulture) + ":" + j.ToString(CultureInfo.InvariantCulture));
                    // Every reference string in the payload is parsed and resolved to an object in
                    // this result. It is then replaced by that object's instance ID, or by "0" for
                    // null, before the JSON is written onto the component.
                    JsonUtility.FromJsonOverwrite(charge.Remplir(x => IdDe(Ressource(r, donneur, LireLaReference(x)))), cible);
                    return;
                }
            }
        }

        static void AppliquerUnRendu(Resultat r, FabDonneur donneur, FabRendu d, Renderer rd)
        {
            // The materials array keeps its slot count. Slots that do not resolve to a Material
            // stay null.
            Material[] materiaux = new Material[d.Materials.Count];
            for (int i = 0; i < materiaux.Length; i++)
                materiaux[i] = Ressource(r, donneur, d.Materials[i]) as Material;
            rd.sharedMaterials = materiaux;
            rd.shadowCastingMode = (ShadowCastingMode)d.ShadowCasting;
            rd.receiveShadows = d.ReceiveShadows;
            // A stored value of 3 maps to CustomProvided, because LightProbeUsage's values are 0,
            // 1, 2 and 4.
            rd.lightProbeUsage = d.LightProbeUsage != 3 ? (LightProbeUsage)d.LightProbeUsage : LightProbeUsage.CustomProvided;
            rd.reflectionProbeUsage = (ReflectionProbeUsage)d.ReflectionProbeUsage;
            rd.motionVectorGenerationMode = (MotionVectorGenerationMode)d.MotionVectors;
            rd.allowOcclusionWhenDynamic = d.DynamicOcclusion;
            rd.renderingLayerMask = d.RenderingLayerMask;
            rd.sortingOrder = d.SortingOrder;
            rd.rendererPriority = d.RendererPriority;
            rd.probeAnchor = Ressource(r, donneur, d.ProbeAnchor) as Transform;
        }

        /// <summary>
        /// Accepts "c:A:B" for components, or "kind:A" for the other kinds. NumberStyles.None
        /// rejects signs, spaces and decimals. For example, "c:3:1" resolves to Composants[3][1],
        /// "mesh:0" to Maillages[0], and "c:3" is refused.
        /// </summary>
        static FabRef LireLaReference(string texte)
        {
            string[] parties = texte.Split(':', StringSplitOptions.None);
            uint a = 0u;
            uint b = 0u;
            bool lisible;
            if (parties.Length == 3 && parties[0] == "c")
                lisible = uint.TryParse(parties[1], NumberStyles.None, CultureInfo.InvariantCulture, out a)
                    && uint.TryParse(parties[2], NumberStyles.None, CultureInfo.InvariantCulture, out b);
            else
                lisible = parties.Length == 2 && parties[0] != "c"
                    && uint.TryParse(parties[1], NumberStyles.None, CultureInfo.InvariantCulture, out a);
            if (!lisible) throw new FabRefusDeRejeu("charge_illisible", "référence " + texte);

            switch (parties[0])
            {
                case "go": return new FabRef(1u, a, 0u);
                case "c": return new FabRef(2u, a, b);
                case "mesh": return new FabRef(3u, a, 0u);
                case "mat": return new FabRef(4u, a, 0u);
                case "tex": return new FabRef(5u, a, 0u);
                case "ext": return new FabRef(6u, a, 0u);
                default: throw new FabRefusDeRejeu("charge_illisible", "référence " + texte);
            }
        }

        static string IdDe(UnityEngine.Object o)
        {
            // Null objects encode as "0", which is the value the payload receives for an empty
            // reference.
            if (o == null) return "0";
            return o.GetInstanceID().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Kinds 1 to 5 index directly into the lists and arrays of this result, so a reference is
        /// valid only once its stage has filled them. Kind 6 needs a donor and returns its external
        /// object.
        /// </summary>
        public static UnityEngine.Object Ressource(Resultat r, FabDonneur donneur, FabRef x)
        {
            switch (x.Kind)
            {
                case 0: return null;
                case 1: return r.Noeuds[(int)x.A].gameObject;
                case 2: return r.Composants[(int)x.A][(int)x.B];
                case 3: return r.Maillages[(int)x.A];
                case 4: return r.Materiaux[(int)x.A];
                case 5: return r.Textures[(int)x.A];
                case 6:
                    if (donneur == null) throw new InvalidOperationException("rejeu : référence externe sans donneur");
                    return donneur.Externes[(int)x.A].Objet;
                default:
                    throw new InvalidOperationException("rejeu : sorte de référence " + x.Kind);
            }
        }

        /// <summary>
        /// Every transform under the root, inactive ones included, is keyed by its path. Its
        /// GameObject is keyed by the path plus "|go", and each component by the path, its full
        /// type name and its rank among components of that type. For example, two BoxColliders on
        /// one node get ranks 0 and 1.
        /// </summary>
        public static Dictionary<string, UnityEngine.Object> Inventaire(Transform racine)
        {
            Dictionary<string, UnityEngine.Object> inventaire = new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
            foreach (Transform t in racine.GetComponentsInChildren<Transform>(true))
            {
                string chemin = HermesFabricationGardee.Chemin(t, racine);
                inventaire[chemin] = t;
                inventaire[chemin + "|go"] = t.gameObject;
                Dictionary<Type, int> rangs = new Dictionary<Type, int>();
                foreach (Component c in t.GetComponents<Component>())
                {
                    // Missing-script entries come back as null and are skipped, so they do not use
                    // up a rank. Transforms are skipped because the bare path already maps to
                    // them.
                    if (c == null || c is Transform) continue;
                    int rang;
                    rangs.TryGetValue(c.GetType(), out rang);
                    rangs[c.GetType()] = rang + 1;
                    inventaire[chemin + "|" + c.GetType().FullName + "|" + rang.ToString(CultureInfo.InvariantCulture)] = c;
                }
            }
            return inventaire;
        }

        /// <summary>
        /// Holds the persistent native buffers for one mesh. For each UV channel, at most one of
        /// the four dimension arrays is filled. Poses is a managed array and is not freed by
        /// Dispose.
        /// </summary>
        public sealed class Preparation : IDisposable
        {
            public NativeArray<Vector3> Positions;
            public NativeArray<Vector3> Normales;
            public NativeArray<Vector4> Tangentes;
            public NativeArray<Color32> Couleurs32;
            public NativeArray<Color> Couleurs;
            public readonly NativeArray<float>[] Uv1 = new NativeArray<float>[8];
            public readonly NativeArray<Vector2>[] Uv2 = new NativeArray<Vector2>[8];
            public readonly NativeArray<Vector3>[] Uv3 = new NativeArray<Vector3>[8];
            public readonly NativeArray<Vector4>[] Uv4 = new NativeArray<Vector4>[8];
            public NativeArray<ushort> Indices16;
            public NativeArray<uint> Indices32;
            public NativeArray<byte> OsParSommet;
            public NativeArray<BoneWeight1> Poids;
            public Matrix4x4[] Poses;

            /// <summary>
            /// Frees only the buffers that were created and resets them to default. A second
            /// Dispose, or a Dispose after a partial fill, therefore does nothing more.
            /// </summary>
            public void Dispose()
            {
                Liberer(ref Positions); Liberer(ref Normales); Liberer(ref Tangentes);
                Liberer(ref Couleurs32); Liberer(ref Couleurs);
                for (int i = 0; i < 8; i++) { Liberer(ref Uv1[i]); Liberer(ref Uv2[i]); Liberer(ref Uv3[i]); Liberer(ref Uv4[i]); }
                Liberer(ref Indices16); Liberer(ref Indices32); Liberer(ref OsParSommet); Liberer(ref Poids);
            }

            static void Liberer<T>(ref NativeArray<T> a) where T : struct
            {
                if (a.IsCreated) a.Dispose();
                a = default(NativeArray<T>);
            }
        }

        /// <summary>
        /// Builds a single mesh synchronously, outside any replay. The prepared buffers are freed
        /// once the mesh has copied them.
        /// </summary>
        public static Mesh Maillage(FabMaillage m)
        {
            using (Preparation p = Preparer(m))
            {
                Mesh mesh = new Mesh { name = m.Nom };
                mesh.indexFormat = m.IndexFormat == 1 ? IndexFormat.UInt16 : IndexFormat.UInt32;
                PoserLesSommets(mesh, p);
                PoserLesIndicesEtLaPeau(mesh, m, p);
                return mesh;
            }
        }

        /// <summary>
        /// Vertices must be set before the indices. 8-bit colours win over float colours. Each UV
        /// channel uses whichever dimension array was created for it.
        /// </summary>
        public static void PoserLesSommets(Mesh mesh, Preparation p)
        {
            mesh.SetVertices(p.Positions);
            if (p.Normales.IsCreated) mesh.SetNormals(p.Normales);
            if (p.Tangentes.IsCreated) mesh.SetTangents(p.Tangentes);
            if (p.Couleurs32.IsCreated) mesh.SetColors(p.Couleurs32);
            else if (p.Couleurs.IsCreated) mesh.SetColors(p.Couleurs);
            for (int i = 0; i < 8; i++)
            {
                if (p.Uv1[i].IsCreated) mesh.SetUVs(i, p.Uv1[i]);
                else if (p.Uv2[i].IsCreated) mesh.SetUVs(i, p.Uv2[i]);
                else if (p.Uv3[i].IsCreated) mesh.SetUVs(i, p.Uv3[i]);
                else if (p.Uv4[i].IsCreated) mesh.SetUVs(i, p.Uv4[i]);
            }
        }

        public static void PoserLesIndicesEtLaPeau(Mesh mesh, FabMaillage m, Preparation p)
        {
            // Validation and bounds recalculation are skipped because the file supplies the bounds
            // for each submesh and for the whole mesh.
            const MeshUpdateFlags verser = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds;
            // The index buffer is sized from the file's count in the format chosen earlier, before
            // any data is written.
            mesh.SetIndexBufferParams((int)m.IndexCount, mesh.indexFormat);
            if (m.IndexFormat == 1) mesh.SetIndexBufferData(p.Indices16, 0, 0, (int)m.IndexCount, verser);
            else mesh.SetIndexBufferData(p.Indices32, 0, 0, (int)m.IndexCount, verser);

            mesh.subMeshCount = m.SousMaillages.Count;
            for (int i = 0; i < m.SousMaillages.Count; i++)
            {
                FabSousMaillage sm = m.SousMaillages[i];
                // Each submesh's range and bounds come straight from the file. Its bounds use the
                // same centre and half-extent encoding, doubled to a size.
                SubMeshDescriptor d = new SubMeshDescriptor((int)sm.IndexStart, (int)sm.IndexCount)
                {
                    baseVertex = sm.BaseVertex, firstVertex = (int)sm.FirstVertex, vertexCount = (int)sm.VertexCount,
                    bounds = new Bounds(new Vector3(sm.Bounds[0], sm.Bounds[1], sm.Bounds[2]), 2 * new Vector3(sm.Bounds[3], sm.Bounds[4], sm.Bounds[5])),
                };
                mesh.SetSubMesh(i, d, verser);
            }

            // Bone weights and bind poses are written only for skinned meshes. For other meshes,
            // OsParSommet, Poids and Poses stay empty.
            if (m.BoneWeightCount > 0)
            {
                mesh.SetBoneWeights(p.OsParSommet, p.Poids);
                mesh.bindposes = p.Poses;
            }
            mesh.bounds = new Bounds(new Vector3(m.Bounds[0], m.Bounds[1], m.Bounds[2]), 2 * new Vector3(m.Bounds[3], m.Bounds[4], m.Bounds[5]));
            // A mesh that is not marked Readable releases its CPU-side copy after upload.
            mesh.UploadMeshData(!m.Readable);
        }

        public static Preparation Preparer(FabMaillage m)
        {
            int nV = (int)m.VertexCount, nI = (int)m.IndexCount;
            // Raw file bytes are copied only on little-endian hosts, where their byte layout
            // matches the in-memory structs. Otherwise the decoded managed arrays are used.
            FabVueDeMaillage vue = m.LuDansLaVue && BitConverter.IsLittleEndian ? m.VueVivante() : null;
            Preparation p = new Preparation();
            try
            {
                p.Positions = vue != null ? DeLaVue<Vector3>(vue, vue.Positions, nV) : Copier<Vector3>(m.Positions, nV, 3);
                if (m.HasNormal) p.Normales = vue != null ? DeLaVue<Vector3>(vue, vue.Normales, nV) : Copier<Vector3>(m.Normales, nV, 3);
                if (m.HasTangent) p.Tangentes = vue != null ? DeLaVue<Vector4>(vue, vue.Tangentes, nV) : Copier<Vector4>(m.Tangentes, nV, 4);
                // Colour format 1 is four unorm8 bytes per vertex, and format 2 is four floats.
                // Any other value leaves the mesh without colours.
                if (m.ColorFormat == 1)
                {
                    if (vue != null) p.Couleurs32 = DeLaVue<Color32>(vue, vue.Couleurs, nV);
                    else
                    {
                        NativeArray<Color32> c = new NativeArray<Color32>(nV, Allocator.Persistent);
                        for (int i = 0; i < nV; i++)
                            c[i] = new Color32(m.CouleursUnorm8[4 * i], m.CouleursUnorm8[4 * i + 1], m.CouleursUnorm8[4 * i + 2], m.CouleursUnorm8[4 * i + 3]);
                        p.Couleurs32 = c;
                    }
                }
                else if (m.ColorFormat == 2) p.Couleurs = vue != null ? DeLaVue<Color>(vue, vue.Couleurs, nV) : Copier<Color>(m.CouleursF32, nV, 4);

                for (int i = 0; i < 8; i++)
                {
                    // A UV dimension of 0 skips the channel. Values 1 to 4 select the matching
                    // array, and anything else refuses the mesh.
                    int d = m.UvDims[i];
                    if (d == 0) continue;
                    if (d == 1) p.Uv1[i] = vue != null ? DeLaVue<float>(vue, vue.Uvs[i], nV) : Copier<float>(m.Uvs[i], nV, 1);
                    else if (d == 2) p.Uv2[i] = vue != null ? DeLaVue<Vector2>(vue, vue.Uvs[i], nV) : Copier<Vector2>(m.Uvs[i], nV, 2);
                    else if (d == 3) p.Uv3[i] = vue != null ? DeLaVue<Vector3>(vue, vue.Uvs[i], nV) : Copier<Vector3>(m.Uvs[i], nV, 3);
                    else if (d == 4) p.Uv4[i] = vue != null ? DeLaVue<Vector4>(vue, vue.Uvs[i], nV) : Copier<Vector4>(m.Uvs[i], nV, 4);
                    else throw new FabRefusDeRejeu("uv_dimension", d + " : " + m.Nom);
                }

                if (m.IndexFormat == 1)
                {
                    if (vue != null) p.Indices16 = DeLaVue<ushort>(vue, vue.Indices, nI);
                    else
                    {
                        NativeArray<ushort> ix = new NativeArray<ushort>(nI, Allocator.Persistent);
                        // On the managed path, 16-bit indices are narrowed from the uint array
                        // with a cast.
                        for (int i = 0; i < nI; i++) ix[i] = (ushort)m.Indices[i];
                        p.Indices16 = ix;
                    }
                }
                else p.Indices32 = vue != null ? DeLaVue<uint>(vue, vue.Indices, nI) : new NativeArray<uint>(m.Indices, Allocator.Persistent);

                if (m.BoneWeightCount > 0)
                {
                    // OsParSommet holds one bone count per vertex. Poids holds BoneWeightCount
                    // entries in total, listed vertex by vertex.
                    p.OsParSommet = vue != null ? DeLaVue<byte>(vue, vue.OsParSommet, nV) : new NativeArray<byte>(m.BonesPerVertex, Allocator.Persistent);
                    int nP = (int)m.BoneWeightCount;
                    NativeArray<BoneWeight1> w = new NativeArray<BoneWeight1>(nP, Allocator.Persistent);
                    for (int i = 0; i < nP; i++) w[i] = new BoneWeight1 { weight = m.PoidsDe(i), boneIndex = m.OsDe(i) };
                    p.Poids = w;
                    Matrix4x4[] l = new Matrix4x4[(int)m.BindposeCount];
                    for (int i = 0; i < l.Length; i++)
                    {
                        Matrix4x4 ma = new Matrix4x4();
                        // Each bind pose takes 16 consecutive floats, assigned through Matrix4x4's
                        // index, which is column-major.
                        for (int k = 0; k < 16; k++) ma[k] = m.BindposeDe(16 * i + k);
                        l[i] = ma;
                    }
                    p.Poses = l;
                }
                return p;
            }
            catch { p.Dispose(); throw; }
        }

        static NativeArray<T> DeLaVue<T>(FabVueDeMaillage vue, int debut, int n) where T : struct
        {
            int taille = UnsafeUtility.SizeOf<T>();
            // The end offset is computed in long, so a large count cannot wrap past the bounds
            // check. For example, 1000 Vector3 values need 12000 bytes from debut.
            if (debut < 0 || vue.Source == null || debut + (long)taille * n > vue.Source.Length)
                throw new InvalidOperationException("rejeu : bloc de maillage hors du fichier");
            NativeArray<T> tas = new NativeArray<T>(n, Allocator.Persistent);
            // The new array is viewed as bytes, giving n times the element size in bytes, so the
            // raw block fills it in one copy.
            NativeArray<byte>.Copy(vue.Source, debut, tas.Reinterpret<byte>(taille), 0, taille * n);
            return tas;
        }

        static NativeArray<T> Copier<T>(float[] source, int n, int composantes) where T : struct
        {
            // T must be exactly that many floats wide, so that viewing the array as floats lines
            // up element for element. For example, Vector4 with 4 components is 16 bytes.
            if (UnsafeUtility.SizeOf<T>() != 4 * composantes) throw new InvalidOperationException("rejeu : vecteur de " + UnsafeUtility.SizeOf<T>() + " octets");
            if (source == null || source.Length < n * composantes) throw new InvalidOperationException("rejeu : tableau de sommets trop court");
            NativeArray<T> tas = new NativeArray<T>(n, Allocator.Persistent);
            NativeArray<float> vue = tas.Reinterpret<float>(UnsafeUtility.SizeOf<T>());
            NativeArray<float>.Copy(source, 0, vue, 0, n * composantes);
            return tas;
        }

        /// <summary>
        /// Owns every object and asset the replay created until Ceder is called.
        /// </summary>
        public sealed class Resultat : IDisposable
        {
            public GameObject Porteur;
            public readonly List<GameObject> Racines = new List<GameObject>();
            public Transform Racine;
            /// <summary>Par ordinal : les nœuds du donneur n'ont pas de chemin.</summary>
            public Transform[] Noeuds;
            /// <summary>Les composants, index 0 = le Transform.</summary>
            public Component[][] Composants;
            public readonly List<Mesh> Maillages = new List<Mesh>();
            public readonly List<Material> Materiaux = new List<Material>();
            public readonly List<Texture2D> Textures = new List<Texture2D>();
            public bool TexturesTeleversees;

            public void Dispose()
            {
                // Destroying the holder also destroys the chassis and every node built under it.
                // Roots are destroyed separately, because they exist on their own when there is no
                // holder.
                if (Porteur != null) UnityEngine.Object.DestroyImmediate(Porteur);
                foreach (GameObject r in Racines) if (r != null) UnityEngine.Object.DestroyImmediate(r);
                foreach (Mesh m in Maillages) if (m != null) UnityEngine.Object.DestroyImmediate(m);
                foreach (Material mat in Materiaux) if (mat != null) UnityEngine.Object.DestroyImmediate(mat);
                foreach (Texture2D t in Textures) if (t != null) UnityEngine.Object.DestroyImmediate(t);
                Porteur = null;
                Racines.Clear();
            }

            /// <summary>
            /// Hands ownership to the caller by dropping the references. A later Dispose then
            /// destroys nothing.
            /// </summary>
            public void Ceder()
            {
                Porteur = null; Racines.Clear(); Maillages.Clear(); Materiaux.Clear(); Textures.Clear();
            }
        }

        public sealed class Options
        {
            /// <summary>
            /// Awaited at each checkpoint. It can yield to the host before the abandon check.
            /// </summary>
            public Func<Task> Point;
            /// <summary>
            /// Runs a named unit of work, which may be off the calling thread. It must finish the
            /// work before its task completes.
            /// </summary>
            public Func<string, Action, Task> HorsDuFil;
            /// <summary>
            /// Parent for the holder, or for the roots when there is no holder. When it is set, the
            /// holder is not hidden.
            /// </summary>
            public Transform Parent;
            public string NomDuPorteur;
            /// <summary>
            /// When true, a format the device cannot upload gives a blank placeholder instead of an
            /// exception.
            /// </summary>
            public bool TexturesNonTeleversablesEnMetadonnees;
            /// <summary>
            /// Returns a non-null reason to cancel at the next checkpoint.
            /// </summary>
            public Func<string> Abandon;
            /// <summary>
            /// Receives the name of each stage as it begins.
            /// </summary>
            public Action<string> Etape;
        }
    }
}
