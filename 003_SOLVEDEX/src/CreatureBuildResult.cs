/*
 * Holds what one build produces: the genome used, its palette, and the two skinned mesh parts
 * filled by the mesh builder.
 */
using UnityEngine;

/// <summary>Résultat de <see cref="CreatureMeshBuilder.Build"/>.</summary>
public class CreatureBuildResult
{
    public CreatureGenome genome;
    public CreatureMeshPart body = new CreatureMeshPart();
    public CreatureMeshPart extremities = new CreatureMeshPart();
    public CreaturePalette palette;

    public int GetTotalVertexCount()
    {
        return body.vertices.Count + extremities.vertices.Count;
    }
}
