using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// CreatureInterpreter — MAILLEUR : les pièces loftées sont projetées sur la coque fusionnée du
/// SDF (primitives lissées entre elles), puis chaque sommet reçoit sa primitive dominante, son
/// spéculaire, sa courbure et sa normale de contour.
/// </summary>
internal static class CreatureInterpreterMesher
{
    /// <summary>Au-delà de cette fraction du rayon du corps sous la surface, un sommet est interne.</summary>
    const float ProfondeurDEffondrement = 0.42f;

    public static void EmitBody(CreatureInterpreterContext ctx)
    {
        int debut = ctx.verts.Count;
        int premierIndice = ctx.tris.Count;
        CreatureInterpreterGeometry.EmitBody(ctx);
        int nombre = ctx.verts.Count - debut;
        if (nombre == 0) return;
        bool fusion = ctx.prims != null && ctx.prims.Count > 0 && !CreatureInterpreter.DebugPartColors;
        if (fusion)
        {
            CreatureSdf.BakeBlendShell(ctx.verts, ctx.normals, ctx.colors, debut, nombre, ctx.prims, ctx.blendK,
                ctx.bodyRadius * ProfondeurDEffondrement);
        }

        for (int i = debut; i < debut + nombre; i++)
        {
            Vector3 n = ctx.normals[i];
            ctx.normals[i] = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
            int prim = fusion ? PrimitiveDominante(ctx.prims, ctx.verts[i]) : -1;
            ctx.vertexPrim.Add(prim);
            ctx.specGloss.Add(prim >= 0 && ctx.primSpec != null && prim < ctx.primSpec.Count ? ctx.primSpec[prim] : new Vector2(0.07f, 0.35f));
            ctx.outlineNormals.Add(ctx.normals[i]);
        }
        ctx.curvature.AddRange(Courbures(ctx, debut, nombre, premierIndice));
    }

    /// <summary>La primitive la plus proche du sommet (distance signée minimale).</summary>
    static int PrimitiveDominante(List<CreatureSdf.Prim> prims, Vector3 p)
    {
        int meilleure = -1;
        float min = float.PositiveInfinity;
        for (int k = 0; k < prims.Count; k++)
        {
            float d = CreatureSdf.PrimDistance(prims[k], p);
            if (d < min) { min = d; meilleure = k; }
        }
        return meilleure;
    }

    /// <summary>
    /// La courbure par sommet, 0.5 pour un plan : les voisins sous le plan tangent (bosse)
    /// la font monter, au-dessus (creux) descendre.
    /// </summary>
    static float[] Courbures(CreatureInterpreterContext ctx, int debut, int nombre, int premierIndice)
    {
        var somme = new float[nombre];
        var voisins = new int[nombre];
        for (int t = premierIndice; t + 2 < ctx.tris.Count; t += 3)
        {
            for (int c = 0; c < 3; c++)
            {
                int a = ctx.tris[t + c], b = ctx.tris[t + (c + 1) % 3];
                if (a < debut || b < debut || a >= debut + nombre || b >= debut + nombre) continue;
                Ajouter(ctx, somme, voisins, debut, a, b);
                Ajouter(ctx, somme, voisins, debut, b, a);
            }
        }
        var courbures = new float[nombre];
        for (int i = 0; i < nombre; i++)
            courbures[i] = voisins[i] > 0 ? Mathf.Clamp01(0.5f - 0.5f * somme[i] / voisins[i]) : 0.5f;
        return courbures;
    }

    static void Ajouter(CreatureInterpreterContext ctx, float[] somme, int[] voisins, int debut, int de, int vers)
    {
        Vector3 arete = ctx.verts[vers] - ctx.verts[de];
        if (arete.sqrMagnitude < 1e-14f) return;
        somme[de - debut] += Vector3.Dot(ctx.normals[de], arete.normalized);
        voisins[de - debut]++;
    }
}
