using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    [System.Serializable]
    public sealed class PisteDePose
    {
        public CanalDePose canal;
        public GrandeurDePose grandeur;
        public ConditionDePiste condition;

        /// Le neutre d'une grandeur : 1 pour l'échelle, 0 sinon.
        public float Neutre { get { return grandeur == GrandeurDePose.Echelle ? 1f : 0f; } }

        /// La valeur de la piste à `t` : chaque axe lu dans sa courbe, et une composante sans courbe
        /// vaut le neutre de la grandeur.
        public Vector3 Evaluer(float t)
        {
            float neutre = Neutre;
            // Example: a scale track with only an x curve gives (x(t), 1, 1); a position track
            // gives (x(t), 0, 0).
            return new Vector3(Composante(x, t, neutre), Composante(y, t, neutre), Composante(z, t, neutre));
        }

        /// Une composante : sa courbe, ou le neutre de sa grandeur quand il n'y en a pas.
        private static float Composante(AnimationCurve courbe, float t, float neutre)
        {
            // A curve with no keys counts as absent, so a new track in the inspector stays neutral
            // instead of evaluating to 0 for scale.
            return courbe == null || courbe.length <= 0 ? neutre : courbe.Evaluate(t);
        }

        /// Vrai quand le canal de la piste vise un ou plusieurs bras.
        public bool VisePlusieursBras
        {
            get { return this.canal == CanalDePose.BrasLibre || this.canal == CanalDePose.BrasArme || this.canal == CanalDePose.TousLesBras; }
        }

        [Tooltip("Composante x (une courbe SANS clé vaut le neutre de la grandeur). Des clés au-delà de la durée sont lues par la queue du fondu de sortie.")]
        public AnimationCurve x = new AnimationCurve();
        public AnimationCurve y = new AnimationCurve();
        public AnimationCurve z = new AnimationCurve();
    }

    [CreateAssetMenu(fileName = "PosesDEmote", menuName = "SOLVEDEX/Récompenses/Poses d'emote 3D")]
    public sealed class PosesDEmote : ScriptableObject
    {
        /// Version courante du format : un asset d'une autre version est signalé par `Verifier`.
        public const int VersionDuFormat = 1;

        /// La raideur du suivi exponentiel vers l'enveloppe.
        public const float Lissage = 14f;

        /// La raideur du suivi vers zéro après une interruption, plus forte que `Lissage`.
        public const float LissageDInterruption = 20f;

        /// Sous ce poids, une lecture finie ou interrompue est coupée.
        public const float PoidsMinimal = 0.01f;

        [Tooltip("La version du format de l'asset.")]
        public int version = 1;

        /// En boucle : les courbes se répètent (période = `duree`) jusqu'à la fin de `tenueEnBoucle`.
        [Tooltip("En boucle : les courbes se répètent (période = durée) jusqu'à la fin de la tenue, puis le fondu de sortie.")]
        public bool boucle;

        /// <summary>La durée d'un passage (s) : la pose entière, ou la période d'une pose en boucle.</summary>
        [Tooltip("La durée d'un passage (s) : la pose entière, ou la période d'une pose en boucle.")]
        [Min(0.05f)] public float duree = 1f;

        /// En boucle : le temps de tenue avant le fondu de sortie (s).
        [Tooltip("BOUCLE : le temps de tenue avant le fondu de sortie (s) — la tenue d'une bulle d'emote (O3 : ~2,5 s).")]
        [Min(0f)] public float tenueEnBoucle = 2.5f;

        /// Le fondu d'entrée (s), linéaire puis lissé par le suivi exponentiel.
        [Tooltip("Le fondu d'entrée (s), linéaire puis lissé.")]
        [Min(0f)] public float fonduEntree = 0.12f;

        /// Le fondu de sortie (s) : il finit à la durée (ou à la fin de la tenue d'une boucle).
        [Tooltip("Le fondu de sortie (s) : il FINIT à la durée (ou à la fin de la tenue d'une boucle).")]
        [Min(0f)] public float fonduSortie = 0.2f;

        /// Le clip natif d'un corps à Animator, joué à la place des pistes s'il existe sur ce corps.
        [Tooltip("Le clip NATIF d'un corps à Animator (déclencheur `Wave`, `Hero`…) : s'il existe sur ce corps, l'Animator le joue à la place des pistes (le cast Hermes garde l'art de ses clips) ; vide ou absent : les pistes se jouent sur le rig.")]
        public string verbeAnimator = string.Empty;

        /// Le visage le temps du geste.
        [Tooltip("Le visage le temps du geste.")]
        public bool visageActif = true;
        public FacialExpression visage = FacialExpression.happy;
        [Min(0f)] public float dureeDuVisage = 1.3f;

        public List<PisteDePose> pistes = new List<PisteDePose>();
        public List<ImpulsionDePose> impulsions = new List<ImpulsionDePose>();

        /// Durée totale : la durée, ou en boucle la tenue plus le fondu de sortie.
        public float DureeTotale
        {
            // Example: a loop with tenueEnBoucle 2.5 and fonduSortie 0.2 lasts 2.7 s, whatever its
            // `duree`.
            get { return boucle ? Mathf.Max(0f, tenueEnBoucle) + Mathf.Max(0f, fonduSortie) : Mathf.Max(0f, duree); }
        }

        /// Le temps des courbes : replié sur la période `duree` en boucle, sinon le temps du suivi.
        public float TempsDesCourbes(float t)
        {
            // The 0.0001 guard keeps `Repeat` away from a zero period on assets that skipped the
            // `Min` clamp.
            return boucle && duree > 0.0001f ? Mathf.Repeat(t, duree) : t;
        }

        /// L'enveloppe à `t`, fonction de `t` seul : 0 → 1 sur `fonduEntree`, 1 pendant la tenue,
        /// 1 → 0 sur `fonduSortie`, qui finit à la durée (ou à la fin de la tenue d'une boucle).
        public float Enveloppe(float t)
        {
            if (t < 0f) return 0f;
            // A fade-in of zero or less starts at full weight at once.
            float entree = this.fonduEntree > 0.0001f ? Mathf.Clamp01(t / this.fonduEntree) : 1f;
            // Not a loop: the hold ends fonduSortie before `duree`, so the fade-out finishes
            // exactly at `duree`. Example: duree 1, fonduSortie 0.2 gives a hold until 0.8 s.
            float dansUnMotif = this.boucle ? Mathf.Max(0f, this.tenueEnBoucle) : Mathf.Max(0f, this.duree - Mathf.Max(0f, this.fonduSortie));
            float dureeMotif = this.boucle ? dansUnMotif + Mathf.Max(0f, this.fonduSortie) : Mathf.Max(0f, this.duree);
            // After the motif the envelope is 0 even with no fade-out, which lets `Avancer` cut
            // the playback.
            if (t >= dureeMotif) return 0f;
            float sortie = this.fonduSortie > 0.0001f ? 1f - Mathf.Clamp01((t - dansUnMotif) / this.fonduSortie) : 1f;
            // Taking the minimum makes overlapping fades on a short pose cap each other instead of
            // adding up.
            return Mathf.Min(entree, sortie);
        }

        /// Vérifie l'asset sans cache et renvoie la liste des défauts trouvés (vide si l'asset est lisible).
        public List<string> Verifier()
        {
            var drapeaux = new List<string>();
            // Any version other than the current one is flagged, older ones as well as newer.
            if (this.version > VersionDuFormat || this.version < VersionDuFormat)
            {
                drapeaux.Add("version " + this.version + " (cette coquille lit la " + VersionDuFormat + ")");
            }
            // Same 0.05 floor as the `Min` attribute, which only applies in the inspector.
            if (!Fini(this.duree) || this.duree < 0.05f) drapeaux.Add("duree " + this.duree);
            if (!Fini(this.fonduEntree) || !Fini(this.fonduSortie) || this.fonduEntree < 0f || this.fonduSortie < 0f) drapeaux.Add("fondus " + this.fonduEntree + " / " + this.fonduSortie);
            if (this.boucle && (!Fini(this.tenueEnBoucle) || this.tenueEnBoucle < 0f)) drapeaux.Add("tenueEnBoucle " + this.tenueEnBoucle);
            if (this.pistes == null)
            { drapeaux.Add("pistes absentes"); return drapeaux; }
            for (int i = 0; i < this.pistes.Count; i++)
            {
                var piste = this.pistes[i];
                if (piste == null)
                { drapeaux.Add("piste " + i + " vide"); continue; }
                // La grandeur Main va avec un canal de bras, et seulement lui.
                if (piste.VisePlusieursBras != (piste.grandeur == GrandeurDePose.Main))
                    drapeaux.Add("piste " + i + " : la grandeur Main va avec un canal de bras, et seulement lui (" + piste.canal + " / " + piste.grandeur + ")");
                if (!CourbeFinie(piste.x) || !CourbeFinie(piste.y) || !CourbeFinie(piste.z))
                    drapeaux.Add("piste " + i + " : une clé non finie");
            }
            if (this.impulsions != null)
            {
                for (int i = 0; i < this.impulsions.Count; i++)
                {
                    if (!Fini(this.impulsions[i].temps) || !Fini(this.impulsions[i].force) || !Fini(this.impulsions[i].quantite))
                        drapeaux.Add("impulsion " + i + " non finie");
                }
            }
            return drapeaux;
        }

        /// Vrai si l'asset est lisible par cette coquille.
        public bool EstLisible { get { return Verifier().Count == 0; } }

        private static bool Fini(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static bool CourbeFinie(AnimationCurve c)
        {
            // A null curve is allowed because `Composante` reads it as neutral.
            if (c == null) return true;
            Keyframe[] ks = c.keys;
            for (int i = 0; i < ks.Length; i++)
                if (!Fini(ks[i].time) || !Fini(ks[i].value)) return false;
            return true;
        }
    }

    /// L'état de lecture d'une pose : l'asset lu, le temps du suivi, le poids, l'interruption et la
    /// prochaine impulsion. `Avancer` fait suivre le poids à l'enveloppe par un lissage exponentiel.
    public struct LectureDePoses
    {
        public PosesDEmote poses;
        public float temps;
        public float poids;
        public bool interrompue;
        public int prochaineImpulsion;

        public bool EnCours { get { return poses != null; } }
        /// <summary>
        /// A playback can be running but still below the minimum weight; callers that write the
        /// pose use `Ecrit`.
        /// </summary>
        public bool Ecrit { get { return poses != null && poids > PosesDEmote.PoidsMinimal; } }

        /// <summary>Le temps des COURBES du suivi courant (replié en boucle sur la période).</summary>
        public float TempsDesCourbes { get { return poses == null ? 0f : poses.TempsDesCourbes(temps); } }

        /// Démarre la lecture d'une pose depuis zéro.
        public void Demarrer(PosesDEmote p)
        {
            poses = p;
            temps = 0f;
            poids = 0f;
            interrompue = false;
            prochaineImpulsion = 0;
        }

        /// Interrompt la lecture en cours : le poids retombe vers zéro.
        public void Interrompre()
        {
            if (poses != null) interrompue = true;
        }

        /// Arrête net la lecture et remet l'état à zéro.
        public void Couper()
        {
            this.poses = null;
            this.temps = 0f;
            this.poids = 0f;
            this.interrompue = false;
            this.prochaineImpulsion = 0;
        }

        /// Avance le suivi de `dt` : le poids suit l'enveloppe (ou zéro après une interruption), et la lecture
        /// est coupée quand le poids est sous `PoidsMinimal` après une interruption ou au-delà de la durée totale.
        public void Avancer(float dt)
        {
            if (poses == null) return;
            temps += dt;
            float cible = interrompue ? 0f : poses.Enveloppe(temps);
            float lissage = interrompue ? PosesDEmote.LissageDInterruption : PosesDEmote.Lissage;
            // Frame-rate independent smoothing: with Lissage 14 and dt 1/60 the weight covers
            // about 21 % of the gap each frame.
            poids = Mathf.Lerp(poids, cible, 1f - Mathf.Exp(-lissage * dt));
            // Without an interruption the cut waits until DureeTotale, so a weight that dips low
            // during the fade-in does not end the playback.
            if (poids <= PosesDEmote.PoidsMinimal && (interrompue || temps >= poses.DureeTotale))
            {
                Couper();
            }
        }

        /// Renvoie la prochaine impulsion dont l'instant est atteint, dans l'ordre de la liste. Rien après
        /// une interruption.
        public bool ImpulsionEchue(out ImpulsionDePose impulsion)
        {
            impulsion = default;
            if (this.poses == null || this.interrompue || this.poses.impulsions == null
                || this.prochaineImpulsion >= this.poses.impulsions.Count) return false;
            ImpulsionDePose candidate = this.poses.impulsions[this.prochaineImpulsion];
            // Only one impulse is returned per call; the caller loops until false to drain every
            // impulse that is due.
            if (candidate.temps > this.temps) return false;
            this.prochaineImpulsion++;
            impulsion = candidate;
            return true;
        }
    }
}
