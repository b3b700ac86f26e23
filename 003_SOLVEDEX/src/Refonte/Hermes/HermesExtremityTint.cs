/*
 * Derives colours for a cloned avatar's hands and feet and writes them into one material that the
 * four extremity renderers share. ComputeMethodAAccent picks an accent from the manifest skin
 * tone, then the resolver, then the donor albedo average, and ClampExtremityAccent aligns its
 * value with the identity colour. TintDonorExtremitiesAsync copies the left-hand material,
 * replaces its _MainTex with a normalised grey luminance map, sets _Color and assigns the copy to
 * all four nodes. AppliquerLaCouleurPrincipaleAsync can later overwrite that _Color with a colour
 * sampled from the body albedo around the faceplate, divided by the luminance map's mean so that
 * texture times colour matches the sample. Each synchronous entry point blocks on its async twin
 * with a null agent, which selects direct readback or the GPU-less reader instead of the
 * background image reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    // Teinte identitaire des gants/chaussons et critères de visibilité du
    // visage utilisés pour colorer les extrémités du donneur.
    public static class HermesExtremityTint
    {
        /// <summary>
        /// Index 0, the left hand, is the renderer whose material is copied in
        /// TintDonorExtremitiesAsync and read back in AppliquerLaCouleurPrincipaleAsync;
        /// RequiredRenderer is also called for every name when the material is assigned.
        /// </summary>
        public static readonly string[] ExtremityNodes = { "Avo_LHand", "Avo_RHand", "Avo_LFoot", "Avo_RFoot" };
        private static float LastLuminanceMean = 1f;

        // Résolveur optionnel vers la méthode A runtime : retourne true et la
        // teinte Creature quand la créature a un avatar éditeur CreatureAvatar.
        public delegate bool DonorAvatarTintResolver(string sourceSlug, out Color tint);

        /// <summary>
        /// Per-channel tolerance used by IdentityColorsAreIndistinguishable; alpha is not compared.
        /// </summary>
        public const float IdentityColorDistinctionTolerance = 0.02f;
        public const float BandeBasseCouleurPrincipale = 0.3f;
        public const float BandeHauteCouleurPrincipale = 0.7f;
        /// <summary>
        /// Minimum number of triangles LireLaCouleurSurTableaux must keep in the face zone before
        /// it computes a colour; below it the search radius grows or the existing accent stays.
        /// </summary>
        public const int EchantillonsMinCouleurPrincipale = 20;

        /// <summary>
        /// Two colours count as the same when each of r, g and b differs by at most 0.02: (0.50,
        /// 0.30, 0.10) matches (0.51, 0.30, 0.10) but not (0.53, 0.30, 0.10).
        /// </summary>
        public static bool IdentityColorsAreIndistinguishable(Color left, Color right)
        {
            return Mathf.Abs(left.r - right.r) <= IdentityColorDistinctionTolerance
                && Mathf.Abs(left.g - right.g) <= IdentityColorDistinctionTolerance
                && Mathf.Abs(left.b - right.b) <= IdentityColorDistinctionTolerance;
        }

        /// <summary>
        /// Blocks on the async version with no agent and no measurer, so the pixels come from the
        /// GPU-less reader or a direct render-texture readback rather than the background image
        /// reader.
        /// </summary>
        public static Color ComputeIdentityColor(Texture albedo)
        {
            return ComputeIdentityColorAsync(albedo, null, null).GetAwaiter().GetResult();
        }

        public static async Task<Color> ComputeIdentityColorAsync(
            Texture albedo,
            IDeferAgent agent,
            Action<string, double> mesurer
        )
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            // A missing texture yields plain white without reading anything.
            if (albedo == null) return Color.white;
            Color[] pixels;
            if (agent == null && HermesFabriqueSansGpu.Actif)
            {
                pixels = HermesFabriqueSansGpu.LireCouleurs(albedo, 64, 64, true);
            }
            else if (agent == null)
            {
                // The blit downsamples the albedo to 64x64; ReadPixels copies from
                // RenderTexture.active, so the active target is switched to the temporary texture
                // and restored before that texture is released.
                var rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                Graphics.Blit(albedo, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(64, 64, TextureFormat.RGB24, false);
                read.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                read.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                pixels = read.GetPixels();
                // The readback texture is destroyed once its pixels have been copied into the
                // managed array.
                HermesRuntimeCosmeticAssembly.DestroyObject(read);
            }
            else
            {
                pixels = await HermesImagesEnFond.LireCouleurs(albedo, 64, 64);
            }
            tranches.Repartir();
            // The hue analysis runs as the named slice "teinte-identite" of the work-slice helper
            // built from the same agent and measurer.
            return await tranches.Calculer("teinte-identite", () => CalculerIdentite(pixels));
        }

        /// <summary>
        /// Picks the most common hue among the albedo's coloured pixels and returns the average of
        /// the brighter half of those pixels, with its HSV value kept within 0.55 to 0.95.
        /// </summary>
        private static Color CalculerIdentite(Color[] pixels)
        {
            // Eighteen bins, each covering one eighteenth of the hue circle (20 degrees); a hue of
            // 0.5 lands in bin 9.
            var hueBins = new int[18];
            for (var index = 0; index < pixels.Length; index++)
            {
                Color.RGBToHSV(pixels[index], out var hue, out var saturation, out var value);
                // Dark pixels (value under 0.15) and nearly grey ones (saturation under 0.08)
                // carry no reliable hue and are skipped in both passes.
                if (value < 0.15f || saturation < 0.08f) continue;
                // Mathf.Min keeps a hue of exactly 1 in the last bin instead of index 18.
                hueBins[Mathf.Min(17, (int)(hue * 18f))]++;
            }

            var dominantBin = 0;
            // The strict comparison keeps the lowest-index bin on ties; if every pixel was
            // skipped, all bins are zero and bin 0 wins with no pixels.
            for (var bin = 1; bin < 18; bin++)
                if (hueBins[bin] > hueBins[dominantBin]) dominantBin = bin;

            // A second pass over the same pixels, with the same filters, collects the actual
            // colours of the winning bin.
            var dominantPixels = new List<Color>();
            for (var index = 0; index < pixels.Length; index++)
            {
                Color.RGBToHSV(pixels[index], out var hue, out var saturation, out var value);
                if (value < 0.15f || saturation < 0.08f) continue;
                if (Mathf.Min(17, (int)(hue * 18f)) != dominantBin) continue;
                dominantPixels.Add(pixels[index]);
            }

            // Moitié la plus claire des échantillons de la teinte dominante,
            // valeur bornée pour rester un accent.
            dominantPixels.Sort((left, right) =>
                (right.r + right.g + right.b).CompareTo(left.r + left.g + left.b));
            // The sort above orders by r + g + b, brightest first, and half of the list is
            // averaged, at least one entry: 7 dominant pixels average the brightest 3, and a
            // single pixel averages itself.
            var sampleCount = Mathf.Max(1, dominantPixels.Count / 2);
            var sum = Color.black;
            for (var index = 0; index < sampleCount && index < dominantPixels.Count; index++) sum += dominantPixels[index];
            // With no dominant pixel the source is white, whose saturation is 0, so the clamp
            // below turns the result into grey with value 0.95.
            Color.RGBToHSV(dominantPixels.Count > 0 ? sum / sampleCount : Color.white,
                out var hueResult, out var saturationResult, out var valueResult);
            // Example: an averaged colour with value 0.3 is lifted to 0.55 and one with value 1 is
            // lowered to 0.95; hue and saturation are kept.
            valueResult = Mathf.Clamp(valueResult, 0.55f, 0.95f);
            var result = Color.HSVToRGB(hueResult, saturationResult, valueResult);
            result.a = 1f;
            return result;
        }

        // L'accent des extrémités garde sa teinte, prend la valeur de
        // l'identité (plancher 0.35) et borne sa saturation.
        public static Color ClampExtremityAccent(
            Color accent,
            Color identity,
            List<string> report
        )
        {
            // Only the identity colour's value is used; its hue and saturation are ignored.
            Color.RGBToHSV(accent, out var hue, out var saturation, out var value);
            Color.RGBToHSV(identity, out var _, out var _, out var identityValue);
            // Example: an accent with V 0.8 and S 0.95 against identity V 0.2 gives V 0.35 and S
            // 0.9; against identity V 0.6 it gives V 0.6 and S 0.9.
            var aligned = Mathf.Max(0.35f, identityValue);
            var boundedSaturation = Mathf.Clamp(saturation, 0.15f, 0.9f);
            var result = Color.HSVToRGB(hue, boundedSaturation, aligned);
            result.a = 1f;
            // A line is reported only when a report list is given and value or saturation moved by
            // more than 0.005.
            if (report != null
                && (Mathf.Abs(aligned - value) > 0.005f
                    || Mathf.Abs(boundedSaturation - saturation) > 0.005f))
            {
                report.Add("- Accent extrémités aligné sur la valeur du corps : V "
                    + value.ToString("0.###") + " → " + aligned.ToString("0.###")
                    + " (V_identité " + identityValue.ToString("0.###")
                    + "), S " + saturation.ToString("0.###") + " → "
                    + boundedSaturation.ToString("0.###") + ".");
            }
            return result;
        }

        // On résout l'accent (méthode A ou fallback albédo) puis on l'aligne
        // sur la valeur de l'identité du donneur.
        public static Color ResolveExtremityAccent(
            string sourceSlug,
            Texture sourceAlbedo,
            HermesRuntimeCompilerCore.SkinTone skinTone,
            Color identityColor,
            DonorAvatarTintResolver donorAvatarTint,
            List<string> report
        )
        {
            // The raw accent ignores the identity colour; only the clamp step ties its brightness
            // to the body.
            var raw = ComputeMethodAAccent(
                sourceSlug,
                sourceAlbedo,
                skinTone,
                donorAvatarTint,
                report
            );
            return ClampExtremityAccent(raw, identityColor, report);
        }

        // Priorité au `skin_tone` du manifest ; sinon la teinte de la méthode A
        // (CreatureHands.ComputeCreatureTint) ; sinon la couleur moyenne de
        // l'albédo du donneur.
        public static Color ComputeMethodAAccent(
            string sourceSlug,
            Texture sourceAlbedo,
            HermesRuntimeCompilerCore.SkinTone skinTone,
            DonorAvatarTintResolver donorAvatarTint,
            List<string> report
        )
        {
            // A manifest skin tone wins outright and is returned unchanged, alpha included; the
            // other two sources are not consulted.
            if (skinTone != null)
            {
                var c = skinTone.color;
                // Non-finite channels raise an exception instead of falling back, so a corrupt
                // manifest stops the pass.
                if (!IsFinite(new Vector3(c.r, c.g, c.b)))
                    throw new InvalidOperationException("skin_tone du manifest non fini pour " + sourceSlug + ".");
                report.Add("- Teinte mains/pieds : SKIN_TONE du manifest (v3, zone visage mesurée) "
                    + skinTone.ReportLine() + " → RGBA " + F(c.r) + "/" + F(c.g) + "/" + F(c.b) + "/1.");
                return c;
            }
            // The resolver is optional; a null delegate or a false return moves on to the albedo
            // average.
            if (donorAvatarTint != null && donorAvatarTint(sourceSlug, out var methodATint))
            {
                if (!IsFinite(new Vector3(methodATint.r, methodATint.g, methodATint.b)))
                    throw new InvalidOperationException("Method-A accent tint is not finite for " + sourceSlug + ".");
                report.Add("- Teinte mains/pieds : même `CreatureHands.ComputeCreatureTint` que la méthode A, RGBA " + F(methodATint.r) + "/" + F(methodATint.g) + "/" + F(methodATint.b) + "/" + F(methodATint.a) + ".");
                return methodATint;
            }
            // With no albedo either, no source remains, so the method throws.
            if (sourceAlbedo == null)
                throw new InvalidOperationException("Method-A CreatureAvatar missing AND no albedo fallback: Assets/Refonte/Pipeline/" + sourceSlug + ".prefab");

            // Fallback : couleur moyenne de l'albédo du donneur.
            var sum = Color.black;
            Color[] pixels;
            // Same 64x64 readback as in ComputeIdentityColorAsync, with RenderTexture.active
            // restored before the temporary target is released.
            if (HermesFabriqueSansGpu.Actif)
            {
                pixels = HermesFabriqueSansGpu.LireCouleurs(sourceAlbedo, 64, 64, true);
            }
            else
            {
                var rt = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                Graphics.Blit(sourceAlbedo, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(64, 64, TextureFormat.RGB24, false);
                read.ReadPixels(new Rect(0, 0, 64, 64), 0, 0);
                read.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                pixels = read.GetPixels();
                HermesRuntimeCosmeticAssembly.DestroyObject(read);
            }
            var count = 0;
            // Plain unweighted average of every sampled pixel, dark and grey ones included; alpha
            // is then forced to 1.
            for (var index = 0; index < pixels.Length; index++) { sum += pixels[index]; count++; }
            // Mathf.Max guards the division if the reader returns an empty array.
            var average = sum / Mathf.Max(1, count);
            var result = new Color(average.r, average.g, average.b, 1f);
            report.Add("- Teinte mains/pieds : FALLBACK albédo moyen (pas de prefab A pour ce slug) RGBA " + F(result.r) + "/" + F(result.g) + "/" + F(result.b) + "/1.");
            return result;
        }

        // Le matériau des extrémités est partagé par les quatre renderers
        // mains/pieds (Avo_L/RHand + Avo_L/RFoot).
        public static Material TintDonorExtremities(
            GameObject clone,
            Color tint,
            string slug,
            List<string> report
        )
        {
            // Discards the created luminance texture; use the overload with the out parameter when
            // the caller must destroy that texture later.
            return TintDonorExtremities(clone, tint, slug, report, out _);
        }

        public static Material TintDonorExtremities(
            GameObject clone,
            Color tint,
            string slug,
            List<string> report,
            out Texture2D luminanceCreee
        )
        {
            // A null agent and measurer select the synchronous pixel reads; the tuple's second
            // item is the luminance texture created for the material, or null when the donor has
            // no _MainTex texture.
            var result = TintDonorExtremitiesAsync(clone, tint, slug, report, null, null).GetAwaiter().GetResult();
            luminanceCreee = result.Item2;
            return result.Item1;
        }

        public static async Task<(Material, Texture2D)> TintDonorExtremitiesAsync(GameObject clone,
            Color tint,
            string slug,
            List<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            Texture2D luminanceCreee = null;
            // The left-hand renderer provides the template material, whose shared material must
            // exist.
            var renderer = HermesRuntimeBodyPasses.RequiredRenderer(clone, ExtremityNodes[0]);
            if (renderer.sharedMaterial == null)
                throw new InvalidOperationException("Donor hand material missing.");
            // A copy is tinted so the donor's shared material is left untouched; this copy is what
            // all four renderers end up sharing.
            var accent = new Material(renderer.sharedMaterial);
            // Any failure below destroys both the copy and any luminance texture already created,
            // then rethrows.
            try
            {
            accent.name = slug + "_B_ExtremityMat";
            if (!accent.HasProperty("_Color"))
            {
                HermesRuntimeCosmeticAssembly.DestroyObject(accent);
                throw new InvalidOperationException("Donor extremity material does not expose _Color.");
            }
            // Set first so the material carries the tint even when no luminance texture is built
            // or no compensation applies.
            accent.SetColor("_Color", tint);

            // La texture du donneur est remplacée par sa luminance normalisée,
            // que _Color teinte.
            if (accent.HasProperty("_MainTex"))
            {
                var albedo = accent.GetTexture("_MainTex");
                if (albedo != null)
                {
                    // Returns the grey normalised texture together with the mean of its pixels
                    // after clamping, which measures the brightness the clamp removed.
                    var luminance = await BuildLuminanceTextureAsync(albedo, slug, report, agent, mesurer);
                    var lum = luminance.d;
                    var lumMean = luminance.mean;
                    if (agent == null) LastLuminanceMean = lumMean;
                    accent.SetTexture("_MainTex", lum);
                    luminanceCreee = lum;
                    // Compensation de la moyenne de luminance perdue par le
                    // clamp de la texture.
                    if (lumMean > 0.05f && lumMean < 0.999f)
                    {
                        var compensated = tint / lumMean;
                        compensated.r = Mathf.Clamp01(compensated.r);
                        compensated.g = Mathf.Clamp01(compensated.g);
                        compensated.b = Mathf.Clamp01(compensated.b);
                        compensated.a = 1f;
                        accent.SetColor("_Color", compensated);
                        report.Add("- Accent compensé du clamp texture : ×" + F(1f / lumMean)
                            + " → RGBA " + F(compensated.r) + "/" + F(compensated.g) + "/" + F(compensated.b) + "/1.");
                    }
                }
                else
                {
                    report.Add("- Extrémités : donneur sans _MainTex — accent plat conservé.");
                }
            }

            // All four extremities get the same material instance, so a later SetColor on it, as
            // in AppliquerLaCouleurPrincipaleAsync, recolours hands and feet together.
            foreach (var name in ExtremityNodes) HermesRuntimeBodyPasses.RequiredRenderer(clone, name).sharedMaterial = accent;
            report.Add("- Aveuglement : Avo_L/RHand et Avo_L/RFoot partagent le matériau accent persistant "
                + accent.name + ".");
            return (accent, luminanceCreee);
            }
            catch
            {
                HermesRuntimeCosmeticAssembly.DestroyObject(luminanceCreee);
                HermesRuntimeCosmeticAssembly.DestroyObject(accent);
                throw;
            }
        }

        /// <summary>
        /// Blocks on the async version with no agent, so textures are read directly and the
        /// luminance mean is taken by MoyenneDeLaTexture.
        /// </summary>
        public static bool AppliquerLaCouleurPrincipale(GameObject racine, List<string> report)
        {
            return AppliquerLaCouleurPrincipaleAsync(racine, report, null, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Replaces the extremity _Color with the body colour seen around the face, acting on
        /// whatever material the left hand shares. It returns false and leaves the current accent
        /// when a needed part is missing or too few triangles are found.
        /// </summary>
        public static async Task<bool> AppliquerLaCouleurPrincipaleAsync(
            GameObject racine,
            List<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer
        )
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            var accent = HermesRuntimeBodyPasses.RequiredRenderer(racine, ExtremityNodes[0]).sharedMaterial;
            // The body must be a skinned mesh renderer named Avo_Body; a plain renderer with that
            // name casts to null and ends the pass.
            var corps = TrouverRenderer(racine.transform, "Avo_Body") as SkinnedMeshRenderer;
            var facade = TrouverRenderer(racine.transform, "Faceplate");
            Texture albedo = corps != null && corps.sharedMaterial != null && corps.sharedMaterial.HasProperty("_MainTex")
                ? corps.sharedMaterial.GetTexture("_MainTex") : null;
            if (accent == null || !accent.HasProperty("_Color") || corps == null
                || corps.sharedMesh == null || facade == null || albedo == null)
            {
                report.Add("- Couleur principale : corps, façade ou albédo absent — accent historique conservé.");
                return false;
            }
            // The face zone is a sphere around the faceplate vertices, plus a forward direction
            // taken from their normals.
            if (!ZoneDuVisage(facade, out var centre, out var rayon, out var avant))
            {
                report.Add("- Couleur principale : façade sans sommets — accent historique conservé.");
                return false;
            }
            // The body is baked and moved to world space; the slice helper is passed only with an
            // agent, otherwise the transform runs inline.
            var sommets = await SommetsMondeAsync(corps, agent == null ? null : tranches);
            // The triangle indices of the shared mesh address the baked vertices, since baking
            // keeps the vertex order.
            var uv = corps.sharedMesh.uv;
            var triangles = corps.sharedMesh.triangles;
            // The albedo is read at 256x256 on both paths, the size LireLaCouleurSurTableaux
            // indexes with.
            var pixels = agent == null
                ? LireTexture(albedo, 256)
                : await HermesImagesEnFond.LireCouleurs(albedo, 256, 256);
            tranches.Repartir();
            var couleur = Color.white;
            var echantillons = 0;
            var valide = false;
            // Up to three radii are tried, each 1.5 times the previous one: a face radius of 0.1
            // gives 0.1, 0.15 and 0.225, and the loop stops at the first radius that yields a
            // colour.
            for (var palier = 0; palier < 3 && !valide; palier++)
            {
                var rayonDuPalier = rayon * Mathf.Pow(1.5f, palier);
                valide = await tranches.Calculer("teinte-corps", () =>
                    LireLaCouleurSurTableaux(
                        sommets, uv, triangles, pixels,
                        centre, rayonDuPalier, avant, out couleur, out echantillons));
            }
            // echantillons holds the triangle count of the last radius tried.
            if (!valide)
            {
                report.Add("- Couleur principale : " + echantillons
                    + " triangle(s) dans la zone visage (< " + EchantillonsMinCouleurPrincipale
                    + ") — accent historique conservé.");
                return false;
            }
            // La texture de luminance est teintée par _Color : la valeur stockée
            // est divisée par la luminance moyenne, comme dans la passe B.
            var luminanceDonor = accent.HasProperty("_MainTex") ? accent.GetTexture("_MainTex") : null;
            float moyenne;
            if (agent == null)
            {
                moyenne = MoyenneDeLaTexture(luminanceDonor);
            }
            else
            {
                var pixelsDonor = luminanceDonor != null
                    ? await HermesImagesEnFond.LireCouleurs(luminanceDonor, 64, 64)
                    : null;
                tranches.Repartir();
                // Same rule as MoyenneDeLaTexture: the mean of the red channel at 64x64, replaced
                // by 1 when it is 0.05 or less or when no texture exists.
                moyenne = 1f;
                if (pixelsDonor != null)
                {
                    float somme = 0f;
                    for (var index = 0; index < pixelsDonor.Length; index++) somme += pixelsDonor[index].r;
                    var moyenneDonor = somme / Mathf.Max(1, pixelsDonor.Length);
                    moyenne = moyenneDonor > 0.05f ? moyenneDonor : 1f;
                }
            }
            // Example: a sampled (0.6, 0.4, 0.3) with a texture mean of 0.8 is stored as (0.75,
            // 0.5, 0.375), so texture times _Color averages back to the sample.
            var stocke = new Color(Mathf.Clamp01(couleur.r / moyenne),
                Mathf.Clamp01(couleur.g / moyenne),
                Mathf.Clamp01(couleur.b / moyenne), 1f);
            accent.SetColor("_Color", stocke);
            report.Add("- Couleur principale (zone visage, albédo du corps, " + echantillons
                + " triangles) RGBA " + F(couleur.r) + "/" + F(couleur.g) + "/" + F(couleur.b)
                + "/1 → _Color des extrémités " + F(stocke.r) + "/" + F(stocke.g) + "/" + F(stocke.b)
                + "/1 (texture moyenne " + F(moyenne) + ").");
            return true;
        }

        /// <summary>
        /// The centre is the average of the kept faceplate vertices, the radius is the largest
        /// distance from that centre, and forward is the normalised sum of their normals, all in
        /// world space.
        /// </summary>
        public static bool ZoneDuVisage(Renderer facade, out Vector3 centre, out float rayon, out Vector3 avant)
        {
            centre = Vector3.zero;
            rayon = 0f;
            avant = Vector3.zero;
            var sommets = SommetsMonde(facade, out var sommetsNormales);
            // A renderer without a usable mesh gives no vertices, and the zone is rejected.
            if (sommets == null || sommets.Length == 0) return false;
            // Les sommets de l'extension faciale de la façade sont exclus quand
            // le mesh en porte une ; sinon tous les sommets comptent.
            var bouche = MarquesDeLaBouche(facade, sommets.Length);
            var comptes = 0;
            for (var index = 0; index < sommets.Length; index++)
            {
                if (bouche != null && bouche[index]) continue;
                if (sommetsNormales != null) avant += sommetsNormales[index];
                centre += sommets[index];
                comptes++;
            }
            // Every vertex was marked as extension, so no zone remains.
            if (comptes == 0) return false;
            // Normals that cancel out or are absent leave forward at zero;
            // LireLaCouleurSurTableaux then derives its own direction.
            avant = avant.sqrMagnitude > 1e-8f ? avant.normalized : Vector3.zero;
            centre /= comptes;
            for (var index = 0; index < sommets.Length; index++)
            {
                if (bouche != null && bouche[index]) continue;
                rayon = Mathf.Max(rayon, (sommets[index] - centre).magnitude);
            }
            // A zone whose vertices all coincide has no radius and is rejected.
            return rayon > 0.00001f;
        }

        // Marques des sommets appartenant à l'extension faciale de la façade
        // (même lecture que CreatureFaceController) : null si le prefab n'en
        // porte pas.
        private static bool[] MarquesDeLaBouche(Renderer facade, int sommets)
        {
            Mesh mesh = null;
            var skinned = facade as SkinnedMeshRenderer;
            if (skinned != null) mesh = skinned.sharedMesh;
            else
            {
                var filter = facade.GetComponent<MeshFilter>();
                if (filter != null) mesh = filter.sharedMesh;
            }
            var marques = CreatureFaceController.SommetsDeLExtension(mesh);
            // Marks whose count differs from the vertex count cannot be matched to vertices and
            // are dropped, so every vertex is kept.
            return marques != null && marques.Length == sommets ? marques : null;
        }

        /// <summary>
        /// Synchronous variant taking the renderer and texture directly; it bakes the body with
        /// SommetsMonde and reads the albedo at 256x256, then delegates to LireLaCouleurSurTableaux
        /// with a single radius.
        /// </summary>
        public static bool LireLaCouleurDuCorps(
            SkinnedMeshRenderer corps, Texture albedo,
            Vector3 centreVisage, float rayon, Vector3 avantVisage,
            out Color couleur, out int echantillons)
        {
            couleur = Color.white;
            echantillons = 0;
            var sommets = SommetsMonde(corps, out var _);
            var mesh = corps.sharedMesh;
            var uv = mesh.uv;
            var triangles = mesh.triangles;
            // A mesh without UVs, or with a UV count that differs from the vertex count, cannot be
            // sampled.
            if (sommets == null || uv == null || uv.Length != sommets.Length) return false;
            // Les pixels de l'albédo ne sont lus qu'après les gardes de forme.
            return LireLaCouleurSurTableaux(sommets, uv, triangles, LireTexture(albedo, 256),
                centreVisage, rayon, avantVisage, out couleur, out echantillons);
        }

        /// <summary>
        /// Samples the 256x256 pixel array at each selected triangle's UV centre and returns the
        /// area-weighted mean colour of the middle luminance band. It returns false when fewer than
        /// 20 triangles qualify or the band is empty.
        /// </summary>
        private static bool LireLaCouleurSurTableaux(
            Vector3[] sommets, Vector2[] uv, int[] triangles, Color[] pixels,
            Vector3 centreVisage, float rayon, Vector3 avantVisage,
            out Color couleur, out int echantillons)
        {
            couleur = Color.white;
            echantillons = 0;
            // Same guard as in the public caller, needed because the async path reaches this
            // method directly.
            if (sommets == null || uv == null || uv.Length != sommets.Length) return false;
            var centreCorps = Vector3.zero;
            for (var index = 0; index < sommets.Length; index++) centreCorps += sommets[index];
            centreCorps /= Mathf.Max(1, sommets.Length);
            // Without a face forward direction, the direction from the body's vertex centroid to
            // the face centre stands in.
            var avant = avantVisage.sqrMagnitude > 1e-8f ? avantVisage : (centreVisage - centreCorps).normalized;
            // Triangles échantillonnés : proches du visage ET tournés vers
            // l'avant (hémisphère avant).
            var pondérés = new List<Vector4>(); // couleur + aire pondérée
            for (var index = 0; index + 2 < triangles.Length; index += 3)
            {
                var i0 = triangles[index];
                var i1 = triangles[index + 1];
                var i2 = triangles[index + 2];
                var barycentre = (sommets[i0] + sommets[i1] + sommets[i2]) / 3f;
                // Triangles are selected by their barycentre, so one straddling the sphere's edge
                // counts only if its centre is inside.
                if ((barycentre - centreVisage).magnitude > rayon) continue;
                var face = Vector3.Cross(sommets[i1] - sommets[i0], sommets[i2] - sommets[i0]);
                var aire = face.magnitude * 0.5f;
                // Degenerate triangles have no area to weigh and no normal.
                if (aire <= 0f) continue;
                // The 0.3 threshold keeps triangles whose normal lies within about 72.5 degrees of
                // forward; the normal follows the triangle's winding.
                if (Vector3.Dot(face.normalized, avant) < 0.3f) continue;
                var centreUv = (uv[i0] + uv[i1] + uv[i2]) / 3f;
                // Mathf.Repeat wraps tiled UVs into 0..1, and the clamp keeps the index on the
                // 256-step grid within 0..255.
                var pixelX = Mathf.Clamp((int)(Mathf.Repeat(centreUv.x, 1f) * 256f), 0, 255);
                var pixelY = Mathf.Clamp((int)(Mathf.Repeat(centreUv.y, 1f) * 256f), 0, 255);
                var pixel = pixels[pixelY * 256 + pixelX];
                pondérés.Add(new Vector4(pixel.r, pixel.g, pixel.b, aire));
            }
            echantillons = pondérés.Count;
            // echantillons is set before this check, so callers can report how many triangles were
            // found even on failure.
            if (pondérés.Count < EchantillonsMinCouleurPrincipale) return false;
            // Moyenne pondérée par l'aire de la bande médiane en luminance
            // (entre 30 % et 70 % de l'aire cumulée).
            pondérés.Sort((a, b) => Luminance(a).CompareTo(Luminance(b)));
            // After the ascending luminance sort above, each triangle occupies the span of
            // cumulative area it covers, and only the part of that span between 30 % and 70 % of
            // the total counts.
            float aireTotale = 0f;
            for (var index = 0; index < pondérés.Count; index++) aireTotale += pondérés[index].w;
            float cumul = 0f, bornes = 0f;
            Vector3 somme = Vector3.zero;
            for (var index = 0; index < pondérés.Count; index++)
            {
                var basAvant = cumul;
                cumul += pondérés[index].w;
                // Example: four triangles of area 1 give a band from 1.2 to 2.8; the second and
                // third overlap it by 0.8 each and the first and last not at all, so the result is
                // the plain mean of the middle two.
                var recouvrement = Mathf.Min(cumul, aireTotale * 0.7f)
                    - Mathf.Max(basAvant, aireTotale * 0.3f);
                if (recouvrement <= 0f) continue;
                somme += new Vector3(pondérés[index].x, pondérés[index].y, pondérés[index].z) * recouvrement;
                bornes += recouvrement;
            }
            if (bornes <= 0f) return false;
            somme /= bornes;
            couleur = new Color(somme.x, somme.y, somme.z, 1f);
            return true;
        }

        /// <summary>
        /// Rec. 601 luma weights applied to the colour packed in x, y and z; w holds the area and
        /// is ignored.
        /// </summary>
        private static float Luminance(Vector4 c) => 0.299f * c.x + 0.587f * c.y + 0.114f * c.z;

        /// <summary>
        /// Mean of the red channel at 64x64, which for the grey luminance map equals its mean
        /// brightness; a missing texture or a mean of 0.05 or less returns 1, so callers never
        /// divide by a tiny number.
        /// </summary>
        private static float MoyenneDeLaTexture(Texture texture)
        {
            if (texture == null) return 1f;
            var pixels = LireTexture(texture, 64);
            float somme = 0f;
            for (var index = 0; index < pixels.Length; index++) somme += pixels[index].r;
            var moyenne = somme / Mathf.Max(1, pixels.Length);
            return moyenne > 0.05f ? moyenne : 1f;
        }

        /// <summary>
        /// Reads a texture as a square of side cote, through the GPU-less reader when it is active,
        /// otherwise by a blit that rescales the texture into a temporary render texture, followed
        /// by ReadPixels.
        /// </summary>
        private static Color[] LireTexture(Texture texture, int cote)
        {
            if (HermesFabriqueSansGpu.Actif) return HermesFabriqueSansGpu.LireCouleurs(texture, cote, cote, false);
            var rt = RenderTexture.GetTemporary(cote, cote, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            Graphics.Blit(texture, rt);
            RenderTexture.active = rt;
            var read = new Texture2D(cote, cote, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, cote, cote), 0, 0);
            read.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            var pixels = read.GetPixels();
            HermesRuntimeCosmeticAssembly.DestroyObject(read);
            return pixels;
        }

        // Sommets du corps cuit ramenés dans le repère monde ; avec des
        // tranches, la transformation passe par l'agent partagé.
        private static async Task<Vector3[]> SommetsMondeAsync(SkinnedMeshRenderer corps, HermesWorkSlices tranches)
        {
            // Temporary mesh for the bake, destroyed in the finally block even if baking or the
            // transform throws.
            var cuit = new Mesh();
            try
            {
                // Baking with useScale set to true already applies the renderer's scale, so only
                // position and rotation are applied afterwards.
                corps.BakeMesh(cuit, true);
                // Mesh.vertices returns a copy, so the array outlives the destroyed baked mesh.
                var sommets = cuit.vertices;
                var position = corps.transform.position;
                var rotation = corps.transform.rotation;
                if (tranches == null) TransformerSommets(sommets, position, rotation);
                else await tranches.Calculer("teinte-sommets", () => TransformerSommets(sommets, position, rotation));
                return sommets;
            }
            finally { HermesRuntimeCosmeticAssembly.DestroyObject(cuit); }
        }

        private static void TransformerSommets(Vector3[] sommets, Vector3 position, Quaternion rotation)
        {
            for (var index = 0; index < sommets.Length; index++)
                sommets[index] = position + rotation * sommets[index];
        }

        /// <summary>
        /// Returns world-space vertices and, when the counts match, world-space normals; it returns
        /// null vertices when the renderer has no mesh. Skinned renderers are baked, while plain
        /// ones go through their MeshFilter.
        /// </summary>
        private static Vector3[] SommetsMonde(Renderer renderer, out Vector3[] normales)
        {
            normales = null;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null) return null;
                var cuit = new Mesh();
                skinned.BakeMesh(cuit, true);
                var sommets = cuit.vertices;
                normales = cuit.normals;
                HermesRuntimeCosmeticAssembly.DestroyObject(cuit);
                var monde = skinned.transform;
                TransformerSommets(sommets, monde.position, monde.rotation);
                // Normals are only rotated, since a direction takes no translation; a count
                // mismatch drops them.
                if (normales != null && normales.Length == sommets.Length)
                    for (var index = 0; index < normales.Length; index++)
                        normales[index] = monde.rotation * normales[index];
                else normales = null;
                return sommets;
            }
            var filtre = renderer.GetComponent<MeshFilter>();
            if (filtre == null || filtre.sharedMesh == null) return null;
            var brut = filtre.sharedMesh.vertices;
            for (var index = 0; index < brut.Length; index++)
                brut[index] = renderer.transform.TransformPoint(brut[index]);
            var normalesBrutes = filtre.sharedMesh.normals;
            if (normalesBrutes != null && normalesBrutes.Length == brut.Length)
            {
                for (var index = 0; index < normalesBrutes.Length; index++)
                    normalesBrutes[index] = renderer.transform.TransformDirection(normalesBrutes[index]);
                normales = normalesBrutes;
            }
            return brut;
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included; the first renderer
        /// with the exact name is returned, or null when none matches.
        /// </summary>
        private static Renderer TrouverRenderer(Transform racine, string nom)
        {
            foreach (var renderer in racine.GetComponentsInChildren<Renderer>(true))
                if (renderer.name == nom) return renderer;
            return null;
        }

        /// <summary>
        /// Each side is clamped to 4..256: a 1024x512 source gives 256x256, and a 2x300 source
        /// gives 4x256.
        /// </summary>
        public static void CoteDeLaLuminance(Texture source, out int largeur, out int hauteur)
        {
            largeur = Mathf.Min(256, Mathf.Max(4, source.width));
            hauteur = Mathf.Min(256, Mathf.Max(4, source.height));
        }

        /// <summary>
        /// Builds the grey luminance texture placed on the extremity material and returns it with
        /// its post-clamp mean. CalculerLuminance turns the pixel array grey in place before the
        /// array is uploaded.
        /// </summary>
        private static async Task<(Texture2D d, float mean)> BuildLuminanceTextureAsync(
            Texture source, string slug, List<string> report, IDeferAgent agent, Action<string, double> mesurer)
        {
            var tranches = new HermesWorkSlices(agent, mesurer);
            // Résolution : taille de la source bornée entre 4 et 256 par côté.
            CoteDeLaLuminance(source, out var width, out var height);
            Color[] pixels;
            if (agent == null && HermesFabriqueSansGpu.Actif)
                pixels = HermesFabriqueSansGpu.LireCouleurs(source, width, height, false);
            else if (agent == null)
            {
                var rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(width, height, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                read.Apply();
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                pixels = read.GetPixels();
                HermesRuntimeCosmeticAssembly.DestroyObject(read);
            }
            else
            {
                pixels = await HermesImagesEnFond.LireCouleurs(source, width, height);
            }
            tranches.Repartir();
            var moyennes = await tranches.Calculer("teinte-luminance", () => CalculerLuminance(pixels));
            var moyenne = moyennes.moyenne;
            var moyennePostClamp = moyennes.postClamp;
            // Created with mipmaps, which Apply(true) regenerates from the uploaded level.
            var luminance = new Texture2D(width, height, TextureFormat.RGBA32, true);
            luminance.name = slug + "_B_ExtremityLum";
            luminance.SetPixels(pixels);
            luminance.Apply(true);
            // The report shows both the raw mean and the post-clamp mean that the caller
            // compensates on _Color.
            report.Add("- Extrémités : texture donneur en luminance " + width.ToString() + "x"
                + height.ToString() + " (moyenne " + F(moyenne)
                + " normalisée à 1, moyenne post-clamp " + F(moyennePostClamp)
                + " compensée sur _Color).");
            tranches.Finir("teinte-luminance-texture");
            // The post-clamp mean is returned rather than the raw one because it is the brightness
            // the texture actually has after normalising.
            return (luminance, moyennePostClamp);
        }

        /// <summary>
        /// Example: luminances 0.2, 0.4 and 0.6 have a mean of 0.4, so the factor is 2.5; the
        /// pixels become 0.5, 1 and 1 after the clamp, with a post-clamp mean of about 0.833.
        /// </summary>
        private static (float moyenne, float postClamp) CalculerLuminance(Color[] pixels)
        {
            var luminances = new float[pixels.Length];
            for (var index = 0; index < pixels.Length; index++)
                luminances[index] = 0.299f * pixels[index].r + 0.587f * pixels[index].g + 0.114f * pixels[index].b;
            // Normalisation : la luminance est divisée par sa moyenne puis
            // bornée à 1 ; la moyenne après clamp est compensée sur _Color.
            Classe("position-table", "normalisation");
            float somme = 0f;
            for (var index = 0; index < luminances.Length; index++) somme += luminances[index];
            var moyenne = somme / Mathf.Max(1, luminances.Length);
            // The 0.05 floor caps the factor at 20 for near-black textures; an empty array yields
            // (0, 0).
            var facteur = 1f / Mathf.Max(0.05f, moyenne);
            var somme2 = 0f;
            for (var index = 0; index < pixels.Length; index++)
            {
                var v = Mathf.Clamp01(luminances[index] * facteur);
                somme2 += v;
                // Overwrites the caller's array with alpha forced to 1; BuildLuminanceTextureAsync
                // relies on this to upload the grey pixels.
                pixels[index] = new Color(v, v, v, 1f);
            }
            return (moyenne, somme2 / Mathf.Max(1, pixels.Length));
        }

        private static bool IsFinite(Vector3 vector)
        {
            return IsFinite(vector.x) && IsFinite(vector.y) && IsFinite(vector.z);
        }

        /// <summary>
        /// NaN and both infinities are rejected.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static string F(float value)
        {
            // Three decimals with the invariant culture, so report numbers use a dot whatever the
            // machine's locale.
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void Classe(string nom, string valeur) { }
    }
}
