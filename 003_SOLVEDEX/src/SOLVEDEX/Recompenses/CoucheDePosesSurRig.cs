/*
 * Layers timed gesture poses onto a character's skeleton bones after animation runs, while
 * gameplay keeps control of locomotion. Brancher attaches the component and Lier binds it by
 * scanning child transforms for name suffixes and measuring arm reach and shoulder span. Jouer
 * starts playback, then each LateUpdate calls Poser, which advances time, interrupts or cuts the
 * gesture on gameplay events, and has Appliquer add offsets to the bound bones and their
 * controller twins. Every write records the local values from before and after it. On the next
 * frame, any value the Animator has not overwritten is put back, so the pose never accumulates and
 * the bones are handed back.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// An execution order of 65 makes this LateUpdate run after scripts with a lower order value.
    /// </summary>
    [DefaultExecutionOrder(65)]
    [DisallowMultipleComponent]
    /// <summary>
    /// Couche les gestes du bac SANS GELER LE CORPS : on anime le squelette du costume depuis le bac, et le gameplay
    /// garde le controle de la locomotion. Ecrit sur les transforms en LateUpdate et, a l'image suivante, rend ce que
    /// l'Animator n'a pas reecrit.
    /// </summary>
    public sealed class CoucheDePosesSurRig : MonoBehaviour
    {
        /// <summary>Repere du corps : l'orientation du rig par rapport au transform du perso.</summary>
        public static readonly Quaternion RepereDuCorps = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, -1f));

        /// <summary>Ce qu'on pose joint par joint : bassin, colonne, poitrine, cou, tete.</summary>
        static readonly string[] Suffixes = { "Hips", "Neck", "Upper", "Top", "Tip" };
        /// <summary>
        /// These are indexes into Suffixes, joints and jumeaux. The head bone itself is bound
        /// separately through Head_joint, not through the Tete channel.
        /// </summary>
        const int Bassin = 0, Colonne = 1, Poitrine = 2, Cou = 3, Tete = 4, NombreDeCanaux = 5;

        private readonly Transform[] joints = new Transform[NombreDeCanaux];
        private readonly Transform[] jumeaux = new Transform[NombreDeCanaux];   // hips_CTRL / jointctrlNeck etc. : on bouge aussi le controleur que le constraint garde colle
        /// <summary>
        /// Slot 0 holds the L_-named bone and slot 1 the R_-named bone, matching cotes.
        /// </summary>
        private readonly Transform[] epaules = new Transform[2];
        private readonly Transform[] mains = new Transform[2];
        private readonly Transform[] mainsJumelles = new Transform[2];
        /// <summary>
        /// Each entry is +1 or -1, the side of that shoulder in the body frame, and mirrors the x
        /// of hand targets.
        /// </summary>
        private readonly int[] cotes = new int[2];
        private float portee = 0.69f;   // la portee des bras, remesuree au Lier
        private float rayon = 0.5f;     // la moitie de l'envergure epaule a epaule

        private Character corps;
        private Actor acteur;
        private Animator anim;
        private bool lie;
        private Transform tete, teteJumeau;
        private bool aDesBras;
        private bool parametresLus;
        private bool aRappel, aCache, aChute;

        private LectureDePoses lecture;

        /// <summary>Memoire d'une image : la valeur d'avant et celle qu'on a ecrite, pour remettre le transform ou il etait si l'Animator ne l'a pas reecrit.</summary>
        private const int MaxEcrits = 24;
        /// <summary>
        /// There are at most 24 distinct transforms per frame. The bound slots add up to 16, and
        /// writes beyond the limit are skipped.
        /// </summary>
        private readonly Transform[] ecrits = new Transform[MaxEcrits];
        private readonly Vector3[] avantPos = new Vector3[MaxEcrits];
        private readonly Quaternion[] avantRot = new Quaternion[MaxEcrits];
        private readonly Vector3[] avantEch = new Vector3[MaxEcrits];
        private readonly Vector3[] apresPos = new Vector3[MaxEcrits];
        private readonly Quaternion[] apresRot = new Quaternion[MaxEcrits];
        private readonly Vector3[] apresEch = new Vector3[MaxEcrits];
        private int nombreEcrits;

        public bool EnCours => lecture.EnCours;
        public float Poids => lecture.EnCours ? lecture.poids : 0f;
        public bool Interrompue => lecture.EnCours && lecture.interrompue;
        /// <summary>
        /// Only the hips joint is required; every other bone is optional and skipped when absent.
        /// </summary>
        public bool RigReconnu => lie && joints[Bassin] != null;

        public static CoucheDePosesSurRig Sur(Character corps) => corps != null ? corps.GetComponent<CoucheDePosesSurRig>() : null;

        /// <summary>Ajoute la couche au perso et lie son rig. Null si le rig n'est pas reconnu.</summary>
        public static CoucheDePosesSurRig Brancher(Character corps)
        {
            if (corps == null) return null;
            var c = corps.GetComponent<CoucheDePosesSurRig>();
            if (c == null) c = corps.gameObject.AddComponent<CoucheDePosesSurRig>();
            c.Lier(corps);
            // When no hips joint is found the component stays attached, but the caller receives
            // null.
            return c.RigReconnu ? c : null;
        }

        /// <summary>Une pose du bac a l'ecran. Faux si le corps n'a pas de rig reconnaissable.</summary>
        public bool Jouer(PosesDEmote poses)
        {
            if (poses == null || !RigReconnu || !poses.EstLisible) return false;
            // Undoing the previous gesture's writes first means the new pose starts from the
            // animated values.
            Restaurer();
            lecture.Demarrer(poses);
            // La premiere trame EST applicable : on vide tout de suite les impulsions deja echues.
            while (lecture.ImpulsionEchue(out _)) { }
            return true;
        }

        /// <summary>Le geste est interrompu (deplacement, chute, cache).</summary>
        public void Interrompre() => lecture.Interrompre();

        /// <summary>On coupe net : mort, hors-ligne. On redonne les transforms tout de suite.</summary>
        public void Couper()
        {
            lecture.Couper();
            Restaurer();
        }

        private void Lier(Character c)
        {
            // Rebinding the same character is skipped, and a different character triggers a full
            // rescan.
            if (lie && corps == c) return;
            corps = c;
            acteur = c != null ? c.actor : null;
            anim = c != null ? c.anim : null;
            if (anim == null && c != null) anim = c.GetComponentInChildren<Animator>(true);
            Array.Clear(joints, 0, joints.Length);
            Array.Clear(jumeaux, 0, jumeaux.Length);
            Array.Clear(epaules, 0, epaules.Length);
            Array.Clear(mains, 0, mains.Length);
            Array.Clear(mainsJumelles, 0, mainsJumelles.Length);
            tete = null; teteJumeau = null;
            // With a null character the scan covers no transforms. The null checks make the first
            // matching transform win each slot.
            foreach (var t in c != null ? c.GetComponentsInChildren<Transform>(true) : new Transform[0])
            {
                var n = t.name;
                for (int i = 0; i < NombreDeCanaux; i++)
                {
                    // For example, a transform named "Rig:Neck_joint" fills joints[Colonne], and
                    // "Neck_CTRL" fills jumeaux[Colonne].
                    if (joints[i] == null && FinitPar(n, Suffixes[i] + "_joint")) joints[i] = t;
                    if (jumeaux[i] == null && FinitPar(n, Suffixes[i] + "_CTRL")) jumeaux[i] = t;
                }
                if (tete == null && FinitPar(n, "Head_joint")) tete = t;
                if (teteJumeau == null && FinitPar(n, "Head_CTRL")) teteJumeau = t;
                if (epaules[0] == null && FinitPar(n, "L_Shoulder_joint")) epaules[0] = t;
                if (epaules[1] == null && FinitPar(n, "R_Shoulder_joint")) epaules[1] = t;
                if (mains[0] == null && FinitPar(n, "L_Hand_joint")) mains[0] = t;
                if (mains[1] == null && FinitPar(n, "R_Hand_joint")) mains[1] = t;
                if (mainsJumelles[0] == null && FinitPar(n, "L_Hand_CTRL")) mainsJumelles[0] = t;
                if (mainsJumelles[1] == null && FinitPar(n, "R_Hand_CTRL")) mainsJumelles[1] = t;
            }
            // The body frame is the character's world rotation followed by RepereDuCorps, and it
            // is recomputed each frame in Appliquer.
            var repere = c != null ? c.transform.rotation * RepereDuCorps : Quaternion.identity;
            aDesBras = false;
            float som = 0;
            int n2 = 0;
            for (int i = 0; i < 2; i++)
            {
                if (epaules[i] != null && mains[i] != null)
                {
                    aDesBras = true;
                    som += Vector3.Distance(epaules[i].position, mains[i].position);
                    n2++;
                    // This expresses the shoulder's offset from the spine joint in the body frame.
                    // Without a spine joint the offset is zero, so x is 0 and the side becomes +1.
                    var x = Quaternion.Inverse(repere) * (epaules[i].position - (joints[Colonne] != null ? joints[Colonne].position : epaules[i].position));
                    cotes[i] = x.x >= 0f ? 1 : -1;
                }
                else cotes[i] = i == 0 ? -1 : 1;
            }
            // Reach is the mean shoulder-to-hand distance, for example arms of 0.70 and 0.66 give
            // 0.68. Near-zero sums keep the previous value.
            if (n2 > 0 && som > 0.001f) portee = som / n2;
            // For example, shoulders 0.4 apart give a radius of 0.2, and the result never drops
            // below 0.05.
            if (epaules[0] != null && epaules[1] != null) rayon = Mathf.Max(0.05f, 0.5f * Vector3.Distance(epaules[0].position, epaules[1].position));
            // This forces the Animator parameter lookup to run again for the newly bound
            // character.
            parametresLus = false;
            lie = true;
        }

        /// <summary>
        /// The suffix must match the whole name or follow a colon, so "XHips_joint" does not match.
        /// </summary>
        static bool FinitPar(string nom, string suffixe) => nom == suffixe || nom.EndsWith(":" + suffixe, StringComparison.Ordinal);

        private void LateUpdate()
        {
            // Gesture time follows the Animator speed, so a speed of 0 freezes the gesture, and
            // negative speeds are treated as 0.
            float multiplicateur = anim != null ? Mathf.Max(0f, anim.speed) : 1f;
            Poser(Time.deltaTime * multiplicateur);
        }

        /// <summary>L'operation, separee du LateUpdate pour l'exercer en edit-mode.</summary>
        public void Poser(float dt)
        {
            try
            {
                if (!lecture.EnCours)
                {
                    // Once playback stops, leftover writes are restored a single time, and later
                    // frames do nothing.
                    if (nombreEcrits > 0) Restaurer();
                    return;
                }
                // On rend d'abord ce que l'Animator n'a pas reecrit depuis l'image precedente.
                RestaurerCeQueLAnimatorNAPasReecrit();
                if (VfxCosmetiques.SurLeServeur || corps == null) { lecture.Couper(); return; }
                if (acteur != null && acteur.actorState == Actor.ActorState.Dead) { lecture.Couper(); return; }
                // The gesture is interrupted rather than cut, so time still advances and Appliquer
                // still runs if lecture reports Ecrit.
                if (UnGesteDeJeuEnCours())
                {
                    lecture.Interrompre();
                }
                // Le temps du geste n'avance pas de plus de 1/30 s par image.
                lecture.Avancer(Mathf.Clamp(dt, 0f, 1f / 30f));
                while (lecture.ImpulsionEchue(out _)) { }
                if (lecture.Ecrit) Appliquer();
            }
            catch (Exception e)
            {
                // Any failure stops playback and returns the bones, so a bad pose cannot leave the
                // rig deformed.
                LecteurDePoses.DireLEchec("rig", e);
                lecture.Couper();
                Restaurer();
            }
        }

        bool UnGesteDeJeuEnCours()
        {
            if (acteur == null) return false;
            // Le perso bouge, dashe, vise, est etourdi, gele ou n'est plus dans l'etat normal : le gameplay reprend la main.
            if (acteur.velocity.magnitude > 2.2f || acteur.IsDashing || acteur.IsAiming || acteur.IsStunned || acteur.IsFrozen || acteur.actorState != Actor.ActorState.Alive) return true;
            var p = acteur as Player;
            if (p != null && EmotesEnPartie.DoitSeTaire(p)) return true;
            if (anim != null && anim.isActiveAndEnabled && anim.runtimeAnimatorController != null)
            {
                // Whether each parameter exists is looked up once per binding, because GetBool is
                // only called on parameters known to exist.
                if (!parametresLus)
                {
                    parametresLus = true;
                    aRappel = LecteurDePoses.AParametre(anim, "IsRetrieving");
                    aCache = LecteurDePoses.AParametre(anim, "IsHiddenByPlants");
                    aChute = LecteurDePoses.AParametre(anim, "IsFalling");
                }
                if ((aRappel && anim.GetBool("IsRetrieving")) || (aCache && anim.GetBool("IsHiddenByPlants")) || (aChute && anim.GetBool("IsFalling"))) return true;
            }
            return false;
        }

        private void Appliquer()
        {
            // The entries of the previous frame were already restored in Poser, so the list starts
            // empty.
            nombreEcrits = 0;
            var poses = lecture.poses;
            float t = lecture.TempsDesCourbes;
            float mix = lecture.poids;
            var repere = corps.transform.rotation * RepereDuCorps;
            var repereInverse = Quaternion.Inverse(repere);

            // Tracks apply channel by channel, starting with the hips, then in pack order. Several
            // tracks on one transform accumulate, and Memoriser keeps the first before-value.
            for (int canal = 0; canal < NombreDeCanaux; canal++)
            {
                for (int i = 0; i < poses.pistes.Count; i++)
                {
                    var piste = poses.pistes[i];
                    // Multi-arm tracks are left to another path, and PisteJoue filters the
                    // SansBras tracks.
                    if (piste == null || (int)piste.canal != canal || piste.VisePlusieursBras || !PisteJoue(piste)) continue;
                    var os = joints[canal];
                    if (os == null) continue;
                    var offset = piste.Evaluer(t);
                    switch (piste.grandeur)
                    {
                        case GrandeurDePose.Position:
                            {
                                // For example, an offset of (0,1,0) with a radius of 0.2 and a
                                // weight of 0.5 moves the bone 0.1 along the body frame's y axis.
                                var decalage = repere * (offset * (rayon * mix));
                                Deplacer(os, decalage);
                                Deplacer(jumeaux[canal], decalage);
                                break;
                            }
                        case GrandeurDePose.Rotation:
                            {
                                // The Euler angles scaled by the weight are conjugated by the
                                // frame, so they turn about the body-frame axes. An x of 30 at a
                                // weight of 0.5 gives 15 degrees.
                                var rotation = repere * Quaternion.Euler(offset.x * mix, offset.y * mix, offset.z * mix) * repereInverse;
                                var pivot = os.position;
                                Tourner(os, rotation, pivot);
                                // The twin turns about its own position, or about the joint's
                                // position when there is no twin.
                                Tourner(jumeaux[canal], rotation, jumeaux[canal] != null ? jumeaux[canal].position : pivot);
                                // The chest, neck and head channels, indexes 2 to 4, also carry
                                // the skull.
                                if (canal >= Poitrine)
                                {
                                    // Le crane et son jumeau tournent AUTOUR DU MEME POINT que le joint du canal.
                                    Tourner(tete, rotation, pivot);
                                    Tourner(teteJumeau, rotation, pivot);
                                }
                                break;
                            }
                        case GrandeurDePose.Echelle:
                            {
                                // Each axis blends from 1 toward the offset, for example 1.2 at a
                                // weight of 0.5 gives 1.1.
                                var facteur = new Vector3(1f + (offset.x - 1f) * mix, 1f + (offset.y - 1f) * mix, 1f + (offset.z - 1f) * mix);
                                Echelonner(os, facteur);
                                Echelonner(jumeaux[canal], facteur);
                                break;
                            }
                    }
                }
            }

            // Les bras : la main est tiree vers une cible placee depuis l'epaule, a la portee du bras.
            for (int bras = 0; bras < 2; bras++)
            {
                var main = mains[bras];
                var epaule = epaules[bras];
                if (main == null || epaule == null) continue;
                // The side flag passed to BrasConcerne is true when the shoulder's body-frame x is
                // positive.
                bool gauche = cotes[bras] > 0;
                for (int i = 0; i < poses.pistes.Count; i++)
                {
                    var piste = poses.pistes[i];
                    if (piste == null || piste.grandeur != GrandeurDePose.Main || !CreatureMotor.BrasConcerne(piste.canal, gauche, 2)) continue;
                    var offset = piste.Evaluer(t);
                    // For example, an offset of (0.5,0,1) on side -1 with a reach of 0.68 places
                    // the target at (-0.34,0,0.68) in the body frame from the shoulder.
                    var cible = epaule.position + repere * (new Vector3(cotes[bras] * offset.x, offset.y, offset.z) * portee);
                    // The hand moves the fraction mix of the way to the target, and its twin gets
                    // the same world delta.
                    var decalage = (cible - main.position) * mix;
                    Deplacer(main, decalage);
                    Deplacer(mainsJumelles[bras], decalage);
                }
            }
        }

        private bool PisteJoue(PisteDePose p)
        {
            // Tracks flagged SansBras play only on bodies where no shoulder and hand pair was
            // found.
            return p.condition != ConditionDePiste.SansBras || !aDesBras;
        }

        int Memoriser(Transform t)
        {
            // A transform written again this frame reuses its slot, which keeps its original
            // before-values.
            for (int i = 0; i < nombreEcrits; i++)
                if (ecrits[i] == t) return i;
            if (nombreEcrits >= MaxEcrits) return -1;
            int k = nombreEcrits++;
            ecrits[k] = t;
            avantPos[k] = t.localPosition;
            avantRot[k] = t.localRotation;
            avantEch[k] = t.localScale;
            return k;
        }

        void Retenir(int k, Transform t)
        {
            if (k < 0) return;
            // The after-values are overwritten on every write, so they end up holding the final
            // value of the frame.
            apresPos[k] = t.localPosition;
            apresRot[k] = t.localRotation;
            apresEch[k] = t.localScale;
        }

        void Deplacer(Transform t, Vector3 delta)
        {
            if (t == null) return;
            int k = Memoriser(t);
            if (k < 0) return;
            t.position += delta;
            Retenir(k, t);
        }

        void Tourner(Transform t, Quaternion q, Vector3 pivot)
        {
            if (t == null) return;
            int k = Memoriser(t);
            if (k < 0) return;
            t.SetPositionAndRotation(pivot + q * (t.position - pivot), q * t.rotation);
            Retenir(k, t);
        }

        void Echelonner(Transform t, Vector3 facteur)
        {
            if (t == null) return;
            int k = Memoriser(t);
            if (k < 0) return;
            t.localScale = Vector3.Scale(t.localScale, facteur);
            Retenir(k, t);
        }

        /// <summary>Rend a chaque transform ecrit sa valeur d'avant, sauf la ou l'Animator l'a reecrit entre-temps.</summary>
        void RestaurerCeQueLAnimatorNAPasReecrit()
        {
            for (int i = 0; i < nombreEcrits; i++)
            {
                var t = ecrits[i];
                if (t == null) continue;
                // Each component is restored independently, so a bone whose rotation the Animator
                // rewrote keeps that rotation while its untouched position reverts. Unity's == on
                // vectors and quaternions tolerates tiny differences.
                if (t.localPosition == apresPos[i]) t.localPosition = avantPos[i];
                if (t.localRotation == apresRot[i]) t.localRotation = avantRot[i];
                if (t.localScale == apresEch[i]) t.localScale = avantEch[i];
                // Clearing the slot drops the reference once it has been handed back.
                ecrits[i] = null;
            }
            nombreEcrits = 0;
        }

        private void Restaurer()
        {
            RestaurerCeQueLAnimatorNAPasReecrit();
        }

        private void OnDisable()
        {
            // When the component is disabled, playback stops and the bones are returned at once.
            lecture.Couper();
            Restaurer();
        }
    }
}
