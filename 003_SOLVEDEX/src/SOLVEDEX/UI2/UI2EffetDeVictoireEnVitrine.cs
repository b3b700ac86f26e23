/*
 * Shows one seat's cosmetic victory particle effect on a creature in a UI stage. Precharger
 * resolves the seat's effect key and prefab. Jouer asks for live playback, and per-frame calls to
 * Avancer then retry the build for up to AttenteMax seconds and destroy the instance once its
 * lifetime is over. Arreter tears the instance down. SimulerA builds the instance without playing
 * it and fast-forwards it to a given time. Tenter does the build itself: it anchors on the stage's
 * Character, applies caps and scale, then calls the static helpers below to tilt, push back, paint
 * and sort the effect.
 */
using System;
using SOLVEDEX.Recompenses;
using UnityEngine;

namespace SOLVEDEX.UI2 {
    public sealed class UI2EffetDeVictoireEnVitrine {
        public const float AttenteMax = 1.5f;
        /// <summary>
        /// Step used by SimulerA, so a scrub to t is split into chunks of at most one 60 Hz frame
        /// rather than one large jump.
        /// </summary>
        public const float PasDeSimulation = 1f / 60f;
        private const string CategorieVfx = "victory_effect";
        private readonly UI2CreatureStage scene;
        private readonly int siege;
        private readonly bool estLocal;
        private readonly float facteurDEchelle;
        private string cle;
        private GameObject prefab;
        private GameObject instance;
        /// <summary>
        /// Set while a Jouer request waits for Tenter to succeed; every failure path in Tenter
        /// clears it except a prefab that is not loaded yet.
        /// </summary>
        private bool demande;
        /// <summary>
        /// Seconds spent waiting for the prefab; once past AttenteMax, Avancer drops the request.
        /// </summary>
        private float attente;
        /// <summary>
        /// Seconds the live instance has run; it starts at avanceDemandee when playback was
        /// advanced.
        /// </summary>
        private float vie;
        private float dureeTotale;
        private float avanceDemandee;

        public UI2EffetDeVictoireEnVitrine(UI2CreatureStage scene, int siege, bool estLocal, float facteurDEchelle = 1f) {
            this.scene = scene;
            this.siege = siege;
            this.estLocal = estLocal;
            // A zero or negative factor would hide or mirror the effect, so for example 0 or -2
            // becomes 1.
            this.facteurDEchelle = facteurDEchelle > 0f ? facteurDEchelle : 1f;
        }

        public string Cle => cle;
        public bool AUnEffet => !string.IsNullOrEmpty(cle);
        public GameObject Instance => instance;

        /// <summary>
        /// Clears any previous key and prefab first, so a seat with no effect, the server, or a
        /// failure leaves AUnEffet false.
        /// </summary>
        public void Precharger() {
            cle = null;
            prefab = null;
            if (VfxCosmetiques.SurLeServeur || siege < 0) return;
            try {
                string valeur = SourcesDEquipementVisible.De(siege).victoryEffect;
                // A blank value counts as no effect; otherwise surrounding spaces are trimmed
                // before the key is used for lookup.
                cle = string.IsNullOrWhiteSpace(valeur) ? null : valeur.Trim();
                if (cle != null) prefab = ChargeurDeRecompenses.Prefab(CategorieVfx, cle);
            } catch (Exception e) {
                // Une cosmétique cassée ne doit pas empêcher l'écran d'affecter une créature.
                VfxCosmetiques.DireLEchec("victoire-vitrine", e);
                cle = null;
            }
        }

        public void Jouer(float avance = 0f) {
            // A second call while an instance exists is ignored and does not restart it.
            if (!AUnEffet || instance != null) return;
            // A negative advance is clamped to 0.
            avanceDemandee = Mathf.Max(0f, avance);
            demande = true;
            attente = 0f;
            Tenter(true);
        }

        public void Avancer(float dt) {
            // While waiting, each call retries Tenter; with AttenteMax 1.5 and 1/60 s frames, that
            // is about 90 attempts before giving up.
            if (demande && instance == null) {
                attente += dt;
                if (attente > AttenteMax) { demande = false; return; }
                Tenter(true);
                return;
            }
            if (instance == null) return;
            vie += dt;
            // The 0.25 s grace lets the last particles fade before the instance is destroyed.
            if (vie > dureeTotale + 0.25f) Arreter();
        }

        public void SimulerA(float t) {
            if (!AUnEffet) return;
            // A negative time hides an existing instance but keeps it for later scrubs.
            if (t < 0f) { if (instance != null) instance.SetActive(false); return; }
            if (instance == null) {
                if (prefab == null) prefab = ChargeurDeRecompenses.Prefab(CategorieVfx, cle);
                Tenter(false);
            }
            if (instance == null) return;
            instance.SetActive(true);
            var systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            bool premier = true;
            float ecoule = 0f;
            // The first step restarts the systems, so each call rebuilds state from zero. For t =
            // 0.05 it runs three steps of 1/60; for t = 0 it runs a single zero-length restart
            // step.
            do {
                float pas = Mathf.Min(PasDeSimulation, Mathf.Max(0f, t - ecoule));
                // Only root systems, with no ParticleSystem on any ancestor, are stepped, because
                // withChildren already steps their nested systems and would otherwise advance them
                // twice.
                for (int i = 0; i < systemes.Length; i++)
                    if (systemes[i].transform.parent == null || systemes[i].transform.parent.GetComponentInParent<ParticleSystem>() == null)
                        systemes[i].Simulate(pas, withChildren: true, restart: premier, fixedTimeStep: false);
                premier = false;
                ecoule += pas;
            } while (ecoule < t - 0.0001f);
        }

        public void Arreter() {
            demande = false;
            if (instance != null) {
                // Destroy is deferred and only valid in play mode; outside it, the instance has to
                // be removed immediately.
                if (Application.isPlaying) UnityEngine.Object.Destroy(instance);
                else UnityEngine.Object.DestroyImmediate(instance);
            }
            instance = null;
            vie = 0f;
        }

        /// <summary>
        /// When jouer is false, the instance is built but not started, which is how SimulerA uses
        /// it.
        /// </summary>
        private void Tenter(bool jouer) {
            if (scene == null || VfxCosmetiques.SurLeServeur) { demande = false; return; }
            if (prefab == null) {
                prefab = ChargeurDeRecompenses.Prefab(CategorieVfx, cle);
                // The request stays open here, so Avancer keeps retrying until the prefab loads or
                // AttenteMax passes.
                if (prefab == null) return;
            }
            try {
                var modele = scene.GetComponentInChildren<Character>(true);
                if (modele == null) { demande = false; return; }
                var catalogue = CatalogueDeRecompenses.Actuel;
                var parametres = catalogue != null ? catalogue.Vfx(CategorieVfx, cle) : CatalogueDeRecompenses.Defauts;
                var ancre = PorteurDeVfxCosmetiques.ResoudreLAncre(modele.transform, parametres.ancre);
                if (ancre == null) { demande = false; return; }
                var plafond = PlafondsVfx.Calculer(PieceVfx.Victoire, PlafondsVfx.NiveauCourant(), estLocal, VfxCosmetiques.EffetsDesAutresReduits);
                if (!plafond.actif) { demande = false; return; }
                // The absolute value keeps a mirrored model, with negative x scale, from flipping
                // the effect's size sign.
                float facteurParent = Mathf.Abs(modele.transform.lossyScale.x);
                // For example, a parent scale of 2, a capped scale of 1 and a factor of 1 give 2 ×
                // 1 × 0.6 × 1 = 1.2.
                float echelleBase = facteurParent * PlafondsVfx.Echelle(parametres.echelle, plafond) * 0.6f * facteurDEchelle;
                var go = UnityEngine.Object.Instantiate(prefab, ancre, worldPositionStays: false);
                go.name = prefab.name;
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                // The height offset runs along the anchor's up axis and is multiplied by the
                // model's scale, so it grows with the creature.
                go.transform.position = ancre.position + ancre.up * (parametres.hauteur * facteurParent);
                MonteurDeVfx.Arreter(go, vider: true);
                MonteurDeVfx.PoserLEchelle(go.transform, echelleBase);
                MonteurDeVfx.Appliquer(go, prefab, plafond);
                PresenterCommeEnPartie(go, scene);
                ReculerDerriere(go, modele, scene);
                var palette = parametres.couleursFixes ? (JeuDeCouleurs?)null : PalettePour(siege);
                if (palette.HasValue) PaletteDesEffets.Peindre(go, palette.Value);
                MonteurDeVfx.PoserLeLayer(go, scene.gameObject.layer);
                TrierAuDessusDuCanevas(go, scene);
                instance = go;
                vie = 0f;
                // The lifetime is at least 0.5 s. When a cap applies, it is also bounded: a
                // measured 3 s with dureeMax 1.5 and vieMax 0.5 becomes 2 s.
                dureeTotale = Mathf.Max(0.5f, MonteurDeVfx.DureeTotale(go));
                if (plafond.dureeMax > 0f) dureeTotale = Mathf.Min(dureeTotale, plafond.dureeMax + Mathf.Max(0f, plafond.vieMax));
                demande = false;
                if (jouer) {
                    MonteurDeVfx.Jouer(go);
                    // Each root system is simulated ahead and then played, and vie starts at that
                    // advance so Avancer's lifetime count stays in step.
                    if (avanceDemandee > 0f) {
                        var systemes = go.GetComponentsInChildren<ParticleSystem>(true);
                        for (int i = 0; i < systemes.Length; i++) {
                            if (systemes[i].transform.parent != null && systemes[i].transform.parent.GetComponentInParent<ParticleSystem>() != null) continue;
                            systemes[i].Simulate(avanceDemandee, withChildren: true, restart: false, fixedTimeStep: false);
                            systemes[i].Play(true);
                        }
                        vie = avanceDemandee;
                    }
                }
            } catch (Exception e) {
                demande = false;
                VfxCosmetiques.DireLEchec("victoire-vitrine", e);
            }
        }

        /// <summary>
        /// Switches every system to local simulation space, then tilts the whole instance by -45°
        /// about the canvas's right axis, or world right when no canvas is found.
        /// </summary>
        public static void PresenterCommeEnPartie(GameObject instance, Component hote) {
            if (instance == null) return;
            float gravite = Physics.gravity.magnitude;
            // Down is taken before the tilt, so after the rotation the converted gravity turns
            // along with the effect.
            var bas = instance.transform.TransformDirection(Vector3.down);
            var systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systemes.Length; i++) {
                var main = systemes[i].main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                var modificateur = main.gravityModifier;
                // The gravity weight is the constant, the midpoint of two constants, or for curves
                // just the multiplier; for example 0.2 and 0.6 give 0.4, so with g = 9.81 the
                // force is about 3.92.
                float ponderation = modificateur.mode == ParticleSystemCurveMode.Constant ? modificateur.constant
                    : modificateur.mode == ParticleSystemCurveMode.TwoConstants ? (modificateur.constantMin + modificateur.constantMax) * 0.5f
                    : main.gravityModifierMultiplier;
                // Systems with practically no gravity are left alone.
                if (Mathf.Abs(ponderation) < 0.0001f) continue;
                var force = systemes[i].forceOverLifetime;
                var sens = systemes[i].transform.InverseTransformDirection(bas).normalized * (gravite * ponderation);
                if (force.enabled && force.space == ParticleSystemSimulationSpace.Local
                    && force.x.mode == ParticleSystemCurveMode.Constant && force.y.mode == ParticleSystemCurveMode.Constant
                    && force.z.mode == ParticleSystemCurveMode.Constant)
                    sens += new Vector3(force.x.constant, force.y.constant, force.z.constant);
                else if (force.enabled) continue;
                // Gravity is moved into a local force so it follows the rotated effect instead of
                // world down; a system whose own force can't take it keeps its gravity.
                main.gravityModifier = 0f;
                force.enabled = true;
                force.space = ParticleSystemSimulationSpace.Local;
                force.x = new ParticleSystem.MinMaxCurve(sens.x);
                force.y = new ParticleSystem.MinMaxCurve(sens.y);
                force.z = new ParticleSystem.MinMaxCurve(sens.z);
            }
            var canvas = hote != null ? hote.GetComponentInParent<Canvas>() : null;
            var face = canvas != null ? canvas.transform.right : Vector3.right;
            instance.transform.rotation = Quaternion.AngleAxis(-45f, face) * instance.transform.rotation;
        }

        /// <summary>
        /// Moves the effect along the canvas's forward axis, or world forward without a canvas, by
        /// the model's depth plus twice its height. Only mesh-type renderers count toward that
        /// size.
        /// </summary>
        public static void ReculerDerriere(GameObject instance, Character modele, Component hote) {
            if (instance == null || modele == null) return;
            var renderers = modele.GetComponentsInChildren<Renderer>(true);
            bool premier = false;
            // This start value is used only if no renderer qualifies, and in that case the method
            // returns without moving anything.
            Bounds etendue = new Bounds(modele.transform.position, Vector3.zero);
            for (int i = 0; i < renderers.Length; i++) {
                if (renderers[i] == null || renderers[i] is ParticleSystemRenderer || renderers[i] is TrailRenderer) continue;
                if (!premier) { etendue = renderers[i].bounds; premier = true; }
                else etendue.Encapsulate(renderers[i].bounds);
            }
            if (!premier) return;
            var canvas = hote != null ? hote.GetComponentInParent<Canvas>() : null;
            var face = canvas != null ? canvas.transform.forward : Vector3.forward;
            var haut = canvas != null ? canvas.transform.up : Vector3.up;
            // Absolute components measure the box size along the axis whichever way it points; for
            // example, size (1, 2, 0.5) with forward z and up y gives a depth of 0.5, a height of
            // 2 and a shift of 4.5.
            float profondeur = Mathf.Abs(Vector3.Dot(etendue.size, new Vector3(Mathf.Abs(face.x), Mathf.Abs(face.y), Mathf.Abs(face.z))));
            float hauteur = Mathf.Abs(Vector3.Dot(etendue.size, new Vector3(Mathf.Abs(haut.x), Mathf.Abs(haut.y), Mathf.Abs(haut.z))));
            instance.transform.position += face * (profondeur + hauteur * 2f);
        }

        /// <summary>
        /// Returns null when the seat is negative, the category is not painted, the seat has no
        /// palette name, no catalogue is loaded, or the name is not in the catalogue.
        /// </summary>
        public static JeuDeCouleurs? PalettePour(int siege) {
            if (siege < 0 || !PaletteDesEffets.Peint(CategorieVfx)) return null;
            string nom = SourcesDEquipementVisible.De(siege).palette;
            if (string.IsNullOrEmpty(nom)) return null;
            var catalogue = CatalogueDeRecompenses.Actuel;
            return catalogue != null && catalogue.TryPalette(nom, out var palette) ? palette : (JeuDeCouleurs?)null;
        }

        public static void TrierAuDessusDuCanevas(GameObject instance, Component hote) {
            if (instance == null || hote == null) return;
            var canvas = hote.GetComponentInParent<Canvas>();
            int layer = canvas != null ? canvas.sortingLayerID : 0;
            // Puts particles and trails on the canvas's sorting layer, 32 orders above it; for
            // example, canvas order 10 gives 42, and with no canvas they go on layer 0 at order
            // 32.
            int order = (canvas != null ? canvas.sortingOrder : 0) + 32;
            var particules = instance.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < particules.Length; i++) { particules[i].sortingLayerID = layer; particules[i].sortingOrder = order; }
            var sillages = instance.GetComponentsInChildren<TrailRenderer>(true);
            for (int i = 0; i < sillages.Length; i++) { sillages[i].sortingLayerID = layer; sillages[i].sortingOrder = order; }
        }
    }
}
