/*
 * Loads and keeps the generated cosmetic pieces of up to six seats, three generated slots each,
 * during an online match on a client; most public entry points return nothing on the server.
 * Avancer is meant to be called repeatedly. Each pass first harvests finished background tasks,
 * then re-evaluates every seat slot into a state and a cause, kept in two shared flat arrays. A
 * pass may start a validation or an acquisition, but it never waits. A folder is validated on a
 * thread-pool thread after a frame-budget gate; a package that passes is instantiated under a 2 ms
 * per-frame budget, and the template becomes resident under its piece-and-seal key. The logging
 * helpers read the stored states, and Oublier disposes templates, bumps a generation counter, and
 * clears refusals and logging memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.UI2;
using GLTFast;
using Refonte.Hermes;
using UnityEngine;

// Pièces cosmétiques de siège pendant un match en ligne.
//
// Hors manche : la validation d'un paquet (empreintes, manifeste) ne s'exécute
// jamais sur le fil principal ; on l'avance en consultant son résultat à chaque
// passe. Quand elle réussit, l'instanciation reprend sous le budget cadre
// (0,002 s par trame).
public static class OnlineSeatPieces {
    public const string Tag = "NET_PIECES_MATCH";
    public const string CauseCapaciteFermee = "capacite-croisee-pieces-fermee";

    /// <summary>
    /// Sizes the flat state arrays at 6 × 3 = 18 cells, indexed as seat * EmplacementsGeneres +
    /// slot; for example, seat 2 slot 1 is cell 7.
    /// </summary>
    private const int MaximumSieges = 6;
    public const int EmplacementsGeneres = 3;
    /// <summary>
    /// Holds only templates that finished building with Ok set, keyed by Clef. Ordinal comparison
    /// is safe because Clef lowercases the seal.
    /// </summary>
    private static readonly Dictionary<string, CosmeticPieceGabarit> residents =
        new Dictionary<string, CosmeticPieceGabarit>(StringComparer.Ordinal);
    /// <summary>
    /// Holds one entry per key from the moment its validation or build starts until the harvest
    /// removes it. While an entry exists, the slot reports EnValidation and nothing is launched a
    /// second time.
    /// </summary>
    private static readonly Dictionary<string, Fabrication> enCours =
        new Dictionary<string, Fabrication>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a key to the reason its validation or build failed. An entry here blocks every retry
    /// until Oublier clears the dictionary.
    /// </summary>
    private static readonly Dictionary<string, string> refusees =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Holds "seat|slot|cause" strings that have already been logged, so each fallback is logged
    /// once per match until Oublier.
    /// </summary>
    private static readonly HashSet<string> replisDits = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Avancer rewrites every cell on each pass. Oublier clears the array, and a cleared cell with
    /// a null cause is read as not yet evaluated.
    /// </summary>
    private static readonly OnlineSeatChargementPolitique.Etat[] etats =
        new OnlineSeatChargementPolitique.Etat[MaximumSieges * EmplacementsGeneres];
    private static readonly string[] causes = new string[MaximumSieges * EmplacementsGeneres];

    private static GameObject porteur;
    /// <summary>
    /// Incremented by each Oublier. Each Fabrication records the value current at launch, and a
    /// mismatch at harvest means the result is no longer wanted.
    /// </summary>
    private static int generation;
    /// <summary>
    /// Makes the preload summary log once per match; Oublier resets it.
    /// </summary>
    private static bool prechargementDit;
    public static int Residents { get { return residents.Count; } }
    public static int FabriquesEnCours { get { return enCours.Count; } }

    /// <summary>
    /// Describes one piece in flight. It either starts with a validation task and gets its fabrique
    /// only once that task succeeds, or, in capable mode, starts directly with a fabrique.
    /// </summary>
    private sealed class Fabrication {
        public string cle;
        public string pieceId;
        public string sceau;
        public string emplacement;
        public string dossier;
        public Task<ValidationHorsFil> validation;
        public Task<CosmeticPieceGabarit> fabrique;
        public int generation;
    }

    /// <summary>
    /// Carries the background verdict: paquet on success, otherwise refus. dossierAEffacer makes
    /// the harvest forget the folder's arrival instead of recording a refusal.
    /// </summary>
    private sealed class ValidationHorsFil {
        public CosmeticPackageValide paquet;
        public string refus;
        public bool dossierAEffacer;
        public string effacement;
    }

    // ----- clef -------------------------------------------------------------

    public static string Clef(string pieceId, string sceau) {
        // A null id or seal becomes empty, and the seal is lowercased, so hex seals that differ
        // only in case share one key; for example, "hat" and "AB12" give "hat@ab12".
        return (pieceId ?? string.Empty) + "@" + (sceau ?? string.Empty).ToLowerInvariant();
    }

    public static CosmeticPieceGabarit GabaritResident(string pieceId, string sceau) {
        CosmeticPieceGabarit gabarit;
        // A stored template that is not Ok counts as absent, the same as a missing one.
        if (!residents.TryGetValue(Clef(pieceId, sceau), out gabarit) || gabarit == null || !gabarit.Ok) {
            return null;
        }
        return gabarit;
    }

    // Le gabarit résident dont la clef de pièce générée est celle que le
    // rejeton dit porter.
    public static CosmeticPieceGabarit GabaritPorte(string clefPosee) {
        // Scans every resident template linearly, comparing its generated piece key with the posed
        // key. The server always gets null.
        if (string.IsNullOrEmpty(clefPosee) || NetMode.IsServer) {
            return null;
        }
        foreach (var paire in residents) {
            CosmeticPieceGabarit gabarit = paire.Value;
            if (gabarit != null && gabarit.Ok
                && string.Equals(CosmeticAttach.ClefDePieceGeneree(gabarit), clefPosee, StringComparison.Ordinal)) {
                return gabarit;
            }
        }
        return null;
    }

    // Les gabarits résidents d'UN siège, dans l'ordre des emplacements ; une
    // case reste null quand rien n'est résident pour elle.
    public static CosmeticPieceGabarit[] GabaritsDuSiege(int siege) {
        // The array always has EmplacementsGeneres cells. On the server, or when the seat has no
        // appearance, every cell is null, and slots that are not generated stay null.
        var gabarits = new CosmeticPieceGabarit[EmplacementsGeneres];
        if (NetMode.IsServer) {
            return gabarits;
        }
        SeatAppearanceV27 apparence = OnlineSeatApparences.Get(siege);
        if (apparence == null) {
            return gabarits;
        }
        for (int slot = 0; slot < EmplacementsGeneres; slot++) {
            SeatAppearanceSlotV27 emplacement = apparence.Emplacement(slot);
            if (emplacement.EstGenere) {
                gabarits[slot] = GabaritResident(emplacement.Id, emplacement.Sha256Hex);
            }
        }
        return gabarits;
    }

    // ----- la manche : avancer, jamais attendre -----------------------------

    public static OnlineSeatChargementPolitique.Bilan Avancer(int monSiege, bool capaciteCroisee) {
        // Returns the default Bilan without harvesting or touching any stored state.
        if (NetMode.IsServer) {
            return default(OnlineSeatChargementPolitique.Bilan);
        }
        // Harvesting first lets tasks that finished since the last pass show up in this pass as
        // Pret or as a refusal.
        RecolterLesFabriques();
        // All seats are walked, including absent ones, which become Vide; a full sweep of the 18
        // cells is what Evaluer expects.
        for (int siege = 0; siege < MaximumSieges; siege++) {
            SeatAppearanceV27 apparence = OnlineSeatApparences.Get(siege);
            for (int slot = 0; slot < EmplacementsGeneres; slot++) {
                int index = (siege * EmplacementsGeneres) + slot;
                string cause;
                etats[index] = AvancerUnEmplacement(
                    apparence, siege, slot, siege == monSiege, capaciteCroisee, out cause);
                causes[index] = cause;
            }
        }
        return OnlineSeatChargementPolitique.Evaluer(etats, etats.Length);
    }

    // Travail PENDANT la présentation de fin, jamais dans la fenêtre bloquante
    // de la manche. Un échec est journalisé et la phase de chargement reprend.
    public static void PrechargerPendantLaPresentation(int monSiege, bool capaciteCroisee) {
        if (NetMode.IsServer || !OnlineSeatApparences.IsPublished) {
            return;
        }
        try {
            // Any exception is caught here and logged with its type name only, so a failure never
            // propagates out of the presentation.
            OnlineSeatChargementPolitique.Bilan bilan = Avancer(monSiege, capaciteCroisee);
            // Logs only once per match, and only once at least one piece is expected.
            if (!prechargementDit && bilan.attendus > 0) {
                prechargementDit = true;
                Debug.Log("[SOLVEDEXNet] " + Tag + "_PRECHARGEMENT moment=presentation"
                    + " attendus=" + bilan.attendus + " prets=" + bilan.prets
                    + " enVol=" + bilan.enVol + " replis=" + bilan.replis
                    + " suite=phase-de-chargement-du-roster");
            }
        } catch (Exception exception) {
            Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_PRECHARGEMENT_ECHOUE moment=presentation erreur="
                + exception.GetType().Name + " action=reprise-a-la-phase-de-chargement");
        }
    }

    /// <summary>
    /// Works as a ladder whose order matters: empty and gating checks, then resident (Pret), known
    /// refusal, in flight, a ready or cached folder (validation starts), and finally an acquisition
    /// request mapped from its state.
    /// </summary>
    private static OnlineSeatChargementPolitique.Etat AvancerUnEmplacement(
            SeatAppearanceV27 apparence, int siege, int slot, bool estMonSiege, bool capaciteCroisee,
            out string cause) {
        cause = null;
        if (apparence == null) {
            return OnlineSeatChargementPolitique.Etat.Vide;
        }
        SeatAppearanceSlotV27 emplacement = apparence.Emplacement(slot);
        if (!emplacement.EstGenere) {
            return OnlineSeatChargementPolitique.Etat.Vide;
        }
        // A piece on another seat loads only with cross capacity; otherwise it falls back with
        // CauseCapaciteFermee and no work is started.
        if (!estMonSiege && !capaciteCroisee) {
            cause = CauseCapaciteFermee;
            return OnlineSeatChargementPolitique.Etat.Replie;
        }
        string nomDEmplacement = SeatAppearanceV27.NomsDesEmplacements[slot];
        // The descriptor serves here to reject an id or seal outside the accepted form before any
        // lookup, and later as the acquisition request.
        UI2ContenuDescripteur descripteur = UI2ContenuDescripteur.DeLaPiece(
            emplacement.Id, emplacement.Sha256Hex, 0L, 0, false);
        if (!descripteur.Valide) {
            cause = "piece-hors-grammaire";
            return OnlineSeatChargementPolitique.Etat.Replie;
        }
        string cle = Clef(emplacement.Id, emplacement.Sha256Hex);
        // Resident is checked before refusals and in-flight work, so a piece that has become
        // resident always reads Pret.
        if (GabaritResident(emplacement.Id, emplacement.Sha256Hex) != null) {
            return OnlineSeatChargementPolitique.Etat.Pret;
        }
        string motifConnu;
        // A recorded refusal wins over any new folder until Oublier clears refusees.
        if (refusees.TryGetValue(cle, out motifConnu)) {
            cause = "fabrique-refusee:" + motifConnu;
            return OnlineSeatChargementPolitique.Etat.FabriqueRefusee;
        }
        if (enCours.ContainsKey(cle)) {
            return OnlineSeatChargementPolitique.Etat.EnValidation;
        }
        // Un dossier prêt pour ce sceau, ou — hors mode capable et hors
        // acquisition en cours — un dossier du cache nommé par l'empreinte,
        // part à la validation. On lit `Racine` sans toucher au disque.
        string dossierVerifie = string.Empty;
        // Prefers a folder that is already ready under this exact seal.
        if (UI2PaquetsDeCosmetique.PretPourCeSceau(emplacement.Id, emplacement.Sha256Hex)) {
            dossierVerifie = UI2PaquetsDeCosmetique.DossierPret(emplacement.Id);
        } else if (UI2PaquetsDeCosmetique.EtatDe(emplacement.Id) != UI2PaquetsDeCosmetique.Etat.EnCours
                && !CreationDerivativesPolitique.ModeCapable) {
            // The cache folder is tried only when no acquisition for this id is running and
            // capable mode is off, and only if the folder exists.
            string dossierDuCache = DossierDuCache(emplacement.Sha256Hex);
            if (dossierDuCache.Length > 0 && Directory.Exists(dossierDuCache)) {
                dossierVerifie = dossierDuCache;
            }
        }
        // Validation starts in this very pass, so the slot goes to EnValidation right away rather
        // than through EnVol.
        if (dossierVerifie.Length > 0) {
            LancerLaValidation(cle, emplacement.Id, emplacement.Sha256Hex, nomDEmplacement, dossierVerifie);
            return OnlineSeatChargementPolitique.Etat.EnValidation;
        }
        // Acquerir is asked first, then its state is read, because the state may change as a
        // result of the request.
        UI2PaquetsDeCosmetique.Acquerir(descripteur);
        switch (UI2PaquetsDeCosmetique.EtatDe(emplacement.Id)) {
            case UI2PaquetsDeCosmetique.Etat.EnCours:
                return OnlineSeatChargementPolitique.Etat.EnVol;
            case UI2PaquetsDeCosmetique.Etat.Pret:
                // The slot reports EnVol because nothing is in enCours yet; the next pass takes
                // the ready-folder branch above and launches validation.
                if (UI2PaquetsDeCosmetique.PretPourCeSceau(emplacement.Id, emplacement.Sha256Hex)) {
                    // La livraison attendue : sa validation partira à la
                    // prochaine passe, hors fil.
                    return OnlineSeatChargementPolitique.Etat.EnVol;
                }
                // L'annonce promet une empreinte, le dossier en porte une autre.
                cause = "grant-sous-une-autre-empreinte";
                return OnlineSeatChargementPolitique.Etat.Replie;
            case UI2PaquetsDeCosmetique.Etat.Refuse:
                cause = UI2PaquetsDeCosmetique.RaisonDuRefus(emplacement.Id);
                // A temporary refusal is reported separately from a definitive fallback, so the
                // policy can treat it differently.
                return UI2PaquetsDeCosmetique.EstUnRefusTemporaire(emplacement.Id)
                    ? OnlineSeatChargementPolitique.Etat.RefusTemporaire
                    : OnlineSeatChargementPolitique.Etat.Replie;
            default:
                // Rien demandé : à la manche, emplacement VIDE, jamais d'attente.
                cause = "porte-a-refuse-de-demander";
                return OnlineSeatChargementPolitique.Etat.Replie;
        }
    }

    /// <summary>
    /// Any exception from building the path gives an empty string, which the caller treats as no
    /// cached folder.
    /// </summary>
    private static string DossierDuCache(string sceau) {
        // Le nom des dossiers d'installation EST l'empreinte.
        try {
            return Path.Combine(UI2PaquetsDeCosmetique.Racine, (sceau ?? string.Empty).ToLowerInvariant());
        } catch (Exception) {
            return string.Empty;
        }
    }

    private static void LancerLaValidation(
            string cle, string pieceId, string sceau, string nomDEmplacement, string dossier) {
        // Records the current generation, so an Oublier that comes before harvest can be detected.
        var fabrication = new Fabrication
        {
            cle = cle, pieceId = pieceId, sceau = sceau, emplacement = nomDEmplacement,
            dossier = dossier, generation = generation
        };
        // In capable mode ValiderApresLaManche is never called. The entry gets either an
        // already-completed refused validation or a direct fabrique.
        if (CreationDerivativesPolitique.ModeCapable) {
            // En mode capable, une pièce dérivée se charge depuis son
            // acquisition, sous la même empreinte et sur le même emplacement.
            CreationDerivativesChargeur.Acquis acquis = UI2PaquetsDeCosmetique.DeriveAcquis(pieceId);
            // The seal is compared case-insensitively, matching Clef, which lowercases it.
            if (acquis == null
                || !string.Equals(acquis.EmpreinteProjetee, sceau, StringComparison.OrdinalIgnoreCase)) {
                // Aucun dérivé acquis sous cette empreinte : le dossier est oublié.
                fabrication.validation = Task.FromResult(new ValidationHorsFil {
                    refus = "derive-absent",
                    dossierAEffacer = true,
                    effacement = "derive-absent"
                });
            } else if (acquis.Descripteur.MontageDePiece == null
                || !string.Equals(acquis.Descripteur.MontageDePiece.Emplacement,
                       nomDEmplacement, StringComparison.Ordinal)) {
                // Le montage du dérivé vise un autre emplacement.
                fabrication.validation = Task.FromResult(new ValidationHorsFil {
                    refus = "derive-emplacement-different"
                });
            } else {
                // validation stays null here, so the harvest skips the validation stage and
                // watches only this task.
                fabrication.fabrique =
                    CreationDerivativesChargeur.ChargerUnePieceAsync(
                        acquis, Porteur(), AgentDeDelai(), null,
                        CreationDerivativesAdmission.Priorite.Affichee);
            }
            // The entry is registered before returning in all three capable-mode branches.
            enCours[cle] = fabrication;
            return;
        }
        fabrication.validation = ValiderApresLaManche(dossier, nomDEmplacement, pieceId, sceau);
        enCours[cle] = fabrication;
    }

    // Attend la porte d'entrée du budget cadre, puis valide sur un thread de fond.
    private static async Task<ValidationHorsFil> ValiderApresLaManche(
            string dossier, string emplacement, string pieceId, string sceau) {
        // The frame-budget gate is awaited first; only then is the heavy Valider queued on a
        // thread-pool thread.
        await HermesFrameBudgetDeferAgent.PorteDEntree();
        return await Task.Run(() => Valider(dossier, emplacement, pieceId, sceau));
    }

    // Le travail lourd, hors du fil principal. Il retourne sa conclusion ;
    // quand une empreinte, l'inventaire ou le sceau ne colle pas, le dossier
    // est effacé ici, hors fil.
    private static ValidationHorsFil Valider(string dossier, string emplacement, string pieceId, string sceau) {
        // Never throws. An exception becomes the refusal "validation-" plus its type name, and the
        // folder is kept.
        var resultat = new ValidationHorsFil();
        try {
            CosmeticPackageValide paquet;
            CosmeticPackageRefus refus;
            // The seal is lowercased to match the lowercased keys and cache folder names.
            if (CosmeticPackageRegle.TryValider(dossier, emplacement, pieceId, sceau.ToLowerInvariant(), out paquet, out refus)) {
                resultat.paquet = paquet;
            } else {
                resultat.refus = refus.Code.ToString();
                // Only these three mismatch codes delete the folder and mark it for forgetting;
                // every other code keeps the folder and becomes a recorded refusal.
                resultat.dossierAEffacer = refus.Code == CosmeticPackageCode.DIGEST_MISMATCH
                    || refus.Code == CosmeticPackageCode.INVENTORY_MISMATCH
                    || refus.Code == CosmeticPackageCode.SEAL_MISMATCH;
                if (resultat.dossierAEffacer) {
                    resultat.effacement = EffacerHorsFil(dossier);
                }
            }
        } catch (Exception exception) {
            resultat.refus = "validation-" + exception.GetType().Name;
        }
        return resultat;
    }

    /// <summary>
    /// Returns a status text used only in logs: "deja-absent", "efface", or "echec:" plus the
    /// exception type.
    /// </summary>
    private static string EffacerHorsFil(string dossier) {
        try {
            if (!Directory.Exists(dossier)) {
                return "deja-absent";
            }
            Directory.Delete(dossier, recursive: true);
            return "efface";
        } catch (Exception exception) {
            return "echec:" + exception.GetType().Name;
        }
    }

    /// <summary>
    /// Runs on the main thread in two stages per entry. A finished validation either ends the entry
    /// or starts its fabrique in place, leaving the entry in enCours for a later pass; a finished
    /// fabrique ends the entry.
    /// </summary>
    private static void RecolterLesFabriques() {
        if (enCours.Count == 0) {
            return;
        }
        // Finished keys are collected and removed after the loop, because the dictionary cannot
        // change while it is being enumerated.
        List<string> termines = null;
        foreach (KeyValuePair<string, Fabrication> paire in enCours) {
            Fabrication fabrication = paire.Value;
            if (fabrication.fabrique == null) {
                if (fabrication.validation != null && fabrication.validation.IsCompleted) {
                    // A faulted or cancelled task yields null, which is reported with the reason
                    // "validation-annulee".
                    ValidationHorsFil validation = fabrication.validation.Status == TaskStatus.RanToCompletion
                        ? fabrication.validation.Result : null;
                    if (validation == null || validation.paquet == null) {
                        string motif = validation != null ? validation.refus : "validation-annulee";
                        // A folder that broke its promise only loses its arrival record, with no
                        // refusees entry.
                        if (validation != null && validation.dossierAEffacer) {
                            NoterUnDossierMenteur(fabrication);
                        } else {
                            refusees[fabrication.cle] = motif;
                        }
                        Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_VALIDATION_REFUSEE"
                            + " piece=" + fabrication.pieceId
                            + " sceau=" + SeatAppearanceWireV27.Abrege(fabrication.sceau)
                            + " emplacement=" + fabrication.emplacement + " motif=" + motif
                            + (validation != null && validation.dossierAEffacer
                                ? " dossier=" + (validation.effacement ?? "(aucun)")
                                  + " fil=hors-principal" : string.Empty));
                        (termines ?? (termines = new List<string>())).Add(paire.Key);
                        continue;
                    }
                    // Le dossier a passé la validation : son arrivée est notée.
                    UI2PaquetsDeCosmetique.NoterLArrivee(fabrication.pieceId, fabrication.sceau, fabrication.dossier);
                    // L'instanciation suit, sous le budget cadre.
                    fabrication.fabrique = CosmeticPieceRuntimeFactory.CreerDepuisUnPaquetValideAsync(
                        validation.paquet, Porteur(), AgentDeDelai());
                }
                // A validation still running, or a fabrique just started, is left for a later
                // pass.
                continue;
            }
            if (!fabrication.fabrique.IsCompleted) {
                continue;
            }
            CosmeticPieceGabarit gabarit = fabrication.fabrique.Status == TaskStatus.RanToCompletion
                ? fabrication.fabrique.Result : null;
            // The generation differs only if Oublier ran after launch and did not keep this key.
            // The template is disposed and neither made resident nor recorded as refused.
            if (fabrication.generation != generation) {
                // Oublié pendant l'instanciation : le gabarit n'habillera
                // plus personne — on rend ce qu'il a retenu.
                if (gabarit != null) {
                    gabarit.Dispose();
                }
                (termines ?? (termines = new List<string>())).Add(paire.Key);
                continue;
            }
            if (gabarit != null && gabarit.Ok) {
                residents[fabrication.cle] = gabarit;
                // Usage is recorded for the folder only when its template becomes resident.
                UI2PaquetsDeCosmetique.NoterLUsage(fabrication.dossier);
                Debug.Log("[SOLVEDEXNet] " + Tag + "_RESIDENTE piece=" + fabrication.pieceId
                    + " sceau=" + SeatAppearanceWireV27.Abrege(fabrication.sceau)
                    + " emplacement=" + fabrication.emplacement
                    + " type=" + gabarit.PieceType
                    + " octets=" + gabarit.OctetsTotal + " triangles=" + gabarit.Triangles);
            } else {
                string motif = gabarit != null ? gabarit.Raison : "fabrique-en-echec";
                // En mode capable, un échec de lecture fait oublier le dossier ;
                // tout autre échec est retenu comme refus.
                if (CreationDerivativesPolitique.ModeCapable
                    && motif != null && motif.IndexOf(":lecture:", StringComparison.Ordinal) >= 0) {
                    NoterUnDossierMenteur(fabrication);
                } else {
                    refusees[fabrication.cle] = motif ?? "fabrique-refusee";
                }
                // A template that is not Ok is still disposed, so whatever it holds is released.
                if (gabarit != null) {
                    gabarit.Dispose();
                }
                Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_FABRIQUE_REFUSEE piece=" + fabrication.pieceId
                    + " sceau=" + SeatAppearanceWireV27.Abrege(fabrication.sceau)
                    + " emplacement=" + fabrication.emplacement + " motif=" + motif);
            }
            (termines ?? (termines = new List<string>())).Add(paire.Key);
        }
        if (termines == null) {
            return;
        }
        for (int index = 0; index < termines.Count; index++) {
            enCours.Remove(termines[index]);
        }
    }

    // Le dossier ne tient pas ses promesses : son arrivée est oubliée.
    private static void NoterUnDossierMenteur(Fabrication fabrication) {
        UI2PaquetsDeCosmetique.OublierLArrivee(fabrication.pieceId);
    }

    /// <summary>
    /// Creates the holder lazily, inactive, and creates it again if Unity has destroyed it.
    /// DontDestroyOnLoad is only called in play mode, so the holder survives scene loads there.
    /// </summary>
    private static Transform Porteur() {
        if (porteur == null) {
            porteur = new GameObject("SOLVEDEX_PiecesDeSiege");
            porteur.SetActive(false); // désactivé : jamais de Start sauvage, jamais de rendu
            if (Application.isPlaying) {
                UnityEngine.Object.DontDestroyOnLoad(porteur);
            }
        }
        return porteur.transform;
    }

    // 2 ms de budget par trame pendant la création.
    private static IDeferAgent AgentDeDelai() {
        // Returns a new agent on every call. In play mode it is a 0.002 s frame-budget agent;
        // outside play mode the creation runs without interruption.
        return Application.isPlaying
            ? (IDeferAgent)new HermesFrameBudgetDeferAgent(0.002f, false)
            : new UninterruptedDeferAgent();
    }

    // ----- pose -------------------------------------------------------------

    public static void DireLaPose(int siege, int emplacement, CosmeticPieceGabarit gabarit, string moment) {
        // Out-of-range seats or slots, a null template and the server are all ignored silently.
        if (NetMode.IsServer || gabarit == null || siege < 0 || siege >= MaximumSieges || emplacement < 0
                || emplacement >= EmplacementsGeneres) {
            return;
        }
        Debug.Log("[SOLVEDEXNet] " + Tag + "_POSE slot=" + siege + " siege=" + siege
            + " piece=" + gabarit.PieceId + " emplacement=" + SeatAppearanceV27.NomsDesEmplacements[emplacement]
            + " motif=" + (moment ?? "(aucun)"));
    }

    /// <summary>
    /// The cause comes from the stored cause if there is one; otherwise a cleared Vide cell reads
    /// as not yet evaluated; otherwise the policy's text for the state is used. For example, seat 1
    /// slot 2 reads cell 5.
    /// </summary>
    public static void DireLeRepliDePose(int siege, int emplacement, string moment) {
        if (NetMode.IsServer || siege < 0 || siege >= MaximumSieges || emplacement < 0
                || emplacement >= EmplacementsGeneres) {
            return;
        }
        int index = (siege * EmplacementsGeneres) + emplacement;
        OnlineSeatChargementPolitique.Etat etat = etats[index];
        bool pasEncoreEvalue = causes[index] == null
            && etat == OnlineSeatChargementPolitique.Etat.Vide;
        string cause = causes[index]
            ?? (pasEncoreEvalue ? "piece-pas-encore-evaluee" : OnlineSeatChargementPolitique.Cause(etat));
        // The cause is part of the dedup key, so the same slot logs again when its cause changes.
        string cle = siege + "|" + emplacement + "|" + cause;
        if (!replisDits.Add(cle)) {
            return; // une fois par cause
        }
        Debug.Log("[SOLVEDEXNet] " + Tag + "_REPLI slot=" + siege
            + " emplacement=" + SeatAppearanceV27.NomsDesEmplacements[emplacement]
            + " cause=" + cause + " consequence=emplacement-vide reparation="
            + (pasEncoreEvalue ? "point-sur-suivant" : OnlineSeatChargementPolitique.Reparation(etat))
            + " moment=" + (moment ?? "(aucun)"));
    }

    public static void DireLaPoseDifferee(int siege, int emplacement, string moment) {
        if (NetMode.IsServer || siege < 0 || siege >= MaximumSieges || emplacement < 0
                || emplacement >= EmplacementsGeneres) {
            return;
        }
        // Uses the same set as fallback logs, with its own cause suffix, so it logs at most once
        // per slot per match.
        if (!replisDits.Add(siege + "|" + emplacement + "|pose-en-calcul-decoupe")) {
            return;
        }
        Debug.Log("[SOLVEDEXNet] " + Tag + "_POSE_DIFFEREE slot=" + siege
            + " emplacement=" + SeatAppearanceV27.NomsDesEmplacements[emplacement]
            + " cause=pose-en-calcul-decoupe consequence=emplacement-vide reparation=point-sur-suivant"
            + " moment=" + (moment ?? "(aucun)"));
    }

    /// <summary>
    /// Logs every cell that is neither Vide nor Pret, including ones still in flight or in
    /// validation, with no dedup. Cell 7 decodes to seat 2, slot 1.
    /// </summary>
    public static void JournaliserLesReplis(string motif) {
        for (int index = 0; index < etats.Length; index++) {
            OnlineSeatChargementPolitique.Etat etat = etats[index];
            if (etat != OnlineSeatChargementPolitique.Etat.Vide && etat != OnlineSeatChargementPolitique.Etat.Pret) {
                int siege = index / EmplacementsGeneres;
                int emplacement = index % EmplacementsGeneres;
                Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_CHARGEMENT_REPLI_PIECE slot=" + siege
                    + " emplacement=" + SeatAppearanceV27.NomsDesEmplacements[emplacement]
                    + " cause=" + (causes[index] ?? OnlineSeatChargementPolitique.Cause(etat))
                    + " motif=" + motif + " consequence=emplacement-vide-a-la-manche-1 reparation="
                    + OnlineSeatChargementPolitique.Reparation(etat));
            }
        }
    }

    /// <summary>
    /// Out-of-range coordinates read as Vide, the same as an empty slot.
    /// </summary>
    public static OnlineSeatChargementPolitique.Etat EtatDe(int siege, int emplacement) {
        if (siege < 0 || siege >= MaximumSieges || emplacement < 0 || emplacement >= EmplacementsGeneres) {
            return OnlineSeatChargementPolitique.Etat.Vide;
        }
        return etats[(siege * EmplacementsGeneres) + emplacement];
    }

    public static string CauseDe(int siege, int emplacement) {
        if (siege < 0 || siege >= MaximumSieges || emplacement < 0 || emplacement >= EmplacementsGeneres) {
            return null;
        }
        return causes[(siege * EmplacementsGeneres) + emplacement];
    }

    // ----- oubli ------------------------------------------------------------

    public static void OublierLeMatch(string raison) {
        // A null keep set drops every resident template and every validation still pending.
        Oublier(raison, null);
    }

    public static void OublierLeMatchSaufLesPiecesAnnoncees(string raison, int monSiege, bool capaciteCroisee) {
        Oublier(raison, ClefsAnnoncees(monSiege, capaciteCroisee));
    }

    /// <summary>
    /// Uses the same gate as AvancerUnEmplacement: your own seat always counts, other seats only
    /// with cross capacity.
    /// </summary>
    private static HashSet<string> ClefsAnnoncees(int monSiege, bool capaciteCroisee) {
        var clefs = new HashSet<string>(StringComparer.Ordinal);
        for (int siege = 0; siege < MaximumSieges; siege++) {
            if (siege != monSiege && !capaciteCroisee) {
                continue;
            }
            SeatAppearanceV27 apparence = OnlineSeatApparences.Get(siege);
            if (apparence == null) {
                continue;
            }
            for (int slot = 0; slot < EmplacementsGeneres; slot++) {
                SeatAppearanceSlotV27 emplacement = apparence.Emplacement(slot);
                if (emplacement.EstGenere) {
                    clefs.Add(Clef(emplacement.Id, emplacement.Sha256Hex));
                }
            }
        }
        return clefs;
    }

    private static void Oublier(string raison, HashSet<string> aGarder) {
        // Deferred replays are abandoned before templates are disposed.
        CosmeticAttach.AbandonnerTousLesRejeuxDifferes("match-oublie:" + raison);
        int liberes = 0;
        int gardees = 0;
        var residentsAOublier = new List<string>();
        foreach (KeyValuePair<string, CosmeticPieceGabarit> paire in residents) {
            // A template is kept only when its key is announced and it is still Ok; every other
            // template is disposed and removed.
            if (aGarder != null && aGarder.Contains(paire.Key) && paire.Value != null && paire.Value.Ok) {
                gardees++;
            } else {
                residentsAOublier.Add(paire.Key);
                if (paire.Value != null) {
                    paire.Value.Dispose();
                    liberes++;
                }
            }
        }
        for (int index = 0; index < residentsAOublier.Count; index++) {
            residents.Remove(residentsAOublier[index]);
        }
        // Bumped after the residents pass. Kept in-flight entries get the new value so they can
        // still become resident. Others that are already building stay in enCours and are disposed
        // at harvest, while those still validating are dropped now.
        generation++;
        var fabriquesAOublier = new List<string>();
        foreach (KeyValuePair<string, Fabrication> paire in enCours) {
            if (aGarder != null && aGarder.Contains(paire.Key)) {
                paire.Value.generation = generation;
                gardees++;
            } else if (paire.Value.fabrique == null) {
                fabriquesAOublier.Add(paire.Key);
            }
        }
        for (int index = 0; index < fabriquesAOublier.Count; index++) {
            enCours.Remove(fabriquesAOublier[index]);
        }
        // Refusals and logging memory are cleared for every key, kept or not, so refused pieces
        // are tried again next time.
        refusees.Clear();
        replisDits.Clear();
        prechargementDit = false;
        // Cells go back to their default state and causes go to null, which DireLeRepliDePose
        // reads as not yet evaluated.
        Array.Clear(etats, 0, etats.Length);
        Array.Clear(causes, 0, causes.Length);
        UI2PaquetsDeCosmetique.OublierLesRefusDeDroit(raison);
        // Logs only when something was freed, kept or left in flight; "orphans" counts in-flight
        // entries outside the keep set.
        if (liberes > 0 || enCours.Count > 0 || gardees > 0) {
            Debug.Log("[SOLVEDEXNet] " + Tag + "_OUBLIE raison=" + (raison ?? "(aucune)")
                + " gabaritsLiberes=" + liberes
                + " fabriquesOrphelines=" + (enCours.Count - CompterLesGardees(aGarder))
                + " gardeesPourLeMatch=" + gardees);
        }
    }

    /// <summary>
    /// Counts the remaining enCours keys that are in the keep set; a null set gives 0.
    /// </summary>
    private static int CompterLesGardees(HashSet<string> aGarder) {
        if (aGarder == null) {
            return 0;
        }
        int gardees = 0;
        foreach (string cle in enCours.Keys) {
            if (aGarder.Contains(cle)) {
                gardees++;
            }
        }
        return gardees;
    }
}
