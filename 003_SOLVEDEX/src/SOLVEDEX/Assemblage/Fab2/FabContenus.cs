/*
 * Computes sha256 content fingerprints for two kinds of Unity object: readable meshes and
 * PhysicsMaterial2D. EstRecalculable tells which objects qualify, and Empreinte dispatches on the
 * type. A mesh is serialized field by field into a binary stream that is hashed by Sha256. A
 * physics material becomes a JSON object holding its bounciness, its friction and a schema tag,
 * which is then passed to FabCj1.Sceau. Any other object throws, and EstUnSha256 accepts the
 * 64-character lowercase hex form that Sha256 returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Les empreintes de contenu des objets Unity recalculables (maillages lisibles et
    /// PhysicsMaterial2D).</summary>
    public static class FabContenus
    {
        /// <summary>Recalculables octet pour octet : un Mesh lisible (isReadable) ou un
        /// PhysicsMaterial2D.</summary>
        public static bool EstRecalculable(UnityEngine.Object objet)
        {
            Mesh mesh = objet as Mesh;
            // A mesh whose data cannot be read from script is not recomputable, even though it is
            // a Mesh.
            if (mesh != null) { return mesh.isReadable; }
            return objet is PhysicsMaterial2D;
        }

        /// <summary>L’empreinte sha256 en minuscules hex du contenu.</summary>
        public static string Empreinte(UnityEngine.Object objet, Func<UnityEngine.Object, string> cle)
        {
            Mesh mesh = objet as Mesh;
            if (mesh != null) { return EmpreinteDuMaillage(mesh); }
            PhysicsMaterial2D pm = objet as PhysicsMaterial2D;
            if (pm != null)
            {
                FabJsonValeur d = FabJson.Objet();
                d.Poser("bounciness", FabJson.Chaine(FabBits.F32(pm.bounciness)));
                d.Poser("friction", FabJson.Chaine(FabBits.F32(pm.friction)));
                d.Poser("schema", FabJson.Chaine("solvedex.physics-material-2d-content/1"));
                return FabCj1.Sceau(d);
            }
            // Callers should test EstRecalculable first; a null object also ends here, and the
            // GetType call then throws NullReferenceException.
            throw new InvalidOperationException("contenu : sorte non recalculable par le binaire : "
                + objet.GetType().Name);
        }

        /// <summary>Le maillage dans le format solvedex.mesh-content/1, en little-endian : sommets,
        /// indexFormat, normales, tangentes, couleurs, 8 canaux UV (dimension puis composantes),
        /// sous-maillages (topologie, baseVertex, indices sans baseVertex appliqué), bindposes, os par
        /// sommet, poids, blend shapes (nom, cadres, poids, deltas), puis center et extents des bounds ;
        /// rend le sha256 de ces octets.</summary>
        public static string EmpreinteDuMaillage(Mesh m)
        {
            // The readability check is repeated because this method is public and can be called
            // directly.
            if (!m.isReadable)
            { throw new InvalidOperationException("contenu : maillage illisible : " + m.name); }
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                // Write(byte[]) emits the raw bytes with no length prefix, and BinaryWriter writes
                // the numbers that follow in little-endian order.
                w.Write(Encoding.ASCII.GetBytes("solvedex.mesh-content/1"));
                int sommets = m.vertexCount;
                w.Write(sommets);
                w.Write((int)m.indexFormat);
                foreach (Vector3 v in m.vertices) { Ecrire(w, v); }
                bool normales = m.HasVertexAttribute(VertexAttribute.Normal);
                // Each optional attribute is preceded by a one-byte flag, so whether it is present
                // always changes the hash.
                w.Write(normales);
                if (normales) { foreach (Vector3 v in m.normals) { Ecrire(w, v); } }
                bool tangentes = m.HasVertexAttribute(VertexAttribute.Tangent);
                w.Write(tangentes);
                if (tangentes) { foreach (Vector4 v in m.tangents) { Ecrire(w, v); } }
                // colors : 0 absent | 1 unorm8 canal a canal | 2 float4 pour tout autre format.
                int moduleCouleurs = !m.HasVertexAttribute(VertexAttribute.Color)
                    ? 0
                    : m.GetVertexAttributeFormat(VertexAttribute.Color) ==
                        VertexAttributeFormat.UNorm8
                        ? 1
                        : 2;
                w.Write(moduleCouleurs);
                // In mode 1 a vertex takes 4 bytes and in mode 2 it takes 16, so 100 vertices add
                // 400 or 1600 bytes.
                if (moduleCouleurs == 1) { foreach (Color32 c in m.colors32) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); } }
                if (moduleCouleurs == 2) { foreach (Color c in m.colors) { Ecrire(w, new Vector4(c.r, c.g, c.b, c.a)); } }
                List<Vector4> uvs = new List<Vector4>();
                for (int ordre = 0; ordre < 8; ordre++)
                {
                    VertexAttribute a = VertexAttribute.TexCoord0 + ordre;
                    // An absent channel writes dimension 0 and nothing else; for a 2D channel only
                    // x and y of each Vector4 are written.
                    int dimension = m.HasVertexAttribute(a) ? m.GetVertexAttributeDimension(a) : 0;
                    w.Write(dimension);
                    if (dimension == 0) { continue; }
                    // The list is reused across channels, and GetUVs refills it for each one.
                    m.GetUVs(ordre, uvs);
                    foreach (Vector4 uv in uvs)
                    {
                        for (int c = 0; c < dimension; c++) { w.Write(uv[c]); }
                    }
                }
                w.Write(m.subMeshCount);
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    SubMeshDescriptor d = m.GetSubMesh(s);
                    w.Write((int)d.topology);
                    w.Write(d.baseVertex);
                    // The indices are taken without baseVertex applied, which is written on its
                    // own just above.
                    int[] indices = m.GetIndices(s, false);
                    w.Write(indices.Length);
                    foreach (int i in indices) { w.Write(i); }
                }
                Matrix4x4[] bindposes = m.bindposes;
                w.Write(bindposes.Length);
                foreach (Matrix4x4 b in bindposes)
                {
                    // The single-index Matrix4x4 indexer walks the 16 elements in column-major
                    // order.
                    for (int i = 0; i < 16; i++) { w.Write(b[i]); }
                }
                byte[] bonesPerVertex = m.GetBonesPerVertex().ToArray();
                w.Write(bonesPerVertex.Length);
                // One byte per vertex, written after its count.
                w.Write(bonesPerVertex);
                BoneWeight1[] weights = m.GetAllBoneWeights().ToArray();
                w.Write(weights.Length);
                foreach (BoneWeight1 bw in weights)
                {
                    // Each entry writes its weight, then its bone index.
                    w.Write(bw.weight);
                    w.Write(bw.boneIndex);
                }
                w.Write(m.blendShapeCount);
                for (int l = 0; l < m.blendShapeCount; l++)
                {
                    byte[] nom = Encoding.UTF8.GetBytes(m.GetBlendShapeName(l));
                    // The name is prefixed by its UTF-8 byte count, not its char count.
                    w.Write(nom.Length);
                    w.Write(nom);
                    int cadres = m.GetBlendShapeFrameCount(l);
                    w.Write(cadres);
                    // The delta arrays are sized to the vertex count and reused for each frame; a
                    // frame adds a 4-byte weight plus 36 bytes per vertex.
                    Vector3[] dv = new Vector3[sommets];
                    Vector3[] dn = new Vector3[sommets];
                    Vector3[] dt = new Vector3[sommets];
                    for (int i = 0; i < cadres; i++)
                    {
                        w.Write(m.GetBlendShapeFrameWeight(l, i));
                        m.GetBlendShapeFrameVertices(l, i, dv, dn, dt);
                        foreach (Vector3 v in dv) { Ecrire(w, v); }
                        foreach (Vector3 v in dn) { Ecrire(w, v); }
                        foreach (Vector3 v in dt) { Ecrire(w, v); }
                    }
                }
                Bounds b1 = m.bounds;
                Ecrire(w, b1.center);
                Ecrire(w, b1.extents);
                w.Flush();
                // The writer is flushed before the stream is read, so every byte is hashed.
                return Sha256(ms.ToArray());
            }
        }

        private static void Ecrire(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static void Ecrire(BinaryWriter w, Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }

        /// <summary>64 caractères de 0-9a-f.</summary>
        public static bool EstUnSha256(string s)
        {
            // Only lowercase hex is accepted, matching the "x2" format used by Sha256.
            if (s == null || s.Length != 64) { return false; }
            foreach (char c in s)
            {
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) { return false; }
            }
            return true;
        }

        public static string Sha256(byte[] octets)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] o = sha.ComputeHash(octets);
                StringBuilder s = new StringBuilder(64);
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64
                // characters.
                foreach (byte x in o) { s.Append(x.ToString("x2")); }
                return s.ToString();
            }
        }
    }
}
