using UnityEngine;

// =====================================================================
// Ciblage « créature de jeu déjà faite ».
//
// - Chaque personnage roster peut porter un <see cref="CreatureRosterMarker"/>
//   dont le pipelineSlug désigne une créature pipeline dans un catalogue.
// - Le catalogue est un ScriptableObject chargé depuis la ressource
//   Resources/Refonte/CreatureRosterCatalog. S'il est absent, un
//   avertissement est journalisé et aucune substitution n'a lieu.
// =====================================================================

/// <summary>
/// Catalogue « créatures roster pré-construites » : slug → prefab pipeline
/// + prefab roster. Créé via Assets > Create > Refonte >
/// Creature Roster Catalog.
/// </summary>
[CreateAssetMenu(fileName = "CreatureRosterCatalog", menuName = "Refonte/Creature Roster Catalog")]
public class CreatureRosterCatalog : ScriptableObject
{
    [System.Serializable]
    public class Entry
    {
        public string slug;
        public GameObject pipelinePrefab;
        public GameObject rosterCharacterPrefab;
    }

    public System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>();

    /// <summary>
    /// Recherche linéaire sensible à la casse — pas de dictionnaire pour
    /// rester éditable dans l'inspecteur.
    /// </summary>
    public Entry FindBySlug(string slug)
    {
        // A null or empty slug always returns null.
        if (string.IsNullOrEmpty(slug)) return null;
        for (int i = 0; i < entries.Count; i++)
            if (entries[i] != null && entries[i].slug == slug) return entries[i];
        return null;
    }
}

/// <summary>
/// Accroche posée sur un personnage roster pour rediriger son rendu visuel
/// vers la créature pipeline du catalogue.
/// </summary>
public class CreatureRosterMarker : MonoBehaviour
{
    public string pipelineSlug;
}

/// <summary>
/// Accès catalogue + helpers de résolution.
/// </summary>
public static class CreatureRosterRegistry
{
    const string CatalogResourcePath = "Refonte/CreatureRosterCatalog";

    static CreatureRosterCatalog cachedCatalog;
    static bool loadTried;

    /// <summary>Catalogue chargé depuis Resources. Null si absent.</summary>
    public static CreatureRosterCatalog Catalog
    {
        // Resources.Load is tried only once; if the catalog is absent, null stays cached until the
        // domain reloads.
        get
        {
            if (!loadTried)
            {
                loadTried = true;
                cachedCatalog = Resources.Load<CreatureRosterCatalog>(CatalogResourcePath);
                if (cachedCatalog == null)
                    Debug.LogWarning($"[CreatureRosterRegistry] Catalogue introuvable (Resources/{CatalogResourcePath}) — la sélection roster retombera sur l'interpréteur procédural.");
            }
            return cachedCatalog;
        }
    }

    /// <summary>Slug pipeline déclaré sur le personnage roster, ou null s'il n'est pas marqué.</summary>
    public static string SlugOf(Character character)
    {
        if (character == null) return null;
        CreatureRosterMarker marker = character.GetComponent<CreatureRosterMarker>();
        // An empty pipelineSlug is returned as is; FindBySlug then treats it as unknown.
        return marker != null ? marker.pipelineSlug : null;
    }

    /// <summary>
    /// Instancie le prefab pipeline du slug. Null si catalogue absent ou
    /// slug inconnu. Le suffixe "_live" identifie l'instance.
    /// </summary>
    public static GameObject InstantiatePipelinePrefab(string slug)
    {
        CreatureRosterCatalog catalog = Catalog;
        CreatureRosterCatalog.Entry entry = catalog != null ? catalog.FindBySlug(slug) : null;
        // A null result covers a missing catalog, an unknown slug or an entry with no prefab
        // assigned.
        if (entry == null || entry.pipelinePrefab == null) return null;

        GameObject live = UnityEngine.Object.Instantiate(entry.pipelinePrefab);
        // The instance is active and unparented; the caller owns its lifetime.
        live.name = $"{entry.pipelinePrefab.name}_live";
        return live;
    }
}
