/*
 * Holds the in-memory form of a read fab file: header, section table, node and material tree,
 * meshes, textures and payloads, plus the rules for naming runtime types. Mesh streams and texture
 * blocks can stay as offsets into a byte buffer the caller owns, and are copied into arrays on
 * first access and cached. FabFichierLu counts readers through EntrerEnLecture and
 * SortirDeLecture. DetacherLesVues refuses to run while that count is non-zero; after it runs, any
 * data not yet copied throws when read. FabNoms walks a type up to its first ancestor outside
 * editor assemblies and builds canonical, CLR and identifier names from it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
namespace SOLVEDEX.Assemblage.Fab2 {
public sealed class FabEntete { public ushort FormatMajor, FormatMinor; public uint HeaderBytes; public byte Profil, Sorte, Plateforme, FormatGpu, PackageFormatVersion, FactoryAlgorithm; public uint ContentVersion, Flags; public string Id, SourceDistributionSha256, SourceFactorySha256, RecipeSha256, RuntimeAbiSha256, SectionTableSha256; public uint SectionCount; public ulong SectionTableOffset, FileBytes; }
public sealed class FabEntreeDeTable { public ushort Kind, Codec; public uint Ordinal; public ulong Offset, Bytes; public string Sha256; }
/// <summary>
/// Kind 0 marks an empty reference. Texte prefixes the numbers by kind, so Kind 2 with A=3 and B=1
/// gives "c:3:1". Kinds outside 1 to 6 give null.
/// </summary>
public struct FabRef { public uint Kind, A, B; public FabRef(uint kind, uint a, uint b) { Kind=kind; A=a; B=b; } public bool EstNulle => Kind==0; public string Texte => Kind switch { 1=>"go:"+A, 2=>"c:"+A+":"+B, 3=>"mesh:"+A, 4=>"mat:"+A, 5=>"tex:"+A, 6=>"ext:"+A, _=>null }; }
public sealed class FabRendu {
    public byte ShadowCasting;
    public bool ReceiveShadows;
    public byte LightProbeUsage;
    public byte ReflectionProbeUsage;
    public byte MotionVectors;
    public bool DynamicOcclusion;
    public uint RenderingLayerMask;
    public int SortingLayerId;
    public int SortingOrder;
    public int RendererPriority;
    public FabRef ProbeAnchor;
    public List<FabRef> Materials = new List<FabRef>();
}
public sealed class FabComposant {
    public uint Type; public byte OriginKind; public byte Enabled; public uint Origin;
    public FabRendu Rendu;
    // MeshFilter / SkinnedMeshRenderer.
    public FabRef Mesh;
    // SkinnedMeshRenderer.
    public byte Quality; public bool UpdateWhenOffscreen, SkinnedMotionVectors; public FabRef RootBone;
    public List<FabRef> Bones;
    public float[] LocalBounds;
    // Animator.
    public FabRef Controller, Avatar; public byte Culling, Update, Flags; public float Speed, FeetPivot;
    public float Radius; public float[] Offset;
    public float LinearDamping; public byte Mode;
    public uint Payload;
    /// <summary>
    /// Any Type code of 100 or more counts as a MonoBehaviour: 99 gives false and 100 gives true.
    /// </summary>
    public bool EstMonoBehaviour => Type>=100u;
}
public sealed class FabNoeud { public string Nom; public uint Tag; public int Parent; public uint Sibling; public byte Layer; public bool Active; public byte OriginKind; public uint Origin; public float[] Position, Rotation, Scale; public List<FabComposant> Composants = new List<FabComposant>(); }
public sealed class FabMateriau {
    public String Nom;
    public uint Shader;
    public int Queue;
    public byte Gi;
    public bool DoubleSidedGi;
    public bool Instancing;
    public uint PassMask;
    public List<FabTagDeMateriau> Tags = new List<FabTagDeMateriau>();
    public List<uint> Keywords = new List<uint>();
    public List<FabProprieteFloat> Floats = new List<FabProprieteFloat>();
    public List<FabProprieteInt> Ints = new List<FabProprieteInt>();
    public List<FabPropriete4> Colors = new List<FabPropriete4>();
    public List<FabPropriete4> Vectors = new List<FabPropriete4>();
    public List<FabProprieteTexture> Textures = new List<FabProprieteTexture>();
}
public sealed class FabBlocCorps {
    public FabRef Anchors;
    public float HatFitRadius;
    public int SommetsBruts, SommetsSoudes, Triangles, TextureLargeur, TextureHauteur;
    public long OctetsTextures, OctetsMeshes, OctetsTotal;
}
public sealed class FabBlocPiece {
    public byte Slot, PieceType, Forme;
    public List<FabPartie> Parties = new List<FabPartie>();
    public long OctetsTextures, OctetsMeshes;
    public int Triangles, TrianglesPlusGrossePiece;
}
public sealed class FabStructure {
    public List<FabNoeud> Noeuds = new List<FabNoeud>();
    public List<uint> NoeudsRetires = new List<uint>(), ComposantsRetires = new List<uint>();
    public List<FabMateriau> Materiaux = new List<FabMateriau>();
    public Dictionary<(int kind, int i), string> TypesDuDonneur = new Dictionary<(int,int), string>();
    public uint NodeCount, MaterialCount, MeshCount, TextureCount, PayloadCount;
    public FabBlocCorps Corps;
    public FabBlocPiece Piece;
}
public sealed class FabSousMaillage { public uint IndexStart, IndexCount; public int BaseVertex; public uint FirstVertex, VertexCount; public float[] Bounds; }
public sealed class FabVueDeMaillage {
    public byte[] Source;       // null : detachee (tampon rendu)
    /// <summary>
    /// After this, every FabMaillage getter whose array was never copied throws through VueVivante
    /// instead of reading the buffer.
    /// </summary>
    public void Detacher() { Source=null; }
    /// <summary>
    /// Byte offsets into Source for each vertex stream; -1 marks an absent stream, for which
    /// Flottants and Octets return null.
    /// </summary>
    public int Positions=-1, Normales=-1, Tangentes=-1, Couleurs=-1, Indices=-1, OsParSommet=-1,
               Poids=-1, Bindposes=-1;
    /// <summary>
    /// One offset per UV channel, eight in all, in the same order as FabMaillage.UvDims.
    /// </summary>
    public readonly int[] Uvs = { -1,-1,-1,-1, -1,-1,-1,-1 };
    // Un flottant lu en little-endian IEEE-754 single.
    public float FlottantDe(int debut, int i)
        => BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(Source, debut + 4*i, 4)));
    public byte OctetDe(int debut, int i) => Source[debut + i];
    /// <summary>
    /// Format 1 reads 16-bit indices and any other format reads 32-bit ones; with Indices=100 and
    /// k=5, format 1 reads bytes 110–111 and format 2 reads bytes 120–123.
    /// </summary>
    public uint Indice(byte format, int k) => format==1
        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(Source, Indices + 2*k, 2))
        : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(new ReadOnlySpan<byte>(Source, Indices + 4*k, 4));
    /// <summary>
    /// Weights and bone indices share 8-byte records starting at Poids: a float weight, then an
    /// int32 bone. Float number 2k is the weight at byte Poids+8k, so k=2 with Poids=0 reads bytes
    /// 16–19.
    /// </summary>
    public float PoidsDe(int k)
        => FlottantDe(Poids, 2*k);
    /// <summary>
    /// Reads the int32 half of record k, at Poids+8k+4: for k=2 with Poids=0 that is bytes 20–23.
    /// </summary>
    public int OsDe(int k)
        => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(Source, Poids + 8*k + 4, 4));
    // Les blocs se materialisent a la demande depuis la source ; un bloc absent rend nul.
    public float[] Flottants(int debut, int n) {
        // A negative offset means the stream is absent, so the result is null rather than an empty
        // array.
        if (debut<0) return null;
        // n counts floats, not vertices; FabMaillage passes 3*VertexCount for positions and
        // 4*VertexCount for tangents.
        var a=new float[n]; for (int i=0;i<n;i++) a[i]=FlottantDe(debut,i); return a;
    }
    public byte[] Octets(int debut, int n) {
        if (debut<0) return null;
        var a=new byte[n]; Buffer.BlockCopy(Source, debut, a, 0, n); return a;
    }
    public uint[] Indices32(byte format, int n) {
        // Tests the Indices field rather than a parameter, since index data has a single fixed
        // offset.
        if (Indices<0) return null;
        var a=new uint[n]; for (int i=0;i<n;i++) a[i]=Indice(format,i); return a;
    }
    /// <summary>
    /// No absence check here; FabMaillage calls these only when BoneWeightCount is above zero.
    /// </summary>
    public float[] LesPoids(int n)
    { var a=new float[n]; for (int i=0;i<n;i++) a[i]=PoidsDe(i); return a; }
    public int[] LesOs(int n)
    { var a=new int[n]; for (int i=0;i<n;i++) a[i]=OsDe(i); return a; }
}
public sealed class FabMaillage {
    public string Nom;          // diagnostic
    /// <summary>
    /// IndexFormat 1 selects 16-bit indices in FabVueDeMaillage.Indice; other values select 32-bit
    /// ones.
    /// </summary>
    public uint VertexCount, IndexCount; public byte IndexFormat;
    public bool Readable; public byte ColorFormat; public bool HasNormal, HasTangent; public float[] Bounds;
    /// <summary>
    /// Components per vertex for each UV channel; 0 marks the channel as absent, and the Uvs getter
    /// skips it.
    /// </summary>
    public byte[] UvDims = new byte[8];
    public uint BoneWeightCount, BindposeCount, BlendshapeCount;
    // La vue declaree : rien n'est materialise sans demande.
    public FabVueDeMaillage Vue;
    // Les donnees : posees ou materialisees depuis la vue a la premiere demande.
    private float[] positions, normales, tangentes, couleursF32;
    /// <summary>
    /// The cached array wins. Otherwise Lire copies 3*VertexCount floats from the view and caches
    /// them, so 4 vertices give 12 floats. A null result is not cached, so the next get tries
    /// again. The setter replaces the data, and the view is not read for it again.
    /// </summary>
    public float[] Positions { get => positions ?? (positions=Lire(v=>v.Flottants(v.Positions,3*(int)VertexCount))); set => positions=value; }
    public float[] Normales   { get => normales ?? (normales=Lire(v=>v.Flottants(v.Normales,3*(int)VertexCount))); set => normales=value; }
    public float[] Tangentes  { get => tangentes ?? (tangentes=Lire(v=>v.Flottants(v.Tangentes,4*(int)VertexCount))); set => tangentes=value; }
    private byte[] couleursUnorm8;
    /// <summary>
    /// Only ColorFormat 1 yields bytes, 4 per vertex. The F32 getter below only yields floats for
    /// ColorFormat 2, so a mesh never gets both color arrays from the view.
    /// </summary>
    public byte[] CouleursUnorm8 { get => couleursUnorm8 ?? (couleursUnorm8=ColorFormat==1?Lire(v=>v.Octets(v.Couleurs,4*(int)VertexCount)):null); set => couleursUnorm8=value; }
    public float[] CouleursF32 { get => couleursF32 ?? (couleursF32=ColorFormat==2?Lire(v=>v.Flottants(v.Couleurs,4*(int)VertexCount)):null); set => couleursF32=value; }
    private float[][] uvs = new float[8][];
    /// <summary>
    /// Set after the first full pass, or by the setter, so channels are copied at most once. It
    /// stays false while there is no view.
    /// </summary>
    private bool uvsLues;
    public float[][] Uvs { // les canaux declares, materialises au premier appel
        get {
            // Only channels still null with a non-zero dimension are copied: dimension 2 over 100
            // vertices gives 200 floats. A detached view throws here through VueVivante.
            if (!uvsLues && Vue!=null) { var v=VueVivante(); for (int c=0;c<8;c++) if (uvs[c]==null && UvDims[c]!=0) uvs[c]=v.Flottants(v.Uvs[c], UvDims[c]*(int)VertexCount); uvsLues=true; }
            return uvs; }
        set { uvs=value; uvsLues=true; }
    }
    public List<FabSousMaillage> SousMaillages = new List<FabSousMaillage>();
    private uint[] indices;
    public uint[] Indices { get => indices ?? (indices=Lire(v=>v.Indices32(IndexFormat,(int)IndexCount))); set => indices=value; }
    private byte[] bonesPerVertex;
    /// <summary>
    /// BoneWeightCount gates bones per vertex, weights, bone indices and bindposes; at zero they
    /// return null without touching the view.
    /// </summary>
    public byte[] BonesPerVertex { get => bonesPerVertex ?? (bonesPerVertex=BoneWeightCount>0?Lire(v=>v.Octets(v.OsParSommet,(int)VertexCount)):null); set => bonesPerVertex=value; }
    private float[] poids;
    public float[] Poids { get => poids ?? (poids=BoneWeightCount>0?Lire(v=>v.LesPoids((int)BoneWeightCount)):null); set => poids=value; }
    private int[] osDesPoids;
    public int[] OsDesPoids { get => osDesPoids ?? (osDesPoids=BoneWeightCount>0?Lire(v=>v.LesOs((int)BoneWeightCount)):null); set => osDesPoids=value; }
    private float[] bindposes;
    /// <summary>
    /// Each bindpose is 16 floats, a 4x4 matrix, so BindposeCount 3 copies 48 floats.
    /// </summary>
    public float[] Bindposes { get => bindposes ?? (bindposes=BoneWeightCount>0?Lire(v=>v.Flottants(v.Bindposes,16*(int)BindposeCount)):null); set => bindposes=value; }

    /// <summary>La source de la vue, ou l'exception nommee : une lecture apres detachement est une faute franche, jamais un secours.</summary>
    public FabVueDeMaillage VueVivante() {
        // Having no view at all is not an error: the getters then return null.
        if (Vue==null) return null;
        // Source is null only after Detacher, so this separates detached data from data that was
        // never declared.
        if (Vue.Source==null) throw new InvalidOperationException("fab : vue de maillage détachée (tampon rendu) : "+Nom);
        return Vue;
    }
    /// <summary>
    /// Shared by every lazy getter: null when there is no view, the reader's result otherwise, and
    /// an exception when the view is detached.
    /// </summary>
    private T Lire<T>(Func<FabVueDeMaillage,T> lecture) where T:class
    { var v=VueVivante(); return v!=null?lecture(v):null; }
    /// <summary>La vue n'a rien materialise : les donnees dependent de la source, qui peut etre detachee plus tard.</summary>
    public bool LuDansLaVue => Vue!=null && positions==null;
    // Les accesseurs ponctuels lisent un seul scalaire : aucun tableau en clair n'est materialise pour n'en retourner qu'un.
    public uint IndiceDe(int k) => indices!=null||Vue==null ? indices[k] : VueVivante().Indice(IndexFormat,k);
    public byte OsParSommetDe(int i) => bonesPerVertex!=null||Vue==null ? bonesPerVertex[i] : VueVivante().OctetDe(VueVivante().OsParSommet,i);
    public float PoidsDe(int k) => poids!=null||Vue==null ? poids[k] : VueVivante().PoidsDe(k);
    public int OsDe(int k) => osDesPoids!=null||Vue==null ? osDesPoids[k] : VueVivante().OsDe(k);
    /// <summary>
    /// i indexes the flattened bindpose floats, so matrix 1, element 0 is i=16.
    /// </summary>
    public float BindposeDe(int i) => bindposes!=null||Vue==null ? bindposes[i] : VueVivante().FlottantDe(VueVivante().Bindposes,i);
}
public sealed class FabTexture {
    public string Nom;
    public byte Format, ColorSpace, Usage, Filter, WrapU, WrapV, WrapW, Aniso;
    public bool Readable;
    public byte MipCount;
    public uint Width, Height;
    public float MipBias;
    private byte[] blocs;
    // La texture pointe une vue (source, debut, taille) posee par l'appelant sur un buffer qu'il possede.
    public byte[] Source { get; private set; }
    public int Debut { get; private set; }
    public int TailleDesBlocs { get; private set; }
    public byte[] Blocs {
        get {
            // A detached view with nothing copied beforehand fails loudly rather than returning
            // null.
            if (blocs==null && detachee) throw new InvalidOperationException("fab : vue de texture détachée (tampon rendu) : "+Nom);
            // The first read copies TailleDesBlocs bytes from Source at Debut and keeps them.
            // Detaching afterwards does not affect that copy.
            if (blocs==null && Source!=null) { blocs=new byte[TailleDesBlocs]; System.Buffer.BlockCopy(Source,Debut,blocs,0,TailleDesBlocs); }
            return blocs;
        }
        // Setting blocks gives the texture its own bytes: the view is dropped, the size follows
        // the array (0 for null), and the detached mark is cleared.
        set { blocs=value; Source=null; Debut=0; TailleDesBlocs=value!=null?value.Length:0; detachee=false; }
    }
    // Les blocs poses, sans materialisation : nul s'il n'y en a pas.
    public byte[] BlocsPoses => blocs;
    /// <summary>
    /// Drops any cached blocks so the next Blocs read copies from the new view, not stale bytes.
    /// </summary>
    public void PoserLaVue(byte[] source, int debut, int taille) { blocs=null; Source=source; Debut=debut; TailleDesBlocs=taille; detachee=false; }
    // Detachement : la source retourne a l'appelant. Plus aucune copie.
    private bool detachee;
    /// <summary>
    /// Does nothing when there is no Source, so a texture holding its own blocks never becomes
    /// detached. Blocks already copied stay readable.
    /// </summary>
    public void DetacherLaVue() { if (Source==null) return; Source=null; detachee=true; }
}
public sealed class FabFichierLu {
    public FabEntete Entete;
    public List<FabEntreeDeTable> Entrees = new List<FabEntreeDeTable>();
    public FabStructure Structure;
    public List<FabMaillage> Maillages = new List<FabMaillage>();
    public List<FabTexture> Textures = new List<FabTexture>();
    // Posees par l'appelant.
    public List<byte[]> Charges = new List<byte[]>();
    public Dictionary<(int kind,int index), FabJsonValeur> ChargesAnalysees = new Dictionary<(int,int),FabJsonValeur>();

    /// <summary>
    /// Number of open reads, updated with Interlocked so reads on several threads count correctly.
    /// </summary>
    private int lecturesEnCours;
    private bool vuesDetachees;
    public int LecturesEnCours => System.Threading.Volatile.Read(ref lecturesEnCours);
    public bool VuesDetachees => vuesDetachees;
    /// <summary>Tout usage des donnees est entoure d'entree/sortie de lecture.</summary>
    public void EntrerEnLecture() { if (vuesDetachees) throw new InvalidOperationException("fab : lecture d'un fichier dont les vues sont détachées (tampon rendu)"); System.Threading.Interlocked.Increment(ref lecturesEnCours); }
    /// <summary>
    /// Each call must follow a matching EntrerEnLecture; DetacherLesVues only proceeds once the
    /// count is back to zero.
    /// </summary>
    public void SortirDeLecture() { System.Threading.Interlocked.Decrement(ref lecturesEnCours); }
    /// <summary>Vrai si une vue de ce fichier (texture ou blocs de maillage) pointe le buffer donne.</summary>
    public bool AUneVueSur(byte[] tampon) {
        if (tampon==null) return false;
        foreach (var t in Textures) if (t.Source==tampon) return true;
        foreach (var m in Maillages) if (m.Vue!=null && m.Vue.Source==tampon) return true;
        return false;
    }
    public void DetacherLesVues() {
        // Detaching under an open read would let that read throw, so any non-zero count stops the
        // call before anything changes.
        if (LecturesEnCours!=0) throw new InvalidOperationException("fab : vues détachées pendant "+LecturesEnCours+" lecture(s) en cours");
        foreach (var t in Textures) t.DetacherLaVue();
        // Meshes without a view are skipped; their set or already-copied arrays stay usable.
        foreach (var m in Maillages) if (m.Vue!=null) m.Vue.Detacher();
        // From now on EntrerEnLecture throws for this file.
        vuesDetachees=true;
    }
}
public static class FabNoms {
    public const string Regle = "canonical-runtime/1";

    /// <summary>Vraie si le type vit sous un assemblage d'editeur (UnityEditor, *.Editor, Assembly-CSharp-Editor).</summary>
    public static bool EstDEditeur(System.Type type) {
        // Only the assembly's simple name is tested, with ordinal case-sensitive prefix and suffix
        // checks.
        var assembly = type.Assembly.GetName().Name;
        return assembly.StartsWith("UnityEditor", StringComparison.Ordinal)
            || assembly.EndsWith(".Editor", StringComparison.Ordinal)
            || assembly.StartsWith("Assembly-CSharp-Editor", StringComparison.Ordinal);
    }
    /// <summary>
    /// Le type d'execution : le type lui-meme s'il n'est pas d'editeur, sinon le premier ancetre
    /// qui ne l'est pas.
    /// </summary>
    public static System.Type TypeDExecution(System.Type type) {
        var courant = type;
        while (courant != null && EstDEditeur(courant)) courant = courant.BaseType;
        // Reached only when the type and every ancestor live in editor assemblies.
        if (courant == null) throw new InvalidOperationException("type-sans-equivalent-d-execution : " + type.FullName);
        return courant;
    }
    /// <summary>
    /// Le nom canonique du type d'execution : son FullName (a defaut son Name), sans le prefixe UnityEngine.
    /// </summary>
    public static string Canonique(System.Type type) {
        // A runtime type named UnityEngine.MeshRenderer gives "MeshRenderer"; names in other
        // namespaces keep their full form.
        var name = TypeDExecution(type).FullName ?? TypeDExecution(type).Name;
        return name.StartsWith("UnityEngine.", StringComparison.Ordinal)
            ? name.Substring("UnityEngine.".Length)
            : name;
    }

    /// <summary>Commodité pour les instances Unity.</summary>
    public static string Canonique(UnityEngine.Object objet) => Canonique(objet.GetType());

    /// <summary>
    /// Forme CLR : le nom de l'assembly du type d'execution puis son FullName.
    /// </summary>
    public static string Clr(System.Type type) {
        var exécution = TypeDExecution(type);
        // Gives the form "AssemblyName::Namespace.Type", built from the runtime type and not the
        // type passed in.
        return exécution.Assembly.GetName().Name + "::" + exécution.FullName;
    }

    /// <summary>
    /// Identifiant portable et stable du type (nom simple du type d'execution).
    /// Un nom qui ne suit pas la forme d'identifiant lève : c'est une faute de contrat, pas un repli.
    /// </summary>
    public static string Identifiant(System.Type type) {
        // Uses the simple Name, so the namespace is dropped and two types with the same name in
        // different namespaces give the same identifier.
        var name = TypeDExecution(type).Name;
        if (!FormeDIdentifiant.IsMatch(name))
            throw new InvalidOperationException(
                $"registre : identifiant de contrat invalide : {name} ({type.FullName})");
        return name;
    }

    /// <summary>
    /// A letter or underscore, then at most 63 letters, digits or underscores, so 64 characters at
    /// most. A generic name such as "List`1" fails because of the backtick.
    /// </summary>
    public static readonly System.Text.RegularExpressions.Regex FormeDIdentifiant =
        new System.Text.RegularExpressions.Regex("^[A-Za-z_][A-Za-z0-9_]{0,63}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
}
