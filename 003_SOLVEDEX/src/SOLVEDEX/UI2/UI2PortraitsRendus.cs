using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les portraits RENDUS des personnages générés : une image par personnage et par vue,
    /// rendue sur le client à partir de son gabarit résident, et gardée sur le disque pour ne
    /// plus la rendre.
    ///
    /// Chaque fichier porte la recette (<see cref="Recette"/> : paramètres de rendu, empreinte
    /// de l'atlas, dimensions). Une image faite avec une autre recette n'est pas reprise.
    /// Une image absente ou illisible retombe sur le portrait du paquet.
    /// </summary>
    public static class UI2PortraitsRendus
    {
        /// <summary>Le seul marqueur du suivi des portraits rendus — refus, reprise, lecture, écriture ou budget.</summary>
        public const string Tag = "UI2_PORTRAIT_RENDU";

        /// <summary>L'empreinte de recette porte ses seize premiers caractères hexadécimaux.</summary>
        public const int LongueurDeLaRecette = 16;

        private static string recette;

        /// <summary>La recette : paramètres de rendu, atlas, dimensions.</summary>
        public static string Recette
        {
            get
            {
                // The recipe is computed synchronously only outside Play mode and outside a match.
                // In play it stays null until PasserAsync reads the atlas fingerprint
                // asynchronously.
                if (recette == null && !PartieEnCours && !Application.isPlaying)
                {
                    NoterUneLectureGpu();
                    // The recipe is part of every file name, so any change to render parameters,
                    // atlas or sizes makes the old files unreachable instead of reusing them.
                    recette = EmpreinteDeRecette(
                        HermesRuntimePortraitRenderer.ParametresDeLaRecetteDesCreations(),
                        CreatureFaceController.EmpreinteDeLAtlas(),
                        CoteCarre, CotePied);
                }
                return recette;
            }
        }

        /// <summary>Faux tant que la recette n'a pas été lue.</summary>
        public static bool RecetteConnue => recette != null;

        /// <summary>Vrai pendant une phase de partie : le rendu des portraits se tait.</summary>
        public static bool PartieEnCours => UI2MiseAJour.EstUnePhaseDePartie(NetworkMenuSessionRuntime.Phase);

        private static readonly List<Demande> file = new List<Demande>();
        private static readonly HashSet<string> demandesEnVol
            = new HashSet<string>(StringComparer.Ordinal);
        // Une planche refusée par le budget n'est PAS perdue : elle attend ici sa place,
        // et revient dans la file dès qu'une place se libère.
        private static readonly List<Demande> enAttenteDeBudget = new List<Demande>();
        private static Task derniereEcriture = Task.CompletedTask;
        private static int rendusFaits;
        private static int lecturesGpu;

        /// <summary>Portraits effectivement rendus (hors lecture disque) — le compte, pour les preuves.</summary>
        public static int RendusFaits => rendusFaits;

        /// <summary>Lectures GPU : les rendus de portraits, plus les lectures de la recette.</summary>
        public static int LecturesGpu => lecturesGpu;

        internal static void NoterUneLectureGpu()
        {
            lecturesGpu++;
        }

        /// <summary>
        /// L'empreinte de la recette d'un portrait : paramètres de rendu, empreinte de l'atlas et
        /// dimensions, réduits aux premiers caractères hexadécimaux de leur SHA-256.
        /// </summary>
        public static string EmpreinteDeRecette(string parametres, string planche,
            int coteCarre, int cotePied)
        {
            // InvariantCulture keeps the hashed text, and so the fingerprint, the same on every
            // device locale.
            string texte = "recette=" + (parametres ?? string.Empty)
                + "|planche=" + (planche ?? string.Empty)
                + "|carre=" + coteCarre.ToString(CultureInfo.InvariantCulture)
                + "|pied=" + cotePied.ToString(CultureInfo.InvariantCulture);
            using (SHA256 hache = SHA256.Create())
            {
                // The SHA-256 hex string is 64 characters and is cut to the first 16
                // (LongueurDeLaRecette), so a file name carries 16 hex characters of recipe.
                return BitConverter.ToString(hache.ComputeHash(Encoding.UTF8.GetBytes(texte)))
                    .Replace("-", string.Empty).ToLowerInvariant()
                    .Substring(0, LongueurDeLaRecette);
            }
        }

        public const int CoteCarre = 256;
        public const int CotePied = 256;
        /// <summary>Images d'attente entre deux passages de la pompe.</summary>
        public const int ImagesEntreDeuxRendus = 2;
        /// <summary>Plafond de taille d'un fichier de planche lu du disque.</summary>
        public const long PlafondFichierOctets = 2L * 1024L * 1024L;
        public const int PlafondFichiers = 256;
        public const string SuffixeDuDossier = "-portraits";
        public const string PrefixeDesPlanches = "ChrPortraitRendu_";

        /// <summary>Vrai si le sprite passé est une de nos planches.</summary>
        public static bool EstUnePlanche(Sprite sprite)
        {
            return sprite != null && sprite.name.StartsWith(PrefixeDesPlanches, StringComparison.Ordinal);
        }

        /// <summary>
        /// The view is stored as its integer value. Unlike Cle, the fingerprint is kept as given,
        /// with its case, and the HashSet uses an ordinal comparison.
        /// </summary>
        private static string CleDeDemande(string identifiant, VueDePortrait vue, string empreinte)
        {
            return identifiant + "|" + ((int)vue) + "|" + empreinte;
        }

        /// <summary>Le nombre de demandes qui attendent (hors éventuelle reprise en vol).</summary>
        public static int EnFile => file.Count;

        /// <summary>Le nombre de planches qui attendent une place dans le budget.</summary>
        public static int EnAttenteDeBudget => enAttenteDeBudget.Count;

        /// <summary>L'écriture disque en cours (complétée quand rien ne s'écrit, donc au début).</summary>
        public static Task DerniereEcriture => derniereEcriture;

        public static int Cote(VueDePortrait vue)
        {
            return vue == VueDePortrait.EnPied ? CotePied : CoteCarre;
        }

        private static string Suffixe(VueDePortrait vue)
        {
            return vue == VueDePortrait.EnPied ? "pied" : "carre";
        }

        /// <summary>La clé d'un portrait rendu : son identifiant, sa vue, son empreinte.</summary>
        public static string Cle(string identifiant, VueDePortrait vue, string empreinte)
        {
            return identifiant + "|" + Suffixe(vue) + "|" + (string.IsNullOrEmpty(empreinte)
                ? string.Empty : empreinte.ToLowerInvariant());
        }

        public static string NomDeFichier(string identifiant, VueDePortrait vue, string empreinte)
        {
            // Only identifiers limited to letters, digits, '_' and '-' and a SHA-256 fingerprint
            // get a file name; anything else gets null, and the portrait is kept in memory only.
            if (!IdentifiantSur(identifiant) || !HermesRuntimeCompilerCore.IsSha256(empreinte))
                return null;
            string recette = Recette;
            // Without a known recipe there is no file name, so nothing is read from or written to
            // disk before then.
            if (recette == null) return null;
            return identifiant + "." + empreinte.ToLowerInvariant() + ".r" + recette
                + "." + Suffixe(vue) + ".png";
        }

        private static bool IdentifiantSur(string identifiant)
        {
            // The 96-character cap and the restricted character set keep the identifier from
            // carrying path separators or dots into the file name.
            if (string.IsNullOrEmpty(identifiant) || identifiant.Length > 96) return false;
            for (int i = 0; i < identifiant.Length; i++)
            {
                char c = identifiant[i];
                bool alphanumerique = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
                if (!alphanumerique && c != '_' && c != '-')
                    return false;
            }
            return true;
        }

        public static string Dossier()
        {
            try
            {
                string racine = UI2PaquetsDePersonnage.Racine;
                if (string.IsNullOrEmpty(racine)) return null;
                // For example a root ".../packs/" becomes ".../packs-portraits": trailing
                // separators are trimmed first so the suffix attaches to the folder name.
                return racine.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + SuffixeDuDossier;
            }
            catch (Exception) { return null; }
        }

        public static string Chemin(string identifiant, VueDePortrait vue, string empreinte)
        {
            string nom = NomDeFichier(identifiant, vue, empreinte);
            string dossier = nom == null ? null : Dossier();
            return dossier == null ? null : Path.Combine(dossier, nom);
        }

        /// <summary>
        /// Met en file les deux vues d'un personnage généré dont la planche n'est pas en mémoire,
        /// puis réveille la pompe.
        /// </summary>
        public static void Planifier(string identifiant, string adresse, string empreinte)
        {
            if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant) || string.IsNullOrEmpty(adresse)) return;
            empreinte = empreinte ?? string.Empty;
            // Loops over the two views, cast from 0 and 1; this assumes VueDePortrait has exactly
            // those two values.
            for (int i = 0; i < 2; i++)
            {
                VueDePortrait vue = (VueDePortrait)i;
                // An in-flight request is re-queued rather than skipped, so once the current serve
                // finishes the repeat finds its sheet already in memory.
                if (demandesEnVol.Contains(CleDeDemande(identifiant, vue, empreinte)))
                {
                    // déjà en vol : la demande repasse après lui et trouvera sa planche
                    if (IndexDe(file, identifiant, vue, empreinte) < 0)
                        file.Add(new Demande { identifiant = identifiant, adresse = adresse, empreinte = empreinte, vue = vue});
                    continue;
                }
                if (UI2PersonnagesRuntime.PlancheEnMemoire(identifiant, vue, empreinte)) continue;
                int deja = IndexDe(file, identifiant, vue, empreinte);
                if (deja >= 0)
                {
                    // déjà demandée : une relecture en file devient une demande de rendu, avec son adresse
                    if (file[deja].relire)
                        file[deja] = new Demande { identifiant = identifiant, adresse = adresse, empreinte = empreinte, vue = vue};
                }
                else if (IndexDe(enAttenteDeBudget, identifiant, vue, empreinte) < 0)
                    file.Add(new Demande { identifiant = identifiant, adresse = adresse, empreinte = empreinte, vue = vue});
            }
            Reveiller();
        }

        /// <summary>
        /// Demande la relecture de la planche d'une vue. Avec <paramref name="parLeBudget"/>, elle
        /// attend qu'une place se libère au lieu d'entrer dans la file.
        /// </summary>
        public static void Relire(string identifiant, VueDePortrait vue, string empreinte, bool parLeBudget)
        {
            // A reread needs a fingerprint and is refused if the same sheet is already in flight,
            // queued, or waiting for budget, so there is at most one entry per sheet.
            if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(identifiant) || string.IsNullOrEmpty(empreinte) || demandesEnVol.Contains(CleDeDemande(identifiant,vue,empreinte))
                || IndexDe(file, identifiant, vue, empreinte) >= 0
                || IndexDe(enAttenteDeBudget, identifiant, vue, empreinte) >= 0)
                return;
            Demande reprise = new Demande
            {
                identifiant = identifiant,
                empreinte = empreinte,
                vue = vue,
                relire = true
            };
            if (parLeBudget)
                enAttenteDeBudget.Add(reprise);
            else
            {
                file.Add(reprise);
                Reveiller();
            }
        }

        /// <summary>Une place s'est libérée : les planches en attente du budget reviennent dans la file.</summary>
        public static void PlaceLiberee()
        {
            if (enAttenteDeBudget.Count == 0) return;
            // Entries already in the queue are skipped; the waiting list is then emptied in full,
            // so each waiting sheet returns at most once.
            for (int i = 0; i < enAttenteDeBudget.Count; i++)
            {
                Demande demande = enAttenteDeBudget[i];
                if (IndexDe(file, demande.identifiant, demande.vue, demande.empreinte) < 0)
                    file.Add(demande);
            }
            enAttenteDeBudget.Clear();
            Reveiller();
        }

        private static int IndexDe(List<Demande> liste, string identifiant, VueDePortrait vue, string empreinte)
        {
            for (int i = 0; i < liste.Count; i++)
            {
                // This matches case-insensitively, while demandesEnVol compares ordinally, so two
                // fingerprints that differ only in case count as one here but not in the set.
                if (liste[i].vue == vue
                    && string.Equals(liste[i].identifiant, identifiant, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(liste[i].empreinte, empreinte, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static bool IlResteDuTravail =>
            file.Count > 0 || UI2PersonnagesRuntime.RecadragesEnAttente > 0;

        internal static void Reveiller()
        {
            // The pumpEnRoute flag keeps only one pump running. The task is not awaited; Pomper
            // catches and logs its own exceptions.
            if (!IlResteDuTravail || !Application.isPlaying || pompeEnRoute) return;
            Pomper(generation);
        }

        // une seule pompe à la fois
        private static bool pompeEnRoute;
        // change à chaque remise à zéro : un tour ancien se tait
        private static int generation;

        private static async Task Pomper(int tour)
        {
            pompeEnRoute = true;
            try
            {
                int attente = ImagesEntreDeuxRendus;
                while (IlResteDuTravail && Application.isPlaying && tour == generation)
                {
                    await Awaitable.NextFrameAsync();
                    // The generation is checked again after the frame wait, since a reset can land
                    // during the await.
                    if (tour != generation)
                        break;
                    if (PartieEnCours || UI2CreatureCatalog.ChargementEnVol)
                    {
                        // pendant la partie ou un chargement du catalogue, on attend
                        attente = ImagesEntreDeuxRendus;
                        continue;
                    }
                    // The work runs only every ImagesEntreDeuxRendus frames; with 2, one frame is
                    // skipped between passes. A match or a catalog load resets the countdown.
                    if (--attente > 0) continue;
                    await PasserAsync(tour);
                    attente = ImagesEntreDeuxRendus;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " raison=pompe-" + e.GetType().Name + " detail=" + e.Message);
            }
            finally
            {
                // A stale pump leaves the flag alone, because ResetForTests has already cleared it
                // and a newer pump may own it now.
                if (tour == generation) pompeEnRoute = false;
            }
        }

        /// <summary>
        /// Traite une demande de la file : relit une planche ou rend un portrait.
        /// 1 : un portrait servi ; 0 : un pas sans portrait ; -1 : plus rien à faire maintenant.
        /// </summary>
        private static int Passer()
        {
            // pas de rendu pendant la partie
            if (PartieEnCours) return -1;
            // un recadrage en attente passe d'abord
            if (UI2PersonnagesRuntime.RecadrerUnEnAttente()) return 0;
            if (file.Count == 0) return -1;
            if (!RecetteConnue)
            {
                // la recette se lit d'abord
                if (Recette == null) return -1;
                // Returns 0 after reading the recipe, so the next step serves the queue head.
                return 0;
            }
            Demande demande = file[0];
            file.RemoveAt(0);
            return Servir(demande) ? 1 : 0;
        }

        /// <summary>
        /// Un passage de la pompe, réparti sur plusieurs images : relecture disque, sinon rendu
        /// sur le gabarit résident.
        /// </summary>
        private static async Task PasserAsync(int tour)
        {
            if (PartieEnCours || tour != generation) return;
            if (UI2PersonnagesRuntime.RecadrerUnEnAttente()) return;
            if (file.Count == 0) return;
            if (!RecetteConnue)
            {
                NoterUneLectureGpu();
                string empreinteAtlas = await CreatureFaceController.EmpreinteDeLAtlasAsync();
                // un tour remis à zéro entre-temps ne pose pas sa recette
                if (tour == generation)
                    recette = EmpreinteDeRecette(
                        HermesRuntimePortraitRenderer.ParametresDeLaRecetteDesCreations(),
                        empreinteAtlas, CoteCarre, CotePied);
                return;
            }
            Demande demande = file[0];
            file.RemoveAt(0);
            Autorisation autorisation = new Autorisation(demande.identifiant, demande.empreinte);
            // The request is already removed from the queue, so an expired authorization drops it
            // for good.
            if (!autorisation.EstValide) return;
            Character modele = null;
            HermesRuntimeCharacterFactory.Gabarit gabarit = null;
            // Captured by the checks after each await: the render is dropped if the authorization
            // lapsed, or if the resident template for this address was swapped, or if its build
            // fingerprint no longer matches the request.
            bool ToujoursLeMeme()
            {
                return autorisation.EstValide && modele != null && gabarit.Character == modele
                    && ReferenceEquals(UI2PersonnagesRuntime.GabaritResident(demande.adresse), gabarit)
                    && string.Equals(UI2PersonnagesRuntime.EmpreinteDeFabrication(demande.adresse), demande.empreinte, StringComparison.OrdinalIgnoreCase);
            }
            string cle = CleDeDemande(demande.identifiant, demande.vue, demande.empreinte);
            // Add fails when the same identifier, view and fingerprint is already being served;
            // this pass then does nothing rather than render twice.
            if (!demandesEnVol.Add(cle)) return;
            try
            {
                if (UI2PersonnagesRuntime.PlancheEnMemoire(demande.identifiant, demande.vue, demande.empreinte))
                    return;
                Lecture lecture = await UI2PersonnagesRuntime.RelireUnePlancheAsync(
                    demande.identifiant, demande.vue, demande.empreinte,
                    () => autorisation.EstValide);
                if (!autorisation.EstValide || lecture == Lecture.Indisponible) return;
                if (lecture == Lecture.Lue) return;
                if (lecture == Lecture.RefuseeParLeBudget)
                {
                    // The request is kept, not lost: PlaceLiberee puts it back in the queue.
                    enAttenteDeBudget.Add(demande);
                    return;
                }
                if (string.IsNullOrEmpty(demande.adresse))
                    demande.adresse = UI2PersonnagesRuntime.AdressePour(demande.identifiant);
                gabarit = UI2PersonnagesRuntime.GabaritResident(demande.adresse);
                if (demande.relire && gabarit == null)
                {
                    // relecture sans gabarit : si l'écriture est encore en vol, elle attend une place
                    if (!derniereEcriture.IsCompleted)
                        enAttenteDeBudget.Add(demande);
                    return;
                }
                if (gabarit == null || !gabarit.Ok
                    || gabarit.Character == null
                    || UI2PersonnagesRuntime.EmpreinteDeFabrication(demande.adresse) != demande.empreinte)
                    return;
                modele = gabarit.Character;
                // l'agent cède la main pendant la partie et au-delà du budget de l'image
                var agent = new AgentDePortrait();
                // This can wait through a whole match; everything is checked again afterwards.
                await agent.BreakPoint();
                if (!ToujoursLeMeme())
                    return;
                Planche planche = await RendreLaPlancheAsync(modele, demande.vue, demande.adresse, agent);
                if (!planche.Ok) return;
                if (!ToujoursLeMeme())
                {
                    // A render that went stale during the awaits is destroyed, not handed to the
                    // characters.
                    Detruire(planche.sprite);
                    Detruire(planche.texture);
                    return;
                }
                // The key leaves the in-flight set first, so a budget reread can be queued.
                if (tour == generation) demandesEnVol.Remove(cle);
                GarderLaPlanche(demande.identifiant, demande.vue, demande.empreinte,
                    planche.texture, planche.sprite, out _);
            }
            finally
            {
                // Only the current generation removes its key: after ResetForTests the set was
                // already cleared, and an old pass must not remove a key a new pass has added.
                if (tour == generation) demandesEnVol.Remove(cle);
            }
        }

        /// <summary>
        /// Vide la file d'un coup, pour les bancs batch. Rend le nombre de portraits servis.
        /// </summary>
        public static int RendreLaFile()
        {
            int faitsOuRetires = 0;
            int passage;
            while ((passage = Passer()) >= 0) faitsOuRetires += passage;
            return faitsOuRetires;
        }

        /// <summary>
        /// Sert une demande : relit sa planche du disque, ou la rend sur le gabarit résident.
        /// </summary>
        private static bool Servir(Demande demande)
        {
            if (UI2PersonnagesRuntime.PlancheEnMemoire(demande.identifiant, demande.vue, demande.empreinte))
                return false;
            if (ExisteSurLeDisque(demande.identifiant, demande.vue, demande.empreinte))
            {
                // déjà sur le disque : seule une relecture demandée la lit ici
                if (!demande.relire)
                    return false;
                switch (UI2PersonnagesRuntime.RelireUnePlanche(demande.identifiant, demande.vue, demande.empreinte))
                {
                    case Lecture.Lue:
                        return true;
                    case Lecture.RefuseeParLeBudget:
                        enAttenteDeBudget.Add(demande);
                        return false;
                    default:
                        return false;
                }
            }
            if (demande.relire)
            {
                // l'écriture disque du rendu précédent peut être encore en vol :
                // la relecture attend une place libérée
                if (!derniereEcriture.IsCompleted)
                    enAttenteDeBudget.Add(demande);
                return false;
            }
            // Only a render request with no disk file reaches the actual render.
            return Rendre(demande);
        }

        /// <summary>
        /// Rend le portrait d'un gabarit VIVANT (résident, empreinte vérifiée) :
        /// le résident n'est pas touché, un clone est rendu puis détruit.
        /// </summary>
        private static bool Rendre(Demande demande)
        {
            HermesRuntimeCharacterFactory.Gabarit gabarit = UI2PersonnagesRuntime.GabaritResident(demande.adresse);
            if (gabarit == null || !gabarit.Ok || gabarit.Character == null
                || !string.Equals(UI2PersonnagesRuntime.EmpreinteDeFabrication(demande.adresse), demande.empreinte, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[BBBUI2] " + Tag + " creature=" + demande.identifiant + " vue=" + Suffixe(demande.vue)
                    + " raison=gabarit-absent-ou-d-une-autre-empreinte"
                    + " consequence=repli-du-paquet");
                return false;
            }

            // realtimeSinceStartup measures wall time, so the logged ms includes frames the render
            // spent yielding.
            double debut = Time.realtimeSinceStartupAsDouble;
            Texture2D texture;
            Sprite sprite;
            string raison;
            if (!RendreLaPlanche(gabarit.Character, demande.vue, out texture, out sprite, out raison))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " creature=" + demande.identifiant + " vue=" + Suffixe(demande.vue)
                    + " raison=" + raison + " consequence=repli-du-paquet");
                return false;
            }

            bool disque;
            if (!GarderLaPlanche(demande.identifiant, demande.vue, demande.empreinte,
                texture, sprite, out disque))
                return false;

            Debug.Log("[BBBUI2] " + Tag + " creature=" + demande.identifiant + " vue=" + Suffixe(demande.vue)
                + " ms=" + ((Time.realtimeSinceStartupAsDouble - debut) * 1000.0).ToString("0.0")
                + " disque=" + (disque ? "oui" : "non"));
            return true;
        }

        /// <summary>
        /// Nomme une planche rendue, l'écrit sur le disque si elle a un nom de fichier, et la
        /// remet aux personnages.
        /// </summary>
        public static bool GarderLaPlanche(string identifiant, VueDePortrait vue, string empreinte,
            Texture2D texture, Sprite sprite, out bool disque)
        {
            // If the authorization lapsed, the sheet is destroyed here. The caller must not use
            // texture or sprite after a false return.
            if (!new Autorisation(identifiant, empreinte).EstValide)
            {
                Detruire(sprite);
                Detruire(texture);
                disque = false;
                return false;
            }
            // reconnaissables à coup sûr quand on les retire plus tard
            texture.name = PrefixeDesPlanches + identifiant + "_" + Suffixe(vue);
            sprite.name = texture.name;
            // The raw pixels are read before Apply(false, true) makes the texture non-readable,
            // and only when there is a file name to write to.
            byte[] pixels = NomDeFichier(identifiant, vue, empreinte) != null ? texture.GetRawTextureData() : null;
            var format = texture.graphicsFormat;
            int largeur = texture.width;
            int hauteur = texture.height;
            // After this call the texture lives only on the GPU, which frees its CPU copy.
            texture.Apply(false, true);

            disque = pixels != null;
            if (disque)
                Ecrire(identifiant, vue, empreinte, pixels, format, largeur, hauteur);

            if (UI2PersonnagesRuntime.AccueillirUnRendu(identifiant, vue, empreinte, texture, sprite) == null)
            {
                // refusée : partie sur le disque, elle sera relue quand une place se libère
                if (disque)
                {
                    // The sheet refused by the budget will be on disk; its absence is forgotten
                    // and a budget reread is queued so it comes back when a slot frees up.
                    UI2PersonnagesRuntime.OublierLAbsence(identifiant, vue, empreinte);
                    Relire(identifiant, vue, empreinte, parLeBudget: true);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rend la planche d'un modèle d'une traite, sans agent. Le modèle d'origine n'est
        /// jamais touché : c'est un clone qui est rendu.
        /// </summary>
        public static bool RendreLaPlanche(Character modele, VueDePortrait vue,
            out Texture2D texture, out Sprite sprite, out string raison)
        {
            // With a null agent the core never awaits, so blocking on GetResult completes
            // synchronously on the calling thread.
            Planche planche = RendreLaPlancheCore(modele, vue, null, null).GetAwaiter().GetResult();
            texture = planche.texture;
            sprite = planche.sprite;
            raison = planche.raison;
            return planche.Ok;
        }

        /// <summary>
        /// Rend une planche par étapes, l'agent cédant la main entre elles (par défaut, un
        /// budget de 2 ms par image).
        /// </summary>
        public static Task<Planche> RendreLaPlancheAsync(
            Character modele,
            VueDePortrait vue,
            string adresse = null,
            IDeferAgent agent = null)
        {
            return RendreLaPlancheCore(
                modele,
                vue,
                agent ?? new HermesFrameBudgetDeferAgent(0.002f, false),
                adresse);
        }

        private static async Task<Planche> RendreLaPlancheCore(
            Character modele,
            VueDePortrait vue,
            IDeferAgent agent,
            string adresse)
        {
            Texture2D texture = null;
            Sprite sprite = null;
            string raison = string.Empty;
            if (modele == null)
            {
                raison = "modele-absent";
                return new Planche { raison = raison };
            }
            // This is counted even if the render then fails.
            rendusFaits++;
            NoterUneLectureGpu();

            // porteur inactif : les scripts du clone ne se réveillent pas dans la scène
            var porteur = new GameObject("~UI2PortraitRendu");
            // The holder is inactive before anything is cloned under it, so the clone's Awake and
            // OnEnable do not run.
            porteur.hideFlags = HideFlags.HideAndDontSave;
            porteur.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(modele.gameObject, porteur.transform, false);
                clone.name = modele.gameObject.name;
                // Only the staged path hides the clone, because it can survive across several
                // frames.
                if (agent != null)
                    clone.hideFlags = HideFlags.HideAndDontSave;
                if (!string.IsNullOrEmpty(adresse))
                    UI2PersonnagesRuntime.DeclarerUnClone(adresse, clone);
                if (agent != null)
                    await agent.BreakPoint();
                // pas de scripts actifs pendant le rendu
                foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
                    mb.enabled = false;
                var cloneChar = clone.GetComponent<Character>();
                if (cloneChar != null)
                {
                    // les disques n'ont pas leur place dans un portrait
                    CacherLeDisque(cloneChar.leftDisc);
                    CacherLeDisque(cloneChar.rightDisc);
                }
                // le visage « content » pour le portrait
                foreach (var controleur in clone.GetComponentsInChildren<CreatureFaceController>(true))
                    controleur.SetCell("content");

                var animateur = cloneChar != null ? cloneChar.animControllerUI : null;
                HermesRuntimePortraitRenderer.Portrait rendu;
                if (agent == null)
                {
                    rendu = HermesRuntimePortraitRenderer.RenderCreation(
                        clone, Cote(vue), vue == VueDePortrait.EnPied, animateur, false);
                }
                else
                {
                    rendu = await HermesRuntimePortraitRenderer.RenderCreationAsync(
                        clone, Cote(vue), vue == VueDePortrait.EnPied, animateur, agent);
                }
                texture = rendu.Texture;
                sprite = rendu.Sprite;
                // pas de répétition sur les bords
                texture.wrapMode = TextureWrapMode.Clamp;
                return new Planche { texture = texture, sprite = sprite };
            }
            catch (Exception e)
            {
                raison = "rendu-" + e.GetType().Name;
                // Partial results are destroyed so a failed render leaves no orphan textures.
                Detruire(sprite);
                Detruire(texture);
                texture = null;
                sprite = null;
                return new Planche { raison = raison };
            }
            finally
            {
                // Destroying the holder also destroys the clone under it, on success and on
                // failure.
                Detruire(porteur);
            }
        }

        private static void CacherLeDisque(GameObject disque)
        {
            if (disque == null) return;
            foreach (var rendu in disque.GetComponentsInChildren<Renderer>(true))
                rendu.enabled = false;
        }

        public static bool ExisteSurLeDisque(string identifiant, VueDePortrait vue, string empreinte)
        {
            string chemin = Chemin(identifiant, vue, empreinte);
            try { return chemin != null && File.Exists(chemin); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Lit le PNG d'une planche du disque : taille d'abord, dimensions ensuite, puis le budget
        /// (<paramref name="admettre"/>). Une image trop grosse, illisible ou du mauvais format
        /// est effacée.
        /// </summary>
        public static Lecture Lire(string identifiant, VueDePortrait vue, string empreinte,
            Func<long, bool> admettre, out Texture2D texture)
        {
            string chemin = Chemin(identifiant, vue, empreinte);
            texture = null;
            try
            {
                if (chemin == null || !File.Exists(chemin))
                    return Lecture.Absente;
                // Size is checked before reading, so a file over 2 MiB is never loaded into
                // memory; it is deleted.
                if (new FileInfo(chemin).Length > PlafondFichierOctets)
                {
                    Effacer(chemin);
                    return Lecture.Illisible;
                }
                // Une seule charge : le PNG est lu une fois, puis sondé et décodé depuis le tampon.
                byte[] octets = File.ReadAllBytes(chemin);
                int largeur, hauteur;
                int cote = Cote(vue);
                // Dimensions are probed from the PNG header before decoding; a file that is not
                // 256 by 256 for its view is deleted.
                if (!HermesGlbPreControle.TryLireLesDimensions(octets, 0, octets.Length, out largeur, out hauteur)
                    || largeur != cote || hauteur != cote)
                {
                    Effacer(chemin);
                    return Lecture.Illisible;
                }
                // The budget is asked only after the file is confirmed valid, and no texture
                // exists yet if it refuses.
                if (admettre != null && !admettre(UI2PersonnagesRuntime.PoidsDUnePlanche(cote)))
                    return Lecture.RefuseeParLeBudget;
                // The 2x2 size is only a placeholder; LoadImage resizes the texture, and passing
                // true makes it non-readable.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(octets, true))
                {
                    Detruire(texture);
                    texture = null;
                    Effacer(chemin);
                    return Lecture.Illisible;
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.name = PrefixeDesPlanches + identifiant + "_" + Suffixe(vue);
                return Lecture.Lue;
            }
            catch (Exception)
            {
                Detruire(texture);
                texture = null;
                return Lecture.Illisible;
            }
        }

        /// <summary>
        /// La même lecture, le disque hors du thread principal et le décodage en fond.
        /// </summary>
        internal static async Task<(Lecture lecture, Texture2D texture)> LireAsync(
            string identifiant, VueDePortrait vue, string empreinte, Func<long, bool> admettre)
        {
            string chemin = Chemin(identifiant, vue, empreinte);
            int cote = Cote(vue);
            byte[] charge = null;
            Texture2D texture = null;
            try
            {
                Lecture geometrie = await Task.Run(() =>
                {
                    if (chemin == null || !File.Exists(chemin)) return Lecture.Absente;
                    if (new FileInfo(chemin).Length > PlafondFichierOctets) { Effacer(chemin); return Lecture.Illisible; }
                    byte[] octets = File.ReadAllBytes(chemin);
                    // The probed bytes are kept so that deletion later can confirm it is the same
                    // file.
                    charge = octets;
                    int largeur; int hauteur;
                    if (!HermesGlbPreControle.TryLireLesDimensions(octets, 0, octets.Length, out largeur, out hauteur) || largeur != cote || hauteur != cote)
                    { Effacer(chemin); return Lecture.Illisible; }
                    return Lecture.Lue;
                });
                if (geometrie != Lecture.Lue)
                    return (geometrie, null);
                if (admettre != null && !admettre(UI2PersonnagesRuntime.PoidsDUnePlanche(cote)))
                    return (Lecture.RefuseeParLeBudget, null);
                texture = await HermesImagesEnFond.ChargerFichier(chemin, false, false, false);
                // le fichier a pu changer entre le sondage et le décodage
                if (texture.width != cote || texture.height != cote)
                    throw new InvalidDataException("dimensions-de-planche-changees");
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.name = PrefixeDesPlanches + identifiant + "_" + Suffixe(vue);
                return (Lecture.Lue, texture);
            }
            catch (InvalidDataException)
            {
                Detruire(texture);
                // n'efface que le fichier sondé, pas un remplaçant écrit depuis
                await Task.Run(() =>
                {
                    try
                    {
                        // The file is deleted only if its bytes still equal the probed ones, so a
                        // newer file written at the same path survives.
                        if (charge != null && File.Exists(chemin)
                            && File.ReadAllBytes(chemin).SequenceEqual(charge)) Effacer(chemin);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                });
                return (Lecture.Illisible, null);
            }
            catch (Exception)
            {
                Detruire(texture);
                return (Lecture.Indisponible, null);
            }
        }

        /// <summary>
        /// Écrit le PNG, encodage puis disque HORS du thread principal. Les écritures se suivent,
        /// chacune attendant la précédente ; le fichier est écrit à côté puis mis en place.
        /// </summary>
        private static void Ecrire(string identifiant, VueDePortrait vue, string empreinte, byte[] brut,
            UnityEngine.Experimental.Rendering.GraphicsFormat format, int largeur, int hauteur)
        {
            string chemin = Chemin(identifiant, vue, empreinte);
            if (chemin == null) return;
            Task precedente = derniereEcriture;
            // Writes are chained: each task first waits for the previous one, so two writes never
            // overlap and Ranger runs after every write.
            derniereEcriture = Task.Run(delegate
            {
                // A failed earlier write does not block this one.
                try { precedente.Wait(); } catch (Exception) { }
                try
                {
                    // l'encodage PNG se fait sur ce worker, pas sur le thread principal
                    byte[] png = ImageConversion.EncodeArrayToPNG(brut, format, (uint)largeur, (uint)hauteur);
                    string dossier = Path.GetDirectoryName(chemin);
                    Directory.CreateDirectory(dossier);
                    // Writing to ".partiel" first, then moving into place, means a reader never
                    // sees a half-written PNG under the final name.
                    string partiel = chemin + ".partiel";
                    File.WriteAllBytes(partiel, png);
                    // File.Move fails if the target exists, so the old file is removed first.
                    if (File.Exists(chemin)) File.Delete(chemin);
                    File.Move(partiel, chemin);
                    Ranger(dossier);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[BBBUI2] " + Tag + " creature=" + identifiant
                        + " raison=ecriture-" + e.GetType().Name
                        + " consequence=rendu-garde-en-memoire-seulement");
                }
            });
        }

        /// <summary>Au-delà du plafond de fichiers, les plus anciens sont effacés.</summary>
        private static void Ranger(string dossier)
        {
            // Only *.png is counted, so leftover ".partiel" files are neither counted nor cleaned
            // here.
            FileInfo[] fichiers = new DirectoryInfo(dossier).GetFiles("*.png");
            if (fichiers.Length <= PlafondFichiers) return;
            // Sorting oldest first, the surplus is deleted: with 260 files and a cap of 256, the
            // four oldest go.
            Array.Sort(fichiers, delegate(FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
            for (int i = 0; i < fichiers.Length - PlafondFichiers; i++)
                Effacer(fichiers[i].FullName);
        }

        private static void Effacer(string chemin)
        {
            try { File.Delete(chemin); } catch (Exception) { }
        }

        private static void Detruire(UnityEngine.Object objet)
        {
            if (objet == null) return;
            // Destroy is deferred and only allowed in play; DestroyImmediate is used in the editor
            // and in tests.
            if (Application.isPlaying) UnityEngine.Object.Destroy(objet);
            else UnityEngine.Object.DestroyImmediate(objet);
        }

        public static void ResetForTests()
        {
            demandesEnVol.Clear();
            file.Clear();
            enAttenteDeBudget.Clear();
            // Bumping the generation silences any pump, pass or write callback from before the
            // reset.
            generation++;
            pompeEnRoute = false;
            rendusFaits = 0;
            lecturesGpu = 0;
        }

        /// <summary>Oublie la recette : la prochaine lecture la recalcule.</summary>
        public static void OublierLaRecettePourLesBancs()
        {
            recette = null;
        }

        /// <summary>
        /// L'autorisation d'une demande : valide tant que le tour, la session, la recette et
        /// l'empreinte servie du personnage n'ont pas changé.
        /// </summary>
        internal readonly struct Autorisation
        {
            private readonly int tour;
            private readonly int session;
            private readonly string id;
            private readonly string sha;
            private readonly string recetteLue;
            internal Autorisation(string id, string sha)
            { this.id = id; this.sha = sha ?? string.Empty; tour = UI2PortraitsRendus.generation; session = UI2Stubs.GenerationDeSession; recetteLue = UI2PortraitsRendus.Recette; }
            /// <summary>
            /// This compares against the raw recipe field, not the property, so checking validity
            /// never triggers a synchronous recipe read.
            /// </summary>
            internal bool EstValide => tour == UI2PortraitsRendus.generation
                && session == UI2Stubs.GenerationDeSession && recetteLue == UI2PortraitsRendus.recette
                && string.Equals(sha, UI2PersonnagesRuntime.EmpreinteServieDuPortrait(id), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>L'agent d'un portrait : il cède la main pendant la partie et au-delà du budget de l'image.</summary>
        private sealed class AgentDePortrait : IDeferAgent
        {
            private readonly HermesFrameBudgetDeferAgent budget
                = new HermesFrameBudgetDeferAgent(0.002f, false);
            public bool ShouldDefer() { return PartieEnCours || budget.ShouldDefer(); }
            public bool ShouldDefer(float duree) { return PartieEnCours || budget.ShouldDefer(duree); }
            public Task BreakPoint(float duree) { return BreakPoint(); }
            public async Task BreakPoint()
            {
                do
                {
                    // The outer loop waits again if a match started while the frame budget was
                    // yielding, so it never returns during a match.
                    while (PartieEnCours)
                        await HermesImagesEnFond.ImageSuivante();
                    await budget.BreakPoint();
                }
                while (PartieEnCours);
            }
        }

        /// <summary>Résultat du rendu d'une planche ; <see cref="raison"/> dit pourquoi elle manque.</summary>
        public sealed class Planche
        {
            public Texture2D texture;
            public Sprite sprite;
            /// <summary>
            /// A sheet is usable only when both its texture and its sprite exist.
            /// </summary>
            public bool Ok => texture != null && sprite != null;
            public string raison = string.Empty;
        }

        public enum Lecture
        {
            Absente,
            Lue,
            RefuseeParLeBudget,
            Illisible,
            Indisponible
        }

        private struct Demande
        {
            public string identifiant;
            public string adresse;
            public string empreinte;
            public VueDePortrait vue;
            public bool relire;
        }
    }
}
