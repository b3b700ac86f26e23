using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using Refonte.Hermes;

/// <summary>
/// Online contract of the game's ordered cast catalogue: validates it, fingerprints it together with
/// the ordered content contract and publishes its slugs.
/// </summary>
public static class HermesCastOnlineContract
{
    private const string CatalogResourcePath = "Refonte/HermesCastCatalog";

    /// <summary>Préfixe d'une entrée de release dans l'empreinte du contrat de partie : les
    /// releases du catalogue changent ses ids, donc elles participent à la cohérence entre clients.</summary>
    public const string PrefixeDeReleaseDansLEmpreinte = "release:";

    /// <summary>Préfixe d'une entrée de carte de la Partie Custom dans l'empreinte du contrat de partie.</summary>
    public const string PrefixeDeCarteDansLEmpreinte = "carte:";

    public static bool TryLoad(out HermesCastCatalog catalog, out int maximumCastIndex, out byte[] fingerprint)
    {
        catalog = SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
            SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast,
            CatalogResourcePath);
        return TryResolve(catalog, out maximumCastIndex, out fingerprint);
    }

    public static bool TryResolve(HermesCastCatalog catalog, out int maximumCastIndex, out byte[] fingerprint)
    {
        maximumCastIndex = -1;
        fingerprint = null;

        // On any failure the outputs stay at -1 and null.
        if (catalog == null || catalog.entries == null || catalog.entries.Count == 0)
        {
            return false;
        }

        // For example, 12 entries give a maximum index of 11.
        maximumCastIndex = catalog.entries.Count - 1;
        if (!PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(maximumCastIndex))
        {
            return false;
        }

        // Every entry must carry a slug and a roster prefab; the slugs keep the catalogue order.
        string[] orderedSlugs = new string[catalog.entries.Count];
        for (int index = 0; index < orderedSlugs.Length; index++)
        {
            HermesCastCatalog.Entry entry = catalog.entries[index];
            if (entry == null || string.IsNullOrEmpty(entry.slug) || string.IsNullOrEmpty(entry.rosterPrefabResourcePath))
            {
                return false;
            }

            orderedSlugs[index] = entry.slug;
        }

        // Publishing happens only after the fingerprint is computed, and any exception turns the
        // whole result into failure with no fingerprint.
        try
        {
            fingerprint = OnlineCastCatalogFingerprint.Compute(
                orderedSlugs,
                ContratDeContenuOrdonne());
            OnlineCastCatalogSlugs.Publish(orderedSlugs, SlugsRetires(orderedSlugs));
            OnlineMatchmadeLoadouts.InstallGameplayHatResolver(OnlineSeatTenue.IndexDeChapeauDeGameplay);
            return true;
        }
        catch
        {
            fingerprint = null;
            return false;
        }
    }

    private static List<string> SlugsRetires(string[] orderedSlugs)
    {
        var retires = new List<string>();
        // Shortcut: when nothing is retired, the list is empty without querying each slug.
        if (SolvedexContenuRetire.AucunRetrait)
        {
            return retires;
        }

        for (int index = 0; index < orderedSlugs.Length; index++)
        {
            if (SolvedexContenuRetire.CreatureRetiree(orderedSlugs[index]))
            {
                retires.Add(orderedSlugs[index]);
            }
        }

        return retires;
    }

    /// <summary>
    /// Ordered, culture-invariant tokens of the content the join handshake identifies by index
    /// (chapeaux, pièces de skin, correspondances de contenu, release, cartes), each one line with its
    /// own key, for the release actually played.
    /// </summary>
    private static IReadOnlyList<string> ContratDeContenuOrdonne()
    {
        return ContratDeContenuOrdonne(ReleaseDeContenuJouee());
    }

    /// <summary>
    /// L'identifiant de la release de contenu réellement jouée, ou <c>null</c> quand le contenu ne
    /// passe pas par le registre ou qu'aucune release n'est à déclarer.
    /// </summary>
    public static string ReleaseDeContenuJouee()
    {
        if (!SolvedexRegistreDeContenu.ParLeContenu)
        {
            return null;
        }

        string release = ContentUpdateSession.ReleaseADeclarer;
        return string.IsNullOrEmpty(release) ? null : release;
    }

    /// <summary>
    /// L'ordonnancement pur du contrat, paramétré par l'identifiant de release (chaîne vide ou nulle :
    /// aucune entrée de release).
    /// </summary>
    public static IReadOnlyList<string> ContratDeContenuOrdonne(string releaseDeContenu)
    {
        var entries = new List<string>();

        // Every HatType the build knows, as its integer value plus its name, in Enum.GetValues order.
        System.Array hatValues = Enum.GetValues(typeof(HatType));
        for (int index = 0; index < hatValues.Length; index++)
        {
            HatType hat = (HatType)hatValues.GetValue(index);
            entries.Add("hat:" + ((int)hat).ToString(CultureInfo.InvariantCulture) + "=" + hat.ToString());
        }

        // One token per cosmetics catalogue row, index order; a missing slug or type gets a sentinel.
        IList<CosmeticsCatalogEntry> pieces = CosmeticsCatalog.Pieces;
        for (int index = 0; index < pieces.Count; index++)
        {
            CosmeticsCatalogEntry piece = pieces[index];
            if (piece == null || string.IsNullOrEmpty(piece.slug))
            {
                // Keyed by index because there is no slug, so moving rows changes the token.
                entries.Add("piece:" + index.ToString(CultureInfo.InvariantCulture) + "=(sans-slug)");
                continue;
            }

            entries.Add("piece:" + piece.slug + "=" + (string.IsNullOrEmpty(piece.type) ? "(sans-type)" : piece.type));
        }

        // One token per content mapping: key, category and hat.
        IList<UI2Stubs.CorrespondanceDeContenu> correspondances = UI2Stubs.CorrespondancesDeContenu;
        for (int index = 0; index < correspondances.Count; index++)
        {
            UI2Stubs.CorrespondanceDeContenu correspondance = correspondances[index];
            entries.Add("map:" + (string.IsNullOrEmpty(correspondance.cle) ? "(sans-clef)" : correspondance.cle)
                + "=" + (string.IsNullOrEmpty(correspondance.categorie) ? "(sans-categorie)" : correspondance.categorie)
                + "/" + correspondance.chapeau.ToString());
        }

        // The release id is a single token, appended after the content lines; no release, no token.
        if (!string.IsNullOrEmpty(releaseDeContenu))
        {
            entries.Add(PrefixeDeReleaseDansLEmpreinte + releaseDeContenu);
        }

        entries.AddRange(SectionDesCartes(
            OnlineRandomMapCatalog.TryLoadCartes(out IReadOnlyList<CarteDuCatalogue> cartes, out _) ? cartes : null));
        return entries;
    }

    /// <summary>
    /// La section « carte » du contrat de partie : chaque carte non nulle du catalogue, dans l'ordre
    /// canonique des ids croissants plutôt que dans l'ordre du fichier.
    /// </summary>
    public static List<string> SectionDesCartes(IReadOnlyList<CarteDuCatalogue> cartes)
    {
        var section = new List<string>();
        if (cartes == null || cartes.Count == 0)
        {
            // Aucun catalogue ni carte : une valeur sentinelle fixe.
            section.Add(PrefixeDeCarteDansLEmpreinte + "(catalogue-absent)");
            return section;
        }

        var lignes = new List<CarteDuCatalogue>(cartes.Count);
        for (int i = 0; i < cartes.Count; i++)
        {
            if (cartes[i] != null)
            {
                lignes.Add(cartes[i]);
            }
        }

        // Sorting by id makes the section independent of the order of the catalogue file; nulls
        // are dropped first so the comparer never sees them.
        lignes.Sort((a, b) => a.Id.CompareTo(b.Id));
        for (int i = 0; i < lignes.Count; i++)
        {
            section.Add(PrefixeDeCarteDansLEmpreinte + lignes[i].Id.ToString(CultureInfo.InvariantCulture) + "=" + lignes[i].Cle);
        }

        return section;
    }
}
