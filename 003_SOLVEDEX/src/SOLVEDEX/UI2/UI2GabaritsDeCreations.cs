using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SOLVEDEX.CreationDerivatives;
using GLTFast;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le cache de gabarits des créations servies, séparé du cache des pièces gratuites.
    /// Il réutilise le chargeur privé et refuse toutes les branches de compatibilité.
    /// </summary>
    public static class UI2GabaritsDeCreations
    {
        public const string Tag = "UI2_CREATIONS_MENUS";
        public const string RaisonRetiree = "creation_retiree";
        public const string RaisonIntrouvable = "creation_introuvable";
        public const string RaisonIllisible = "creation_illisible";
        public const string RaisonEnChargement = "creation_en_chargement";
        public const string RaisonIndisponible = "creation_indisponible";

        private static readonly Dictionary<string, Entree> entrees =
            new Dictionary<string, Entree>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> sceauParId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, KeyValuePair<UI2ContenuDescripteur, string>>
            descripteursConnus =
                new Dictionary<string, KeyValuePair<UI2ContenuDescripteur, string>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> refusesDeLaSession =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> illisiblesDeLaSession =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> echecsReseau =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> cleDEchecParId =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> telechargesDeLaSession = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<Porteur> porteurs = new List<Porteur>();
        private static readonly Dictionary<int, KeyValuePair<UnityEngine.Object, HashSet<string>>> demandeurs =
            new Dictionary<int, KeyValuePair<UnityEngine.Object, HashSet<string>>>();
        private static readonly List<Task<CosmeticPieceGabarit>> abandonnees = new List<Task<CosmeticPieceGabarit>>();
        private static int generationVue = -1;
        private static bool demandeDesMiniScenes;
        private static int ouvertures;
        private static int version;
        private static GameObject racine;

        /// <summary>
        /// Change quand l'état d'une création servie change. Une vitrine compare ce numéro
        /// avant et après une passe : la plupart des passes ne trouvent rien à corriger.
        /// </summary>
        public static int Version => version;

        /// <summary>Nombre de gabarits générés tenus en mémoire.</summary>
        public static int GabaritsVivants
        {
            get
            {
                var n = 0;
                foreach (var e in entrees.Values)
                    if (e.gabarit != null)
                        n++;
                return n;
            }
        }

        /// <summary>Nombre de récoltes en cours.</summary>
        public static int EnVol
        {
            get
            {
                var n = 0;
                foreach (var e in entrees.Values)
                    if (e.etat == Etat.EnVol)
                        n++;
                return n;
            }
        }

        /// <summary>Créations dont le téléchargement s'est achevé depuis le dernier match.</summary>
        public static int TelechargementsDeLaSession => telechargesDeLaSession.Count;

        /// <summary>Les ouvertures d'écran comptées depuis la dernière libération.</summary>
        public static int OuverturesDEcran => ouvertures;

        /// <summary>
        /// La clé d'une entrée : l'empreinte du paquet, jamais la seule étiquette. Une
        /// republication sous la même étiquette est vue comme un inconnu.
        /// </summary>
        public static string Cle(string id, string sceau) =>
            (id ?? string.Empty) + "@" + (sceau ?? string.Empty).ToLowerInvariant();

        /// <summary>
        /// Le gabarit résident d'une création pour le sceau présentement demandé, ou null.
        /// Synchrone : le chemin d'affichage ne dépend jamais du réseau.
        /// </summary>
        public static CosmeticPieceGabarit GabaritResident(string id)
        {
            SurveillerLaSession();
            var entree = EntreeCourante(id);
            return entree == null || entree.etat != Etat.Prete || entree.gabarit == null || !entree.gabarit.Ok
                ? null
                : entree.gabarit;
        }

        /// <summary>L'état d'une création pour le sceau courant, sans rien acquérir.</summary>
        public static Etat EtatDe(string id)
        {
            SurveillerLaSession();
            if (string.IsNullOrEmpty(id)) return Etat.Absente;
            // A retirement reported by the catalogue wins over anything cached under any seal.
            if (refusesDeLaSession.ContainsKey(id) || UI2CreationsServies.EstRetiree(id)) return Etat.Introuvable;
            var sceau = SceauCourant(id);
            // With no known seal there is no key to look up, so the creation counts as absent.
            if (sceau.Length == 0) return Etat.Absente;
            var cle = Cle(id, sceau);
            if (illisiblesDeLaSession.ContainsKey(cle)) return Etat.Refusee;
            if (entrees.TryGetValue(cle, out var entree) &&
                (entree.etat == Etat.Prete || entree.etat == Etat.EnVol))
                return entree.etat;
            // Any entry state other than ready or in flight falls through to the failure table, so
            // an entry reset to absent after a failure still reads as a network failure until a
            // retry clears it.
            return echecsReseau.ContainsKey(cle) ? Etat.EchecReseau : Etat.Absente;
        }

        /// <summary>
        /// Vrai quand le paquet de ce descripteur est déjà sur le disque pour ce sceau.
        /// Une question de fichiers : pas de validation, pas de réseau. Sert l'inscription
        /// du menu, qui n'apprend parfois le descripteur qu'une ouverture après que la
        /// UI2CreatureStage l'a demandé : elle peut alors rendre la main correctement.
        /// </summary>
        public static bool SurLeDisque(string id)
        {
            var etat = EtatDe(id);
            if (etat == Etat.EchecReseau || etat == Etat.Introuvable || etat == Etat.Refusee ||
                UI2CreationsServies.EstRetiree(id) || EchecPasEncoreRetentable(id)) return false;
            string sceau;
            // The descriptor sources are tried in the same order as in the id-only `Demander`:
            // served catalogue first, then public studio pieces, then descriptors remembered while
            // the catalogue is not yet served.
            if (UI2CreationsServies.TryTrouver(id, out var creation))
                sceau = creation.descripteur.Valide ? creation.descripteur.packageSha256 : string.Empty;
            else if (UI2PiecesDeStudio.DescripteurPublic(id, out var descripteurPublic, out _))
                sceau = CreationDerivativesPolitique.ModeCapable && descripteurPublic.Valide
                    ? descripteurPublic.packageSha256
                    : string.Empty;
            else if (!UI2CreationsServies.Servies &&
                     descripteursConnus.TryGetValue(id, out var connu))
                sceau = connu.Key.packageSha256;
            else return false;
            if (string.IsNullOrEmpty(sceau) ||
                illisiblesDeLaSession.ContainsKey(Cle(id, sceau)) ||
                !UI2PaquetsDeCosmetique.PretPourCeSceau(id, sceau))
                return false;
            // In capable mode, bytes on disk are not enough. A derived piece must also be recorded
            // whose projected fingerprint matches this seal.
            if (!CreationDerivativesPolitique.ModeCapable) return true;
            var acquis = UI2PaquetsDeCosmetique.DeriveAcquis(id);
            return acquis != null && string.Equals(
                acquis.EmpreinteProjetee, sceau, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Le motif canonique d'une pièce de studio servie alors que sa porte vient de
        /// fermer. Sans ce motif, le bras générique présente la pièce comme absente ouvrable.
        /// </summary>
        public static string PorteDeLaPiecePublique(string id)
        {
            // Served pieces, pieces unknown to the studio and pieces requested outside the menus
            // keep the generic reason. Only a public studio piece can report the closed gate.
            if (string.IsNullOrEmpty(id) ||
                UI2CreationsServies.EstUnePieceServie(id) ||
                (!UI2PiecesDeStudio.DescripteurPublic(id, out _, out _) &&
                 !UI2PiecesDeStudio.InscriteParLaGalerie(id)) ||
                UI2PaquetsDeCosmetique.DemandeeHorsDesMenus(id))
                return null;
            var entree = EntreeCourante(id);
            // The "plus-voulue" reason applies only to an entry that the mini-scenes alone asked
            // for and that no showcase or model holds any more.
            return entree != null && entree.miniScenesSeulement && !EstTenue(entree)
                ? "plus-voulue"
                : null;
        }

        /// <summary>
        /// Quand c'est vrai, les gabarits acquis à ce tour d'avance sont marqués
        /// miniScenesSeulement : ils ne sont tenus que par l'entrée des miniScènes, et à
        /// sa fermeture ils sont libérés. C'est la seule demande qui n'est pas tenue par
        /// une vitrine : sans ce marquage ils resteraient vivants pour la durée du match.
        /// </summary>
        public static Etat DemanderPourLesMiniScenes(string id)
        {
            // The previous value of the flag is restored even if the request throws, so the flag
            // never stays set for later ordinary requests.
            var avant = demandeDesMiniScenes;
            demandeDesMiniScenes = true;
            try
            {
                // The mini-scene mark is read in the overload that takes a descriptor, while the
                // flag is still set.
                return Demander(id, true);
            }
            finally
            {
                demandeDesMiniScenes = avant;
            }
        }

        private static bool EchecPasEncoreRetentable(string id)
        {
            // Both lookups must succeed: `cleDEchecParId` gives the last failed key for the id,
            // and `echecsReseau` holds the opening at which it failed.
            if (!cleDEchecParId.TryGetValue(id, out var cle) || !echecsReseau.TryGetValue(cle, out var ouverture))
                return false;
            // A definitive refusal is reported by `EtatDe` as its own state, so it is not also
            // counted as a pending network failure here.
            if (refusesDeLaSession.ContainsKey(id) || illisiblesDeLaSession.ContainsKey(cle)) return false;
            var sceau = SceauCourant(id);
            // The recorded failure key must be exactly id + "@" + the current seal, with the seal
            // compared without regard to case. If the id now points at another seal, the old
            // failure no longer blocks.
            if (sceau.Length == 0 || cle.Length != id.Length + 1 + sceau.Length || cle[id.Length] != '@' ||
                string.CompareOrdinal(cle, 0, id, 0, id.Length) != 0 ||
                string.Compare(cle, id.Length + 1, sceau, 0, sceau.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            // A network failure stamped at opening N stays blocking while `ouvertures <= N`. With
            // a failure noted at opening 3, a retry is only allowed once `NoterUneOuverture` has
            // moved the counter to 4. The retry is also held back while the package layer reports
            // a back-off for this id and seal.
            return ouvertures <= ouverture || UI2PaquetsDeCosmetique.EnRecul(id, sceau);
        }

        /// <summary>Vrai uniquement quand le serveur a refusé cette création, sans doute possible.</summary>
        public static bool RefusDefinitif(string id, out string raison)
        {
            raison = string.Empty;
            var etat = EtatDe(id);
            if (etat == Etat.Introuvable)
            {
                // A retirement by the catalogue and a 403 or 404 refusal both read as
                // `Introuvable`. The reason tells the two apart.
                raison = UI2CreationsServies.EstRetiree(id) ? RaisonRetiree : RaisonIntrouvable;
                return true;
            }
            if (etat == Etat.Refusee)
            {
                raison = RaisonIllisible;
                return true;
            }
            return false;
        }

        public static string RaisonDe(string id)
        {
            if (RefusDefinitif(id, out var definitif)) return definitif;
            switch (EtatDe(id))
            {
                case Etat.Prete: return string.Empty;
                case Etat.EchecReseau: return RaisonIndisponible;
                // Absent and in-flight both read as still loading, so a creation not yet requested
                // is shown as pending rather than refused.
                default: return RaisonEnChargement;
            }
        }

        /// <summary>
        /// Le motif différé d'une pièce du studio. L'arrivée d'un nouveau tenant peut
        /// faire passer une création servie en pause sans que son génome, donc sa clé,
        /// change : l'emplacement ne se rebâtit alors pas tout seul. On dit la vraie
        /// cause, et c'est elle que le chemin paresseux compare pour rebâtir au retour.
        /// </summary>
        public static string RaisonDuRepli(string id, bool pieceDeStudio)
        {
            if (!pieceDeStudio)
                return RaisonDe(id);
            if (EtatDe(id) == Etat.EchecReseau)
            {
                var motif = UI2PaquetsDeCosmetique.RaisonDuRefus(id) ?? string.Empty;
                // The pause reason is used when the refusal reason contains "quota", or when a
                // piece that is not served finds the studio display suspended.
                var pause = motif.IndexOf("quota", StringComparison.Ordinal) >= 0
                            | (!UI2CreationsServies.EstUnePieceServie(id) &&
                               UI2PiecesDeStudio.AffichageSuspendu);
                if (pause) return RaisonPieceAffichageEnPause;
            }
            return RaisonPieceIndisponible;
        }

        // Ce motif est aussi celui d'une pièce de studio inconnue. La séparation entre
        // celle-là et un code sans créateur se fait hors de ce cache.
        public const string RaisonPieceIndisponible = "piece_indisponible";

        /// <summary>
        /// La même impasse, quand la porte de ce tenant est fermée : le refus a posé le
        /// compte à rebours et un serveur en déficit ne servira rien tant qu'il court.
        /// </summary>
        public const string RaisonPieceAffichageEnPause = "piece_affichage_en_pause";

        /// <summary>
        /// Demande une création dont le descripteur est déjà connu, par l'id seul. Sert un
        /// état gardé tel quel d'une vitrine déjà montée. Sans un descripteur dans la clé,
        /// rien n'est téléchargé.
        /// </summary>
        public static Etat Demander(string id, bool acquerir)
        {
            SurveillerLaSession();
            if (string.IsNullOrEmpty(id)) return Etat.Absente;
            // A retirement is checked before the retry gate, so a retired creation reports
            // `Introuvable` even while a network failure is pending.
            if (UI2CreationsServies.EstRetiree(id)) return Etat.Introuvable;
            if (EchecPasEncoreRetentable(id)) return Etat.EchecReseau;
            if (UI2CreationsServies.TryTrouver(id, out var creation))
                return Demander(creation.descripteur, creation.emplacement, acquerir);
            if (UI2PiecesDeStudio.DescripteurPublic(id, out var descripteurPublic, out var emplacementPublic))
                return CreationDerivativesPolitique.ModeCapable
                    ? Demander(descripteurPublic, emplacementPublic, acquerir)
                    : Etat.Absente;
            // Tant que le catalogue n'est pas servi, une création déjà connue reste demandable.
            if (!UI2CreationsServies.Servies && descripteursConnus.TryGetValue(id, out var connu))
                return Demander(connu.Key, connu.Value, acquerir);
            // Le plafond du catalogue n'a pas encore été répondu : s'abstenir vaut mieux
            // que de déclarer une création du studio retirée.
            return UI2CreationsServies.Servies ? Etat.Introuvable : Etat.Absente;
        }

        /// <summary>
        /// Demande une création connue par son descripteur public : le menu, les boucles,
        /// l'hôte lui-même. En mode dérivé, le descripteur du paquet reste seulement
        /// «&#160;vérifié&#160;» côté serveur, mais ce catalogue commun peut distribuer un
        /// dérivé transcodé : la validation d'ici suit donc son packageSha256 déclaré (la
        /// clé de l'hôte), qui n'est pas celui du descripteur saisi par le joueur.
        /// </summary>
        public static Etat Demander(UI2ContenuDescripteur descripteur, string emplacement, bool acquerir)
        {
            SurveillerLaSession();
            if (!descripteur.Valide || descripteur.sorte != UI2ContenuDescripteur.Sorte.Cosmetique)
                return Etat.Refusee;
            var id = descripteur.id;
            // `refusesDeLaSession` is keyed by the id alone, so a refusal by right covers every
            // seal of that creation for the rest of the session.
            if (refusesDeLaSession.ContainsKey(id)) return Etat.Introuvable;
            // The seal and the descriptor are recorded before the refusal checks. `SceauCourant`
            // and the id-only `Demander` therefore always follow the latest descriptor seen for
            // the id.
            sceauParId[id] = descripteur.packageSha256;
            descripteursConnus[id] = new KeyValuePair<UI2ContenuDescripteur, string>(descripteur, emplacement ?? string.Empty);
            var cle = Cle(id, descripteur.packageSha256);
            // Unreadable packages are keyed by id and seal. A republished package under a new seal
            // gets a fresh attempt.
            if (illisiblesDeLaSession.ContainsKey(cle)) return Etat.Refusee;
            entrees.TryGetValue(cle, out var entree);
            var nouvelEssai = false;
            if (echecsReseau.TryGetValue(cle, out var ouverture))
            {
                // Un échec noté à la même ouverture ne se rejoue pas : effacer ces lignes en
                // fin de frame reviendrait à retélécharger indéfiniment la même pièce.
                if (!acquerir || ouvertures <= ouverture) return Etat.EchecReseau;
                nouvelEssai = true;
            }
            if (entree == null)
            {
                entree = new Entree
                {
                    cle = cle, id = id, sceau = descripteur.packageSha256,
                    descripteur = descripteur, emplacement = emplacement ?? string.Empty,
                    etat = Etat.Absente,
                    miniScenesSeulement = acquerir && demandeDesMiniScenes
                };
                entrees[cle] = entree;
            }
            else
            {
                // Une demande des vitrines ordinaires l'emporte sur une seule prévisualisation :
                // tenir des miniScènes n'expire pas une création déjà entrée dans le match.
                if (acquerir && !demandeDesMiniScenes)
                    entree.miniScenesSeulement = false;
                // Le réessai qu'on vient d'autoriser repart d'un état honnête.
                if (nouvelEssai && entree.etat == Etat.EchecReseau) entree.etat = Etat.Absente;
            }
            // A request that does not acquire only reports the state. It creates the entry but
            // never starts a download or a validation.
            if (entree.etat != Etat.Absente || !acquerir) return entree.etat;
            // Un paquet déjà reçu pour ce sceau est repris du disque.
            var dossierPret = string.Empty;
            // A package already received for this seal goes straight to validation without
            // touching the network. Outside capable mode, the seal's folder in the cache root is
            // also accepted when no transfer is running.
            if (UI2PaquetsDeCosmetique.PretPourCeSceau(id, descripteur.packageSha256))
                dossierPret = UI2PaquetsDeCosmetique.DossierPret(id);
            else if (UI2PaquetsDeCosmetique.EtatDe(id) != UI2PaquetsDeCosmetique.Etat.EnCours &&
                     !CreationDerivativesPolitique.ModeCapable)
            {
                var sur = DossierDuCache(descripteur.packageSha256);
                if (sur.Length > 0 && System.IO.Directory.Exists(sur)) dossierPret = sur;
            }
            // Outside play mode, with no relay and nothing on disk, there is no way to fetch the
            // package, so the entry stays absent.
            if (dossierPret.Length == 0 && !Application.isPlaying && UI2PaquetsDeCosmetique.Relais == null)
                return entree.etat;
            if (dossierPret.Length > 0)
            {
                // Bytes found on disk settle any earlier network failure for this key.
                echecsReseau.Remove(cle);
                entree.etat = Etat.EnVol;
                entree.motif = string.Empty;
                LancerLaValidation(entree, dossierPret);
                Journaliser(entree, "validation", "cache-disque");
            }
            else if (!Telecharger(entree, nouvelEssai))
            {
                return entree.etat;
            }
            // Only a step that actually started bumps the version. A declined download has already
            // returned above.
            version++;
            return entree.etat;
        }

        /// <summary>
        /// Obtient le paquet. Le téléchargement est gardé par sceau et par session, mais il
        /// parcourt les priorités du client : la pression de mémoire ne fabrique pas un refus
        /// public, elle attend l'occasion suivante après la porte globale.
        /// </summary>
        private static bool Telecharger(Entree entree, bool nouvelEssai)
        {
            var etat = UI2PaquetsDeCosmetique.EtatDe(entree.id);
            // Each seal is downloaded successfully at most once per session. A key already in
            // `telechargesDeLaSession`, with no transfer running, is refused instead of being
            // fetched again.
            if (telechargesDeLaSession.Contains(entree.cle) &&
                etat != UI2PaquetsDeCosmetique.Etat.EnCours)
            {
                Refuser(entree, Etat.Refusee, "deja-telecharge-dans-la-session");
                return true;
            }
            var parti = UI2PaquetsDeCosmetique.AcquerirPourLesMenus(entree.descripteur);
            etat = UI2PaquetsDeCosmetique.EtatDe(entree.id);
            // A temporary refusal from the package layer, such as memory pressure or a gate, is
            // stored as a network failure and not as a public refusal. The piece is then asked for
            // again at a later opening.
            if (!parti && etat == UI2PaquetsDeCosmetique.Etat.Refuse &&
                UI2PaquetsDeCosmetique.EstUnRefusTemporaire(entree.id))
            {
                var etaitEnEchec = entree.etat == Etat.EchecReseau;
                entree.etat = Etat.EchecReseau;
                entree.motif = UI2PaquetsDeCosmetique.RaisonDuRefus(entree.id);
                entree.octetsEnVol = false;
                // On a retry the stamp of the first failure is kept, so the next opening may try
                // again. Only a first failure records the current opening.
                if (!nouvelEssai)
                {
                    echecsReseau[entree.cle] = ouvertures;
                    cleDEchecParId[entree.id] = entree.cle;
                }
                // The decline is logged once, when the entry first enters network failure, and not
                // on every refused retry.
                if (!etaitEnEchec)
                    Journaliser(entree, "telechargement-decline",
                                $"motif={entree.motif} reprise=prochaine-occasion-apres-le-plancher-de-la-porte");
                return false;
            }
            if (nouvelEssai)
            {
                // A retry that actually starts clears the failure stamp, so `EtatDe` stops
                // reporting a network failure.
                echecsReseau.Remove(entree.cle);
                Debug.Log($"[BBBUI2] {Tag} piece={entree.id} " +
                          $"sceau={UI2Loadout.Prefixe(entree.sceau)} etape=nouvel-essai " +
                          "detail=ouverture-d-ecran");
            }
            entree.etat = Etat.EnVol;
            entree.motif = string.Empty;
            entree.octetsEnVol = true;
            Journaliser(entree, "telechargement",
                        (parti ? "parti" : $"rejoint porte={etat}") +
                        " regle=un-reussi-par-sceau-et-par-session");
            return true;
        }

        /// <summary>
        /// Déclare les créations du menu d'une vitrine. Un ensemble vide ou null retire
        /// la vitrine : rien ne survit à la fermeture de l'écran.
        /// </summary>
        public static void Vouloir(UnityEngine.Object vitrine, IList<string> ids)
        {
            SurveillerLaSession();
            if (ReferenceEquals(vitrine, null)) return;
            // Showcases are keyed by instance ID. The object itself is kept alongside, so a
            // destroyed showcase can be detected and purged.
            var cle = vitrine.GetInstanceID();
            if (ids == null || ids.Count == 0)
            {
                // An empty or null list removes the showcase, and a sweep runs only if there was
                // something to remove.
                if (demandeurs.Remove(cle)) Balayer();
                return;
            }
            var ensemble = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < ids.Count; i++)
                if (!string.IsNullOrEmpty(ids[i])) ensemble.Add(ids[i]);
            // The new set replaces the old one in every case. An identical set skips the sweep,
            // since nothing can have been let go.
            var inchange = demandeurs.TryGetValue(cle, out var precedent) &&
                           precedent.Value.SetEquals(ensemble);
            demandeurs[cle] = new KeyValuePair<UnityEngine.Object, HashSet<string>>(vitrine, ensemble);
            if (inchange) return;
            // Un ensemble changé peut lâcher des créations : on libère celles que plus
            // personne ne tient.
            Balayer();
        }

        /// <summary>
        /// Comme les pièces gratuites, le cache du menu ne travaille pas hors écran. Une
        /// vitrine repasse ensuite et consomme seulement les gabarits déjà chauds.
        /// </summary>
        public static void NoterUneOuverture()
        {
            try
            {
                // A harvest that throws must not stop the opening from being counted. If it did,
                // failures stamped at this opening would never become retryable.
                Avancer();
            }
            catch (Exception erreur)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} ouverture=recolte-en-echec " +
                                 $"type={erreur.GetType().Name} message={erreur.Message}");
            }
            // The counter moves only after `Avancer` has run. Failures recorded while harvesting
            // therefore carry this opening's number and can be retried from the next opening on.
            ouvertures++;
            // Entries in network failure may have just become retryable. Bumping the version makes
            // the showcases run another pass and ask for them again.
            if (echecsReseau.Count > 0) version++;
        }

        /// <summary>
        /// Les créations d'un écran se concluent à sa fermeture. Les gabarits déjà
        /// greffés au match vivant, eux, ne sont jamais libérés de force.
        /// </summary>
        public static void FermetureDEcran(UI2MenuBase ecran)
        {
            // With no showcase and no holder, no creation can be waiting to be returned, so the
            // showcases are not even listed.
            if (ReferenceEquals(ecran, null) || (demandeurs.Count == 0 && porteurs.Count == 0)) return;
            try
            {
                foreach (var vitrine in VitrinesConnues())
                    vitrine.RendreLesCreationsALaFermetureDe(ecran);
            }
            catch (Exception erreur)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} fermeture=en-echec ecran={ecran.name} " +
                                 $"type={erreur.GetType().Name} message={erreur.Message}");
            }
        }

        /// <summary>
        /// Libération plancher au premier écran d'avant-match : les modèles qui portent
        /// encore une création sont dépouillés, porteurs et vitrines sont oubliés, puis
        /// tout ce qui n'est plus tenu est libéré.
        /// </summary>
        public static int LibererPourLeMatch()
        {
            try
            {
                SurveillerLaSession();
                var porteursAvant = porteurs.Count;
                var vitrinesAvant = demandeurs.Count;
                // Holders are grouped by model, so each model is stripped once even when it wears
                // several generated pieces.
                var proprietaires = new List<GameObject>();
                for (var i = 0; i < porteurs.Count; i++)
                    if (porteurs[i].racine != null && !proprietaires.Contains(porteurs[i].racine))
                        proprietaires.Add(porteurs[i].racine);
                for (var i = 0; i < proprietaires.Count; i++)
                    Depouiller(proprietaires[i]);
                // Holders and showcases are cleared before the sweep, so every template that is no
                // longer in flight is released.
                porteurs.Clear();
                demandeurs.Clear();
                var liberes = Balayer();
                if (liberes > 0 || porteursAvant > 0 || vitrinesAvant > 0)
                    Debug.Log($"[BBBUI2] {Tag} liberation=debut-de-match liberes={liberes} " +
                              $"porteurs={porteursAvant} vitrines={vitrinesAvant} " +
                              $"residents={GabaritsVivants} enVol={EnVol}");
                return liberes;
            }
            catch (Exception erreur)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} liberation=debut-de-match-en-echec " +
                                 $"type={erreur.GetType().Name} message={erreur.Message}");
                return 0;
            }
        }

        private static List<UI2CreatureStage> VitrinesConnues()
        {
            var vitrines = new List<UI2CreatureStage>();
            foreach (var paire in demandeurs.Values)
            {
                var vitrine = paire.Key as UI2CreatureStage;
                if (vitrine != null && !vitrines.Contains(vitrine)) vitrines.Add(vitrine);
            }
            // Des créations peuvent survivre à la première vitrine qui les a demandées
            // quand une autre vitrine du même écran les affiche encore.
            for (var i = 0; i < porteurs.Count; i++)
            {
                // The search includes inactive parents, so a showcase hidden during closing is
                // still reached.
                var vitrine = porteurs[i].racine != null
                    ? porteurs[i].racine.GetComponentInParent<UI2CreatureStage>(true)
                    : null;
                if (vitrine != null && !vitrines.Contains(vitrine)) vitrines.Add(vitrine);
            }
            return vitrines;
        }

        /// <summary>
        /// Enregistre les emplacements du modèle qui portent un gabarit de ce cache : tant
        /// qu'ils le portent, le gabarit n'est pas libéré.
        /// </summary>
        public static void DeclarerLesPorteurs(GameObject racineDuModele, CosmeticAttach attache)
        {
            if (racineDuModele == null || attache == null) return;
            for (var i = 0; i < CosmeticsCatalog.TypesPosables.Length; i++)
            {
                var type = CosmeticsCatalog.TypesPosables[i];
                var slug = attache.SlugPose(type);
                // Only slots wearing a "generee:" slug belong to this cache. Free pieces are
                // skipped.
                if (!slug.StartsWith("generee:", StringComparison.Ordinal)) continue;
                var entree = EntreeDuSlug(slug);
                // A slug whose template is not resident here is not tracked. Duplicates for the
                // same model, slot type and slug are ignored.
                if (entree == null || DejaPorteur(racineDuModele, type, slug)) continue;
                porteurs.Add(new Porteur { racine = racineDuModele, attache = attache, type = type, slug = slug, cle = entree.cle });
            }
        }

        /// <summary>
        /// Dépouille les emplacements encore servis par une création, au moment où le
        /// modèle va quitter la scène.
        /// </summary>
        public static void RetirerDuModele(GameObject racineDuModele, string raison)
        {
            if (racineDuModele == null) return;
            // Stripping also removes every holder of this model, so the sweep below can free
            // templates that only this model held.
            if (Depouiller(racineDuModele))
                Debug.Log($"[BBBUI2] {Tag} retire={racineDuModele.name} raison={raison ?? "(aucune)"}");
            // Une copie du même personnage peut être détruite alors qu'une autre garde
            // encore un gabarit de notre cache. Sa fin ne libère que ce qui devient orphelin.
            Balayer();
        }

        /// <summary>
        /// Oublie les porteurs d'un modèle sans toucher à sa tenue : ce cache n'en est
        /// plus propriétaire.
        /// </summary>
        public static void Lacher(GameObject racineDuModele)
        {
            if (racineDuModele == null || porteurs.Count == 0) return;
            var lache = false;
            for (var i = porteurs.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that `RemoveAt` does not skip the next holder.
                if (porteurs[i].racine != racineDuModele) continue;
                porteurs.RemoveAt(i);
                lache = true;
            }
            // Un balayage ultérieur ne dépouillera plus ce modèle.
            if (lache) Balayer();
        }

        private static bool Depouiller(GameObject racineDuModele)
        {
            var attache = racineDuModele.GetComponent<CosmeticAttach>();
            if (attache == null) return false;
            var depouille = false;
            // The three slots are kept in the order hat, glasses, boots, the order in which
            // `AppliquerLaTenuePipeline` takes them. A generated slot becomes an empty string and
            // every other slot keeps its slug.
            var tenue = new string[3];
            var emplacements = new[] { "hat", "glasses", "boots" };
            for (var i = 0; i < emplacements.Length; i++)
            {
                var slug = attache.SlugPose(emplacements[i]);
                if (slug.StartsWith("generee:", StringComparison.Ordinal))
                {
                    depouille = true;
                    tenue[i] = string.Empty;
                }
                else tenue[i] = slug;
            }
            if (!depouille) return false;
            // The whole outfit is applied again without the generated pieces before the holders
            // are dropped. Dropping first would let a sweep dispose templates the model still
            // renders.
            CosmeticAttach.AppliquerLaTenuePipeline(
                racineDuModele, racineDuModele.GetComponent<CosmeticAnchors>(),
                racineDuModele.GetComponent<CreatureAvatar>(),
                tenue[0], tenue[1], tenue[2]);
            for (var i = porteurs.Count - 1; i >= 0; i--)
                if (porteurs[i].racine == racineDuModele) porteurs.RemoveAt(i);
            return true;
        }

        /// <summary>
        /// Récolte les téléchargements et validations hors-fil terminés, puis annonce une
        /// version nouvelle à chaque état visible modifié. Les vitrines gardent leur jeton
        /// avant et après leur passe : une passe sans changement ne refabrique rien.
        /// </summary>
        public static void Avancer()
        {
            SurveillerLaSession();
            // Abandoned factory tasks are checked even when no entry is left.
            RecolterLesAbandonnees();
            if (entrees.Count == 0) return;
            // The in-flight entries are copied out first, because advancing one can add to or
            // change the dictionary.
            List<Entree> enVol = null;
            foreach (var entree in entrees.Values)
                if (entree.etat == Etat.EnVol)
                {
                    enVol ??= new List<Entree>();
                    enVol.Add(entree);
                }
            if (enVol == null) return;
            var changement = false;
            for (var i = 0; i < enVol.Count; i++)
            {
                try
                {
                    changement |= AvancerUneEntree(enVol[i]);
                }
                catch (Exception erreur)
                {
                    // Any exception while advancing one entry refuses that entry for the session,
                    // and the other in-flight entries are still advanced.
                    Refuser(enVol[i], Etat.Refusee, "exception-" + erreur.GetType().Name);
                    changement = true;
                }
            }
            if (changement)
            {
                version++;
                // A change can leave results that nobody holds any more, so a sweep follows at
                // once.
                Balayer();
            }
        }

        private static bool AvancerUneEntree(Entree entree)
        {
            if (entree.octetsEnVol)
            {
                // Une pièce quittée pendant le transfert n'a demandé que ses octets : elle est
                // mise au chaud pour la plateforme, sans entrée dans le match ni fabrication.
                if (UI2PaquetsDeCosmetique.PretPourCeSceau(entree.id, entree.sceau))
                {
                    entree.octetsEnVol = false;
                    // From here on the seal counts as downloaded for the session, and a later
                    // download of the same seal is refused.
                    telechargesDeLaSession.Add(entree.cle);
                    echecsReseau.Remove(entree.cle);
                    if (!EstTenue(entree))
                    {
                        // An unheld piece goes back to absent with its bytes kept on disk. A later
                        // request validates them from there.
                        entree.etat = Etat.Absente;
                        Journaliser(entree, "octets-arrives", "plus-voulue-rangee-puis-liberee");
                        return true;
                    }
                    LancerLaValidation(entree, UI2PaquetsDeCosmetique.DossierPret(entree.id));
                    // The result stays false: the entry is still in flight, now waiting on
                    // validation.
                    return false;
                }
                switch (UI2PaquetsDeCosmetique.EtatDe(entree.id))
                {
                    case UI2PaquetsDeCosmetique.Etat.EnCours: return false;
                    case UI2PaquetsDeCosmetique.Etat.Refuse:
                        entree.octetsEnVol = false;
                        var motif = UI2PaquetsDeCosmetique.RaisonDuRefus(entree.id);
                        if (UI2PaquetsDeCosmetique.EstUnRefusTemporaire(entree.id))
                            Refuser(entree, Etat.EchecReseau, motif);
                        // Le serveur a décidé : la création n'est pas servie.
                        else if (EstUnRefusDeDroit(motif))
                            Refuser(entree, Etat.Introuvable, motif);
                        else Refuser(entree, Etat.Refusee, motif);
                        return true;
                    case UI2PaquetsDeCosmetique.Etat.Pret:
                        // Une autre empreinte revendiquerait le dossier de ce sceau.
                        entree.octetsEnVol = false;
                        // The package layer is ready, but not for this seal, so this entry does
                        // not take the folder.
                        Refuser(entree, Etat.Refusee, "paquet-sous-une-autre-empreinte"); return true;
                    default:
                        // Le transfert s'est arrêté sans verdict : on ne le relance que si la
                        // pièce est encore tenue.
                        entree.octetsEnVol = false;
                        if (!EstTenue(entree))
                        {
                            entree.etat = Etat.Absente;
                            Journaliser(entree, "interrompue", "plus-voulue-rien-retenu");
                            return true;
                        }
                        Journaliser(entree, "interrompue", "tenue-de-nouveau-redemandee");
                        // The download is started again with `nouvelEssai` false, so a temporary
                        // refusal now records a new failure stamp.
                        Telecharger(entree, false);
                        return true;
                }
            }
            if (entree.fabrique == null)
            {
                // Validation still running keeps the entry in flight. A cancelled or faulted task
                // is handled like a missing result.
                if (entree.validation == null || !entree.validation.IsCompleted) return false;
                var resultat = entree.validation.Status == TaskStatus.RanToCompletion
                    ? entree.validation.Result
                    : null;
                // The task is dropped before its result is handled, so it is never harvested
                // twice.
                entree.validation = null;
                if (resultat == null || resultat.paquet == null)
                {
                    // Un dossier qui ne correspond plus à son empreinte est oublié et
                    // retéléchargé, sans quoi il serait repris du cache sans nouvelle preuve.
                    var motifRefus = resultat != null ? resultat.refus : "validation-annulee";
                    if (resultat != null && resultat.dossierMenteur)
                    {
                        // The recorded arrival is forgotten so the folder is fetched again, not
                        // taken back from the cache without new proof.
                        UI2PaquetsDeCosmetique.OublierLArrivee(entree.id);
                        Journaliser(entree, "dossier-menteur", motifRefus);
                        if (!EstTenue(entree))
                        {
                            entree.etat = Etat.Absente;
                            return true;
                        }
                        Telecharger(entree, false);
                        return true;
                    }
                    Refuser(entree, Etat.Refusee, motifRefus);
                    return true;
                }
                // Déclaré à sa validation, avant la fabrique.
                UI2PaquetsDeCosmetique.NoterLArrivee(entree.id, entree.sceau, entree.dossier);
                if (!EstTenue(entree))
                {
                    entree.etat = Etat.Absente;
                    Journaliser(entree, "validee", "plus-voulue-rangee-puis-liberee");
                    return true;
                }
                // Templates are built under the inactive root and spread over frames by the defer
                // agent.
                entree.fabrique = CosmeticPieceRuntimeFactory.CreerDepuisUnPaquetValideAsync(
                    resultat.paquet, Racine(), AgentDeDelai());
                SuivreLaFabrique(entree.fabrique);
                // False keeps the version unchanged: nothing visible changes until the factory
                // finishes.
                return false;
            }
            if (!entree.fabrique.IsCompleted) return false;
            var gabarit = entree.fabrique.Status == TaskStatus.RanToCompletion
                ? entree.fabrique.Result
                : null;
            entree.fabrique = null;
            if (gabarit != null && gabarit.Ok)
            {
                // Libérée pendant la fabrique : le gabarit neuf est détruit avant même de
                // devenir résident, et l'entrée repart d'un état honnêtement absent.
                if (!EstTenue(entree))
                {
                    gabarit.Dispose();
                    entree.etat = Etat.Absente;
                    Journaliser(entree, "fabriquee", "plus-voulue-detruite-a-l-arrivee");
                    return true;
                }
                // `MarquerHorsScene` acts only outside play mode.
                MarquerHorsScene(gabarit);
                entree.gabarit = gabarit;
                entree.etat = Etat.Prete;
                // A resident template settles any earlier network failure for this key.
                echecsReseau.Remove(entree.cle);
                UI2PaquetsDeCosmetique.NoterLUsage(entree.dossier);
                Debug.Log($"[BBBUI2] {Tag}_RESIDENTE piece={entree.id} " +
                          $"sceau={UI2Loadout.Prefixe(entree.sceau)} " +
                          $"emplacement={entree.emplacement} type={gabarit.PieceType} " +
                          $"octets={gabarit.OctetsTotal}");
                return true;
            }
            var motifFabrique = gabarit != null ? gabarit.Raison : "fabrique-en-echec";
            // A template that failed is still disposed, so the partial objects it built do not
            // stay behind.
            if (gabarit != null) gabarit.Dispose();
            // En mode capable, un refus à la lecture oublie l'arrivée et relance le
            // téléchargement si la pièce est encore tenue.
            if (CreationDerivativesPolitique.ModeCapable &&
                motifFabrique != null &&
                motifFabrique.IndexOf(":lecture:", StringComparison.Ordinal) >= 0)
            {
                UI2PaquetsDeCosmetique.OublierLArrivee(entree.id);
                Journaliser(entree, "fab-refuse-a-la-lecture", motifFabrique);
                if (!EstTenue(entree))
                {
                    entree.etat = Etat.Absente;
                    return true;
                }
                Telecharger(entree, false);
                return true;
            }
            // La fabrique a refusé le paquet : refus pour la session.
            Refuser(entree, Etat.Refusee, motifFabrique ?? "fabrique-refusee");
            return true;
        }

        /// <summary>
        /// Mode capable : les octets sont déjà sur disque et le journal projeté dit quel
        /// dérivé reposer. Un journal absent ou un dérivé qui ne correspond plus au paquet
        /// mené arrivent en refus nommé.
        /// </summary>
        private static bool LancerLeRejeuDuDerive(Entree entree, string objet)
        {
            if (!CreationDerivativesPolitique.ModeCapable) return false;
            // The folder is recorded before any refusal, so later steps know which folder the
            // entry used.
            entree.dossier = objet;
            var acquis = UI2PaquetsDeCosmetique.DeriveAcquis(entree.id);
            string refus = null;
            // The derived piece must project exactly this seal. If a slot was asked for, it must
            // also be mounted on that same slot.
            if (acquis == null ||
                !string.Equals(acquis.EmpreinteProjetee, entree.sceau, StringComparison.OrdinalIgnoreCase))
                refus = "derive-absent";
            else if (!string.IsNullOrEmpty(entree.emplacement) &&
                     (acquis.Descripteur.MontageDePiece == null ||
                      !string.Equals(acquis.Descripteur.MontageDePiece.Emplacement, entree.emplacement,
                                     StringComparison.Ordinal)))
                refus = "derive-emplacement-different";
            if (refus != null)
            {
                // A refusal is delivered as an already finished validation, so `AvancerUneEntree`
                // handles it like any other. Only "derive-absent" forgets the arrival and
                // downloads again.
                entree.validation = Task.FromResult<ValidationHorsFil>(new ValidationHorsFil
                {
                    refus = refus,
                    dossierMenteur = refus == "derive-absent"
                });
                return true;
            }
            // In capable mode the derived piece is loaded directly. The entry skips validation and
            // goes straight to the factory step.
            entree.fabrique = CreationDerivativesChargeur.ChargerUnePieceAsync(
                acquis, Racine(), AgentDeDelai(), null, CreationDerivativesAdmission.Priorite.Affichee);
            SuivreLaFabrique(entree.fabrique);
            return true;
        }

        private static void LancerLaValidation(Entree entree, string dossier)
        {
            if (LancerLeRejeuDuDerive(entree, dossier)) return;
            entree.dossier = dossier;
            var emplacement = entree.emplacement;
            var id = entree.id;
            // The values are copied into locals so the background task never reads the entry,
            // which the main thread keeps changing.
            var sceau = entree.sceau.ToLowerInvariant();
            // Collection complète de fichiers et SHA globale : jamais sur le fil principal.
            entree.validation = Task.Run(() => Valider(dossier, emplacement, id, sceau));
        }

        private static ValidationHorsFil Valider(string dossier, string emplacement, string id, string sceau)
        {
            var resultat = new ValidationHorsFil();
            try
            {
                if (CosmeticPackageRegle.TryValider(dossier, string.IsNullOrEmpty(emplacement) ? null : emplacement,
                    id, sceau, out var paquet, out var refus))
                {
                    resultat.paquet = paquet;
                    return resultat;
                }
                resultat.refus = refus.Code.ToString();
                // Only digest, inventory and seal mismatches mark the folder as lying. Any other
                // code refuses the seal without deleting anything.
                resultat.dossierMenteur =
                    refus.Code == CosmeticPackageCode.DIGEST_MISMATCH ||
                    refus.Code == CosmeticPackageCode.INVENTORY_MISMATCH ||
                    refus.Code == CosmeticPackageCode.SEAL_MISMATCH;
                if (resultat.dossierMenteur)
                {
                    try
                    {
                        // A lying folder is deleted on the worker thread, and a failure to delete
                        // is ignored. Forgetting the arrival and downloading again happen later,
                        // on the main thread.
                        if (System.IO.Directory.Exists(dossier)) System.IO.Directory.Delete(dossier, true);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception erreur)
            {
                // An exception leaves the folder in place and refuses the seal, because
                // `dossierMenteur` stays false.
                resultat.refus = "validation-" + erreur.GetType().Name;
            }
            return resultat;
        }

        /// <summary>
        /// Décharge les entrées qu'aucune vitrine ni aucun porteur ne tient plus, après avoir
        /// récolté les gabarits fabriqués dont personne n'a voulu. Une étape en vol n'est
        /// jamais interrompue.
        /// </summary>
        public static int Balayer()
        {
            RecolterLesAbandonnees();
            // With no entries, dead holders and showcases are still purged, so stale references do
            // not pile up.
            if (entrees.Count == 0)
            {
                PurgerLesPorteursMorts();
                PurgerLesDemandeursMorts();
                return 0;
            }
            var tenues = ClesTenues();
            List<string> aLiberer = null;
            foreach (var entree in entrees.Values)
            {
                // Entries still held, and entries with a step in flight, stay. Their results are
                // released on arrival if no one holds them by then.
                if (tenues.Contains(entree.cle) || EtapeEnVol(entree)) continue;
                aLiberer ??= new List<string>();
                aLiberer.Add(entree.cle);
            }
            if (aLiberer == null) return 0;
            var liberes = 0;
            // Keys are collected first and removed afterwards, because the dictionary cannot
            // change while it is being enumerated.
            for (var i = 0; i < aLiberer.Count; i++)
            {
                var entree = entrees[aLiberer[i]];
                entrees.Remove(aLiberer[i]);
                liberes += Liberer(entree);
            }
            if (liberes > 0)
            {
                version++;
                Debug.Log($"[BBBUI2] {Tag} liberes={liberes} residents={GabaritsVivants} " +
                          "raison=plus-porte-ni-voulu");
            }
            return liberes;
        }

        private static HashSet<string> ClesTenues()
        {
            // Dead holders and showcases are purged first, so they never keep a key held.
            PurgerLesPorteursMorts();
            PurgerLesDemandeursMorts();
            var tenues = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < porteurs.Count; i++) tenues.Add(porteurs[i].cle);
            foreach (var paire in demandeurs.Values)
                foreach (var id in paire.Value)
                {
                    // Une vitrine tient la création sous le sceau présentement demandé.
                    var sceau = SceauCourant(id);
                    // An id with no known seal holds nothing.
                    if (sceau.Length > 0) tenues.Add(Cle(id, sceau));
                }
            return tenues;
        }

        /// <summary>
        /// Each call rebuilds the full set of held keys.
        /// </summary>
        private static bool EstTenue(Entree entree) => ClesTenues().Contains(entree.cle);

        /// <summary>
        /// Une récolte en vol n'est jamais interrompue par un balayage : on la laisse
        /// finir, et son résultat est libéré à l'arrivée s'il n'est plus tenu.
        /// </summary>
        private static bool EtapeEnVol(Entree entree) =>
            entree.etat == Etat.EnVol &&
            (entree.octetsEnVol || entree.validation != null || entree.fabrique != null);

        private static int Liberer(Entree entree)
        {
            var liberes = 0;
            if (entree.gabarit != null)
            {
                entree.gabarit.Dispose();
                entree.gabarit = null;
                liberes++;
            }
            if (entree.fabrique != null)
            {
                // A factory task cannot be stopped. It is kept so that its template is disposed
                // once it completes.
                abandonnees.Add(entree.fabrique);
                entree.fabrique = null;
            }
            // A validation that is still running is simply dropped, and its result is never read.
            entree.validation = null;
            return liberes;
        }

        private static void RecolterLesAbandonnees()
        {
            for (var i = abandonnees.Count - 1; i >= 0; i--)
            {
                var tache = abandonnees[i];
                if (!tache.IsCompleted) continue;
                abandonnees.RemoveAt(i);
                DetruireLeResultat(tache);
            }
        }

        private static void DetruireLeResultat(Task<CosmeticPieceGabarit> tache)
        {
            // Only a task that completed successfully has a template to dispose. Faulted or
            // cancelled tasks are just dropped.
            if (tache != null && tache.Status == TaskStatus.RanToCompletion && tache.Result != null)
                tache.Result.Dispose();
        }

        /// <summary>
        /// Agent de délai borné par frame en jeu, ininterrompu hors jeu.
        /// </summary>
        private static IDeferAgent AgentDeDelai()
        {
            // In play mode the work is capped per frame. Outside play mode it runs without
            // interruption.
            return Application.isPlaying
                ? (IDeferAgent)new HermesFrameBudgetDeferAgent(0.002f, false)
                : new UninterruptedDeferAgent();
        }

        private static void SuivreLaFabrique(Task<CosmeticPieceGabarit> fabrique)
        {
            if (fabrique == null) return;
            try
            {
                // The continuation runs on the captured synchronization context, which is the main
                // thread under Unity. It is queued asynchronously, so `Avancer` never runs inline
                // inside the factory's completion.
                fabrique.ContinueWith(RecolterALArrivee, CancellationToken.None,
                    TaskContinuationOptions.RunContinuationsAsynchronously,
                    TaskScheduler.FromCurrentSynchronizationContext());
            }
            catch (InvalidOperationException)
            {
                // Un pilote de tests sans contexte synchrone est récolté par Avancer.
            }
        }

        private static void RecolterALArrivee(Task<CosmeticPieceGabarit> fabrique)
        {
            try
            {
                // Advancing harvests every entry in flight, not only the one whose factory just
                // finished.
                Avancer();
            }
            catch (Exception erreur)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} recolte=en-echec type={erreur.GetType().Name} " +
                                 $"message={erreur.Message}");
            }
        }

        private static void PurgerLesPorteursMorts()
        {
            for (var i = porteurs.Count - 1; i >= 0; i--)
            {
                var porteur = porteurs[i];
                // A holder is dropped once its model or attach component is destroyed, or once the
                // slot no longer wears the recorded slug. This is how an outfit change frees a
                // template.
                if (porteur.racine == null || porteur.attache == null ||
                    !string.Equals(porteur.attache.SlugPose(porteur.type), porteur.slug, StringComparison.Ordinal))
                    porteurs.RemoveAt(i);
            }
        }

        private static void PurgerLesDemandeursMorts()
        {
            List<int> morts = null;
            foreach (var paire in demandeurs)
                if (paire.Value.Key == null)
                {
                    morts ??= new List<int>();
                    morts.Add(paire.Key);
                }
            if (morts == null) return;
            for (var i = 0; i < morts.Count; i++) demandeurs.Remove(morts[i]);
        }

        /// <summary>
        /// Une session après l'autre est une frontière de propriété : les modèles de
        /// l'instance précédente ne sont jamais revendiqués dans la suivante.
        /// </summary>
        private static void SurveillerLaSession()
        {
            var generation = UI2Stubs.GenerationDeSession;
            if (generation == generationVue) return;
            // The very first read only records the generation. Only a later change of generation
            // wipes the cache, so the entries of one session never survive into the next.
            var premiereLecture = generationVue < 0;
            generationVue = generation;
            // Models still wearing a piece from the closed session are stripped before everything
            // is forgotten. Otherwise they would keep templates that this cache is about to
            // dispose.
            if (!premiereLecture) OublierTout("fin-de-session", depouiller: true);
        }

        /// <summary>
        /// Écarte les entrées après une fin de session confirmée : les sources viendront
        /// d'un autre hôte et ne doivent pas hériter des sceaux ou refus de la session close.
        /// </summary>
        private static int OublierTout(string raison, bool depouiller)
        {
            if (depouiller)
            {
                var proprietaires = new List<GameObject>();
                for (var i = 0; i < porteurs.Count; i++)
                    if (porteurs[i].racine != null && !proprietaires.Contains(porteurs[i].racine))
                        proprietaires.Add(porteurs[i].racine);
                for (var i = 0; i < proprietaires.Count; i++) Depouiller(proprietaires[i]);
            }
            var liberes = 0;
            // Templates are released before the tables are cleared, while the entries can still
            // reach them.
            foreach (var entree in entrees.Values) liberes += Liberer(entree);
            entrees.Clear();
            porteurs.Clear();
            demandeurs.Clear();
            sceauParId.Clear();
            descripteursConnus.Clear();
            refusesDeLaSession.Clear();
            illisiblesDeLaSession.Clear();
            echecsReseau.Clear();
            cleDEchecParId.Clear();
            telechargesDeLaSession.Clear();
            // The opening counter restarts with the new session, together with the failure stamps
            // that compare against it.
            ouvertures = 0;
            version++;
            if (liberes > 0 || depouiller)
                Debug.Log($"[BBBUI2] {Tag} oublier={raison} liberes={liberes}");
            return liberes;
        }

        private static Entree EntreeCourante(string id)
        {
            var sceau = SceauCourant(id);
            if (sceau.Length == 0) return null;
            return entrees.TryGetValue(Cle(id, sceau), out var entree) ? entree : null;
        }

        /// <summary>
        /// Le sceau auquel une demande existante doit répondre : celui de la création
        /// servie, à défaut le dernier sceau demandé pour cet id.
        /// </summary>
        private static string SceauCourant(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            // The served catalogue wins. Otherwise the last seal requested for the id applies, so
            // a republished creation is treated under its new key.
            if (UI2CreationsServies.TryTrouver(id, out var creation) &&
                !string.IsNullOrEmpty(creation.descripteur.packageSha256))
                return creation.descripteur.packageSha256;
            return sceauParId.TryGetValue(id, out var sceau) ? sceau : string.Empty;
        }

        private static Entree EntreeDuSlug(string slug)
        {
            foreach (var entree in entrees.Values)
                if (entree.gabarit != null &&
                    string.Equals(CosmeticAttach.ClefDePieceGeneree(entree.gabarit), slug, StringComparison.Ordinal))
                    return entree;
            return null;
        }

        private static bool DejaPorteur(GameObject racineDuModele, string type, string slug)
        {
            for (var i = 0; i < porteurs.Count; i++)
                if (porteurs[i].racine == racineDuModele && porteurs[i].type == type && porteurs[i].slug == slug)
                    return true;
            return false;
        }

        /// <summary>
        /// Les refus 403 et 404 : le serveur a dit durablement que cette création n'est
        /// pas servie, aucune reprise dans la session.
        /// </summary>
        private static bool EstUnRefusDeDroit(string motif)
        {
            return !string.IsNullOrEmpty(motif) &&
                (motif.EndsWith(":404", StringComparison.Ordinal) ||
                 motif.EndsWith(":403", StringComparison.Ordinal));
        }

        private static void Refuser(Entree entree, Etat etat, string motif)
        {
            entree.etat = etat;
            entree.motif = motif ?? string.Empty;
            entree.octetsEnVol = false;
            // Une validation déjà lancée est ignorée à son arrivée.
            entree.validation = null;
            if (etat == Etat.EchecReseau)
            {
                echecsReseau[entree.cle] = ouvertures;
                cleDEchecParId[entree.id] = entree.cle;
            }
            else if (etat == Etat.Introuvable) refusesDeLaSession[entree.id] = entree.motif;
            else if (etat == Etat.Refusee) illisiblesDeLaSession[entree.cle] = entree.motif;
            if (entree.gabarit != null)
            {
                entree.gabarit.Dispose();
                entree.gabarit = null;
            }
            Debug.Log($"[BBBUI2] {Tag} piece={entree.id} " +
                      $"sceau={UI2Loadout.Prefixe(entree.sceau)} " +
                      $"etat={etat} motif={entree.motif} " +
                      "consequence=emplacement-vide" +
                      (etat == Etat.EchecReseau
                          ? " reprise=prochaine-ouverture-d-ecran"
                          : " reprise=aucune-dans-la-session"));
        }

        private static void Journaliser(Entree entree, string etape, string detail)
        {
            Debug.Log($"[BBBUI2] {Tag} piece={entree.id} " +
                      $"sceau={UI2Loadout.Prefixe(entree.sceau)} " +
                      $"etape={etape} detail={detail}");
        }

        private static string DossierDuCache(string sceau)
        {
            try
            {
                return System.IO.Path.Combine(
                    UI2PaquetsDeCosmetique.Racine, (sceau ?? string.Empty).ToLowerInvariant());
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// La racine inactive qui porte les gabarits générés, gardée d'une scène à l'autre.
        /// </summary>
        private static Transform Racine()
        {
            if (racine == null)
            {
                racine = new GameObject("SOLVEDEX_CreationsDesMenus");
                racine.SetActive(false);
                // In play mode the root survives scene loads. Outside play mode it is only kept
                // out of saved scenes.
                if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(racine);
                // Hors jeu, la racine n'est jamais enregistrée avec la scène.
                else racine.hideFlags = HideFlags.DontSave;
            }
            return racine.transform;
        }

        private static void MarquerHorsScene(CosmeticPieceGabarit gabarit)
        {
            // Outside play mode every child of the root, including the template just built, is
            // flagged so it is never saved with the scene.
            if (Application.isPlaying || gabarit == null || racine == null) return;
            foreach (var t in racine.GetComponentsInChildren<Transform>(true))
                t.gameObject.hideFlags = HideFlags.DontSave;
        }

        public static int ResetForTests()
        {
            // Everything is forgotten first. Factory tasks that are already complete are then
            // disposed, and the root is destroyed last, after its templates.
            var liberes = OublierTout("banc", depouiller: true);
            RecolterLesAbandonnees();
            // Resetting the generation makes the next read count as the first one, so it does not
            // wipe the cache again.
            generationVue = -1;
            if (racine != null) HermesRuntimeCharacterFactory.DetruireObjet(racine);
            racine = null;
            return liberes;
        }

        private struct Porteur
        {
            public GameObject racine;
            public CosmeticAttach attache;
            public string type;
            public string slug;
            public string cle;
        }

        private sealed class Entree
        {
            public string cle;
            public string id;
            public string sceau;
            public string emplacement;
            public UI2ContenuDescripteur descripteur;
            public Etat etat;
            public CosmeticPieceGabarit gabarit;
            public Task<ValidationHorsFil> validation;
            public Task<CosmeticPieceGabarit> fabrique;
            public bool octetsEnVol;
            public bool miniScenesSeulement;
            public string motif = string.Empty;
            public string dossier = string.Empty;
        }

        private sealed class ValidationHorsFil
        {
            public CosmeticPackageValide paquet;
            public string refus;
            public bool dossierMenteur;
        }

        public enum Etat
        {
            Absente,
            EnVol,
            Prete,
            EchecReseau,
            Introuvable,
            Refusee
        }
    }
}
