using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using Refonte.Hermes;
using UnityEngine;

public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>Une valeur des journaux de placement, invariante.</summary>
    static string F(float v)
    {
        return v.ToString("0.0000", CultureInfo.InvariantCulture);
    }

    /// <summary>Une ligne du journal de placement, s'il est ouvert.</summary>
    static void Journaliser(string ligne)
    {
        if (PlacementLog != null) PlacementLog.Add(ligne);
    }

    /// <summary>Les renderers d'une pièce posée ; faux s'il n'y en a aucun.</summary>
    public static bool CollecterLesRenderers(GameObject inst, List<Renderer> sortie)
    {
        if (inst == null || sortie == null) return false;
        int avant = sortie.Count;
        foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
        {
            if (r != null) sortie.Add(r);
        }
        return sortie.Count > avant;
    }

    /// <summary>Joue une pose pas à pas d'un seul tenant : chaque calcul remis au travail est joué sur place.</summary>
    void DrainerEnLigne(IEnumerator<bool> pas, TravailDePose travail)
    {
        try
        {
            while (pas.MoveNext()) travail.JouerEnLigne();
            travail.JouerEnLigne();
        }
        finally
        {
            pas.Dispose();
        }
    }

    /// <summary>La réconciliation d'un type avec une pièce générée, pas à pas (voir <see cref="ReconciliationPasAPas"/>).</summary>
    IEnumerator<bool> ReconcilierUnTypePasAPas(CosmeticAnchors anchors, string type, CosmeticPieceGabarit genere, TravailDePose travail)
    {
        return new ReconciliationPasAPas(0) { attache = this, anchors = anchors, type = type, genere = genere, travail = travail };
    }

    /// <summary>Le chapeau, pas à pas : rejoué du cache si sa pose y est, sinon monté, assis et mesuré.</summary>
    IEnumerator<bool> EquiperLeChapeauPasAPas(CosmeticAnchors anchors, GameObject piecePrefab, bool decoupe)
    {
        return new ChapeauPasAPas(this, anchors, piecePrefab, decoupe);
    }

    IEnumerator<bool> CorpsDuChapeauPasAPas(CosmeticAnchors anchors, GameObject piecePrefab, bool decoupe)
    {
        // The slot takes one hat: a second call never duplicates it.
        if (hatInst != null || anchors == null || anchors.hatTop == null || piecePrefab == null) yield break;
        if (!CalculDePosePermis)
        {
            hatInst = Attach(piecePrefab, anchors.hatTop, anchors.hatFitRadius, HatScaleMul);
            yield break;
        }

        string identite = IdentiteDeLaPiece(piecePrefab);
        ClePose cle;
        bool aCle = TrouverLaCle(identite, EmplacementChapeau, vouluChapeau, out cle);
        SolderLeCalculDecoupeEnVol(aCle, cle);
        PoseEnCache pose;
        if (TrouverLaPose(aCle, cle, out pose))
        {
            hatInst = Attach(piecePrefab, anchors.hatTop, anchors.hatFitRadius, HatScaleMul);
            RejouerSurLaPiece(poseChapeau, hatInst, CosmeticPlacementKind.Chapeau, pose, vouluChapeau, identite, EmplacementChapeau);
            yield break;
        }

        bool calculOuvert = false;
        bool calculPermis = false;
        try
        {
            calculPermis = OuvrirLeCalcul(out calculOuvert);
            hatInst = Attach(piecePrefab, anchors.hatTop, anchors.hatFitRadius, HatScaleMul);
            Transform t = hatInst.transform;
            Vector3 echelleDeBase = t.localScale;
            // The pre-seat transform is kept: a provisional seat is re-posed from here.
            montageDuChapeau = new MontageDuChapeau
            {
                piece = hatInst,
                ancres = anchors,
                identite = identite,
                position = t.localPosition,
                rotation = t.localRotation,
                echelle = t.localScale,
                echelleDeBase = echelleDeBase,
            };
            if (decoupe) yield return true;
            OublierLaPoseProvisoire(hatInst);
            SeatHatOnSkull(anchors, hatInst);
            if (decoupe) yield return true;
            ApresLaPoseDuChapeau(anchors, echelleDeBase);
        }
        finally
        {
            FermerLeCalcul(calculOuvert);
        }

        if (poseChapeau.Vaut(hatInst))
        {
            poseChapeau.identite = identite;
            poseChapeau.emplacement = EmplacementChapeau;
            if (aCle && calculPermis)
                RangerLaPoseCalculee(cle, poseChapeau, placementPoseAuMontage, false, 0f, 0f);
        }
    }

    /// <summary>Les lunettes, pas à pas : rejouées du cache si leur pose y est, sinon montées et ajustées au visage.</summary>
    IEnumerator<bool> EquiperLesLunettesPasAPas(CosmeticAnchors anchors, GameObject piecePrefab, TravailDePose travail, bool decoupe)
    {
        if (glassesInst != null || anchors == null || anchors.faceFront == null || piecePrefab == null) yield break;
        if (!CalculDePosePermis)
        {
            glassesInst = Attach(piecePrefab, anchors.faceFront, anchors.faceFitRadius, GlassesScaleMul);
            yield break;
        }

        string identite = IdentiteDeLaPiece(piecePrefab);
        ClePose cle;
        bool aCle = TrouverLaCle(identite, EmplacementLunettes, vouluLunettes, out cle);
        SolderLeCalculDecoupeEnVol(aCle, cle);
        PoseEnCache pose;
        if (TrouverLaPose(aCle, cle, out pose))
        {
            glassesInst = Attach(piecePrefab, anchors.faceFront, anchors.faceFitRadius, GlassesScaleMul);
            RejouerSurLaPiece(poseLunettes, glassesInst, CosmeticPlacementKind.Lunettes, pose, vouluLunettes, identite, EmplacementLunettes);
            yield break;
        }

        bool calculOuvert = false;
        bool calculPermis = false;
        IEnumerator<bool> montage = null;
        try
        {
            calculPermis = OuvrirLeCalcul(out calculOuvert);
            montage = MonterLesLunettesPasAPas(anchors, piecePrefab, travail);
            while (montage.MoveNext()) yield return true;
        }
        finally
        {
            if (montage != null) montage.Dispose();
            FermerLeCalcul(calculOuvert);
        }

        if (poseLunettes.Vaut(glassesInst))
        {
            poseLunettes.identite = identite;
            poseLunettes.emplacement = EmplacementLunettes;
            if (aCle && calculPermis)
                RangerLaPoseCalculee(cle, poseLunettes, placementPoseAuMontage, pliDuMontage, pliThetaR, pliThetaL);
        }
    }

    /// <summary>
    /// Repose le chapeau dont l'assise était provisoire : retour au départ d'avant l'assise,
    /// nouvelle assise, placement voulu réappliqué.
    /// </summary>
    bool ReposerLeChapeauProvisoire()
    {
        OublierLaPoseProvisoire(hatInst);
        if (hatInst == null || !CalculDePosePermis || montageDuChapeau.piece != hatInst || montageDuChapeau.ancres == null)
            return false;
        Transform t = hatInst.transform;
        t.localPosition = montageDuChapeau.position;
        t.localRotation = montageDuChapeau.rotation;
        t.localScale = montageDuChapeau.echelle;
        bool calculOuvert;
        OuvrirLeCalcul(out calculOuvert);
        try
        {
            SeatHatOnSkull(montageDuChapeau.ancres, hatInst);
            ApresLaPoseDuChapeau(montageDuChapeau.ancres, montageDuChapeau.echelleDeBase);
        }
        finally
        {
            FermerLeCalcul(calculOuvert);
        }
        return true;
    }

    /// <summary>L'atténuation du chapeau jusqu'au plancher des yeux, pas à pas (voir <see cref="GardeDuChapeau"/>).</summary>
    static IEnumerator<bool> AttenuerJusquAuPlancherPasAPas(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte,
        CosmeticPlacementFrame repere, Crane crane, CosmeticPlacement voulu, float plancher, TempsDeLaGarde temps, Attenuation sortie)
    {
        return new GardeDuChapeau(0)
        {
            piece = piece,
            contexte = contexte,
            repere = repere,
            crane = crane,
            voulu = voulu,
            plancher = plancher,
            temps = temps,
            sortie = sortie,
        };
    }

    /// <summary>
    /// Les lunettes suivent les yeux déplacés du visage : translation du milieu des yeux, et
    /// rotation de la ligne des yeux autour de la normale du visage.
    /// </summary>
    static bool TryDeplacementDesYeux(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte, Vector3 droite, out Vector3 origineMonde)
    {
        origineMonde = Vector3.zero;
        CreatureFaceController visage = contexte.visage;
        Vector2 decalageGauche, decalageDroit, pivotGauche, pivotDroit;
        if (piece == null || piece.instance == null || visage == null
            || !visage.DecalagesDesYeux(out decalageGauche, out decalageDroit)
            || !visage.PivotsDesYeux(out pivotGauche, out pivotDroit))
            return false;
        if (decalageGauche == Vector2.zero && decalageDroit == Vector2.zero) return false;
        Vector3[] points = new Vector3[4];
        if (!visage.TryPointsDuPatchMonde(new[] { pivotGauche, pivotDroit, pivotGauche + decalageGauche, pivotDroit + decalageDroit }, points))
            return false;
        origineMonde = 0.5f * (points[0] + points[1]);
        Vector3 cible = 0.5f * (points[2] + points[3]);
        Transform t = piece.instance.transform;
        t.position += cible - origineMonde;
        Vector3 ligneAvant = points[1] - points[0];
        Vector3 ligneApres = points[3] - points[2];
        if (droite.sqrMagnitude > 1e-8f && ligneAvant.sqrMagnitude > 1e-10f && ligneApres.sqrMagnitude > 1e-10f)
        {
            Vector3 normale = Vector3.Cross(droite, Vector3.Cross(ligneAvant, droite)).sqrMagnitude > 1e-10f
                ? Vector3.Cross(ligneAvant, ligneApres) : Vector3.zero;
            if (normale.sqrMagnitude > 1e-12f)
            {
                float angle = Vector3.SignedAngle(ligneAvant, ligneApres, normale.normalized);
                t.RotateAround(cible, normale.normalized, angle);
            }
        }
        return true;
    }

    /// <summary>
    /// Le placement des lunettes dans le repère du visage (mesuré, sinon l'ancre) : translations
    /// en unités du visage, rotations du joueur, échelle de l'enveloppe.
    /// </summary>
    static bool AppliquerAuxLunettes(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte, CosmeticPlacement placement)
    {
        CosmeticAnchors anchors = contexte.anchors;
        if (piece == null || piece.instance == null || anchors == null || anchors.faceFront == null) return false;
        Transform visage = anchors.faceFront;
        Vector3 droite = DroiteDuVisage(piece, contexte);
        Vector3 haut = piece.repereDeVisage ? visage.TransformDirection(piece.visageHautL).normalized : visage.up;
        CosmeticPlacementFrame repere = CosmeticPlacementFrame.De(haut, piece.repereDeVisage ? visage.TransformDirection(piece.visageNormaleL) : visage.forward);
        if (!repere.Valide || droite.sqrMagnitude < 1e-8f) return false;
        float unite = piece.unite > 1e-4f ? piece.unite : Mathf.Max(anchors.faceFitRadius, 1e-4f);
        CosmeticPlacementEnvelope enveloppe = CosmeticPlacementEnvelope.Lunettes;
        Transform t = piece.instance.transform;
        t.position += unite * (droite * enveloppe.Valeur(placement, 0) + repere.haut * enveloppe.Valeur(placement, 1)
            + repere.avant * enveloppe.Valeur(placement, 2));
        t.rotation = enveloppe.RotationDuJoueur(placement, repere, false) * t.rotation;
        t.localScale = Vector3.Scale(t.localScale, Vector3.one * enveloppe.Echelle(placement));
        piece.applique = placement;
        return true;
    }

    /// <summary>
    /// Le placement d'une botte dans le repère de son pied : le côté et le lacet/roulis en miroir
    /// pour le pied gauche.
    /// </summary>
    static bool AppliquerAUneBotte(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte, CosmeticPlacement placement)
    {
        if (piece == null || piece.instance == null) return false;
        Transform pied = piece.instance.transform.parent;
        if (pied == null) return false;
        Transform vertical = contexte.Vertical;
        Vector3 haut = vertical != null ? vertical.up : pied.up;
        CosmeticPlacementFrame repere = CosmeticPlacementFrame.De(haut, pied.forward);
        if (!repere.Valide) repere = CosmeticPlacementFrame.De(haut, vertical != null ? vertical.forward : Vector3.forward);
        if (!repere.Valide) return false;
        CosmeticPlacementEnvelope enveloppe = CosmeticPlacementEnvelope.Chaussures;
        float cote = piece.gauche ? -1f : 1f;
        Transform t = piece.instance.transform;
        t.position += repere.droite * (cote * enveloppe.Valeur(placement, 0)) + repere.haut * enveloppe.Valeur(placement, 1)
            + repere.avant * enveloppe.Valeur(placement, 2);
        t.rotation = enveloppe.RotationDuJoueur(placement, repere, piece.gauche) * t.rotation;
        t.localScale = Vector3.Scale(t.localScale, Vector3.one * enveloppe.Echelle(placement));
        piece.applique = placement;
        return true;
    }

    private sealed partial class GardeDuChapeau
    {
        bool IEnumerator<bool>.Current
        {
            [DebuggerHidden]
            get { return this.courant; }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get { return this.courant; }
        }
    }

    /// <summary>Le chapeau en chemise : l'énumérateur de la pose pas à pas du chapeau.</summary>
    private sealed partial class ChapeauPasAPas
    {
        private readonly CosmeticAttach attache;
        private readonly CosmeticAnchors anchors;
        private readonly GameObject piecePrefab;
        private readonly bool decoupe;
        private IEnumerator<bool> corps;
        private bool courant;

        public ChapeauPasAPas(CosmeticAttach proprietaire, CosmeticAnchors anchors, GameObject piecePrefab, bool decoupe)
        {
            attache = proprietaire;
            this.anchors = anchors;
            this.piecePrefab = piecePrefab;
            this.decoupe = decoupe;
        }

        public bool MoveNext()
        {
            if (corps == null) corps = attache.CorpsDuChapeauPasAPas(anchors, piecePrefab, decoupe);
            if (corps.MoveNext())
            {
                courant = corps.Current;
                return true;
            }
            courant = false;
            return false;
        }

        public void Dispose()
        {
            if (corps != null) corps.Dispose();
        }
    }
}
