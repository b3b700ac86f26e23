/*
 * Plays the timed scenes of a reward preview and stages the creature that acts in them. Each scene
 * method takes the scene time v and rebuilds every position from it, so it can be called again and
 * again as v grows. Events that must happen once per step, such as an impact, a teleport or
 * starting an effect, are guarded by bits in faitsDeLEtape. Points are built in box space from the
 * rest position repos and the creature height h, then turned into world points by VersLeMonde.
 * Disk scenes usually follow the same chain: Lancer gates the start, PointDuLancer flies the disk
 * out, PointDuRetour brings it back and Rattraper ends the throw. PreparerLaScene caches the
 * creature's renderers, head markers and animator parameters that the hiding, animator and ceiling
 * helpers at the end rely on, and DefaireLaScene releases them.
 */
using SOLVEDEX.Recompenses;
using Refonte.Hermes;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2ApercuDeRecompense : UnityEngine.MonoBehaviour
    {
        // --- Lancer ---
        private void SceneDuLancer(Character m, Vector3 repos, float h, float v, bool avecRicochet)
        {
            const float dureeBouclier = 0.2f;
            // Nothing below runs while Lancer returns false for this time. The flight clock starts
            // 0.03 s after the 0.2 s lead-in, so at v = 0.23 the disk is at the very start of its
            // outbound path.
            if (!Lancer(v, dureeBouclier, avecLeVerbe: true))
                return;
            float d0 = dureeBouclier + 0.03f;
            const float dureeAller = 0.4f, dureeRetour = 0.5f;

            // Subtracting the disk radius stops the disk's far edge, not its centre, at the right
            // edge of the frame.
            float xBord = BordDroitDeLaScene(repos, h) - RayonDuDisque();
            Vector3 placeBoite = VersLeMonde(new Vector3(xBord, repos.y + 0.55f * h, repos.z - 0.25f * h));
            float t = v - d0;

            // Outbound leg: t / 0.4 runs from 0 to 1, so t = 0.2 (v = 0.43) puts the disk halfway
            // to the box point. The third argument to PointDuLancer scales with h and
            // EchelleDeLaBoite.
            if (t < dureeAller)
            {
                PoserLeDisqueEnVol(
                    PointDuLancer(departDuVol, placeBoite, 0.06f * h * EchelleDeLaBoite(), h, t / dureeAller),
                    t);
                return;
            }

            // Bit 4 records that the ricochet spark has played, so later calls in the same step
            // skip it even though they pass through here again.
            if (avecRicochet && (faitsDeLEtape & 4) == 0)
            {
                faitsDeLEtape |= 4;
                JouerLEtincelle(placeBoite);
                PoserLeRappel(true);
            }

            // Return leg: at v = 0.88, t = 0.65 and dt = 0.25, so the disk is halfway back. From v
            // = 1.13 on, Rattraper takes over.
            float dt = t - dureeAller;
            if (dt < dureeRetour)
            {
                PoserLeDisqueEnVol(PointDuRetour(placeBoite, repos, h, dt / dureeRetour), t);
                return;
            }
            Rattraper(v);
        }

        private void JouerLEtincelle(Vector3 point)
        {
            if (etincelle == null)
                return;
            // The spark's up axis points along the mount parent's left, or world left when there
            // is no parent, projected into the game plane.
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            Vector2 sens = DansLeSolDuJeu(parent != null ? -parent.right : Vector3.left);
            etincelle.transform.SetPositionAndRotation(point,
                DansLaVitrine(Quaternion.LookRotation(Vector3.forward, new Vector3(sens.x, sens.y, 0f))));
            // Calling ArreterEtVider before Jouer makes every call restart the spark rather than
            // add to what is already playing.
            ArreterEtVider(systemesDeLEtincelle, traineesDeLEtincelle);
            Jouer(systemesDeLEtincelle, traineesDeLEtincelle);
        }

        // --- Le Ko ---
        // Le mannequin adverse est campé contre le bord droit du cadre ; il rétrécit
        // quand la place manque.
        private Vector3 PlaceDeLaCible(Vector3 repos, float h, out float echelle)
        {
            // Worked example: with h = 1 and w = 0.4, a gap of 0.6 between the creature's right
            // side and the frame edge gives 0.6 / 0.8 = 0.75. The scale never goes below 0.5, and
            // it stays 1 when w is not positive or the gap is at least 2w.
            float xBord = BordDroitDeLaScene(repos, h);
            float w = demiLargeurDeLaCible * h;
            float demiLargeur = xBord - (repos.x + 0.5f * h);
            echelle = w > 0f && demiLargeur < 2f * w
                ? Mathf.Clamp(demiLargeur / (2f * w), 0.5f, 1f) : 1f;
            // Le bord droit du mannequin — pas son milieu — touche le bord du cadre.
            return new Vector3(xBord - w * echelle, repos.y, repos.z);
        }

        // Demi-largeur du mannequin rendu en hauteurs de créature, mesurée depuis
        // ses pieds sur les coins des maillages de ses rendus.
        private float DemiLargeurEnHauteurs(GameObject copie, Renderer[] rendus)
        {
            // Falls back to 0.5 when the copy, the mount parent or a positive scene height is
            // missing.
            float echelleCible = HauteurDeLaScene();
            Transform parent = modeleMonte != null ? modeleMonte.transform.parent : null;
            if (copie == null || parent == null || echelleCible <= 0f)
                return 0.5f;

            // Parent et mannequin peuvent être mis à l'échelle : on mesure en local.
            float pieds = parent.InverseTransformPoint(copie.transform.position).x;
            float bord = 0f;
            for (int i = 0; i < rendus.Length; i++)
            {
                // Renderers without a MeshFilter or a shared mesh add nothing to the measure.
                MeshFilter mf = rendus[i] != null ? rendus[i].GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null)
                    continue;
                Bounds e = mf.sharedMesh.bounds;
                Transform t = rendus[i].transform;
                // The three low bits of c choose min or max on each axis, so the 8 values cover
                // every corner of the bounds. For example, c = 5 gives (max.x, min.y, max.z).
                for (int c = 0; c < 8; c++)
                {
                    Vector3 local = new Vector3(
                        (c & 1) == 0 ? e.min.x : e.max.x,
                        (c & 2) == 0 ? e.min.y : e.max.y,
                        (c & 4) == 0 ? e.min.z : e.max.z);
                    // Keeps the widest horizontal distance between a corner and the feet, in
                    // parent space, on either side.
                    bord = Mathf.Max(bord, Mathf.Abs(parent.InverseTransformPoint(t.TransformPoint(local)).x - pieds));
                }
            }
            // The result is never below 0.5 heights.
            return Mathf.Max(0.5f, bord / echelleCible);
        }

        // Position et échelle d'un acteur de la scène, données dans la boîte.
        private void PoserLActeur(GameObject acteur, Vector3 placeBoite, float apparition, float echelle = 1f)
        {
            if (acteur == null)
                return;
            acteur.transform.position = VersLeMonde(placeBoite);
            // Worked values: t = 0 gives 0.6. t = 0.5 gives lerp(0.6, 1, 0.875) = 0.95 plus 0.08 ×
            // sin(π/2) = 1.03, which is the overshoot. Any t of 1 or more is exactly 1.
            float t = Mathf.Clamp01(apparition);
            // 0 → 1 : surgit vite, dépasse un peu, se stabilise. Déjà posé, il tient.
            float surgit = t >= 1f ? 1f
                : Mathf.LerpUnclamped(0.6f, 1f, 1f - (1f - t) * (1f - t) * (1f - t)) + 0.08f * Mathf.Sin(t * Mathf.PI);
            // The final scale also carries rapportSuivi and the caller's echelle, so a shrunken
            // target keeps its reduced size.
            acteur.transform.localScale = Vector3.one * (surgit * rapportSuivi * echelle);
        }

        // --- Ko / ExtraKnockback ---
        private void SceneDuKo(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            float echelle;
            Vector3 placeBoite = PlaceDeLaCible(repos, h, out echelle);
            bool dejaTouche = (faitsDeLEtape & FaitImpact) != 0;

            // The target is shown and grows in over the first 0.18 s. It stays shown until 0.06 s
            // after the impact.
            if (!dejaTouche || v - instantDeLImpact < 0.06f)
            {
                MontrerLesRendus(rendusDeLaCible, true);
                PoserLActeur(cibleFactice, placeBoite, v / 0.18f, echelle);
            }

            // Timeline: the flight starts at v = 0.38, impact comes at about 0.74, the target
            // hides from about 0.80, and the return ends at 1.24.
            const float dureeBouclier = 0.35f;
            if (!Lancer(v, dureeBouclier, avecLeVerbe: true))
                return;

            float d0 = dureeBouclier + 0.03f;
            const float dureeAller = 0.36f, dureeRetour = 0.5f;
            // The disk aims slightly left of the target's centre (0.05 h at the target's scale)
            // and at half its scaled height.
            Vector3 placeBoiteDep = VersLeMonde(new Vector3(placeBoite.x - 0.05f * h * echelle,
                repos.y + 0.5f * h * echelle, repos.z - 0.25f * h));
            float t = v - d0;

            if (t < dureeAller)
            {
                PoserLeDisqueEnVol(PointDuLancer(departDuVol, placeBoiteDep,
                    0.05f * h * EchelleDeLaBoite(), h, t / dureeAller), t);
                return;
            }

            // This block runs once per step. It records the impact time and plays the KO at the
            // target's feet, oriented along the flight direction from departDuVol to the aim
            // point, projected into the game plane.
            if (!dejaTouche)
            {
                faitsDeLEtape |= FaitImpact;
                instantDeLImpact = v;
                JouerLeKo(e, VersLeMonde(placeBoite), DansLeSolDuJeu(placeBoiteDep - departDuVol));
                PoserLeRappel(true);
            }
            // Peu après le coup, le mannequin disparaît.
            if (v - instantDeLImpact >= 0.06f)
                MontrerLesRendus(rendusDeLaCible, false);

            float dt = t - dureeAller;
            if (dt < dureeRetour)
            {
                PoserLeDisqueEnVol(PointDuRetour(placeBoiteDep, repos, h, dt / dureeRetour), t);
                return;
            }
            Rattraper(v);
        }

        private void JouerLeKo(EtapeDuDisque e, Vector3 pieds, Vector2 sensDuCoup)
        {
            // When pieceA is -2, the skin's own burst replaces a kit piece. If eclatDuSkin is
            // null, nothing plays.
            Quaternion vue = DansLaVitrine(VfxCosmetiques.RotationDuCoup(sensDuCoup));
            if (e.pieceA == -2)
            {
                // Le skin rejoue son propre éclat à l'instant du coup.
                if (eclatDuSkin != null)
                {
                    eclatDuSkin.transform.SetPositionAndRotation(pieds, vue);
                    ArreterEtVider(systemesDeLEclat, traineesDeLEclat);
                    Jouer(systemesDeLEclat, traineesDeLEclat);
                }
                return;
            }
            JouerLaPiece(e.pieceA, pieds, vue);
        }

        private void JouerLaPiece(int p, Vector3 position, Quaternion rotation)
        {
            // Any negative or out-of-range index, and any empty slot, plays nothing.
            if (p < 0 || p >= piecesDuKit.Length || piecesDuKit[p] == null)
                return;
            piecesDuKit[p].transform.SetPositionAndRotation(position, rotation);
            // The meshes are shown before the systems restart, so the piece appears in the same
            // call that starts it.
            MontrerLesMaillages(p, true);
            ArreterEtVider(systemesDuKit[p], traineesDuKit[p]);
            Jouer(systemesDuKit[p], traineesDuKit[p]);
        }

        private void ArreterLaPiece(int p)
        {
            // Unlike JouerLaPiece, this does not check for an empty slot. It stops the systems and
            // hides the meshes.
            if (p < 0 || p >= piecesDuKit.Length)
                return;
            ArreterEtVider(systemesDuKit[p], traineesDuKit[p]);
            MontrerLesMaillages(p, false);
        }

        // --- Explosion ---
        private void SceneDeLExplosion(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            const float dureeBouclier = 0.3f;
            // Geometry: with h = 1 and the frame edge 3 units right of repos.x, w = 2.4 and r =
            // min(1.05, 1.104) = 1.05. The blast centre then sits 1.2 right of xBouclier and 0.55r
            // up. w is never below 0.5h.
            float xBouclier = repos.x + 0.6f * h;
            float xBord = BordDroitDeLaScene(repos, h);
            float w = Mathf.Max(0.5f * h, xBord - xBouclier);
            float r = Mathf.Min(1.05f * h, 0.46f * w);
            Vector3 explosion = new Vector3(xBouclier + 0.5f * w, repos.y + 0.55f * r, repos.z - 0.3f * h);

            // From v = 1.75 on, the disk is put back in hand, and this is checked before the
            // Lancer gate.
            if (v >= 1.75f)
                PoserLeDisqueEnMain(true);
            if (!Lancer(v, dureeBouclier, avecLeVerbe: true))
                return;

            float d0 = dureeBouclier + 0.03f;
            const float dureeAller = 0.4f;

            // The disk lands under the blast centre, just above the ground (0.1h).
            Vector3 placeSur = VersLeMonde(new Vector3(explosion.x, repos.y + 0.1f * h, explosion.z));
            float t = v - d0;
            if (t < dureeAller)
            {
                PoserLeDisqueEnVol(PointDuLancer(departDuVol, placeSur,
                    0.18f * h * EchelleDeLaBoite(), h, t / dureeAller), t);
                return;
            }

            DureesDeLaZone(e.famille, out float duree, out float fondu);
            float age;
            // Impact runs once per step. The blast replaces the disk, the kit piece is scaled to
            // the blast radius, and the zone is placed and tinted.
            if ((faitsDeLEtape & FaitImpact) == 0)
            {
                faitsDeLEtape |= FaitImpact;
                instantDeLImpact = v;
                // L'explosion prend le relais du disque : il disparaît à l'impact.
                PoserLaVisibiliteDuDisque(false);
                PoserLEmissionDuVol(false);
                Vector3 mondeZone = VersLeMonde(explosion);
                if (e.pieceA >= 0 && piecesDuKit[e.pieceA] != null)
                {
                    MonteurDeVfx.PoserLEchelle(piecesDuKit[e.pieceA].transform,
                        r * EchelleDeLaBoite());
                    JouerLaPiece(e.pieceA, mondeZone, mondeDuJeuDeLaVitrine);
                }
                if (zoneFactice != null)
                {
                    zoneFactice.transform.SetPositionAndRotation(mondeZone, mondeDuJeuDeLaVitrine);
                    PoserLesCouleursDeLaZone(e.famille);
                }
            }
            // age runs from 0 to 1 over the zone duration. The 0.05 floor keeps the division
            // finite.
            age = (v - instantDeLImpact) / Mathf.Max(0.05f, duree);
            if (renduDeLaZone != null)
            {
                bool vivante = age < 1f;
                renduDeLaZone.enabled = vivante;
                if (vivante)
                {
                    // The zone grows fast at first: at age 0.5, 1 − 0.5⁴ gives 0.9375 r. It is
                    // never smaller than 0.06 r.
                    float grossit = Mathf.Max(0.06f, 1f - Mathf.Pow(1f - age, 4f)) * r;
                    zoneFactice.transform.localScale = new Vector3(grossit, grossit, grossit);
                    // La zone s'efface pendant la fin de sa durée.
                    float tMinDispo = 1f - fondu / Mathf.Max(0.05f, duree);
                    PoserLAlphaDeLaZone(age < tMinDispo
                        ? 1f
                        : Mathf.Clamp01((1f - age) / Mathf.Max(0.001f, 1f - tMinDispo)));
                }
            }
        }

        public static void DureesDeLaZone(EvenementVfx famille, out float duree, out float fondu)
        {
            // Families other than fire and ice use 0.8 s with a 0.1 s fade.
            switch (famille)
            {
                case EvenementVfx.ExplosionFeu:
                    duree = 0.3f;
                    fondu = 0.1f;
                    break;
                case EvenementVfx.ExplosionGlace:
                    duree = 0.6f;
                    fondu = 0.3f;
                    break;
                default:
                    duree = 0.8f;
                    fondu = 0.1f;
                    break;
            }
        }

        private void PoserLesCouleursDeLaZone(EvenementVfx famille)
        {
            // Chooses the tint for the family and resets alpha to full, because
            // PoserLAlphaDeLaZone always scales teinteDeLaZone.
            teinteDeLaZone = famille == EvenementVfx.ExplosionGlace ? UI2Clair.CollectionRecompenses.ApercuZoneGlace
                : famille == EvenementVfx.ExplosionFeu ? UI2Clair.CollectionRecompenses.ApercuZoneFeu
                : UI2Clair.CollectionRecompenses.ApercuZoneNormale;
            PoserLAlphaDeLaZone(1f);
        }

        private void PoserLAlphaDeLaZone(float alpha)
        {
            if (materiauDeLaZone == null)
                return;
            // Only the tint's alpha is scaled. The colour channels stay as chosen.
            Color c = new Color(teinteDeLaZone.r, teinteDeLaZone.g, teinteDeLaZone.b, teinteDeLaZone.a * alpha);
            // Each color or opacity property the material actually has is written, so one call
            // covers materials that expose different property names.
            if (materiauDeLaZone.HasProperty(IdCouleurDeTeinte))
                materiauDeLaZone.SetColor(IdCouleurDeTeinte, c);
            if (materiauDeLaZone.HasProperty(IdTeinte))
                materiauDeLaZone.SetColor(IdTeinte, c);
            if (materiauDeLaZone.HasProperty(IdOpacite))
                materiauDeLaZone.SetFloat(IdOpacite, c.a);
            if (materiauDeLaZone.HasProperty(IdCouleur))
                materiauDeLaZone.SetColor(IdCouleur, c);
            if (materiauDeLaZone.HasProperty(IdCouleurDeBase))
                materiauDeLaZone.SetColor(IdCouleurDeBase, c);
        }

        // --- Téléport ---
        // Lancé vers le point d'arrivée au bord droit, la créature s'y téléporte,
        // relance le disque vers sa place de départ, puis s'y téléporte à son tour.
        private void SceneDuTeleport(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            // Timeline: the throw lands at about v = 0.73, the creature vanishes from 1.04 to 1.15
            // and reappears at arrivee, the disk is thrown back from 1.75 and lands at 2.15, then
            // the creature vanishes from 2.34 to 2.45 and returns to rest.
            const float dureeBouclier = 0.3f;
            float xBord = BordDroitDeLaScene(repos, h);
            Vector3 arrivee = new Vector3(xBord - 0.5f * h, repos.y, repos.z);
            Vector3 epieu = new Vector3(arrivee.x, repos.y + 0.08f * h, repos.z - 0.2f * h);
            const float dureeChute = 0.4f;
            float d0 = dureeBouclier + 0.03f;

            if (v < 1f)
            {
                if (!Lancer(v, dureeBouclier, avecLeVerbe: true))
                    return;
                float t = v - d0;
                // The clamped fraction and the capped spin keep the disk resting on the landing
                // point until v reaches 1.
                PoserLeDisqueEnVol(
                    PointDuLancer(departDuVol, VersLeMonde(epieu),
                        0.12f * h * EchelleDeLaBoite(), h, Mathf.Clamp01(t / dureeChute)),
                    Mathf.Min(t, dureeChute));
                if (t >= dureeChute)
                    PoserLEmissionDuVol(false);     // plus de vol : plus de traînée à nourrir
                return;
            }

            if ((faitsDeLEtape & FaitDepart) == 0)
            {
                faitsDeLEtape |= FaitDepart;
                // Runs once: the departure effect plays at the rest spot and the teleport verb
                // starts.
                JouerLaPiece(e.pieceA, VersLeMonde(repos), vueDeLaVitrine);
                LancerLeVerbe(IdTeleport, animateurATeleport);
            }
            if (v < 1.15f)
            {
                CacherLeCorps(v >= 1.04f);
                return;
            }

            if ((faitsDeLEtape & FaitArrivee) == 0)
            {
                faitsDeLEtape |= FaitArrivee;
                // The move is given as an offset from repos. It is undone by the zero offset at v
                // = 2.45.
                DeplacerLaCreature(m, arrivee - repos);
                CacherLeCorps(false);
                PoserLaVisibiliteDuDisque(false);
                PoserLeDisqueEnMain(true);
                ViderLaTraineeDuVol();
                JouerLaPiece(e.pieceB, VersLeMonde(arrivee), vueDeLaVitrine);
            }
            if (v < 1.75f)
            {
                // While no flight trail is emitting, the disk follows the hand point.
                if (!emissionDuVol)
                    PoserLeDisqueEnVol(PointDeLaMain(), 0f);
                return;
            }

            Vector3 retour = new Vector3(repos.x, repos.y + 0.08f * h, repos.z - 0.2f * h);
            if ((faitsDeLEtape & FaitRetourLache) == 0)
            {
                faitsDeLEtape |= FaitRetourLache;
                // The throw back starts from wherever the hand is at that moment.
                departDuVol = PointDeLaMain();
                PoserLeDisqueEnMain(false);
                PoserLaVisibiliteDuDisque(true);
                PoserLEmissionDuVol(true);
            }
            if (v < 2.3f)
            {
                // k reaches 1 at v = 2.15. After that, the trail stops, and the disk stays on the
                // return point until 2.3.
                float k = Mathf.Clamp01((v - 1.75f) / dureeChute);
                PoserLeDisqueEnVol(PointDuLancer(departDuVol, VersLeMonde(retour),
                    0.12f * h * EchelleDeLaBoite(), h, k), v - 1.75f);
                if (k >= 1f)
                    PoserLEmissionDuVol(false);
                return;
            }

            if ((faitsDeLEtape & FaitDepart2) == 0)
            {
                faitsDeLEtape |= FaitDepart2;
                // Both earlier effects are stopped before the second departure plays at arrivee.
                ArreterLaPiece(e.pieceA);
                ArreterLaPiece(e.pieceB);
                JouerLaPiece(e.pieceA, VersLeMonde(arrivee), vueDeLaVitrine);
            }
            if (v < 2.45f)
            {
                CacherLeCorps(v >= 2.34f);
                return;
            }
            if ((faitsDeLEtape & FaitArrivee2) == 0)
            {
                faitsDeLEtape |= FaitArrivee2;
                DeplacerLaCreature(m, Vector3.zero);
                CacherLeCorps(false);
                PoserLaVisibiliteDuDisque(false);
                PoserLeDisqueEnMain(true);
                ViderLaTraineeDuVol();
                JouerLaPiece(e.pieceB, VersLeMonde(repos), vueDeLaVitrine);
            }
        }

        // --- Leurre ---
        // Le double est posé à droite de la créature, sans dépasser le bord du cadre,
        // puis s'efface avec l'effet de fin.
        private void SceneDuLeurre(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            // Example with h = 1: the double goes 1.3 right of the creature unless the frame edge,
            // less the double's half width, is closer.
            Vector3 doublePose = new Vector3(
                Mathf.Min(repos.x + 1.3f * h, BordDroitDeLaScene(repos, h) - demiLargeurDuDouble * h),
                repos.y, repos.z);
            // Timeline: the start effect plays at v = 0.3, the double shows from 0.36 to 1.60, and
            // the end effect plays at 1.55, overlapping the double by 0.05 s.
            const float apparition = 0.36f, sortie = 1.55f;
            if (v < 0.3f)
                return;

            if ((faitsDeLEtape & FaitNaissance) == 0)
            {
                faitsDeLEtape |= FaitNaissance;
                JouerLaPiece(e.pieceA, VersLeMonde(doublePose), vueDeLaVitrine);
            }

            bool visible = v >= apparition && v < sortie + 0.05f;
            MontrerLesRendus(rendusDuDouble, visible);
            if (visible)
                PoserLActeur(doubleDuLeurre, doublePose, 1f, 1f);

            if (v >= sortie && (faitsDeLEtape & FaitFin) == 0)
            {
                faitsDeLEtape |= FaitFin;
                ArreterLaPiece(e.pieceA);
                JouerLaPiece(e.pieceB, VersLeMonde(doublePose), vueDeLaVitrine);
            }
        }

        // --- Télékinésie ---
        // Le disque part vers un spot à droite de la créature, y tourne un tour
        // complet, puis revient en main.
        private void SceneDeLaTelekinesie(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            const float dureeBouclier = 0.25f;
            if (!Lancer(v, dureeBouclier, avecLeVerbe: true))
                return;

            // Timeline: the flight starts at v = 0.28, the disk reaches the spot at 0.58, holds
            // and circles until 1.78, and is back in hand by 2.28.
            float d0 = dureeBouclier + 0.03f;
            const float dureeAller = 0.3f, dureeRetour = 0.5f;
            const float dureeTenue = 1.2f;
            float xBord = BordDroitDeLaScene(repos, h);
            // Radius of the circle: 0.3 of the room right of 0.6h past the creature, clamped to
            // the range 0.2h to 0.5h.
            float distFromCenter = Mathf.Clamp(0.3f * (xBord - repos.x - 0.6f * h), 0.2f * h, 0.5f * h);
            float xCenter = repos.x + 0.85f * h;
            // The horizontal radius is also limited to half the room between xCenter and the frame
            // edge less the disk radius, and never goes negative. Because the centre is shifted
            // right by that amount, spot lands exactly on xCenter.
            float decentre = Mathf.Min(distFromCenter, Mathf.Max(0f, 0.5f * (xBord - RayonDuDisque() - xCenter)));
            Vector3 center = new Vector3(xCenter + decentre, repos.y + 0.6f * h, repos.z - 0.3f * h);
            Vector3 spot = center + new Vector3(-decentre, 0f, 0f);

            float t = v - d0;
            if (t < dureeAller)
            {
                PoserLeDisqueEnVol(
                    PointDuLancer(departDuVol, VersLeMonde(spot), 0.04f * h * EchelleDeLaBoite(), h,
                        t / dureeAller),
                    t);
                return;
            }

            float tSpotLache = t - dureeAller;
            if (tSpotLache < dureeTenue)
            {
                if ((faitsDeLEtape & FaitTenue) == 0)
                {
                    faitsDeLEtape |= FaitTenue;
                    JouerLaPiece(e.pieceA, VersLeMonde(spot), vueDeLaVitrine);
                }
                // Départ du spot, à gauche du centre, puis un tour complet.
                float phase = Mathf.PI - tSpotLache / dureeTenue * 2f * Mathf.PI;
                Vector3 center2 = VersLeMonde(center + new Vector3(
                    Mathf.Cos(phase) * decentre,
                    Mathf.Sin(phase) * distFromCenter * 0.85f,
                    0f));
                PoserLeDisqueEnVol(center2, t);
                // The effect piece follows the disk around the circle.
                if (e.pieceA >= 0 && piecesDuKit[e.pieceA] != null)
                    piecesDuKit[e.pieceA].transform.position = center2;
                return;
            }

            if ((faitsDeLEtape & FaitFin) == 0)
            {
                faitsDeLEtape |= FaitFin;
                ArreterLaPiece(e.pieceA);
                PoserLeRappel(true);
            }
            float t2 = tSpotLache - dureeTenue;
            if (t2 < dureeRetour)
            {
                PoserLeDisqueEnVol(PointDuRetour(VersLeMonde(spot), repos, h, t2 / dureeRetour), t);
                return;
            }
            Rattraper(v);
        }

        // --- Bouclier ---
        // La bulle se lève, un disque adverse arrive de la droite et la touche,
        // la bulle casse et le disque repart.
        private void SceneDuBouclier(Character m, Vector3 repos, float h, float v, EtapeDuDisque e)
        {
            // Both bubble pieces are resized to the current radius on every call, before either is
            // played.
            float rayon = RayonDeLaBulleEnVitrine(m, sommetDuKitAuMontage);
            Vector3 a = CentreDeLaBulleEnVitrine(m, sommetDuKitAuMontage, rayon);
            PoserLeRayonDeLaBulle(e.pieceA, rayon);
            PoserLeRayonDeLaBulle(e.pieceB, rayon);

            const float dureeBouclier = 0.2f;
            if (v >= dureeBouclier && (faitsDeLEtape & FaitTenue) == 0)
            {
                faitsDeLEtape |= FaitTenue;
                JouerLaPiece(e.pieceA, a, vueDeLaVitrine);
            }

            // The opposing disk starts two disk radii beyond the right frame edge.
            Vector3 depart = VersLeMonde(new Vector3(BordDroitDeLaScene(repos, h) + 2f * RayonDuDisque(),
                repos.y + 0.55f * h, repos.z - 0.25f * h));
            Transform parent = m.transform.parent;
            // The contact point is on the bubble's surface, one radius along the parent's right
            // axis from its centre.
            Vector3 touche = a + (parent != null ? parent.right : Vector3.right) * rayon;

            if (disqueAdverse != null)
                disqueAdverse.transform.localScale = disque.transform.localScale;

            // Timeline: the opposing disk flies from 1.35 to 1.68, the bubble breaks at 1.68, and
            // the disk bounces away until 2.13, when it is hidden.
            const float arriveeAdverse = 1.35f, casse = 1.68f, dureeRenvoi = 0.45f;
            if (v >= arriveeAdverse && v < casse)
            {
                if (renduDuDisqueAdverse != null)
                {
                    renduDuDisqueAdverse.enabled = true;
                    disqueAdverse.transform.position = Vector3.Lerp(depart, touche,
                        (v - arriveeAdverse) / (casse - arriveeAdverse));
                }
                return;
            }
            if (v < casse)
                return;

            if ((faitsDeLEtape & FaitCasse) == 0)
            {
                faitsDeLEtape |= FaitCasse;
                ArreterLaPiece(e.pieceA);
                JouerLaPiece(e.pieceB, a, vueDeLaVitrine);
            }
            if (renduDuDisqueAdverse != null)
            {
                float renvoi = (v - casse) / dureeRenvoi;
                renduDuDisqueAdverse.enabled = renvoi < 1f;
                // The bounce overshoots the start point by 20% of the touch-to-start distance.
                disqueAdverse.transform.position = Vector3.Lerp(touche, depart + (depart - touche) * 0.2f,
                    Mathf.Clamp01(renvoi));
            }
        }

        private void PoserLeRayonDeLaBulle(int p, float rayonMonde)
        {
            // Indices out of range and empty slots are ignored.
            if (p >= 0 && p < piecesDuKit.Length && piecesDuKit[p] != null)
                MonteurDeVfx.PoserLEchelle(piecesDuKit[p].transform, rayonMonde);
        }

        private void PoserLeDisqueEnVol(Vector3 monde, float tour)
        {
            if (disque == null)
                return;
            disque.transform.position = monde;
            if (mailleDuDisqueEnVol != null)
            {
                // Trois tours par seconde de vol autour de l'axe du disque.
                mailleDuDisqueEnVol.localRotation =
                    Quaternion.Euler(UI2Clair.CollectionRecompenses.ApercuDisqueMaillageAngles)
                    * Quaternion.AngleAxis(tour * 3f * 360f, Vector3.up);
            }
        }

        // --- Mise en scène du personnage ---
        private void PreparerLaScene(Character corps)
        {
            // The search includes inactive children, so renderers that are off now can still be
            // hidden and restored later.
            rendusDuCorps = corps != null ? corps.GetComponentsInChildren<Renderer>(true) : AucunRendu;
            // This array is kept the same length as rendusDuCorps, because CacherLeCorps indexes
            // both together.
            rendusCachesParLaScene = rendusDuCorps.Length != 0 ? new bool[rendusDuCorps.Length] : AucunDrapeau;
            corpsCacheParLaScene = false;
            animateurDeLaScene = corps != null ? corps.anim : null;
            suiveursDuCorps = corps != null
                ? corps.GetComponentsInChildren<HermesExtremityFollower>(true) : AucunSuiveur;

            // Repères de la tête : articulations du crâne et proxys des extrémités suivies.
            List<Transform> reperes = new List<Transform>(8);
            if (corps != null)
            {
                foreach (Transform joint in new Transform[] { corps.hatJoint, corps.faceJoint, corps.neckJoint })
                {
                    if (joint != null)
                        reperes.Add(joint);
                }
                foreach (HermesExtremityFollower suiveur in suiveursDuCorps)
                {
                    if (suiveur != null && suiveur.proxy != null)
                        reperes.Add(suiveur.proxy);
                }
            }
            reperesDeLaTete = reperes.Count > 0 ? reperes.ToArray() : AucunRepere;
            // Margin above the head: a tenth of the skull top, plus however far the rendered top
            // rises above the skull top (never negative).
            margeDeLaTete = corps != null
                ? 0.1f * UI2CreatureSommet.SommetDuCrane
                  + Mathf.Max(0f, SommetRenduEnVitrine(corps) - UI2CreatureSommet.SommetDuCrane)
                : 0f;

            animateurAApparition = animateurADash = animateurAHeros = false;
            if (animateurDeLaScene != null && animateurDeLaScene.runtimeAnimatorController != null)
            {
                // Each flag is set only if the controller has a parameter with that hash and the
                // expected type, so later SetBool and SetTrigger calls never target a missing
                // parameter.
                foreach (AnimatorControllerParameter parametre in animateurDeLaScene.parameters)
                {
                    animateurAApparition |= parametre.nameHash == IdEstEnApparition
                        && parametre.type == AnimatorControllerParameterType.Bool;
                    animateurADash |= parametre.nameHash == IdEstEnDash
                        && parametre.type == AnimatorControllerParameterType.Bool;
                    animateurAHeros |= parametre.nameHash == IdPoseDeHeros
                        && parametre.type == AnimatorControllerParameterType.Trigger;
                }
            }
            // These are cleared so the first later request for each state always goes through.
            apparitionPosee = dashPose = false;
            derniereVictoirePosee = dernierPonctuelJoue = -1;
        }

        private void DefaireLaScene()
        {
            // The creature is restored first, while the cached renderers and animator are still
            // there to act on.
            RendreLaCreatureALaScene();
            TenirLeSocle(false, Vector3.zero);
            rendusDuCorps = AucunRendu;
            rendusCachesParLaScene = AucunDrapeau;
            animateurDeLaScene = null;
            suiveursDuCorps = AucunSuiveur;
            reperesDeLaTete = AucunRepere;
        }

        private void RendreLaCreatureALaScene()
        {
            CacherLeCorps(false);
            PoserLApparition(false);
            PoserLeDash(false);
        }

        // Ne réaffiche que les rendus que la scène a elle-même cachés.
        private void CacherLeCorps(bool cache)
        {
            // Repeated calls with the same value do nothing.
            if (cache == corpsCacheParLaScene)
                return;
            corpsCacheParLaScene = cache;
            for (int i = 0; i < rendusDuCorps.Length; i++)
            {
                Renderer rendu = rendusDuCorps[i];
                if (rendu == null)
                    continue;
                if (cache)
                {
                    // Records whether this renderer was visible. Only those the scene itself turns
                    // off are turned back on, so a renderer forced off by other code stays off.
                    rendusCachesParLaScene[i] = !rendu.forceRenderingOff;
                    if (rendusCachesParLaScene[i])
                        rendu.forceRenderingOff = true;
                }
                else if (rendusCachesParLaScene[i])
                {
                    rendu.forceRenderingOff = false;
                    rendusCachesParLaScene[i] = false;
                }
            }
        }

        public bool CreatureCacheeParLaScene
        {
            get { return corpsCacheParLaScene; }
        }

        private void PoserLApparition(bool apparait)
        {
            // The remembered state is updated even when the animator lacks the parameter, which
            // avoids repeated SetBool calls.
            if (apparait == apparitionPosee)
                return;
            apparitionPosee = apparait;
            if (animateurDeLaScene != null && animateurAApparition)
                animateurDeLaScene.SetBool(IdEstEnApparition, apparait);
        }

        private void PoserLeDash(bool dash)
        {
            if (dash == dashPose)
                return;
            dashPose = dash;
            if (animateurDeLaScene != null && animateurADash)
                animateurDeLaScene.SetBool(IdEstEnDash, dash);
        }

        private void LancerLaPoseDeHeros()
        {
            if (animateurDeLaScene != null && animateurAHeros)
            {
                // Clearing any pending trigger first leaves exactly one trigger set.
                animateurDeLaScene.ResetTrigger(IdPoseDeHeros);
                animateurDeLaScene.SetTrigger(IdPoseDeHeros);
            }
        }

        private static bool EstLance(ParticleSystem ps)
        {
            // A system counts as running when it is playing, paused or still has live particles.
            return ps.isPlaying || ps.isPaused || ps.particleCount > 0;
        }

        // Vrai si un repère de la tête, marge comprise, dépasse le plafond de la fenêtre.
        private bool CorpsAuDessusDuPlafond()
        {
            RectTransform fenetre = FenetreDeDecoupe;
            Character corps = modeleMonte;
            if (fenetre == null || corps == null || reperesDeLaTete.Length == 0)
                return false;
            float plafond = BordDuPlafond(fenetre, fenetre.rect);
            // Converts the head margin into window units. For example, a margin of 0.2 with a
            // creature scale of 50 and a window scale of 1 gives 10. The floor avoids division by
            // zero.
            float marge = margeDeLaTete * Mathf.Abs(corps.transform.lossyScale.x)
                / Mathf.Max(1e-06f, Mathf.Abs(fenetre.lossyScale.y));
            for (int i = 0; i < reperesDeLaTete.Length; i++)
            {
                if (reperesDeLaTete[i] != null
                    && fenetre.InverseTransformPoint(reperesDeLaTete[i].position).y + marge > plafond)
                    return true;
            }
            return false;
        }

        private void RemettreLAnimateurHorsPlay()
        {
            // Outside play mode, the animator is driven by hand. Rebind plus Update(0) returns it
            // to its default pose, then the extremity followers are updated.
            if (Application.isPlaying || animateurDeLaScene == null || !animateurDeLaScene.isActiveAndEnabled)
                return;
            animateurDeLaScene.Rebind();
            animateurDeLaScene.Update(0f);
            SuivreLesExtremitesHorsPlay();
        }

        private void AvancerLAnimateurHorsPlay(float dt)
        {
            if (Application.isPlaying || animateurDeLaScene == null || !animateurDeLaScene.isActiveAndEnabled)
                return;
            // Advances the animator manually by dt, then updates the followers so they match the
            // new pose.
            animateurDeLaScene.Update(dt);
            SuivreLesExtremitesHorsPlay();
        }
    }
}
