/*
 * Mounts and animates a reward preview on a UI model. Monter picks the prefab for the current kind
 * and key, attaches it to the model or to a part root it builds, and records mount-time values
 * such as base speeds, emission rates, tiling and scale. PoserLePas then advances the preview each
 * frame. It runs the kind-specific motion first, then the animator, then steps the particle
 * systems by hand. The fields dernierCycle, instance and systemesDeLInstance tie the mount to the
 * per-frame steps. When a prefab or worn skin is not loaded yet, a coroutine polls for up to 600
 * frames and remounts only if the preview still shows the same kind and key.
 */
using System.Collections;
using SOLVEDEX.Recompenses;
using SOLVEDEX.UI2;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2ApercuDeRecompense : MonoBehaviour
    {
        /// <summary>
        /// Runs in a fixed order: motion first, so the particle steps below simulate from the
        /// positions this frame wrote. Simulate is called with children included, no restart and a
        /// variable step, so a system is stepped only when no ancestor above its parent is a
        /// ParticleSystem. Otherwise nested systems would be advanced twice.
        /// </summary>
        public void PoserLePas(float tau, float dt)
        {
            Avancer(tau, dt);

            AvancerLAnimateurHorsPlay(dt);

            for (int i = 0; i < systemes.Count; i++)
            {
                // Unlike the two loops below, a system here must pass EstLance, and one with no
                // parent is skipped.
                if (systemes[i] == null || !EstLance(systemes[i])) continue;

                if (systemes[i].transform.parent != null
                    && systemes[i].transform.parent.GetComponentInParent<ParticleSystem>() == null)
                    systemes[i].Simulate(dt, true, false, false);
            }

            for (int i = 0; i < systemesDeLEclat.Length; i++)
            {
                ParticleSystem pEclat = systemesDeLEclat[i];
                // IsAlive(true) counts sub-systems, so a parent stays stepped while any child
                // still has particles.
                if (pEclat == null || !pEclat.IsAlive(true)) continue;

                if (pEclat.transform.parent == null
                    || pEclat.transform.parent.GetComponentInParent<ParticleSystem>() == null)
                    pEclat.Simulate(dt, true, false, false);
            }

            for (int i = 0; i < systemesDuKit.Length; i++)
            {
                ParticleSystem[] sesSystemes = systemesDuKit[i];
                for (int j = 0; j < sesSystemes.Length; j++)
                {
                    if (sesSystemes[j] == null || !sesSystemes[j].IsAlive(true)) continue;
                    if (sesSystemes[j].transform.parent == null
                        || sesSystemes[j].transform.parent.GetComponentInParent<ParticleSystem>() == null)
                        sesSystemes[j].Simulate(dt, true, false, false);
                }
            }
        }
        /// <summary>
        /// Calls TenirLaVitrine(false) after the step, so it acts on the state PoserLePas has just
        /// written.
        /// </summary>
        public void AvancerUneImageDuFilm(float tau, float dt)
        {
            PoserLePas(tau, dt);
            TenirLaVitrine(false);
        }
        /// <summary>
        /// The value written is (1, time, 0, 0), with negative time clamped to zero; for example,
        /// -0.2 gives (1, 0, 0, 0). One block is reused for every renderer. It is cleared, then
        /// refilled from each renderer before the write, so that renderer's other overrides are
        /// written back unchanged.
        /// </summary>
        private void FigerLeTempsDesMatieres(float temps)
        {
            if (blocDecoupe == null) blocDecoupe = new MaterialPropertyBlock();
            Vector4 valeur = new Vector4(1f, Mathf.Max(0f, temps), 0f, 0f);
            for (int i = 0; i < rendus.Count; i++)
            {
                Renderer r = rendus[i];
                if (r == null) continue;
                blocDecoupe.Clear();
                r.GetPropertyBlock(blocDecoupe);
                blocDecoupe.SetVector(IdTempsVfxPose, valeur);
                r.SetPropertyBlock(blocDecoupe);
            }
        }

        private void Avancer(float t, float dt)
        {
            // Any kind not listed here has no per-frame motion.
            switch (kind)
            {
                case "dash_trail":
                    AvancerLeDash(t);
                    break;
                case "spawn_effect":
                case "victory_effect":
                    AvancerUnPonctuelEnScene(t);
                    break;
                case "boomerang":
                    AvancerLeFrisbee(t);
                    break;
                case "emote":
                    AvancerLEmote(t, dt);
                    break;
            }
        }

        /// <summary>
        /// Avance la prévisualisation du dash : le modèle fait un va-et-vient sur place et
        /// l'émission du sillage est relancée à chaque cycle, puis coupée hors du dash.
        /// </summary>
        private void AvancerLeDash(float t)
        {
            Character modele = Modele();

            if (modele == null || instance == null) return;

            // The rest position is taken on the first frame. The dash length is computed only if
            // none is already set, that is, when it is zero or negative.
            if (!modeleDeplace)
            {
                reposDuModele = modele.transform.localPosition;
                modeleDeplace = true;
                if (longueurDuDash <= 0f) longueurDuDash = LongueurDuDashSurPlace(modele, out sensDuDash);
            }
            else if (modele.transform.localPosition != positionEcrite)
            {
                // Le décor a bougé le modèle : on repart de là où il est.
                reposDuModele = modele.transform.localPosition;
                // When courseCadree is set, the existing length is kept even after the scenery
                // moves the model.
                if (!courseCadree)
                    longueurDuDash = LongueurDuDashSurPlace(modele, out sensDuDash);
            }

            // The offset lies along local x as direction × fraction × length. For example, a
            // fraction of 0.5, a length of 2 and a direction of -1 move the model 1 unit to the
            // left. positionEcrite is kept so that the next frame can tell an outside move apart
            // from this one.
            float place = PlaceDuDash(t, out bool sort, out bool retour);
            positionEcrite = reposDuModele + new Vector3(sensDuDash * place * longueurDuDash, 0f, 0f);
            modele.transform.localPosition = positionEcrite;

            // The base is held at the rest position, not at the displaced one.
            TenirLeSocle(true, reposDuModele);
            PoserLeDash(sort);
            // The root is reoriented only when the leg direction flips, not on every frame.
            if (retour != dashRetour) { dashRetour = retour; OrienterLaRacineDePartie(modele); }
            SuivreLaTraineeDuJeu();

            // One dash cycle lasts one unit of t. For example, when t goes from 2.97 to 3.01, the
            // cycle goes from 2 to 3: the trail speed is reset to its mount value and emission
            // restarts.
            int cycleActuel = Mathf.FloorToInt(t);
            if (cycleActuel != dernierCycle)
            {
                dernierCycle = cycleActuel;
                PoserLaVitesseDuSillage(1f);
                Jouer(systemesDeLInstance, traineesDeLInstance);
                dashEmet = true;
            }

            // dashEmet makes the cut happen once per cycle, the first time PlaceDuDash reports
            // that the model is no longer out.
            if (!sort && dashEmet)
            {
                CouperLEmission(systemesDeLInstance, traineesDeLInstance);
                dashEmet = false;
            }
        }

        /// <summary>
        /// The base speed recorded at mount is multiplied, not the current speed, so repeated calls
        /// do not compound. A base of 1.2 with factor 1 always gives 1.2. The loop stops at the
        /// shorter of the two arrays.
        /// </summary>
        private void PoserLaVitesseDuSillage(float facteur)
        {
            for (int i = 0; i < systemesDeLInstance.Length && i < vitessesDuSillage.Length; i++)
                if (systemesDeLInstance[i] != null)
                {
                    var main = systemesDeLInstance[i].main;
                    main.simulationSpeed = vitessesDuSillage[i] * facteur;
                }
        }
        private void AvancerUnPonctuel(float t)
        {
            if (instance == null) return;
            // cadenceDuPonctuel is set in Monter. For example, with a cadence of 1.65, t = 3.4 is
            // in cycle 2. Each new cycle stops, clears and replays all instance systems.
            int cycle = Mathf.FloorToInt(t / cadenceDuPonctuel);
            if (cycle != dernierCycle)
            {
                dernierCycle = cycle;
                ArreterEtVider(systemesDeLInstance, traineesDeLInstance);
                Jouer(systemesDeLInstance, traineesDeLInstance);
            }
        }

        private void AvancerLeFrisbee(float t)
        {
            AvancerLaSceneDuDisque(t);
        }

        void AvancerLEmote(float t, float dt)
        {
            // Emote cycles last a fixed 3.4. Because cycle 0 is skipped, the first JouerLEmote
            // comes at t = 3.4.
            int numeroDuCycle = Mathf.FloorToInt(t / 3.4f);
            if (numeroDuCycle != dernierCycle && numeroDuCycle > 0)
            {
                dernierCycle = numeroDuCycle;
                JouerLEmote(t);
            }

            // The bubble gets the time within the current cycle. For example, t = 5.0 is in cycle
            // 1, which gives 1.6. For a negative t, the cycle is clamped to 0, so t is passed as
            // it is.
            PoserLaBulle(t - Mathf.Max(0, numeroDuCycle) * 3.4f, false, dt);
        }
        private void Monter()
        {
            // The model and its absolute x scale at mount are recorded before the early return, so
            // they are set even when nothing gets mounted.
            modeleMonte = Modele();
            echelleLocaleAuMontage = modeleMonte != null ? Mathf.Abs(modeleMonte.transform.localScale.x) : 0f;
            rapportSuivi = 1f;
            Character corps = modeleMonte;
            if (corps == null || string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(cle)) return;

            // The scene is prepared before the boomerang branch, so every kind that gets past the
            // check above goes through it.
            PreparerLaScene(corps);

            if (kind == "boomerang")
            {
                MonterLeFrisbee(corps);
                return;
            }

            GameObject prefab = ChargeurDeRecompenses.Prefab(kind, cle);
            // When the prefab is not loaded, nothing is mounted and instance stays null.
            // AttendreLePrefab remounts once the prefab arrives.
            if (prefab == null) { ChargeurDeRecompenses.Lancer(AttendreLePrefab()); return; }

            if (kind == "dash_trail")
            {
                MonterLaTraineeDeDash(corps, prefab);
                return;
            }

            // A palette is passed only for kinds that PaletteDesEffets marks as painted.
            instance = MonterSurLeCorps(corps, prefab, kind, cle, PieceDe(kind),
                PaletteDesEffets.Peint(kind) ? palette : null);
            // entreeProgressive is true only during the remount run by AttendreLePrefab.
            if (instance != null && entreeProgressive) EntrerProgressivement(instance);

            // Only spawn effects take the player colour here, using the alpha of the Apparition
            // cap, unless the showcase keeps their colours fixed.
            if (instance != null && kind == "spawn_effect"
                && !CouleursFixesEnVitrine(kind, cle))
                MonteurDeVfx.TeinterLEquipe(instance, prefab, couleurDuJoueur,
                    PlafondDesMenus(PieceVfx.Apparition).alpha);
            if (instance != null)
            {
                if (kind == "victory_effect" || kind == "spawn_effect")
                {
                    // The scale given is 0.6 of the current world x scale. For example, 1.5 gives
                    // 0.9.
                    MonteurDeVfx.PoserLEchelle(instance.transform, Mathf.Abs(instance.transform.lossyScale.x) * 0.6f);
                    UI2EffetDeVictoireEnVitrine.PresenterCommeEnPartie(instance, corps);
                    UI2EffetDeVictoireEnVitrine.ReculerDerriere(instance, corps, corps);
                }
                // Relever runs before DureeDUnPonctuel, which reads systemesDeLInstance.
                Relever(instance);
                if (kind == "victory_effect" || kind == "spawn_effect")
                {
                    // A 0.15 margin is added, and the cadence is never shorter than that duration.
                    // A duration of 1.5 gives 1.65. A period of 1.2 still yields 1.65, while a
                    // period of 3 yields 3.
                    float dureeUtile = DureeDUnPonctuel(systemesDeLInstance) + 0.15f;
                    cadenceDuPonctuel = Mathf.Max(PeriodeDUnPonctuel(kind, dureeUtile), dureeUtile);
                }
            }
        }

        /// <summary>Temps de vie utile du motif le plus lent d'un ponctuel, en secondes.</summary>
        public static float DureeDUnPonctuel(ParticleSystem[] sesSystemes)
        {
            float duree = 0f;
            if (sesSystemes == null) return duree;
            for (int i = 0; i < sesSystemes.Length; i++)
            {
                ParticleSystem ps = sesSystemes[i];
                if (ps == null) continue;
                var main = ps.main;
                // Looping systems have no end, so they are ignored. If every system loops, the
                // result is 0.
                if (main.loop) continue;
                float vie = MaximumDe(main.startLifetime);
                var trails = ps.trails;
                // Trails that outlive their particles extend the life by their lifetime ratio. For
                // example, a life of 2 with a trail ratio of 0.5 gives 3.
                if (trails.enabled && !trails.dieWithParticles) vie += vie * MaximumDe(trails.lifetime);
                // The speed is clamped to 0.01 so the division below never divides by zero.
                float vitesse = Mathf.Max(0.01f, main.simulationSpeed);
                // For example, a delay of 0.2, a duration of 1, a life of 3 and a speed of 2 give
                // 2.1. The slowest system wins.
                duree = Mathf.Max(duree, (MaximumDe(main.startDelay) + main.duration + vie) / vitesse);
            }
            return duree;
        }

        /// <summary>Valeur maximale d'une courbe à modes.</summary>
        private static float MaximumDe(ParticleSystem.MinMaxCurve courbe)
        {
            switch (courbe.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    return courbe.constant;
                case ParticleSystemCurveMode.TwoConstants:
                    return Mathf.Max(courbe.constantMin, courbe.constantMax);
                case ParticleSystemCurveMode.Curve:
                    return courbe.curveMultiplier * MaximumDe(courbe.curve);
                // This covers the two-curve mode: the larger peak of the two curves, times the
                // multiplier.
                default:
                    return courbe.curveMultiplier
                        * Mathf.Max(MaximumDe(courbe.curveMin), MaximumDe(courbe.curveMax));
            }
        }
        private static float MaximumDe(AnimationCurve courbe)
        {
            // A null or empty curve counts as 1, so the multiplier alone is used. Only key values
            // are compared; values between keys are not sampled.
            if (courbe == null || courbe.length == 0) return 1f;
            float maximum = float.MinValue;
            for (int i = 0; i < courbe.length; i++) maximum = Mathf.Max(maximum, courbe[i].value);
            return maximum;
        }

        /// <summary>
        /// Monte la traînée de dash sous une racine de partie accrochée au modèle, puis
        /// mémorise l'état du sillage au montage.
        /// </summary>
        private void MonterLaTraineeDeDash(Character corps, GameObject prefab)
        {
            var c = CatalogueDeRecompenses.Actuel;
            parametresDuDash = c != null ? c.Vfx(kind, cle) : CatalogueDeRecompenses.Defauts;

            var plafond = PlafondDesMenus(PieceVfx.TraineeDeDash);
            // With the cap inactive, nothing is mounted and instance stays null, so AvancerLeDash
            // returns at once on every frame.
            if (!plafond.actif) return;

            float uniteDeJeu = Mathf.Abs(corps.transform.lossyScale.x);
            echelleDuDash = uniteDeJeu * SOLVEDEX.Recompenses.PlafondsVfx.Echelle(parametresDuDash.echelle, plafond);

            // The root is a child of the body, placed on the `sol` anchor, or on the body when
            // that anchor is missing. It is scaled to the body's world unit.
            var racine = new GameObject("RacineDePartie");
            racine.hideFlags = HideFlags.DontSave;
            racine.layer = corps.gameObject.layer;
            racine.transform.SetParent(corps.transform, false);
            var sol = SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.ResoudreLAncre(corps.transform, "sol");
            racine.transform.position = sol != null ? sol.position : corps.transform.position;
            SOLVEDEX.Recompenses.MonteurDeVfx.PoserLEchelle(racine.transform, uniteDeJeu);
            racineDePartie = racine.transform;
            var traineeNode = new GameObject("TraineeDuJeu");
            traineeNode.hideFlags = HideFlags.DontSave;
            traineeNode.transform.SetParent(racineDePartie, false);
            traineeDuJeu = traineeNode.transform;
            // The return flag is reset before orienting, so the root starts facing the outgoing
            // leg.
            dashRetour = false;
            OrienterLaRacineDePartie(corps);
            Vector3 pointInitial;
            Quaternion rotationInitiale;
            Transform parent = SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.PoserUnePiecePersistante(
                kind, parametresDuDash, racineDePartie, corps.transform, traineeDuJeu,
                echelleDuDash, out pointInitial, out rotationInitiale);
            // When no parent is returned, the root and trail nodes stay in place but no effect is
            // created.
            if (parent == null) return;

            var fx = Instantiate(prefab, pointInitial, rotationInitiale);
            fx.hideFlags = HideFlags.DontSave;
            // The world pose from Instantiate is kept when the effect is parented.
            fx.transform.SetParent(parent, true);
            MonteurDeVfx.Arreter(fx, true);
            MonteurDeVfx.PoserLEchelle(fx.transform, echelleDuDash);
            MonteurDeVfx.Appliquer(fx, prefab, plafond);
            // For example, a unit of 2.66 gives a factor of 2. This halves the emission per
            // distance and the trail tiling.
            float facteur = uniteDeJeu / 1.33f;
            MettreLaDistanceALEchelle(fx, facteur, facteur);

            if (!parametresDuDash.couleursFixes && !string.IsNullOrEmpty(palette)
                && c != null && c.TryPalette(palette, out var couleurDuFond))
                PaletteDesEffets.Peindre(fx, couleurDuFond);

            if (!parametresDuDash.couleursFixes)
                SOLVEDEX.Recompenses.MonteurDeVfx.TeinterLEquipe(fx, prefab,
                    couleurDuJoueur, plafond.alpha);

            MonteurDeVfx.PoserLeLayer(fx, corps.gameObject.layer);
            TrierAuDessusDuCanvas(fx, corps.transform);
            instance = fx;

            Relever(instance);
            // The trail is mounted silent. The first new cycle in AvancerLeDash turns emission on.
            MonteurDeVfx.CouperLEmission(instance);
            dashEmet = false;

            // These mount-time values are the baselines that PoserLaVitesseDuSillage and
            // SuivreLUniteDeJeuDuSillage scale from.
            echelleDuDashAuMontage = echelleDuDash;
            vitessesDuSillage = new float[systemesDeLInstance.Length];
            vieDuSillage = 0f;
            for (int i = 0; i < systemesDeLInstance.Length; i++)
            {
                var main = systemesDeLInstance[i].main;
                vitessesDuSillage[i] = main.simulationSpeed;
                vieDuSillage = Mathf.Max(vieDuSillage, MaximumDe(main.startLifetime));
            }
            corpsDuSillage = corps.transform;
            echelleMondeDuSillageAuMontage = uniteDeJeu;
            rapportMondeDuSillage = 1f;
            tauxDuSillageAuMontage = new float[systemesDeLInstance.Length];
            rubansDuSillageAuMontage = new float[systemesDeLInstance.Length];
            for (int i = 0; i < systemesDeLInstance.Length; i++)
            {
                var ps = systemesDeLInstance[i];
                var trails = ps.trails;
                tauxDuSillageAuMontage[i] = ps.emission.rateOverDistanceMultiplier;
                // Tiling is recorded only for enabled tiled trails. A 0 marks systems that later
                // updates leave alone.
                rubansDuSillageAuMontage[i] = trails.enabled && trails.textureMode == ParticleSystemTrailTextureMode.Tile
                    ? trails.textureScale.x : 0f;
            }
        }

        /// <summary>
        /// Suit l'échelle du corps porteur depuis le montage : l'émission par distance et la
        /// répétition des rubans du sillage suivent le rapport entre les deux échelles.
        /// </summary>
        private void SuivreLUniteDeJeuDuSillage()
        {
            bool frisbee = kind == "boomerang";
            // Only the dash and the boomerang track scale, and only after a mount has recorded a
            // world scale.
            if ((kind != "dash_trail" && !frisbee)
                || corpsDuSillage == null || echelleMondeDuSillageAuMontage <= 0f) return;
            float unite = Mathf.Abs(corpsDuSillage.lossyScale.x);
            if (unite <= 1e-6f) return;
            // Ratio of the mount scale to the current scale. For example, a mount scale of 2 and a
            // current scale of 1 give 2, which doubles the emission per distance and the tiling.
            float rapport = echelleMondeDuSillageAuMontage / unite;
            // Changes within 0.01% of the last ratio are ignored, so unchanged frames do not
            // rewrite the modules.
            if (Mathf.Abs(rapport - rapportMondeDuSillage) <= 0.0001f * rapportMondeDuSillage) return;
            rapportMondeDuSillage = rapport;
            if (frisbee)
            {
                // The boomerang takes the inverse of the ratio, current scale over mount scale,
                // clamped away from zero.
                RegleLeFrisbeeAuRapport(1f / Mathf.Max(0.0001f, rapport));
                return;
            }
            for (int i = 0; i < systemesDeLInstance.Length && i < tauxDuSillageAuMontage.Length; i++)
            {
                ParticleSystem ps = systemesDeLInstance[i];
                if (ps == null) continue;
                // Systems whose mount value was zero are left untouched.
                if (tauxDuSillageAuMontage[i] > 0f)
                {
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.rateOverDistanceMultiplier = tauxDuSillageAuMontage[i] * rapport;
                }
                if (rubansDuSillageAuMontage[i] > 0f)
                {
                    ParticleSystem.TrailModule trails = ps.trails;
                    trails.textureScale = new Vector2(rubansDuSillageAuMontage[i] * rapport, trails.textureScale.y);
                }
            }
        }

        private void SuivreLaTraineeDuJeu()
        {
            Character corps = Modele();
            if (corps == null || racineDePartie == null || instance == null) return;
            // The pose is recomputed every frame. It is applied only when the computed parent is
            // the part root and the instance still sits under that root.
            if (SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.PoserUnePiecePersistante(
                kind, parametresDuDash, racineDePartie, corps.transform, traineeDuJeu,
                echelleDuDash, out Vector3 point, out Quaternion rotation)
                == racineDePartie
                && instance.transform.parent == racineDePartie)
                instance.transform.SetPositionAndRotation(point, rotation);
        }

        /// <summary>
        /// Oriente la racine de partie sur la verticale de l'ancre `sol` et l'axe latéral du
        /// parent, inversé au retour du dash, puis place la traînée du jeu à hauteur du cou.
        /// </summary>
        private void OrienterLaRacineDePartie(Character corps)
        {
            if (racineDePartie == null) return;
            var sol = SOLVEDEX.Recompenses.PorteurDeVfxCosmetiques.ResoudreLAncre(corps.transform, "sol");
            Vector3 haut = sol != null ? sol.up : Vector3.up;
            Transform parentCorps = corps.transform.parent;
            // The lateral axis is the parent's right direction, flattened onto the plane at right
            // angles to up. It falls back to the cross product with forward when that projection
            // vanishes.
            Vector3 latero = Vector3.ProjectOnPlane(
                parentCorps != null ? parentCorps.TransformDirection(Vector3.right) : Vector3.right, haut);
            if (latero.sqrMagnitude < 1e-6f) latero = Vector3.Cross(haut, Vector3.forward);
            // The direction is flipped on the return leg and multiplied by sensDuDash. For
            // example, a direction of -1 on the return leg gives +1.
            latero = latero.normalized * (dashRetour ? -1f : 1f) * sensDuDash;
            // The root's forward points down and its up points along the lateral axis.
            racineDePartie.rotation = Quaternion.LookRotation(-haut, latero);
            float uniteDuRepere = Mathf.Max(0.0001f, Mathf.Abs(racineDePartie.lossyScale.x));
            Transform moitieHaute = corps is CharacterPlayer joueurDuRepere ? joueurDuRepere.neckJoint : null;
            // For a player, the height is the neck's offset along up, divided by the root's scale
            // to get local units. For example, 0.9 world units at scale 0.5 give 1.8. Other bodies
            // use the fixed point's z with its sign flipped.
            float hauteurRequise = moitieHaute != null
                ? Vector3.Dot(moitieHaute.position - racineDePartie.position, haut) / uniteDuRepere
                : -PorteurDeVfxCosmetiques.PointDeLaTraineeDuJeu.z;
            // Since local +z points down, a negative z puts the trail that height above the root.
            if (traineeDuJeu != null) traineeDuJeu.localPosition =
                new Vector3(0f, PorteurDeVfxCosmetiques.PointDeLaTraineeDuJeu.y, -hauteurRequise);
        }

        /// <summary>
        /// Ramène à l'échelle l'émission par distance et la répétition des rubans d'un effet.
        /// </summary>
        public static void MettreLaDistanceALEchelle(GameObject fx, float facteur, float uniteDeJeu)
        {
            if (fx == null || facteur <= 0f) return;
            // Inactive children are included. Values are divided in place, so each call on the
            // same effect compounds.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                if (emission.rateOverDistanceMultiplier > 0f) emission.rateOverDistanceMultiplier /= facteur;
                var trails = ps.trails;
                if (trails.enabled && trails.textureMode == ParticleSystemTrailTextureMode.Tile
                    && uniteDeJeu > 0f)
                    trails.textureScale = new Vector2(trails.textureScale.x / uniteDeJeu, trails.textureScale.y);
            }
        }

        /// <summary>
        /// Orientation d'un effet posé face au canvas de l'hôte, incliné vers la caméra.
        /// </summary>
        public static Quaternion RotationCommeEnPartie(Component hote)
        {
            Canvas canvas = (hote != null) ? hote.GetComponentInParent<Canvas>() : null;
            Vector3 haut = canvas != null ? canvas.transform.up : Vector3.up;
            Vector3 avant = canvas != null ? -canvas.transform.forward : Vector3.back;
            // About 56 degrees.
            float inclinaisonEnRadian = 0.9773844f;
            // The two axes are perpendicular, since their dot product is -sin·cos + cos·sin = 0.
            // Without a canvas, world up and world back are used.
            Vector3 desElements = -Mathf.Sin(inclinaisonEnRadian) * haut + Mathf.Cos(inclinaisonEnRadian) * avant;
            Vector3 desLignes = Mathf.Cos(inclinaisonEnRadian) * haut + Mathf.Sin(inclinaisonEnRadian) * avant;
            return Quaternion.LookRotation(desElements, desLignes);
        }

        /// <summary>
        /// Le skin porté par le disque du joueur, ou null s'il n'en a pas.
        /// </summary>
        public static string SkinDeDisqueDuJoueur()
        {
            string identite = UI2RecompensesDuCompte.Equipe.IdentiteDuDisque(true);
            if (string.IsNullOrEmpty(identite)) return null;
            // Falls back to the identity itself when no content key maps to it.
            string cleDuSkin = UI2RecompensesDuCompte.CleDeContenu(identite) ?? identite;
            if (!DisqueDeSkin.EstUnSkinDeDisque(cleDuSkin)) return null;
            return cleDuSkin;
        }

        /// <summary>
        /// On attend que le skin porté arrive pour remplacer le cliché de repli, 600 images au plus.
        /// </summary>
        private IEnumerator AttendreLeSkinPorte(string cleDuSkinPorte)
        {
            // The kind and key are captured so the wait can tell whether the preview has moved on
            // before it ends.
            string kindAttendu = kind;
            string cleAttendue = cle;
            for (int i = 0; i < 600 && ChargeurDeRecompenses.Prefab("boomerang", cleDuSkinPorte) == null; i++)
                yield return null;
            // The remount happens only if the component still exists, still shows the same kind
            // and key, and the skin has arrived. Otherwise the wait ends without doing anything
            // after 600 frames.
            if (this != null && kindAttendu == kind && cleAttendue == cle
                && ChargeurDeRecompenses.Prefab("boomerang", cleDuSkinPorte) != null)
            {
                // The palette and colour are read before Demonter, so the remount uses the values
                // in effect now.
                string paletteGardee = palette;
                Color couleurGardee = couleurDuJoueur;
                Demonter();
                MontrerUnEffet(kindAttendu, cleAttendue, paletteGardee, couleurGardee);
            }
        }

        private IEnumerator AttendreLePrefab()
        {
            string kindAttendu = kind;
            string cleAttendue = cle;
            for (int i = 0; i < 600 && ChargeurDeRecompenses.Prefab(kindAttendu, cleAttendue) == null; i++)
                yield return null;
            // This also requires that nothing is mounted yet, so an instance created meanwhile is
            // not replaced.
            if (this != null && kindAttendu == kind && cleAttendue == cle && instance == null
                && ChargeurDeRecompenses.Prefab(kindAttendu, cleAttendue) != null)
            {
                string paletteGardee = palette;
                Color couleurGardee = couleurDuJoueur;
                Demonter();
                entreeProgressive = true;
                // The finally block clears the flag even when the remount throws, so later mounts
                // do not fade in.
                try
                {
                    MontrerUnEffet(kindAttendu, cleAttendue, paletteGardee, couleurGardee);
                }
                finally
                {
                    entreeProgressive = false;
                }
            }
        }

        private static void EntrerProgressivement(GameObject fx)
        {
            // If any system prewarms, every system is stopped, stripped of prewarm and replayed.
            // The late-loaded effect then starts from empty. If no system prewarms, the effect is
            // left as it is.
            ParticleSystem[] sesSystemes = fx.GetComponentsInChildren<ParticleSystem>(true);
            bool prechauffe = false;
            for (int i = 0; i < sesSystemes.Length && !prechauffe; i++)
                prechauffe = sesSystemes[i].main.prewarm;
            if (!prechauffe) return;
            MonteurDeVfx.Arreter(fx, true);
            for (int i = 0; i < sesSystemes.Length; i++)
            {
                var main = sesSystemes[i].main;
                main.prewarm = false;
            }
            MonteurDeVfx.Jouer(fx);
        }

        public static GameObject MonterSurLeCorps(Character corps, GameObject prefab,
            string kind, string cle, PieceVfx piece, string palette)
        {
            // Returns null when the body, prefab or anchor is missing, or when the cap is
            // inactive.
            if (corps == null || prefab == null) return null;
            var c = CatalogueDeRecompenses.Actuel;
            var parametres = c != null ? c.Vfx(kind, cle) : CatalogueDeRecompenses.Defauts;
            Transform ancre = PorteurDeVfxCosmetiques.ResoudreLAncre(corps.transform, parametres.ancre);
            if (ancre == null) return null;

            var plafond = PlafondDesMenus(piece);
            if (!plafond.actif) return null;

            float echelleDuCorps = Mathf.Abs(corps.transform.lossyScale.x);
            float echelle = echelleDuCorps * SOLVEDEX.Recompenses.PlafondsVfx.Echelle(parametres.echelle, plafond);
            // The height is scaled by the body. For example, a height of 0.5 at body scale 2 gives
            // a point 1 unit up the anchor.
            Vector3 point = ancre.position + ancre.up * (parametres.hauteur * echelleDuCorps);
            var fx = Object.Instantiate(prefab, point, ancre.rotation);
            fx.hideFlags = HideFlags.DontSave;
            fx.transform.SetParent(ancre, true);
            MonteurDeVfx.Arreter(fx, true);
            MonteurDeVfx.PoserLEchelle(fx.transform, echelle);
            MonteurDeVfx.Appliquer(fx, prefab, plafond);
            MettreLaDistanceALEchelle(fx, echelleDuCorps / 1.33f, echelleDuCorps / 1.33f);
            if (!parametres.couleursFixes && !string.IsNullOrEmpty(palette)
                && c != null && c.TryPalette(palette, out var couleur))
                PaletteDesEffets.Peindre(fx, couleur);
            MonteurDeVfx.PoserLeLayer(fx, corps.gameObject.layer);
            TrierAuDessusDuCanvas(fx, corps.transform);
            // Unlike the dash trail, which is mounted with its emission cut, this effect starts
            // playing at once.
            MonteurDeVfx.Jouer(fx);
            return fx;
        }
    }
}
