/*
 * Defines the versioned contract for player creations. It builds the routes under /creations/v1,
 * writes the JSON bodies the client sends, and parses served bodies into the normalised structs
 * declared here. The main parser, LireInstantane, checks the root keys, the schema version and the
 * identifier first. It then hands off to LireLesActions, LireLesSeries, LireLaReservation,
 * LireLeDescripteur and LireLAccord, and ends with the cross-checks in Coherent; LirePage and
 * LireUneRubriqueServie call it once per item. Served actions count only when their method and
 * href equal the route rebuilt by TryRouteDeLAction. The static set of draft ids declared as
 * pieces is state kept between calls: DeclarerLeGenreDuBrouillon must fill it before
 * CapacitesAAnnoncer inspects a submit route.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

// Contrat des créations — versionné, session joueur, sans transport.
//
// Ici il n'y a ni requête ni coroutine : rien qu'un centre de routes, les corps envoyés et le
// parser des réponses servies.
//
// Lecture stricte : un champ attendu dans son type vaut la valeur normalisée ; un champ
// absent, nul-sévère (« NULL ») ou servi hors type est soustrait à sa source — pour un état,
// à l'état fermé (Inconnu) et à l'opposé de l'action qu'il gouverne. Les actions d'une
// réponse sont recherchées par routes connues : une route inconnue, ou une méthode et une
// route désaccordées du centre, sont traitées comme fermées et journalisées — jamais
// exécutées telles quelles.
namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Static holder of constants, enums, parsed structs and pure functions. Apart from the draft
	/// set near the end, nothing here keeps state between calls, so each parser depends only on the
	/// string it receives.
	/// </summary>
	public static class UI2CreationContrat
	{
		public const string Tag = "UI2_CREATION_CONTRAT";
		/// <summary>
		/// Compared by equality with schema_version in snapshots, pages, the queue, the approval
		/// block and drafts; a served version of 2 is refused by every one of those readers, not
		/// treated as newer.
		/// </summary>
		public const int VersionDeSchema = 1;
		public const string Contrat = "C1";
		public const string Capabilite = "player_creation_v1";
		public const string Racine = "/creations/v1";
		/// <summary>
		/// A creation id is this prefix followed by exactly LongueurDuSuffixeDeCreation lowercase
		/// hex characters, 36 characters in all. IdentifiantDeCreationValide checks it before the
		/// id is placed in any gesture route.
		/// </summary>
		public const string PrefixeDeCreation = "cre_";
		/// <summary>
		/// Drafts reuse this suffix length for their drf_ prefix, which
		/// NouvelIdentifiantDeBrouillon meets with a 32-digit Guid in N format.
		/// </summary>
		public const int LongueurDuSuffixeDeCreation = 32;

		// ---- Clés étrangères, valeurs du contrat ----

		// Les genres servis, dans l'ordre de l'énumération, pour que la valeur soit l'index.
		public static readonly string[] MotsDeGenre = { "creature", "cosmetic" };
		/// <summary>
		/// The index of each word is the Emplacement value: hats 0, glasses 1, shoes 2. TryEnum
		/// results are cast to the enum, and CorpsDeBrouillon indexes back into this array, so
		/// reordering breaks both directions.
		/// </summary>
		public static readonly string[] MotsDEmplacement = { "hats", "glasses", "shoes" };
		public static readonly string[] MotsDEtatDeSerie = { "assembling", "complete" };
		public static readonly string[] MotsDEtatDeCandidat = { "pending", "approved", "rejected", "quarantined" };
		/// <summary>
		/// Served as token_tier in reservations and grade rules. Rules and reservations store the
		/// matched word from this array rather than the raw served text.
		/// </summary>
		public static readonly string[] TiersDuContrat = { "C", "A", "S" };
		/// <summary>
		/// Served as tier_name. A snapshot's tier_name must equal its reservation's tier_name,
		/// which Coherent enforces.
		/// </summary>
		public static readonly string[] NomsDeTierServis = { "Beep", "Boop", "Bap" };

		// ---- Gestes du propriétaire ----

		// L'en-tête des capacités annoncées aux routes de création.
		public const string EnTeteDesCapacites = "X-SOLVEDEX-Creation-Features";
		/// <summary>
		/// The value CapacitesAAnnoncer returns for the capability header; a null return from that
		/// method means no header is sent.
		/// </summary>
		public const string CapaciteAccordDuProprietaire = "owner_approval";

		// ---- Corps de synthèse et de brouillon, gestes du propriétaire ----

		// Le deuxième atelier : ces valeurs sont figées dans l'ordre de leurs enums.
		public static readonly string[] MotsDOrigine = { "order", "studio_gift" };
		/// <summary>
		/// The index here is one less than the DecisionDuProprietaire value, because that enum
		/// reserves 0 for Aucune; LireLesExtensionsDeLAtelier adds 1.
		/// </summary>
		public static readonly string[] MotsDeDecision = { "accepted", "declined" };
		/// <summary>
		/// Indexed by the Rubrique enum in RouteDeLaRubrique and matched word by word in
		/// LireLeBlocAtelier; the fourth word maps to Brouillons.
		/// </summary>
		public static readonly string[] MotsDeRubrique = { "your_turn", "in_progress", "completed", "drafts" };
		public static readonly string[] MotsDEtatDeBrouillon = { "editing", "sending", "submitted" };
		/// <summary>
		/// CorpsDeMarques writes MotsDeMarque[(int)sorte], so the order must stay that of
		/// SorteDeMarque: Lecture 0, Annonce 1, Decouverte 2.
		/// </summary>
		public static readonly string[] MotsDeMarque = { "step_read", "announced", "discovered" };
		public const int JoursDeConservationDesBrouillons = 30;
		public const string PrefixeDeBrouillon = "drf_";
		/// <summary>
		/// Fallback for ListeDeBrouillons.limite when the served limit is not an integer.
		/// </summary>
		public const int LimiteDesBrouillons = 20;
		public const string RefusDebitDesBrouillons = "creation_draft_rate_limited";
		public const string RefusBrancheOuverte = "creation_draft_conflict_open";
		public const bool AvisDesPiecesExclu = true;

		// Les gestes du propriétaire passent par la route publiée dans la surface d'actions ;
		// rater un segment suffit à écrire derrière le propriétaire, d'où un contrôle strict et
		// un défaut fermé.
		public const string ActionSonder = "poll";
		/// <summary>
		/// Each action id below has one case in TryRouteDeLAction; poll maps to GET on the creation
		/// route and the others to POST on a dedicated suffix.
		/// </summary>
		public const string ActionReroll = "reroll";
		public const string ActionElire = "select";
		public const string ActionAnnuler = "cancel";
		public const string ActionNommer = "name";
		public const string ActionAccepter = "approve";
		public const string ActionDecliner = "decline";

		// Les séries ne sont jamais interverties.
		public const int CandidatsParSerie = 3;
		/// <summary>
		/// Bounds proposal_sets to two entries and set_index to 0..1 in LireLesSeries.
		/// </summary>
		public const int SeriesMaximum = 2;
		/// <summary>
		/// Upper bound of rerolls_remaining, which must lie in 0..1 or the snapshot is refused.
		/// </summary>
		public const int RerollsMaximum = 1;
		public const int DossiersActifsMaximum = 2;

		// ---- Codes de refus et raisons servis ----

		public const string RefusCompteNonVerifie = "creation_verified_account_required";
		public const string RefusIntrouvable = "creation_not_found";
		public const string RefusConflitDIdempotence = "idempotency_conflict";
		public const string RefusSoldeInsuffisant = "creation_insufficient_balance";
		public const string RefusTroisiemeCreation = "creation_active_reservation_limit_reached";
		public const string RefusTierNonSupporte = "creation_tier_unsupported";
		public const string RefusEmplacementNonSupporte = "creation_slot_unsupported";
		public const string RefusVoeuInvalide = "creation_prompt_invalid";
		public const string RefusVoeuRefuse = "creation_prompt_refused";
		public const string RefusClefDIdempotenceInvalide = "creation_idempotency_key_invalid";
		public const string RefusDebitDePremoderation = "creation_premoderation_rate_limit";
		public const string RefusAtelierIndisponible = "creation_workshop_unavailable";
		public const string RefusModerationIndisponible = "creation_moderation_unavailable";
		public const string RefusAdmissionEchouee = "creation_admission_failed";
		public const string RefusRevision = "creation_revision_conflict";
		public const string RefusPhaseSource = "creation_source_phase_conflict";
		public const string RefusTransition = "creation_transition_invalid";
		public const string RefusClientAMettreAJour = "creation_client_upgrade_required";
		public const string RefusAccordIndisponible = "creation_approval_unavailable";
		public const string RefusAccordEchu = "creation_approval_expired";
		public const string RefusAccordPaquetDifferent = "creation_approval_package_mismatch";
		public const string RefusBarriereDExpositionAbsente = "exposure_provider_missing";
		public const string RefusClassifieurDImagesAbsent = "image_moderation_provider_missing";
		public const string RefusModerationTexteInerte = "text_moderation_inert";
		public const string RefusNomPriveInvalide = "creation_private_name_invalid";
		public const string RefusRevisionInvalide = "creation_revision_invalid";
		public const string RefusDejaChoisi = "creation_already_selected";
		public const string RefusCandidatNonEligible = "creation_candidate_not_eligible";
		public const string RefusCandidatFige = "creation_candidate_immutable";
		public const string RefusRerollEpuise = "creation_reroll_exhausted";
		public const string RefusAnnulationIndisponible = "creation_cancellation_unavailable";
		public const string RefusCompteBanni = "account_banned";
		public const string RefusCompteSuspendu = "account_suspended";
		public const string RefusSuppressionEnAttente = "account_deletion_pending";
		public const string RefusCompteRequis = "account_required";
		public const string RaisonAtelierPlein = "capacity";
		public const string RaisonPlafondDeDepense = "creation_spend_cap_reached";
		public const string RaisonCreationCoupee = "creation_disabled";
		public const string RaisonPosteAbsent = "worker_offline";
		public const string RaisonFournisseurNonAuthentifie = "provider_auth";
		public const string RaisonQuotaDuFournisseur = "provider_quota";
		public const string RaisonGalerieIndisponible = "gallery_unavailable";
		public const string CapabiliteDePublication = "gallery_publish";
		public const string RefusContenuNonLivre = "content_not_delivered";
		public const string RefusModerationEnAttente = "content_moderation_pending";
		public const string RefusContenuRevoque = "content_revoked";
		public const string RefusCarrouselDePublication = "content_publication_cooldown";
		/// <summary>
		/// Log tag used when failure_reason_code is served with a value that is neither a known nor
		/// an unknown code word.
		/// </summary>
		public const string TagDuMotifHorsType = "UI2_CREATION_MOTIF_HORS_TYPE";
		public const string TagDesDroitsMalFormes = "UI2_CREATION_DROITS_REFUSES";
		/// <summary>
		/// Prefixed to the field path in the malformed-rights warning, e.g.
		/// "droits-mal-formes:slots[hats].enabled".
		/// </summary>
		public const string MotifDesDroitsMalFormes = "droits-mal-formes:";

		// Les valeurs fermées de la phase, dans l'ordre de l'énumération Phase.
		public static readonly string[] MotsDePhase = {
			"admitted", "boards_queued", "boards_running", "awaiting_choice",
			"model_queued", "model_running", "validating", "ready", "review", "failed",
			"cancelled", "expired", "awaiting_approval",
		};
		/// <summary>
		/// Order matches RaisonDAttente 0..5; an unknown served word becomes Inconnue (-2) through
		/// LireUnEtatFerme.
		/// </summary>
		public static readonly string[] MotsDAttente = {
			"worker_offline", "provider_quota", "provider_auth",
			"capacity", "provider_outcome_unknown", "moderation_pending",
		};
		/// <summary>
		/// Order matches EtatDeReservation 0..2; an unknown status becomes Inconnu and relaxes some
		/// checks in Coherent.
		/// </summary>
		public static readonly string[] MotsDeReservation = { "reserved", "debited", "released" };

		// Clés racines d'un instantané servi : un seul manquement ferme le corps en entier.
		public static readonly string[] ClefsDeLInstantane =
		{
			"schema_version", "creation_id", "revision", "kind", "slot", "tier_name",
			"phase", "wait_reason", "actions", "rerolls_remaining", "proposal_sets",
			"selected_candidate_id", "result", "reservation", "refund",
			"expires_at", "next_poll_after_seconds",
		};

		// Les marques qui trahissent un chemin dans un identifiant servi.
		static readonly string[] MarquesDeChemin = { "://", "\\", "/", "..", ":" };

		// ---- Valeurs normalisées ----

		public enum Genre { Creature = 0, Accessoire = 1 }
		/// <summary>
		/// Two negative values keep separate meanings. Aucun (-1) is a slot served as null, which a
		/// creature must have. Inconnu (-2) is an unrecognised slot word, which a cosmetic may
		/// carry but a creature may not.
		/// </summary>
		public enum Emplacement { Inconnu = -2, Aucun = -1, Chapeaux = 0, Lunettes = 1, Chaussures = 2 }

		/// <summary>
		/// Inconnue is assigned when the phase word is a string outside MotsDePhase; Coherent skips
		/// several cross-checks when the phase is unknown.
		/// </summary>
		public enum Phase
		{
			Inconnue = -1,
			Admise = 0, PlanchesEnFile = 1, PlanchesEnCours = 2, AttenteDuChoix = 3,
			ModeleEnFile = 4, ModeleEnCours = 5, Verification = 6, Prete = 7, Examen = 8,
			Echec = 9, Annulee = 10, Expiree = 11, AttenteDeLAvis = 12,
		}

		/// <summary>
		/// Aucune stands for a wait_reason served as null; Inconnue for an unrecognised word.
		/// </summary>
		public enum RaisonDAttente
		{
			Inconnue = -2, Aucune = -1,
			AtelierEteint = 0, QuotaFournisseur = 1, AuthFournisseur = 2,
			Capacite = 3, IssueFournisseurInconnue = 4, ModerationEnCours = 5,
		}

		// Le motif d'échec servi, normalisé : un code non répertorié est Inconnu, jamais le
		// texte libre du serveur. La valeur stockée est l'index du code.
		public enum MotifDEchec
		{
			/// <summary>
			/// The first code after Aucun takes the implicit value 0, so each member equals its
			/// index in MotsDeMotifDEchec. For example, RefuseeParLeJoueur is 16 and matches
			/// "creation_owner_declined" at index 16.
			/// </summary>
			Inconnu = -2, Aucun = -1,
			VisageInutilisable, RefusDUnJuge, PanneTechnique, ManifesteInvalide,
			ContratInvalide, FuiteConfidentielle, VerdictAbsent, ConflitDePromotion,
			FichiersPerdus, PieceInvalide, EmplacementDePieceInvalide, RenduRefuse,
			PlanchesNonPubliables, EcheanceDeFabrication, EcheanceDExamen,
			ImageRefuseeParLa3D, RefuseeParLeJoueur, AvisSansReponse,
		}

		/// <summary>
		/// Eighteen codes, one per MotifDEchec member from 0 to 17; adding a code means adding the
		/// enum member at the same position.
		/// </summary>
		public static readonly string[] MotsDeMotifDEchec =
		{
			"creation_package_face_unusable", "pipeline_content_refused",
			"pipeline_technical_failure", "creation_package_manifest_invalid",
			"creation_package_contract_invalid", "creation_package_private_leak",
			"creation_package_pipeline_verdict_missing", "creation_package_promotion_conflict",
			"creation_package_staging_missing", "creation_cosmetic_package_invalid",
			"creation_cosmetic_slot_invalid", "creation_exposure_refused",
			"creation_boards_moderation_exhausted", "creation_build_deadline_expired",
			"creation_review_expired", "creation_provider_image_refused",
			"creation_owner_declined", "creation_owner_approval_expired",
		};

		public enum EtatDeSerie { Assemblage = 0, Complete = 1 }
		/// <summary>
		/// Values match the indexes of MotsDEtatDeCandidat; a status outside that list refuses the
		/// whole snapshot.
		/// </summary>
		public enum EtatDeCandidat { EnAttente = 0, Approuve = 1, Refuse = 2, Quarantaine = 3 }
		public enum EtatDeReservation
		{
			Inconnu = -1, Reservee = 0, Debitee = 1, Liberee = 2,
		}

		// Les écarts signalés par l'accord ; un critère non répertorié vaut Inconnu.
		public enum Ecart
		{
			/// <summary>
			/// Several unknown criteria collapse into a single Inconnu entry in Accord.ecarts.
			/// </summary>
			Inconnu = -1,
			DosRepeteLeDevant = 0, CouleurDifferente = 1,
			DosDeLaPiece = 2, SurfaceDeLaPiece = 3,
		}

		// Les critères servis, dans l'ordre de l'énumération Ecart.
		public static readonly string[] MotsDEcart =
		{
			"no_front_back_duplication", "defining_features_color_ok", "fidelite_dos", "texture_propre",
		};

		// Les palettes servies reconnues ; un mot hors du répertoire laisse la palette vide.
		public static readonly string[] PalettesServies = { "monochrome_or_duotone", "standard", "free" };

		/// <summary>
		/// The only state LireLAccordDans accepts; any other word leaves the approval unserved.
		/// </summary>
		public static readonly string[] MotsDEtatDAccord = { "awaiting_owner" };

		public static readonly string[] MotsDEtatDAtelier = { "open", "paused", "closed" };

		/// <summary>
		/// Inconnu is the starting value in LireLAtelierEtLesListes and stays when the workshop
		/// block or its state word is absent or unrecognised.
		/// </summary>
		public enum EtatDAtelier { Inconnu = -1, Ouvert = 0, EnPause = 1, Ferme = 2 }

		// ---- Modèles parsés ----

		[Serializable]
		public struct ActionServie
		{
			/// <summary>
			/// The id stays as served even when it is not one of the known action ids.
			/// </summary>
			public string id;              // tel servi
			public string methode;
			public string hrefServi;       // tel servi, pour la détection de forme changée
			// Active = ouverte par la réponse ET reconnue : reconnue quand méthode et route
			// sont celles du centre pour cet id.
			public bool active;
			/// <summary>
			/// Set only when the served method and href equal the rebuilt route exactly;
			/// independent of the served enabled flag, so a closed action can still be recognised.
			/// </summary>
			public bool reconnue;
		}

		[Serializable]
		public struct Candidat
		{
			public string id;
			/// <summary>
			/// Unique within its series; LireLesCandidats refuses a repeated number or id.
			/// </summary>
			public int numero; // de 0 à 2
			public EtatDeCandidat etat;
			/// <summary>
			/// False when image_url is served as null; an empty string refuses the snapshot
			/// instead.
			/// </summary>
			public bool imageServie;
			public string imageUrl; // vide quand l'image n'est pas servie
		}

		[Serializable]
		public struct Serie
		{
			public string id;
			/// <summary>
			/// Read from set_index, bounded 0..1 and unique among the series of one snapshot.
			/// </summary>
			public int index; // 0 la première, 1 la relance
			public EtatDeSerie etat;
			public Candidat[] candidats;

			// Une série complète servie avec ses trois candidats est le seul état affichable.
			public bool Exposee => etat == EtatDeSerie.Complete
				&& candidats != null && candidats.Length == CandidatsParSerie;
		}

		/// <summary>
		/// Each date is meaningful only when its flag is true. LireLaReservation allows at most one
		/// of debitServi and liberationServie, and ties each to the status.
		/// </summary>
		[Serializable]
		public struct Reservation
		{
			public EtatDeReservation etat;
			public string tier;
			public string nomDuTier;
			public DateTime reserveeLe;
			public bool debitServi;
			public DateTime debiteeLe;
			public bool liberationServie;
			public DateTime libereeLe;
		}

		/// <summary>
		/// When servi is false and raison is not empty, the result block was present but refused.
		/// Coherent turns that into a refusal of a ready snapshot.
		/// </summary>
		[Serializable]
		public struct Descripteur
		{
			public bool servi;
			public string raison;
			public Genre genre;
			public string characterId;
			/// <summary>
			/// Only the id matching genre is filled; the other stays empty, so Identifiant returns
			/// an empty string on a result that was not served.
			/// </summary>
			public string cosmeticId;
			public int version;
			public string manifestHash;
			public string packageHash;

			// L'identité du genre servi.
			public string Identifiant => genre == Genre.Creature ? characterId : cosmeticId;
		}

		// Le paquet mis en attente par l'accord : l'audit final sur le résultat prêt, avec
		// l'empreinte exacte que les routes d'accord exigent en retour.
		[Serializable]
		public struct PaquetEnAttente
		{
			public Genre genre;
			public string characterId;
			public string cosmeticId;
			public Emplacement emplacement;
			public int version;
			public string packageHash;
			public string manifestHash;
			/// <summary>
			/// Zero when package_bytes is absent or null; otherwise a positive integer.
			/// </summary>
			public long octets;
			/// <summary>
			/// Equals RouteDuPaquetEnAttente(creationId) once read; a served URL that differs
			/// refuses the whole approval.
			/// </summary>
			public string route;

			public string Identifiant => genre == Genre.Creature ? characterId : cosmeticId;
		}

		[Serializable]
		public struct Accord
		{
			public bool servi;
			public string raison;
			public bool echeanceServie;
			public DateTime echeance;
			/// <summary>
			/// Deduplicated while parsing; order follows first appearance in the served deviations.
			/// </summary>
			public Ecart[] ecarts;
			/// <summary>
			/// Empty unless board_url passes EstUneRouteDePlancheDe for this creation.
			/// </summary>
			public string planche;
			public PaquetEnAttente paquet;
		}

		// Le bloc atelier d'une occurrence de la synthèse : la valeur stockée est l'index.
		[Serializable]
		public enum Origine { Commande = 0, CadeauDuStudio = 1 }
		/// <summary>
		/// Aucune is 0, so MotsDeDecision indexes shift by one: "accepted" index 0 becomes Acceptee
		/// 1.
		/// </summary>
		public enum DecisionDuProprietaire { Aucune = 0, Acceptee = 1, Refusee = 2 }
		public enum Rubrique { ATonTour = 0, EnCours = 1, Terminees = 2, Brouillons = 3 }
		public enum EtatDeBrouillon { Inconnu = -1, Edition = 0, Envoi = 1, Envoye = 2 }
		public enum SorteDeMarque { Lecture = 0, Annonce = 1, Decouverte = 2 }

		// Une occurrence : la forme figée à la ligne de l'historique.
		[Serializable]
		public struct Occurrence
		{
			/// <summary>
			/// True only when the occurrence carries a seq in 1..99; otherwise every field keeps
			/// its default, and indexDeSerie stays -1.
			/// </summary>
			public bool servie;
			public int seq;
			public string code;
			public int indexDeSerie;
			public bool dateServie;
			public DateTime date;
		}

		[Serializable]
		public struct Marques
		{
			/// <summary>
			/// Sequence numbers from step_read_seq, announced_seq and discovered_seq; 0 when the
			/// marks object or the key is missing or not an integer.
			/// </summary>
			public int lecture;
			public int annonce;
			public int decouverte;
		}

		[Serializable]
		public struct Marque
		{
			/// <summary>
			/// The seq of an outgoing mark is clamped to 1..5 by CorpsDeMarques, whatever value is
			/// stored here.
			/// </summary>
			public string sujet;
			public SorteDeMarque sorte;
			public int seq;
		}

		// L'extension d'atelier porte les rubriques, l'occurrence et les marques.
		[Serializable]
		public struct BlocAtelier
		{
			/// <summary>
			/// Set as soon as the atelier value is an object, even if every flag inside fails to
			/// parse and stays false.
			/// </summary>
			public bool servi;
			public bool aTonTour;
			public bool enCours;
			public bool terminees;
			public Occurrence occurrence;
			public Marques marques;
			public bool nonLu;
			public bool nonAnnonce;
			public bool nonDecouvert;
		}

		[Serializable]
		public struct Instantane
		{
			/// <summary>
			/// Set only as the last step of LireInstantane, so every false return leaves it false
			/// even though other fields may already be filled.
			/// </summary>
			public bool servi;
			public string creationId;
			/// <summary>
			/// Non-negative; negative revisions refuse the snapshot.
			/// </summary>
			public int revision;
			public Genre genre;
			public Emplacement emplacement; // Aucun pour une créature
			public string nomDuTier;
			public Phase phase;
			public RaisonDAttente attente;
			public ActionServie[] actions;
			public int rerollsRestants;
			public Serie[] series; // dans l'ordre servi
			public string candidatElu;
			public Descripteur resultat;
			public Reservation reservation;
			// Le nom privé tel que servi : nomPriveServi distingue d'une réponse sans le champ.
			public bool nomPriveServi;
			public string nomPrive; // vide, tel que servi
			// remboursementServi : un remboursement servi comme objet, faux sur null.
			public bool remboursementServi;
			public MotifDEchec motifDEchec;
			public bool revoque;
			public Accord accord; // le paquet à auditer (approval non null), sinon absent ou nul-sévère
			public bool echeanceServie;
			public DateTime echeance;
			/// <summary>
			/// At least 1; a zero or negative delay refuses the snapshot.
			/// </summary>
			public int prochainSondageSecondes;
			// Le deuxième atelier : un serveur qui ne les sert pas laisse les défauts sûrs.
			public Origine origine;
			public DecisionDuProprietaire decision;
			public BlocAtelier blocAtelier;

			// La série d'index le plus haut est celle que l'atelier affiche.
			public Serie SerieCourante
			{
				// Scans for the highest set_index rather than the last array entry. Served [index
				// 1, index 0] returns the index 1 series. With no series it returns default:
				// Assemblage with null candidates, so Exposee is false.
				get
				{
					if (series == null || series.Length == 0) { return default; }
					Serie courante = series[0];
					for (int i = 1; i < series.Length; i++)
					{
						if (series[i].index > courante.index) { courante = series[i]; }
					}
					return courante;
				}
			}

			/// <summary>
			/// Ordinal search across every series; an empty or null id is never found.
			/// </summary>
			public bool EstUnCandidatServi(string candidatId)
			{
				if (series == null || string.IsNullOrEmpty(candidatId)) { return false; }
				for (int i = 0; i < series.Length; i++)
				{
					Candidat[] candidats = series[i].candidats;
					if (candidats == null) { continue; }
					for (int j = 0; j < candidats.Length; j++)
					{
						if (string.Equals(candidats[j].id, candidatId, StringComparison.Ordinal))
						{
							return true;
						}
					}
				}
				return false;
			}

			/// <summary>
			/// Returns the active flag of the first matching id. LireLesActions refuses duplicate
			/// ids, so that entry is unique; an id not served gives false.
			/// </summary>
			public bool ActionOuverte(string actionId)
			{
				if (actions == null) { return false; }
				for (int i = 0; i < actions.Length; i++)
				{
					if (string.Equals(actions[i].id, actionId, StringComparison.Ordinal))
					{
						return actions[i].active;
					}
				}
				return false;
			}
		}

		[Serializable]
		public struct Page
		{
			/// <summary>
			/// True only after every item parsed and no creation_id repeats.
			/// </summary>
			public bool servie;
			public Instantane[] dossiers;
			public string curseurSuivant;
		}

		[Serializable]
		public struct ContenuDeBrouillon
		{
			public bool genreServi;
			public Genre genre;
			public Emplacement emplacement;
			public string tier;
			public string nomDuTier;
			public string idee;
			public string nomPrive;

			/// <summary>
			/// Null and empty strings compare equal for tier, idea and private name. The genre is
			/// compared only when both sides served one. nomDuTier takes no part, so two contents
			/// differing only there are the same. Example: tier null against tier "" with equal
			/// idea and name returns true.
			/// </summary>
			public bool MemeContenu(ContenuDeBrouillon autre)
			{
				return genreServi == autre.genreServi
					&& (!genreServi || genre == autre.genre)
					&& emplacement == autre.emplacement
					&& string.Equals(tier ?? string.Empty, autre.tier ?? string.Empty, StringComparison.Ordinal)
					&& string.Equals(idee ?? string.Empty, autre.idee ?? string.Empty, StringComparison.Ordinal)
					&& string.Equals(nomPrive ?? string.Empty, autre.nomPrive ?? string.Empty, StringComparison.Ordinal);
			}
		}

		[Serializable]
		public struct EnvoiDeBrouillon
		{
			public bool servi;
			public string cle;
			/// <summary>
			/// Revision the submission was started from, required when a submission object is
			/// served.
			/// </summary>
			public int revision;
			public DateTime debut;
			/// <summary>
			/// Empty when the served id is absent, null or fails IdentifiantDeCreationValide; the
			/// submission stays served either way.
			/// </summary>
			public string creationId;
		}

		[Serializable]
		public struct RefusDeBrouillon
		{
			public bool servi;
			/// <summary>
			/// Servi is true only when this code is not empty, so a last_refusal object without a
			/// readable reason_code leaves it false.
			/// </summary>
			public string code;
			public DateTime le;
		}

		[Serializable]
		public struct BrancheDeBrouillon
		{
			public bool servie;
			/// <summary>
			/// True only for a served state equal to "open"; any other word or a missing state
			/// leaves it closed.
			/// </summary>
			public bool ouverte;
			public int revision;
			public int revisionDeBase;
			public DateTime sauveeLe;
			public ContenuDeBrouillon contenu;
		}

		[Serializable]
		public struct Brouillon
		{
			public bool servi;
			public string id;
			public int revision;
			public EtatDeBrouillon etat;
			public ContenuDeBrouillon contenu;
			public DateTime creeLe;
			public DateTime sauveLe;
			public DateTime expireLe;
			public EnvoiDeBrouillon envoi;
			public RefusDeBrouillon dernierRefus;
			public BrancheDeBrouillon branche;
		}

		[Serializable]
		public struct ListeDeBrouillons
		{
			public bool servie;
			/// <summary>
			/// Falls back to LimiteDesBrouillons (20) when limit is not an integer; stockes stays 0
			/// on the same failure.
			/// </summary>
			public int limite;
			public int stockes;
			public Brouillon[] brouillons;
		}

		[Serializable]
		public struct Idee
		{
			public bool servie;
			public string creationId;
			public ContenuDeBrouillon contenu;
			/// <summary>
			/// False when reuse_allowed is absent or not a boolean.
			/// </summary>
			public bool reprisePermise;
		}

		[Serializable]
		public struct Jalon
		{
			public int seq;
			/// <summary>
			/// Jalons without a non-empty code or an integer seq are dropped by LireLHistoire, so
			/// every stored jalon has both.
			/// </summary>
			public string code;
			public bool dateServie;
			public DateTime date;
			/// <summary>
			/// -1 when set_index or candidate_number is absent or not an integer.
			/// </summary>
			public int indexDeSerie;
			public int numeroDeCandidat;
			public string motif;
			public bool echeanceServie;
			public DateTime echeance;
		}

		[Serializable]
		public struct Histoire
		{
			public bool servie;
			public string creationId;
			public Jalon[] jalons;
			public string curseurSuivant;
		}

		[Serializable]
		public struct Nouveaute
		{
			/// <summary>
			/// Only entries with a non-empty subject_id and an integer seq are kept; code defaults
			/// to empty.
			/// </summary>
			public string sujet;
			public int seq;
			public string code;
		}

		[Serializable]
		public struct RubriqueServie
		{
			public bool servie;
			/// <summary>
			/// Copied from count when it parses as an integer, else 0; it is not checked against
			/// the number of items.
			/// </summary>
			public int compte;
			public Instantane[] dossiers;
			/// <summary>
			/// Filled only for the in_progress rubric; entries that fail LireUnBrouillon are
			/// dropped without refusing the rubric.
			/// </summary>
			public Brouillon[] envois;
			public string curseurSuivant;
		}

		[Serializable]
		public struct Synthese
		{
			public bool servie;
			public RubriqueServie aTonTour;
			public RubriqueServie enCours;
			public RubriqueServie terminees;
			public ListeDeBrouillons brouillons;
			public int brouillonsCompte;
			/// <summary>
			/// Zero when novelties is absent or unread_count is not an integer.
			/// </summary>
			public int nonLus;
			public Nouveaute[] nonAnnoncees;
		}

		[Serializable]
		public struct Droits
		{
			/// <summary>
			/// True once capabilities contains the player_creation_v1 object;
			/// RefuserDesDroitsMalFormes resets it to false together with the publication fields.
			/// </summary>
			public bool servis;
			public bool ouverts;
			public string raison;
			/// <summary>
			/// Holds only enabled, recognised slots, with no duplicate.
			/// </summary>
			public Emplacement[] emplacements;
			public RegleDeGrade[] regles;
			public bool publicationServie;
			public bool publicationOuverte;
			public string raisonDePublication;
			public EtatDAtelier atelier;
			public string raisonPrecise;
			public bool listeDesActifs;
			public bool atelierEtendu;

			/// <summary>
			/// Linear search; a null array, as in a default Droits, opens no slot.
			/// </summary>
			public bool EmplacementOuvert(Emplacement emplacement)
			{
				if (emplacements == null) { return false; }
				for (int i = 0; i < emplacements.Length; i++)
				{
					if (emplacements[i] == emplacement) { return true; }
				}
				return false;
			}

			/// <summary>
			/// Tiers are unique after LireLesDroits, so the first match is the only one. A missing
			/// tier returns default, with tier null and every count 0.
			/// </summary>
			public RegleDeGrade RegleDuTier(string tier)
			{
				if (regles != null)
				{
					for (int i = 0; i < regles.Length; i++)
					{
						if (string.Equals(regles[i].tier, tier, StringComparison.Ordinal)) { return regles[i]; }
					}
				}
				return default;
			}
		}

		// ---- Routes ----

		public static string RouteDe(string creationId)
		{
			// Escapes the id as one path segment; a valid creation id is lowercase hex after cre_
			// and comes out unchanged. A null id yields "/creations/v1/" with an empty segment.
			return Racine + "/" + Uri.EscapeDataString(creationId ?? string.Empty);
		}

		// Le curseur traverse la réponse opaque telle que servie.
		public static string RouteDeMesCreations(string curseur)
		{
			// The cursor is trimmed first; a blank or null cursor yields the plain
			// "/creations/v1/me", otherwise it is escaped into the cursor query.
			string attache = (curseur ?? string.Empty).Trim();
			return attache.Length == 0
				? Racine + "/me"
				: Racine + "/me?cursor=" + Uri.EscapeDataString(attache);
		}

		// Les créations actives du joueur.
		public static string RouteDesActifs => Racine + "/me?scope=active";

		public static string RouteDeLaFile => Racine + "/me/queue";

		// Reprise par la clé d'idempotence.
		public static string RouteParRequete(string clefDIdempotence)
		{
			// Escapes the key as one segment: a key containing "/" becomes %2F and cannot add path
			// segments.
			return Racine + "/by-request/" + Uri.EscapeDataString(clefDIdempotence ?? string.Empty);
		}

		// Les gestes du propriétaire : une route de plus par geste.
		public static string RouteDuReroll(string creationId) { return RouteDe(creationId) + "/rerolls"; }
		public static string RouteDeLaSelection(string creationId) { return RouteDe(creationId) + "/selection"; }
		public static string RouteDeLAnnulation(string creationId) { return RouteDe(creationId) + "/cancel"; }
		public static string RouteDuNomPrive(string creationId) { return RouteDe(creationId) + "/name"; }

		// L'en-tête des capacités à annoncer sur une route de création : l'accord du
		// propriétaire, sauf pour l'admission d'une pièce et l'envoi d'un brouillon de pièce.
		public static string CapacitesAAnnoncer(string methode, string route, string corps)
		{
			// Returns null, meaning no header, off creation routes. A cosmetic admission, which is
			// a POST on the root whose body carries "kind":"cosmetic", also returns null, and so
			// does the submit of a draft declared as a piece. Example: POST /creations/v1 with a
			// creature body returns "owner_approval"; GET /creations/v1/me also returns it.
			if (!EstUneRouteDeCreation(route)) { return null; }
			if (string.Equals(methode, "POST", StringComparison.Ordinal)
				&& string.Equals(route, Racine, StringComparison.Ordinal)
				&& EstLAdmissionDUnePiece(corps))
			{
				return null;
			}
			// Depends on DeclarerLeGenreDuBrouillon having recorded the draft id before the submit
			// request is built.
			if (string.Equals(methode, "POST", StringComparison.Ordinal)
				&& EstLEnvoiDUnBrouillonDePiece(route))
			{
				return null;
			}
			return CapaciteAccordDuProprietaire;
		}

		// La racine elle-même, ou un chemin ou une requête sous elle.
		public static bool EstUneRouteDeCreation(string route)
		{
			// Only the root, or the root followed by '/' or '?', qualifies. Example:
			// "/creations/v1?x" is true, "/creations/v1x" is false, and null is false.
			string chemin = route ?? string.Empty;
			if (!chemin.StartsWith(Racine, StringComparison.Ordinal)) { return false; }
			if (chemin.Length == Racine.Length) { return true; }
			char suite = chemin[Racine.Length];
			return suite == '/' || suite == '?';
		}

		// Une admission de pièce se reconnaît au genre porté par le corps.
		static bool EstLAdmissionDUnePiece(string corps)
		{
			// Plain substring search for "kind":"cosmetic" with no space around the colon; the
			// body must be serialised in that compact form to be recognised.
			return !string.IsNullOrEmpty(corps)
				&& corps.IndexOf("\"kind\":\"" + MotsDeGenre[(int)Genre.Accessoire] + "\"",
					StringComparison.Ordinal) >= 0;
		}

		public static string RouteDeLAccord(string creationId) { return RouteDe(creationId) + "/approve"; }
		public static string RouteDuRefusDeLAccord(string creationId) { return RouteDe(creationId) + "/decline"; }

		/// <summary>
		/// Expected verbatim as package_url in the approval package; LireLePaquetEnAttente refuses
		/// any other value.
		/// </summary>
		public static string RouteDuPaquetEnAttente(string creationId) { return RouteDe(creationId) + "/approval/package"; }

		// Une route de planche d'un candidat de cette création : un seul segment entre le
		// centre des candidats et /board.
		public static bool EstUneRouteDePlancheDe(string creationId, string route)
		{
			// The prefix ends with "/" and the suffix starts with "/", so the length guard stops
			// one slash from serving both. "/creations/v1/<id>/candidates/board" passes both
			// string tests but is one character too short and returns false.
			string prefixe = RouteDe(creationId) + "/candidates/";
			string chemin = route ?? string.Empty;
			if (!UI2Loadout.GrammaireDeRouteRelativeConforme(chemin)
				|| !chemin.StartsWith(prefixe, StringComparison.Ordinal)
				|| !chemin.EndsWith("/board", StringComparison.Ordinal)
				|| chemin.Length < prefixe.Length + "/board".Length)
			{
				return false;
			}
			// Extracts the segment between the prefix and /board. "c1" is accepted; an empty
			// segment or one containing '/', such as "a/b", is refused.
			string milieu = chemin.Substring(prefixe.Length,
				chemin.Length - prefixe.Length - "/board".Length);
			return milieu.Length > 0 && milieu.IndexOf('/') < 0;
		}

		// Les phases terminales : prête, échec, annulée, expirée.
		public static bool PhaseTerminale(Phase phase)
		{
			// Examen and AttenteDeLAvis are not terminal. Coherent uses this to allow an elected
			// candidate no longer listed in the series.
			return phase == Phase.Prete || phase == Phase.Echec
				|| phase == Phase.Annulee || phase == Phase.Expiree;
		}

		// Les phases qui tiennent encore un emplacement d'atelier : en file ou en fabrication.
		public static bool PhaseDependDeLAtelier(Phase phase)
		{
			// True for the three queued phases plus the two running ones, PlanchesEnCours and
			// ModeleEnCours.
			return PhaseEnFile(phase) || phase == Phase.PlanchesEnCours || phase == Phase.ModeleEnCours;
		}

		// Les phases en file d'attente.
		public static bool PhaseEnFile(Phase phase)
		{
			return phase == Phase.Admise
				|| phase == Phase.PlanchesEnFile || phase == Phase.ModeleEnFile;
		}

		// La catégorie de route de l'emplacement, telle que le détail de droits l'expose.
		public static string CategorieDeLEmplacement(Emplacement emplacement)
		{
			// Returns the same words as MotsDEmplacement; Aucun and Inconnu map to an empty
			// string.
			switch (emplacement)
			{
				case Emplacement.Chapeaux:   return "hats";
				case Emplacement.Lunettes:   return "glasses";
				case Emplacement.Chaussures: return "shoes";
				default:                     return string.Empty;
			}
		}

		/// <summary>
		/// Any other text, null included, returns Aucun rather than Inconnu.
		/// </summary>
		public static Emplacement EmplacementDeLaCategorie(string categorie)
		{
			if (string.Equals(categorie, "hats", StringComparison.Ordinal))   return Emplacement.Chapeaux;
			if (string.Equals(categorie, "glasses", StringComparison.Ordinal)) return Emplacement.Lunettes;
			if (string.Equals(categorie, "shoes", StringComparison.Ordinal))   return Emplacement.Chaussures;
			return Emplacement.Aucun;
		}

		public static bool EstUnRefusDAccord(string code)
		{
			return code == RefusAccordIndisponible || code == RefusAccordEchu || code == RefusAccordPaquetDifferent;
		}

		// La méthode et la route du centre pour une action connue ; une action inconnue n'en a pas.
		public static bool TryRouteDeLAction(string actionId, string creationId, out string methode, out string route)
		{
			// Both outs start empty, so a false return hands the caller empty strings, never null.
			methode = string.Empty;
			route = string.Empty;
			// A null id is read as empty and falls to the default case.
			switch (actionId ?? string.Empty)
			{
				case ActionSonder:
					methode = "GET";
					route = RouteDe(creationId);
					return true;
				case ActionReroll:
					methode = "POST";
					route = RouteDuReroll(creationId);
					return true;
				case ActionElire:
					methode = "POST";
					route = RouteDeLaSelection(creationId);
					return true;
				case ActionAnnuler:
					methode = "POST";
					route = RouteDeLAnnulation(creationId);
					return true;
				case ActionNommer:
					methode = "POST";
					route = RouteDuNomPrive(creationId);
					return true;
				case ActionAccepter:
					methode = "POST";
					route = RouteDeLAccord(creationId);
					return true;
				case ActionDecliner:
					methode = "POST";
					route = RouteDuRefusDeLAccord(creationId);
					return true;
				default:
					return false;
			}
		}

		// Un compte servi dans les droits : une valeur positive, exacte ou au plus.
		public static bool LireUnCompte(string brut, out int valeur, out bool auPlus)
		{
			// Accepts only an object with a positive integer value and a mode of "exact" or
			// "maximum". Example: {"value":3,"mode":"maximum"} gives 3 with auPlus true. A value
			// of 0 or a mode of "at_least" returns false with valeur 0. Callers in LireLesDroits
			// ignore the result, so a failed count leaves the rule at 0.
			valeur = 0;
			auPlus = false;
			if (brut == null || !UI2LectureStricte.EstObjet(brut)) { return false; }
			int brutEntier;
			if (!UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(brut, "value"), out brutEntier)
				|| brutEntier <= 0)
			{
				return false;
			}
			string mode;
			if (!UI2LectureStricte.TryChaine(UI2Loadout.ValeurAuPremierNiveau(brut, "mode"), out mode))
			{
				return false;
			}
			if (string.Equals(mode, "maximum", StringComparison.Ordinal)) { auPlus = true; }
			else if (!string.Equals(mode, "exact", StringComparison.Ordinal)) { return false; }
			valeur = brutEntier;
			return true;
		}

		// ---- Droits ----

		// Les droits de création, lus sans compte : un bloc absent laisse les droits non servis,
		// un champ mal formé les refuse en entier.
		public static bool LireLesDroits(string json, out Droits droits)
		{
			// The arrays are created up front so callers never meet null collections, even on the
			// early false returns below, where servis stays false and nothing is logged.
			droits = default;
			droits.raison = string.Empty;
			droits.emplacements = new Emplacement[0];
			droits.regles = new RegleDeGrade[0];
			string corps = (json ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { return false; }
			string capacites = UI2Loadout.ValeurAuPremierNiveau(corps, "capabilities");
			if (capacites == null || !UI2LectureStricte.EstObjet(capacites)) { return false; }
			string bloc = UI2Loadout.ValeurAuPremierNiveau(capacites, Capabilite);
			if (bloc == null || !UI2LectureStricte.EstObjet(bloc)) { return false; }
			// Marked served before any field is checked; a later malformed field calls
			// RefuserDesDroitsMalFormes, which clears this and the publication fields again.
			droits.servis = true;
			droits.raisonDePublication = string.Empty;
			// Publication rights sit beside the creation block under capabilities and are read
			// even when creation is disabled.
			LeDroitDePublier(capacites, ref droits);

			bool ouverts;
			// Enabled is the only mandatory field of the block; a missing or non-boolean value
			// refuses all rights.
			if (!UI2LectureStricte.TryBooleen(UI2Loadout.ValeurAuPremierNiveau(bloc, "enabled"), out ouverts))
			{
				return RefuserDesDroitsMalFormes(out droits, "enabled");
			}
			droits.ouverts = ouverts;

			string texte;
			string raison = UI2Loadout.ValeurAuPremierNiveau(bloc, "reason_code");
			// reason_code is optional; when served and not null it must be a string.
			if (ServiEtNonNul(raison))
			{
				if (!UI2LectureStricte.TryChaine(raison, out texte))
				{
					return RefuserDesDroitsMalFormes(out droits, "reason_code");
				}
				droits.raison = texte;
			}

			// Slot entries whose id is not in MotsDEmplacement are skipped, not refused. A
			// recognised slot without a boolean enabled refuses everything. Example: [hats
			// enabled, scarf, hats enabled] yields [Chapeaux].
			string emplacements = UI2Loadout.ValeurAuPremierNiveau(bloc, "slots");
			if (ServiEtNonNul(emplacements))
			{
				List<string> objets;
				if (!UI2LectureStricte.TryObjets(emplacements, out objets, out texte))
				{
					return RefuserDesDroitsMalFormes(out droits, "slots:" + texte);
				}
				List<Emplacement> ouvertes = new List<Emplacement>();
				for (int i = 0; i < objets.Count; i++)
				{
					int valeur;
					if (!UI2LectureStricte.TryEnum(UI2Loadout.ValeurAuPremierNiveau(objets[i], "id"), MotsDEmplacement, out valeur))
					{
						continue;
					}
					bool actif;
					if (!UI2LectureStricte.TryBooleen(UI2Loadout.ValeurAuPremierNiveau(objets[i], "enabled"), out actif))
					{
						return RefuserDesDroitsMalFormes(out droits, "slots[" + MotsDEmplacement[valeur] + "].enabled");
					}
					if (actif && !ouvertes.Contains((Emplacement)valeur))
					{
						ouvertes.Add((Emplacement)valeur);
					}
				}
				droits.emplacements = ouvertes.ToArray();
			}

			// Rules with an unknown tier are skipped. Within a known tier, the name, grade, length
			// and palette fall back to empty or 0 instead of refusing. Only a tier served twice
			// refuses all rights.
			string regles = UI2Loadout.ValeurAuPremierNiveau(bloc, "grade_rules");
			if (ServiEtNonNul(regles))
			{
				List<string> objets;
				if (!UI2LectureStricte.TryObjets(regles, out objets, out texte))
				{
					return RefuserDesDroitsMalFormes(out droits, "grade_rules:" + texte);
				}
				List<RegleDeGrade> lues = new List<RegleDeGrade>();
				for (int i = 0; i < objets.Count; i++)
				{
					RegleDeGrade regle = default;
					int tier;
					if (!UI2LectureStricte.TryEnum(UI2Loadout.ValeurAuPremierNiveau(objets[i], "tier"), TiersDuContrat, out tier))
					{
						continue;
					}
					regle.tier = TiersDuContrat[tier];
					int nom;
					// Unlike the snapshot, an unrecognised tier_name here leaves the name empty
					// instead of refusing.
					regle.nomDuTier = UI2LectureStricte.TryEnum(UI2Loadout.ValeurAuPremierNiveau(objets[i], "tier_name"),
						NomsDeTierServis, out nom) ? NomsDeTierServis[nom] : string.Empty;
					string grade;
					regle.grade = UI2LectureStricte.TryChaine(UI2Loadout.ValeurAuPremierNiveau(objets[i], "grade"), out grade)
						? grade : string.Empty;
					string contraintes = UI2Loadout.ValeurAuPremierNiveau(objets[i], "creative_constraints");
					int longueur;
					// Only a positive max_prompt_characters is kept; otherwise the length limit
					// stays 0.
					if (contraintes != null && UI2LectureStricte.EstObjet(contraintes)
						&& UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(contraintes, "max_prompt_characters"), out longueur)
						&& longueur > 0)
					{
						regle.longueurMaximaleDuVoeu = longueur;
					}
					if (contraintes != null && UI2LectureStricte.EstObjet(contraintes))
					{
						LireUnCompte(UI2Loadout.ValeurAuPremierNiveau(contraintes, "component_count"),
							out regle.parties, out regle.partiesAuPlus);
						LireUnCompte(UI2Loadout.ValeurAuPremierNiveau(contraintes, "anchor_count"),
							out regle.traits, out regle.traitsAuPlus);
						string palette;
						regle.palette = UI2LectureStricte.TryChaine(UI2Loadout.ValeurAuPremierNiveau(contraintes, "palette"), out palette)
							&& Array.IndexOf(PalettesServies, palette) >= 0 ? palette : string.Empty;
					}
					// Linear duplicate scan over the rules already read; a second "A" rule refuses
					// all rights with the tier named in the log.
					for (int j = 0; j < lues.Count; j++)
					{
						if (string.Equals(lues[j].tier, regle.tier, StringComparison.Ordinal))
						{
							return RefuserDesDroitsMalFormes(out droits, "grade_rules:tier-en-double:" + regle.tier);
						}
					}
					lues.Add(regle);
				}
				droits.regles = lues.ToArray();
			}

			LireLAtelierEtLesListes(bloc, ref droits);
			return true;
		}

		// L'état de l'atelier, la raison précise et les deux listes : un mot hors du répertoire
		// laisse Inconnu.
		static void LireLAtelierEtLesListes(string bloc, ref Droits droits)
		{
			// Lenient pass: none of these fields can refuse the rights, and each keeps its default
			// when missing or out of shape.
			droits.atelier = EtatDAtelier.Inconnu;
			droits.raisonPrecise = string.Empty;
			droits.listeDesActifs = false;
			droits.atelierEtendu = false;
			string atelier = UI2Loadout.ValeurAuPremierNiveau(bloc, "workshop");
			int etat;
			if (ServiEtNonNul(atelier) && UI2LectureStricte.EstObjet(atelier)
				&& UI2LectureStricte.TryEnum(UI2Loadout.ValeurAuPremierNiveau(atelier, "state"), MotsDEtatDAtelier, out etat))
			{
				droits.atelier = (EtatDAtelier)etat;
			}
			string raison = UI2Loadout.ValeurAuPremierNiveau(bloc, "unserved_reason");
			string texte;
			if (ServiEtNonNul(raison) && UI2LectureStricte.TryChaine(raison, out texte))
			{
				droits.raisonPrecise = texte ?? string.Empty;
			}
			bool valeur;
			if (UI2LectureStricte.TryBooleen(UI2Loadout.ValeurAuPremierNiveau(bloc, "active_list"), out valeur))
			{
				droits.listeDesActifs = valeur;
			}
			if (UI2LectureStricte.TryBooleen(UI2Loadout.ValeurAuPremierNiveau(bloc, "atelier"), out valeur))
			{
				droits.atelierEtendu = valeur;
			}
		}

		// La file : sa longueur (-1 quand elle est servie nulle) et la position de chaque création.
		public static bool LireLaFile(string json, out int longueur, out Dictionary<string, int> positions)
		{
			// A served null length is stored as -1. A negative or non-integer length returns false
			// with length 0. Items with an empty or missing creation_id, or a negative ahead, are
			// skipped.
			longueur = 0;
			positions = new Dictionary<string, int>(StringComparer.Ordinal);
			string corps = (json ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { return false; }
			int schema;
			if (!UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(corps, "schema_version"), out schema)
				|| schema != VersionDeSchema)
			{
				return false;
			}
			string brutLongueur = UI2Loadout.ValeurAuPremierNiveau(corps, "queue_length");
			// Compares the trimmed raw text with the literal null, separating a null length from
			// an absent key, which falls to TryEntier below.
			if (brutLongueur != null && string.Equals(brutLongueur.Trim(), "null", StringComparison.Ordinal))
			{
				longueur = -1;
			}
			else if (!UI2LectureStricte.TryEntier(brutLongueur, out longueur) || longueur < 0)
			{
				longueur = 0;
				return false;
			}
			List<string> items;
			string ordre;
			if (!UI2LectureStricte.TryObjets(UI2Loadout.ValeurAuPremierNiveau(corps, "items"), out items, out ordre))
			{
				return false;
			}
			for (int i = 0; i < items.Count; i++)
			{
				string creationId;
				int devant;
				if (UI2LectureStricte.TryChaine(UI2Loadout.ValeurAuPremierNiveau(items[i], "creation_id"), out creationId)
					&& !string.IsNullOrEmpty(creationId)
					&& UI2LectureStricte.TryEntier(UI2Loadout.ValeurAuPremierNiveau(items[i], "ahead"), out devant)
					&& devant >= 0)
				{
					// The indexer overwrites, so a creation listed twice keeps its last ahead
					// value.
					positions[creationId] = devant;
				}
			}
			return true;
		}

		/// <summary>
		/// False for an absent key (null) and for a literal null, spaces allowed: "  null " counts
		/// as not served.
		/// </summary>
		static bool ServiEtNonNul(string brut)
		{
			return brut != null && !string.Equals(brut.Trim(), "null", StringComparison.Ordinal);
		}

		/// <summary>
		/// Leaves publicationServie false when the block is missing or enabled is not a boolean.
		/// The reason code is kept only when publishing is closed.
		/// </summary>
		static void LeDroitDePublier(string capacites, ref Droits droits)
		{
			string bloc = UI2Loadout.ValeurAuPremierNiveau(capacites, CapabiliteDePublication);
			bool ouverte;
			if (bloc == null || !UI2LectureStricte.EstObjet(bloc)
				|| !UI2LectureStricte.TryBooleen(UI2Loadout.ValeurAuPremierNiveau(bloc, "enabled"), out ouverte))
			{
				return;
			}
			droits.publicationServie = true;
			droits.publicationOuverte = ouverte;
			string code;
			string raison = UI2Loadout.ValeurAuPremierNiveau(bloc, "reason_code");
			droits.raisonDePublication = !ouverte && ServiEtNonNul(raison) && UI2LectureStricte.TryChaine(raison, out code)
				? code : string.Empty;
		}

		/// <summary>
		/// Resets every field and logs the failing path; it returns false so callers can return its
		/// result directly.
		/// </summary>
		static bool RefuserDesDroitsMalFormes(out Droits droits, string champ)
		{
			droits = default;
			droits.servis = false;
			droits.ouverts = false;
			droits.raison = string.Empty;
			droits.raisonDePublication = string.Empty;
			droits.emplacements = new Emplacement[0];
			droits.regles = new RegleDeGrade[0];
			Debug.LogWarning("[BBBUI2] " + TagDesDroitsMalFormes + " raison=" + MotifDesDroitsMalFormes + champ
				+ " consequence=droits-non-servis-etat-indisponible");
			return false;
		}

		// ---- Parsing ----

		public static bool LireInstantane(string brut, out Instantane instantane, out string raison)
		{
			// raison names the first failed check with a prefix such as clef-absente:, type:,
			// enum:, borne:, forme: or coherence:, for logs.
			instantane = default;
			raison = string.Empty;

			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "corps-hors-forme"; return false; }
			string cleDouble;
			// A repeated root key refuses the body before any value is read, so no value is picked
			// silently between the two copies.
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(corps, out cleDouble))
			{
				raison = "clef-double:" + cleDouble;
				return false;
			}
			// Every listed key must be present, null included. Keys outside the list, such as
			// private_name, revoked, approval or origin, are optional.
			for (int i = 0; i < ClefsDeLInstantane.Length; i++)
			{
				if (UI2Loadout.ValeurAuPremierNiveau(corps, ClefsDeLInstantane[i]) == null)
				{
					raison = "clef-absente:" + ClefsDeLInstantane[i];
					return false;
				}
			}

			// L'invalidant d'abord : un schéma inconnu refuse l'instantané.
			int schema;
			if (!UI2LectureStricte.TryEntier(Champ(corps, "schema_version"), out schema))
			{
				raison = "type:schema_version";
				return false;
			}
			if (schema != VersionDeSchema) { raison = "schema:" + schema; return false; }

			string creationId;
			if (!UI2LectureStricte.TryChaineNonVide(Champ(corps, "creation_id"), out creationId))
			{
				raison = "type:creation_id";
				return false;
			}
			// Le préfixe fermé et l'alphabet hexadécimal minuscule sur le suffixe de longueur
			// exacte : l'identifiant entre ensuite dans les routes des gestes du propriétaire.
			if (!IdentifiantDeCreationValide(creationId)) { raison = "forme:creation_id"; return false; }
			instantane.creationId = creationId;

			int revision;
			if (!UI2LectureStricte.TryEntier(Champ(corps, "revision"), out revision) || revision < 0)
			{
				raison = "type:revision";
				return false;
			}
			instantane.revision = revision;

			int genre;
			if (!UI2LectureStricte.TryEnum(Champ(corps, "kind"), MotsDeGenre, out genre))
			{
				raison = "enum:kind";
				return false;
			}
			instantane.genre = (Genre)genre;

			// A null slot is Aucun; an unknown word is Inconnu. A creature with Inconnu still
			// fails the next check, while a cosmetic with Inconnu passes.
			string slot = Champ(corps, "slot");
			if (UI2LectureStricte.EstNulServi(slot))
			{
				instantane.emplacement = Emplacement.Aucun;
			}
			else
			{
				int emplacement;
				if (!LireUnEtatFerme(slot, MotsDEmplacement, "slot", (int)Emplacement.Inconnu,
					out emplacement, out raison))
				{
					return false;
				}
				instantane.emplacement = (Emplacement)emplacement;
			}
			// La croisée du contrat : une créature n'a pas d'emplacement, une pièce l'a.
			if (instantane.genre == Genre.Creature && instantane.emplacement != Emplacement.Aucun)
			{
				raison = "coherence:creature-avec-slot";
				return false;
			}
			if (instantane.genre == Genre.Accessoire && instantane.emplacement == Emplacement.Aucun)
			{
				raison = "coherence:cosmetic-sans-slot";
				return false;
			}

			// Un tier hors répertoire est un contrat cassé, refusé plutôt qu'embelli.
			int tier;
			// Strict here: an unknown tier_name refuses the snapshot, although the rights reader
			// tolerates one.
			if (!UI2LectureStricte.TryEnum(Champ(corps, "tier_name"), NomsDeTierServis, out tier))
			{
				raison = "enum:tier_name";
				return false;
			}
			instantane.nomDuTier = NomsDeTierServis[tier];

			// Une phase inconnue vaut Inconnue ; une phase hors type refuse l'instantané.
			int phase;
			// An unknown phase word becomes Inconnue and parsing continues; only a value of the
			// wrong type refuses.
			if (!LireUnEtatFerme(Champ(corps, "phase"), MotsDePhase, "phase", (int)Phase.Inconnue,
				out phase, out raison))
			{
				return false;
			}
			instantane.phase = (Phase)phase;

			string attente = Champ(corps, "wait_reason");
			if (UI2LectureStricte.EstNulServi(attente))
			{
				instantane.attente = RaisonDAttente.Aucune;
			}
			else
			{
				int wait;
				if (!LireUnEtatFerme(attente, MotsDAttente, "wait_reason", (int)RaisonDAttente.Inconnue,
					out wait, out raison))
				{
					return false;
				}
				instantane.attente = (RaisonDAttente)wait;
			}

			ActionServie[] actions;
			// Served hrefs are checked against routes rebuilt from this creation's id.
			if (!LireLesActions(Champ(corps, "actions"), creationId, out actions, out raison))
			{
				return false;
			}
			instantane.actions = actions;

			int rerolls;
			// TryEntierBorne enforces 0..RerollsMaximum; 2 remaining rerolls refuses the snapshot.
			if (!UI2LectureStricte.TryEntierBorne(Champ(corps, "rerolls_remaining"),
				0, RerollsMaximum, out rerolls))
			{
				raison = "borne:rerolls_remaining";
				return false;
			}
			instantane.rerollsRestants = rerolls;

			Serie[] series;
			if (!LireLesSeries(Champ(corps, "proposal_sets"), out series, out raison))
			{
				return false;
			}
			instantane.series = series;

			// Null means no selection; an empty string fails TryChaineNonVide and refuses.
			string candidatElu = Champ(corps, "selected_candidate_id");
			if (UI2LectureStricte.EstNulServi(candidatElu))
			{
				instantane.candidatElu = string.Empty;
			}
			else if (!UI2LectureStricte.TryChaineNonVide(candidatElu, out instantane.candidatElu))
			{
				raison = "type:selected_candidate_id";
				return false;
			}

			Reservation reservation;
			if (!LireLaReservation(Champ(corps, "reservation"), out reservation, out raison))
			{
				return false;
			}
			instantane.reservation = reservation;

			// Le nom privé : sa présence distingue une réponse qui le sert d'un serveur qui ne
			// le sert pas encore.
			instantane.nomPrive = string.Empty;
			// Absent key: nomPriveServi false. Served null: nomPriveServi true with an empty name.
			// A non-string value refuses.
			string nom = Champ(corps, "private_name");
			if (nom != null)
			{
				instantane.nomPriveServi = true;
				if (UI2LectureStricte.EstNulServi(nom))
				{
					instantane.nomPrive = string.Empty;
				}
				else if (!UI2LectureStricte.TryChaine(nom, out instantane.nomPrive))
				{
					raison = "type:private_name";
					return false;
				}
			}

			// Le motif d'échec : un code hors répertoire n'invalide pas l'instantané, il vaut
			// Inconnu.
			instantane.motifDEchec = LireLeMotifDEchec(Champ(corps, "failure_reason_code"));

			// An absent or null revoked stays false from the default; a non-boolean is logged and
			// forced to false.
			string revoque = Champ(corps, "revoked");
			if (revoque != null && !UI2LectureStricte.EstNulServi(revoque)
				&& !UI2LectureStricte.TryBooleen(revoque, out instantane.revoque))
			{
				instantane.revoque = false;
				Debug.LogWarning("[BBBUI2] " + Tag + " champ=" + "revoked" + " hors type consequence=non-retiree");
			}

			// A refused result does not stop parsing here; Coherent fails the snapshot later only
			// when the phase is Prete.
			instantane.resultat = LireLeDescripteur(Champ(corps, "result"), instantane.genre);

			// L'accord : le paquet à auditer et son échéance ; une forme refusée laisse l'accord
			// non servi sans refuser l'instantané.
			instantane.accord = LireLAccord(Champ(corps, "approval"), creationId, instantane.genre);

			// Only null or an object is accepted; the refund's content is not read, only whether
			// one was served.
			string remboursement = Champ(corps, "refund");
			if (UI2LectureStricte.EstNulServi(remboursement))
			{
				instantane.remboursementServi = false;
			}
			else if (UI2LectureStricte.EstObjet(remboursement))
			{
				instantane.remboursementServi = true;
			}
			else
			{
				raison = "type:refund";
				return false;
			}
			// Null means no deadline; a value that is not an instant refuses the snapshot.
			string echeance = Champ(corps, "expires_at");
			if (UI2LectureStricte.EstNulServi(echeance))
			{
				instantane.echeanceServie = false;
			}
			else if (UI2LectureStricte.TryInstant(echeance, out instantane.echeance))
			{
				instantane.echeanceServie = true;
			}
			else
			{
				raison = "type:expires_at";
				return false;
			}

			int cadence;
			if (!UI2LectureStricte.TryEntier(Champ(corps, "next_poll_after_seconds"), out cadence)
				|| cadence < 1)
			{
				raison = "borne:next_poll_after_seconds";
				return false;
			}
			instantane.prochainSondageSecondes = cadence;

			// Les extensions de l'atelier : défauts sûrs quand le serveur ne les sert pas —
			// provenance de commande, aucune décision, bloc absent.
			LireLesExtensionsDeLAtelier(corps, ref instantane);
			if (!Coherent(instantane, out raison)) { return false; }

			instantane.servi = true;
			return true;
		}

		// La page que la racine encadre : versionnée comme chaque item, le curseur opaque
		// nommé next_cursor. Un item invalide écarte la page.
		public static bool LirePage(string brut, out Page page, out string raison)
		{
			// A single invalid item or a repeated creation_id rejects the whole page, with the
			// item index in raison.
			page = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "corps-hors-forme"; return false; }
			string cleDouble;
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(corps, out cleDouble))
			{
				raison = "clef-double:" + cleDouble;
				return false;
			}
			// All three keys must be present; next_cursor may be null.
			string[] clefs = { "schema_version", "items", "next_cursor" };
			for (int i = 0; i < clefs.Length; i++)
			{
				if (UI2Loadout.ValeurAuPremierNiveau(corps, clefs[i]) == null)
				{
					raison = "clef-absente:" + clefs[i];
					return false;
				}
			}

			int schema;
			if (!UI2LectureStricte.TryEntier(Champ(corps, "schema_version"), out schema))
			{
				raison = "type:schema_version";
				return false;
			}
			if (schema != VersionDeSchema) { raison = "schema:" + schema; return false; }

			List<string> items;
			string ordreItems;
			if (!UI2LectureStricte.TryObjets(Champ(corps, "items"), out items, out ordreItems))
			{
				raison = "type:items:" + ordreItems;
				return false;
			}
			Instantane[] dossiers = new Instantane[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				if (!LireInstantane(items[i], out dossiers[i], out ordreItems))
				{
					raison = "items[" + i + "]:" + ordreItems;
					return false;
				}
			}
			// Pairwise comparison, quadratic in the item count.
			for (int i = 0; i < dossiers.Length; i++)
			{
				for (int j = i + 1; j < dossiers.Length; j++)
				{
					if (string.Equals(dossiers[i].creationId, dossiers[j].creationId, StringComparison.Ordinal))
					{
						raison = "doublon:creation_id";
						return false;
					}
				}
			}

			page.dossiers = dossiers;
			// Null ends paging with an empty cursor; an empty string is refused rather than read
			// as the end.
			string curseur = Champ(corps, "next_cursor");
			if (UI2LectureStricte.EstNulServi(curseur))
			{
				page.curseurSuivant = string.Empty;
			}
			else if (!UI2LectureStricte.TryChaineNonVide(curseur, out page.curseurSuivant))
			{
				raison = "type:next_cursor";
				return false;
			}

			page.servie = true;
			return true;
		}

		/// <summary>
		/// Short form of ValeurAuPremierNiveau; returns null for a missing key, which the presence
		/// checks rely on.
		/// </summary>
		static string Champ(string objet, string clef)
		{
			return UI2Loadout.ValeurAuPremierNiveau(objet, clef);
		}

		// Un état fermé : un mot connu vaut son index, un mot inconnu la valeur inconnue, un
		// champ hors type refuse.
		static bool LireUnEtatFerme(string brut, string[] mots, string quoi, int valeurInconnue,
			out int valeur, out string raison)
		{
			// Three outcomes. A known word gives its index, and an unknown word gives
			// valeurInconnue with true. Any other outcome, such as a wrong type, gives
			// valeurInconnue with false and an "enum:" reason naming the field.
			raison = string.Empty;
			int lue;
			switch (UI2LectureStricte.LireUnEnum(brut, mots, quoi, out lue))
			{
				case UI2LectureStricte.LectureDEnum.Connue:
					valeur = lue;
					return true;
				case UI2LectureStricte.LectureDEnum.Inconnue:
					valeur = valeurInconnue;
					return true;
				default:
					valeur = valeurInconnue;
					raison = "enum:" + quoi;
					return false;
			}
		}

		// Les actions servies : une action inconnue ou hors route est gardée fermée.
		static bool LireLesActions(string brut, string creationId, out ActionServie[] actions, out string raison)
		{
			// Each action object needs id, method, href and enabled, and a duplicate id refuses
			// the list. Unknown ids and mismatched routes are kept, but closed. Example: select
			// served as POST "/creations/v1/<id>/selection" with enabled true is active. The same
			// href with a trailing slash is logged and stored inactive.
			actions = new ActionServie[0];
			List<string> objets;
			string ordre;
			if (!UI2LectureStricte.TryObjets(brut, out objets, out ordre))
			{
				raison = "type:actions:" + ordre;
				return false;
			}
			List<ActionServie> lues = new List<ActionServie>();
			string[] clefs = { "id", "method", "href", "enabled" };
			for (int i = 0; i < objets.Count; i++)
			{
				string objet = objets[i];
				for (int k = 0; k < clefs.Length; k++)
				{
					if (UI2Loadout.ValeurAuPremierNiveau(objet, clefs[k]) == null)
					{
						raison = "clef-absente:actions[" + i + "]." + clefs[k];
						return false;
					}
				}
				ActionServie action = default;
				if (!UI2LectureStricte.TryChaineNonVide(Champ(objet, "id"), out action.id))
				{
					raison = "type:actions[" + i + "].id";
					return false;
				}
				if (!UI2LectureStricte.TryChaineNonVide(Champ(objet, "method"), out action.methode))
				{
					raison = "type:actions[" + i + "].method";
					return false;
				}
				if (!UI2LectureStricte.TryChaineNonVide(Champ(objet, "href"), out action.hrefServi))
				{
					raison = "type:actions[" + i + "].href";
					return false;
				}
				bool ouverte;
				if (!UI2LectureStricte.TryBooleen(Champ(objet, "enabled"), out ouverte))
				{
					raison = "type:actions[" + i + "].enabled";
					return false;
				}
				// The duplicate check runs before routing, so a repeated unknown id refuses just
				// like a repeated known one.
				for (int j = 0; j < lues.Count; j++)
				{
					if (string.Equals(lues[j].id, action.id, StringComparison.Ordinal))
					{
						raison = "doublon:actions." + action.id;
						return false;
					}
				}
				string methode;
				string route;
				if (!TryRouteDeLAction(action.id, creationId, out methode, out route))
				{
					action.reconnue = false;
					action.active = false;
					lues.Add(action);
					Debug.Log("[BBBUI2] " + Tag + " action inconnue id=" + action.id + " consequence=traitee-comme-fermee");
				}
				else
				{
					// Ordinal comparisons: "post" in lowercase or an absolute URL fails to match,
					// and the action stays closed.
					action.reconnue = string.Equals(action.methode, methode, StringComparison.Ordinal)
						&& string.Equals(action.hrefServi, route, StringComparison.Ordinal);
					action.active = ouverte && action.reconnue;
					if (!action.reconnue)
					{
						Debug.LogWarning("[BBBUI2] " + Tag + " action hors route id=" + action.id
							+ " attendu=" + methode + " " + route + " consequence=traitee-comme-fermee");
					}
					lues.Add(action);
				}
			}
			actions = lues.ToArray();
			raison = string.Empty;
			return true;
		}

		static bool LireLesSeries(string brut, out Serie[] series, out string raison)
		{
			// At most two series, each with four required keys; a series id or set_index repeated
			// within the snapshot refuses it.
			series = new Serie[0];
			List<string> objets;
			string ordre;
			if (!UI2LectureStricte.TryObjets(brut, out objets, out ordre))
			{
				raison = "type:proposal_sets:" + ordre;
				return false;
			}
			if (objets.Count > SeriesMaximum)
			{
				raison = "borne:proposal_sets";
				return false;
			}
			Serie[] lues = new Serie[objets.Count];
			string[] clefs = { "proposal_set_id", "set_index", "state", "candidates" };
			for (int i = 0; i < objets.Count; i++)
			{
				string objet = objets[i];
				for (int k = 0; k < clefs.Length; k++)
				{
					if (UI2Loadout.ValeurAuPremierNiveau(objet, clefs[k]) == null)
					{
						raison = "clef-absente:proposal_sets[" + i + "]." + clefs[k];
						return false;
					}
				}
				if (!UI2LectureStricte.TryChaineNonVide(Champ(objet, "proposal_set_id"), out lues[i].id))
				{
					raison = "type:proposal_sets[" + i + "].proposal_set_id";
					return false;
				}
				if (!UI2LectureStricte.TryEntierBorne(Champ(objet, "set_index"), 0, SeriesMaximum - 1, out lues[i].index))
				{
					raison = "borne:proposal_sets[" + i + "].set_index";
					return false;
				}
				int etat;
				if (!UI2LectureStricte.TryEnum(Champ(objet, "state"), MotsDEtatDeSerie, out etat))
				{
					raison = "enum:proposal_sets[" + i + "].state";
					return false;
				}
				lues[i].etat = (EtatDeSerie)etat;
				if (!LireLesCandidats(Champ(objet, "candidates"), i, out lues[i].candidats, out raison))
				{
					return false;
				}
				// A complete series must hold exactly three candidates; an assembling series may
				// hold 0 to 3.
				if (lues[i].etat == EtatDeSerie.Complete && lues[i].candidats.Length != CandidatsParSerie)
				{
					raison = "coherence:serie-complete-sans-trois-candidats";
					return false;
				}
				for (int j = 0; j < i; j++)
				{
					if (lues[j].index == lues[i].index)
					{
						raison = "doublon:proposal_sets.set_index";
						return false;
					}
					if (string.Equals(lues[j].id, lues[i].id, StringComparison.Ordinal))
					{
						raison = "doublon:proposal_sets.proposal_set_id";
						return false;
					}
				}
			}
			series = lues;
			raison = string.Empty;
			return true;
		}

		static bool LireLesCandidats(string brut, int indexDeSerie, out Candidat[] candidats, out string raison)
		{
			// At most three candidates, numbered 0..2, with unique numbers and ids within the
			// series.
			candidats = new Candidat[0];
			List<string> objets;
			string ordre;
			if (!UI2LectureStricte.TryObjets(brut, out objets, out ordre))
			{
				raison = "type:proposal_sets[" + indexDeSerie + "].candidates:" + ordre;
				return false;
			}
			if (objets.Count > CandidatsParSerie)
			{
				raison = "borne:proposal_sets[" + indexDeSerie + "].candidates";
				return false;
			}
			Candidat[] lus = new Candidat[objets.Count];
			string[] clefs = { "candidate_id", "candidate_number", "status", "image_url" };
			for (int i = 0; i < objets.Count; i++)
			{
				string objet = objets[i];
				// Path used in refusal reasons. For a duplicate, the text up to the last '[' is
				// kept: "proposal_sets[0].candidates[2]" becomes "proposal_sets[0].candidates".
				string chemin = "proposal_sets[" + indexDeSerie + "].candidates[" + i + "]";
				for (int k = 0; k < clefs.Length; k++)
				{
					if (UI2Loadout.ValeurAuPremierNiveau(objet, clefs[k]) == null)
					{
						raison = "clef-absente:" + chemin + "." + clefs[k];
						return false;
					}
				}
				if (!UI2LectureStricte.TryChaineNonVide(Champ(objet, "candidate_id"), out lus[i].id))
				{
					raison = "type:" + chemin + ".candidate_id";
					return false;
				}
				if (!UI2LectureStricte.TryEntierBorne(Champ(objet, "candidate_number"), 0, CandidatsParSerie - 1, out lus[i].numero))
				{
					raison = "borne:" + chemin + ".candidate_number";
					return false;
				}
				int etat;
				if (!UI2LectureStricte.TryEnum(Champ(objet, "status"), MotsDEtatDeCandidat, out etat))
				{
					raison = "enum:" + chemin + ".status";
					return false;
				}
				lus[i].etat = (EtatDeCandidat)etat;
				// Null means no image yet; an empty string or a non-string refuses.
				string image = Champ(objet, "image_url");
				if (UI2LectureStricte.EstNulServi(image))
				{
					lus[i].imageServie = false;
					lus[i].imageUrl = string.Empty;
				}
				else if (UI2LectureStricte.TryChaineNonVide(image, out lus[i].imageUrl))
				{
					lus[i].imageServie = true;
				}
				else
				{
					raison = "type:" + chemin + ".image_url";
					return false;
				}
				for (int j = 0; j < i; j++)
				{
					if (lus[j].numero == lus[i].numero)
					{
						raison = "doublon:" + chemin.Substring(0, chemin.LastIndexOf('[')) + ".candidate_number";
						return false;
					}
					if (string.Equals(lus[j].id, lus[i].id, StringComparison.Ordinal))
					{
						raison = "doublon:" + chemin.Substring(0, chemin.LastIndexOf('[')) + ".candidate_id";
						return false;
					}
				}
			}
			candidats = lus;
			raison = string.Empty;
			return true;
		}

		static bool LireLaReservation(string brut, out Reservation reservation, out string raison)
		{
			// All six keys must be present even though the two outcome dates may be null.
			reservation = default;
			raison = string.Empty;
			if (!UI2LectureStricte.EstObjet(brut))
			{
				raison = "type:reservation";
				return false;
			}
			string cleDouble;
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(brut, out cleDouble))
			{
				raison = "clef-double:reservation." + cleDouble;
				return false;
			}
			string[] clefs = { "status", "token_tier", "tier_name", "reserved_at", "debited_at", "released_at" };
			for (int i = 0; i < clefs.Length; i++)
			{
				if (UI2Loadout.ValeurAuPremierNiveau(brut, clefs[i]) == null)
				{
					raison = "clef-absente:reservation." + clefs[i];
					return false;
				}
			}
			int etat;
			// An unknown status becomes Inconnu, which only forbids having both dates here and
			// disables the status checks in Coherent.
			if (!LireUnEtatFerme(Champ(brut, "status"), MotsDeReservation, "reservation.status",
				(int)EtatDeReservation.Inconnu, out etat, out raison))
			{
				return false;
			}
			reservation.etat = (EtatDeReservation)etat;
			int tier;
			if (!UI2LectureStricte.TryEnum(Champ(brut, "token_tier"), TiersDuContrat, out tier))
			{
				raison = "enum:reservation.token_tier";
				return false;
			}
			reservation.tier = TiersDuContrat[tier];
			int nom;
			if (!UI2LectureStricte.TryEnum(Champ(brut, "tier_name"), NomsDeTierServis, out nom))
			{
				raison = "enum:reservation.tier_name";
				return false;
			}
			reservation.nomDuTier = NomsDeTierServis[nom];
			if (!UI2LectureStricte.TryInstant(Champ(brut, "reserved_at"), out reservation.reserveeLe))
			{
				raison = "type:reservation.reserved_at";
				return false;
			}
			string debit = Champ(brut, "debited_at");
			if (UI2LectureStricte.EstNulServi(debit))
			{
				reservation.debitServi = false;
			}
			else if (UI2LectureStricte.TryInstant(debit, out reservation.debiteeLe))
			{
				reservation.debitServi = true;
			}
			else
			{
				raison = "type:reservation.debited_at";
				return false;
			}
			string liberation = Champ(brut, "released_at");
			if (UI2LectureStricte.EstNulServi(liberation))
			{
				reservation.liberationServie = false;
			}
			else if (UI2LectureStricte.TryInstant(liberation, out reservation.libereeLe))
			{
				reservation.liberationServie = true;
			}
			else
			{
				raison = "type:reservation.released_at";
				return false;
			}
			// Allowed combinations: Reservee with no outcome date, Debitee with a debit date,
			// Liberee with a release date, and never both dates together.
			if (reservation.debitServi && reservation.liberationServie)
			{
				raison = "coherence:reservation-debitee-et-liberee";
				return false;
			}
			if (reservation.etat == EtatDeReservation.Debitee && !reservation.debitServi)
			{
				raison = "coherence:reservation-debitee-sans-date";
				return false;
			}
			if (reservation.etat == EtatDeReservation.Liberee && !reservation.liberationServie)
			{
				raison = "coherence:reservation-liberee-sans-date";
				return false;
			}
			if (reservation.etat == EtatDeReservation.Reservee
				&& (reservation.debitServi || reservation.liberationServie))
			{
				raison = "coherence:reservation-en-cours-avec-issue";
				return false;
			}
			return true;
		}

		// Le résultat servi : une forme refusée laisse le descripteur non servi, avec sa raison.
		static Descripteur LireLeDescripteur(string brut, Genre genre)
		{
			// Never refuses the snapshot. Each failed check returns a descriptor with servi false
			// and a logged raison. A null result returns without a reason, which Coherent reports
			// as a missing result rather than a refused one.
			Descripteur descripteur = default;
			descripteur.genre = genre;
			descripteur.characterId = string.Empty;
			descripteur.cosmeticId = string.Empty;
			descripteur.manifestHash = string.Empty;
			descripteur.packageHash = string.Empty;
			descripteur.raison = string.Empty;
			if (UI2LectureStricte.EstNulServi(brut)) { return descripteur; }
			if (!UI2LectureStricte.EstObjet(brut))
			{
				descripteur.raison = "type:result";
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			string cleDouble;
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(brut, out cleDouble))
			{
				descripteur.raison = "clef-double:result." + cleDouble;
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			int genreServi;
			string brutGenre = Champ(brut, "content_kind");
			if (brutGenre == null || !UI2LectureStricte.TryEnum(brutGenre, MotsDeGenre, out genreServi))
			{
				descripteur.raison = "enum:result.content_kind";
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			// The served content_kind must equal the snapshot's kind; a cosmetic result on a
			// creature refuses the descriptor.
			if (genreServi != (int)genre)
			{
				descripteur.raison = "coherence:result.content_kind";
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			// The id key follows the kind, and the other kind's key must be absent or null.
			string clef = genre == Genre.Creature ? "character_id" : "cosmetic_id";
			string autreClef = genre == Genre.Creature ? "cosmetic_id" : "character_id";
			string identifiant;
			if (!UI2LectureStricte.TryChaineNonVide(Champ(brut, clef), out identifiant))
			{
				descripteur.raison = "type:result." + clef;
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			string autre = Champ(brut, autreClef);
			if (autre != null && !UI2LectureStricte.EstNulServi(autre))
			{
				descripteur.raison = "coherence:result-deux-identites";
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			if (ContientUnChemin(identifiant))
			{
				descripteur.raison = "chemin:result." + clef;
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			if (genre == Genre.Creature) { descripteur.characterId = identifiant; }
			else { descripteur.cosmeticId = identifiant; }
			// content_version is optional; when present it must be a positive integer.
			string version = Champ(brut, "content_version");
			if (version != null)
			{
				if (!UI2LectureStricte.TryEntier(version, out descripteur.version) || descripteur.version <= 0)
				{
					descripteur.raison = "borne:result.content_version";
					UI2LectureStricte.Journaliser("result", descripteur.raison);
					return descripteur;
				}
			}
			// LireUneEmpreinte sets raison itself, so the log carries the name of whichever hash
			// failed.
			if (!LireUneEmpreinte(brut, "manifest_hash", out descripteur.manifestHash, out descripteur.raison)
				|| !LireUneEmpreinte(brut, "package_hash", out descripteur.packageHash, out descripteur.raison))
			{
				UI2LectureStricte.Journaliser("result", descripteur.raison);
				return descripteur;
			}
			descripteur.servi = true;
			return descripteur;
		}

		static Accord LireLAccord(string brut, string creationId, Genre genre)
		{
			// Defaults are set before any check so an unserved approval still exposes empty
			// strings and an empty deviation list.
			Accord accord = default;
			accord.raison = string.Empty;
			accord.planche = string.Empty;
			accord.ecarts = new Ecart[0];
			accord.paquet.characterId = string.Empty;
			accord.paquet.cosmeticId = string.Empty;
			accord.paquet.packageHash = string.Empty;
			accord.paquet.manifestHash = string.Empty;
			accord.paquet.route = string.Empty;
			accord.paquet.genre = genre;
			// An absent or null approval returns unserved with no reason and no log entry.
			if (brut == null || UI2LectureStricte.EstNulServi(brut)) { return accord; }
			string refus = LireLAccordDans(brut, creationId, genre, ref accord);
			if (refus.Length > 0)
			{
				accord.servi = false;
				accord.raison = refus;
				UI2LectureStricte.Journaliser("approval", refus);
				return accord;
			}
			accord.servi = true;
			return accord;
		}

		// Vide quand l'accord est lu ; sinon la raison du refus.
		static string LireLAccordDans(string brut, string creationId, Genre genre, ref Accord accord)
		{
			// Returns an empty string on success, otherwise the first refusal reason; LireLAccord
			// turns a reason into an unserved, logged approval.
			if (!UI2LectureStricte.EstObjet(brut)) { return "type:approval"; }
			string cleDouble;
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(brut, out cleDouble))
			{
				return "clef-double:approval." + cleDouble;
			}
			string[] clefs = { "schema_version", "state", "deadline_at", "deviations", "board_url", "package" };
			for (int i = 0; i < clefs.Length; i++)
			{
				if (UI2Loadout.ValeurAuPremierNiveau(brut, clefs[i]) == null)
				{
					return "clef-absente:approval." + clefs[i];
				}
			}
			int valeur;
			if (!UI2LectureStricte.TryEntier(Champ(brut, "schema_version"), out valeur) || valeur != VersionDeSchema)
			{
				return "schema:approval";
			}
			if (!UI2LectureStricte.TryEnum(Champ(brut, "state"), MotsDEtatDAccord, out valeur))
			{
				return "enum:approval.state";
			}
			// The deadline is required; echeanceServie is set only after it parses.
			if (!UI2LectureStricte.TryInstant(Champ(brut, "deadline_at"), out accord.echeance))
			{
				return "type:approval.deadline_at";
			}
			accord.echeanceServie = true;
			List<string> objets;
			string ordre;
			if (!UI2LectureStricte.TryObjets(Champ(brut, "deviations"), out objets, out ordre))
			{
				return "type:approval.deviations:" + ordre;
			}
			// Known criteria are deduplicated and unknown ones collapse into one Inconnu. A
			// non-string criterion refuses the approval. Example: [fidelite_dos, fidelite_dos,
			// mystery] gives [DosDeLaPiece, Inconnu].
			List<Ecart> ecarts = new List<Ecart>(objets.Count);
			for (int i = 0; i < objets.Count; i++)
			{
				int critere;
				switch (UI2LectureStricte.LireUnEnum(Champ(objets[i], "criterion"), MotsDEcart,
					"approval.deviations.criterion", out critere))
				{
					case UI2LectureStricte.LectureDEnum.Connue:
						if (!ecarts.Contains((Ecart)critere)) { ecarts.Add((Ecart)critere); }
						break;
					case UI2LectureStricte.LectureDEnum.Inconnue:
						if (!ecarts.Contains(Ecart.Inconnu)) { ecarts.Add(Ecart.Inconnu); }
						break;
					default:
						return "type:approval.deviations[" + i + "].criterion";
				}
			}
			accord.ecarts = ecarts.ToArray();
			// A malformed board URL is logged and leaves planche empty without refusing the
			// approval.
			string planche = Champ(brut, "board_url");
			if (!UI2LectureStricte.EstNulServi(planche))
			{
				string route;
				if (UI2LectureStricte.TryChaineNonVide(planche, out route) && EstUneRouteDePlancheDe(creationId, route))
				{
					accord.planche = route;
				}
				else
				{
					UI2LectureStricte.Journaliser("approval", "forme:approval.board_url");
				}
			}
			return LireLePaquetEnAttente(Champ(brut, "package"), creationId, genre, ref accord.paquet);
		}

		static string LireLePaquetEnAttente(string brut, string creationId, Genre genre, ref PaquetEnAttente paquet)
		{
			// Same rules as the result descriptor, plus an id prefix of chr_ for creatures or cos_
			// for cosmetics and a required, exactly matching package URL.
			if (!UI2LectureStricte.EstObjet(brut)) { return "type:approval.package"; }
			string cleDouble;
			if (!UI2LectureStricte.ClefsUniquesAuPremierNiveau(brut, out cleDouble))
			{
				return "clef-double:approval.package." + cleDouble;
			}
			int genreServi;
			if (!UI2LectureStricte.TryEnum(Champ(brut, "content_kind"), MotsDeGenre, out genreServi))
			{
				return "enum:approval.package.content_kind";
			}
			if (genreServi != (int)genre) { return "coherence:approval.package.content_kind"; }
			string clef = genre == Genre.Creature ? "character_id" : "cosmetic_id";
			string autreClef = genre == Genre.Creature ? "cosmetic_id" : "character_id";
			string prefixe = genre == Genre.Creature ? "chr_" : "cos_";
			string identifiant;
			if (!UI2LectureStricte.TryChaineNonVide(Champ(brut, clef), out identifiant))
			{
				return "type:approval.package." + clef;
			}
			if (!identifiant.StartsWith(prefixe, StringComparison.Ordinal) || ContientUnChemin(identifiant))
			{
				return "forme:approval.package." + clef;
			}
			string autre = Champ(brut, autreClef);
			if (autre != null && !UI2LectureStricte.EstNulServi(autre))
			{
				return "coherence:approval.package-deux-identites";
			}
			// When served and not null, content_id must be a non-empty string equal to the kind's
			// id.
			string contenu = Champ(brut, "content_id");
			if (contenu != null && !UI2LectureStricte.EstNulServi(contenu))
			{
				string contenuId;
				if (!UI2LectureStricte.TryChaineNonVide(contenu, out contenuId)
					|| !string.Equals(contenuId, identifiant, StringComparison.Ordinal))
				{
					return "coherence:approval.package.content_id";
				}
			}
			if (genre == Genre.Creature) { paquet.characterId = identifiant; }
			else { paquet.cosmeticId = identifiant; }

			string slot = Champ(brut, "slot");
			if (slot == null || UI2LectureStricte.EstNulServi(slot))
			{
				paquet.emplacement = Emplacement.Aucun;
			}
			else
			{
				int emplacement;
				if (!UI2LectureStricte.TryEnum(slot, MotsDEmplacement, out emplacement))
				{
					return "enum:approval.package.slot";
				}
				paquet.emplacement = (Emplacement)emplacement;
			}
			// A creature needs no slot and a cosmetic needs one. For example, a creature with
			// "hats" compares true with false and is refused.
			if ((genre == Genre.Creature) != (paquet.emplacement == Emplacement.Aucun))
			{
				return "coherence:approval.package.slot";
			}
			string version = Champ(brut, "content_version");
			if (version != null && !UI2LectureStricte.EstNulServi(version))
			{
				if (!UI2LectureStricte.TryEntier(version, out paquet.version) || paquet.version <= 0)
				{
					return "borne:approval.package.content_version";
				}
			}
			string empreinte;
			// package_hash is required, unlike manifest_hash, which may be absent or null.
			if (!UI2LectureStricte.TryChaineNonVide(Champ(brut, "package_hash"), out empreinte)
				|| !UI2Loadout.ShaValide(empreinte))
			{
				return "forme:approval.package.package_hash";
			}
			paquet.packageHash = empreinte;
			string manifeste = Champ(brut, "manifest_hash");
			if (manifeste != null && !UI2LectureStricte.EstNulServi(manifeste))
			{
				string empreinteDuManifeste;
				if (!UI2LectureStricte.TryChaineNonVide(manifeste, out empreinteDuManifeste)
					|| !UI2Loadout.ShaValide(empreinteDuManifeste))
				{
					return "forme:approval.package.manifest_hash";
				}
				paquet.manifestHash = empreinteDuManifeste;
			}
			string octets = Champ(brut, "package_bytes");
			if (octets != null && !UI2LectureStricte.EstNulServi(octets))
			{
				int taille;
				if (!UI2LectureStricte.TryEntier(octets, out taille) || taille <= 0)
				{
					return "borne:approval.package.package_bytes";
				}
				paquet.octets = taille;
			}
			string route;
			// Compared with the rebuilt route, for example "/creations/v1/<id>/approval/package";
			// anything else refuses the approval.
			if (!UI2LectureStricte.TryChaineNonVide(Champ(brut, "package_url"), out route)
				|| !string.Equals(route, RouteDuPaquetEnAttente(creationId), StringComparison.Ordinal))
			{
				return "route:approval.package.package_url";
			}
			paquet.route = route;
			return string.Empty;
		}

		// Une empreinte absente ou nulle est admise ; servie, elle doit être une empreinte valide.
		static bool LireUneEmpreinte(string objet, string clef, out string empreinte, out string raison)
		{
			// Absent or null returns true with an empty hash. The reasons carry a "result." prefix
			// because only LireLeDescripteur calls this.
			empreinte = string.Empty;
			raison = string.Empty;
			string brut = Champ(objet, clef);
			if (brut == null || UI2LectureStricte.EstNulServi(brut)) { return true; }
			if (!UI2LectureStricte.TryChaineNonVide(brut, out empreinte))
			{
				raison = "type:result." + clef;
				return false;
			}
			if (!UI2Loadout.ShaValide(empreinte))
			{
				raison = "forme:result." + clef;
				empreinte = string.Empty;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Any listed marker refuses the id. "cos_a:b" matches ":" and "a..b" matches "..", but a
		/// single dot, as in "cos_a.b", passes.
		/// </summary>
		static bool ContientUnChemin(string valeur)
		{
			string texte = valeur ?? string.Empty;
			for (int i = 0; i < MarquesDeChemin.Length; i++)
			{
				if (texte.Contains(MarquesDeChemin[i])) { return true; }
			}
			return false;
		}

		// Les croisées de l'instantané : phase, réservation, résultat, tier et candidat élu.
		static bool Coherent(Instantane instantane, out string raison)
		{
			// Checks are skipped when the phase or the reservation status is unknown, so the
			// unknown values never cause a coherence refusal on their own.
			raison = string.Empty;
			bool phaseConnue = instantane.phase != Phase.Inconnue;
			bool reservationConnue = instantane.reservation.etat != EtatDeReservation.Inconnu;
			// A ready snapshot needs a served result and, when the status is known, a debited
			// reservation.
			if (instantane.phase == Phase.Prete)
			{
				if (!instantane.resultat.servi)
				{
					raison = string.IsNullOrEmpty(instantane.resultat.raison)
						? "coherence:prete-sans-resultat"
						: "coherence:prete-resultat-refuse:" + instantane.resultat.raison;
					return false;
				}
				if (reservationConnue && instantane.reservation.etat != EtatDeReservation.Debitee)
				{
					raison = "coherence:prete-sans-debit";
					return false;
				}
			}
			// Conversely, a debited reservation is allowed only in Prete.
			if (phaseConnue && instantane.reservation.etat == EtatDeReservation.Debitee
				&& instantane.phase != Phase.Prete)
			{
				raison = "coherence:debit-hors-prete";
				return false;
			}
			// A released reservation is allowed only in Echec, Annulee or Expiree.
			if (phaseConnue && instantane.reservation.etat == EtatDeReservation.Liberee
				&& instantane.phase != Phase.Echec && instantane.phase != Phase.Annulee
				&& instantane.phase != Phase.Expiree)
			{
				raison = "coherence:liberation-hors-fin";
				return false;
			}
			// Compared even when the reservation status is unknown, since both names come from the
			// same closed list.
			if (!string.Equals(instantane.nomDuTier, instantane.reservation.nomDuTier, StringComparison.Ordinal))
			{
				raison = "coherence:tier_name-divergent";
				return false;
			}
			// The elected candidate must appear in a served series unless the phase is known and
			// terminal. Example: in Prete an elected "c9" missing from the series is accepted; in
			// AttenteDuChoix it is refused.
			if (instantane.candidatElu.Length > 0 && !instantane.EstUnCandidatServi(instantane.candidatElu)
				&& (!phaseConnue || !PhaseTerminale(instantane.phase)))
			{
				raison = "coherence:elu-hors-series";
				return false;
			}
			// Waiting for a choice requires that the highest-index series be complete with three
			// candidates.
			if (instantane.phase == Phase.AttenteDuChoix && !instantane.SerieCourante.Exposee)
			{
				raison = "coherence:attente-du-choix-sans-serie-exposee";
				return false;
			}
			// Waiting for the owner's approval requires a reservation still Reservee, when known,
			// and no served result.
			if (instantane.phase == Phase.AttenteDeLAvis)
			{
				if (reservationConnue && instantane.reservation.etat != EtatDeReservation.Reservee)
				{
					raison = "coherence:avis-sans-reservation";
					return false;
				}
				if (instantane.resultat.servi)
				{
					raison = "coherence:avis-avec-resultat";
					return false;
				}
			}
			return true;
		}

		// Le motif d'échec servi : absent ou nul vaut Aucun, un code inconnu ou hors type Inconnu.
		public static MotifDEchec LireLeMotifDEchec(string brut)
		{
			// The wrong-type case logs under TagDuMotifHorsType but still returns Inconnu, like an
			// unknown code.
			if (brut == null || UI2LectureStricte.EstNulServi(brut)) { return MotifDEchec.Aucun; }
			int valeur;
			switch (UI2LectureStricte.LireUnEnum(brut, MotsDeMotifDEchec, "failure_reason_code", out valeur))
			{
				case UI2LectureStricte.LectureDEnum.Connue:
					return (MotifDEchec)valeur;
				case UI2LectureStricte.LectureDEnum.Inconnue:
					return MotifDEchec.Inconnu;
				default:
					Debug.LogWarning("[BBBUI2] " + TagDuMotifHorsType
						+ " champ=failure_reason_code consequence=motif-generique");
					return MotifDEchec.Inconnu;
			}
		}

		/// <summary>
		/// Length must be 4 + 32. Only 0-9 and a-f are accepted after cre_, so an uppercase "A"
		/// anywhere in the suffix refuses the id.
		/// </summary>
		public static bool IdentifiantDeCreationValide(string identifiant)
		{
			string valeur = identifiant ?? string.Empty;
			if (valeur.Length != PrefixeDeCreation.Length + LongueurDuSuffixeDeCreation
				|| !valeur.StartsWith(PrefixeDeCreation, StringComparison.Ordinal))
			{
				return false;
			}
			for (int i = PrefixeDeCreation.Length; i < valeur.Length; i++)
			{
				char c = valeur[i];
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) { return false; }
			}
			return true;
		}

		// La synthèse de l'atelier : trois rubriques, les brouillons et les nouveautés non
		// annoncées.
		public static bool LireLaSynthese(string brut, out Synthese synthese, out string raison)
		{
			// The three rubrics and the drafts list are mandatory and any failure rejects the
			// summary. Counts and novelties are lenient and fall back to 0 or empty.
			synthese = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "synthese:corps-hors-forme"; return false; }

			if (!LireUneRubriqueServie(Champ(corps, "your_turn"), false, out synthese.aTonTour, out raison)
				|| !LireUneRubriqueServie(Champ(corps, "in_progress"), true, out synthese.enCours, out raison)
				|| !LireUneRubriqueServie(Champ(corps, "completed"), false, out synthese.terminees, out raison))
			{
				raison = "synthese:" + raison;
				return false;
			}
			string brouillons = Champ(corps, "drafts");
			if (brouillons == null || !LireLaListeDeBrouillons(brouillons, out synthese.brouillons, out raison))
			{
				raison = "synthese:drafts:" + raison;
				return false;
			}
			// The result is ignored; brouillonsCompte stays 0 when count is not an integer.
			UI2LectureStricte.TryEntier(Champ(brouillons, "count"), out synthese.brouillonsCompte);

			string novelties = Champ(corps, "novelties");
			List<Nouveaute> annoncees = new List<Nouveaute>();
			if (novelties != null && UI2LectureStricte.EstObjet(novelties))
			{
				UI2LectureStricte.TryEntier(Champ(novelties, "unread_count"), out synthese.nonLus);
				List<string> objets;
				string ordre;
				if (UI2LectureStricte.TryObjets(Champ(novelties, "unannounced"), out objets, out ordre))
				{
					for (int i = 0; i < objets.Count; i++)
					{
						Nouveaute nouveaute = default;
						// A novelty needs a non-empty subject_id and an integer seq; others are
						// dropped silently.
						if (UI2LectureStricte.TryChaineNonVide(Champ(objets[i], "subject_id"), out nouveaute.sujet)
							&& UI2LectureStricte.TryEntier(Champ(objets[i], "seq"), out nouveaute.seq))
						{
							UI2LectureStricte.TryChaine(Champ(objets[i], "code"), out nouveaute.code);
							nouveaute.code = nouveaute.code ?? string.Empty;
							annoncees.Add(nouveaute);
						}
					}
				}
			}
			synthese.nonAnnoncees = annoncees.ToArray();
			synthese.servie = true;
			return true;
		}

		// Une rubrique servie : son compte, ses dossiers, les envois en cours et le curseur
		// suivant. Un dossier illisible invalide la rubrique ; un envoi illisible est écarté.
		public static bool LireUneRubriqueServie(string brut, bool avecEnvois,
			out RubriqueServie rubrique, out string raison)
		{
			// Dossiers are strict: one failed snapshot rejects the rubric. Count and cursor are
			// lenient.
			rubrique = default;
			raison = string.Empty;
			if (brut == null || !UI2LectureStricte.EstObjet(brut)) { raison = "rubrique:hors-forme"; return false; }
			UI2LectureStricte.TryEntier(Champ(brut, "count"), out rubrique.compte);
			List<string> items;
			string ordre;
			if (!UI2LectureStricte.TryObjets(Champ(brut, "items"), out items, out ordre))
			{
				raison = "rubrique:items:" + ordre;
				return false;
			}
			rubrique.dossiers = new Instantane[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				if (!LireInstantane(items[i], out rubrique.dossiers[i], out ordre))
				{
					raison = "rubrique:items[" + i + "]:" + ordre;
					return false;
				}
			}
			List<Brouillon> envois = new List<Brouillon>();
			List<string> objets;
			Brouillon envoi;
			// Only read when avecEnvois is true, which LireLaSynthese passes for in_progress
			// alone.
			if (avecEnvois && UI2LectureStricte.TryObjets(Champ(brut, "sending"), out objets, out ordre))
			{
				for (int i = 0; i < objets.Count; i++)
				{
					string raisonDEnvoi;
					if (LireUnBrouillon(objets[i], out envoi, out raisonDEnvoi)) { envois.Add(envoi); }
				}
			}
			rubrique.envois = envois.ToArray();
			rubrique.curseurSuivant = string.Empty;
			// A non-string cursor is ignored and leaves an empty cursor, which reads as the last
			// page.
			string curseur = Champ(brut, "next_cursor");
			if (curseur != null && !UI2LectureStricte.EstNulServi(curseur))
			{
				UI2LectureStricte.TryChaine(curseur, out rubrique.curseurSuivant);
				rubrique.curseurSuivant = rubrique.curseurSuivant ?? string.Empty;
			}
			rubrique.servie = true;
			return true;
		}

		// L'idée servie d'une création : son contenu et si sa reprise est permise.
		public static bool LireLIdee(string brut, out Idee idee, out string raison)
		{
			// creation_id must be a non-empty string but is not checked against the cre_ pattern.
			// The content is read with the tombstone flag off, so a prompt is required.
			idee = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "idee:corps-hors-forme"; return false; }
			if (!UI2LectureStricte.TryChaineNonVide(Champ(corps, "creation_id"), out idee.creationId))
			{
				raison = "idee:creation_id";
				return false;
			}
			if (!LireLeContenu(corps, false, out idee.contenu, out raison))
			{
				raison = "idee:" + raison;
				return false;
			}
			if (!UI2LectureStricte.TryBooleen(Champ(corps, "reuse_allowed"), out idee.reprisePermise))
			{
				idee.reprisePermise = false;
			}
			idee.servie = true;
			return true;
		}

		// L'historique d'une création, un jalon par ligne ; une ligne sans seq ni code est
		// écartée.
		public static bool LireLHistoire(string brut, out Histoire histoire, out string raison)
		{
			// Only the body shape and the items array can refuse. Rows without an integer seq or a
			// non-empty code are dropped, and other fields keep defaults.
			histoire = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "histoire:corps-hors-forme"; return false; }
			UI2LectureStricte.TryChaine(Champ(corps, "creation_id"), out histoire.creationId);
			List<string> objets;
			string ordre;
			if (!UI2LectureStricte.TryObjets(Champ(corps, "items"), out objets, out ordre))
			{
				raison = "histoire:items:" + ordre;
				return false;
			}
			List<Jalon> jalons = new List<Jalon>(objets.Count);
			for (int i = 0; i < objets.Count; i++)
			{
				Jalon jalon = default;
				// -1 marks a jalon not tied to a series or candidate.
				jalon.indexDeSerie = -1;
				jalon.numeroDeCandidat = -1;
				if (UI2LectureStricte.TryEntier(Champ(objets[i], "seq"), out jalon.seq)
					&& UI2LectureStricte.TryChaineNonVide(Champ(objets[i], "code"), out jalon.code))
				{
					jalon.dateServie = UI2LectureStricte.TryInstant(Champ(objets[i], "occurred_at"), out jalon.date);
					int valeur;
					if (UI2LectureStricte.TryEntier(Champ(objets[i], "set_index"), out valeur))
					{
						jalon.indexDeSerie = valeur;
					}
					if (UI2LectureStricte.TryEntier(Champ(objets[i], "candidate_number"), out valeur))
					{
						jalon.numeroDeCandidat = valeur;
					}
					UI2LectureStricte.TryChaine(Champ(objets[i], "reason_code"), out jalon.motif);
					jalon.motif = jalon.motif ?? string.Empty;
					jalon.echeanceServie = UI2LectureStricte.TryInstant(Champ(objets[i], "deadline_at"),
						out jalon.echeance);
					jalons.Add(jalon);
				}
			}
			histoire.jalons = jalons.ToArray();
			histoire.curseurSuivant = string.Empty;
			string curseur = Champ(corps, "next_cursor");
			if (curseur != null && !UI2LectureStricte.EstNulServi(curseur))
			{
				UI2LectureStricte.TryChaine(curseur, out histoire.curseurSuivant);
				histoire.curseurSuivant = histoire.curseurSuivant ?? string.Empty;
			}
			histoire.servie = true;
			return true;
		}

		// Le corps des marques : au plus cinquante, le seq borné de 1 à 5.
		public static string CorpsDeMarques(IList<Marque> marques)
		{
			// Writes at most the first 50 marks and clamps each seq to 1..5: seq 0 becomes 1 and 9
			// becomes 5. One mark gives {"marks":[{"subject_id":"s","mark":"announced","seq":2}]}.
			// The list must not be null.
			StringBuilder corps = new StringBuilder(64 + marques.Count * 80);
			corps.Append("{\"marks\":[");
			int nombre = Math.Min(marques.Count, 50);
			for (int i = 0; i < nombre; i++)
			{
				if (i > 0) { corps.Append(','); }
				corps.Append("{\"subject_id\":").Append(CiterJson(marques[i].sujet))
					.Append(",\"mark\":\"").Append(MotsDeMarque[(int)marques[i].sorte])
					.Append("\",\"seq\":")
					.Append(Mathf.Clamp(marques[i].seq, 1, 5).ToString(CultureInfo.InvariantCulture))
					.Append('}');
			}
			corps.Append("]}");
			return corps.ToString();
		}

		// Les trois extensions d'atelier d'un instantané : une origine hors du répertoire
		// commande, une décision hors forme, un bloc d'atelier absent — autant de défauts sûrs.
		internal static void LireLesExtensionsDeLAtelier(string corps, ref Instantane instantane)
		{
			// Each field starts at its fallback first, so an absent or null origin stays Commande
			// and an unrecognised one is logged.
			instantane.origine = Origine.Commande;
			string origine = Champ(corps, "origin");
			if (origine != null && !UI2LectureStricte.EstNulServi(origine))
			{
				int valeur;
				if (UI2LectureStricte.TryEnum(origine, MotsDOrigine, out valeur))
				{
					instantane.origine = (Origine)valeur;
				}
				else
				{
					UI2LectureStricte.Journaliser("origin", "hors-forme");
				}
			}
			instantane.decision = DecisionDuProprietaire.Aucune;
			string decision = Champ(corps, "owner_decision");
			if (decision != null && !UI2LectureStricte.EstNulServi(decision))
			{
				int valeur;
				if (UI2LectureStricte.TryEnum(decision, MotsDeDecision, out valeur))
				{
					// Adds 1 to skip Aucune: "declined" at index 1 becomes Refusee 2.
					instantane.decision = (DecisionDuProprietaire)(valeur + 1);
				}
				else
				{
					UI2LectureStricte.Journaliser("owner_decision", "hors-forme");
				}
			}
			instantane.blocAtelier = LireLeBlocAtelier(Champ(corps, "atelier"));
		}

		// Le bloc d'atelier isolé : rubriques, occurrence, marques et drapeaux de nouveauté.
		public static BlocAtelier LireLeBlocAtelier(string brut)
		{
			// Absent, null or non-object returns a block with servi false. The rubrics list sets
			// one flag per recognised word; "drafts" is recognised but sets no flag.
			BlocAtelier bloc = default;
			if (brut == null || UI2LectureStricte.EstNulServi(brut) || !UI2LectureStricte.EstObjet(brut))
			{
				return bloc;
			}
			List<string> rubriques;
			if (UI2LectureStricte.TryElements(Champ(brut, "rubrics"), out rubriques))
			{
				for (int i = 0; i < rubriques.Count; i++)
				{
					int valeur;
					if (!UI2LectureStricte.TryEnum(rubriques[i], MotsDeRubrique, out valeur)) { continue; }
					switch ((Rubrique)valeur)
					{
						case Rubrique.ATonTour: bloc.aTonTour = true; break;
						case Rubrique.EnCours: bloc.enCours = true; break;
						case Rubrique.Terminees: bloc.terminees = true; break;
					}
				}
			}
			bloc.occurrence = LireLOccurrence(Champ(brut, "occurrence"));
			string marques = Champ(brut, "marks");
			if (marques != null && UI2LectureStricte.EstObjet(marques))
			{
				UI2LectureStricte.TryEntier(Champ(marques, "step_read_seq"), out bloc.marques.lecture);
				UI2LectureStricte.TryEntier(Champ(marques, "announced_seq"), out bloc.marques.annonce);
				UI2LectureStricte.TryEntier(Champ(marques, "discovered_seq"), out bloc.marques.decouverte);
			}
			UI2LectureStricte.TryBooleen(Champ(brut, "unread"), out bloc.nonLu);
			UI2LectureStricte.TryBooleen(Champ(brut, "unannounced"), out bloc.nonAnnonce);
			UI2LectureStricte.TryBooleen(Champ(brut, "undiscovered"), out bloc.nonDecouvert);
			bloc.servi = true;
			return bloc;
		}

		// Seq et code, ou rien : une occurrence sans seq valide n'en est pas une.
		static Occurrence LireLOccurrence(string brut)
		{
			// indexDeSerie starts at -1. A seq outside 1..99 returns an unserved occurrence even
			// when the other fields are valid.
			Occurrence occurrence = default;
			occurrence.indexDeSerie = -1;
			if (brut == null || UI2LectureStricte.EstNulServi(brut) || !UI2LectureStricte.EstObjet(brut))
			{
				return occurrence;
			}
			if (!UI2LectureStricte.TryEntierBorne(Champ(brut, "seq"), 1, 99, out occurrence.seq))
			{
				return occurrence;
			}
			UI2LectureStricte.TryChaine(Champ(brut, "code"), out occurrence.code);
			int valeur;
			if (UI2LectureStricte.TryEntier(Champ(brut, "set_index"), out valeur))
			{
				occurrence.indexDeSerie = valeur;
			}
			occurrence.dateServie = UI2LectureStricte.TryInstant(Champ(brut, "occurred_at"), out occurrence.date);
			occurrence.code = occurrence.code ?? string.Empty;
			occurrence.servie = true;
			return occurrence;
		}

		public static bool LireUnBrouillon(string brut, out Brouillon brouillon, out string raison)
		{
			// Schema, id, revision, state, content, saved_at and expires_at are mandatory;
			// created_at, submission, last_refusal and conflict are optional.
			brouillon = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "brouillon:corps-hors-forme"; return false; }
			int valeur;
			if (!UI2LectureStricte.TryEntier(Champ(corps, "schema_version"), out valeur) || valeur != VersionDeSchema)
			{
				raison = "brouillon:schema";
				return false;
			}
			// The id must follow the drf_ pattern, the same shape NouvelIdentifiantDeBrouillon
			// produces.
			if (!UI2LectureStricte.TryChaineNonVide(Champ(corps, "draft_id"), out brouillon.id)
				|| !IdentifiantDeBrouillonValide(brouillon.id))
			{
				raison = "brouillon:draft_id";
				return false;
			}
			if (!UI2LectureStricte.TryEntier(Champ(corps, "revision"), out brouillon.revision)
				|| brouillon.revision < 0)
			{
				raison = "brouillon:revision";
				return false;
			}
			int etat;
			if (!UI2LectureStricte.TryEnum(Champ(corps, "state"), MotsDEtatDeBrouillon, out etat))
			{
				raison = "brouillon:state";
				return false;
			}
			brouillon.etat = (EtatDeBrouillon)etat;
			// A submitted draft is read as a tombstone, so its prompt may be absent or null.
			if (!LireLeContenu(corps, brouillon.etat == EtatDeBrouillon.Envoye, out brouillon.contenu, out raison))
			{
				return false;
			}
			UI2LectureStricte.TryInstant(Champ(corps, "created_at"), out brouillon.creeLe);
			if (!UI2LectureStricte.TryInstant(Champ(corps, "saved_at"), out brouillon.sauveLe))
			{
				raison = "brouillon:saved_at";
				return false;
			}
			if (!UI2LectureStricte.TryInstant(Champ(corps, "expires_at"), out brouillon.expireLe))
			{
				raison = "brouillon:expires_at";
				return false;
			}
			string envoi = Champ(corps, "submission");
			if (envoi != null && !UI2LectureStricte.EstNulServi(envoi))
			{
				// When served, the submission must be an object with a non-empty idempotency key
				// and an integer revision; started_at is optional.
				if (!UI2LectureStricte.EstObjet(envoi)
					|| !UI2LectureStricte.TryChaineNonVide(Champ(envoi, "idempotency_key"), out brouillon.envoi.cle)
					|| !UI2LectureStricte.TryEntier(Champ(envoi, "revision"), out brouillon.envoi.revision))
				{
					raison = "brouillon:submission";
					return false;
				}
				UI2LectureStricte.TryInstant(Champ(envoi, "started_at"), out brouillon.envoi.debut);
				string creationServie = Champ(envoi, "creation_id");
				brouillon.envoi.creationId = string.Empty;
				string identifiant;
				if (creationServie != null && !UI2LectureStricte.EstNulServi(creationServie)
					&& UI2LectureStricte.TryChaineNonVide(creationServie, out identifiant)
					&& IdentifiantDeCreationValide(identifiant))
				{
					brouillon.envoi.creationId = identifiant;
				}
				brouillon.envoi.servi = true;
			}
			string refus = Champ(corps, "last_refusal");
			if (refus != null && !UI2LectureStricte.EstNulServi(refus) && UI2LectureStricte.EstObjet(refus))
			{
				UI2LectureStricte.TryChaine(Champ(refus, "reason_code"), out brouillon.dernierRefus.code);
				UI2LectureStricte.TryInstant(Champ(refus, "at"), out brouillon.dernierRefus.le);
				brouillon.dernierRefus.code = brouillon.dernierRefus.code ?? string.Empty;
				brouillon.dernierRefus.servi = brouillon.dernierRefus.code.Length > 0;
			}
			// A non-object conflict refuses the draft. Inside it, only the content is strict, read
			// with the prompt required.
			string branche = Champ(corps, "conflict");
			if (branche != null && !UI2LectureStricte.EstNulServi(branche))
			{
				if (!UI2LectureStricte.EstObjet(branche))
				{
					raison = "brouillon:conflict";
					return false;
				}
				string etatDeBranche;
				UI2LectureStricte.TryChaine(Champ(branche, "state"), out etatDeBranche);
				brouillon.branche.ouverte = string.Equals(etatDeBranche, "open", StringComparison.Ordinal);
				UI2LectureStricte.TryEntier(Champ(branche, "branch_revision"), out brouillon.branche.revision);
				UI2LectureStricte.TryEntier(Champ(branche, "base_revision"), out brouillon.branche.revisionDeBase);
				UI2LectureStricte.TryInstant(Champ(branche, "saved_at"), out brouillon.branche.sauveeLe);
				if (!LireLeContenu(branche, false, out brouillon.branche.contenu, out raison))
				{
					raison = "brouillon:conflict:" + raison;
					return false;
				}
				brouillon.branche.servie = true;
			}
			brouillon.servi = true;
			return true;
		}

		// Le corps commun du brouillon et de sa branche : genre et emplacement fermés, tier,
		// idée, nom privé optionnel. L'idée n'est absente que d'un brouillon envoyé.
		static bool LireLeContenu(string objet, bool pierreTombale, out ContenuDeBrouillon contenu, out string raison)
		{
			// Every string starts empty and the slot starts at Aucun, so missing optional keys
			// never leave null behind.
			contenu = default;
			contenu.emplacement = Emplacement.Aucun;
			contenu.tier = string.Empty;
			contenu.nomDuTier = string.Empty;
			contenu.idee = string.Empty;
			contenu.nomPrive = string.Empty;
			raison = string.Empty;
			string brut = Champ(objet, "kind");
			if (brut != null && !UI2LectureStricte.EstNulServi(brut))
			{
				int valeur;
				if (!UI2LectureStricte.TryEnum(brut, MotsDeGenre, out valeur))
				{
					raison = "contenu:kind";
					return false;
				}
				contenu.genreServi = true;
				contenu.genre = (Genre)valeur;
			}
			brut = Champ(objet, "slot");
			if (brut != null && !UI2LectureStricte.EstNulServi(brut))
			{
				int valeur;
				if (!UI2LectureStricte.TryEnum(brut, MotsDEmplacement, out valeur))
				{
					raison = "contenu:slot";
					return false;
				}
				contenu.emplacement = (Emplacement)valeur;
			}
			brut = Champ(objet, "token_tier");
			if (brut != null && !UI2LectureStricte.EstNulServi(brut)
				&& !UI2LectureStricte.TryChaineNonVide(brut, out contenu.tier))
			{
				raison = "contenu:token_tier";
				return false;
			}
			// token_tier_name takes precedence; tier_name is consulted only when the first is
			// absent or null.
			brut = Champ(objet, "token_tier_name");
			if (brut == null || UI2LectureStricte.EstNulServi(brut)) { brut = Champ(objet, "tier_name"); }
			if (brut != null && !UI2LectureStricte.EstNulServi(brut))
			{
				UI2LectureStricte.TryChaine(brut, out contenu.nomDuTier);
				contenu.nomDuTier = contenu.nomDuTier ?? string.Empty;
			}
			// Outside a tombstone, a missing or null prompt refuses; in any state a non-string
			// prompt refuses.
			brut = Champ(objet, "prompt");
			if (brut == null || UI2LectureStricte.EstNulServi(brut))
			{
				if (!pierreTombale)
				{
					raison = "contenu:prompt";
					return false;
				}
			}
			else if (!UI2LectureStricte.TryChaine(brut, out contenu.idee))
			{
				raison = "contenu:prompt";
				return false;
			}
			contenu.idee = contenu.idee ?? string.Empty;
			brut = Champ(objet, "private_name");
			if (brut != null && !UI2LectureStricte.EstNulServi(brut)
				&& !UI2LectureStricte.TryChaine(brut, out contenu.nomPrive))
			{
				raison = "contenu:private_name";
				return false;
			}
			contenu.nomPrive = contenu.nomPrive ?? string.Empty;
			return true;
		}

		// Les brouillons déclarés comme pièces : leur envoi ne porte pas l'en-tête de l'accord.
		static readonly HashSet<string> brouillonsDePiece =
			new HashSet<string>(StringComparer.Ordinal);

		// Le genre du brouillon est déclaré avant son envoi : l'en-tête se décide alors sur la
		// route seule.
		public static void DeclarerLeGenreDuBrouillon(string brouillonId, bool piece)
		{
			// An empty id is ignored; false removes an earlier declaration. Each id stays in the
			// static set until removed, across every draft and request.
			if (string.IsNullOrEmpty(brouillonId)) { return; }
			if (piece) { brouillonsDePiece.Add(brouillonId); }
			else { brouillonsDePiece.Remove(brouillonId); }
		}

		// L'envoi d'un brouillon déclaré comme pièce, reconnu à sa route.
		internal static bool EstLEnvoiDUnBrouillonDePiece(string route)
		{
			// The id sits between "/creations/v1/me/drafts/" (24 characters) and "/submit" (7).
			// For a 36-character drf_ id the route is 67 long and fin is 36. For
			// "/creations/v1/me/drafts/submit", fin is -1 and the method returns false.
			string chemin = route ?? string.Empty;
			if (!chemin.StartsWith(Racine + "/me/drafts/", StringComparison.Ordinal)
				|| !chemin.EndsWith("/submit", StringComparison.Ordinal))
			{
				return false;
			}
			int debut = Racine.Length + "/me/drafts/".Length;
			int fin = chemin.Length - debut - "/submit".Length;
			return fin > 0 && brouillonsDePiece.Contains(chemin.Substring(debut, fin));
		}

		public static bool IdentifiantDeBrouillonValide(string identifiant)
		{
			// Same shape as a creation id with the drf_ prefix: 36 characters, with lowercase hex
			// after the prefix.
			string valeur = identifiant ?? string.Empty;
			if (valeur.Length != PrefixeDeBrouillon.Length + LongueurDuSuffixeDeCreation
				|| !valeur.StartsWith(PrefixeDeBrouillon, StringComparison.Ordinal))
			{
				return false;
			}
			for (int i = PrefixeDeBrouillon.Length; i < valeur.Length; i++)
			{
				char c = valeur[i];
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) { return false; }
			}
			return true;
		}

		public static string NouvelIdentifiantDeBrouillon()
		{
			// The N format gives 32 lowercase hex digits without dashes, which
			// IdentifiantDeBrouillonValide accepts.
			return PrefixeDeBrouillon + Guid.NewGuid().ToString("N");
		}

		// La liste des brouillons : un item invalide refuse la liste.
		public static bool LireLaListeDeBrouillons(string brut, out ListeDeBrouillons liste, out string raison)
		{
			// One invalid draft refuses the whole list, with its index in raison; limit and stored
			// are lenient.
			liste = default;
			raison = string.Empty;
			string corps = (brut ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { raison = "brouillons:corps-hors-forme"; return false; }
			if (!UI2LectureStricte.TryEntier(Champ(corps, "limit"), out liste.limite))
			{
				liste.limite = LimiteDesBrouillons;
			}
			UI2LectureStricte.TryEntier(Champ(corps, "stored"), out liste.stockes);
			List<string> items;
			string ordre;
			if (!UI2LectureStricte.TryObjets(Champ(corps, "items"), out items, out ordre))
			{
				raison = "brouillons:items:" + ordre;
				return false;
			}
			liste.brouillons = new Brouillon[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				if (!LireUnBrouillon(items[i], out liste.brouillons[i], out ordre))
				{
					raison = "brouillons:items[" + i + "]:" + ordre;
					return false;
				}
			}
			liste.servie = true;
			return true;
		}

		// Le brouillon rendu dans le détail d'un refus : l'écran repart de la révision du
		// serveur. Un détail sans brouillon n'en rend pas un — le repli est le refus nu.
		public static bool LireLeBrouillonDuRefus(string corpsDErreur, out Brouillon brouillon)
		{
			// Expects an error body shaped as {"detail":{"draft":{...}}}; any other shape, or a
			// draft that fails LireUnBrouillon, returns false.
			brouillon = default;
			string corps = (corpsDErreur ?? string.Empty).Trim();
			if (!UI2LectureStricte.EstObjet(corps)) { return false; }
			string detail = Champ(corps, "detail");
			if (detail == null || !UI2LectureStricte.EstObjet(detail)) { return false; }
			string brut = Champ(detail, "draft");
			string raison;
			return brut != null && UI2LectureStricte.EstObjet(brut)
				&& LireUnBrouillon(brut, out brouillon, out raison);
		}

		// Corps de sauvegarde et d'envoi : la révision attendue et le contenu, null pour chaque
		// champ absent.
		public static string CorpsDeBrouillon(ContenuDeBrouillon contenu, int revisionAttendue)
		{
			// Writes null for an unserved kind, for a slot outside Chapeaux..Chaussures, and for
			// an empty tier or private name. The prompt is always a string. Example: creature, no
			// slot, tier "A", idea "chat", revision 3 gives
			// {"expected_revision":3,"kind":"creature","slot":null,"token_tier":"A","prompt":"chat","private_name":null}.
			StringBuilder corps = new StringBuilder(256);
			corps.Append("{\"expected_revision\":")
				.Append(revisionAttendue.ToString(CultureInfo.InvariantCulture));
			corps.Append(",\"kind\":");
			if (contenu.genreServi) { corps.Append('"').Append(MotsDeGenre[(int)contenu.genre]).Append('"'); }
			else { corps.Append("null"); }
			corps.Append(",\"slot\":");
			if (contenu.emplacement >= Emplacement.Chapeaux && contenu.emplacement <= Emplacement.Chaussures)
			{
				corps.Append('"').Append(MotsDEmplacement[(int)contenu.emplacement]).Append('"');
			}
			else { corps.Append("null"); }
			corps.Append(",\"token_tier\":");
			if (string.IsNullOrEmpty(contenu.tier)) { corps.Append("null"); }
			else { corps.Append(CiterJson(contenu.tier)); }
			corps.Append(",\"prompt\":").Append(CiterJson(contenu.idee ?? string.Empty));
			corps.Append(",\"private_name\":");
			if (string.IsNullOrEmpty(contenu.nomPrive)) { corps.Append("null"); }
			else { corps.Append(CiterJson(contenu.nomPrive)); }
			corps.Append('}');
			return corps.ToString();
		}

		/// <summary>
		/// Example: (4, 2, true) gives
		/// {"expected_revision":4,"expected_branch_revision":2,"keep":"branch"}; false writes
		/// "current".
		/// </summary>
		public static string CorpsDeResolution(int revisionAttendue, int revisionDeBrancheAttendue, bool garderLaBranche)
		{
			return "{\"expected_revision\":"
				+ revisionAttendue.ToString(CultureInfo.InvariantCulture)
				+ ",\"expected_branch_revision\":"
				+ revisionDeBrancheAttendue.ToString(CultureInfo.InvariantCulture)
				+ ",\"keep\":\"" + (garderLaBranche ? "branch" : "current") + "\"}";
		}

		public static string CorpsDeRevisionSeule(int revisionAttendue)
		{
			return "{\"expected_revision\":" + revisionAttendue.ToString(CultureInfo.InvariantCulture) + "}";
		}

		// Une chaîne JSON entre guillemets, caractères de contrôle échappés.
		public static string CiterJson(string valeur)
		{
			string texte = valeur ?? string.Empty;
			StringBuilder cite = new StringBuilder(texte.Length + 2);
			cite.Append('"');
			for (int i = 0; i < texte.Length; i++)
			{
				char c = texte[i];
				switch (c)
				{
					case '"': cite.Append("\\\""); break;
					case '\\': cite.Append("\\\\"); break;
					case '\n': cite.Append("\\n"); break;
					case '\r': cite.Append("\\r"); break;
					case '\t': cite.Append("\\t"); break;
					default:
						if (c < ' ')
						{
							cite.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						}
						else
						{
							cite.Append(c);
						}
						break;
				}
			}
			cite.Append('"');
			return cite.ToString();
		}

		// Les routes du deuxième atelier.
		public const string RouteDesBrouillons = Racine + "/me/drafts";
		public const string RouteDeLaSynthese = Racine + "/me/atelier";
		public const string RouteDesMarques = Racine + "/me/atelier/marks";

		public static string RouteDuBrouillon(string brouillonId)
		{
			// The id is appended unescaped. EstLEnvoiDUnBrouillonDePiece reads it back from the
			// submit route and compares it with the id recorded in the static set.
			return Racine + "/me/drafts/" + brouillonId;
		}

		public static string RouteDeResolutionDuBrouillon(string brouillonId)
		{
			return RouteDuBrouillon(brouillonId) + "/resolve";
		}

		public static string RouteDeSuppressionDuBrouillon(string brouillonId)
		{
			return RouteDuBrouillon(brouillonId) + "/delete";
		}

		// L'envoi d'un brouillon ; l'en-tête de capacité suit CapacitesAAnnoncer.
		public static string RouteDEnvoiDuBrouillon(string brouillonId)
		{
			return RouteDuBrouillon(brouillonId) + "/submit";
		}

		public static string RouteDeLIdee(string creationId)
		{
			return RouteDe(creationId) + "/idea";
		}

		/// <summary>
		/// The cursor is escaped but not trimmed; null or empty omits the query.
		/// </summary>
		public static string RouteDeLHistoire(string creationId, string curseur)
		{
			string route = RouteDe(creationId) + "/history";
			return string.IsNullOrEmpty(curseur) ? route : route + "?cursor=" + Uri.EscapeDataString(curseur);
		}

		// Le curseur est celui de la réponse, opaque et rebouclé tel que servi.
		public static string RouteDeLaRubrique(Rubrique rubrique, string curseur)
		{
			// Example: ATonTour with no cursor gives "/creations/v1/me/atelier/your_turn".
			string route = Racine + "/me/atelier/" + MotsDeRubrique[(int)rubrique];
			return string.IsNullOrEmpty(curseur) ? route : route + "?cursor=" + Uri.EscapeDataString(curseur);
		}

		// La règle de grade d'un tier, telle que les droits la servent.
		public struct RegleDeGrade
		{
			public string tier;        // le mot servi, dans TiersDuContrat
			public string nomDuTier;   // le nom servi, vide hors répertoire
			public string grade;
			/// <summary>
			/// Zero when max_prompt_characters is absent, not an integer or not positive.
			/// </summary>
			public int longueurMaximaleDuVoeu; // max_prompt_characters
			/// <summary>
			/// Filled by LireUnCompte; 0 with the flag false when component_count is unreadable,
			/// and likewise for traits from anchor_count.
			/// </summary>
			public int parties;
			public bool partiesAuPlus;
			public int traits;
			public bool traitsAuPlus;
			public string palette;     // vide hors PalettesServies
		}
	}
}
