/*
 * Derives the uniform scale that fits a hat's crown to a character's head, and measures that crown
 * from the hat's vertices. TryMeasureCrownRadius slices the piece into 64 height bands and keeps
 * the bands whose points surround the centre. Analyse then looks upward from the bottom for the
 * step where the brim gives way to the crown. TryResolveScale combines that crown radius with the
 * fraction from FractionCible, the radius from ResolveFitRadius and any edge-guard factor, and
 * TryApply writes the result to localScale. FacteurDuChapeauPose runs the same ratio backwards on
 * a posed hat.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CosmeticHatCrown
{
    public const float BrimDropFraction = 0.15f;
    /// <summary>
    /// Share of the bands, counted from the bottom, that the first Analyse pass scans; 0.5 of 64
    /// means bands 0 to 31.
    /// </summary>
    public const float CrownScanTopFraction = 0.50f;
    /// <summary>
    /// Crown candidates narrower than this share of the piece's half-width are refused.
    /// </summary>
    public const float MinCrownFraction = 0.25f;
    private const int BandCount = 64;
    private const int SectorCount = 16;
    /// <summary>
    /// A band counts only if ceil(0.75 × 16) = 12 or more of its 16 angular sectors hold a vertex.
    /// </summary>
    private const float MinSectorCoverage = 0.75f;
    public const float PartDeLEmpriseParDefaut = 1f;

    /// <summary>
    /// Public, mutable fractions of the fit radius the crown should reach: CrownFit when the head
    /// width was measured, CrownFitEllipsoide otherwise.
    /// </summary>
    public static float CrownFit = 0.62f;

    public static float CrownFitEllipsoide = 0.90f;

    /// <summary>
    /// True when the anchors carry a contract-measured head whose fit radius is not just the mean
    /// of the x and z skull radii. With radii 0.10 and 0.12 the mean is 0.11: a fit radius of 0.11
    /// gives false and the 0.90 fraction, while 0.105 gives true and 0.62. Missing skull radii
    /// count as measured.
    /// </summary>
    public static bool LargeurDeTeteMesuree(CosmeticAnchors anchors)
    {
        if (anchors == null || !anchors.headMeasuredFromContract || anchors.hatFitRadius <= 0.001f)
            return false;
        Vector3 r = anchors.hatSkullRadii;
        if (r.x <= 0.0001f || r.z <= 0.0001f)
            return true;
        return Mathf.Abs(anchors.hatFitRadius - 0.5f * (r.x + r.z)) > 0.0001f;
    }

    public static float FractionCible(CosmeticAnchors anchors)
    {
        return LargeurDeTeteMesuree(anchors) ? CrownFit : CrownFitEllipsoide;
    }

    /// <summary>
    /// Multiplier on the face-derived half-width that caps the fit radius; 0 or below turns the cap
    /// off.
    /// </summary>
    public static float FaceWidthBound = 0f;

    /// <summary>
    /// Returns the head fit radius, or the face cap when that is smaller, with a verdict for the
    /// log. With faceFitRadius 0.045 the half-face is 0.1, and FaceWidthBound 0.9 gives a cap of
    /// 0.09. That cap replaces a head radius of 0.11 but leaves 0.08 unchanged. The cap applies
    /// only when the face radius is flagged as measured from width.
    /// </summary>
    public static float ResolveFitRadius(CosmeticAnchors anchors, out string verdict)
    {
        verdict = "aucune ancre";
        if (anchors == null) return 0f;

        float tete = anchors.hatFitRadius;
        if (FaceWidthBound <= 0f)
        {
            verdict = "borne de face DÉSARMÉE — tête " + tete.ToString("F4");
            return tete;
        }
        if (!anchors.faceRadiusFromMeasuredWidth || anchors.faceFitRadius <= 0.001f)
        {
            verdict = "borne de face INAPPLICABLE (largeur de face non mesurée par le contrat) — tête " + tete.ToString("F4");
            return tete;
        }

        float demiFace = anchors.faceFitRadius / 0.45f;
        float borne = FaceWidthBound * demiFace;
        if (borne >= tete)
        {
            verdict = "borne de face INACTIVE (" + borne.ToString("F4") + " ≥ tête " + tete.ToString("F4") + " ; demi-face " + demiFace.ToString("F4") + ")";
            return tete;
        }
        verdict = "BORNE PAR LA FACE : " + tete.ToString("F4") + " → " + borne.ToString("F4") + " (k=" + FaceWidthBound.ToString("F2") + " × demi-face " + demiFace.ToString("F4") + ")";
        return borne;
    }

    public static float CrownScale(float fitRadius, float crownRadius)
    {
        return CrownScale(fitRadius, crownRadius, CrownFit);
    }

    /// <summary>
    /// Scale at which a crown of crownRadius reaches fraction × fitRadius: fit 0.11, crown 0.2 and
    /// fraction 0.62 give 0.341. The divisor is floored at 0.0001.
    /// </summary>
    public static float CrownScale(float fitRadius, float crownRadius, float fraction)
    {
        return fraction * fitRadius / Mathf.Max(0.0001f, crownRadius);
    }

    public static bool TryApply(GameObject inst, CosmeticAnchors anchors, string etiquette)
    {
        return TryApply(inst, anchors, etiquette, null);
    }

    /// <summary>
    /// Pose runs only when a scale was resolved, so on failure the piece keeps its current scale.
    /// </summary>
    public static bool TryApply(GameObject inst, CosmeticAnchors anchors, string etiquette, string cleDePiece)
    {
        float scale;
        return TryResolveScale(inst, anchors, etiquette, cleDePiece, out scale) && Pose(inst, scale);
    }

    public static bool TryResolveScale(GameObject inst, CosmeticAnchors anchors, string etiquette, out float scale)
    {
        return TryResolveScale(inst, anchors, etiquette, null, out scale);
    }

    public static bool TryResolveScale(GameObject inst, CosmeticAnchors anchors, string etiquette, string cleDePiece, out float scale)
    {
        // The default of 1 is meaningful only when the method returns true.
        scale = 1f;
        if (inst == null || anchors == null || anchors.hatFitRadius <= 0.001f)
        {
            Journal(etiquette, "aucune dérivation (pièce, ancres ou hatFitRadius absent) — échelle d'appel conservée");
            return false;
        }

        float crownRadius;
        string verdict;
        CosmeticPieceSamples.Source nsrcCrown;
        string detailCrown;
        if (!CosmeticPieceSamples.TryCalotte(inst, out crownRadius, out nsrcCrown, out detailCrown))
        {
            Journal(etiquette, "calotte NON mesurable (" + detailCrown + ", source=" + CosmeticPieceSamples.NomDeSource(nsrcCrown) + ") — échelle d'appel conservée");
            return false;
        }

        bool partieDuCrane = LargeurDeTeteMesuree(anchors);
        // Picks the same fraction FractionCible does, which lets FacteurDuChapeauPose invert this
        // scale.
        float fraction = partieDuCrane ? CrownFit : CrownFitEllipsoide;
        float fit = ResolveFitRadius(anchors, out verdict);
        scale = CrownScale(fit, crownRadius, fraction);

        // A guard factor above 1 multiplies the scale just computed; 1 or less leaves it
        // unchanged.
        float facteurDeGarde = CosmeticGardeDuBord.Facteur(anchors, cleDePiece, crownRadius);
        if (facteurDeGarde > 1f)
        {
            scale = facteurDeGarde * fraction * fit / Mathf.Max(0.0001f, crownRadius);
            verdict = verdict + " ; ⭐ GARDE DU BORD ×" + facteurDeGarde.ToString("F3") + " (" + cleDePiece + ")";
        }

        Journal(etiquette, "COSMETIC_HAT_FIT slug=" + (etiquette ?? "?")
            + " source=" + (partieDuCrane ? "largeur-tete-pipeline" : "ellipsoide-crane")
            + " calotte=" + crownRadius.ToString("F4")
            + " tete=" + anchors.hatFitRadius.ToString("F4")
            + " fit=" + fit.ToString("F4")
            + " echelle=" + scale.ToString("F4")
            + " (fraction=" + fraction.ToString("F2") + " ; " + verdict
                + " ; source=" + CosmeticPieceSamples.NomDeSource(nsrcCrown) + " ; " + detailCrown + ")");
        return true;
    }

    /// <summary>
    /// Reads back how far a posed hat's scale exceeds the plain crown fit, as base scale × crown
    /// radius ÷ (fraction × fit radius). A hat posed exactly at CrownScale gives 1, and one posed
    /// with an extra ×1.17 gives about 1.17 if its crown measures the same. Results up to 1.0001
    /// and every failure return 1.
    /// </summary>
    public static float FacteurDuChapeauPose(GameObject chapeau, float echelleDeBase, CosmeticAnchors anchors)
    {
        if (chapeau == null || anchors == null
            || anchors.hatFitRadius <= 0.001f || !(echelleDeBase > 0f))
            return 1f;

        float calotte;
        CosmeticPieceSamples.Source nsrc;
        string detCalotte;
        if (!CosmeticPieceSamples.TryCalotte(chapeau, out calotte, out nsrc, out detCalotte))
            return 1f;

        string verdict;
        float fit = FractionCible(anchors) * ResolveFitRadius(anchors, out verdict);
        if (!(fit > 1e-6f)) return 1f;

        float exposant = echelleDeBase * calotte / fit;
        if (!(exposant > 1f + 1e-4f)) return 1f;
        return exposant;
    }

    /// <summary>
    /// Reuses the cached factor while the instance, the anchors and the base x scale all match
    /// exactly; any change triggers a fresh measurement that refills the cache.
    /// </summary>
    public static float FacteurDuChapeauPose(CosmeticAttach.CosmeticPlacementPiece piece, CosmeticAnchors anchors)
    {
        if (piece == null || piece.instance == null) return 1f;

        if (piece.facteurDeCoiffeLuSur == piece.instance
            && piece.facteurDeCoiffeLuPour == anchors
            && piece.facteurDeCoiffeLuAEchelle == piece.echelleDeBase.x)
            return piece.facteurDeCoiffeLu;

        float f = FacteurDuChapeauPose(piece.instance, piece.echelleDeBase.x, anchors);
        piece.facteurDeCoiffeLu = f;
        piece.facteurDeCoiffeLuSur = piece.instance;
        piece.facteurDeCoiffeLuPour = anchors;
        piece.facteurDeCoiffeLuAEchelle = piece.echelleDeBase.x;
        return f;
    }

    static bool Pose(GameObject inst, float scale)
    {
        inst.transform.localScale = Vector3.one * scale;
        return true;
    }

    /// <summary>
    /// Measures the vertices that CollectVerticesRootLocal gathers in the root's local space.
    /// </summary>
    public static bool TryMeasureCrownRadius(GameObject pieceRoot, out float crownRadius, out string verdict)
    {
        crownRadius = 0f;
        verdict = "aucune géométrie";
        if (pieceRoot == null) return false;

        var pts = new List<Vector3>();
        CosmeticPieceSamples.CollectVerticesRootLocal(pieceRoot, pts);
        return TryMeasureCrownRadius(pts, out crownRadius, out verdict);
    }

    public static bool TryMeasureCrownRadius(List<Vector3> pts, out float crownRadius, out string verdict)
    {
        string categorie;
        return TryMeasureCrownRadius(pts, out crownRadius, out verdict, out categorie);
    }

    /// <summary>
    /// Every categorie value that TryMeasureCrownRadius and Analyse assign, in alphabetical order.
    /// </summary>
    public static readonly string[] CategoriesDeVerdict = new string[]
    {
        "aucun-sommet", "aucune-geometrie", "bord-detecte", "coque-nue",
        "hauteur-degeneree", "profil-vide", "refus-coque-etroite",
        "refus-pointe", "sans-demi-largeur",
    };

    /// <summary>
    /// Builds a bottom-to-top profile of band half-widths and finds the crown in it; it fails early
    /// on null or empty input or a piece with no height.
    /// </summary>
    public static bool TryMeasureCrownRadius(List<Vector3> pts, out float crownRadius, out string verdict, out string categorie)
    {
        crownRadius = 0f;
        verdict = "aucune géométrie";
        categorie = "aucune-geometrie";
        if (pts == null) return false;
        if (pts.Count == 0)
        {
            verdict = "aucun sommet";
            categorie = "aucun-sommet";
            return false;
        }

        float minY = float.MaxValue, maxY = float.MinValue;
        float minX = float.MaxValue, maxX = float.MinValue;
        float minZ = float.MaxValue, maxZ = float.MinValue;
        for (int i = 0; i < pts.Count; i++)
        {
            Vector3 p = pts[i];
            if (p.y < minY) minY = p.y;
            if (p.y > maxY) maxY = p.y;
            if (p.x < minX) minX = p.x;
            if (p.x > maxX) maxX = p.x;
            if (p.z < minZ) minZ = p.z;
            if (p.z > maxZ) maxZ = p.z;
        }

        float hauteur = maxY - minY;
        if (!(hauteur > 1e-5f))
        {
            verdict = "hauteur de pièce dégénérée (" + hauteur.ToString("F5") + " u)";
            categorie = "hauteur-degeneree";
            return false;
        }
        const int nBandes = BandCount;
        float dy = hauteur / nBandes;
        // Half-widths are measured from the centre of the bounding box, not from the vertex
        // average.
        float cx = 0.5f * (minX + maxX);
        float cz = 0.5f * (minZ + maxZ);

        const int nSecteurs = SectorCount;

        float[] bands = new float[nBandes];
        bool[,] couvert = new bool[nBandes, nSecteurs];
        for (int i = 0; i < nBandes; i++) bands[i] = -1f;

        for (int i = 0; i < pts.Count; i++)
        {
            // Band 0 is the bottom; a vertex at maxY computes to index 64 and is clamped into band
            // 63.
            int k = (int)((pts[i].y - minY) / dy);
            if (k < 0) k = 0;
            if (k >= nBandes) k = nBandes - 1;
            float dx = pts[i].x - cx;
            float dz = pts[i].z - cz;
            // Only the x distance sets a band's half-width; z is used just for the sector test.
            float rx = Mathf.Abs(dx);
            if (rx > bands[k]) bands[k] = rx;

            // Atan2 plus π lies in 0 to 2π, so the index runs from 0 to 16, and the clamp folds
            // the exact 2π case into sector 15.
            int secteur = (int)((Mathf.Atan2(dz, dx) + Mathf.PI) * nSecteurs / (2f * Mathf.PI));
            if (secteur < 0) secteur = 0;
            if (secteur >= nSecteurs) secteur = nSecteurs - 1;
            couvert[k, secteur] = true;
        }
        for (int k = 0; k < nBandes; k++)
        {
            int n = 0;
            for (int s = 0; s < nSecteurs; s++) if (couvert[k, s]) n++;

            // Bands covered in fewer than 12 sectors become -1, so points bunched on one side set
            // no half-width.
            if (n < Mathf.CeilToInt(MinSectorCoverage * nSecteurs))
                bands[k] = -1f;
        }

        float pleineLargeur = 0.5f * (maxX - minX);
        // The first pass checks the bottom half only; if it fails, the whole piece is scanned and
        // both verdicts are kept for the log.
        if (Analyse(bands, CrownScanTopFraction, pleineLargeur, out crownRadius, out verdict, out categorie))
            return true;

        string echecRognage = verdict;
        if (Analyse(bands, 1.0f, pleineLargeur, out crownRadius, out verdict, out categorie))
        {
            verdict = "SECOND PASSAGE (pièce entière) — " + verdict + " [1er : " + echecRognage + "]";
            return true;
        }
        verdict = echecRognage + " ; second passage : " + verdict;
        return false;
    }

    public static bool Analyse(float[] bands, float topFraction, float pieceHalfWidth, out float crownRadius, out string verdict)
    {
        string categorie;
        return Analyse(bands, topFraction, pieceHalfWidth, out crownRadius, out verdict, out categorie);
    }

    /// <summary>
    /// Walks bands from index 0 upward, tracking the widest half-width so far. The first band at or
    /// below 85% of that maximum is taken as the crown: bands 0.30, 0.30, 0.18 give 0.18, since
    /// 0.18 ≤ 0.255. With no such drop, the widest half-width is the crown. Either candidate is
    /// refused when it is below 0.25 of the piece's half-width.
    /// </summary>
    public static bool Analyse(float[] bands, float topFraction, float pieceHalfWidth, out float crownRadius, out string verdict, out string categorie)
    {
        crownRadius = 0f;
        verdict = "profil vide";
        categorie = "profil-vide";
        if (bands == null || bands.Length == 0) return false;

        // At least one band is always scanned, and never more than the array holds.
        int topIdx = Mathf.Clamp(Mathf.RoundToInt(bands.Length * topFraction), 1, bands.Length);

        float running = -1f;
        float demiLargeur = Mathf.Max(0f, pieceHalfWidth);

        for (int k = 0; k < topIdx; k++)
        {
            float r = bands[k];
            // Empty bands, including those dropped for low coverage, neither end the run nor widen
            // it.
            if (r < 0f) continue;

            if (running > 0f && r <= 0.85f * running)
            {
                string detail = " (chute de " + running.ToString("F4") + " à " + r.ToString("F4")
                    + " u à la tranche " + k + "/" + bands.Length
                    + ", demi-largeur de la pièce " + demiLargeur.ToString("F4") + " u)";
                // The first drop decides: a refused candidate ends the analysis instead of
                // searching further up.
                if (r < MinCrownFraction * demiLargeur)
                {
                    verdict = "REFUS fail-closed — calotte candidate sous " + MinCrownFraction.ToString("F2")
                        + " × la demi-largeur de la pièce" + detail;
                    categorie = "refus-pointe";
                    return false;
                }
                crownRadius = r;
                verdict = "BORD détecté" + detail;
                categorie = "bord-detecte";
                return crownRadius > 1e-4f;
            }

            if (r > running) running = r;
        }

        if (running <= 1e-4f)
        {
            verdict = "aucune demi-largeur exploitable dans le bas de la pièce";
            categorie = "sans-demi-largeur";
            return false;
        }

        if (running < MinCrownFraction * demiLargeur)
        {
            verdict = "REFUS fail-closed — seule coque du balayage (" + running.ToString("F4")
                + " u) sous " + MinCrownFraction.ToString("F2") + " × la demi-largeur de la pièce ("
                + demiLargeur.ToString("F4") + " u) : ce n'est pas une calotte";
            categorie = "refus-coque-etroite";
            return false;
        }

        crownRadius = running;
        verdict = "aucun bord (pièce à coque nue) : calotte = plus grande demi-largeur du bas ("
            + running.ToString("F4") + " u)";
        categorie = "coque-nue";
        return true;
    }

    /// <summary>
    /// Journal adds lines only while this list is non-null.
    /// </summary>
    public static List<string> HatCrownLog;

    static void Journal(string etiquette, string ligne)
    {
        if (HatCrownLog == null) return;
        HatCrownLog.Add("- Chapeau " + (etiquette ?? "?") + " : " + ligne);
    }
}
