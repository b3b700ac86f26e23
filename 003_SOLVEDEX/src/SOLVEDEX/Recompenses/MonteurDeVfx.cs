/*
 * Spawns pooled copies of particle-effect prefabs and fits them to a quality cap given as a
 * PlafondVfx. Monter takes a copy from ObjectPool, stops and clears it, parents and scales it,
 * then Appliquer resets every ParticleSystem and TrailRenderer of the copy from the prefab's own
 * values scaled by the cap. After that it optionally paints the copy, sets its layer and plays it.
 * Copy and prefab components are paired by their index in GetComponentsInChildren, so both
 * hierarchies must list them in the same order. The counting helpers report which team layers
 * draw, using per-prefab marks from CachesDesPieces when their lengths match and name tests
 * otherwise, and RecyclerApres returns a copy to the pool after its computed lifetime.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    public static class MonteurDeVfx
    {
        /// <summary>
        /// Appliquer and Partager look for a child of the prefab root with this name; the two mesh
        /// names below are children of that group, used for quality 1 and quality 2 respectively.
        /// </summary>
        public const string GroupeQualitesDAurore = "_QualitesAurore";
        public const string MaillageAuroreMoyen = "Rideau_Moyen_24x10_Pan20x4";
        public const string MaillageAuroreBas = "Rideau_Bas_16x6_Pan12x2";

        /// <summary>
        /// Monte une pièce, l'applique à la qualité et au plafond demandés, et rend le
        /// GameObject. Renvoie <c>null</c> s'il n'y a rien à monter.
        /// </summary>
        /// <param name="palette">
        /// La couleur qu'a reçue le joueur, quand il en a reçu une. On peint <b>après</b>
        /// l'<c>Appliquer</c> et <b>avant</b> le <c>Jouer</c>.
        /// </param>
        public static GameObject Monter(GameObject prefab, Transform parent,
                                        Vector3 position, Quaternion rotation,
                                        PlafondVfx plafond, float echelleMonde, int layer,
                                        JeuDeCouleurs? palette = null)
        {
            // Callers must handle null: it is returned for a missing prefab, an inactive cap, or
            // when VfxCosmetiques.SurLeServeur is set.
            if (prefab == null || !plafond.actif || VfxCosmetiques.SurLeServeur) { return null; }

            // The pool for this prefab is registered before the spawn request.
            ObjectPool.CreatePool(prefab, 0);
            var instance = ObjectPool.Spawn(prefab, null, position, rotation);
            // A failed spawn also yields null, so nothing below runs on a missing copy.
            if (instance == null) { return null; }

            // A pooled copy can come back inactive; it is switched on before its systems are
            // stopped and reconfigured.
            if (!instance.activeSelf) { instance.SetActive(true); }

            // Clearing drops particles and trail points left over from an earlier use of the same
            // pooled copy.
            Arreter(instance, vider: true);

            // worldPositionStays keeps the spawn position and rotation in world space; parenting
            // must come before PoserLEchelle, which reads the new parent's lossyScale.
            if (parent != null) { instance.transform.SetParent(parent, worldPositionStays: true); }

            PoserLEchelle(instance.transform, echelleMonde);

            // Appliquer rewrites every start colour from the prefab, so painting must follow it or
            // the palette would be overwritten. Jouer comes last so the systems start with their
            // final settings.
            Appliquer(instance, prefab, plafond);
            if (palette.HasValue) { PaletteDesEffets.Peindre(instance, palette.Value); }
            PoserLeLayer(instance, layer);
            Jouer(instance);

            return instance;
        }

        /// <summary>
        /// Sets a uniform local scale so the world size equals echelleMonde, using only the
        /// parent's absolute x lossy scale. Example: echelleMonde 2 under a parent of lossy x 4
        /// gives local 0.5. A zero parent scale is clamped to 0.0001, so 2 becomes a local scale of
        /// 20000 instead of a division by zero.
        /// </summary>
        public static void PoserLEchelle(Transform t, float echelleMonde)
        {
            float cumul = t.parent != null ? Mathf.Abs(t.parent.lossyScale.x) : 1f;
            float l = echelleMonde / Mathf.Max(0.0001f, cumul);
            t.localScale = new Vector3(l, l, l);
        }

        // -------------------------------------------------- L'application du plafond

        /// <summary>
        /// Pose le plafond sur les systèmes de la copie, en repartant des valeurs du prefab.
        /// </summary>
        public static void Appliquer(GameObject instance, GameObject prefab, PlafondVfx plafond)
        {
            // Both lists include inactive children; systemes[i] is treated as the copy of
            // modeles[i] throughout the method.
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem[] modeles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            // The Matiere subtree is removed from both lists here and handled once more at the end
            // of the method with its own cap.
            if (plafond.matiereAPart) { RetirerLaMatiere(ref systemes, ref modeles, prefab.transform.Find("Matiere")); }

            // This is an exact comparison on the prefab's name; only that prefab gets the trail
            // texture-mode change below.
            bool estLeRuban = prefab.name == "dash_aurora_ribbon";
            PaletteDesEffets.RemettreLesCouleursDAurore(systemes);

            // Using the shorter length keeps the loop in bounds if the two hierarchies differ in
            // size.
            int n = Mathf.Min(systemes.Length, modeles.Length);
            Transform groupe = prefab.transform.Find(GroupeQualitesDAurore);
            // Any quality outside 0 to 2 is clamped, so a value of 5 is treated as 2; values above
            // 0 select the reduced mesh and the layer cuts in Partager.
            int q = Mathf.Clamp(plafond.qualiteDuShader, 0, 2);

            Mesh maillageReduit = null;
            // The reduced mesh is looked up only for prefabs that have the quality group; a
            // missing child or MeshFilter leaves it null, and the model's own mesh is kept.
            if (groupe != null && q > 0)
            {
                Transform porteur = groupe.Find(q == 1 ? MaillageAuroreMoyen : MaillageAuroreBas);
                MeshFilter filtre = porteur != null ? porteur.GetComponent<MeshFilter>() : null;
                if (filtre != null) { maillageReduit = filtre.sharedMesh; }
            }

            MaterialPropertyBlock bloc = null;
            // The per-system shares replace maxParticles below. declarees is the prefab's full
            // declared total, taken before any layer is cut, and it decides whether the cap counts
            // as rich.
            int[] parts = Partager(prefab, modeles, n, plafond, out int declarees);
            bool riche = PlafondsVfx.EstRiche(declarees, plafond);

            for (int i = 0; i < n; i++)
            {
                ParticleSystem.MainModule main = systemes[i].main;
                ParticleSystem.MainModule modele = modeles[i].main;
                // The share is always set on the copy, even when it is lower than the model's
                // maxParticles.
                main.maxParticles = parts[i];

                // The lifetime factor is computed from the model's highest start lifetime and the
                // cap's vieMax.
                float vie = PlafondsVfx.FacteurDeVie(MaxDe(modele.startLifetime), plafond.vieMax);
                int demande = modele.maxParticles;
                // A rich effect has its emission rates and bursts scaled by a factor derived from
                // its share and the model's declared maxParticles. Otherwise the emission stays at
                // the model's values.
                if (riche)
                {
                    PoserLeDebit(systemes[i], modeles[i], PlafondsVfx.FacteurDeDebit(parts[i], demande));
                }
                else
                {
                    // The factor 1 still rewrites the rates from the model, which undoes any
                    // scaling a pooled copy kept from an earlier Appliquer.
                    PoserLeDebit(systemes[i], modeles[i], 1f);
                    // Only systems that emit over distance get the trail factor, so their lifetime
                    // shrinks rather than their emission rate.
                    if (modeles[i].emission.rateOverDistanceMultiplier > 0f)
                    {
                        vie *= PlafondsVfx.FacteurDeVieDUneTrainee(parts[i], demande);
                    }
                }
                // The lifetime, duration, colour and time flags are all rebuilt from the model
                // rather than from the copy, so repeated calls on the same copy do not compound.
                main.startLifetime = Multiplier(modele.startLifetime, vie);

                // Only non-looping systems with a positive dureeMax are shortened, with a floor of
                // 0.05. Example: duration 3 and dureeMax 1.2 give 1.2, while dureeMax 0.01 gives
                // 0.05.
                main.duration = !modele.loop && plafond.dureeMax > 0f
                    ? Mathf.Max(0.05f, Mathf.Min(modele.duration, plafond.dureeMax))
                    : modele.duration;

                main.startColor = MultiplierAlpha(modele.startColor, plafond.alpha);
                // Unscaled time is used if either the cap or the model asks for it.
                main.useUnscaledTime = plafond.tempsNonScale || modele.useUnscaledTime;
                // Hierarchy scaling makes the local scale set by PoserLEchelle reach the
                // particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;

                if (estLeRuban && modeles[i].name == "Filament_Equipe")
                {
                    ParticleSystem.TrailModule traineeModele = modeles[i].trails;
                    ParticleSystem.TrailModule trainee = systemes[i].trails;
                    // The raw qualiteDuShader is tested here, not the clamped q, so a value of 3
                    // does not qualify. A Tile-mode ribbon trail becomes Stretch at quality 2; in
                    // every other case the model's texture mode is restored.
                    trainee.textureMode = plafond.qualiteDuShader == 2 && traineeModele.enabled
                                          && traineeModele.mode == ParticleSystemTrailMode.Ribbon
                                          && traineeModele.textureMode == ParticleSystemTrailTextureMode.Tile
                        ? ParticleSystemTrailTextureMode.Stretch
                        : traineeModele.textureMode;
                }

                // The renderer changes below apply only to prefabs that contain the quality group.
                if (groupe == null) { continue; }

                var rendu = systemes[i].GetComponent<ParticleSystemRenderer>();
                var renduModele = modeles[i].GetComponent<ParticleSystemRenderer>();
                if (rendu == null || renduModele == null) { continue; }

                // The enabled flag and mesh are first restored from the model, so a pooled copy
                // last set up at a lower quality comes back whole.
                rendu.enabled = renduModele.enabled;
                if (renduModele.renderMode == ParticleSystemRenderMode.Mesh) { rendu.mesh = renduModele.mesh; }

                if (q > 0)
                {
                    // A layer that Partager gave no share is hidden as well as emptied.
                    if (parts[i] == 0) { rendu.enabled = false; }
                    // The mesh is swapped only for mesh-mode systems that are direct children of
                    // the prefab root and carry one of these two names.
                    if (maillageReduit != null && renduModele.renderMode == ParticleSystemRenderMode.Mesh
                        && modeles[i].transform.parent == prefab.transform
                        && (modeles[i].name == "Rideau" || modeles[i].name == "Pulsation_Mouvement"))
                    {
                        rendu.mesh = maillageReduit;
                    }
                }

                Material materiau = renduModele.sharedMaterial;
                // The test reads the model renderer's shared material. Only materials whose
                // _Aurore vector has x above 0 receive the quality value.
                if (materiau != null && materiau.HasProperty("_Aurore") && materiau.GetVector("_Aurore").x > 0f)
                {
                    // One block is allocated on first need and reused for every later system in
                    // the loop.
                    if (bloc == null) { bloc = new MaterialPropertyBlock(); }
                    // The block is cleared and then refilled from the renderer, so properties
                    // already set on the renderer are kept and only _AuroreQualite is added or
                    // changed.
                    bloc.Clear();
                    rendu.GetPropertyBlock(bloc);
                    bloc.SetFloat("_AuroreQualite", q);
                    rendu.SetPropertyBlock(bloc);
                }
            }

            // Trail renderers are paired by index in the same way as the systems. A positive
            // vieMax caps the trail time (a 2 s model trail under vieMax 0.5 lasts 0.5 s), the
            // alpha is scaled from the model, and old points are cleared.
            TrailRenderer[] trainees = instance.GetComponentsInChildren<TrailRenderer>(true);
            TrailRenderer[] traineesModeles = prefab.GetComponentsInChildren<TrailRenderer>(true);
            int nt = Mathf.Min(trainees.Length, traineesModeles.Length);
            for (int i = 0; i < nt; i++)
            {
                trainees[i].time = plafond.vieMax > 0f
                    ? Mathf.Min(traineesModeles[i].time, plafond.vieMax)
                    : traineesModeles[i].time;
                trainees[i].colorGradient = MultiplierAlpha(traineesModeles[i].colorGradient, plafond.alpha);
                trainees[i].Clear();
            }

            if (plafond.matiereAPart)
            {
                Transform matiere = instance.transform.Find("Matiere");
                Transform matiereModele = prefab.transform.Find("Matiere");
                if (matiere != null && matiereModele != null)
                {
                    // The level follows the quality: 2 or more gives Bas, 1 gives Moyen and
                    // anything lower gives Haut. The Matiere subtree then runs through this same
                    // method as its own root, under a cap computed for MatiereDuFrisbee.
                    NiveauVfx niveau = plafond.qualiteDuShader >= 2 ? NiveauVfx.Bas
                                     : plafond.qualiteDuShader == 1 ? NiveauVfx.Moyen
                                     : NiveauVfx.Haut;
                    Appliquer(matiere.gameObject, matiereModele.gameObject,
                              PlafondsVfx.Calculer(PieceVfx.MatiereDuFrisbee, niveau, true, false));
                }
            }
        }

        /// <summary>
        /// Returns each system's particle share under the cap, paired with modeles by index.
        /// Demands start at each model's maxParticles. On prefabs with the quality group at quality
        /// 1 or 2, named direct children of the root are cut to zero, and at quality 2 some are
        /// capped at 2. Example: Motes declaring 40 at quality 2 asks for 2.
        /// </summary>
        private static int[] Partager(GameObject prefab, ParticleSystem[] modeles, int n,
                                       PlafondVfx plafond, out int declarees)
        {
            Transform groupe = prefab.transform.Find(GroupeQualitesDAurore);
            int q = Mathf.Clamp(plafond.qualiteDuShader, 0, 2);

            int[] demandes = new int[n];
            declarees = 0;
            for (int i = 0; i < n; i++)
            {
                demandes[i] = modeles[i].main.maxParticles;
                // The total is summed before any cut, so the rich test sees the prefab's full
                // declared count.
                declarees += demandes[i];

                // Nested systems and prefabs without the group keep their declared demand.
                if (groupe == null || q <= 0 || modeles[i].transform.parent != prefab.transform) { continue; }

                string nom = modeles[i].name;
                if (nom == "Ourlet_Coeur" || nom == "Doublure_Indigo"
                    || (q == 2 && nom == "Pulsation_Mouvement"))
                {
                    demandes[i] = 0;
                    continue;
                }
                if (q == 2 && (nom == "Motes" || nom == "Fioriture_Accent"))
                {
                    demandes[i] = Mathf.Min(demandes[i], 2);
                }
            }

            // On the aurora path, layers cut to zero are left out of the split, so they stay at
            // zero and leave the budget to the others.
            if (groupe != null && q > 0)
            {
                return RepartirLesCouchesDAurore(plafond.particulesMax, demandes);
            }
            return PlafondsVfx.Repartir(plafond.particulesMax, demandes);
        }

        /// <summary>Le nombre de particules qu'annoncent les modules d'un prefab.</summary>
        /// <param name="prefab">La pièce montée.</param>
        /// <param name="plafond">Son plafond — c'est lui qui dit si la matière est comptée à part.</param>
        public static int ParticulesDeclarees(GameObject prefab, PlafondVfx plafond)
        {
            // Sums maxParticles over all prefab systems, inactive ones included, and leaves out
            // the Matiere subtree when the cap counts it apart. The same array is passed for both
            // refs, which works because both filtered lists hold the same items.
            if (prefab == null) { return 0; }

            ParticleSystem[] systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (plafond.matiereAPart) { RetirerLaMatiere(ref systemes, ref systemes, prefab.transform.Find("Matiere")); }

            int n = 0;
            for (int i = 0; i < systemes.Length; i++) { n += systemes[i].main.maxParticles; }
            return n;
        }

        /// <summary>
        /// Unlike the overload above, this sum always includes the Matiere subtree.
        /// </summary>
        public static int ParticulesDeclarees(GameObject prefab)
        {
            if (prefab == null) { return 0; }

            ParticleSystem[] systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            int n = 0;
            for (int i = 0; i < systemes.Length; i++) { n += systemes[i].main.maxParticles; }
            return n;
        }

        /// <summary>Si la pièce, montée sous ce plafond, déclare trop de particules.</summary>
        /// <param name="prefab">La pièce montée.</param>
        /// <param name="plafond">Le plafond qui sert de gabarit.</param>
        public static bool EstRiche(GameObject prefab, PlafondVfx plafond)
            => PlafondsVfx.EstRiche(ParticulesDeclarees(prefab, plafond), plafond);

        /// <summary>
        /// Keeps only the pairs whose model is outside matiere. Transform.IsChildOf is also true
        /// for matiere itself, so a system on the Matiere node is removed too. A null matiere
        /// leaves both arrays untouched, and otherwise both are truncated to the shorter length.
        /// </summary>
        private static void RetirerLaMatiere(ref ParticleSystem[] systemes, ref ParticleSystem[] modeles, Transform matiere)
        {
            if (matiere == null) { return; }

            int n = Mathf.Min(systemes.Length, modeles.Length);
            var s = new List<ParticleSystem>(n);
            var m = new List<ParticleSystem>(n);
            for (int i = 0; i < n; i++)
            {
                if (modeles[i].transform.IsChildOf(matiere)) { continue; }

                s.Add(systemes[i]);
                m.Add(modeles[i]);
            }
            systemes = s.ToArray();
            modeles = m.ToArray();
        }

        private static void PoserLeDebit(ParticleSystem systeme, ParticleSystem modele, float f)
        {
            ParticleSystem.EmissionModule emissionModele = modele.emission;
            ParticleSystem.EmissionModule emission = systeme.emission;
            // Rates are recomputed from the model each time, so a factor of 0.5 always halves the
            // prefab's rate rather than the copy's current one.
            emission.rateOverTime = Multiplier(emissionModele.rateOverTime, f);
            emission.rateOverDistance = Multiplier(emissionModele.rateOverDistance, f);

            // Only burst indices present on both emitters are rewritten; each burst is copied from
            // the model, so its time and cycles are kept and only its count changes.
            int rafales = Mathf.Min(emissionModele.burstCount, emission.burstCount);
            for (int i = 0; i < rafales; i++)
            {
                ParticleSystem.Burst rafale = emissionModele.GetBurst(i);
                rafale.count = ReduireUneRafale(rafale.count, f);
                emission.SetBurst(i, rafale);
            }
        }

        /// <summary>
        /// Constant counts go through CompteDUneRafale. For curve modes the factor is raised to at
        /// least 1 divided by the peak, so that a reduced peak still reaches one particle. Example:
        /// peak 4 and f 0.1 give a factor of 0.25 and a peak of 1. When f is not between 0 and 1,
        /// or the peak is below 1, f is used unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxCurve ReduireUneRafale(ParticleSystem.MinMaxCurve compte, float f)
        {
            switch (compte.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return new ParticleSystem.MinMaxCurve(PlafondsVfx.CompteDUneRafale(compte.constant, f));
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(PlafondsVfx.CompteDUneRafale(compte.constantMin, f),
                                                          PlafondsVfx.CompteDUneRafale(compte.constantMax, f));
                default:
                    float max = MaxDe(compte);
                    float facteur = f > 0f && f < 1f && max >= 1f ? Mathf.Max(f, 1f / max) : f;
                    return Multiplier(compte, facteur);
            }
        }

        /// <summary>
        /// Splits the budget among the non-zero demands only, then writes the shares back to their
        /// original slots. Example: demands [0, 10, 0, 5] are split as [10, 5] into shares [a, b],
        /// giving [0, a, 0, b].
        /// </summary>
        private static int[] RepartirLesCouchesDAurore(int budget, int[] demandes)
        {
            int actives = 0;
            for (int i = 0; i < demandes.Length; i++)
            {
                if (demandes[i] > 0) { actives++; }
            }

            int[] nonNulles = new int[actives];
            for (int i = 0, k = 0; i < demandes.Length; i++)
            {
                if (demandes[i] > 0) { nonNulles[k++] = demandes[i]; }
            }

            int[] parts = PlafondsVfx.Repartir(budget, nonNulles);
            int[] resultat = new int[demandes.Length];
            for (int i = 0, k = 0; i < demandes.Length; i++)
            {
                if (demandes[i] > 0) { resultat[i] = parts[k++]; }
            }
            return resultat;
        }

        // -------------------------------------------------- Les couleurs

        public static void Teinter(GameObject instance, GameObject prefab, Color teinte, float alpha)
        {
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem[] modeles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            int n = Mathf.Min(systemes.Length, modeles.Length);
            for (int i = 0; i < n; i++)
            {
                ParticleSystem.MainModule main = systemes[i].main;
                main.startColor = MultiplierCouleur(MultiplierAlpha(modeles[i].main.startColor, alpha), teinte);
            }
        }

        /// <summary>Teint les couches de l'équipe et rend leur nombre.</summary>
        public static int TeinterLEquipe(GameObject instance, GameObject prefab, Color equipe, float alpha)
        {
            // Returns the number of layers tinted; a missing instance or prefab gives 0.
            if (instance == null || prefab == null) { return 0; }

            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem[] modeles = prefab.GetComponentsInChildren<ParticleSystem>(true);
            int n = Mathf.Min(systemes.Length, modeles.Length);
            int teintes = 0;

            CachesDesPieces.Marques marques = CachesDesPieces.MarquesDe(prefab);
            // The cached team flags are used only when their count equals the prefab's system
            // count; otherwise each copy system's name is tested instead.
            bool[] dEquipe = marques != null && marques.equipe.Length == modeles.Length ? marques.equipe : null;

            for (int i = 0; i < n; i++)
            {
                bool estDEquipe = dEquipe != null
                    ? dEquipe[i]
                    : PaletteDesEffets.EstDEquipe(systemes[i].gameObject.name);
                if (!estDEquipe) { continue; }

                ParticleSystem.MainModule main = systemes[i].main;
                main.startColor = MultiplierCouleur(MultiplierAlpha(modeles[i].main.startColor, alpha), equipe);
                teintes++;
            }
            return teintes;
        }

        // -------------------------------------------------- Ce qui rend

        public static int CouchesDEquipeQuiRendent(GameObject instance)
        {
            if (instance == null) { return 0; }

            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            int n = 0;
            for (int i = 0; i < systemes.Length; i++)
            {
                if (PaletteDesEffets.EstDEquipe(systemes[i].gameObject.name) && Rend(systemes[i])) { n++; }
            }
            return n;
        }

        /// <summary>
        /// True when the name contains Eclair in any letter case; null or empty names give false.
        /// </summary>
        public static bool EstUnEclair(string nom)
            => !string.IsNullOrEmpty(nom) && nom.IndexOf("Eclair", System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// With fixed colours, every rendering system counts except those named like a flash.
        /// Without them, the team-name count above is returned.
        /// </summary>
        public static int CouchesDEquipeQuiRendent(GameObject instance, bool couleursFixes)
        {
            if (!couleursFixes) { return CouchesDEquipeQuiRendent(instance); }
            if (instance == null) { return 0; }

            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            int n = 0;
            for (int i = 0; i < systemes.Length; i++)
            {
                if (!EstUnEclair(systemes[i].gameObject.name) && Rend(systemes[i])) { n++; }
            }
            return n;
        }

        /// <summary>
        /// Uses the cached flash flags when they line up one to one with the copy's systems;
        /// otherwise it falls back to the name test.
        /// </summary>
        public static int CouchesDEquipeQuiRendent(GameObject instance, GameObject prefab, bool couleursFixes)
        {
            if (!couleursFixes) { return CouchesDEquipeQuiRendent(instance, prefab); }
            if (instance == null) { return 0; }

            CachesDesPieces.Marques marques = CachesDesPieces.MarquesDe(prefab);
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            if (marques == null || marques.eclair.Length != systemes.Length)
            {
                return CouchesDEquipeQuiRendent(instance, true);
            }

            int n = 0;
            for (int i = 0; i < systemes.Length; i++)
            {
                if (!marques.eclair[i] && Rend(systemes[i])) { n++; }
            }
            return n;
        }

        /// <summary>
        /// Uses the cached team flags under the same length rule, and falls back to the name-based
        /// count.
        /// </summary>
        public static int CouchesDEquipeQuiRendent(GameObject instance, GameObject prefab)
        {
            if (instance == null) { return 0; }

            CachesDesPieces.Marques marques = CachesDesPieces.MarquesDe(prefab);
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            if (marques == null || marques.equipe.Length != systemes.Length)
            {
                return CouchesDEquipeQuiRendent(instance);
            }

            int n = 0;
            for (int i = 0; i < systemes.Length; i++)
            {
                if (marques.equipe[i] && Rend(systemes[i])) { n++; }
            }
            return n;
        }

        /// <summary>
        /// A system zeroed by Partager fails the maxParticles test, so a layer cut by the cap is
        /// not counted as rendering.
        /// </summary>
        public static bool Rend(ParticleSystem systeme)
        {
            if (systeme == null || !systeme.gameObject.activeInHierarchy
                || systeme.main.maxParticles <= 0 || !systeme.emission.enabled)
            {
                return false;
            }
            return LeRenduDessine(systeme);
        }

        private static bool LeRenduDessine(ParticleSystem systeme)
        {
            var rendu = systeme.GetComponent<ParticleSystemRenderer>();
            if (rendu == null || !rendu.enabled) { return false; }

            // A renderer set to None draws only through the trails module, so the result depends
            // on whether trails are on.
            if (rendu.renderMode == ParticleSystemRenderMode.None) { return systeme.trails.enabled; }
            return true;
        }

        public static bool RendQuelqueChose(GameObject instance) => RendQuelqueChose(instance, false);

        /// <summary>
        /// Only active children are searched. Particle systems are checked first, then every other
        /// enabled renderer, and the first match returns true. When sansLEclairDeDepart is set,
        /// anything KitDEvenements places in the starting flash is skipped.
        /// </summary>
        public static bool RendQuelqueChose(GameObject instance, bool sansLEclairDeDepart)
        {
            if (instance == null || !instance.activeInHierarchy) { return false; }

            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(false);
            for (int i = 0; i < systemes.Length; i++)
            {
                if (!Rend(systemes[i])) { continue; }
                if (!sansLEclairDeDepart
                    || !KitDEvenements.EstDansLEclairDeDepart(systemes[i].transform, instance.transform))
                {
                    return true;
                }
            }

            Renderer[] rendus = instance.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < rendus.Length; i++)
            {
                if (!rendus[i].enabled || rendus[i] is ParticleSystemRenderer) { continue; }
                if (!sansLEclairDeDepart
                    || !KitDEvenements.EstDansLEclairDeDepart(rendus[i].transform, instance.transform))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Without a flash exclusion, or without cached marks, this uses the name- and
        /// hierarchy-based overload above.
        /// </summary>
        public static bool RendQuelqueChose(GameObject instance, GameObject prefab, bool sansLEclairDeDepart)
        {
            CachesDesPieces.Marques marques = sansLEclairDeDepart ? CachesDesPieces.MarquesDe(prefab) : null;
            if (marques == null) { return RendQuelqueChose(instance, sansLEclairDeDepart); }

            if (instance == null || !instance.activeInHierarchy) { return false; }

            // Inactive children are included so the indices line up with the cached arrays.
            // Activity is then checked per item: Rend checks it for systems, and the renderer loop
            // checks activeInHierarchy directly. A length mismatch falls back to the uncached
            // scan.
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            Renderer[] rendus = instance.GetComponentsInChildren<Renderer>(true);
            if (systemes.Length != marques.eclairDeDepartDesSystemes.Length
                || rendus.Length != marques.eclairDeDepartDesRendus.Length)
            {
                return RendQuelqueChose(instance, sansLEclairDeDepart);
            }

            for (int i = 0; i < systemes.Length; i++)
            {
                if (Rend(systemes[i]) && !marques.eclairDeDepartDesSystemes[i]) { return true; }
            }
            for (int i = 0; i < rendus.Length; i++)
            {
                if (rendus[i].enabled && rendus[i].gameObject.activeInHierarchy
                    && !(rendus[i] is ParticleSystemRenderer) && !marques.eclairDeDepartDesRendus[i])
                {
                    return true;
                }
            }
            return false;
        }

        public static int CouchesDEquipeQuiRendront(GameObject prefab, PlafondVfx plafond, bool eclairsTus)
            => CouchesDEquipeQuiRendront(prefab, plafond, eclairsTus, false);

        /// <summary>
        /// Le nombre de couches de l'équipe qu'une pièce rendra une fois montée sous ce plafond,
        /// lu sur le prefab et retenu en cache.
        /// </summary>
        public static int CouchesDEquipeQuiRendront(GameObject prefab, PlafondVfx plafond, bool eclairsTus, bool couleursFixes)
        {
            if (prefab == null || !plafond.actif) { return 0; }

            // Cached results are keyed by the prefab, the cap and both flags; a miss computes the
            // count on the prefab itself and stores it.
            if (CachesDesPieces.TrouverLesCouches(prefab, plafond, eclairsTus, couleursFixes, out int connu))
            {
                return connu;
            }

            ParticleSystem[] systemes = prefab.GetComponentsInChildren<ParticleSystem>(true);
            if (plafond.matiereAPart) { RetirerLaMatiere(ref systemes, ref systemes, prefab.transform.Find("Matiere")); }

            // The prefab's systems serve as their own models, so the shares match those Appliquer
            // would give a copy.
            int[] parts = Partager(prefab, systemes, systemes.Length, plafond, out int declarees);
            int n = 0;
            for (int i = 0; i < systemes.Length; i++)
            {
                string nom = systemes[i].gameObject.name;
                // With fixed colours only flash-named layers are excluded. Otherwise non-team
                // layers are excluded, plus flash layers when eclairsTus is set.
                bool exclue = couleursFixes
                    ? EstUnEclair(nom)
                    : !PaletteDesEffets.EstDEquipe(nom) || (eclairsTus && EstUnEclair(nom));
                // A share of zero means the layer would be emptied and hidden once the copy is
                // built, so it is not counted.
                if (exclue || parts[i] <= 0) { continue; }

                // Activity is read from each node's own flag up to the prefab root, via
                // ActifDansLaPiece, and not from activeInHierarchy.
                if (systemes[i].emission.enabled
                    && ActifDansLaPiece(systemes[i].transform, prefab.transform)
                    && LeRenduDessine(systemes[i]))
                {
                    n++;
                }
            }

            CachesDesPieces.RetenirLesCouches(prefab, plafond, eclairsTus, couleursFixes, n);
            return n;
        }

        /// <summary>
        /// Walks up from t and stops before racine, so the root's own active flag is never
        /// consulted; a t that is not under racine is walked all the way to the scene root.
        /// </summary>
        private static bool ActifDansLaPiece(Transform t, Transform racine)
        {
            for (; t != null && t != racine; t = t.parent)
            {
                if (!t.gameObject.activeSelf) { return false; }
            }
            return true;
        }

        // -------------------------------------------------- La lecture et le pool

        public static void Arreter(GameObject instance, bool vider)
        {
            // Each system is stopped on its own with withChildren false; the loop already reaches
            // every nested system, inactive ones included.
            foreach (ParticleSystem systeme in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                systeme.Stop(false, vider ? ParticleSystemStopBehavior.StopEmittingAndClear
                                          : ParticleSystemStopBehavior.StopEmitting);
            }
            // Clearing also empties the trail renderers, which the Stop call does not touch.
            if (vider) { Vider(instance); }
        }

        public static void Jouer(GameObject instance)
        {
            foreach (ParticleSystem systeme in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                systeme.Play(false);
            }
            foreach (TrailRenderer trainee in instance.GetComponentsInChildren<TrailRenderer>(true))
            {
                trainee.emitting = true;
            }
        }

        /// <summary>
        /// Existing particles live out their lifetime; trails stop adding points but keep the ones
        /// they have.
        /// </summary>
        public static void CouperLEmission(GameObject instance)
        {
            foreach (ParticleSystem systeme in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                systeme.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }
            foreach (TrailRenderer trainee in instance.GetComponentsInChildren<TrailRenderer>(true))
            {
                trainee.emitting = false;
            }
        }

        public static void Vider(GameObject instance)
        {
            foreach (ParticleSystem systeme in instance.GetComponentsInChildren<ParticleSystem>(true))
            {
                systeme.Clear(false);
            }
            foreach (TrailRenderer trainee in instance.GetComponentsInChildren<TrailRenderer>(true))
            {
                trainee.Clear();
            }
        }

        public static void PoserLeLayer(GameObject instance, int layer)
        {
            // A negative layer leaves every layer unchanged; otherwise the copy and all its
            // descendants, inactive ones included, take the layer.
            if (layer < 0) { return; }

            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }

        public static void Recycler(GameObject instance)
        {
            if (instance == null) { return; }

            // The copy is stopped and cleared before it goes back to the pool, so the next Spawn
            // does not show stale particles.
            Arreter(instance, true);
            ObjectPool.Recycle(instance);
        }

        public static void RecyclerApres(GameObject instance, PlafondVfx plafond)
        {
            if (instance == null) { return; }

            // The wait is computed now, from the copy's current settings, and the coroutine is
            // started through ChargeurDeRecompenses.
            ChargeurDeRecompenses.Lancer(RecyclerApresRoutine(instance, AttenteAvantRecyclage(instance, plafond),
                                                              plafond.tempsNonScale));
        }

        public static float AttenteAvantRecyclage(GameObject instance, PlafondVfx plafond)
        {
            // The total duration gets a floor of 0.1 and then 0.1 more. Example: a total of 3
            // waits 3.1; with dureeMax 1 and vieMax 0.5 the cap gives min(3.1, 1.6) = 1.6. A
            // negative vieMax adds nothing.
            float attente = Mathf.Max(0.1f, DureeTotale(instance)) + 0.1f;
            if (plafond.dureeMax > 0f)
            {
                attente = Mathf.Min(attente, plafond.dureeMax + Mathf.Max(0f, plafond.vieMax) + 0.1f);
            }
            return attente;
        }

        private static System.Collections.IEnumerator RecyclerApresRoutine(GameObject instance, float attente,
                                                                            bool nonScale)
        {
            // Real time is used when the cap runs on unscaled time, so that pausing the game does
            // not delay recycling.
            if (nonScale) { yield return new WaitForSecondsRealtime(attente); }
            else { yield return new WaitForSeconds(attente); }

            // The IsSpawned check skips a copy that was already recycled during the wait, and the
            // null test skips one that was destroyed.
            if (instance != null && ObjectPool.IsSpawned(instance)) { Recycler(instance); }
        }

        // -------------------------------------------------- Les multiplicateurs

        public static readonly Quaternion RotationDebout = Quaternion.LookRotation(
            new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, -1f));

        /// <summary>La durée posée sur une pièce, en lisant ses systèmes.</summary>
        /// <param name="instance">La pièce.</param>
        public static float DureeTotale(GameObject instance)
        {
            // Returns the largest duration plus maximum start delay plus maximum start lifetime
            // over all systems, inactive ones included. Example: 2 + 0.5 + 1.5 = 4. A copy with no
            // systems gives 0.
            float d = 0f;
            ParticleSystem[] systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systemes.Length; i++)
            {
                ParticleSystem.MainModule main = systemes[i].main;
                d = Mathf.Max(d, main.duration + MaxDe(main.startDelay) + MaxDe(main.startLifetime));
            }
            return d;
        }

        /// <summary>
        /// For curve modes the peak is the curve multiplier times the highest key value; only key
        /// values are read, not points between keys.
        /// </summary>
        public static float MaxDe(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return c.constant;
                case ParticleSystemCurveMode.TwoConstants: return Mathf.Max(c.constantMin, c.constantMax);
                case ParticleSystemCurveMode.Curve: return c.curveMultiplier * MaxDeCourbe(c.curve);
                case ParticleSystemCurveMode.TwoCurves:
                    return c.curveMultiplier * Mathf.Max(MaxDeCourbe(c.curveMin), MaxDeCourbe(c.curveMax));
                default: return 0f;
            }
        }

        /// <summary>
        /// A null or empty curve gives 0; otherwise the start at float.MinValue lets all-negative
        /// keys return their own maximum.
        /// </summary>
        private static float MaxDeCourbe(AnimationCurve c)
        {
            if (c == null || c.length == 0) { return 0f; }

            float m = float.MinValue;
            for (int i = 0; i < c.length; i++) { m = Mathf.Max(m, c.keys[i].value); }
            return m;
        }

        /// <summary>
        /// Curve modes keep their shape and scale only the multiplier; constants are multiplied
        /// directly.
        /// </summary>
        public static ParticleSystem.MinMaxCurve Multiplier(ParticleSystem.MinMaxCurve c, float f)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(c.constant * f);
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(c.constantMin * f, c.constantMax * f);
                case ParticleSystemCurveMode.Curve:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * f, c.curve);
                case ParticleSystemCurveMode.TwoCurves:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier * f, c.curveMin, c.curveMax);
                default: return c;
            }
        }

        /// <summary>
        /// An alpha of 1 returns the input as is; otherwise only the alpha channel is scaled.
        /// </summary>
        public static ParticleSystem.MinMaxGradient MultiplierAlpha(ParticleSystem.MinMaxGradient g, float a)
            => Mathf.Approximately(a, 1f) ? g : Transformer(g, c => new Color(c.r, c.g, c.b, c.a * a), a, null);

        /// <summary>
        /// The tint multiplies red, green and blue channel by channel; the alpha of 1 passed on
        /// leaves gradient alpha keys unchanged.
        /// </summary>
        public static ParticleSystem.MinMaxGradient MultiplierCouleur(ParticleSystem.MinMaxGradient g, Color teinte)
            => Transformer(g, c => new Color(c.r * teinte.r, c.g * teinte.g, c.b * teinte.b, c.a), 1f, teinte);

        private static ParticleSystem.MinMaxGradient Transformer(ParticleSystem.MinMaxGradient g,
                                                                  System.Func<Color, Color> f,
                                                                  float alpha, System.Nullable<Color> teinte)
        {
            // Plain colours go through f. Gradients go through TransformerGradient with alpha and
            // teinte instead, since they are rebuilt key by key.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(f(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(f(g.colorMin), f(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // The mode is set again so a RandomColor source stays RandomColor rather than
                    // taking the mode the constructor gives.
                    return new ParticleSystem.MinMaxGradient(TransformerGradient(g.gradient, alpha, teinte))
                        { mode = g.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(TransformerGradient(g.gradientMin, alpha, teinte),
                                                              TransformerGradient(g.gradientMax, alpha, teinte));
                default:
                    return g;
            }
        }

        public static Gradient MultiplierAlpha(Gradient g, float a)
            => Mathf.Approximately(a, 1f) ? g : TransformerGradient(g, a, null);

        /// <summary>
        /// Returns null for a null gradient. Otherwise it builds a new Gradient with the same mode
        /// from the colour keys, tinted when a tint is given, and the alpha keys scaled. Example:
        /// an alpha key of 0.8 under alpha 0.5 becomes 0.4.
        /// </summary>
        private static Gradient TransformerGradient(Gradient g, float alpha, System.Nullable<Color> teinte)
        {
            if (g == null) { return null; }

            GradientColorKey[] cs = g.colorKeys;
            GradientAlphaKey[] a = g.alphaKeys;
            if (teinte.HasValue)
            {
                Color t = teinte.Value;
                for (int i = 0; i < cs.Length; i++)
                {
                    Color c = cs[i].color;
                    cs[i].color = new Color(c.r * t.r, c.g * t.g, c.b * t.b, 1f);
                }
            }
            for (int i = 0; i < a.Length; i++) { a[i].alpha *= alpha; }

            Gradient result = new Gradient { mode = g.mode };
            result.SetKeys(cs, a);
            return result;
        }
    }
}
