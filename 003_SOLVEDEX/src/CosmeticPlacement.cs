using System;
using System.Collections.Generic;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Plage signée d'un axe du placement : ses deux bornes sont les valeurs
/// <i>physiques</i> retenues aux deux signes extrêmes du sélecteur normalisé.
/// </summary>
[Serializable]
public struct CosmeticPlacementAxis
{
    public float min;
    public float max;

    public CosmeticPlacementAxis(float min, float max)
    {
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// Valeur physique d'un sélecteur <c>t</c> ∈ [-1;1] : la borne basse au
    /// signe −, la borne haute au signe +.
    /// </summary>
    public float Valeur(float t)
    {
        t = Mathf.Clamp(t, -1f, 1f);
        // The sign of t picks the bound and the magnitude scales it. With bounds -25 and 25, t =
        // -0.5 gives 12.5 × -1 = -12.5 and t = 0.5 gives 12.5. At t = 0 the result is always 0, so
        // a bound that does not straddle zero still starts from 0.
        return t < 0f ? -t * min : t * max;
    }

    /// <summary>Facteur multiplicatif d'échelle depuis ces mêmes bornes.</summary>
    public float Multiplicateur(float t)
    {
        t = Mathf.Clamp(t, -1f, 1f);
        // Scale bounds are factors around 1. With bounds 0.8 and 1.3: t = -1 gives 0.8, t = 0
        // gives 1, and t = 1 gives 1.3.
        return t < 0f ? 1f + t * (1f - min) : 1f + t * (max - 1f);
    }
}

/// <summary>
/// Repère local de la tête : axe haut, avant et droite orthogonalisés et
/// normés. <c>droite</c> est le produit vectoriel du haut et de l'avant,
/// jamais l'X global du monde.
/// </summary>
public struct CosmeticPlacementFrame
{
    public Vector3 haut;
    public Vector3 avant;
    public Vector3 droite;

    /// <summary>Vrai si les trois axes forment un repère utilisable.</summary>
    public bool Valide
    {
        get
        {
            // A threshold of 0.5 on the squared length only separates normalised axes from the
            // zero vectors of a default frame.
            return haut.sqrMagnitude > 0.5f
                && avant.sqrMagnitude > 0.5f
                && droite.sqrMagnitude > 0.5f;
        }
    }

    /// <summary>
    /// Construit le repère à partir de l'axe haut et du devant brut :
    /// rend le devant orthogonal au haut (projection sur le plan). Echoue
    /// (invalide) si le haut est nul ou si le devant est colinéaire au haut.
    /// </summary>
    public static CosmeticPlacementFrame De(Vector3 haut, Vector3 avantBrut)
    {
        var repere = default(CosmeticPlacementFrame);
        // The 1e-8 tests reject a zero up axis, or a front axis that is collinear with up after
        // projection. The frame then stays default, and Valide returns false.
        if (haut.sqrMagnitude < 1e-8f) return repere;
        var hautNormé = haut.normalized;
        var avant = Vector3.ProjectOnPlane(avantBrut, hautNormé);
        if (avant.sqrMagnitude < 1e-8f) return repere;
        avant.Normalize();
        repere.haut = hautNormé;
        repere.avant = avant;
        // The right axis is the cross product of up and front, so it follows the head's
        // orientation. The frame's handedness comes from that order.
        repere.droite = Vector3.Cross(hautNormé, avant).normalized;
        return repere;
    }
}

/// <summary>
/// Enveloppe de placement d'une catégorie de pièce cosmétique : les bornes
/// signées de chaque axe de translation, de rotation et d'échelle.
/// </summary>
public sealed class CosmeticPlacementEnvelope
{
    /// <summary>Enveloppe du chapeau.</summary>
    public static readonly CosmeticPlacementEnvelope Chapeau = new CosmeticPlacementEnvelope
    {
        kind = CosmeticPlacementKind.Chapeau,
        largeur = new CosmeticPlacementAxis(-25f, 25f),
        hauteur = new CosmeticPlacementAxis(-1f, 0.06f),
        profondeur = new CosmeticPlacementAxis(-20f, 20f),
        tangage = new CosmeticPlacementAxis(-25f, 25f),
        lacet = new CosmeticPlacementAxis(-180f, 180f),
        roulis = new CosmeticPlacementAxis(-25f, 25f),
        taille = new CosmeticPlacementAxis(.8f, 1.3f),
    };

    /// <summary>Enveloppe des lunettes.</summary>
    public static readonly CosmeticPlacementEnvelope Lunettes = new CosmeticPlacementEnvelope
    {
        kind = CosmeticPlacementKind.Lunettes,
        largeur = new CosmeticPlacementAxis(-.1f, .1f),
        hauteur = new CosmeticPlacementAxis(-.2f, .2f),
        profondeur = new CosmeticPlacementAxis(-.3f, .15f),
        tangage = new CosmeticPlacementAxis(-15f, 15f),
        lacet = new CosmeticPlacementAxis(-10f, 10f),
        roulis = new CosmeticPlacementAxis(-20f, 20f),
        taille = new CosmeticPlacementAxis(.85f, 1.2f),
    };

    /// <summary>Enveloppe des chaussures.</summary>
    public static readonly CosmeticPlacementEnvelope Chaussures = new CosmeticPlacementEnvelope
    {
        kind = CosmeticPlacementKind.Chaussures,
        largeur = new CosmeticPlacementAxis(-.08f, .08f),
        hauteur = new CosmeticPlacementAxis(0f, .04f),
        profondeur = new CosmeticPlacementAxis(-.1f, .1f),
        tangage = new CosmeticPlacementAxis(-10f, 10f),
        lacet = new CosmeticPlacementAxis(-20f, 20f),
        roulis = new CosmeticPlacementAxis(-8f, 8f),
        taille = new CosmeticPlacementAxis(.9f, 1.2f),
    };

    public CosmeticPlacementKind kind;
    public CosmeticPlacementAxis largeur;
    public CosmeticPlacementAxis hauteur;
    public CosmeticPlacementAxis profondeur;
    public CosmeticPlacementAxis tangage;
    public CosmeticPlacementAxis lacet;
    public CosmeticPlacementAxis roulis;
    public CosmeticPlacementAxis taille;

    /// <summary>L'enveloppe signée d'une catégorie, ou la coiffe si la catégorie est inconnue.</summary>
    public static CosmeticPlacementEnvelope Pour(CosmeticPlacementKind kind)
    {
        switch (kind)
        {
            case CosmeticPlacementKind.Lunettes: return Lunettes;
            case CosmeticPlacementKind.Chaussures: return Chaussures;
            // Any unknown category, and Chapeau itself, get the hat envelope.
            default: return Chapeau;
        }
    }

    /// <summary>La catégorie du type de catalogue canonique, s'il existe.</summary>
    public static bool TryKindDuType(string typeDeCatalogue, out CosmeticPlacementKind kind)
    {
        kind = CosmeticPlacementKind.Chapeau;
        // The catalogue type for shoes is "boots", but the slot is "shoes". Both mappings have to
        // change together.
        if (typeDeCatalogue == CosmeticsCatalog.TypeChapeau) { kind = CosmeticPlacementKind.Chapeau; return true; }
        if (typeDeCatalogue == CosmeticsCatalog.TypeLunettes) { kind = CosmeticPlacementKind.Lunettes; return true; }
        if (typeDeCatalogue == CosmeticsCatalog.TypeChaussures) { kind = CosmeticPlacementKind.Chaussures; return true; }
        return false;
    }

    /// <summary>La catégorie du créneau canonique, s'il existe.</summary>
    public static bool TryKindDuSlot(string slot, out CosmeticPlacementKind kind)
    {
        kind = CosmeticPlacementKind.Chapeau;
        if (slot == "hats") { kind = CosmeticPlacementKind.Chapeau; return true; }
        if (slot == "glasses") { kind = CosmeticPlacementKind.Lunettes; return true; }
        if (slot == "shoes") { kind = CosmeticPlacementKind.Chaussures; return true; }
        return false;
    }

    /// <summary>Le type de catalogue de ce créneau, ou vide s'il est inconnu.</summary>
    public static string TypeDuSlot(string slot)
    {
        CosmeticPlacementKind kind;
        return TryKindDuSlot(slot, out kind) ? TypeDe(kind) : string.Empty;
    }

    /// <summary>Le créneau canonique de ce type de catalogue, ou vide s'il est inconnu.</summary>
    public static string SlotDuType(string typeDeCatalogue)
    {
        CosmeticPlacementKind kind;
        return TryKindDuType(typeDeCatalogue, out kind) ? SlotDe(kind) : string.Empty;
    }

    public static string TypeDe(CosmeticPlacementKind kind)
    {
        switch (kind)
        {
            case CosmeticPlacementKind.Lunettes: return CosmeticsCatalog.TypeLunettes;
            case CosmeticPlacementKind.Chaussures: return CosmeticsCatalog.TypeChaussures;
            default: return CosmeticsCatalog.TypeChapeau;
        }
    }

    public static string SlotDe(CosmeticPlacementKind kind)
    {
        switch (kind)
        {
            case CosmeticPlacementKind.Lunettes: return "glasses";
            case CosmeticPlacementKind.Chaussures: return "shoes";
            default: return "hats";
        }
    }

    /// <summary>
    /// La plage d'un axe du placement : translations 0..2, rotations 3..5,
    /// échelle 6.
    /// </summary>
    public CosmeticPlacementAxis Axe(int axe)
    {
        switch (axe)
        {
            case 0: return largeur;
            case 1: return hauteur;
            case 2: return profondeur;
            case 3: return tangage;
            case 4: return lacet;
            case 5: return roulis;
            // Any index outside 0 to 5 reads as scale, including negative indices.
            default: return taille;
        }
    }

    /// <summary>Valeur physique d'un axe depuis la valeur normalisée stockée.</summary>
    public float Valeur(SOLVEDEX.Net.Skeleton.CosmeticPlacement placement, int axe)
    {
        // Rotation axes give degrees and translation axes give local units, both taken directly
        // from the axis bounds.
        return Axe(axe).Valeur(placement.Normalise(axe));
    }

    /// <summary>Facteur multiplicatif d'échelle depuis la valeur normalisée stockée.</summary>
    public float Echelle(SOLVEDEX.Net.Skeleton.CosmeticPlacement placement)
    {
        return taille.Multiplicateur(placement.Normalise(6));
    }

    /// <summary>
    /// Plage utile du sélecteur d'un axe quand la pièce porte déjà un facteur
    /// de coiffe : l'échelle n'a plus de marge haute si ce facteur atteint la
    /// borne haute de taille.
    /// </summary>
    public void PlageUtile(int axe, float facteurDeCoiffe, out int minimum, out int maximum)
    {
        PlageUtile(axe, out minimum, out maximum);
        // The maximum is cleared under the same condition that makes the scale's upper bound equal
        // 1 in the factor-aware Echelle method.
        if (axe == 6 && facteurDeCoiffe >= taille.max)
            maximum = 0;
    }

    /// <summary>Plage utile du sélecteur d'un axe : -100, 0 ou 100 à chaque bout.</summary>
    public void PlageUtile(int axe, out int minimum, out int maximum)
    {
        CosmeticPlacementAxis plage = Axe(axe);
        // Scale is compared with 1 and the other axes with 0, both with a small tolerance. For
        // example, the shoes' height, with a minimum of 0, gets a lower slider limit of 0.
        bool inférieure = axe == 6 ? plage.min < .999999f : plage.min < -1e-6f;
        bool supérieure = axe == 6 ? plage.max > 1.000001f : plage.max > 1e-6f;
        minimum = inférieure ? -100 : 0;
        maximum = supérieure ? 100 : 0;
    }

    /// <summary>
    /// Facteur d'échelle quand la pièce tient déjà compte d'un facteur de
    /// coiffe : les bornes de taille sont divisées par ce facteur, et la borne
    /// haute n'est jamais sous le facteur lui-même.
    /// </summary>
    public float Echelle(SOLVEDEX.Net.Skeleton.CosmeticPlacement placement, float facteurDeCoiffe)
    {
        // A factor of 1 or less, or NaN, uses the plain scale. The negated comparison sends NaN
        // here.
        if (!(facteurDeCoiffe > 1f)) return Echelle(placement);
        float valeur = Mathf.Clamp(placement.Normalise(6), -1f, 1f);
        float minimum = taille.min / facteurDeCoiffe;
        // Example with bounds 0.8 to 1.3 and a headwear factor of 1.5: the minimum becomes 0.533
        // and the maximum becomes max(1.3, 1.5) / 1.5 = 1. Positive slider values then give 1,
        // which matches PlageUtile setting the maximum to 0.
        float maximum = Mathf.Max(taille.max, facteurDeCoiffe) / facteurDeCoiffe;
        return valeur < 0f
            ? 1f + valeur * (1f - minimum)
            : 1f + valeur * (maximum - 1f);
    }

    /// <summary>
    /// Rotation du placement côté joueur : le miroir inverse le lacet et le
    /// roulis.
    /// </summary>
    public Quaternion RotationDuJoueur(SOLVEDEX.Net.Skeleton.CosmeticPlacement placement,
        CosmeticPlacementFrame repere, bool miroir)
    {
        float miroirStéréo = miroir ? -1f : 1f;
        // The mirror flips the sign of yaw and roll but keeps pitch, so a mirrored piece tilts
        // forward the same way.
        return Rotation(
            Valeur(placement, 3),
            miroirStéréo * Valeur(placement, 4),
            miroirStéréo * Valeur(placement, 5),
            repere);
    }

    /// <summary>
    /// Rotation signée d'une coiffe : tangage autour de la droite du repère,
    /// roulis autour du devant, lacet autour du haut du repère.
    /// </summary>
    public static Quaternion Rotation(float tangageDeg, float lacetDeg, float roulisDeg,
        CosmeticPlacementFrame repere)
    {
        return Rotation(tangageDeg, lacetDeg, roulisDeg, repere, repere.haut);
    }

    /// <summary>
    /// Rotation signée avec l'axe vertical du lacet choisi séparément.
    /// </summary>
    public static Quaternion Rotation(float tangageDeg, float lacetDeg, float roulisDeg,
        CosmeticPlacementFrame repere, Vector3 axeDuLacet)
    {
        // The order of multiplication matters: yaw around its axis is applied first, then roll
        // around the front axis, then pitch around the right axis. Roll is negated so that a
        // positive roll keeps the sign convention of the UI.
        return Quaternion.AngleAxis(tangageDeg, repere.droite)
            * Quaternion.AngleAxis(-roulisDeg, repere.avant)
            * Quaternion.AngleAxis(lacetDeg, axeDuLacet);
    }
}

/// <summary>
/// Script de style d'un cosmétique — la charge utile versionnée que le jeu
/// interprète : les briques qui le forment, son mouvement et sa palette.
/// </summary>
[Serializable]
public class CosmeticScript
{
    /// <summary>Version de schéma du présent code.</summary>
    public const int CurrentVersion = 1;

    /// <summary>Version de schéma écrite dans un script.</summary>
    public int version;

    /// <summary>Nom affiché du cosmétique.</summary>
    public string title;

    /// <summary>Catégorie libre : "hat", …</summary>
    public string kind;

    /// <summary>Les briques formant le cosmétique.</summary>
    public ScriptPart[] parts;

    /// <summary>Mouvement de l'appendice mou : "none", …</summary>
    public string motion;

    /// <summary>Amplitude du mouvement en unités locales.</summary>
    public float wobble;

    /// <summary>Hérite de la palette de l'animal hôte quand il vaut 1.</summary>
    public int inheritPalette;

    /// <summary>Teinte relative du premier ton hérité, en tours.</summary>
    public float hueBase;

    /// <summary>Teinte relative du second ton hérité, en tours.</summary>
    public float hueAccent;
}

/// <summary>Entrée de catalogue d'un cosmétique posé sur le joueur.</summary>
[Serializable]
public sealed class CosmeticsCatalogEntry
{
    public string slug;
    public string type;
    public string nom;
    public string[] prefabs;
}

/// <summary>Nom anglais et nom français en clair d'un chapeau, par `type` de
/// catalogue.</summary>
[Serializable]
public sealed class CosmeticsCatalogNomDeChapeau
{
    public string type;
    public string anglais;
    public string francais;
}

/// <summary>Racine sérialisée du catalogue, chargée avec JsonUtility.</summary>
[Serializable]
public sealed class CosmeticsCatalogData
{
    public System.Collections.Generic.List<CosmeticsCatalogEntry> pieces =
        new System.Collections.Generic.List<CosmeticsCatalogEntry>();
    public System.Collections.Generic.List<CosmeticsCatalogNomDeChapeau> chapeaux =
        new System.Collections.Generic.List<CosmeticsCatalogNomDeChapeau>();
}

/// <summary>
/// Lecture du catalogue des cosmétiques et chargement de leurs prefabs. Une
/// pièce peut porter plusieurs prefabs, chargés dans l'ordre du catalogue.
/// </summary>
public static class CosmeticsCatalog
{
    /// <summary>Dossier Ressources des cosmétiques.</summary>
    public const string ResourceFolder = "Refonte/Cosmetics";
    /// <summary>Dossier asset des cosmétiques.</summary>
    public const string AssetFolder = "Assets/SolvedexContenu/Refonte/Cosmetics";
    /// <summary>Ressource Unity du catalogue des cosmétiques.</summary>
    public const string CatalogResource = "Refonte/Cosmetics/cosmetics_catalog";
    /// <summary>Chemin asset du catalogue des cosmétiques.</summary>
    public const string CatalogAssetPath = AssetFolder + "/cosmetics_catalog.json";

    /// <summary>Chapeau, posé sur la tête.</summary>
    public const string TypeChapeau = "hat";
    /// <summary>Lunettes.</summary>
    public const string TypeLunettes = "glasses";
    /// <summary>Protections sur les pieds.</summary>
    public const string TypeChaussures = "boots";

    static CosmeticsCatalogData cached;
    static bool loadTried;
    // Catalogue de session : quand il est non null, il REMPLACE
    // inconditionnellement le catalogue embarqué — y compris quand il est vide.
    public static CatalogueHorsContenu HorsContenu;

    /// <summary>Le type d'un cosmétique du catalogue, ou vide s'il est
    /// inconnu.</summary>
    public static string TypeDe(string slug)
    {
        CosmeticsCatalogEntry entry = Find(slug);
        return entry != null && !string.IsNullOrEmpty(entry.type)
            ? entry.type
            : string.Empty;
    }

    /// <summary>Toutes les pièces du catalogue.</summary>
    public static IList<CosmeticsCatalogEntry> Pieces
    {
        get { return Load().pieces; }
    }

    /// <summary>Nom anglais + français en clair d'un chapeau par son `type`
    /// de catalogue.</summary>
    public static bool TryNomDuChapeau(string type, out string anglais, out string francais)
    {
        anglais = string.Empty;
        francais = string.Empty;
        List<CosmeticsCatalogNomDeChapeau> chapeaux = Load().chapeaux;
        // Load is called before the type check, so even an empty type can trigger the catalogue
        // load.
        if (string.IsNullOrEmpty(type) || chapeaux == null)
            return false;
        for (int i = 0; i < chapeaux.Count; i++)
        {
            CosmeticsCatalogNomDeChapeau entrée = chapeaux[i];
            // An entry counts only if both names are present. A partial entry is skipped, and a
            // later entry with the same type can still match.
            if (entrée != null
                && string.Equals(entrée.type, type, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(entrée.anglais)
                && !string.IsNullOrEmpty(entrée.francais))
            {
                anglais = entrée.anglais;
                francais = entrée.francais;
                return true;
            }
        }
        return false;
    }

    /// <summary>Charge (une fois) le catalogue, jamais null.</summary>
    public static CosmeticsCatalogData Load()
    {
        // When a session catalogue is installed, it is returned as is, even if it is empty, and
        // the built-in cache is ignored.
        if (HorsContenu != null)
            return HorsContenu.donnees;
        if (loadTried)
            return cached;

        cached = new CosmeticsCatalogData();
        TextAsset asset =
            SolvedexRegistreDeContenu.Resoudre<TextAsset>(
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCosmetiques,
                CatalogResource);
        // When the asset is missing, loadTried stays false, so each later call tries to resolve it
        // again. Callers still get an empty catalogue rather than null.
        if (asset == null)
        {
            UnityEngine.Debug.Log(
                "[CosmeticsCatalog] Catalogue indisponible (" +
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCosmetiques +
                ") — seules les pièces historiques sont disponibles pour cette lecture.");
            return cached;
        }

        // From here on the load happens only once: a parse failure leaves an empty catalogue until
        // Invalidate is called.
        loadTried = true;
        try
        {
            CosmeticsCatalogData parsed =
                JsonUtility.FromJson<CosmeticsCatalogData>(asset.text);
            // If parsing gives no piece list, the empty catalogue is kept.
            if (parsed != null && parsed.pieces != null)
                cached = parsed;
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogWarning(
                "[CosmeticsCatalog] Catalogue illisible : " + exception.Message);
        }
        return cached;
    }

    /// <summary>Libère le catalogue en cache.</summary>
    public static void Invalidate()
    {
        loadTried = false;
        // Setting cached to null is safe because loadTried is false, so Load rebuilds the
        // catalogue before returning it.
        cached = null;
    }

    /// <summary>La pièce d'un slug, ou null.</summary>
    public static CosmeticsCatalogEntry Find(string slug)
    {
        if (string.IsNullOrEmpty(slug))
            return null;
        IList<CosmeticsCatalogEntry> pieces = Pieces;
        for (int index = 0; index < pieces.Count; index++)
        {
            if (pieces[index] != null &&
                string.Equals(pieces[index].slug, slug, StringComparison.OrdinalIgnoreCase))
                return pieces[index];
        }
        return null;
    }

    /// <summary>Démarre le chargement asynchrone de tous les prefabs d'une
    /// pièce, dans l'ordre du catalogue. Retourne null s'il n'y a rien à
    /// charger.</summary>
    public static ResourceRequest[] LoadPrefabsAsync(string slug)
    {
        var entry = Find(slug);
        if (entry == null || entry.prefabs == null || entry.prefabs.Length == 0)
            return null;
        var requests = new ResourceRequest[entry.prefabs.Length];
        for (int index = 0; index < entry.prefabs.Length; index++)
        {
            requests[index] =
                SolvedexRegistreDeContenu.RequeteDeResources<GameObject>(
                    SolvedexRegistreDeContenu.AdresseDeCosmetique(entry.prefabs[index]),
                    CosmeticsCatalog.ResourceFolder + "/" + entry.prefabs[index]);
            // If one request fails, the whole piece returns null, and any requests already started
            // are dropped.
            if (requests[index] == null)
                return null;
        }
        return requests;
    }

    /// <summary>Types posables, dans l'ordre hat, glasses, boots.</summary>
    public static readonly string[] TypesPosables =
        { TypeChapeau, TypeLunettes, TypeChaussures };

    /// <summary>
    /// Les prefabs d'une pièce, dans l'ordre du catalogue, null s'il n'y a rien à
    /// charger. Le catalogue de session, s'il est installé, prime ; sinon un seul
    /// prefab introuvable fait ignorer la pièce.
    /// </summary>
    public static GameObject[] LoadPrefabs(string slug)
    {
        if (HorsContenu != null)
        {
            GameObject[] prefabsHorsCatalogue;
            // The session catalogue is checked alone, with no fallback to Resources. A null slug
            // is handled before the dictionary lookup.
            return slug != null &&
                HorsContenu.prefabs.TryGetValue(slug, out prefabsHorsCatalogue)
                ? prefabsHorsCatalogue
                : null;
        }
        var entry = Find(slug);
        if (entry == null || entry.prefabs == null || entry.prefabs.Length == 0)
            return null;
        var prefabs = new GameObject[entry.prefabs.Length];
        for (int index = 0; index < entry.prefabs.Length; index++)
        {
            prefabs[index] =
                SolvedexRegistreDeContenu.Resoudre<GameObject>(
                    SolvedexRegistreDeContenu.AdresseDeCosmetique(entry.prefabs[index]),
                    CosmeticsCatalog.ResourceFolder + "/" + entry.prefabs[index]);
            // A single missing prefab hides the whole piece, so a partial piece is never returned.
            if (prefabs[index] == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[CosmeticsCatalog] '" + slug +
                    "' : prefab annoncé introuvable (Resources/" +
                    CosmeticsCatalog.ResourceFolder + "/" +
                    entry.prefabs[index] + ") — pièce ignorée.");
                return null;
            }
        }
        return prefabs;
    }

    /// <summary>Catalogue de session et ses prefabs, isolé de Resources.</summary>
    public sealed class CatalogueHorsContenu
    {
        public CosmeticsCatalogData donnees = new CosmeticsCatalogData();
        public readonly Dictionary<string, GameObject[]> prefabs =
            new Dictionary<string, GameObject[]>(StringComparer.OrdinalIgnoreCase);
    }
}
