/*
 * Nested types for a MonoBehaviour that fits cosmetic pieces onto a wearer: mutable records for
 * per-wearer work, a per-piece record that captures and restores an instance's local transform,
 * and helpers that turn skin vertices into lookup grids. A hand-written iterator searches for a
 * hat placement that stays in zone, running one trial pose per MoveNext so the search can be
 * spread over many calls. Cache keys combine a wearer signature, piece name, slot, a packed
 * placement, a snapshot of tuning constants and packed eye values, so any change in one of these
 * gives a different key. The temple survey reads head vertices in time-boxed batches and resumes
 * where it stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using SOLVEDEX.Net.Skeleton;
using Refonte.Hermes;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Holds fields only, with no behaviour of its own. The three placement/sequence pairs
    /// (enVol/seqEnVol, enAttente/seqEnAttente, fini/seqFinie) each tie a CosmeticPlacement to the
    /// int sequence it was recorded with.
    /// </summary>
    private sealed class FileDecoupee
    {
        public GameObject porteur;
        public CosmeticAttach visible;
        public string type;
        public CosmeticPieceGabarit gabarit;
        public GameObject sourcePosee;
        public SignatureDePorteur signatureSansAttache;

        /// <summary>
        /// The capacity of 2 only presizes the list; it still grows if more pieces are added.
        /// </summary>
        public readonly List<CosmeticPlacementPiece> pieces = new List<CosmeticPlacementPiece>(2);
        public readonly Dictionary<int, Vector3[]> sommets = new Dictionary<int, Vector3[]>();
        public GameObject fantome;
        public CosmeticAttach attacheDuFantome;
        public FantomePartage partage;
        public bool monte;

        public bool enVol;
        public CosmeticPlacement valeurEnVol;
        public int seqEnVol;
        public ClePose[] clesEnVol;

        public IEnumerator<bool> pas;
        public IssueDuCalculDecoupe issue;
        public TravailDePose travail;
        public Task tache;
        public bool enAttente;
        public CosmeticPlacement valeurEnAttente;
        public int seqEnAttente;
        public bool fini;
        public CosmeticPlacement valeurFinie;
        public int seqFinie;

        public int seq;
        public int seqMontree;
        public double dernierPasMs;
        public double avantDernierPasMs;
        public bool garder;
        public bool enCours;
        public bool liberee;
        public bool coiffePrete;
    }

    /// <summary>
    /// Outcome of a computation: a success flag plus failure text.
    /// </summary>
    private sealed class IssueDuCalculDecoupe
    {
        public bool reussi;
        public string echec;
    }

    private sealed class FantomePartage
    {
        public GameObject clone;
        public CosmeticAttach attache;
        /// <summary>
        /// Compared ordinally, so type names that differ only in case are separate entries.
        /// </summary>
        public readonly HashSet<string> types = new HashSet<string>(StringComparer.Ordinal);
    }

    private sealed class DemandeDuPerchoir
    {
        public GameObject porteur;
        public ReferenceDePose reference;
        public CosmeticAnchors ancres;
        public SkinnedMeshRenderer corps;

        public readonly List<GameObject> pieces = new List<GameObject>(2);
        public IEnumerator<bool> pas;
        public bool commencee;
    }

    /// <summary>
    /// One placed instance: its working local transform, the base rotation and scale captured with
    /// it, the requested and applied placements, and many derived per-piece values. Capturer resets
    /// most derived values to NaN, positive infinity, null or zero.
    /// </summary>
    public sealed class CosmeticPlacementPiece
    {
        public GameObject instance;
        public CosmeticPlacementKind kind;
        public bool gauche;
        public bool redresser;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 echelle = Vector3.one;
        public Quaternion rotationDeBase = Quaternion.identity;
        public Vector3 echelleDeBase = Vector3.one;
        public CosmeticPlacement applique;
        public CosmeticPlacement demande;
        public float unite;
        /// <summary>
        /// Starts at 1 with its scale marker at NaN; Capturer does not reset these four
        /// facteurDeCoiffeLu fields, nor unite, gauche, redresser or the face and field axis
        /// vectors.
        /// </summary>
        internal float facteurDeCoiffeLu = 1f;
        internal float facteurDeCoiffeLuAEchelle = float.NaN;
        internal Vector3[] points;
        internal GameObject facteurDeCoiffeLuSur;
        internal CosmeticAnchors facteurDeCoiffeLuPour;
        internal Vector3 sommetHaut;
        internal float margeAvantDefaut = float.PositiveInfinity;
        internal bool repereDeVisage;
        internal Vector3 visageDroiteL;
        internal Vector3 visageHautL;
        internal Vector3 visageNormaleL;
        internal SkinDepthField champ;
        internal bool champEssaye;
        internal Vector3 champOrigineL;
        internal Vector3 champDroiteL;
        internal Vector3 champHautL;
        internal Vector3 champNormaleL;
        internal float penetrationDefaut = float.NaN;
        internal float epaisseurDefaut = float.NaN;
        internal float ecartDefaut = float.NaN;
        internal float pivotLateralDefaut = float.NaN;
        internal float pivotProfondeurDefaut = float.NaN;
        internal Vector4 yeuxAppliques;
        internal string identite;
        internal int emplacement;

        /// <summary>
        /// Unity's overloaded equality is used, so a destroyed instance counts as null and never
        /// matches.
        /// </summary>
        public bool Vaut(GameObject inst)
        {
            return inst != null && instance == inst;
        }

        /// <summary>
        /// Records the instance's current local transform twice, as the working values that
        /// Restaurer writes back and as the base rotation and scale, then resets both placements to
        /// Defaut and clears the derived caches. inst must be a live GameObject, because its
        /// transform is read directly.
        /// </summary>
        public void Capturer(GameObject inst, CosmeticPlacementKind kind)
        {
            instance = inst;
            this.kind = kind;

            Transform t = inst.transform;
            position = t.localPosition;
            rotation = t.localRotation;
            echelle = t.localScale;
            rotationDeBase = t.localRotation;
            echelleDeBase = t.localScale;

            applique = CosmeticPlacement.Defaut;
            demande = CosmeticPlacement.Defaut;
            points = null;
            sommetHaut = Vector3.zero;
            margeAvantDefaut = float.PositiveInfinity;
            repereDeVisage = false;
            champ = null;
            champEssaye = false;
            penetrationDefaut = float.NaN;
            epaisseurDefaut = float.NaN;
            ecartDefaut = float.NaN;
            pivotLateralDefaut = float.NaN;
            pivotProfondeurDefaut = float.NaN;
            identite = null;
            emplacement = 0;
            yeuxAppliques = Vector4.zero;
        }

        /// <summary>
        /// MemberwiseClone is shallow: points, champ and the other reference fields are shared with
        /// the original, not copied; only the instance is swapped.
        /// </summary>
        internal CosmeticPlacementPiece CopiePour(GameObject autreInstance)
        {
            CosmeticPlacementPiece copie = (CosmeticPlacementPiece)MemberwiseClone();
            copie.instance = autreInstance;
            return copie;
        }

        /// <summary>
        /// Writes the stored working position, rotation and scale back, not the base values; it
        /// does nothing when the instance is null or destroyed.
        /// </summary>
        public void Restaurer()
        {
            if (instance == null)
            {
                return;
            }

            Transform t = instance.transform;
            t.localPosition = position;
            t.localRotation = rotation;
            t.localScale = echelle;
        }
    }

    public struct CosmeticPlacementContexte
    {
        public CosmeticAnchors anchors;
        public SkinnedMeshRenderer corps;
        public UnityEngine.Transform repereDeSecours;
        public CreatureFaceController visage;

        /// <summary>
        /// The body renderer's transform if there is one, else the fallback avatar root, which can
        /// itself be null.
        /// </summary>
        public Transform Vertical
        {
            get
            {
                return corps != null ? corps.transform : repereDeSecours;
            }
        }

        /// <summary>
        /// Returns an all-default context when porteur is null. Anchors are looked up on the wearer
        /// itself first and then in its children, inactive ones included; a missing avatar is also
        /// searched for in the children.
        /// </summary>
        public static CosmeticPlacementContexte De(GameObject porteur, CreatureAvatar avatar)
        {
            CosmeticPlacementContexte c = default(CosmeticPlacementContexte);
            if (porteur == null)
            {
                return c;
            }
            c.anchors = porteur.GetComponent<CosmeticAnchors>();
            if (c.anchors == null)
            {
                c.anchors = porteur.GetComponentInChildren<CosmeticAnchors>(true);
            }
            if (avatar == null)
            {
                avatar = porteur.GetComponentInChildren<CreatureAvatar>(true);
            }
            c.corps = ResolveBodyRenderer(porteur, avatar);
            c.repereDeSecours = avatar != null ? avatar.root : null;
            c.visage = porteur.GetComponentInChildren<CreatureFaceController>(true);
            return c;
        }
    }

    private struct PoseDeChapeau
    {
        public float echelle;
        public float lacet;
        public float tangage;
        public float roulis;
        public float glisseX;
        public float glisseZ;
        public float hauteur;

        /// <summary>
        /// Maps placement channels through the hat envelope by index: 0 to sideways slide, 2 to
        /// depth slide, 3 to pitch, 4 to yaw, 5 to roll. Height reads channel 1 through Normalise
        /// directly rather than through the envelope, and scale also depends on facteurDeCoiffe.
        /// </summary>
        public static PoseDeChapeau De(CosmeticPlacement placement, float facteurDeCoiffe)
        {
            CosmeticPlacementEnvelope enveloppe = CosmeticPlacementEnvelope.Chapeau;
            return new PoseDeChapeau
            {
                echelle = enveloppe.Echelle(placement, facteurDeCoiffe),
                lacet = enveloppe.Valeur(placement, 4),
                tangage = enveloppe.Valeur(placement, 3),
                roulis = enveloppe.Valeur(placement, 5),
                glisseX = enveloppe.Valeur(placement, 0),
                glisseZ = enveloppe.Valeur(placement, 2),
                hauteur = placement.Normalise(1)
            };
        }
    }

    /// <summary>
    /// Result written by GardeDuChapeau: the placement it settled on, the trace of the last pose it
    /// ran, and k, the share of the wanted change that was kept.
    /// </summary>
    private sealed class Attenuation
    {
        public CosmeticPlacement effectif;
        public TraceDeChapeau trace;
        public float k;
    }

    private sealed partial class GardeDuChapeau : IEnumerator<bool>, IEnumerator, IDisposable
    {
        private int etat;
        private bool courant;

        public Attenuation sortie;
        public CosmeticPlacement voulu;
        public CosmeticPlacementPiece piece;
        public CosmeticPlacementContexte contexte;
        public TempsDeLaGarde temps;
        public CosmeticPlacementFrame repere;
        public Crane crane;
        public float plancher;
        private float hauteurMax;
        private float facteur;

        private float borneHaute;
        private float borneBasse;
        private int lacetVoulu;
        private int sens;
        private int pas;
        private int cote;
        private int lacetEssaye;
        private CosmeticPlacement essai;
        private float milieu;

        [DebuggerHidden]
        public GardeDuChapeau(int etat)
        {
            this.etat = etat;
        }

        [DebuggerHidden]
        void IDisposable.Dispose()
        {
        }

        bool IEnumerator.MoveNext()
        {
            switch (this.etat)
            {
                // Outside the Orientation timing this runs a bisection over the fraction 0..1,
                // with hauteurMax left at 0. In Orientation timing hauteurMax becomes the
                // envelope's maximum height times hatFitRadius, and sens is the sign of the wanted
                // yaw; a yaw of 0 counts as positive.
                case 0:
                    this.etat = -1;
                    this.sortie.effectif = this.voulu;
                    this.sortie.trace = default(TraceDeChapeau);
                    this.sortie.k = 0f;
                    this.hauteurMax = 0f;
                    this.facteur = CosmeticHatCrown.FacteurDuChapeauPose(this.piece, this.contexte.anchors);
                    if (this.temps != TempsDeLaGarde.Orientation)
                    {
                        this.borneHaute = 1f;
                        this.borneBasse = 0f;
                        this.pas = 0;
                        return this.Dichotomie();
                    }
                    this.hauteurMax = CosmeticPlacementEnvelope.Chapeau.hauteur.max * this.contexte.anchors.hatFitRadius;
                    this.lacetVoulu = this.voulu.Lacet;
                    this.sens = (this.lacetVoulu >= 0) ? 1 : -1;
                    this.pas = 0;
                    this.cote = 0;
                    return this.ChercherLOrientation();
                // Poses the yaw candidate staged by ChercherLOrientation. If it stays in zone it
                // is accepted, and k is the tried yaw over the wanted yaw, or 1 when the wanted
                // yaw is 0. For example, wanted 40 and accepted 30 gives k = 0.75. Otherwise the
                // next side or step is tried.
                case 1:
                    this.etat = -1;
                    this.sortie.trace = CosmeticAttach.PoserLeChapeau(this.piece, this.contexte, this.repere, this.crane, CosmeticAttach.PoseDeChapeau.De(this.essai, this.facteur), this.plancher, this.hauteurMax);
                    if (!CosmeticAttach.PoseHorsZone(this.sortie.trace, this.plancher))
                    {
                        this.sortie.effectif = this.essai;
                        this.sortie.k = ((this.lacetVoulu != 0) ? ((float)this.lacetEssaye / (float)this.lacetVoulu) : 1f);
                        return false;
                    }
                    this.essai = default(CosmeticPlacement);
                    this.cote++;
                    return this.ChercherLOrientation();
                // The search ran out of steps. sortie.effectif was set to Defaut before this state
                // was staged, and that pose is traced with k = 0.
                case 2:
                    this.etat = -1;
                    this.sortie.trace = CosmeticAttach.PoserLeChapeau(this.piece, this.contexte, this.repere, this.crane, CosmeticAttach.PoseDeChapeau.De(this.sortie.effectif, this.facteur), this.plancher, this.hauteurMax);
                    this.sortie.k = 0f;
                    return false;
                // One bisection step: poses voulu attenuated by milieu. A pose in zone raises the
                // lower bound to milieu, and an out-of-zone pose lowers the upper bound.
                case 3:
                    this.etat = -1;
                    CosmeticPlacement attenue = CosmeticAttach.Attenuer(this.voulu, this.milieu, this.temps);
                    TraceDeChapeau traceDeChapeau = CosmeticAttach.PoserLeChapeau(this.piece, this.contexte, this.repere, this.crane, CosmeticAttach.PoseDeChapeau.De(attenue, this.facteur), this.plancher, this.hauteurMax);
                    if (!CosmeticAttach.PoseHorsZone(traceDeChapeau, this.plancher))
                    {
                        this.borneBasse = this.milieu;
                    }
                    else
                    {
                        this.borneHaute = this.milieu;
                    }
                    this.pas++;
                    return this.Dichotomie();
                // Final pose at borneBasse, the largest fraction found in zone. It stays 0 if no
                // tested fraction fitted.
                case 4:
                    this.etat = -1;
                    this.sortie.trace = CosmeticAttach.PoserLeChapeau(this.piece, this.contexte, this.repere, this.crane, CosmeticAttach.PoseDeChapeau.De(this.sortie.effectif, this.facteur), this.plancher, this.hauteurMax);
                    this.sortie.k = this.borneBasse;
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Tries yaws outward from the wanted one. At each step, side 0 moves toward zero and side
        /// 1 moves away from it, and pas and cote persist in fields so a resumed call continues
        /// with the next candidate. Side 1 is skipped at step 0 because it repeats side 0, and side
        /// 0 is skipped once it crosses to the opposite sign. For example, wanted 30 tries 30, then
        /// 29 and 31, then 28 and 32, and at step 31 the value -1 is skipped.
        /// </summary>
        private bool ChercherLOrientation()
        {
            while (this.pas <= 100)
            {
                for (; this.cote < 2; this.cote++)
                {
                    this.lacetEssaye = (this.cote == 0) ? (this.lacetVoulu - this.sens * this.pas) : (this.lacetVoulu + this.sens * this.pas);
                    if (this.cote == 1 && this.pas == 0 || this.cote == 0 && this.lacetEssaye * this.sens < 0)
                    {
                        continue;
                    }
                    // A candidate past ±100 is shifted by 200 in the other direction, so wanted 90
                    // at step 20 on side 1 tries -90.
                    if (this.lacetEssaye > 100)
                    {
                        this.lacetEssaye -= 200;
                    }
                    else if (this.lacetEssaye < -100)
                    {
                        this.lacetEssaye += 200;
                    }
                    string effondrement;
                    // The trial carries only the yaw channel; every other channel is zero. A
                    // candidate that TryCreate rejects is skipped.
                    if (!CosmeticPlacement.TryCreate(0, 0, 0, 0, this.lacetEssaye, 0, 0, out this.essai, out effondrement))
                    {
                        continue;
                    }
                    this.courant = true;
                    this.etat = 1;
                    return true;
                }
                // Steps grow by 1 up to CransDeLOrientation and then by 4, until they pass 100.
                this.pas += (this.pas < CransDeLOrientation) ? 1 : 4;
                this.cote = 0;
            }
            this.sortie.effectif = CosmeticPlacement.Defaut;
            this.courant = true;
            this.etat = 2;
            return true;
        }

        /// <summary>
        /// Runs 7 halvings, so the result resolves to 1/128. Because 1 is never tested, the kept
        /// fraction is at most 127/128 even when the full wanted placement would fit. For example,
        /// if every pose fits, the lower bound goes 0.5, 0.75, … up to 127/128.
        /// </summary>
        private bool Dichotomie()
        {
            if (this.pas < 7)
            {
                this.milieu = 0.5f * (this.borneBasse + this.borneHaute);
                this.courant = true;
                this.etat = 3;
                return true;
            }
            this.sortie.effectif = CosmeticAttach.Attenuer(this.voulu, this.borneBasse, this.temps);
            this.courant = true;
            this.etat = 4;
            return true;
        }
    }

    internal sealed class ResultatDePlacement
    {
        public bool pose;
    }

    internal sealed class TravailDePose
    {
        public Action Calcul;

        /// <summary>
        /// Takes the action and clears the field before invoking it, so one assignment runs at most
        /// once, and a call made from inside the action does not run it again.
        /// </summary>
        public void JouerEnLigne()
        {
            Action calcul = this.Calcul;
            this.Calcul = null;
            if (calcul != null)
            {
                calcul();
            }
        }
    }

    internal sealed class EmpreinteDeMonture
    {
        public readonly List<Vector3[]> sommets = new List<Vector3[]>(1);
        public readonly List<Matrix4x4> versLeMonde = new List<Matrix4x4>(1);
        public bool hinge;
        public float hingeZ;
        public Vector3 piecePos;
        public Vector3 pieceFwd;
        public float invScale;
    }

    internal sealed class CuissonDeLaPeau
    {
        public Vector3[] sommets;
        public Matrix4x4 versLeMonde;
        public bool hasSkull;
        public Vector3 skullCenter;
        public Vector3 skullRadii;
        public Vector3 faceBall;
        public float faceReach2;

        public Vector3[] points;
        public Vector3[] skullPoints;
        public bool ok;
    }

    /// <summary>
    /// Surveys head-skin vertices near one instance into per-side half-width profiles over 24 depth
    /// columns. The columns run from zBack to hingeZ inside a padded height band, with column 0 at
    /// zBack and column 23 at hingeZ.
    /// </summary>
    internal sealed class ReleveDesTempes
    {
        private readonly Transform xf;
        private readonly Vector3[] headSkin;
        private readonly bool actif;
        private readonly float yLo;
        private readonly float yHi;
        private readonly float zBack;
        private readonly float dz;
        private readonly float hingeZ;
        private readonly float[] wR = new float[24];
        private readonly float[] wL = new float[24];
        private readonly bool[] hasR = new bool[24];
        private readonly bool[] hasL = new bool[24];
        private int prochain;
        private int seen;

        public ReleveDesTempes(GameObject inst, Vector3[] headSkin, bool hasSkin, float hingeZ, float armLen, float branchLowY, float branchHighY)
        {
            // When there is no skin, the array is empty or armLen is at most 1e-5, the survey is
            // inactive: every later call short-circuits and inst is never read.
            this.actif = hasSkin && headSkin != null && headSkin.Length != 0 && armLen > 1e-05f;
            if (!this.actif)
            {
                return;
            }
            this.headSkin = headSkin;
            this.hingeZ = hingeZ;
            float branchSpan = branchHighY - branchLowY;
            // Pads the band by a quarter of the branch span, or by a tenth of armLen when the span
            // is near zero. For example, branches at y 0.02..0.06 give a span of 0.04, a pad of
            // 0.01 and a band of 0.01..0.07.
            float pad = branchSpan > 1e-05f ? 0.25f * branchSpan : 0.1f * armLen;
            this.yLo = branchLowY - pad;
            this.yHi = branchHighY + pad;
            this.zBack = hingeZ - HeadSkinInflate * armLen;
            // Dividing by 23 places the 24 column centres so that both ends of the depth range are
            // columns.
            this.dz = (hingeZ - this.zBack) / 23f;
            this.xf = inst.transform;
        }

        /// <summary>
        /// Returns true once every vertex has been read, or at once when inactive. It returns false
        /// when it stops with vertices still left after at least 1.5 ms, and prochain keeps the
        /// position so the next call resumes there. The clock is only checked between batches of
        /// VerdictsDesSemellesMax vertices, so each call reads at least one batch.
        /// </summary>
        public bool Avancer()
        {
            if (!this.actif)
            {
                return true;
            }
            Stopwatch garde = Stopwatch.StartNew();
            while (this.prochain < this.headSkin.Length)
            {
                int stop = Math.Min(this.headSkin.Length, this.prochain + VerdictsDesSemellesMax);
                for (int j = this.prochain; j < stop; j++)
                {
                    // headSkin points are taken as world space and brought into the instance's
                    // local frame.
                    Vector3 p = this.xf.InverseTransformPoint(this.headSkin[j]);
                    if (p.y < this.yLo || p.y > this.yHi || p.z < this.zBack || p.z > this.hingeZ)
                    {
                        continue;
                    }
                    int col = Mathf.Clamp(Mathf.RoundToInt((p.z - this.zBack) / this.dz), 0, 23);
                    // Points lying exactly on x = 0 are counted as seen but widen neither side.
                    // Each side keeps the largest distance from the centre line in each column.
                    this.seen++;
                    if (p.x > 0f)
                    {
                        if (!this.hasR[col] || p.x > this.wR[col])
                        {
                            this.wR[col] = p.x;
                            this.hasR[col] = true;
                        }
                    }
                    else if (p.x < 0f && (!this.hasL[col] || -p.x > this.wL[col]))
                    {
                        this.wL[col] = -p.x;
                        this.hasL[col] = true;
                    }
                }
                this.prochain = stop;
                if (this.prochain < this.headSkin.Length && garde.Elapsed.TotalMilliseconds >= 1.5)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false when inactive or when no vertex fell in range. Nothing checks that Avancer
        /// has finished, so an earlier call builds the profiles from the vertices read so far. The
        /// profiles reference this object's arrays rather than copies.
        /// </summary>
        public bool Finir(out TempleProfile right, out TempleProfile left)
        {
            right = default(TempleProfile);
            left = default(TempleProfile);
            if (!this.actif || this.seen == 0)
            {
                return false;
            }
            FillHoles(this.wR, this.hasR);
            FillHoles(this.wL, this.hasL);
            right = new TempleProfile { z0 = this.zBack, dz = this.dz, halfWidth = this.wR };
            left = new TempleProfile { z0 = this.zBack, dz = this.dz, halfWidth = this.wL };
            return true;
        }
    }

    internal sealed class SignatureDePorteur : IEquatable<SignatureDePorteur>
    {
        public string identite;
        public string porteurDeLaGarde;
        public int[] valeurs;
        public int hash;
        public int ancreChapeau;
        public int ancreVisage;
        public int ancrePiedGauche;
        public int ancrePiedDroit;

        /// <summary>
        /// Equality checks the stored hash, the array length and the ordinal identite first, then
        /// each value. porteurDeLaGarde and the anchor fields take no part. valeurs must be
        /// non-null on both sides.
        /// </summary>
        public bool Equals(SignatureDePorteur autre)
        {
            if (this == autre)
            {
                return true;
            }
            if (autre == null || hash != autre.hash || valeurs.Length != autre.valeurs.Length ||
                !string.Equals(identite, autre.identite, StringComparison.Ordinal))
            {
                return false;
            }
            for (int i = 0; i < valeurs.Length; i++)
            {
                if (valeurs[i] != autre.valeurs[i])
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as SignatureDePorteur);

        /// <summary>
        /// Returns the stored hash field, which nothing here computes. Whoever fills the signature
        /// must set it so that equal signatures carry equal hashes.
        /// </summary>
        public override int GetHashCode() => hash;
    }

    /// <summary>
    /// Snapshot of sixteen fit tuning constants, each converted through Bits to an int. Two
    /// snapshots differ exactly when one of these converted values differs, so a key built under
    /// other settings never matches.
    /// </summary>
    internal struct ReglagesDePose : IEquatable<ReglagesDePose>
    {
        public int a0;
        public int a1;
        public int a2;
        public int a3;
        public int a4;
        public int a5;
        public int a6;
        public int a7;
        public int a8;
        public int a9;
        public int a10;
        public int a11;
        public int a12;
        public int a13;
        public int a14;
        public int a15;

        public static ReglagesDePose Courants() => new ReglagesDePose
        {
            a0 = Bits(HatScaleMul),
            a1 = Bits(GlassesScaleMul),
            a2 = Bits(BootScaleMul),
            a3 = Bits(MonocleEyeFrac),
            a4 = Bits(MonocleLensFrac),
            a5 = Bits(CurvatureSinkMul),
            a6 = Bits(MaxSinkPieceHeightFraction),
            a7 = Bits(HatEyeFloorFrac),
            a8 = Bits(HatPlayerSinkMaxFrac),
            a9 = Bits(HatMaxTiltDeg),
            a10 = Bits(HatFloatSlackFrac),
            a11 = Bits(HatCalotteSlackFrac),
            a12 = Bits(CosmeticHatCrown.CrownFit),
            a13 = Bits(CosmeticHatCrown.CrownFitEllipsoide),
            a14 = Bits(CosmeticHatCrown.FaceWidthBound),
            a15 = Bits(CreatureMeshImportRig.HatRadiusQuantile)
        };

        public bool Equals(ReglagesDePose o) =>
            a0 == o.a0 && a1 == o.a1 && a2 == o.a2 && a3 == o.a3 && a4 == o.a4 &&
            a5 == o.a5 && a6 == o.a6 && a7 == o.a7 && a8 == o.a8 && a9 == o.a9 &&
            a10 == o.a10 && a11 == o.a11 && a12 == o.a12 && a13 == o.a13 && a14 == o.a14 && a15 == o.a15;

        public override bool Equals(object obj) => obj is ReglagesDePose && Equals((ReglagesDePose)obj);

        /// <summary>
        /// The usual fold by 31 from 17; unchecked lets overflow wrap instead of throwing.
        /// </summary>
        public override int GetHashCode() =>
            unchecked((((((((((((((((17 * 31 + a0) * 31 + a1) * 31 + a2) * 31 + a3) * 31 + a4) * 31 + a5) * 31 + a6) * 31 + a7) * 31 + a8) * 31 + a9) * 31 + a10) * 31 + a11) * 31 + a12) * 31 + a13) * 31 + a14) * 31 + a15);
    }

    /// <summary>
    /// Cache key for a computed pose: wearer signature, piece name, slot, packed placement, tuning
    /// snapshot and packed eye values, all of which Equals compares.
    /// </summary>
    internal struct ClePose : IEquatable<ClePose>
    {
        public SignatureDePorteur porteur;
        public string piece;
        public int emplacement;
        public long placement;
        public ReglagesDePose reglages;
        public long yeuxGauche;
        public long yeuxDroit;

        public ClePose(SignatureDePorteur porteur, string piece, int emplacement, CosmeticPlacement placement, ReglagesDePose reglages)
        {
            this.porteur = porteur;
            this.piece = piece;
            this.emplacement = emplacement;
            this.placement = Empaqueter(placement);
            this.reglages = reglages;
            this.yeuxGauche = 0;
            this.yeuxDroit = 0;
        }

        /// <summary>
        /// Struct copy: only the placement changes, and the signature reference is shared.
        /// </summary>
        public ClePose AvecPlacement(CosmeticPlacement autre)
        {
            ClePose copie = this;
            copie.placement = Empaqueter(autre);
            return copie;
        }

        /// <summary>
        /// Besides the placement, this also clears the eye values, so the default key for a piece
        /// never depends on eyes.
        /// </summary>
        public ClePose AuDefaut()
        {
            ClePose copie = AvecPlacement(CosmeticPlacement.Defaut);
            copie.yeuxGauche = 0;
            copie.yeuxDroit = 0;
            return copie;
        }

        /// <summary>
        /// Packs the four floats into two longs, x and z in the high halves and y and w in the low
        /// halves. The cast through uint stops a negative low half from sign-extending over the
        /// high half. This mutates the struct, so calling it on a copy leaves the original
        /// unchanged.
        /// </summary>
        public void PoserLesYeux(Vector4 yeux)
        {
            yeuxGauche = ((long)(uint)Bits(yeux.x) << 32) | (uint)Bits(yeux.y);
            yeuxDroit = ((long)(uint)Bits(yeux.z) << 32) | (uint)Bits(yeux.w);
        }

        /// <summary>
        /// Seven channels, each offset by 128 and kept to 8 bits, are shifted in so that channel 0
        /// ends up in the highest byte of 56 bits. An all-zero placement packs to 0x80808080808080,
        /// and channel values -128 and 127 become bytes 0 and 255.
        /// </summary>
        private static long Empaqueter(CosmeticPlacement p)
        {
            long v = 0;
            for (int i = 0; i < 7; i++)
            {
                v = (v << 8) | ((p[i] + 128) & 255);
            }
            return v;
        }

        /// <summary>
        /// The cheap integer fields are compared first. The wearer is compared by reference and
        /// then by value, so two null wearers are equal.
        /// </summary>
        public bool Equals(ClePose o) =>
            emplacement == o.emplacement && placement == o.placement && yeuxGauche == o.yeuxGauche &&
            yeuxDroit == o.yeuxDroit && string.Equals(piece, o.piece, StringComparison.Ordinal) && reglages.Equals(o.reglages) &&
            (ReferenceEquals(porteur, o.porteur) || (porteur != null && porteur.Equals(o.porteur)));

        public override bool Equals(object obj) => obj is ClePose && Equals((ClePose)obj);

        public override int GetHashCode()
        {
            unchecked
            {
                int h = porteur != null ? porteur.hash : 0;
                h = h * 31 + (piece != null ? piece.GetHashCode() : 0);
                h = h * 31 + emplacement;
                h = h * 31 + placement.GetHashCode();
                h = h * 31 + reglages.GetHashCode();
                // Eye values enter the hash only when either is nonzero. Equal keys have equal eye
                // values, so they still hash alike.
                if (yeuxGauche != 0 || yeuxDroit != 0)
                {
                    h = h * 31 + yeuxGauche.GetHashCode();
                    h = h * 31 + yeuxDroit.GetHashCode();
                }
                return h;
            }
        }
    }

    /// <summary>
    /// Mirrors the default-related fields of CosmeticPlacementPiece, plus a folded flag and two
    /// angles.
    /// </summary>
    internal sealed class DefautEnCache
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 echelle;
        public Quaternion rotationDeBase;
        public Vector3 echelleDeBase;
        public bool redresser;
        public bool gauche;
        public float unite;
        public bool repereDeVisage;
        public Vector3 visageDroiteL;
        public Vector3 visageHautL;
        public Vector3 visageNormaleL;
        public SkinDepthField champ;
        public bool champEssaye;
        public Vector3 champOrigineL;
        public Vector3 champDroiteL;
        public Vector3 champHautL;
        public Vector3 champNormaleL;
        public bool plie;
        public float thetaR;
        public float thetaL;
    }

    /// <summary>
    /// Cached result for a ClePose: the resulting local transform, the applied placement and a pose
    /// flag, with the key stored alongside and a link to default data.
    /// </summary>
    internal sealed class PoseEnCache
    {
        public ClePose cle;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 echelle;
        public CosmeticPlacement applique;
        public bool pose;
        public DefautEnCache defaut;
    }

    private sealed class RejeuDiffere
    {
        public string cle;
        public int priorite;
        public long rang;
        public Func<bool> jouer;
    }

    private sealed class PliEnCache
    {
        public int source;
        public int nombre;
        public int thetaR;
        public int thetaL;
        public Vector3[] sommets;
        public Vector3[] normales;
        public Bounds bornes;
    }

    /// <summary>
    /// Depth grid in the plane spanned by right and up around origin. Each cell keeps the largest
    /// projection onto normal among the points that fall in it. Neither axis is normalised here;
    /// the vectors are used as given.
    /// </summary>
    internal sealed class SkinDepthField
    {
        private readonly float cell;
        private readonly float minA;
        private readonly float minB;
        private readonly int width;
        private readonly int height;
        private readonly float[] depth;
        private readonly bool[] filled;

        public int Count { get; private set; }

        private SkinDepthField(float cell, float minA, float minB, int width, int height)
        {
            this.cell = cell;
            this.minA = minA;
            this.minB = minB;
            this.width = width;
            this.height = height;
            this.depth = new float[width * height];
            this.filled = new bool[width * height];
        }

        public static SkinDepthField Build(Vector3[] pts, Vector3 origin, Vector3 right, Vector3 up, Vector3 normal, float cell)
        {
            // Returns null for no points, for a cell size at or below BruitDeLaBorneEpaisse, or
            // when no cell ends up filled.
            if (pts == null || pts.Length == 0 || cell <= BruitDeLaBorneEpaisse)
            {
                return null;
            }
            float minA = float.MaxValue;
            float maxA = float.MinValue;
            float minB = float.MaxValue;
            float maxB = float.MinValue;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 ecart = pts[i] - origin;
                float a = Vector3.Dot(ecart, right);
                float b = Vector3.Dot(ecart, up);
                if (a < minA) minA = a;
                if (a > maxA) maxA = a;
                if (b < minB) minB = b;
                if (b > maxB) maxB = b;
            }
            // The +2 adds margin cells, and the clamp caps each side at 4096. For example, an
            // extent of 0.1 with a cell of 0.02 gives ceil(5) + 2 = 7 columns. Points beyond a
            // capped grid fall into its edge cells.
            int width = Mathf.Clamp(Mathf.CeilToInt((maxA - minA) / cell) + 2, 1, 4096);
            int height = Mathf.Clamp(Mathf.CeilToInt((maxB - minB) / cell) + 2, 1, 4096);
            SkinDepthField field = new SkinDepthField(cell, minA, minB, width, height);
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 rel = pts[i] - origin;
                int ia = Mathf.Clamp(Mathf.FloorToInt((Vector3.Dot(rel, right) - minA) / cell), 0, width - 1);
                int ib = Mathf.Clamp(Mathf.FloorToInt((Vector3.Dot(rel, up) - minB) / cell), 0, height - 1);
                int k = ib * width + ia;
                float d = Vector3.Dot(rel, normal);
                if (!field.filled[k] || d > field.depth[k])
                {
                    field.depth[k] = d;
                    field.filled[k] = true;
                }
            }
            int n = 0;
            for (int i = 0; i < field.filled.Length; i++)
            {
                if (field.filled[i]) n++;
            }
            // Count is the number of filled cells, not the number of points.
            field.Count = n;
            return n > 0 ? field : null;
        }

        /// <summary>
        /// a and b use the same projections as Build. It returns the largest depth among filled
        /// cells in the 3×3 block around the cell holding (a, b). Cells off the grid are skipped,
        /// so a query more than one cell outside finds nothing and returns false with d = 0.
        /// </summary>
        public bool TryDepth(float a, float b, out float d)
        {
            d = 0f;
            int ia = Mathf.FloorToInt((a - minA) / cell);
            int ib = Mathf.FloorToInt((b - minB) / cell);
            bool trouve = false;
            for (int j = -1; j <= 1; j++)
            {
                int y = ib + j;
                if (y < 0 || y >= height)
                {
                    continue;
                }
                for (int i = -1; i <= 1; i++)
                {
                    int x = ia + i;
                    if (x < 0 || x >= width)
                    {
                        continue;
                    }
                    int k = y * width + x;
                    if (!filled[k])
                    {
                        continue;
                    }
                    if (!trouve || depth[k] > d)
                    {
                        d = depth[k];
                        trouve = true;
                    }
                }
            }
            return trouve;
        }
    }

    public struct TempleProfile
    {
        public float z0;
        public float dz;
        public float[] halfWidth;

        /// <summary>
        /// 0 when there are no columns, and never below 0 even if every stored width is negative.
        /// </summary>
        public float MaxHalfWidth
        {
            get
            {
                float m = 0f;
                if (halfWidth != null)
                {
                    for (int i = 0; i < halfWidth.Length; i++)
                    {
                        if (halfWidth[i] > m) m = halfWidth[i];
                    }
                }
                return m;
            }
        }

        /// <summary>
        /// Picks the nearest column by rounding and clamps it, so any z outside the range returns
        /// an end column. For example, z0 = -0.1, dz = 0.01 and z = -0.054 give 4.6, which rounds
        /// to column 5. Without columns, or with a near-zero spacing, it returns 0.
        /// </summary>
        public float HalfWidthAt(float z)
        {
            if (halfWidth == null || halfWidth.Length == 0 || dz <= 1e-9f)
            {
                return 0f;
            }
            int i = Mathf.Clamp(Mathf.RoundToInt((z - z0) / dz), 0, halfWidth.Length - 1);
            return halfWidth[i];
        }
    }
}
