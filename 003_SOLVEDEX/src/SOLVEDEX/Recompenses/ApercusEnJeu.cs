/*
 * Resolves in-game preview clips and poster textures for rewards whose family passes
 * RecompenseFamilles.EstUnEffetEnPartie, and does nothing when VfxCosmetiques.SurLeServeur is
 * true. ChargerLeCatalogue loads a JSON catalogue and queues its callers until
 * PoserLeCatalogue(TextAsset) fills s_fiches, sets the state to Pret and runs them. A clip request
 * then finds its Fiche and either joins or starts an Extraction for the cache path, which is named
 * after the entry's SHA-1 fingerprint. EcrireLeClip checks, loads and writes the bytes through
 * CacheDesApercusEnJeu, then passes the path, or null, to every waiting callback. Posters load on
 * their own path and are kept by address in s_affiches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace SOLVEDEX.Recompenses
{
    public static class ApercusEnJeu
    {
        /// <summary>
        /// Tag follows the [SOLVEDEXRecompenses] prefix in every warning and absence line this
        /// class logs.
        /// </summary>
        public const string Tag = "SOLVEDEX_APERCUS_EN_JEU";

        public const string SegmentDAdresse = "apercu";
        public const string PartieClip = "clip";
        public const string PartieAffiche = "affiche";
        public const string DossierDuCache = "ApercusEnJeu";

        [Serializable]
        public sealed class Segment
        {
            public string nom;
            public float debut;
            public float fin;
        }

        /// <summary>
        /// One catalogue entry. kind and cle form the lookup key. octets is the expected file size;
        /// zero or less disables the size checks in Verifier and Extraire. empreinte is the SHA-1
        /// that names the cached file and is checked against the written bytes.
        /// </summary>
        [Serializable]
        public sealed class Fiche
        {
            public string kind;
            public string cle;
            public long octets;
            public string empreinte;
            public float duree;
            public int images;
            public int largeur;
            public int hauteur;
            public int ips;
            public float affiche;
            public Segment[] segments;
        }

        [Serializable]
        public sealed class Catalogue
        {
            public int version;
            public string arene;
            public string creature;
            public string qualite;
            public Fiche[] clips;
        }

        /// <summary>
        /// Shared record for one cache path being written. reextraire is ORed across joined
        /// requests, and attentes collects every callback that will receive the single result.
        /// </summary>
        private sealed class Extraction
        {
            public bool reextraire;
            public readonly List<Action<string>> attentes = new List<Action<string>>();
        }

        /// <summary>
        /// The state moves NonCharge, then EnCours, then Pret. Only OublierPourTests sets it back
        /// to NonCharge.
        /// </summary>
        private enum EtatDuCatalogue
        {
            NonCharge,
            EnCours,
            Pret,
        }

        private static EtatDuCatalogue s_etat = EtatDuCatalogue.NonCharge;

        /// <summary>
        /// Counts every absence, repeats included. s_absencesDites limits logging to one line per
        /// kind/cle text.
        /// </summary>
        private static int s_clipsAbsents;

        private static readonly Dictionary<string, Fiche> s_fiches =
            new Dictionary<string, Fiche>(StringComparer.Ordinal);

        private static readonly List<Action> s_attentesDuCatalogue = new List<Action>();

        private static readonly Dictionary<string, Extraction> s_ecrituresEnCours =
            new Dictionary<string, Extraction>(StringComparer.Ordinal);

        private static readonly CacheDesApercusEnJeu s_cache = new CacheDesApercusEnJeu();

        private static readonly Dictionary<string, Texture2D> s_affiches =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        private static readonly HashSet<string> s_absencesDites =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Compared ignoring case, so fingerprints that differ only in letter case are reserved
        /// once.
        /// </summary>
        private static readonly HashSet<string> s_reparationsTentees =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Seules les recompenses qui s'affichent en partie ont un clip.
        public static bool EstFilme(string kind)
        {
            return EstUneFamilleFilmee(kind);
        }

        public static bool EstUneFamilleFilmee(string kind)
        {
            return RecompenseFamilles.EstUnEffetEnPartie(kind);
        }

        public static string AdresseDuClip(string kind, string cle)
        {
            return Adresse(kind, cle, PartieClip);
        }

        public static string AdresseDeLAffiche(string kind, string cle)
        {
            return Adresse(kind, cle, PartieAffiche);
        }

        public static string AdresseDuCatalogue
        {
            get { return "recompense/apercu/catalogue"; }
        }

        /// <summary>
        /// Returns an empty string for a family that is not filmed and for a key that normalizes to
        /// nothing; callers read Length == 0 as no asset. Otherwise the address is
        /// recompense/apercu/, then the normalized kind, a slash, the normalized key, and finally
        /// /clip or /affiche.
        /// </summary>
        private static string Adresse(string kind, string cle, string partie)
        {
            if (!EstFilme(kind))
            {
                return string.Empty;
            }

            string c = SolvedexRegistreDeContenu.Normaliser(cle);
            if (c.Length == 0)
            {
                return string.Empty;
            }

            return "recompense/" + SegmentDAdresse + "/" +
                   SolvedexRegistreDeContenu.Normaliser(kind) + "/" + c + "/" + partie;
        }

        public static int ClipsAbsents
        {
            get { return s_clipsAbsents; }
        }

        public static bool CataloguePret
        {
            get { return s_etat == EtatDuCatalogue.Pret; }
        }

        public static int NombreDeClips
        {
            get { return s_fiches.Count; }
        }

        /// <summary>
        /// Both parts are normalized, so lookups use the same form as the keys stored by
        /// PoserLeCatalogue.
        /// </summary>
        private static string Cle(string kind, string cle)
        {
            return SolvedexRegistreDeContenu.Normaliser(kind) + "/" +
                   SolvedexRegistreDeContenu.Normaliser(cle);
        }

        public static Fiche FicheDe(string kind, string cle)
        {
            Fiche fiche;
            // A null or empty kind or key returns null before any key is built.
            if (string.IsNullOrEmpty(kind) ||
                string.IsNullOrEmpty(cle) ||
                !s_fiches.TryGetValue(Cle(kind, cle), out fiche))
            {
                return null;
            }

            return fiche;
        }

        public static void ChargerLeCatalogue(Action pret)
        {
            if (VfxCosmetiques.SurLeServeur)
            {
                return;
            }

            // Once Pret, the callback runs synchronously and no new load starts.
            if (s_etat == EtatDuCatalogue.Pret)
            {
                if (pret != null)
                {
                    pret();
                }
                return;
            }

            // The callback is queued before the EnCours test, so a caller that arrives during a
            // load is still run when that load ends.
            if (pret != null)
            {
                s_attentesDuCatalogue.Add(pret);
            }

            if (s_etat == EtatDuCatalogue.EnCours)
            {
                return;
            }

            s_etat = EtatDuCatalogue.EnCours;

            // The completion callback is the TextAsset overload of PoserLeCatalogue, which is the
            // step that moves the state to Pret.
            ChargeurDeRecompenses.Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<TextAsset>(
                AdresseDuCatalogue,
                PoserLeCatalogue));
        }

        // Renvoie le nombre de fiches lues. Les entrees a empreinte
        // manquante ne sont pas retenues : sans empreinte, le cache
        // ne peut pas prouver qu'un fichier est le bon et devrait le
        // re-ecrire a chaque fois.
        public static int PoserLeCatalogue(string json)
        {
            // Clearing first means that null, empty or unreadable JSON leaves no entries and
            // returns 0. Every later clip lookup then reports pas-au-catalogue.
            s_fiches.Clear();

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    Catalogue donnees = JsonUtility.FromJson<Catalogue>(json);
                    if (donnees != null && donnees.clips != null)
                    {
                        foreach (Fiche fiche in donnees.clips)
                        {
                            if (fiche == null ||
                                string.IsNullOrEmpty(fiche.kind) ||
                                string.IsNullOrEmpty(fiche.cle) ||
                                !EmpreinteValide(fiche.empreinte))
                            {
                                continue;
                            }

                            // Stored in lowercase so the cache file name built from it has a
                            // single spelling. A later entry with the same kind/cle overwrites an
                            // earlier one.
                            fiche.empreinte = fiche.empreinte.ToLowerInvariant();
                            s_fiches[Cle(fiche.kind, fiche.cle)] = fiche;
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning(
                        "[SOLVEDEXRecompenses] " + Tag + " catalogue illisible : " + e.Message);
                }
            }

            return s_fiches.Count;
        }

        // SHA-1 = 40 caracteres hexadecimaux. Contrôle avant de l'utiliser :
        // cette valeur devient un nom de fichier dans le cache du joueur.
        public static bool EmpreinteValide(string empreinte)
        {
            // A 40-character string made only of 0-9 and a-f passes. A 39-character string fails
            // the length test, and a single 'g' fails inside the loop. Mixed case is accepted
            // here, and PoserLeCatalogue lowers it afterwards.
            if (empreinte == null || empreinte.Length != 40)
            {
                return false;
            }

            foreach (char c in empreinte)
            {
                bool chiffre = c >= '0' && c <= '9';
                bool minuscule = c >= 'a' && c <= 'f';
                bool majuscule = c >= 'A' && c <= 'F';
                if (!chiffre && !minuscule && !majuscule)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null TextAsset is treated as empty JSON, so the state still reaches Pret and waiters
        /// are released with an empty catalogue.
        /// </summary>
        private static void PoserLeCatalogue(TextAsset texte)
        {
            PoserLeCatalogue(texte != null ? texte.text : null);

            s_etat = EtatDuCatalogue.Pret;
            // Runs after the state is set, deleting cached files whose fingerprints are not listed
            // in the new catalogue.
            RangerLeCache();

            // Waiters are copied and the list is cleared before any of them runs. A callback that
            // calls ChargerLeCatalogue again therefore sees Pret and runs at once instead of
            // changing the list being iterated. A failing callback is reported, and the remaining
            // ones still run.
            Action[] attentes = s_attentesDuCatalogue.ToArray();
            s_attentesDuCatalogue.Clear();
            foreach (Action attente in attentes)
            {
                try { attente(); }
                catch (Exception e) { VfxCosmetiques.DireLEchec("apercus-catalogue", e); }
            }
        }

        public static string DossierDesClips
        {
            get { return Path.Combine(SolvedexRacineDeDonnees.Racine, DossierDuCache); }
        }

        public static void DemanderLeClip(
            string kind,
            string cle,
            UnityEngine.Object porteur,
            Action<string> pret)
        {
            DemanderLeClip(kind, cle, porteur, pret, false);
        }

        /// <summary>
        /// Returns true only the first time a valid fingerprint is seen since the last
        /// OublierPourTests. Invalid fingerprints and repeats return false.
        /// </summary>
        public static bool ReserverLaReparation(string empreinte)
        {
            return EmpreinteValide(empreinte) && s_reparationsTentees.Add(empreinte);
        }

        public static void ReextraireLeClip(
            string kind,
            string cle,
            UnityEngine.Object porteur,
            Action<string> pret)
        {
            DemanderLeClip(kind, cle, porteur, pret, true);
        }

        /// <summary>
        /// porteur is tested when the result arrives, using UnityEngine.Object's null comparison.
        /// If it is null or destroyed by then, the result is dropped. Resolution waits until the
        /// catalogue is ready.
        /// </summary>
        private static void DemanderLeClip(
            string kind,
            string cle,
            UnityEngine.Object porteur,
            Action<string> pret,
            bool reextraire)
        {
            if (VfxCosmetiques.SurLeServeur || pret == null)
            {
                return;
            }

            Action<string> garde = delegate(string chemin)
            {
                if (porteur != null)
                {
                    pret(chemin);
                }
            };

            ChargerLeCatalogue(delegate
            {
                ResoudreLeClip(kind, cle, garde, reextraire);
            });
        }

        private static void ResoudreLeClip(
            string kind,
            string cle,
            Action<string> pret,
            bool reextraire)
        {
            Fiche fiche = FicheDe(kind, cle);
            string adresse = AdresseDuClip(kind, cle);

            // A missing fiche is logged as pas-au-catalogue. Any other failure here, such as an
            // empty address, is logged as famille-non-filmee.
            if (fiche == null || !EmpreinteValide(fiche.empreinte) || adresse.Length == 0)
            {
                DireLAbsence(kind + "/" + cle,
                             fiche == null ? "pas-au-catalogue" : "famille-non-filmee");
                pret(null);
                return;
            }

            // The file is DossierDesClips/<fingerprint>.mp4. Two entries that share a fingerprint
            // therefore share one file and one Extraction.
            string chemin = Path.Combine(
                DossierDesClips,
                fiche.empreinte.ToLowerInvariant() + ".mp4");

            Extraction extraction;
            // A request for a path already being written adds its callback and may raise
            // reextraire. EcrireLeClip reads that flag only once, after Verifier completes.
            if (s_ecrituresEnCours.TryGetValue(chemin, out extraction))
            {
                extraction.reextraire = extraction.reextraire || reextraire;
                extraction.attentes.Add(pret);
                return;
            }

            extraction = new Extraction { reextraire = reextraire };
            extraction.attentes.Add(pret);
            s_ecrituresEnCours[chemin] = extraction;

            EcrireLeClip(adresse, fiche, chemin, extraction);
        }

        // Le chemin d'une ecriture peut partager sa fiche d'attente avec une
        // ecriture plus recente ; ne livrer le resultat qu'a la sienne.
        private static bool ExtractionCourante(string chemin, Extraction extraction)
        {
            Extraction courante;
            return s_ecrituresEnCours.TryGetValue(chemin, out courante) &&
                   ReferenceEquals(courante, extraction);
        }

        /// <summary>
        /// Runs as async void, so every failure is caught and logged inside. After each await,
        /// ExtractionCourante is checked again: a record removed by OublierPourTests or replaced by
        /// a newer one delivers nothing. The steps run in order: size check, optional invalidation,
        /// Addressables load when ParLeContenu is set and the address is known, then Extraire,
        /// which writes and verifies the file.
        /// </summary>
        private static async void EcrireLeClip(
            string adresse,
            Fiche fiche,
            string chemin,
            Extraction extraction)
        {
            string resultat = null;

            try
            {
                bool aJour = await s_cache.Verifier(chemin, fiche.octets);
                if (!ExtractionCourante(chemin, extraction))
                {
                    return;
                }

                if (extraction.reextraire)
                {
                    await s_cache.Invalider(chemin);
                    aJour = false;
                    if (!ExtractionCourante(chemin, extraction))
                    {
                        return;
                    }
                }

                if (aJour)
                {
                    resultat = chemin;
                }
                else
                {
                    byte[] octets = null;
                    string sourceDEditeur = null;

                    if (octets == null &&
                        SolvedexRegistreDeContenu.ParLeContenu &&
                        SolvedexRegistreDeContenu.AdresseConnue(adresse))
                    {
                        AsyncOperationHandle<TextAsset> handle =
                            Addressables.LoadAssetAsync<TextAsset>(adresse);
                        try
                        {
                            await handle.Task;
                            if (!ExtractionCourante(chemin, extraction))
                            {
                                return;
                            }

                            if (handle.Status ==
                                    UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded &&
                                handle.Result != null)
                            {
                                octets = handle.Result.bytes;
                            }
                        }
                        finally
                        {
                            // Releasing in finally frees the handle even when the extraction
                            // stopped being current during the await.
                            Addressables.Release(handle);
                        }
                    }

                    // When no bytes were obtained, Extraire returns null, which leads to the
                    // clip-absent report below.
                    resultat = await s_cache.Extraire(
                        chemin,
                        octets,
                        sourceDEditeur,
                        fiche.octets,
                        fiche.empreinte);
                }
            }
            catch (Exception e)
            {
                if (ExtractionCourante(chemin, extraction))
                {
                    Debug.LogWarning(
                        "[SOLVEDEXRecompenses] " + Tag + " cache illisible ou inscriptible : " + e.Message);
                }
            }

            if (!ExtractionCourante(chemin, extraction))
            {
                return;
            }

            if (resultat == null)
            {
                DireLAbsence(fiche.kind + "/" + fiche.cle,
                             "clip-absent-ou-extraction-impossible");
            }

            // The record is removed before callbacks run. A callback that asks for the same clip
            // again therefore starts a new extraction rather than joining this finished one.
            s_ecrituresEnCours.Remove(chemin);
            foreach (Action<string> attente in extraction.attentes)
            {
                try { attente(resultat); }
                catch (Exception e) { VfxCosmetiques.DireLEchec("apercus-clip", e); }
            }
        }

        /// <summary>
        /// Skipped when the catalogue is empty, because an empty keep set would delete every cached
        /// clip. Also skipped while writes are in progress, so a .part file or a freshly written
        /// clip is not removed.
        /// </summary>
        private static async void RangerLeCache()
        {
            if (s_fiches.Count == 0 || s_ecrituresEnCours.Count > 0)
            {
                return;
            }

            try
            {
                string dossier = DossierDesClips;
                HashSet<string> gardes = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (Fiche fiche in s_fiches.Values)
                {
                    gardes.Add(fiche.empreinte + ".mp4");
                }

                await s_cache.Ranger(dossier, gardes);
            }
            catch (Exception e)
            {
                Debug.LogWarning(
                    "[SOLVEDEXRecompenses] " + Tag + " rangement du cache : " + e.Message);
            }
        }

        /// <summary>
        /// Does not wait for the catalogue. A texture is cached only when it is non-null, so a
        /// failed load is tried again on the next request. A cached texture that Unity has
        /// destroyed compares as null and is loaded again.
        /// </summary>
        public static void DemanderLAffiche(
            string kind,
            string cle,
            UnityEngine.Object porteur,
            Action<Texture2D> pret)
        {
            if (VfxCosmetiques.SurLeServeur || pret == null)
            {
                return;
            }

            string adresse = AdresseDeLAffiche(kind, cle);
            if (adresse.Length == 0)
            {
                pret(null);
                return;
            }

            Texture2D existante;
            if (s_affiches.TryGetValue(adresse, out existante) && existante != null)
            {
                if (porteur != null)
                {
                    pret(existante);
                }
                return;
            }

            ChargeurDeRecompenses.Lancer(SolvedexRegistreDeContenu.ResoudreRecompenseAsync<Texture2D>(
                adresse,
                delegate(Texture2D texture)
                {
                    if (texture != null)
                    {
                        s_affiches[adresse] = texture;
                    }

                    if (porteur != null)
                    {
                        pret(texture);
                    }
                }));
        }

        /// <summary>
        /// cle is the raw kind/cle text, not the normalized key, so duplicate log lines are
        /// suppressed per caller spelling.
        /// </summary>
        private static void DireLAbsence(string cle, string raison)
        {
            s_clipsAbsents++;

            if (s_absencesDites.Add(cle))
            {
                Debug.Log(
                    "[SOLVEDEXRecompenses] " + Tag + " clip-absent " + cle +
                    " raison=" + raison + " consequence=carte-retiree");
            }
        }

        /// <summary>
        /// Resets every static collection and counter, but keeps s_cache and the files on disk.
        /// EcrireLeClip calls already running stop delivering, because their records are gone.
        /// </summary>
        public static void OublierPourTests()
        {
            s_etat = EtatDuCatalogue.NonCharge;
            s_fiches.Clear();
            s_attentesDuCatalogue.Clear();
            s_ecrituresEnCours.Clear();
            s_affiches.Clear();
            s_absencesDites.Clear();
            s_reparationsTentees.Clear();
            s_clipsAbsents = 0;
        }

        /// <summary>
        /// Sets Pret directly, so RangerLeCache is not run and any queued catalogue waiters stay
        /// queued.
        /// </summary>
        public static void PoserLeCataloguePourTests(string json)
        {
            PoserLeCatalogue(json);
            s_etat = EtatDuCatalogue.Pret;
        }
    }
}
