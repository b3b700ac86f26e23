/*
 * Holds the JSON request and response shapes that the Unity backend client exchanges with the
 * server. It also runs social account linking and unlinking, and folds served generated cosmetics
 * into the shared snapshot. The link and unlink coroutines build a body with or without a password
 * proof and post it through Send. On success they adopt the returned session, forget a revoked
 * guest session, or reread the account, and only then hand a verdict to the caller's callback.
 * Session identity lives in instance fields such as sessionAccountId and sessionAccountType, which
 * AdopterLaSessionSociale overwrites only with non-empty values. LectureEnVol steps nested
 * coroutines by hand, and AvecLaCoquille tags routes with the announced shell identifier.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.CreationDerivatives;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Field names in these serializable shapes are the JSON keys verbatim, because JsonUtility
        /// maps public fields by exact name; renaming a field silently changes or drops that key on
        /// the wire.
        /// </summary>
        [Serializable] private sealed class ChoixDuMotDePasseRequest { public string new_password; public string password; }
        [Serializable] private sealed class ChoixDuMotDePasseReponse { public string account_id; public bool password_set; }
        [Serializable] private sealed class PartyTarget { public string solvedex_id; }

        /// <summary>
        /// Public, non-serializable carrier for a raw reply handed out of the class: status code,
        /// body text and the retry delay the server asked for.
        /// </summary>
        public sealed class ReponseEscouade
        {
            public long statut;
            public string corps;
            public int retryAfter;
        }

        /// <summary>
        /// Bookkeeping for one social read, kept per string key in lecturesSociales; the callback
        /// list is readonly, so the same list instance collects every waiting callback for the
        /// entry's whole life.
        /// </summary>
        private sealed class LectureSociale
        {
            internal int generation;
            internal bool enVol;
            internal bool relire;
            internal string route;
            internal string raison;
            internal double pasAvant;
            /// <summary>
            /// Callbacks are queued here rather than each starting its own read, so several callers
            /// can share one read's verdict.
            /// </summary>
            internal readonly List<Action<UI2VerdictSocial>> rappels = new List<Action<UI2VerdictSocial>>();
        }

        /// <summary>
        /// Each array lists the numbers served for one cosmetic slot; a missing key leaves the
        /// array null, so readers must check before indexing.
        /// </summary>
        [Serializable] private sealed class PlacementsServisJson { public int[] hats; public int[] glasses; public int[] shoes; public int[] boomerangs; }
        [Serializable] private sealed class GestePremieresMinutes { public string action; public int step; }
        [Serializable] private sealed class RecompensesMoiWire
        {
            public RecompensePossedeeWire[] owned;
            public RecompensesEquipeesWire equipped;
            public string[] portrait_icons;
        }
        [Serializable] private sealed class RecompensesEquipementWire { public RecompensesEquipeesWire equipped; }
        [Serializable] private sealed class RecompensePossedeeWire
        {
            public string id;
            public string kind;
            public string rarity;
            public string content_key;
            public string source;
            public bool retired;
            public bool animated;
            public string form;
            public string acquired_at;
        }
        [Serializable] private sealed class RecompensesEquipeesWire
        {
            public CarteEquipeeWire card;
            public EffetsEquipesWire effects;
            public VisageEquipeWire creature;
            public string boomerang;
            public string[] emote_wheel;
            public string disc_skin;
            public string disc_trail;
        }
        [Serializable] private sealed class VisageEquipeWire { public string faceplate; }
        [Serializable] private sealed class PieceDeStudioWire
        {
            public string kind;
            public string id;
            public string slot;
            public string portrait_url;
            public string origin;
            public NomsDeStudioWire names;
            public string slug;
            public string rarity;
            public bool retired;
            public int package_format_version;
            public string package_sha256;
            public long package_bytes;
            public string package_url;
            public string derivative_descriptor_url;
        }
        [Serializable] private sealed class NomsDeStudioWire { public string fr; public string en; }
        [Serializable] private sealed class CarteEquipeeWire
        {
            public string icon;
            public string frame;
            public string banner;
            public string title;
            public string medal;
            public string palette;
        }
        [Serializable] private sealed class EffetsEquipesWire
        {
            public string aura;
            public string dash_trail;
            public string spawn_effect;
            public string victory_effect;
            public string palette;
        }
        [Serializable] private sealed class CatalogueDesRecompensesWire
        {
            public ArticleDeRecompenseWire[] items;
            public PieceDeStudioWire[] studio_cosmetics;
        }
        [Serializable] private sealed class ArticleDeRecompenseWire
        {
            public string id;
            public string kind;
            public string rarity;
            public string content_key;
            public bool animated;
            public string form;
            /// <summary>
            /// The @ prefix lets the C# keywords base and default serve as field names, so the JSON
            /// keys "base" and "default" still map onto them.
            /// </summary>
            public bool @base;
            public bool @default;
            public bool non_purchasable;
            public bool purchasable;
            public bool retired;
            public int price_credits;
            public int price_soft;
        }
        [Serializable] private sealed class CartePubliqueWire
        {
            public string account_id;
            public CarteEquipeeWire card;
        }
        [Serializable] private sealed class ReclamationDePrestigeRequest { public string season_id; }
        [Serializable] private sealed class ReclamationDePrestigeReponse
        {
            public string season_id;
            public int level;
            public string status;
        }

        [Serializable] private sealed class ReclamationDeSuccesReponse
        {
            public string achievement_id;
            public int tier;
            public string status;
            public ReclamationDeSuccesVerse granted;
            public bool idempotent_replay;
        }
        [Serializable] private sealed class ReclamationDeSuccesVerse { public int soft; public string[] items; }
        [Serializable] private sealed class ClaimDeSuccesRequest { public string idempotency_key; }

        [Serializable] private sealed class DemandeDeSuppressionParMotDePasse { public string confirm; public string password; }
        [Serializable] private sealed class DemandeDeSuppressionParAppareil { public string confirm; public string device_token; }
        [Serializable] private sealed class RecompensesNonReclameesWire { public int items; public int premium; }
        [Serializable] private sealed class DemandeDeSuppressionWire
        {
            public string request_id;
            public string state;
            public string requested_at;
            public string due_at;
            public string requested_by;
            public int days_remaining;
            public RecompensesNonReclameesWire unclaimed_rewards;
            public int sessions_revoked;
            public bool idempotent_replay;
            public bool receipt_email_queued;
        }

        [Serializable] private sealed class VisageServiJson { public int[] left_eye; public int[] right_eye; public int[] mouth; }

        [Serializable] private sealed class GuestRequest { public string device_token; }
        [Serializable] private sealed class LoginRequest
        {
            public string identifier;
            public string password;
            /// <summary>
            /// The initializer means a login body carries auth_provider "native" unless a caller
            /// assigns something else before serializing.
            /// </summary>
            public string auth_provider = "native";
        }
        [Serializable] private sealed class RefreshRequest { public string refresh_token; }
        /// <summary>
        /// Left unsealed so GuestSessionResponse can extend it; JsonUtility serializes inherited
        /// public fields too, so a guest reply parses the tokens and the account fields in one
        /// pass.
        /// </summary>
        [Serializable] private class SessionResponse
        {
            public string access_token;
            public string refresh_token;
            public bool deletion_request_cancelled;
        }
        [Serializable] private sealed class GuestSessionResponse : SessionResponse
        {
            public string account_id;
            public string account_type;
            public string device_token;
        }
        [Serializable] private sealed class AccountResponse
        {
            public string solvedex_id;
            public string display_name;
            public string account_type;
            public string selected_creature;
        }
        [Serializable] private sealed class SelectedCreatureRequest { public string selected_creature; }
        [Serializable] private sealed class SelectedCreatureResponse { public string selected_creature; public string changed_at; }
        [Serializable] private sealed class WalletBalances { public int soft; public int premium; public int generation_token; }
        [Serializable] private sealed class WalletResponse { public WalletBalances balances; }
        [Serializable] private sealed class ProgressionResponse { public int xp; public int level; public int next_level_xp; }
        [Serializable] private sealed class StatsFfa
        {
            public int matches;
            public int top_1;
            public int podiums;
            public float win_rate;
        }
        [Serializable] private sealed class StatsSquads { public int matches; public int team_wins; public float win_rate; }
        [Serializable] private sealed class StatsResponse { public StatsFfa free_for_all; public StatsSquads squads; }
        [Serializable] private sealed class HistoryItem { public string history_id; }
        [Serializable] private sealed class HistoryResponse { public HistoryItem[] items; }
        [Serializable] private sealed class TierResponse
        {
            public string key;
            public int index;
            public string next_key;
            public float next_min_rating;
            /// <summary>
            /// Starts at -1 rather than 0, so a freshly created tier can be told apart from one
            /// whose floor really is zero.
            /// </summary>
            public float min_rating = -1f;
        }
        [Serializable] private sealed class LeaderboardItem
        {
            public int position;
            public string account_id;
            public string display_name;
            public int rating_points;
            public int games_played;
            public bool ranked;
            public int placement_matches_remaining;
            public TierResponse tier;
            public string handle;
        }
        [Serializable] private sealed class LeaderboardResponse
        {
            public LeaderboardItem[] items;
            public LeaderboardItem current_player;
            public int placement_matches_required;
            public int total;
            public bool has_next;
        }
        [Serializable] private sealed class RatingResponse { public float elo; public int games_played; }
        [Serializable] private sealed class ShopItem { public string id; }
        [Serializable] private sealed class ShopResponse { public ShopItem[] items; }
        [Serializable] private sealed class CosmeticItem
        {
            public string id;
            public string rarity;
            public bool owned;
            public bool equipped;
            public bool retired;
        }
        [Serializable] private sealed class CosmeticsResponse
        {
            public CosmeticItem[] items;
            public PlacementsServisJson placements;
            public VisageServiJson face_settings;
            public PiecesGenereesEquipeesJson equipped_generated;
            public PieceGenereeServieJson[] generated;
            public string[] revoked_generated;
        }
        [Serializable] private sealed class InventoryItem
        {
            public string item_id;
            public string title;
            public UI2TexteServiWire titles;
        }
        [Serializable] private sealed class InventoryEnvelope { public InventoryItem[] items; }
        [Serializable] private sealed class QuestItem
        {
            public string id;
            public string title;
            public UI2TexteServiWire titles;
            public string cadence;
            public int target;
            public int progress;
            public bool completed;
            public bool claimed;
            public bool claimable;
        }
        [Serializable] private sealed class QuestEnvelope { public QuestItem[] items; }
        [Serializable] private sealed class SeasonPass { public bool owned; }
        [Serializable] private sealed class SeasonData
        {
            public string title;
            public UI2TexteServiWire titles;
            public int reached_tiers;
            public int total_tiers;
            public SeasonPass pass;
        }
        [Serializable] private sealed class SeasonResponse { public bool active; public SeasonData season; }

        /// <summary>
        /// Outcome of one request as delivered to a Send callback; DeliaisonRoutine also builds one
        /// by hand so a local refusal travels the same mapping path as a server reply.
        /// </summary>
        private sealed class HttpResult
        {
            public bool Success;
            public long Status;
            public string Body;
            public string Failure;
            public bool ErreurDeTransport;
            public int RetryAfter;
        }

        /// <summary>
        /// Steps a coroutine and any coroutines it yields, one MoveNext per call, without handing
        /// them to Unity's scheduler; the stack top is always the innermost routine still running.
        /// </summary>
        private sealed class LectureEnVol
        {
            private readonly Stack<IEnumerator> pile = new Stack<IEnumerator>();

            public LectureEnVol(IEnumerator lecture)
            {
                // A null routine leaves the stack empty, so Finie is true at once and Avancer does
                // nothing.
                if (lecture != null)
                {
                    pile.Push(lecture);
                }
            }

            public bool Finie => pile.Count == 0;

            public void Avancer()
            {
                if (pile.Count == 0)
                {
                    return;
                }
                IEnumerator sommet = pile.Peek();
                // While the top routine's last yielded value is an unfinished AsyncOperation, the
                // call returns without stepping, which keeps a pending web request from being
                // skipped.
                AsyncOperation operation = sommet.Current as AsyncOperation;
                if (operation != null && !operation.isDone)
                {
                    return;
                }
                // A finished routine is popped and the call returns; its parent resumes only on
                // the next call, because its Current still points at the child it yielded.
                if (!sommet.MoveNext())
                {
                    pile.Pop();
                    return;
                }
                // A yielded IEnumerator is pushed and run to its end before its parent moves on.
                // For example, if A yields B and B yields a request: call 1 pushes B, call 2 steps
                // B to the request, later calls wait until it is done, and once B ends it is
                // popped so A resumes. Values that are neither AsyncOperation nor IEnumerator,
                // such as null, are not waited on.
                IEnumerator imbriquee = sommet.Current as IEnumerator;
                if (imbriquee != null)
                {
                    pile.Push(imbriquee);
                }
            }
        }

        [Serializable] private sealed class LinkResponse
        {
            public string account_id;
            public string account_type;
            public bool idempotent_replay;
            public SessionResponse session;
        }
        [Serializable] private sealed class ConfirmationDeLiaisonRequest
        {
            public string email;
            public string code;
            public string password;
            public bool release_unverified_holder;
        }
        [Serializable] private sealed class SanctionWire { public string type; public string expires_at; }
        [Serializable] private sealed class MeSanctionWire { public SanctionWire sanction; }
        [Serializable] private sealed class CodeCourrierRequest { public string code; }
        [Serializable] private sealed class DemandeDeResetRequest { public string email; }
        [Serializable] private sealed class DemandeDeCodePublicRequest { public string email; public bool requester_challenge = true; }
        [Serializable] private sealed class ConfirmationDeConnexionParCodeRequest { public string email; public string code; }
        [Serializable] private sealed class ConfirmationDeConnexionAvecDefiRequest { public string email; public string code; public string challenge; }
        [Serializable] private sealed class ConfirmationDeResetAvecDefiRequest
        {
            public string email;
            public string code;
            public string new_password;
            public string challenge;
        }
        [Serializable] private sealed class ConfirmationDeResetRequest { public string email; public string code; public string new_password; }
        [Serializable] private sealed class DemandeDeCodeReponse { public bool accepted; public string challenge; }
        [Serializable] private sealed class VerificationConfirmeeReponse { public string account_id; public bool email_verified; }
        [Serializable] private sealed class AchatBoutiqueRequest { public string item_id; public string idempotency_key; }
        [Serializable] private sealed class AchatDeSetRequest { public string item_id; public string idempotency_key; public int expected_price; }
        [Serializable] private sealed partial class AchatCosmetiqueRequest { public string cosmetic_id; public string idempotency_key; }

        public static float BudgetDHydratationSecondes = 10.0f;
        public static readonly string[] MotsDePisteDeClaim = new string[] { "claimed", "already_claimed", "premium_entitlement_required" };
        private readonly Dictionary<string, LectureSociale> lecturesSociales = new Dictionary<string, LectureSociale>();

        /// <summary>
        /// Summary of the ways back into the account other than this device; Lus records whether
        /// the figures were actually read, and both checks below treat unread figures as no
        /// provider and no verified address.
        /// </summary>
        public struct MoyensDeRevenir
        {
            public bool Lus;
            public int Fournisseurs;
            public bool AdresseVerifiee;
            public bool MotDePasseConnu;
            public bool AppareilActif;
            /// <summary>
            /// A known password counts even when nothing was read. For example, Lus false with
            /// Fournisseurs 2 gives false, while Lus true with Fournisseurs 1 gives true.
            /// </summary>
            public bool AutreQueLAppareil => MotDePasseConnu || (Lus && (Fournisseurs > 0 || AdresseVerifiee));
            /// <summary>
            /// Removes the provider about to be unlinked from the count before asking whether a way
            /// back remains. For example, Fournisseurs 1 and fournisseurLie true passes 0 providers
            /// along with the address and password flags; unread figures always give false.
            /// </summary>
            public bool ConnuApresLaDeliaison(bool fournisseurLie)
            {
                return Lus && UI2LiaisonsSociales.DeliaisonLaisseUnMoyenConnu(
                    Fournisseurs - (fournisseurLie ? 1 : 0),
                    AdresseVerifiee,
                    MotDePasseConnu);
            }
        }

        private readonly CreationDerivativesMenage.Declencheur menageDesDerives = new CreationDerivativesMenage.Declencheur();

        /// <summary>
        /// Ordinal comparison, so achievement identifiers match only when their characters are
        /// exactly equal, case included.
        /// </summary>
        private readonly HashSet<string> succesCelebres = new HashSet<string>(StringComparer.Ordinal);

        private readonly List<string> clefsDeSuppressionEnDoute = new List<string>();
        private string sessionAccountId = string.Empty;
        private string sessionAccountType = string.Empty;
        /// <summary>
        /// Negative infinity makes any check of the form now &lt; value false until a real deadline
        /// is stored.
        /// </summary>
        private double prioritaireEnAttenteJusqua = double.NegativeInfinity;
        private string compteDeLaSessionEnMemoire = string.Empty;
        private string identifiantDuFichierDeLaSession = string.Empty;
        /// <summary>
        /// Same convention: with negative infinity, the first comparison against the current time
        /// already finds the moment passed.
        /// </summary>
        private float prochaineLectureDAnnonce = float.NegativeInfinity;
        private string fileCasualBilletSurvivant = string.Empty;
        private string fileCasualCohorteASuivre = string.Empty;
        private string fileCasualSondeAnnoncee = string.Empty;
        private readonly UI2PorteDuRafraichissement porteDuRafraichissement = new UI2PorteDuRafraichissement();
        /// <summary>
        /// One shared generator created once, so successive draws come from a single sequence
        /// rather than from a fresh seed per call.
        /// </summary>
        private readonly System.Random aleaDuRecul = new System.Random();
        private double attenteMaxiDeLaPorteSecondes = 50d;
        private double dernierJournalDAttenteAbandonnee = double.NegativeInfinity;

        /// <summary>
        /// Empty; the field initializers above do all the set-up when Unity creates the component.
        /// </summary>
        public UI2BackendClient()
        {
        }

        public static string CoquilleAnnoncee
        {
            get
            {
                // Application.version is trimmed and accepted only if
                // SolvedexCoquilleDeclaree.ALaFormeDuContrat approves its shape; anything else
                // yields an empty string, which AvecLaCoquille treats as "no shell to announce".
                string coquille = (Application.version ?? string.Empty).Trim();
                return SolvedexCoquilleDeclaree.ALaFormeDuContrat(coquille) ? coquille : string.Empty;
            }
        }

        /// <summary>
        /// Appends shell_id to a route, joining with &amp; when the route already has a query and
        /// with ? otherwise. For example, with shell "4.1.0", "/me" becomes "/me?shell_id=4.1.0"
        /// and "/me?x=1" becomes "/me?x=1&amp;shell_id=4.1.0". An empty shell or an empty route
        /// returns the route unchanged, and the value is escaped with Uri.EscapeDataString.
        /// </summary>
        public static string AvecLaCoquille(string route)
        {
            string coquille = CoquilleAnnoncee;
            if (coquille.Length == 0 || string.IsNullOrEmpty(route))
            {
                return route;
            }
            string separateur = route.IndexOf('?') >= 0 ? "&" : "?";
            return route + separateur + "shell_id=" + Uri.EscapeDataString(coquille);
        }

        private IEnumerator ConclusionDeLiaisonRoutine(string fournisseur, string etat, string jeton, string motDePasse, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            // Guest status is captured before the request, because adopting or forgetting a
            // session later in this routine can change TypeDeCompte and sessionAccountType.
            bool etaitInvite = string.Equals(TypeDeCompte, "guest", StringComparison.Ordinal)
                || string.Equals(sessionAccountType, "guest", StringComparison.Ordinal);
            bool preuveParLAppareil;
            // preuveParLAppareil records whether the proof came from the device rather than a
            // typed password; the failure path needs it to decide whether a refused proof must be
            // dropped.
            string preuve = PreuveAEnvoyer(motDePasse, out preuveParLAppareil);
            bool avecPreuve = !string.IsNullOrEmpty(preuve);
            // Without a proof, a separate request type is serialized so the body has no password
            // key at all rather than an empty one.
            string corps = avecPreuve
                ? JsonUtility.ToJson(new ConclusionDeLiaisonRequest
                {
                    auth_provider = fournisseur,
                    state = etat,
                    completion_token = jeton,
                    password = preuve,
                    release_unverified_holder = ceder
                })
                : JsonUtility.ToJson(new ConclusionDeLiaisonSansPreuveRequest
                {
                    auth_provider = fournisseur,
                    state = etat,
                    completion_token = jeton,
                    release_unverified_holder = ceder
                });

            HttpResult reponse = null;
            // The idempotency key is derived from the link state, so a resend for the same state
            // carries the same key.
            yield return Send("POST", "/auth/social/link/complete", corps, accessToken, UI2ParcoursLiaison.ClefDIdempotence(etat), valeur => reponse = valeur, 0);
            // Dropping the proof and the body as soon as the request is done keeps the secret from
            // staying referenced for the rest of the routine.
            preuve = null;
            corps = null;

            // A null reply and an unsuccessful one share this path: a refused device proof is
            // dealt with first, then the refusal is reported with the link state and token for
            // logging.
            if (reponse == null || !reponse.Success)
            {
                PerimerSiLaPreuveDAppareilEstRefusee(preuveParLAppareil, avecPreuve, reponse);
                RendreLaConclusion(fini, RefusSocial(UI2ParcoursSocial.Etape.Conclusion, fournisseur, reponse), etat, jeton);
                yield break;
            }

            ConclusionDeLiaisonReponse conclusion;
            // The new session is adopted only when the reply parses and its session passes
            // SessionValide; the adoption finishes before the sanction check, which reads the
            // state it leaves behind.
            if (TryParse(reponse, out conclusion) && conclusion != null && SessionValide(conclusion.session))
            {
                yield return AdopterLaSessionDeLiaison(conclusion.account_id, conclusion.account_type, conclusion.session, "liaison-sociale/" + fournisseur);
                // A sanctioned account turns a successful link into a refusal carrying the
                // sanction code, so the caller never sees "linked" for it.
                if (CompteSanctionne)
                {
                    RendreLaConclusion(fini, UI2ParcoursSocial.Verdict.Refuse(UI2Auth.Resultat.Refus(UI2Auth.Motif.CompteSanctionne, 0, CodeDeSanction), fournisseur), etat, jeton);
                    yield break;
                }
            }
            else if (etaitInvite)
            {
                // A former guest whose 200 reply brought no usable session has its guest session
                // forgotten, since the log line records it as revoked.
                Debug.LogWarning("[BBBUI2] UI2_PARCOURS_LIAISON liaison=faite session=absente-du-200 fournisseur=" + fournisseur + " consequence=session-invitee-revoquee-oubliee");
                OublierLaSessionRevoquee();
            }
            else
            {
                // A full account whose 200 reply brought no usable session keeps its tokens and
                // only rereads the account so the snapshot shows the new link.
                Debug.LogWarning("[BBBUI2] UI2_PARCOURS_LIAISON liaison=faite session=absente-du-200 fournisseur=" + fournisseur + " consequence=relecture-du-compte");
                yield return RafraichirLeCompte();
            }

            // Reached on every success path except the sanction refusal; the extra "liee" log
            // entry is written before the shared conclusion.
            JournaliserLeGesteSocial(UI2ParcoursSocial.Etape.Conclusion, fournisseur, etat, jeton, "liee");
            RendreLaConclusion(fini, UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.Liee, fournisseur), etat, jeton);
        }

        private IEnumerator DeliaisonRoutine(string fournisseur, string motDePasse, Action<UI2ParcoursSocial.Verdict> fini)
        {
            // The client refuses on its own when unlinking would leave no known way back, and no
            // request is sent in that case.
            if (!DeliaisonLaisseUnMoyenConnu(fournisseur))
            {
                Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL deliaison=refusee-par-le-client fournisseur=" + fournisseur + " cause=dernier-moyen-connu consequence=aucune-route");
                // The refusal is dressed as a 409 with failure "last_credential" so RefusSocial
                // maps it exactly as it would map a server reply.
                HttpResult refusLocal = new HttpResult
                {
                    Success = false,
                    Status = 409,
                    Body = string.Empty,
                    Failure = "last_credential",
                    ErreurDeTransport = false
                };
                fini?.Invoke(RefusSocial(UI2ParcoursSocial.Etape.Conclusion, fournisseur, refusLocal));
                yield break;
            }

            bool preuveParLAppareil;
            string preuve = PreuveAEnvoyer(motDePasse, out preuveParLAppareil);
            string corps = string.IsNullOrEmpty(preuve)
                ? JsonUtility.ToJson(new DeliaisonSansPreuveRequest { auth_provider = fournisseur })
                : JsonUtility.ToJson(new DeliaisonRequest { auth_provider = fournisseur, password = preuve });
            // Computed before the proof is cleared on the next line; the failure path uses it once
            // the secret is gone.
            bool avecPreuve = !string.IsNullOrEmpty(preuve);
            preuve = null;

            HttpResult reponse = null;
            yield return Send("POST", "/auth/social/unlink", corps, accessToken, valeur => reponse = valeur);
            corps = null;

            if (reponse == null || !reponse.Success)
            {
                PerimerSiLaPreuveDAppareilEstRefusee(preuveParLAppareil, avecPreuve, reponse);
                fini?.Invoke(RefusSocial(UI2ParcoursSocial.Etape.Conclusion, fournisseur, reponse));
                yield break;
            }

            // The account is reread before reporting so the snapshot no longer lists the provider
            // when the caller acts on the verdict.
            yield return RafraichirLeCompte();
            Debug.Log("[BBBUI2] UI2_PARCOURS_LIAISON deliaison=faite fournisseur=" + fournisseur);
            fini?.Invoke(UI2ParcoursSocial.Verdict.De(UI2ParcoursSocial.Issue.Deliee, fournisseur));
        }

        private IEnumerator RafraichirLeCompte()
        {
            // Rereading needs the shared snapshot as its target; without one the routine logs and
            // ends, and callers still report their verdict.
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            if (instantane == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_PARCOURS_LIAISON relecture-du-compte=impossible cause=aucun-instantane");
                yield break;
            }
            yield return LireCompte(instantane);
        }

        /// <summary>
        /// Switches the client to a session obtained by social sign-in, one step after another,
        /// each yield finishing before the next starts.
        /// </summary>
        private IEnumerator AdopterLaSessionSociale(SessionSocialeReponse session, string fournisseur)
        {
            string cause;
            // Failing to forget the previous device session is only logged; the new session is
            // still adopted.
            if (!UI2CompteAppareil.OublierLaSession(out cause))
            {
                Debug.LogWarning("[BBBUI2] UI2_BACKEND_AUTH social=oubli-invite-incomplet cause=" + cause);
            }
            UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled, "social/" + fournisseur, session.account_id);
            // The account id and type are overwritten only with non-empty values, so a reply
            // missing them keeps what the client already held.
            if (!string.IsNullOrEmpty(session.account_id))
            {
                sessionAccountId = session.account_id;
            }
            if (!string.IsNullOrEmpty(session.account_type))
            {
                sessionAccountType = session.account_type;
            }
            // Marked persistent before the tokens are adopted, so the adoption sees the session as
            // one to keep.
            sessionPersistante = true;
            AdopterLesJetons(session.access_token, session.refresh_token, false, false, session.account_id, null);
            OublierLeMotDePasseEnDoute();
            // The snapshot is published with the session identity set just above, and only then is
            // any sanction on the account handled.
            yield return PublierLInstantane(sessionAccountId, sessionAccountType);
            yield return TraiterUneSanctionEventuelle("social/" + fournisseur);
        }

        /// <summary>
        /// Common exit for link verdicts: logs the issue, sends a telemetry event with the server
        /// code, then invokes the callback last so the logging has already happened when the caller
        /// reacts.
        /// </summary>
        private static void RendreLaConclusion(Action<UI2ParcoursSocial.Verdict> fini, UI2ParcoursSocial.Verdict verdict, string etat, string jeton)
        {
            JournaliserLeGesteSocial(UI2ParcoursSocial.Etape.Conclusion, verdict.fournisseur, etat, jeton, verdict.issue.ToString());
            UI2TelemetrieAccroches.GesteDAuthentification("social/" + verdict.fournisseur, verdict.Reussi, verdict.resultat.CodeServeur, false);
            fini?.Invoke(verdict);
        }

        /// <summary>
        /// Returns the seconds from now until an ISO instant, reading a value without an offset as
        /// UTC. An empty string, an unparseable value or an instant already past all give 0; an
        /// instant 90 seconds ahead gives 90.
        /// </summary>
        private static float SecondesAvant(string instantIso)
        {
            if (string.IsNullOrEmpty(instantIso))
            {
                return 0f;
            }
            DateTime instant;
            if (!DateTime.TryParse(instantIso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out instant))
            {
                return 0f;
            }
            double secondes = (instant - DateTime.UtcNow).TotalSeconds;
            return secondes > 0d ? (float)secondes : 0f;
        }

        /// <summary>
        /// Rebuilds the snapshot's equipped, revoked and listed generated pieces from one served
        /// reply; each collection is cleared first, so a null section empties it rather than
        /// keeping stale entries.
        /// </summary>
        private static void LireLesCreationsServies(UI2BackendSnapshot snapshot, PiecesGenereesEquipeesJson equipees, PieceGenereeServieJson[] generees, string[] retirees)
        {
            snapshot.CosmeticGeneratedEquipped.Clear();
            if (equipees != null)
            {
                RangerUnePieceGeneree(snapshot, "hats", equipees.hats);
                RangerUnePieceGeneree(snapshot, "glasses", equipees.glasses);
                RangerUnePieceGeneree(snapshot, "shoes", equipees.shoes);
                RangerUnePieceGeneree(snapshot, "boomerangs", equipees.boomerangs);
            }

            // Revoked identifiers are read before the generated list, because TryLire receives
            // this set to check each served creation against it.
            snapshot.CosmeticGeneratedRevoked.Clear();
            if (retirees != null)
            {
                for (int i = 0; i < retirees.Length; i++)
                {
                    // Null entries become empty strings and whitespace is trimmed before
                    // IdentifiantRecevable decides whether the identifier is kept.
                    string identifiant = (retirees[i] ?? string.Empty).Trim();
                    if (UI2CreationsServies.IdentifiantRecevable(identifiant))
                    {
                        snapshot.CosmeticGeneratedRevoked.Add(identifiant);
                    }
                }
            }

            snapshot.CosmeticGenerated.Clear();
            int ecartees = 0;
            if (generees != null)
            {
                for (int rang = 0; rang < generees.Length; rang++)
                {
                    PieceGenereeServieJson servie = generees[rang];
                    // A null served entry still reaches TryLire as a null value, so its rejection
                    // is counted and logged like any other.
                    UI2CreationsServies.Brute? brute = null;
                    if (servie != null)
                    {
                        brute = new UI2CreationsServies.Brute
                        {
                            kind = servie.kind,
                            id = servie.id,
                            slot = servie.slot,
                            packageFormatVersion = servie.package_format_version,
                            packageSha256 = servie.package_sha256,
                            packageBytes = servie.package_bytes,
                            packageUrl = servie.package_url,
                            portraitUrl = servie.portrait_url,
                            origine = servie.origin,
                            nomFr = servie.names != null ? servie.names.fr : null,
                            nomEn = servie.names != null ? servie.names.en : null
                        };
                    }

                    UI2CreationsServies.Creation creation;
                    string raison;
                    // A rejected entry is counted, logged with its position and reason, and left
                    // out of the list without stopping the loop.
                    if (!UI2CreationsServies.TryLire(brute, snapshot.CosmeticGeneratedRevoked, out creation, out raison))
                    {
                        ecartees++;
                        string identifiant = servie == null || string.IsNullOrEmpty(servie.id) ? "(vide)" : servie.id.Trim();
                        Debug.LogWarning("[BBBUI2] UI2_CREATIONS_SERVIES_ECARTEE rang=" + rang + " id=" + identifiant + " raison=" + raison + " consequence=creation-non-listee");
                        continue;
                    }

                    // Duplicates are matched by exact ordinal id and the first accepted copy wins.
                    // For example, two accepted entries with id "X" leave one "X" in the list.
                    bool dejaListee = false;
                    for (int j = 0; j < snapshot.CosmeticGenerated.Count && !dejaListee; j++)
                    {
                        dejaListee = string.Equals(snapshot.CosmeticGenerated[j].id, creation.id, StringComparison.Ordinal);
                    }
                    if (!dejaListee)
                    {
                        snapshot.CosmeticGenerated.Add(creation);
                    }
                }
            }

            // The summary is logged only when at least one count is non-zero, so an empty reply
            // writes nothing.
            if (snapshot.CosmeticGenerated.Count > 0 || snapshot.CosmeticGeneratedRevoked.Count > 0 || ecartees > 0 || snapshot.CosmeticGeneratedEquipped.Count > 0)
            {
                int dontStudio = 0;
                for (int i = 0; i < snapshot.CosmeticGenerated.Count; i++)
                {
                    // Creations whose origine differs from its default value are counted as coming
                    // from the studio.
                    if (snapshot.CosmeticGenerated[i].origine != default)
                    {
                        dontStudio++;
                    }
                }
                Debug.Log("[BBBUI2] UI2_CREATIONS_SERVIES generees=" + snapshot.CosmeticGenerated.Count
                    + " dont-studio=" + dontStudio
                    + " retirees=" + snapshot.CosmeticGeneratedRevoked.Count
                    + " equipees=" + snapshot.CosmeticGeneratedEquipped.Count
                    + " ecartees=" + ecartees);
            }
        }

        /// <summary>
        /// Records one equipped generated piece under its slot name, replacing any earlier value
        /// for that slot.
        /// </summary>
        private static void RangerUnePieceGeneree(UI2BackendSnapshot snapshot, string slot, string id)
        {
            string identifiant = (id ?? string.Empty).Trim();
            // An empty identifier, or one longer than 64 characters after trimming, is ignored;
            // since the dictionary was cleared beforehand, the slot then stays absent. For
            // example, a 65-character id leaves "hats" unset.
            if (identifiant.Length > 0 && identifiant.Length <= 64)
            {
                snapshot.CosmeticGeneratedEquipped[slot] = identifiant;
            }
        }
    }
}
