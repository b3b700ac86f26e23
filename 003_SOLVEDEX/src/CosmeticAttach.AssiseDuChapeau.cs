using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Applique les cosmétiques équipés sur le modèle du joueur : pose du chapeau sur le crâne,
/// garde sous le plancher des yeux et atténuation du placement demandé.
/// </summary>
public partial class CosmeticAttach : MonoBehaviour
{
    /// <summary>
    /// Descente signée le long de <paramref name="direction"/> depuis
    /// <paramref name="point"/> jusqu'à l'ellipsoïde du crâne, d'axes
    /// <c>crane.rayons</c> et de centre <c>crane.centre</c>, tourné avec le
    /// modèle ; faux si le rayon ne le touche jamais ou si la direction est nulle.
    /// </summary>
    static bool TryDescenteSignee(
        Crane crane, Vector3 point, Vector3 direction, out float descente)
    {
        descente = 0f;

        Quaternion inverse = Quaternion.Inverse(crane.rotation);
        // The point and direction are brought into the skull's unrotated frame so its radii line
        // up with x, y and z.
        Vector3 origine_locale = inverse * (point - crane.centre);
        Vector3 direction_locale = inverse * direction;

        // Dans le repère local du crâne, l'ellipsoïde devient la sphère unité.
        Vector3 o = new Vector3(
            origine_locale.x / crane.rayons.x,
            origine_locale.y / crane.rayons.y,
            origine_locale.z / crane.rayons.z);
        Vector3 d = new Vector3(
            direction_locale.x / crane.rayons.x,
            direction_locale.y / crane.rayons.y,
            direction_locale.z / crane.rayons.z);

        // a is the squared length of the direction once scaled into the unit-sphere space.
        // Dividing by it below would blow up near zero.
        float a = Vector3.Dot(d, d);
        if (a < 1e-12f)
        {
            // Direction nulle : le rayon reste un point, il ne mesure rien.
            return false;
        }

        float b = Vector3.Dot(o, d);
        float c = Vector3.Dot(o, o) - 1f;
        // This is the half-b form of the quadratic |o − t·d|² = 1. A negative value means the line
        // misses the ellipsoid entirely.
        float discriminant = b * b - a * c;
        if (discriminant < 0f)
        {
            return false;
        }

        // This is the smaller root of the ray moving against direction, in units of direction's
        // length. It is positive when the point is outside the skull and negative when inside. For
        // a unit sphere, point (0,3,0) and direction up: a=1, b=3, c=8, discriminant 1, so
        // descente = 2, the drop to the top.
        descente = (b - Mathf.Sqrt(discriminant)) / a;
        return true;
    }

    /// <summary>
    /// Plus petite descente signée des points <paramref name="pointsLocaux"/> le long de
    /// <paramref name="direction"/> jusqu'au crâne. Faux si aucun ne touche le crâne.
    /// </summary>
    static bool TryProfondeurDeContact(
        Crane crane, Transform piece, Vector3[] pointsLocaux, Vector3 direction, out float profondeur)
    {
        // Points whose ray misses the skull are ignored. If all miss, the depth is reported as 0.
        profondeur = float.MaxValue;
        bool trouve = false;

        Matrix4x4 matrice = piece.localToWorldMatrix;
        for (int i = 0; i < pointsLocaux.Length; i++)
        {
            float descente;
            if (!TryDescenteSignee(crane, matrice.MultiplyPoint3x4(pointsLocaux[i]), direction, out descente))
            {
                continue;
            }

            trouve = true;
            if (descente < profondeur)
            {
                profondeur = descente;
            }
        }

        if (!trouve)
        {
            profondeur = 0f;
        }

        return trouve;
    }

    static bool TryBasAvant(
        Transform piece, Vector3[] pointsLocaux, Vector3 centre, CosmeticPlacementFrame repere, out float bas)
    {
        // If no point is in front, this returns false and bas stays at float.MaxValue.
        bas = float.MaxValue;
        bool trouve = false;

        Matrix4x4 matrice = piece.localToWorldMatrix;
        for (int i = 0; i < pointsLocaux.Length; i++)
        {
            Vector3 monde = matrice.MultiplyPoint3x4(pointsLocaux[i]);
            // Only points strictly in front of the skull centre along the frame's forward axis
            // count.
            if (Vector3.Dot(monde - centre, repere.avant) <= 0f)
            {
                continue;
            }

            float hauteur = Vector3.Dot(monde, repere.haut);
            if (hauteur < bas)
            {
                bas = hauteur;
                trouve = true;
            }
        }

        return trouve;
    }

    /// <summary>
    /// Bornes de la pièce le long de son axe propre, sommet haut inclus (il n'est pas un
    /// sommet du maillage et serait ignoré sinon).
    /// </summary>
    static void Etendue(
        Transform piece, Vector3[] pointsLocaux, Vector3 sommetHaut, Vector3 axe, out float bas, out float haut)
    {
        bas = float.MaxValue;
        haut = float.MinValue;

        Matrix4x4 matrice = piece.localToWorldMatrix;
        for (int i = 0; i < pointsLocaux.Length; i++)
        {
            float hauteur = Vector3.Dot(matrice.MultiplyPoint3x4(pointsLocaux[i]), axe);
            if (hauteur < bas)
            {
                bas = hauteur;
            }

            if (hauteur > haut)
            {
                haut = hauteur;
            }
        }

        float sommet = Vector3.Dot(matrice.MultiplyPoint3x4(sommetHaut), axe);
        if (sommet > haut)
        {
            haut = sommet;
        }

        if (bas > haut)
        {
            // With no points and a top point lower than nothing, both bounds collapse to 0 rather
            // than keeping the MaxValue/MinValue sentinels.
            bas = haut = 0f;
        }
    }

    /// <summary>
    /// Mesure la silhouette basse de <paramref name="piece"/> s'il n'y en a pas encore.
    /// Faux si la pièce n'en donne aucune : l'appelant n'a alors rien à poser ni à mesurer.
    /// </summary>
    static bool AssurerLaSilhouette(CosmeticPlacementPiece piece)
    {
        // The result is cached. An empty array marks a failed measurement so it is not retried,
        // and this returns false.
        if (piece.points != null)
        {
            return piece.points.Length != 0;
        }

        List<Vector3> tampon = TamponDeLaSilhouette;
        Vector3 sommet_parsed;
        CosmeticPieceSamples.Source source_parsed;
        string raison_parsed;
        if (!CosmeticPieceSamples.TrySilhouetteBasse(
            piece.instance,
            tampon,
            out sommet_parsed,
            out source_parsed,
            out raison_parsed))
        {
            piece.points = new Vector3[0];
            return false;
        }

        // Une silhouette tirée des sommets du maillage est d'abord réduite.
        if (source_parsed == CosmeticPieceSamples.Source.Sommets)
        {
            Vector3[] reduits;
            Vector3 sommet;
            // A vertex-based silhouette is reduced to at most 64 points. If the reduction yields
            // nothing, the raw buffer is kept.
            CosmeticPieceSamples.ReduireEnSilhouetteBasse(tampon, 64, out reduits, out sommet);
            if (reduits.Length != 0)
            {
                piece.points = reduits;
                piece.sommetHaut = sommet;
                return true;
            }
        }

        // The shared buffer is copied, so the piece does not keep a reference to
        // TamponDeLaSilhouette.
        piece.points = tampon.ToArray();
        piece.sommetHaut = sommet_parsed;
        return piece.points.Length != 0;
    }

    /// <summary>
    /// Réduit les composantes d'un placement d'un facteur <paramref name="k"/> selon le temps
    /// <paramref name="temps"/> de la garde ; un placement invalide retombe sur la pose par défaut.
    /// </summary>
    static CosmeticPlacement Attenuer(CosmeticPlacement voulu, float k, TempsDeLaGarde temps)
    {
        int cote = voulu.X;
        int hauteur = voulu.Y;
        int avant = voulu.Z;
        int tangage = voulu.Tangage;
        int lacet = voulu.Lacet;
        int roulis = voulu.Roulis;
        int taille = voulu.Taille;
        switch (temps)
        {
            case TempsDeLaGarde.AxesQuiDescendentLAvant:
                // Seuls les axes qui font descendre l'avant du chapeau.
                if (tangage > 0)
                {
                    tangage = Tronquer(tangage, k);
                }
                if (avant > 0)
                {
                    avant = Tronquer(avant, k);
                }

                if (hauteur < 0)
                {
                    hauteur = Tronquer(hauteur, k);
                }
                break;
            case TempsDeLaGarde.ToutSaufLOrientation:
                cote = Tronquer(cote, k);
                hauteur = Tronquer(hauteur, k);
                avant = Tronquer(avant, k);
                tangage = Tronquer(tangage, k);
                roulis = Tronquer(roulis, k);
                taille = Tronquer(taille, k);
                break;
            default:
                cote = 0;
                hauteur = 0;
                avant = 0;
                tangage = 0;
                roulis = 0;
                taille = 0;
                lacet = Tronquer(lacet, k);
                break;
        }

        CosmeticPlacement candidat;
        string erreur;
        if (!CosmeticPlacement.TryCreate(
                cote,
                hauteur,
                avant,
                tangage,
                lacet,
                roulis,
                taille,
                out candidat,
                out erreur))
        {
            return CosmeticPlacement.Defaut;
        }

        return candidat;
    }

    static int Tronquer(int v, float k)
    {
        float brut = v * k;
        int arrondi = Mathf.RoundToInt(brut);
        // This rounds only when the product is within 0.001 of an integer, which absorbs float
        // noise; otherwise it truncates toward zero. For example, 7×0.5 = 3.5 gives 3, −7×0.5
        // gives −3, and 10×0.3 = 2.9999… gives 3.
        return Mathf.Abs(brut - arrondi) < 0.001f ? arrondi : (int)brut;
    }

    /// <summary>
    /// Le bas avant de la coiffe passe sous le plancher des yeux.
    /// </summary>
    static bool SousLePlancher(TraceDeChapeau trace, float plancher)
    {
        return trace.avantMesure && trace.basAvant < plancher - 0.00001f;
    }

    /// <summary>
    /// Test d'hors-zone posé : passée sous le plancher, flottante au-delà de la tolérance ou
    /// hors calotte.
    /// </summary>
    static bool PoseHorsZone(TraceDeChapeau trace, float plancher)
    {
        return SousLePlancher(trace, plancher) || trace.flotte || trace.horsCalotte;
    }

    static IEnumerator<bool> AppliquerAuChapeauPasAPas(
        CosmeticPlacementPiece piece,
        CosmeticPlacementContexte contexte,
        CosmeticPlacement placement,
        ResultatDePlacement resultat)
    {
        // The result stays false on every early exit; only a pose that passes the checks sets it
        // to true.
        resultat.pose = false;

        CosmeticAnchors anchors = contexte.anchors;
        Transform vertical = contexte.Vertical;
        CosmeticPlacementFrame repere = RepereDuPorteur(vertical, anchors);
        Crane crane = CraneDe(anchors, vertical);
        if (anchors == null || anchors.hatTop == null || !repere.Valide || !crane.valide
            || !AssurerLaSilhouette(piece))
        {
            if (PlacementLog != null)
            {
                Journaliser("chapeau " + piece.instance.name + " : placement " + placement + " NON appliqué"
                    + " (crâne, repère ou géométrie de pièce indisponible) — pose par défaut gardée");
            }

            yield break;
        }

        float plancher = PlancherDesYeux(piece, anchors, crane, repere, contexte.visage);
        if (float.IsNaN(piece.pivotLateralDefaut))
        {
            MesurerLePivotParDefaut(piece, crane);
        }

        float facteurDeCoiffe = CosmeticHatCrown.FacteurDuChapeauPose(piece, anchors);
        CosmeticAttach.PoseDeChapeau voulue = CosmeticAttach.PoseDeChapeau.De(placement, facteurDeCoiffe);
        // This yields before the first pose so the costly posing work is spread over separate
        // steps of the enumerator.
        yield return true;
        CosmeticAttach.TraceDeChapeau trace = PoserLeChapeau(
            piece, contexte, repere, crane, voulue, plancher);

        CosmeticPlacement effectif = placement;
        string garde = "aucune";
        if (PoseHorsZone(trace, plancher))
        {
            // The steps run in TempsDeLaGardeDansLOrdre order and stop at the first one that
            // brings the pose back in zone. Each step starts again from the requested placement,
            // not from the previous step's result.
            for (int i = 0; i < TempsDeLaGardeDansLOrdre.Length && PoseHorsZone(trace, plancher); i++)
            {
                TempsDeLaGarde temps = TempsDeLaGardeDansLOrdre[i];
                if (temps != TempsDeLaGarde.Orientation
                    && Attenuer(placement, 0f, temps) == Attenuer(placement, 1f, temps))
                {
                    continue;
                }

                // L'atténuation rejoue la pose à un placement réduit ; on n'en conserve que l'état final.
                CosmeticAttach.Attenuation attenuation = new CosmeticAttach.Attenuation();
                IEnumerator<bool> pas = AttenuerJusquAuPlancherPasAPas(
                    piece, contexte, repere, crane, placement, plancher, temps, attenuation);
                while (pas.MoveNext())
                {
                    yield return true;
                }

                effectif = attenuation.effectif;
                trace = attenuation.trace;
                if (PlacementLog != null)
                {
                    garde = "atténuation (" + temps + ") ×" + F(attenuation.k) + " → " + effectif;
                }
            }

            if (PoseHorsZone(trace, plancher))
            {
                // Même atténuée, la pose reste hors zone : la coiffe revient à la pose par défaut.
                piece.Restaurer();
                if (PlacementLog != null)
                {
                    Journaliser("chapeau " + piece.instance.name + " : placement " + placement.ToString()
                        + " NON appliqué (même atténué, l'avant passe sous le plancher des yeux)"
                        + " — pose par défaut gardée");
                }

                yield break;
            }
        }

        // Only the placement actually kept, possibly attenuated, is stored and used for the log
        // values.
        piece.applique = effectif;
        voulue = CosmeticAttach.PoseDeChapeau.De(effectif, facteurDeCoiffe);
        if (PlacementLog != null)
        {
            Journaliser(
                "chapeau " + piece.instance.name + " : placement " + placement + " — relevé de rotation "
                + F(trace.releve) + " u, assise " + F(trace.assise) + " u (" + NomDeSource(trace.source)
                + "), relevé rendu " + F(trace.rendu) + " u, glissement x/z "
                + F(voulue.glisseX) + "°/" + F(voulue.glisseZ) + "° (profondeur de contact apex "
                + F(trace.profondeurApex) + " u, correction au siège " + F(trace.correction)
                + " u, reposée au corps réel "
                + F(trace.reposeeAuSiege) + " u), remise au contact " + F(trace.contact)
                + " u, hauteur " + F(trace.decalage) + " u, réassis " + F(trace.releveDeGarde)
                + " u, vide de garde " + F(trace.videDeGarde)
                + " u, traversée d'aujourd'hui " + F(trace.traverseeDAujourdhui)
                + " u, bas avant − plancher des yeux " + (trace.avantMesure ? F(trace.basAvant - plancher) : "n/a")
                + " u, écart au crâne " + F(trace.ecartFinal) + " u (contact " + F(trace.ecartPermis)
                + " u), pivot à "
                + F(trace.pivotLateral) + " u de l'axe (calotte "
                + F(trace.borneDeCalotte) + " u), garde : " + garde);
        }

        resultat.pose = true;
        yield break;
    }

    /// <summary>
    /// L'axe propre du chapeau : le haut du repère pour une pièce redressée ou sans parent,
    /// l'axe de l'os porteur sinon.
    /// </summary>
    static Vector3 AxePropreDuChapeau(
        CosmeticPlacementPiece piece, Transform xf, CosmeticPlacementFrame repere)
    {
        // An upright or unparented piece uses the frame's up direction; otherwise it follows its
        // bone.
        if (piece.redresser || xf.parent == null)
        {
            return repere.haut;
        }

        return xf.parent.up;
    }

    /// <summary>
    /// Pose le chapeau sans l'atténuer et renvoie la trace de ses mesures : relevé après
    /// rotation, assise, glissement sur le crâne borné par <see cref="HatMaxTiltDeg"/>,
    /// remise au contact, hauteur demandée, relevé de garde sous le plancher des yeux,
    /// puis les tests de flottement et de calotte.
    /// </summary>
    static TraceDeChapeau PoserLeChapeau(
        CosmeticPlacementPiece piece,
        CosmeticPlacementContexte contexte,
        CosmeticPlacementFrame repere,
        Crane crane,
        PoseDeChapeau pose,
        float plancher,
        float releveMax = 0f)
    {
        CosmeticAttach.TraceDeChapeau sortie = new CosmeticAttach.TraceDeChapeau();

        CosmeticAnchors anchors = contexte.anchors;
        GameObject instance = piece.instance;
        Transform xf = instance.transform;
        Vector3[] points = piece.points;

        xf.localPosition = Vector3.zero;
        xf.localRotation = piece.rotationDeBase;
        xf.localScale = piece.echelleDeBase;

        if (piece.redresser)
        {
            UprightHatPiece(instance, anchors.hatTop, contexte.Vertical);
        }

        // Profondeur de contact avant la rotation.
        float profondeurApex;
        // The depth is taken before scale and rotation are applied, as the reference the rotated
        // hat must not go below.
        bool verite = TryProfondeurDeContact(crane, xf, points, repere.haut, out profondeurApex);

        xf.localScale = piece.echelleDeBase * pose.echelle;

        Vector3 axeH = AxePropreDuChapeau(piece, xf, repere);

        Quaternion rotationDuGlissement = CosmeticPlacementEnvelope.Rotation(
            pose.tangage, pose.lacet, pose.roulis, repere, axeH);
        xf.rotation = rotationDuGlissement * xf.rotation;

        // Le chapeau ne passe jamais sous sa profondeur de contact d'avant la rotation.
        float profondeurAvei;
        if (verite && TryProfondeurDeContact(crane, xf, points, repere.haut, out profondeurAvei)
            && profondeurAvei < profondeurApex)
        {
            // The hat is raised by the lost depth so the rotation cannot sink it into the skull.
            sortie.releve = profondeurApex - profondeurAvei;
            xf.position += repere.haut * sortie.releve;
        }

        float assise;
        HatSeatSource source;
        string erreur_assise;
        SeatHatPiece(
            anchors,
            instance,
            contexte.corps,
            contexte.repereDeSecours,
            false,
            out assise,
            out source,
            out erreur_assise,
            !piece.redresser);
        sortie.assise = assise;
        sortie.source = source;
        sortie.videDeGarde = source == CosmeticAttach.HatSeatSource.Perchee
            ? CosmeticAttach.VideDeGardePerche : 0f;
        sortie.assiseDAujourdhui = source == CosmeticAttach.HatSeatSource.Perchee
            ? CosmeticAttach.AssiseDAujourdhuiPerche
            : assise;

        // Une surface porteuse ou une assise perchée garde son relevé.
        float relevementRendu = (source == CosmeticAttach.HatSeatSource.SurfacePorteuse
                                 || source == CosmeticAttach.HatSeatSource.Perchee)
            ? 0f
            : sortie.releve - assise;
        if (relevementRendu > 0f)
        {
            xf.position -= repere.haut * relevementRendu;
            sortie.rendu = relevementRendu;
        }

        Vector3 axe = repere.haut;
        float glissement = 0f;

        if (Mathf.Abs(pose.glisseX) > 0.0001f || Mathf.Abs(pose.glisseZ) > 0.0001f)
        {
            bool contactReel = TryProfondeurDeContact(crane, xf, points, repere.haut, out sortie.profondeurApex);

            // Le niveau visé de l'axe propre, tourné du glissement, puis appuyé sur la
            // normale du crâne en ce point.
            Vector3 niveau = Quaternion.AngleAxis(pose.glisseZ, repere.droite)
                             * Quaternion.AngleAxis(-pose.glisseX, repere.avant) * repere.haut;
            Vector3 surface;
            Vector3 normaleLocale;
            SiegeParametrique(crane, niveau, out surface, out normaleLocale);
            Quaternion appui = Quaternion.FromToRotation(repere.haut, normaleLocale);

            float ecart = Vector3.Angle(repere.haut, normaleLocale);
            float extension = Vector3.Angle(repere.haut, niveau);
            glissement = extension;
            if (ecart > extension + 0.001f)
            {
                // The skull-normal lean is slerped down so it tilts no further than the requested
                // glide angle.
                appui = Quaternion.Slerp(Quaternion.identity, appui, extension / ecart);
            }

            // L'inclinaison de l'axe propre est bornée par HatMaxTiltDeg, par dichotomie.
            if (Vector3.Angle(appui * rotationDuGlissement * axeH, axeH) > CosmeticAttach.HatMaxTiltDeg)
            {
                Quaternion appuiComplet = appui;
                float admis = 0f;
                float refuse = 1f;
                // 8 halvings find the largest allowed fraction of the lean within 1/256 while
                // staying at or below HatMaxTiltDeg.
                for (int pas = 0; pas < 8; pas++)
                {
                    float milieu = 0.5f * (admis + refuse);
                    if (Vector3.Angle(Quaternion.Slerp(Quaternion.identity, appuiComplet, milieu)
                        * rotationDuGlissement * axeH, axeH) <= CosmeticAttach.HatMaxTiltDeg)
                    {
                        admis = milieu;
                    }
                    else
                    {
                        refuse = milieu;
                    }
                }

                appui = Quaternion.Slerp(Quaternion.identity, appuiComplet, admis);
            }

            axe = appui * repere.haut;
            // The hat is rotated about the skull apex and carried to the surface point, keeping
            // its offset from the apex.
            xf.position = surface + appui * (xf.position - crane.apex);
            xf.rotation = appui * xf.rotation;

            // Le centre est replacé le long de l'axe incliné pour retrouver la profondeur de
            // contact mesurée avant l'appui.
            if (contactReel)
            {
                float profondeurAppui;
                // The depth is re-measured along the tilted axis so the hat ends as deep as it was
                // before the lean.
                if (TryProfondeurDeContact(crane, xf, points, axe, out profondeurAppui))
                {
                    sortie.correction = profondeurAppui - sortie.profondeurApex;
                    xf.position -= axe * sortie.correction;
                }
            }

            // Assise perchée : le chapeau est reposé sur le corps réel.
            if (source == CosmeticAttach.HatSeatSource.Perchee && contexte.corps != null)
            {
                float traverseeAvantRecul;
                float faceFront;
                int echelonDuSerre;
                string raisonPerchee;
                if (TryAssisePerchee(anchors, instance, contexte.corps,
                    out traverseeAvantRecul, out faceFront, out echelonDuSerre, out raisonPerchee))
                {
                    CosmeticAttach.RimSeatMeasure frontieres = default(CosmeticAttach.RimSeatMeasure);
                    float basAvantCible;
                    if (traverseeAvantRecul > 0f && anchors.faceTopBelowHatApex > 0.0001f &&
                        TryBasAvant(xf, points, crane.centre, repere, out basAvantCible))
                    {
                        frontieres.faceGuardMeasured = true;
                        frontieres.frontBottomY = basAvantCible;
                        frontieres.faceTopY = Vector3.Dot(anchors.hatTop.position, repere.haut)
                            - anchors.faceTopBelowHatApex;
                    }

                    float relevementDeTraversee = piece.redresser
                        ? 0f
                        : Mathf.Min(0f, sortie.assiseDAujourdhui - sortie.assise);
                    // When the seat plus the guard gap exceeds hatFitRadius, the threshold shrinks
                    // by the seat.
                    float seuilDAssiseAujourdhui = sortie.assise + sortie.videDeGarde > anchors.hatFitRadius
                        ? anchors.hatFitRadius - sortie.assise
                        : anchors.hatFitRadius;
                    float assiseAusiege;
                    bool traverseeAlInterieurDuSiege;
                    string sensPerchee;
                    float assiseApplicableAuSiege = BornerLAssisePerchee(
                        relevementDeTraversee,
                        traverseeAvantRecul,
                        faceFront,
                        seuilDAssiseAujourdhui,
                        !piece.redresser, frontieres, out traverseeAlInterieurDuSiege, out assiseAusiege,
                        out sensPerchee);
                    // The guard gap is whatever part of the bounded seat could not be applied,
                    // never negative.
                    sortie.videDeGarde = Mathf.Max(0f, assiseAusiege - assiseApplicableAuSiege);
                    sortie.traverseeDAujourdhui = traverseeAlInterieurDuSiege
                        ? Mathf.Max(0f, relevementDeTraversee - assiseAusiege)
                        : 0f;

                    // The hat is lowered only by the applicable portion returned by
                    // BornerLAssisePerchee.
                    xf.position -= repere.haut * assiseApplicableAuSiege;
                    sortie.reposeeAuSiege = assiseApplicableAuSiege;
                }
            }
        }

        // A perched seat rests on the real body, not the ellipsoid, so it is exempt from contact
        // and float checks.
        bool auContact = source != HatSeatSource.Perchee;
        float ecartPermis = Mathf.Max(0f, EcartRadialParDefaut(piece, crane));
        Vector3 normaleCrane;
        float ecartAvei = EcartRadial(crane, xf, points, out normaleCrane);
        // Only a non-perched seat is pulled back toward the skull, for at most 4 steps. It stops
        // once the gap is within 0.0001 of the permitted gap.
        for (int pas = 0; auContact && pas < 4 && ecartAvei > ecartPermis + 0.0001f; pas++)
        {
            // Ramène l'écart mesuré vers l'écart permis le long de l'axe.
            float ecart0 = (ecartAvei - ecartPermis) / Mathf.Max(0.25f, Vector3.Dot(axe, normaleCrane));
            xf.position -= axe * ecart0;
            Vector3 normaleCranePublie;
            float ecartCorrige = EcartRadial(crane, xf, points, out normaleCranePublie);
            // A step is kept only if it reduces the gap, so the loop can never push the hat
            // further out or oscillate.
            if (ecartCorrige < ecartAvei - 0.00001f)
            {
                sortie.contact += ecart0;
                ecartAvei = ecartCorrige;
                normaleCrane = normaleCranePublie;
            }
            else
            {
                // Le pas n'apporte rien de plus : on repose le centre où il était.
                xf.position += axe * ecart0;
                break;
            }
        }

        sortie.ecartPermis = ecartPermis;

        CosmeticPlacementEnvelope enveloppe = CosmeticPlacementEnvelope.Chapeau;
        // A perched hat is moved straight up the frame; any other hat moves along its possibly
        // tilted axis.
        Vector3 pousseeVerticale = source == HatSeatSource.Perchee ? repere.haut : axe;
        if (pose.hauteur > 0f)
        {
            sortie.decalage = pose.hauteur * enveloppe.hauteur.max * anchors.hatFitRadius;
            xf.position += pousseeVerticale * sortie.decalage;
        }
        else if (pose.hauteur < 0f)
        {
            float basAvantInitial;
            float reculSousLesYeux = 0f;
            if (TryBasAvant(xf, points, crane.centre, repere, out basAvantInitial))
            {
                // The distance from the front bottom to the eye floor, converted into a move along
                // the push. The vertical component is floored at 0.2, so the move is at most 5
                // times the height gap.
                reculSousLesYeux = Mathf.Max(0f, basAvantInitial - plancher)
                    / Mathf.Max(0.2f, Vector3.Dot(pousseeVerticale, repere.haut));
            }

            float basEtendue;
            float hautEtendue;
            Etendue(xf, points, piece.sommetHaut, axe, out basEtendue, out hautEtendue);
            float hauteurMaximaleDeSinking = CosmeticAttach.HatPlayerSinkMaxFrac
                                           * Mathf.Max(0f, hautEtendue - basEtendue);
            // The sink is limited to the smaller of two amounts: the room above the eye floor, and
            // HatPlayerSinkMaxFrac of the piece's extent along its axis.
            sortie.decalage = pose.hauteur * -enveloppe.hauteur.min
                              * Mathf.Min(reculSousLesYeux, hauteurMaximaleDeSinking);
            xf.position += pousseeVerticale * sortie.decalage;
        }

        // Relevé de garde, borné par releveMax, quand le bas avant passe sous le plancher des yeux.
        sortie.avantMesure = TryBasAvant(xf, points, crane.centre, repere, out sortie.basAvant);
        // A releveMax of 0 (the default) disables this raise, so the plain pose reports the
        // unclamped front bottom.
        if (releveMax > 0f && SousLePlancher(sortie, plancher))
        {
            // The raise closes the gap to the floor along the push with the same 0.2 floor, but
            // never exceeds releveMax.
            sortie.releveDeGarde = Mathf.Min(
                (plancher - sortie.basAvant)
                    / Mathf.Max(0.2f, Vector3.Dot(pousseeVerticale, repere.haut)),
                releveMax);
            xf.position += pousseeVerticale * sortie.releveDeGarde;
            sortie.avantMesure = TryBasAvant(xf, points, crane.centre, repere, out sortie.basAvant);
        }

        sortie.ecartFinal = EcartRadial(crane, xf, points);

        // The float tolerance grows by any upward offset and guard raise already applied, so a
        // requested lift is not judged as floating.
        sortie.flotte = source != HatSeatSource.Perchee
            && sortie.ecartFinal > sortie.ecartPermis
            + Mathf.Max(0f, sortie.decalage) + sortie.releveDeGarde
            + CosmeticAttach.HatFloatSlackFrac * anchors.hatFitRadius;

        // Position du pivot dans le repère du crâne, comparée à la borne de la calotte.
        Vector3 localApex = Quaternion.Inverse(crane.rotation) * (xf.position - crane.centre);
        // This is the pivot's distance from the skull's vertical axis in the skull frame. The
        // height component is ignored.
        sortie.pivotLateral = new Vector2(localApex.x, localApex.z).magnitude;
        sortie.borneDeCalotte = CosmeticAttach.BorneDeLaCalotte(
            piece, crane, glissement, pose.echelle,
            Mathf.Max(0f, -sortie.decalage), anchors.hatFitRadius);
        sortie.horsCalotte = sortie.pivotLateral > sortie.borneDeCalotte;
        return sortie;
    }

    /// <summary>
    /// Distance latérale maximale admise du pivot à l'axe du crâne : celle de la pose par défaut,
    /// élargie selon le glissement, plus la tolérance <see cref="HatCalotteSlackFrac"/> ; infinie
    /// tant que la pose par défaut n'est pas mesurée.
    /// </summary>
    static float BorneDeLaCalotte(
        CosmeticPlacementPiece piece, Crane crane, float glissement,
        float echelle, float enfoncement, float hatFitRadius)
    {
        // With no default measurement there is no cap, so the calotte test never fails.
        if (float.IsNaN(piece.pivotLateralDefaut))
        {
            return Mathf.Infinity;
        }

        float inclinaison = Mathf.Sin(Mathf.Abs(glissement) * Mathf.Deg2Rad);
        // The bound widens with the sine of the glide angle times the larger horizontal radius
        // plus the scaled default depth and any sink. For example, a 30° glide with a radius of 1
        // and nothing else adds 0.5.
        return piece.pivotLateralDefaut
               + (Mathf.Max(crane.rayons.x, crane.rayons.z) + Mathf.Abs(piece.pivotProfondeurDefaut) * echelle
                  + enfoncement) * inclinaison
               + CosmeticAttach.HatCalotteSlackFrac * hatFitRadius;
    }

    /// <summary>
    /// Position du pivot de la pièce dans sa pose par défaut, dans le repère du crâne.
    /// </summary>
    static void MesurerLePivotParDefaut(CosmeticPlacementPiece piece, Crane crane)
    {
        Transform xf = piece.instance.transform;
        Vector3 localPosition = xf.localPosition;
        Quaternion localRotation = xf.localRotation;
        Vector3 echelleLocale = xf.localScale;

        // The pose is temporarily reset to the default to measure it, then the caller's transform
        // is put back unchanged.
        piece.Restaurer();
        Vector3 localApex = Quaternion.Inverse(crane.rotation) * (xf.position - crane.centre);
        piece.pivotLateralDefaut = new Vector2(localApex.x, localApex.z).magnitude;
        // This is the depth of the pivot below the skull top along the skull's y radius.
        piece.pivotProfondeurDefaut = crane.rayons.y - localApex.y;

        xf.localPosition = localPosition;
        xf.localRotation = localRotation;
        xf.localScale = echelleLocale;
    }

    /// <summary>
    /// Plus petit écart signé entre les points de la pièce et l'ellipsoïde du crâne :
    /// positif si tous sont à l'extérieur, négatif s'il en reste à l'intérieur.
    /// </summary>
    static float EcartRadial(Crane crane, Transform piece, Vector3[] pointsLocaux)
    {
        Vector3 normale;
        return EcartRadial(crane, piece, pointsLocaux, out normale);
    }

    /// <summary>
    /// Renvoie aussi la normale sortante du crâne au point le plus proche ; le haut du crâne
    /// si le gradient y est nul.
    /// </summary>
    static float EcartRadial(
        Crane crane, Transform piece, Vector3[] pointsLocaux, out Vector3 normale)
    {
        float ecart = float.MaxValue;
        Vector3 pointLePlusProche = Vector3.up;

        Quaternion rotationInverse = Quaternion.Inverse(crane.rotation);
        Matrix4x4 matrice = piece.localToWorldMatrix;
        for (int i = 0; i < pointsLocaux.Length; i++)
        {
            Vector3 centreLocal = rotationInverse * (matrice.MultiplyPoint3x4(pointsLocaux[i]) - crane.centre);
            float e = DistanceALEllipsoide(centreLocal, crane.rayons);

            if (e < ecart)
            {
                ecart = e;
                pointLePlusProche = centreLocal;
            }
        }

        Vector3 foyer = crane.rayons;
        Vector3 gradient = new Vector3(
            pointLePlusProche.x / (foyer.x * foyer.x),
            pointLePlusProche.y / (foyer.y * foyer.y),
            pointLePlusProche.z / (foyer.z * foyer.z));
        // At the skull centre the gradient vanishes, so the skull's up direction stands in as the
        // normal.
        normale = gradient.sqrMagnitude > 1e-12f
            ? (crane.rotation * gradient).normalized
            : crane.rotation * Vector3.up;

        // An empty point set yields 0 rather than float.MaxValue.
        return ecart < float.MaxValue ? ecart : 0f;
    }

    /// <summary>
    /// Écart signé approché au crâne ellipsoïdal : la valeur implicite divisée par la norme de
    /// son gradient.
    /// </summary>
    public static float DistanceALEllipsoide(Vector3 q, Vector3 rayons)
    {
        Vector3 qnorm = new Vector3(q.x / rayons.x, q.y / rayons.y, q.z / rayons.z);
        float magnitudeQNorm = qnorm.magnitude;
        // Near the centre the normalized point has no direction, so a fixed depth is returned
        // instead.
        if (magnitudeQNorm < CosmeticAttach.BruitDeLaBorneEpaisse)
        {
            // Au centre du crâne, l'écart est le plus petit rayon, en négatif.
            return -Mathf.Min(rayons.x, Mathf.Min(rayons.y, rayons.z));
        }

        Vector3 gradient = new Vector3(
            qnorm.x / rayons.x,
            qnorm.y / rayons.y,
            qnorm.z / rayons.z) / magnitudeQNorm;

        // The implicit value |q/r| − 1 is divided by its gradient's length, which is exact on a
        // sphere. For radius 2 and a point at distance 3 this gives (1.5 − 1)/0.5 = 1.
        return (magnitudeQNorm - 1f) / Mathf.Max(CosmeticAttach.BruitDeLaBorneEpaisse, gradient.magnitude);
    }

    /// <summary>
    /// Écart au crâne de la pose par défaut, mesuré une fois en replantant la pièce à sa pose
    /// par défaut, puis en restaurant sa transformée.
    /// </summary>
    static float EcartRadialParDefaut(CosmeticPlacementPiece piece, Crane crane)
    {
        if (!float.IsNaN(piece.ecartDefaut))
        {
            return piece.ecartDefaut;
        }

        Transform xf = piece.instance.transform;
        Vector3 localPosition = xf.localPosition;
        Quaternion localRotation = xf.localRotation;
        Vector3 echelleLocale = xf.localScale;

        piece.Restaurer();
        piece.ecartDefaut = EcartRadial(crane, xf, piece.points);

        xf.localPosition = localPosition;
        xf.localRotation = localRotation;
        xf.localScale = echelleLocale;

        return piece.ecartDefaut;
    }

    /// <summary>
    /// Point de l'enveloppe ellipsoïdale le long de la direction locale et sa normale sortante.
    /// </summary>
    static void SiegeParametrique(Crane crane, Vector3 direction, out Vector3 siege, out Vector3 normale)
    {
        // The direction is normalized in skull space, so the seat lies on the ellipsoid by the
        // parametric mapping. This is not the exact ray hit.
        Vector3 local = (Quaternion.Inverse(crane.rotation) * direction).normalized;
        Vector3 rayons = crane.rayons;
        siege = crane.centre + crane.rotation * new Vector3(
            rayons.x * local.x,
            rayons.y * local.y,
            rayons.z * local.z);
        normale = (crane.rotation * new Vector3(local.x / rayons.x, local.y / rayons.y, local.z / rayons.z))
            .normalized;
    }

    /// <summary>
    /// Hauteur du plancher des yeux le long du haut du repère : la ligne des yeux plus la marge
    /// <see cref="HatEyeFloorFrac"/> et le relèvement des yeux, bornée par la marge avant de la
    /// pose par défaut ; le centre du crâne sans ancre de visage.
    /// </summary>
    static float PlancherDesYeux(
        CosmeticPlacementPiece piece,
        CosmeticAnchors anchors,
        Crane crane,
        CosmeticPlacementFrame repere,
        CreatureFaceController visage)
    {
        if (anchors == null || anchors.faceFront == null)
        {
            return Vector3.Dot(crane.centre, repere.haut);
        }

        float ligneDesYeux = Vector3.Dot(anchors.faceFront.position, repere.haut);

        // Positive infinity marks the margin as not yet measured; MaxValue from the measurement
        // means no front point.
        if (float.IsPositiveInfinity(piece.margeAvantDefaut))
        {
            piece.margeAvantDefaut = MesurerLaMargeAvantParDefaut(
                piece, crane, repere, ligneDesYeux);
        }

        // The eye margin plus the eye lift is capped by the default pose's own front margin, so
        // the default pose never falls under its floor.
        return ligneDesYeux
               + Mathf.Min(CosmeticAttach.HatEyeFloorFrac * anchors.faceFitRadius
                               + RelevementDesYeuxReglesLeLongDe(visage, repere.haut),
                           piece.margeAvantDefaut);
    }

    /// <summary>
    /// Relèvement des yeux le long de <paramref name="haut"/>, mesuré sur le patch du visage
    /// entre leurs pivots et leurs positions décalées. Zéro sans contrôleur de visage.
    /// </summary>
    static float RelevementDesYeuxReglesLeLongDe(
        CreatureFaceController visage, Vector3 haut)
    {
        Vector2 decalageGauche;
        Vector2 decalageDroit;
        Vector2 pivotGauche;
        Vector2 pivotDroit;
        if (visage == null
            || !visage.DecalagesDesYeux(out decalageGauche, out decalageDroit)
            || !visage.PivotsDesYeux(out pivotGauche, out pivotDroit))
        {
            return 0f;
        }

        Vector2[] uv =
        {
            pivotGauche,
            pivotDroit,
            pivotGauche + decalageGauche,
            pivotDroit + decalageDroit,
        };
        Vector3[] patch = new Vector3[4];
        if (!visage.TryPointsDuPatchMonde(uv, patch))
        {
            return 0f;
        }

        // The larger lift of the two eyes decides the floor.
        return Mathf.Max(
            Vector3.Dot(patch[2] - patch[0], haut),
            Vector3.Dot(patch[3] - patch[1], haut));
    }

    /// <summary>
    /// Marge du bas avant de la pose par défaut au-dessus de la ligne des yeux ;
    /// <see cref="float.MaxValue"/> si aucun point n'est à l'avant.
    /// </summary>
    static float MesurerLaMargeAvantParDefaut(
        CosmeticPlacementPiece piece, Crane crane, CosmeticPlacementFrame repere, float ligneDesYeux)
    {
        Transform xf = piece.instance.transform;
        Vector3 localPosition = xf.localPosition;
        Quaternion localRotation = xf.localRotation;
        Vector3 echelleLocale = xf.localScale;

        piece.Restaurer();
        float basAvant;
        float marge = TryBasAvant(xf, piece.points, crane.centre, repere, out basAvant)
            ? basAvant - ligneDesYeux
            : float.MaxValue;

        xf.localPosition = localPosition;
        xf.localRotation = localRotation;
        xf.localScale = echelleLocale;

        return marge;
    }

    internal static bool YeuxDeplaces(CreatureFaceController visage)
    {
        Vector4 yeux;
        return DecalagesDesYeux(visage, out yeux);
    }

    internal static bool DecalagesDesYeux(CreatureFaceController visage, out Vector4 yeux)
    {
        yeux = Vector4.zero;
        Vector2 decalageGauche;
        Vector2 decalageDroit;
        if (visage == null || !visage.DecalagesDesYeux(out decalageGauche, out decalageDroit))
        {
            return false;
        }

        yeux = new Vector4(decalageGauche.x, decalageGauche.y, decalageDroit.x, decalageDroit.y);
        return true;
    }

    /// <summary>
    /// Droite du visage : le repère mesuré de la pièce s'il existe, la droite de l'ancre
    /// <c>faceFront</c> sinon ; nulle sans ancre.
    /// </summary>
    static Vector3 DroiteDuVisage(CosmeticPlacementPiece piece, CosmeticPlacementContexte contexte)
    {
        Transform visage = (contexte.anchors != null) ? contexte.anchors.faceFront : null;
        if (visage == null)
        {
            return Vector3.zero;
        }

        // The measured face right from the piece is preferred when present; otherwise the anchor's
        // own right axis is used.
        return piece.repereDeVisage
            ? visage.TransformDirection(piece.visageDroiteL).normalized
            : visage.right.normalized;
    }
}
