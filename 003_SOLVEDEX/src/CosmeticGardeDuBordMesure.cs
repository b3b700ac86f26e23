/*
 * Searches for the largest trial headwear factor above 1 that a hat can take without its
 * front-brim gap rising more than 0.08 hat-fit radii above its gap at factor 1. Depart derives a
 * starting factor from the measured head, and GrilleDeDescente turns it into a descending list of
 * candidates. Garder calls Essayer once at factor 1, then once per candidate until Tient accepts
 * one. Each Essayer call equips the piece on a throwaway clone of the model and measures the gap
 * through JourSousLeBordAvant; only the returned Garde survives between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class CosmeticGardeDuBordMesure
{
    /// <summary>
    /// Lists depart itself, then each multiple of 0.05 above 1 that is below it, ending with 1.00.
    /// For depart 1.17 the while loop stops at n0 = 3, giving 1.17, 1.15, 1.10, 1.05, 1.00; for
    /// 1.15 the strict test avoids a duplicate, giving 1.15, 1.10, 1.05, 1.00. Depart not above 1,
    /// NaN included, yields an empty list.
    /// </summary>
    public static List<float> GrilleDeDescente(float depart)
    {
        var grille = new List<float>();
        if (!(depart > 1f)) return grille;

        grille.Add(depart);
        const int pas = 5;
        int n0 = 0;
        while ((100 + pas * (n0 + 1)) / 100f < depart) n0++;
        for (int n = n0; n >= 0; n--)
        {
            float f = (100 + pas * n) / 100f;
            if (f < depart) grille.Add(f);
        }
        return grille;
    }

    /// <summary>
    /// Accepts a trial gap at most 0.08 above the factor-1 gap, both in hat-fit radii: with a
    /// baseline of 0.02, a trial of 0.09 holds and 0.11 does not.
    /// </summary>
    public static bool Tient(float jourAujourdhui, float jour)
    {
        if (float.IsNaN(jour)) return false;
        // An infinite trial gap, such as the +Infinity returned when no front vertex was measured,
        // counts as holding; an unusable baseline is taken as 0.
        if (float.IsInfinity(jour)) return true;
        double ecart = float.IsInfinity(jourAujourdhui) || float.IsNaN(jourAujourdhui) ? 0d : jourAujourdhui;
        return jour - ecart <= 0.08f;
    }

    /// <summary>
    /// Returns the smallest vertical gap, divided by the hat-fit radius R, between the hat's lower
    /// silhouette in front and the body's carrier surface below it. It is NaN when an input, the
    /// carrier or the silhouette is missing, and +Infinity when no vertex qualifies. Points are
    /// expressed relative to the body's position with its rotation undone, so y runs along the
    /// body's up axis.
    /// </summary>
    public static float JourSousLeBordAvant(GameObject chapeau, CosmeticAnchors ancres, SkinnedMeshRenderer corps)
    {
        if (chapeau == null || ancres == null || ancres.hatTop == null || ancres.faceFront == null || corps == null)
            return float.NaN;

        float R = ancres.hatFitRadius;
        Vector3 axe = corps.transform.up;
        Quaternion inverse = Quaternion.Inverse(corps.transform.rotation);
        Vector3 origine = corps.transform.position;
        Vector3 p0 = inverse * (ancres.hatTop.position - origine);

        CosmeticCoiffe.SurfacePorteuse carrier = CosmeticCoiffe.SurfacePorteuseDe(
            corps, p0, R, ancres.hatCarrierDepthFraction, ancres.hatCarrierDepthAxis);
        if (carrier == null) return float.NaN;

        // The face direction is flattened onto the body's horizontal plane first, so only its x
        // and z matter in the front test.
        Vector3 frontCorps = inverse * Vector3.ProjectOnPlane(ancres.faceFront.forward, axe).normalized;

        var sommets = new List<Vector3>();
        Vector3 normaleLue;
        CosmeticPieceSamples.Source source;
        string nomMesh;
        if (!CosmeticPieceSamples.TrySilhouetteBasse(chapeau, sommets, out normaleLue, out source, out nomMesh))
            return float.NaN;

        Matrix4x4 local = chapeau.transform.localToWorldMatrix;
        float pire = float.PositiveInfinity;
        foreach (var sPiece in sommets)
        {
            Vector3 d = inverse * (local.MultiplyPoint3x4(sPiece) - origine);
            // Keeps only vertices more than 0.3 R ahead of the hat top along the face direction:
            // with R = 0.1, a vertex 0.02 ahead is skipped and one 0.05 ahead is measured.
            if ((d.x - p0.x) * frontCorps.x + (d.z - p0.z) * frontCorps.z <= 0.3f * R)
                continue;

            float baseCorporelle;
            // Vertices with no carrier height under them are skipped rather than counted.
            if (!carrier.TryHauteur(d.x, d.z, out baseCorporelle)) continue;
            pire = Mathf.Min(pire, d.y - baseCorporelle);
        }

        return float.IsInfinity(pire) ? pire : pire / R;
    }

    /// <summary>
    /// Starting factor: the local value from MesurerLaCoiffe divided by the target fit, which is
    /// the target fraction times the resolved fit radius. With local 0.08 and fit 0.62 × 0.11 =
    /// 0.0682, the result is about 1.17. It returns 0 when hatHeadwearLift is not positive, the hat
    /// top or body mesh is missing, or the measurement is not positive, and GrilleDeDescente turns
    /// 0 into an empty list.
    /// </summary>
    public static float Depart(GameObject modele)
    {
        var ancres = modele != null ? modele.GetComponentInChildren<CosmeticAnchors>(true) : null;
        if (ancres == null || !(ancres.hatHeadwearLift > 0f) || ancres.hatTop == null)
            return 0f;

        var avatar = modele.GetComponentInChildren<CreatureAvatar>(true);
        var renderer = CosmeticAttach.ResolveBodyRenderer(modele, avatar);
        if (renderer == null || renderer.sharedMesh == null) return 0f;

        float calotte, brim, local, reserve;
        string verdict;
        CosmeticCoiffe.MesurerLaCoiffe(
            renderer.sharedMesh.vertices,
            renderer.sharedMesh.triangles,
            renderer.transform.InverseTransformPoint(ancres.hatTop.position),
            ancres.hatFitRadius,
            ancres.headMeasuredFromContract && ancres.headTopIsApparelBase,
            ancres.hatSkullRadii,
            CosmeticCoiffe.CapDeLaMesure(ancres, renderer),
            out calotte, out brim, out local, out reserve, out verdict);

        string source;
        float fit = CosmeticHatCrown.FractionCible(ancres) * CosmeticHatCrown.ResolveFitRadius(ancres, out source);
        if (!(local > 0f) || !(fit > 1e-6f)) return 0f;

        return local / fit;
    }

    /// <summary>
    /// Equips one piece at one factor on a clone and returns its front-brim gap, putting the posed
    /// crown radius in calotte (NaN if unmeasurable). refus receives a short code for bad input,
    /// disallowed pose computation, an unknown key prefix, an incomplete carrier or a provisional
    /// pose. A missing posed hat returns NaN with refus left null.
    /// </summary>
    public static float Essayer(GameObject modele, Scene scene, string cleDePiece, float facteur,
                                out float calotte, out string refus)
    {
        calotte = float.NaN;
        refus = null;
        if (modele == null || string.IsNullOrEmpty(cleDePiece) || !(facteur >= 1f))
        {
            refus = "entree-invalide";
            return float.NaN;
        }
        if (!CosmeticAttach.CalculDePosePermis)
        {
            refus = "calcul-de-pose-interdit";
            return float.NaN;
        }

        // Keys are "L:" plus a HatType name for the Character path, or "P:" plus a pipeline key;
        // the prefix is stripped before use.
        bool estLegacy = cleDePiece.StartsWith("L:", System.StringComparison.Ordinal);
        bool estPipeline = !estLegacy && cleDePiece.StartsWith("P:", System.StringComparison.Ordinal);
        if (!estLegacy && !estPipeline)
        {
            refus = "type-de-cle-inconnu";
            return float.NaN;
        }

        // Every change happens on this clone, which the finally block destroys on each return and
        // on any exception, including the one Enum.Parse throws for an unknown hat name.
        GameObject sonde = Object.Instantiate(modele);
        try
        {
            if (scene.IsValid()) SceneManager.MoveGameObjectToScene(sonde, scene);

            var racine = sonde.GetComponent<Character>();
            var ancres = sonde.GetComponentInChildren<CosmeticAnchors>(true);
            var avatar = sonde.GetComponentInChildren<CreatureAvatar>(true);
            if (ancres == null || (estLegacy && racine == null))
            {
                refus = "porteur-incomplet";
                return float.NaN;
            }

            // The trial factor is stored on the anchors before the equip runs, and the two
            // saved-pose calls bracket the equip in this order.
            ancres.facteurDeCoiffeDEssai = facteur;
            ancres.ReleverLaPoseSauvee();

            if (estLegacy)
            {
                racine.equippedHat = (HatType)System.Enum.Parse(typeof(HatType), cleDePiece.Substring(2));
                racine.SetHat();
            }
            else
            {
                CosmeticAttach.AppliquerLaTenuePipeline(sonde, ancres, avatar, cleDePiece.Substring(2), "", "");
            }
            ancres.PoserLaPoseSauvee();

            var chapeau = ChapeauPose(sonde);
            if (chapeau == null) return float.NaN;
            if (CosmeticAttach.EstProvisoire(chapeau)) { refus = "pose-provisoire"; return float.NaN; }

            float calotteSonde;
            CosmeticPieceSamples.Source source;
            string detail;
            if (CosmeticPieceSamples.TryCalotte(chapeau, out calotteSonde, out source, out detail))
                calotte = calotteSonde;

            return JourSousLeBordAvant(chapeau, ancres, CosmeticAttach.ResolveBodyRenderer(sonde, avatar));
        }
        finally
        {
            Object.DestroyImmediate(sonde);
        }
    }

    /// <summary>
    /// Prefers the hat posed by CosmeticAttach and falls back to the Character's legacy hat.
    /// </summary>
    private static GameObject ChapeauPose(GameObject porteur)
    {
        var attache = porteur.GetComponent<CosmeticAttach>();
        var vrai = attache != null ? attache.ChapeauPose : null;
        if (vrai != null) return vrai;

        var racine = porteur.GetComponent<Character>();
        return racine != null ? racine.ChapeauLegacyPose() : null;
    }

    /// <summary>
    /// Runs a baseline trial at factor 1, then tries grid factors from the largest down and keeps
    /// the first one Tient accepts, so the largest passing factor wins. The trailing 1.00 entry
    /// ends the loop, so depart 1.12 allows at most three trials (1.12, 1.10, 1.05). If none holds,
    /// facteur stays 1 and jour stays at the baseline gap.
    /// </summary>
    public static Garde Garder(GameObject modele, Scene scene, string cleDePiece, float depart)
    {
        var g = new Garde { facteur = 1f, };
        string refus;
        g.jourAujourdhui = Essayer(modele, scene, cleDePiece, 1f, out g.calotte, out refus);
        g.jour = g.jourAujourdhui;
        // Without a baseline crown radius, no search runs.
        if (refus != null || float.IsNaN(g.calotte)) { g.refus = refus; return g; }

        foreach (float f in GrilleDeDescente(depart))
        {
            if (!(f > 1f)) break;
            float jour = Essayer(modele, scene, cleDePiece, f, out _, out refus);
            g.essais++;
            // A refusal mid-search discards any progress and reports factor 1 with the baseline
            // gap.
            if (refus != null) { g.refus = refus; g.facteur = 1f; g.jour = g.jourAujourdhui; return g; }
            if (Tient(g.jourAujourdhui, jour)) { g.facteur = f; g.jour = jour; break; }
        }
        return g;
    }

    /// <summary>
    /// calotte and jourAujourdhui come from the factor-1 trial, facteur and jour from the accepted
    /// factor, and essais counts the trials after the baseline.
    /// </summary>
    public struct Garde
    {
        public float calotte;
        public float jourAujourdhui;
        public float facteur;
        public float jour;
        public int essais;
        public string refus;
    }
}
