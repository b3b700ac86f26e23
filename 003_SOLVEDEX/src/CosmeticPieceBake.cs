using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// La cuisson d'une pièce cosmétique importée. Les mesures du chemin machine
/// sont gravées une fois sur la racine du prefab : la calotte du chapeau
/// (CosmeticHatCrown) et la silhouette basse lue par CosmeticPieceSamples.
///
/// La version est écrite. Tout ce qui lit la cuisson regarde EstAJour avant
/// de lire les autres champs.
/// </summary>
public sealed class CosmeticPieceBake : MonoBehaviour
{
    /// <summary>
    /// La version d'aujourd'hui du schéma de cuisson.
    /// </summary>
    public const int VersionCourante = 2;

    /// <summary>
    /// Compared with VersionCourante by EstAJour; any other value marks the bake as stale.
    /// </summary>
    public int version;
    public bool calotteMesuree;
    public float calotteRayon;
    /// <summary>
    /// Cuire writes the measure's category here, not its verdict text.
    /// </summary>
    public string calotteVerdict;
    /// <summary>
    /// At most 64 points, as requested from ReduireEnSilhouetteBasse by Mesurer.
    /// </summary>
    public Vector3[] silhouetteBasse;
    public Vector3 sommetHaut;
    public int sommetsLus;

    /// <summary>Vrai si la cuisson est à jour. Tout consommateur regarde cette
    /// propriété avant de lire les autres champs : une cuisson périmée se
    /// remplace, elle ne se mélange pas.</summary>
    public bool EstAJour
    {
        get { return version == VersionCourante; }
    }

    public struct Mesure
    {
        public bool calotteMesuree;
        public float calotteRayon;
        public string verdict;
        public string categorie;
        public Vector3[] silhouetteBasse;
        public Vector3 sommetHaut;
        public int sommetsLus;
    }

    /// <summary>Les mesures d'une racine d'importé. Les sommets sont lus en
    /// repère racine via CosmeticPieceSamples.CollectVerticesRootLocal. La
    /// calotte vient de CosmeticHatCrown.TryMeasureCrownRadius, et la silhouette
    /// basse de CosmeticPieceSamples.ReduireEnSilhouetteBasse.</summary>
    public static Mesure Mesurer(GameObject racine, bool ignorerLaLisibilite)
    {
        List<Vector3> sommets = new List<Vector3>();
        CosmeticPieceSamples.CollectVerticesRootLocal(racine, sommets, ignorerLaLisibilite);

        // These defaults are what an empty mesh gets back: no crown, an empty silhouette and the
        // "aucun-sommet" category.
        Mesure mesure = new Mesure
        {
            sommetsLus = sommets.Count,
            silhouetteBasse = new Vector3[0],
            verdict = "aucun sommet",
            categorie = "aucun-sommet"
        };
        // Returning early keeps the crown and silhouette steps from ever seeing an empty list.
        if (sommets.Count == 0)
            return mesure;

        mesure.calotteMesuree = CosmeticHatCrown.TryMeasureCrownRadius(
            sommets, out mesure.calotteRayon, out mesure.verdict, out mesure.categorie);

        CosmeticPieceSamples.ReduireEnSilhouetteBasse(
            sommets, 64,
            out mesure.silhouetteBasse, out mesure.sommetHaut);
        return mesure;
    }

    /// <summary>L'écriture : les mesures sont gravées dans un composant posé sur
    /// la racine du prefab. La racine est toujours passée en argument
    /// explicite.</summary>
    public static CosmeticPieceBake Cuire(GameObject racine)
    {
        if (racine == null)
            throw new ArgumentNullException("racine");
        // A second bake on the same root is refused rather than overwritten, so a stale bake has
        // to be removed before baking again.
        if (racine.GetComponent<CosmeticPieceBake>() != null)
            throw new InvalidOperationException(
                "cuisson : la racine " + racine.name + " porte déjà une cuisson");

        // True lets vertices be read even from meshes not marked readable.
        Mesure mesure = Mesurer(racine, true);
        // A root with no readable vertex gets no component at all, so a present bake always has
        // sommetsLus > 0.
        if (mesure.sommetsLus == 0)
            throw new InvalidOperationException(
                "cuisson : aucun sommet lisible sur " + racine.name);

        CosmeticPieceBake bake = racine.AddComponent<CosmeticPieceBake>();
        bake.version = VersionCourante;
        bake.calotteMesuree = mesure.calotteMesuree;
        bake.calotteRayon = mesure.calotteRayon;
        bake.calotteVerdict = mesure.categorie;
        bake.silhouetteBasse = mesure.silhouetteBasse;
        bake.sommetHaut = mesure.sommetHaut;
        bake.sommetsLus = mesure.sommetsLus;
        return bake;
    }
}
