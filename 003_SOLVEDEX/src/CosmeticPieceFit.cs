using UnityEngine;

/// <summary>
/// Les décisions du montage. Elles se prennent depuis les données du manifeste,
/// avant toute transformation de sommet : quel pivot, quel rayon, quelle
/// charnière, quel côté pour le verre.
///
/// CosmeticPieceGeometry exécute ; ce fichier décide. Le manifeste déclare.
/// La mesure sur le mesh sert de repli et de contrôle, et les écarts se
/// signalent au journal.
/// </summary>
public static class CosmeticPieceFit
{
    public const string TypeHat = "hat";
    public const string TypeGlasses = "glasses";
    public const string TypeBoots = "boots";

    /// <summary>Tolérance d'accord sur une dimension décisive, en fraction de la
    /// plus grande des deux. Au-delà, on le signale sans changer la
    /// décision.</summary>
    public const float EcartDeRayonSignale = 0.25f;

    /// <summary>Tolérance sur l'écart entre la charnière du manifeste et celle
    /// re-mesurée sur le mesh, en fraction de la profondeur de la pièce.</summary>
    public const float EcartDeCharniereSignale = 0.15f;

    /// <summary>Demi-largeur des bandes de coupe de l'anneau, en fraction du
    /// rayon naturel.</summary>
    public const float BandeDeCoupeDAnneau = 0.15f;

    /// <summary>Sommets minimum pour qu'une coupe compte. En dessous, la coupe
    /// verticale abandonne la mesure avec un Debug.LogWarning, et la coupe
    /// horizontale retombe sur la verticale.</summary>
    public const int SommetsMinimumParCoupe = 8;

    /// <summary>Bande morte du test de côté du verre d'un monocle
    /// (ControlerLeCoteDuVerre). En dessous, il n'y a pas de côté à
    /// comparer.</summary>
    public const float BandeMorteDuCoteDuVerre = 0.01f;

    /// <summary>Ce que la source impose à la géométrie, lu du manifeste.</summary>
    public sealed class SourceDeFit
    {
        public string slug = string.Empty;
        public string pieceType = TypeHat;
        public string forme = CosmeticPieceInfo.FormeStandard;
        public string lensSide = CosmeticPieceInfo.LensSideCentre;
        /// <summary>+x du wearer dans le repère du manifeste ; converti par
        /// LensCenterXDuMesh.</summary>
        public float lensCenterX;
        public bool aUneCharniere;
        public float hingeDepth;
        public float armLength;
        /// <summary>Dimension naturelle déclarée. 0 = sans objet ou absente du
        /// manifeste.</summary>
        public float naturalRadiusDeclare;
        public string tagDeJournal = "[CosmeticPieceFit]";
    }

    /// <summary>Le repère du mesh stocke x négaté : c'est le miroir de repère
    /// de l'import glTF.</summary>
    public static float LensCenterXDuMesh(float lensCenterXDuManifeste)
    {
        // Mirror of the glTF import frame: a declared 0.3 becomes -0.3 in the mesh.
        return -lensCenterXDuManifeste;
    }

    /// <summary>Ce que la source dit de la forme de surface, commun aux trois
    /// types. Une valeur vide reste à sa valeur neutre.</summary>
    public static CosmeticPieceGeometry.FormeInfo FormeDepuis(SourceDeFit source)
    {
        CosmeticPieceGeometry.FormeInfo formeInfo = new CosmeticPieceGeometry.FormeInfo();
        if (source == null)
            return formeInfo;
        if (!string.IsNullOrEmpty(source.forme))
            formeInfo.forme = source.forme;
        if (!string.IsNullOrEmpty(source.lensSide))
            formeInfo.lensSide = source.lensSide;
        // Always converted, even for a centred lens, so formeInfo.lensCenterX is always in mesh
        // frame.
        formeInfo.lensCenterX = LensCenterXDuMesh(source.lensCenterX);
        return formeInfo;
    }

    /// <summary>Résultat de la phase « ce qu'il faut avant la première
    /// transformation de sommet ».</summary>
    public struct FitResolu
    {
        /// <summary>L'origine de la pièce, retirée des sommets avant toute
        /// transformation.</summary>
        public Vector3 pivot;
        public float naturalRadius;
        public bool hasHinge;
        public float hingeZ;
        public float armLength;
        public CosmeticPieceGeometry.FormeInfo formeInfo;
        /// <summary>« manifeste » / « mesurée (manifeste sans charnière) » —
        /// pour le journal du montage, qui doit dire quelle source a
        /// commandé.</summary>
        public string sourceDeLaCharniere;
    }

    /// <summary>Chapeau : le pivot est au centre de la base des bounds.</summary>
    public static FitResolu ResoudreChapeau(SourceDeFit source, Bounds b)
    {
        // The pivot sits on the bottom face, so the piece rests on y = 0 after the shift; a 0.4 ×
        // 0.3 footprint gives a natural radius of 0.2.
        return new FitResolu
        {
            pivot = new Vector3(b.center.x, b.min.y, b.center.z),
            naturalRadius = Mathf.Max(b.size.x, b.size.z) * 0.5f,
            formeInfo = FormeDepuis(source),
            sourceDeLaCharniere = string.Empty
        };
    }

    /// <summary>Botte : ancrée au sol, au centre de la base des bounds.</summary>
    public static FitResolu ResoudreBotte(SourceDeFit source, Bounds b)
    {
        return new FitResolu
        {
            pivot = new Vector3(b.center.x, b.min.y, b.center.z),
            naturalRadius = Mathf.Max(b.size.x, b.size.z) * 0.5f,
            formeInfo = FormeDepuis(source),
            sourceDeLaCharniere = string.Empty
        };
    }

    /// <summary>Lunettes : centrées sur les bounds. La charnière est lue du
    /// manifeste, ou mesurée sur le mesh en repli. Pour un monocle, le côté du
    /// verre est contrôlé, puis le rayon d'anneau est mesuré.</summary>
    public static FitResolu ResoudreLunettes(
        SourceDeFit source, Mesh meshEnEspaceRacine, Bounds b)
    {
        // For glasses the radius is half the width only: a 0.14 wide frame gives 0.07.
        FitResolu fit = new FitResolu
        {
            pivot = b.center,
            naturalRadius = b.size.x * 0.5f,
            formeInfo = FormeDepuis(source),
            hasHinge = true
        };

        // Runs first so the hinge is known whether or not the lens checks apply.
        ResoudreLaCharniere(
            source, meshEnEspaceRacine, b, fit.pivot.z,
            out fit.hingeZ, out fit.armLength, out fit.sourceDeLaCharniere);

        // Le côté du verre est contrôlé avant la mesure du rayon.
        ControlerLeCoteDuVerre(
            source, fit.formeInfo, meshEnEspaceRacine, fit.pivot, fit.naturalRadius);

        // Le rayon d'anneau : min(coupe verticale, coupe horizontale).
        fit.formeInfo.monocleLensRadius = MesurerLeRayonDAnneau(
            source, fit.formeInfo, meshEnEspaceRacine, fit.pivot, fit.naturalRadius);
        return fit;
    }

    /// <summary>Charnière : le manifeste décide. La mesure sur le mesh sert de
    /// repli quand le manifeste n'en déclare pas, et de contrôle sinon. L'écart
    /// se signale sans changer la décision.</summary>
    public static void ResoudreLaCharniere(
        SourceDeFit source,
        Mesh meshEnEspaceRacine, Bounds b, float pivotZ,
        out float hingeZ, out float armLength, out string sourceDeLaCharniere)
    {
        CosmeticPieceGeometry.HingeMeasure hingeMesuree =
            CosmeticPieceGeometry.MeasureHinge(meshEnEspaceRacine);
        // Made relative to the pivot so the measured value is comparable with the manifest one.
        float hingeZMesuree = hingeMesuree.hingeZ - pivotZ;

        if (source == null || !source.aUneCharniere)
        {
            hingeZ = hingeZMesuree;
            armLength = hingeMesuree.armLength;
            sourceDeLaCharniere = "mesurée (manifeste sans charnière)";
            return;
        }

        // The declared depth is also shifted by the pivot, so both hinges share the same origin.
        hingeZ = source.hingeDepth - pivotZ;
        armLength = Mathf.Max(0f, source.armLength);
        sourceDeLaCharniere = "manifeste";

        // Floored at 0.001 so a flat piece never yields a zero tolerance; a depth of 0.2 warns
        // beyond 0.03.
        float profondeur = Mathf.Max(0.001f, b.size.z);
        if (Mathf.Abs(hingeZ - hingeZMesuree) > EcartDeCharniereSignale * profondeur)
            Debug.LogWarning(
                source.tagDeJournal + " '" + source.slug + "' : charnière du manifeste z=" +
                hingeZ.ToString("F3") + " u contre z=" + hingeZMesuree.ToString("F3") +
                " u re-mesurée sur le mesh (> " +
                (EcartDeCharniereSignale * 100f).ToString("F0") + " % de la profondeur " +
                profondeur.ToString("F3") + " u) — GLB et manifeste désynchronisés, ou convention " +
                "d'orientation divergente. Le montage utilise le MANIFESTE ; vérifier le " +
                "package côté pipeline.");
    }

    /// <summary>Rayon de l'anneau d'un monocle, mesuré sur le mesh autour du
    /// centre du verre. C'est le minimum d'une coupe verticale et d'une coupe
    /// horizontale. Retourne 0 si la pièce n'est pas un monocle, ou si la coupe
    /// verticale manque de sommets. Un écart de plus de EcartDeRayonSignale
    /// entre les deux coupes se signale par un Debug.LogWarning.</summary>
    public static float MesurerLeRayonDAnneau(
        SourceDeFit source, CosmeticPieceGeometry.FormeInfo formeInfo,
        Mesh meshEnEspaceRacine, Vector3 pivot, float naturalRadius)
    {
        if (source == null || formeInfo == null)
            return 0f;
        if (source.forme != CosmeticPieceInfo.FormeMonocle || naturalRadius <= 0.0001f)
            return 0f;
        // Vertices are taken as they are, so the mesh must already be in root space.
        Vector3[] sommets = meshEnEspaceRacine.vertices;

        // Bandes de coupe centrées sur le verre, proportionnelles au rayon naturel.
        float xCentreDuVerre = pivot.x + formeInfo.lensCenterX * naturalRadius;
        float demiLargeurVerre = BandeDeCoupeDAnneau * naturalRadius;

        // Coupe verticale : aplomb du centre du verre, étendue en Y.
        float yMin = float.MaxValue;
        float yMax = float.MinValue;
        int sommetsVerticale = 0;
        for (int i = 0; i < sommets.Length; i++)
        {
            if (Mathf.Abs(sommets[i].x - xCentreDuVerre) > demiLargeurVerre)
                continue;
            sommetsVerticale += 1;
            if (sommets[i].y < yMin) yMin = sommets[i].y;
            if (sommets[i].y > yMax) yMax = sommets[i].y;
        }
        // The count check also guards yMin/yMax, which are still at their sentinels when no vertex
        // matched.
        if (sommetsVerticale < SommetsMinimumParCoupe)
        {
            Debug.LogWarning(
                source.tagDeJournal + " '" + source.slug + "' (monocle) : " +
                sommetsVerticale.ToString() + " sommet(s) à l'aplomb du centre du verre — rayon d'anneau NON mesuré, le montage retombe sur l'échelle des lunettes (l'anneau sera trop grand).");
            return 0f;
        }
        float rayonVertical = 0.5f * (yMax - yMin);

        // Coupe horizontale : à mi-hauteur de la coupe verticale, étendue en X.
        float centreY = 0.5f * (yMax + yMin);
        float xMin = float.MaxValue;
        float xMax = float.MinValue;
        int sommetsHorizontale = 0;
        for (int i = 0; i < sommets.Length; i++)
        {
            if (Mathf.Abs(sommets[i].y - centreY) > demiLargeurVerre)
                continue;
            sommetsHorizontale += 1;
            if (sommets[i].x < xMin) xMin = sommets[i].x;
            if (sommets[i].x > xMax) xMax = sommets[i].x;
        }
        // Too few vertices here falls back to the vertical cut, so the minimum is then the
        // vertical radius.
        float rayonHorizontal = sommetsHorizontale >= SommetsMinimumParCoupe
            ? 0.5f * (xMax - xMin) : rayonVertical;

        float rayonDAnneau = Mathf.Min(rayonVertical, rayonHorizontal);
        float rayonLePlusGrand = Mathf.Max(rayonVertical, rayonHorizontal);

        string message = source.tagDeJournal + " '" + source.slug + "' (monocle) : rayon d'anneau " +
            rayonDAnneau.ToString("F4") + " u — coupe verticale " + rayonVertical.ToString("F4") +
            " u (" + sommetsVerticale.ToString() + " sommets), coupe horizontale " +
            rayonHorizontal.ToString("F4") + " u (" + sommetsHorizontale.ToString() +
            " sommets), le MINIMUM retenu ; contre rayon naturel " + naturalRadius.ToString("F4") +
            " u. C'est le rayon d'ANNEAU qui dimensionne un monocle au montage.";
        // Warns past 25 %: cuts of 0.02 and 0.03 differ by 0.01, above 0.25 × 0.03 = 0.0075.
        if (rayonLePlusGrand > 0.0001f &&
            rayonLePlusGrand - rayonDAnneau > EcartDeRayonSignale * rayonLePlusGrand)
        {
            Debug.LogWarning(message +
                " ⚠\uFE0F Les deux coupes divergent de plus de 25 % : cette pièce n'est pas l'anneau que sa forme annonce (ruban traversant, deux verres, monture pleine ?). La plus petite est retenue, mais la taille est à vérifier à l'œil.");
            return rayonDAnneau;
        }
        Debug.Log(message);
        return rayonDAnneau;
    }

    /// <summary>Contrôle du côté du verre d'un monocle. Le lens_center_x
    /// déclaré, converti au repère du mesh, est comparé au centroïde de la
    /// moitié haute du mesh. Des signes opposés se signalent ; rien n'est
    /// changé.</summary>
    public static void ControlerLeCoteDuVerre(
        SourceDeFit source, CosmeticPieceGeometry.FormeInfo formeInfo,
        Mesh meshEnEspaceRacine, Vector3 pivot, float naturalRadius)
    {
        if (source == null || formeInfo == null || meshEnEspaceRacine == null)
            return;
        if (source.forme != CosmeticPieceInfo.FormeMonocle || naturalRadius <= 0.0001f)
            return;

        Vector3[] sommets = meshEnEspaceRacine.vertices;
        Bounds bMesh = meshEnEspaceRacine.bounds;
        // Summed in double to keep precision over many vertices.
        double somme = 0d;
        int n = 0;
        for (int i = 0; i < sommets.Length; i++)
        {
            // Only the upper half of the mesh bounds counts, which is where the lens is looked
            // for.
            if (sommets[i].y < bMesh.center.y)
                continue;
            somme += sommets[i].x;
            n += 1;
        }
        if (n == 0)
            return;
        // Expressed as a fraction of the natural radius, in the same unit as
        // formeInfo.lensCenterX.
        float x = (float)(somme / n - pivot.x) / naturalRadius;
        // Both values must clear the dead band because Mathf.Sign(0) returns +1 and would make a
        // centred value look signed.
        bool divergent = Mathf.Abs(x) > BandeMorteDuCoteDuVerre
            && Mathf.Abs(formeInfo.lensCenterX) > BandeMorteDuCoteDuVerre
            && Mathf.Sign(x) != Mathf.Sign(formeInfo.lensCenterX);
        string message = source.tagDeJournal + " '" + source.slug +
            "' (monocle) : lens_center_x du manifeste " + source.lensCenterX.ToString("F4") +
            " (repère pipeline) -> " + formeInfo.lensCenterX.ToString("F4") +
            " (repère prefab, x négativé à l'import glTF) ; re-mesuré sur la moitié haute du mesh : " +
            x.ToString("F4") + " (" + n.ToString() + " sommets).";
        if (divergent)
            Debug.LogWarning(message +
                " ⚠️ SIGNES OPPOSÉS — la convention de repère a bougé entre la pipeline et l'import Unity : le verre se poserait du mauvais côté de son pivot. Vérifier LensCenterXDuMesh avant de croire la planche.");
        else
            Debug.Log(message + " Signes CONCORDANTS.");
    }

    /// <summary>Compare le rayon mesuré au natural_radius déclaré. Un déclaré
    /// nul (sans objet ou absent du manifeste) n'est pas comparé. L'écart se
    /// signale ; le montage garde la mesure.</summary>
    public static void ControlerLeRayonDeclare(SourceDeFit source, float rayonMesure)
    {
        // A declared value of 0.001 or less is treated as absent and nothing is compared.
        if (source == null || source.naturalRadiusDeclare <= 0.001f)
            return;
        float rayonDeclare = source.naturalRadiusDeclare;
        // Tolerance is 25 % of the larger value: measured 0.4 against declared 0.3 differs by
        // exactly 0.1 and is not reported.
        if (Mathf.Abs(rayonMesure - rayonDeclare) <=
            EcartDeRayonSignale * Mathf.Max(rayonMesure, rayonDeclare))
            return;
        Debug.LogWarning(source.tagDeJournal + " '" + source.slug +
            "' : rayon mesuré " + rayonMesure.ToString("F3") + " u contre natural_radius " +
            rayonDeclare.ToString("F3") + " u au manifeste (>25 % d'écart) — le montage " +
            "utilise la MESURE ; vérifier le package côté pipeline.");
    }
}
