/*
 * Sends the account's reward, prestige and achievement requests to the backend and turns each
 * reply into a named reason or verdict for a caller's callback. Each public method starts a
 * coroutine, wrapped by EnFile, that checks accessToken, sends one request through
 * SendAvecRotation (Send for the catalogue), and classifies the HttpResult. Transport failures are
 * checked first, then status codes, then the parsed body. Successful reads go through static
 * parsers that can also be called on their own, and the results are placed into local mirrors such
 * as UI2RecompensesDuCompte, UI2CatalogueDesRecompenses, UI2PiecesDeStudio and UI2CartesDeJoueurs.
 * Equipment writes send hand-built JSON in which empty fields become null. Prestige and
 * achievement claims re-read server state before delivering success, and achievement claims share
 * the succesCelebres set keyed by session account and idempotency key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using SOLVEDEX.CreationDerivatives;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives
    {
        /// <summary>
        /// Posts the first-steps body, and if the POST returns nothing or fails, falls back to a
        /// GET of the same route so UI2PremieresMinutes still receives the server's copy. Recevoir
        /// gets success from the last response only, so a failed POST followed by a successful GET
        /// reports success with the GET body.
        /// </summary>
        private System.Collections.IEnumerator EcrireLesPremieresMinutesRoutine(string compte, int generation, int revision, string corps)
        {
            // Nothing is sent, and Recevoir is not called, when the account, generation or session
            // no longer match.
            if (!PeutEnvoyerLesPremieresMinutes(compte, generation)) { yield break; }
            UI2BackendClient.HttpResult reponse = null;
            yield return SendAvecRotation("POST", "/me/first-steps", corps, null, fini => reponse = fini);
            if (reponse == null || !reponse.Success)
            {
                // The identity check is repeated because the account or generation may have
                // changed while the POST was pending; a stale pair stops before the fallback GET.
                if (!PeutEnvoyerLesPremieresMinutes(compte, generation)) { yield break; }
                yield return Get("/me/first-steps", fini => reponse = fini);
            }
            UI2PremieresMinutes.Recevoir(compte, generation, revision, reponse != null && reponse.Success, reponse != null ? reponse.Body : null);
        }

        /// <summary>
        /// True only when the compte/generation pair is still current for UI2PremieresMinutes and a
        /// token exists. The in-memory session account must also be either unset or equal to
        /// compte, so an empty stored account does not block the send.
        /// </summary>
        private bool PeutEnvoyerLesPremieresMinutes(string compte, int generation)
        {
            return UI2PremieresMinutes.IdentiteCourante(compte, generation)
                && !string.IsNullOrEmpty(accessToken)
                && (string.IsNullOrEmpty(compteDeLaSessionEnMemoire) || compteDeLaSessionEnMemoire == compte);
        }

        /// <summary>
        /// Charge les recompenses du compte connecte. <paramref name="fini"/>
        /// recoit le succes de la lecture et, en cas d'echec, sa raison.
        /// </summary>
        public void LireLesRecompenses(Action<bool, string> fini)
        {
            // The callback is invoked through RendreRecompense on each exit path of the routine:
            // missing session, refused read, unreadable body or success.
            StartCoroutine(EnFile(LireLesRecompensesRoutine(fini)));
        }

        private IEnumerator LireLesRecompensesRoutine(Action<bool, string> fini)
        {
            // Without a token no request is made and the reason is "session".
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreRecompense(fini, false, "session");
                yield break;
            }
            UI2BackendClient.HttpResult reponse = null;
            yield return SendAvecRotation("GET", RouteDesRecompenses, null, null, resultat => reponse = resultat);
            // RaisonDeLecture returns null only for a successful response. Any other value
            // (transport, route-absente, session or refus- plus the status) is logged and handed
            // to the callback unchanged.
            string raison = RaisonDeLecture(reponse);
            if (raison != null)
            {
                Debug.Log("[BBBUI2] UI2_RECOMPENSES lecture=refusee raison=" + raison + " consequence=carte-de-base");
                RendreRecompense(fini, false, raison);
                yield break;
            }
            List<UI2RecompensesDuCompte.Objet> objets;
            UI2RecompensesDuCompte.Equipement equipement;
            string[] portraits;
            // A success status whose body cannot be parsed, or has no equipped card, is reported
            // as "illisible" and leaves the local rewards as they were.
            if (!LireLesRecompensesServies(reponse.Body, out objets, out equipement, out portraits))
            {
                RendreRecompense(fini, false, "illisible");
                yield break;
            }
            // Reached only after a full parse, so a failed parse never replaces the local mirror
            // here.
            UI2RecompensesDuCompte.Poser(objets, equipement, portraits);
            // portraits may be null when the body has no portrait_icons, hence the guard in the
            // count.
            Debug.Log("[BBBUI2] UI2_RECOMPENSES lecture=servie objets=" + objets.Count + " portraits=" + (portraits != null ? portraits.Length : 0));
            RendreRecompense(fini, true, string.Empty);
        }

        /// <summary>
        /// Les recompenses servies (GET /me/rewards) ramenees au reflet local :
        /// chaque objet avec ses traits (forme, date d'acquisition),
        /// l'equipement et les portraits. <see langword="false"/> signifie
        /// corps illisible ou sans carte equipee.
        /// </summary>
        public static bool LireLesRecompensesServies(
            string corps,
            out List<UI2RecompensesDuCompte.Objet> objets,
            out UI2RecompensesDuCompte.Equipement equipement,
            out string[] portraits)
        {
            // The outputs are set before any check, so a false return still leaves an empty list,
            // a default Equipement and null portraits.
            objets = new List<UI2RecompensesDuCompte.Objet>();
            equipement = default;
            portraits = null;
            // An equipped block with a card is required. A body listing owned items but no
            // equipped card is rejected as a whole, and no objects are returned.
            if (!TryParseCorps(corps, out UI2BackendClient.RecompensesMoiWire recu)
                || recu.equipped == null || recu.equipped.card == null)
            {
                return false;
            }
            if (recu.owned != null)
            {
                for (int i = 0; i < recu.owned.Length; i++)
                {
                    UI2BackendClient.RecompensePossedeeWire possedee = recu.owned[i];
                    // Null entries and entries without an id are skipped. Ids are trimmed, and the
                    // other strings go through Propre, so empty strings become null.
                    if (possedee == null || string.IsNullOrEmpty(possedee.id)) { continue; }
                    objets.Add(new UI2RecompensesDuCompte.Objet
                    {
                        id = possedee.id.Trim(), kind = Propre(possedee.kind), rarete = Propre(possedee.rarity),
                        cle = Propre(possedee.content_key), source = Propre(possedee.source), retire = possedee.retired,
                        anime = possedee.animated, forme = Propre(possedee.form), acquisLe = Propre(possedee.acquired_at)
                    });
                }
            }
            // Built from the whole equipped block, including effects, creature, boomerang, disc
            // fields and emote wheel, not only the card.
            equipement = EquipementDe(recu.equipped);
            // The served array is returned as is and may be null.
            portraits = recu.portrait_icons;
            return true;
        }

        /// <summary>Écrit la carte de base (PUT carte, icône en tête).</summary>
        public void EcrireLaCarte(UI2RecompensesDuCompte.Equipement carte, Action<bool, string> fini)
        {
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDeLaCarte, CorpsDeLaCarte(carte), fini)));
        }

        /// <summary>
        /// Le corps JSON de la carte, écrit à la main : un champ vide part
        /// en null, jamais en chaîne vide.
        /// </summary>
        public static string CorpsDeLaCarte(UI2RecompensesDuCompte.Equipement carte)
        {
            // Fields are written in a fixed order, and icon is the only one without a leading
            // comma. With icone "a" and every other field empty the body is
            // {"icon":"a","frame":null,"banner":null,"title":null,"medal":null}.
            StringBuilder corps = new StringBuilder("{");
            Champ(corps, "icon", carte.icone, true);
            Champ(corps, "frame", carte.cadre, false);
            Champ(corps, "banner", carte.banniere, false);
            Champ(corps, "title", carte.titre, false);
            Champ(corps, "medal", carte.medaille, false);
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>Écrit les effets (PUT effets).</summary>
        public void EcrireLesEffets(UI2RecompensesDuCompte.Equipement equipement, Action<bool, string> fini)
        {
            // Only the five effect fields are sent. The card fields of the same Equipement are not
            // part of this body.
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDesEffets, CorpsDesEffets(equipement), fini)));
        }

        /// <summary>Les effets : aura, dash_trail, spawn_effect, victory_effect et palette.</summary>
        public static string CorpsDesEffets(UI2RecompensesDuCompte.Equipement equipement)
        {
            // Same shape as the card body: aura opens the object, and each empty effect is written
            // as null.
            StringBuilder corps = new StringBuilder("{");
            Champ(corps, "aura", equipement.aura, true);
            Champ(corps, "dash_trail", equipement.traineeDeDash, false);
            Champ(corps, "spawn_effect", equipement.apparition, false);
            Champ(corps, "victory_effect", equipement.victoire, false);
            Champ(corps, "palette", equipement.palette, false);
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>Le visage individuel (PUT /me/rewards/creature, {faceplate}).</summary>
        public void EcrireLeVisage(UI2RecompensesDuCompte.Equipement equipement, Action<bool, string> fini)
        {
            // The body holds only the faceplate field from equipement.visage.
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDuVisage, CorpsDuVisage(equipement), fini)));
        }

        public static string CorpsDuVisage(UI2RecompensesDuCompte.Equipement equipement)
        {
            // With an empty visage the body is {"faceplate":null}.
            StringBuilder corps = new StringBuilder("{");
            Champ(corps, "faceplate", equipement.visage, true);
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>Le palet éjectable (PUT /me/rewards/boomerang, {boomerang}).</summary>
        public void EcrireLeFrisbee(UI2RecompensesDuCompte.Equipement equipement, Action<bool, string> fini)
        {
            // The body holds only the boomerang field, filled from equipement.frisbee.
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDuFrisbee, CorpsDuFrisbee(equipement), fini)));
        }

        public static string CorpsDuFrisbee(UI2RecompensesDuCompte.Equipement equipement)
        {
            StringBuilder corps = new StringBuilder("{");
            Champ(corps, "boomerang", equipement.frisbee, true);
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>Le skin du disque (PUT /me/rewards/disc-skin, {disc_skin}).</summary>
        public void EcrireLeSkinDeDisque(string identite, Action<bool, string> fini)
        {
            // The disc skin and the disc trail share CorpsDuDisque and differ only in field name
            // and route.
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDuSkinDeDisque, CorpsDuDisque("disc_skin", identite), fini)));
        }

        /// <summary>La traînée du disque (PUT /me/rewards/disc-trail, {disc_trail}).</summary>
        public void EcrireLaTraineeDeDisque(string identite, Action<bool, string> fini)
        {
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDeLaTraineeDeDisque, CorpsDuDisque("disc_trail", identite), fini)));
        }

        /// <summary>
        /// Builds a one-field object. For the skin call with identite null, the result is
        /// {"disc_skin":null}.
        /// </summary>
        public static string CorpsDuDisque(string champ, string identite)
        {
            StringBuilder corps = new StringBuilder("{");
            Champ(corps, champ, identite, true);
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>La roue à émotes (PUT /me/rewards/emote-wheel, slots[8]).</summary>
        public void EcrireLaRoue(UI2RecompensesDuCompte.Equipement equipement, Action<bool, string> fini)
        {
            StartCoroutine(EnFile(EcrireUnGroupeRoutine(RouteDeLaRoue, CorpsDeLaRoue(equipement), fini)));
        }

        public static string CorpsDeLaRoue(UI2RecompensesDuCompte.Equipement equipement)
        {
            // The length of the array returned by RoueDeHuit sets how many entries the slots array
            // gets.
            string[] roue = equipement.RoueDeHuit();
            StringBuilder corps = new StringBuilder("{\"slots\":[");
            for (int i = 0; i < roue.Length; i++)
            {
                // A comma goes before every entry except the first, so slots "a", null, "b" give
                // {"slots":["a",null,"b"]}.
                if (i > 0) { corps.Append(','); }
                // Un slot vide s'envoie null, jamais "".
                Valeur(corps, roue[i]);
            }
            corps.Append("]}");
            return corps.ToString();
        }

        /// <summary>
        /// Shared PUT path for every equipment write. It checks the token, then transport failure,
        /// then a refusal mapped to a reason, then optionally refreshes the local equipment from
        /// the reply.
        /// </summary>
        private IEnumerator EcrireUnGroupeRoutine(string route, string corps, Action<bool, string> fini)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreRecompense(fini, false, "session");
                yield break;
            }
            UI2BackendClient.HttpResult reponse = null;
            yield return SendAvecRotation("PUT", route, corps, null, resultat => reponse = resultat);
            // Transport failure is tested before Success so a lost connection reads as "transport"
            // and not as a status-based reason.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                RendreRecompense(fini, false, "transport");
                yield break;
            }
            if (!reponse.Success)
            {
                // Le code serveur est rendu tel quel ; un 404 est une route
                // absente, distincte d'un refus.
                string code;
                string detail;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out code, out detail);
                // The statuses 401, 404 and 429 map to fixed reasons whatever the body says. Any
                // other refusal uses the server code, or "refus-" plus the status when no code was
                // parsed; a 500 with no code gives "refus-500".
                string raison = reponse.Status == 401 ? "session" : reponse.Status == 404 ? "route-absente" : reponse.Status == 429 ? "cadence" : (string.IsNullOrEmpty(code) ? "refus-" + reponse.Status : code);
                Debug.Log("[BBBUI2] UI2_RECOMPENSES ecriture=refusee route=" + route + " statut=" + reponse.Status + " raison=" + raison);
                RendreRecompense(fini, false, raison);
                yield break;
            }
            // The local equipment is replaced only when the reply parses and carries an equipped
            // card. Otherwise the write still reports success and the mirror keeps its previous
            // equipment; objects and portraits are passed as null here.
            if (TryParse(reponse, out UI2BackendClient.RecompensesEquipementWire recu) && recu.equipped != null && recu.equipped.card != null)
            {
                UI2RecompensesDuCompte.Poser(null, EquipementDe(recu.equipped), null);
            }
            RendreRecompense(fini, true, string.Empty);
        }

        /// <summary>
        /// Réclame la récompense d'un palier du prestige saison, côté serveur.
        /// <paramref name="fini"/> reçoit le verdict de la réclamation ; aucun
        /// repli local ne simule un succès.
        /// </summary>
        public void ReclamerUnPrestige(int niveau, Action<UI2Progression.VerdictDePalier> fini)
        {
            StartCoroutine(EnFile(ReclamationDePrestigeRoutine(niveau, fini)));
        }

        private IEnumerator ReclamationDePrestigeRoutine(int niveau, Action<UI2Progression.VerdictDePalier> fini)
        {
            // Levels below 1 are refused locally with unknown_prestige_level and no request. The
            // second Refus argument is false here, and true for the offline and session cases
            // below.
            if (niveau < 1)
            {
                RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus("unknown_prestige_level", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                // A missing token is reported as pass_hors_ligne, the same verdict as a transport
                // failure.
                RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus("pass_hors_ligne", true));
                yield break;
            }
            // The route is RoutePrestige, the level in invariant-culture digits, then
            // SuffixeReclamationCourrier; level 3 inserts "3" between them whatever the device
            // culture.
            string route = RoutePrestige + niveau.ToString(System.Globalization.CultureInfo.InvariantCulture) + SuffixeReclamationCourrier;
            // The body names the season currently held in UI2Progression.SaisonServieId.
            string corps = UnityEngine.JsonUtility.ToJson(new UI2BackendClient.ReclamationDePrestigeRequest { season_id = UI2Progression.SaisonServieId });
            UI2BackendClient.HttpResult reponse = null;
            yield return SendAvecRotation("POST", route, corps, null, resultat => reponse = resultat);
            // A lost request gives no server verdict and is delivered as pass_hors_ligne with the
            // second Refus argument true.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_PRESTIGE_SERVEUR niveau=" + niveau + " raison=transport consequence=aucun-verdict");
                RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus("pass_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                if (reponse.Status == 401)
                {
                    // RefusDeJetonEnPanne decides whether a 401 reads as offline or as an expired
                    // session.
                    RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus(RefusDeJetonEnPanne ? "pass_hors_ligne" : "pass_session_expiree", true));
                    yield break;
                }
                string code;
                string detail;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out code, out detail);
                // The code and detail parsed from the refusal body are mapped by
                // RaisonDuRefusDePrestige, which falls back to the status.
                string raison = RaisonDuRefusDePrestige(reponse.Status, code, detail);
                Debug.Log("[BBBUI2] UI2_PASSE_PRESTIGE_SERVEUR niveau=" + niveau + " statut=" + reponse.Status + " raison=" + raison);
                // Only prestige_not_reached waits for RelireLaSaison before the refusal is
                // delivered, so the callback runs after the season has been re-read.
                if (raison == "prestige_not_reached")
                {
                    // La copie serveur remplace la progression locale affichée.
                    yield return RelireLaSaison();
                }
                RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus(raison, false));
                yield break;
            }
            UI2BackendClient.ReclamationDePrestigeReponse rendue;
            // A success status is accepted only if the body parses, echoes the requested level,
            // and has status claimed or already_claimed. Anything else is delivered as
            // pass_refus_inconnu without re-reading the season.
            if (!TryParseCorps(reponse.Body, out rendue) || rendue.level != niveau || (rendue.status != "claimed" && rendue.status != "already_claimed"))
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_PRESTIGE_SERVEUR niveau=" + niveau + " statut=" + reponse.Status + " raison=reponse-incomprise consequence=refus-honnete");
                RendreLePrestige(fini, UI2Progression.VerdictDePalier.Refus("pass_refus_inconnu", false));
                yield break;
            }
            // The season is re-read before the success callback, so the caller sees the claimed
            // tier in local state.
            yield return RelireLaSaison();
            Debug.Log("[BBBUI2] UI2_PASSE_PRESTIGE_SERVEUR niveau=" + niveau + " status=" + rendue.status + " resultat=RECLAME");
            // The last Succes argument is true only for already_claimed.
            RendreLePrestige(fini, UI2Progression.VerdictDePalier.Succes(rendue.status, string.Empty, rendue.status == "already_claimed"));
        }

        /// <summary>
        /// La raison nommée d'un prestige refusé par le serveur, d'abord par
        /// code puis par détail, sinon par statut.
        /// </summary>
        public static string RaisonDuRefusDePrestige(long statut, string code, string detail)
        {
            // Known codes are tried in list order, each matched against the exact code or as a
            // substring of detail, and the first hit wins. An empty code with detail "err:
            // no_active_season" gives no_active_season. With no match, 409 gives
            // prestige_not_reached, 404 gives unknown_prestige_level, and anything else gives
            // pass_refus_inconnu.
            string[] connus = { "prestige_not_reached", "unknown_prestige_level", "no_active_season" };
            foreach (string c in connus)
            {
                if (string.Equals(code, c, StringComparison.Ordinal) || (!string.IsNullOrEmpty(detail) && detail.IndexOf(c, StringComparison.Ordinal) >= 0))
                {
                    return c;
                }
            }
            if (statut == 409) { return "prestige_not_reached"; }
            if (statut == 404) { return "unknown_prestige_level"; }
            return "pass_refus_inconnu";
        }

        /// <summary>
        /// Ignores a null callback and otherwise invokes it directly with the verdict.
        /// </summary>
        private static void RendreLePrestige(Action<UI2Progression.VerdictDePalier> fini, UI2Progression.VerdictDePalier verdict)
        {
            if (fini != null) { fini.Invoke(verdict); }
        }

        /// <summary>Charge le catalogue publié.</summary>
        public void LireLeCatalogueDesRecompenses(Action<bool, string> fini)
        {
            StartCoroutine(EnFile(LireLeCatalogueRoutine(fini)));
        }

        private IEnumerator LireLeCatalogueRoutine(Action<bool, string> fini)
        {
            UI2BackendClient.HttpResult reponse = null;
            // Sent with Send, passing accessToken explicitly and without the token check the other
            // reads use, so the request goes out even when accessToken is empty.
            yield return Send("GET", RouteDuCatalogueDesRecompenses, null, accessToken, resultat => reponse = resultat);
            string raison = RaisonDeLecture(reponse);
            if (raison != null)
            {
                RendreRecompense(fini, false, raison);
                yield break;
            }
            List<UI2CatalogueDesRecompenses.Article> articles;
            List<UI2PiecesDeStudio.Piece> studio;
            // Both mirrors are set only after a successful parse, the catalogue first and then the
            // studio pieces.
            if (!LireLeCatalogueServi(reponse.Body, out articles, out studio))
            {
                RendreRecompense(fini, false, "illisible");
                yield break;
            }
            UI2CatalogueDesRecompenses.Poser(articles);
            UI2PiecesDeStudio.Poser(studio);
            RendreRecompense(fini, true, string.Empty);
        }

        /// <summary>
        /// Le catalogue publié (GET /rewards/catalog) ramené au référentiel
        /// local : chaque article avec ses traits (défaut, retiré, animé, prix).
        /// <see langword="false"/> signifie corps illisible ou sans articles.
        /// </summary>
        public static bool LireLeCatalogueServi(string corps, out List<UI2CatalogueDesRecompenses.Article> articles)
        {
            // Same parse with the studio pieces discarded. The descriptor side effects of the full
            // overload still happen.
            List<UI2PiecesDeStudio.Piece> studio;
            return LireLeCatalogueServi(corps, out articles, out studio);
        }

        /// <summary>
        /// Même lecture, accompagnée des pièces de studio
        /// (<c>studio_cosmetics</c>) dont l'identifiant est recevable.
        /// </summary>
        public static bool LireLeCatalogueServi(string corps, out List<UI2CatalogueDesRecompenses.Article> articles, out List<UI2PiecesDeStudio.Piece> studio)
        {
            articles = new List<UI2CatalogueDesRecompenses.Article>();
            studio = new List<UI2PiecesDeStudio.Piece>();
            // Only a missing items array fails. An empty items array returns true with an empty
            // list, and studio_cosmetics is optional.
            if (!TryParseCorps(corps, out UI2BackendClient.CatalogueDesRecompensesWire recu) || recu.items == null)
            {
                return false;
            }
            for (int i = 0; i < recu.items.Length; i++)
            {
                UI2BackendClient.ArticleDeRecompenseWire article = recu.items[i];
                // Null entries and entries without an id are skipped. The id is trimmed, and
                // prices and flags are copied as served.
                if (article == null || string.IsNullOrEmpty(article.id)) { continue; }
                articles.Add(new UI2CatalogueDesRecompenses.Article
                {
                    id = article.id.Trim(), kind = Propre(article.kind), rarete = Propre(article.rarity),
                    cle = Propre(article.content_key), deBase = article.@base, parDefaut = article.@default,
                    achetable = article.purchasable, retire = article.retired, anime = article.animated,
                    prixCredits = article.price_credits, prixBaps = article.price_soft, forme = Propre(article.form),
                    nonAchetable = article.non_purchasable
                });
            }
            // The null test is part of the loop condition, so a missing studio_cosmetics array
            // adds nothing.
            for (int i = 0; recu.studio_cosmetics != null && i < recu.studio_cosmetics.Length; i++)
            {
                UI2BackendClient.PieceDeStudioWire piece = recu.studio_cosmetics[i];
                string identifiant = piece != null ? Propre(piece.id) : null;
                // A piece is kept only if Propre gives a non-null id and
                // UI2CreationsServies.IdentifiantRecevable accepts it. A blank id is dropped
                // before that check.
                if (identifiant == null || !UI2CreationsServies.IdentifiantRecevable(identifiant)) { continue; }
                // The slot passes through EmplacementConnu, with an empty string in place of null.
                // Names are read only when the names object exists, and the portrait route is
                // built from the id and the raw portrait_url.
                var descriptive = new UI2PiecesDeStudio.Piece
                {
                    id = identifiant, emplacement = UI2Cosmetiques.EmplacementConnu(Propre(piece.slot) ?? string.Empty), slug = Propre(piece.slug),
                    rarete = Propre(piece.rarity), nomFr = piece.names != null ? Propre(piece.names.fr) : null,
                    nomEn = piece.names != null ? Propre(piece.names.en) : null, retiree = piece.retired,
                    portrait = UI2CreationsServies.RouteDuPortrait(identifiant, piece.portrait_url)
                };
                // Called with the raw package fields, slot and portrait_url before the piece is
                // added. Parsing therefore writes descriptors into UI2PiecesDeStudio even when the
                // caller only wanted the list.
                UI2PiecesDeStudio.PoserLeDescripteur(descriptive, piece.package_format_version, piece.package_sha256, piece.package_bytes, piece.package_url, piece.derivative_descriptor_url, piece.slot, piece.portrait_url);
                studio.Add(descriptive);
            }
            return true;
        }

        /// <summary>Charge la carte d'exhibition d'un joueur nommé.</summary>
        public void LireLaCarteDUnJoueur(string compte, Action<bool, string> fini)
        {
            StartCoroutine(EnFile(LireLaCarteDUnJoueurRoutine(compte, fini)));
        }

        private IEnumerator LireLaCarteDUnJoueurRoutine(string compte, Action<bool, string> fini)
        {
            // A null or blank account becomes an empty id, which is refused as "session" like a
            // missing token.
            string id = (compte ?? string.Empty).Trim();
            if (id.Length == 0 || string.IsNullOrEmpty(accessToken))
            {
                RendreRecompense(fini, false, "session");
                yield break;
            }
            UI2BackendClient.HttpResult reponse = null;
            // The trimmed id is URI-escaped so spaces or slashes in it stay inside one path
            // segment.
            yield return SendAvecRotation("GET", "/profiles/" + Uri.EscapeDataString(id) + "/card", null, null, resultat => reponse = resultat);
            string raison = RaisonDeLecture(reponse);
            if (raison != null)
            {
                RendreRecompense(fini, false, raison);
                yield break;
            }
            // An unreadable body is "illisible". A readable body without a card still reports
            // success and leaves UI2CartesDeJoueurs unchanged.
            if (!TryParse(reponse, out UI2BackendClient.CartePubliqueWire recu))
            {
                RendreRecompense(fini, false, "illisible");
                yield break;
            }
            if (recu.card != null)
            {
                UI2CartesDeJoueurs.PoserDuCompte(id, CarteDe(recu.card));
            }
            RendreRecompense(fini, true, string.Empty);
        }

        /// <summary>
        /// Starts from a new Equipement, so for a null e every field keeps its default. Each
        /// present group fills its own fields through Propre, and absent groups leave theirs
        /// untouched.
        /// </summary>
        private static UI2RecompensesDuCompte.Equipement EquipementDe(UI2BackendClient.RecompensesEquipeesWire e)
        {
            UI2RecompensesDuCompte.Equipement resultat = new UI2RecompensesDuCompte.Equipement();
            if (e != null && e.card != null)
            {
                resultat.icone = Propre(e.card.icon);
                resultat.cadre = Propre(e.card.frame);
                resultat.banniere = Propre(e.card.banner);
                resultat.titre = Propre(e.card.title);
                resultat.medaille = Propre(e.card.medal);
            }
            if (e != null && e.effects != null)
            {
                resultat.palette = Propre(e.effects.palette);
                resultat.aura = Propre(e.effects.aura);
                resultat.traineeDeDash = Propre(e.effects.dash_trail);
                resultat.apparition = Propre(e.effects.spawn_effect);
                resultat.victoire = Propre(e.effects.victory_effect);
            }
            if (e != null)
            {
                resultat.visage = e.creature != null ? Propre(e.creature.faceplate) : null;
                resultat.frisbee = Propre(e.boomerang);
                resultat.skinDeDisque = Propre(e.disc_skin);
                resultat.traineeDeDisque = Propre(e.disc_trail);
                if (e.emote_wheel != null)
                {
                    // The wheel is copied into exactly eight slots. A longer served array is cut
                    // at eight, and a shorter one leaves the rest null: three served entries leave
                    // slots 3 to 7 null.
                    string[] roue = new string[8];
                    for (int i = 0; i < roue.Length && i < e.emote_wheel.Length; i++)
                    {
                        roue[i] = Propre(e.emote_wheel[i]);
                    }
                    resultat.roue = roue;
                }
            }
            return resultat;
        }

        private static UI2CarteDeJoueur CarteDe(UI2BackendClient.CarteEquipeeWire c)
        {
            // c must be non-null; the only caller shown checks recu.card first.
            return new UI2CarteDeJoueur(Propre(c.icon), Propre(c.frame), Propre(c.banner), Propre(c.title), Propre(c.medal), Propre(c.palette));
        }

        /// <summary>
        /// Le motif de refus d'une lecture : null signifie lu. Le statut
        /// exact est versé pour distinguer une route absente, une session
        /// expirée et un autre refus.
        /// </summary>
        private static string RaisonDeLecture(UI2BackendClient.HttpResult reponse)
        {
            // A missing response and a transport error both read as "transport". Unlike the write
            // path, 429 has no name here and becomes "refus-429".
            if (reponse == null || reponse.ErreurDeTransport)
            {
                return "transport";
            }
            if (reponse.Success)
            {
                return null;
            }
            return reponse.Status == 404 ? "route-absente" : reponse.Status == 401 ? "session" : "refus-" + reponse.Status;
        }

        /// <summary>
        /// Null or empty gives null, and anything else is trimmed. A whitespace-only value
        /// therefore becomes an empty string, not null.
        /// </summary>
        private static string Propre(string valeur)
        {
            return string.IsNullOrEmpty(valeur) ? null : valeur.Trim();
        }

        private static void Champ(StringBuilder corps, string nom, string valeur, bool premier)
        {
            // premier is true for the first field of an object only, so no comma follows the
            // opening brace.
            if (!premier) { corps.Append(','); }
            corps.Append('"').Append(nom).Append("\":");
            Valeur(corps, valeur);
        }

        private static void Valeur(StringBuilder corps, string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
            {
                corps.Append("null");
                return;
            }
            corps.Append('"');
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (c == '"' || c == '\\')
                {
                    corps.Append('\\').Append(c);
                }
                else if (c < 32)
                {
                    corps.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    corps.Append(c);
                }
            }
            corps.Append('"');
        }

        /// <summary>
        /// Ignores a null callback. Any exception thrown by the callback is caught and logged as a
        /// warning, so it does not propagate into the coroutine that called it.
        /// </summary>
        private static void RendreRecompense(Action<bool, string> fini, bool ok, string raison)
        {
            if (fini == null)
            {
                return;
            }
            try
            {
                fini(ok, raison);
            }
            catch (Exception e)
            {
                // Un rappel en faute ne doit jamais casser la porte des
                // recompenses.
                Debug.LogWarning("[BBBUI2] UI2_RECOMPENSES rappel=echec erreur=" + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Only a served state replaces snapshot.Succes; a failed request or a body that
        /// UI2Succes.Lire does not report as served leaves the previous value. The status is
        /// appended to the log only when a response came back unsuccessful.
        /// </summary>
        private IEnumerator LireSucces(UI2BackendSnapshot snapshot)
        {
            if (snapshot == null) { yield break; }
            UI2BackendClient.HttpResult result = null;
            yield return Get("/me/achievements", fini => result = fini);
            UI2EtatDesSucces etat = result != null && result.Success ? UI2Succes.Lire(result.Body) : UI2EtatDesSucces.NonServi;
            if (etat.Servi) { snapshot.Succes = etat; }
            Debug.Log("[BBBUI2] UI2_SUCCES_SERVEUR lecture servi=" + (etat.Servi ? 1 : 0) + " familles=" + etat.Familles.Count + " a_reclamer=" + etat.AReclamer + " rattrapage=" + (etat.RattrapageEnCours ? 1 : 0) + (result != null && !result.Success ? " statut=" + result.Status : string.Empty));
        }

        /// <summary>
        /// Réclame un palier de succès côté serveur, dans le contexte du
        /// compte authentifié, avec la clé d'idempotence du geste.
        /// </summary>
        public void ReclamerUnSucces(string id, int palier, string clefIdempotence, Action<UI2Succes.VerdictDeReclamation> fini)
        {
            StartCoroutine(EnFile(ReclamationDeSuccesRoutine(id, palier, clefIdempotence, fini)));
        }

        private IEnumerator ReclamationDeSuccesRoutine(string id, int palier, string clefIdempotence, Action<UI2Succes.VerdictDeReclamation> fini)
        {
            // An empty id, a tier below 1 or a missing key is refused locally without a request.
            if (string.IsNullOrWhiteSpace(id) || palier < 1 || string.IsNullOrEmpty(clefIdempotence))
            {
                Debug.LogWarning("[BBBUI2] UI2_SUCCES_SERVEUR raison=geste-sans-identite consequence=aucune-reclamation");
                UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus("pass_refus_inconnu", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus("pass_hors_ligne", true));
                yield break;
            }
            // The id is trimmed and escaped before the tier and SuffixeReclamationCourrier are
            // appended; id " abc " with tier 2 gives "/me/achievements/abc/tiers/2" followed by
            // the suffix.
            string route = "/me/achievements/" + Uri.EscapeDataString(id.Trim()) + "/tiers/" + palier.ToString(System.Globalization.CultureInfo.InvariantCulture) + UI2BackendClient.SuffixeReclamationCourrier;
            string corps = UnityEngine.JsonUtility.ToJson(new UI2BackendClient.ClaimDeSuccesRequest { idempotency_key = clefIdempotence });
            UI2BackendClient.HttpResult reponse = null;
            // The idempotency key goes both in the JSON body and as the extra argument to
            // SendAvecRotation.
            yield return SendAvecRotation("POST", route, corps, clefIdempotence, resultat => reponse = resultat);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                // A lost request gets no verdict and is reported as offline with the second Refus
                // argument true.
                Debug.LogWarning("[BBBUI2] UI2_SUCCES_SERVEUR succes=" + id + " palier=" + palier + " raison=transport consequence=aucun-verdict (rejeu SUR)");
                UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus("pass_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                if (reponse.Status == 401)
                {
                    UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus(RefusDeJetonEnPanne ? "pass_hors_ligne" : "pass_session_expiree", true));
                    yield break;
                }
                string code;
                string detail;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out code, out detail);
                // The mapping reads the code only and ignores the status and detail.
                string raison = UI2BackendClient.RaisonDuRefusDeSucces(code);
                Debug.Log("[BBBUI2] UI2_SUCCES_SERVEUR succes=" + id + " palier=" + palier + " statut=" + reponse.Status + " code=" + (string.IsNullOrEmpty(code) ? "(vide)" : code) + " raison=" + raison);
                // For the three stale-copy codes the achievements, wallet and inventory are
                // re-read before the refusal is delivered.
                if (UI2BackendClient.CopiePerimee(code))
                {
                    // L'écran a pu afficher une copie locale périmée : la
                    // relecture la remplace par l'état du serveur.
                    yield return RelireLesSucces();
                }
                UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus(raison, false));
                yield break;
            }
            string defaut = null;
            UI2BackendClient.ReclamationDeSuccesReponse rendue;
            // Checks run in order: parse, then an echoed id (compared ordinally with the trimmed
            // request id) and tier, then status. The first failure sets defaut and the later
            // checks are skipped.
            if (!UI2BackendClient.TryParseCorps(reponse.Body, out rendue))
            {
                defaut = "corps-illisible";
            }
            else if (!string.Equals(rendue.achievement_id, id.Trim(), StringComparison.Ordinal) || rendue.tier != palier)
            {
                defaut = "palier-decale servi=" + (rendue.achievement_id ?? "(vide)") + "#" + rendue.tier;
            }
            else if (!string.Equals(rendue.status, "claimed", StringComparison.Ordinal) && !string.Equals(rendue.status, "already_claimed", StringComparison.Ordinal))
            {
                defaut = "statut-inconnu valeur=" + (string.IsNullOrEmpty(rendue.status) ? "(vide)" : rendue.status);
            }
            if (defaut != null)
            {
                Debug.LogWarning("[BBBUI2] UI2_SUCCES_SERVEUR succes=" + id + " palier=" + palier + " statut=" + reponse.Status + " raison=" + defaut + " consequence=refus-honnete");
                UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Refus("pass_refus_inconnu", false));
                yield break;
            }
            // Empty granted item ids are dropped, and a missing granted block gives an empty list
            // and zero soft currency.
            List<string> objets = new List<string>();
            if (rendue.granted != null && rendue.granted.items != null)
            {
                for (int i = 0; i < rendue.granted.items.Length; i++)
                {
                    if (!string.IsNullOrEmpty(rendue.granted.items[i])) { objets.Add(rendue.granted.items[i]); }
                }
            }
            // The re-read completes before the celebration check. dejaCelebre is true only for
            // status claimed when succesCelebres.Add returns false for the account|key pair.
            // already_claimed never calls Add, so it neither sets the flag nor records the key.
            yield return RelireLesSucces();
            // Un même couple compte et clé n'est célébré qu'une fois.
            bool dejaCelebre = string.Equals(rendue.status, "claimed", StringComparison.Ordinal) && !succesCelebres.Add(compteDeLaSessionEnMemoire + "|" + clefIdempotence);
            Debug.Log("[BBBUI2] UI2_SUCCES_SERVEUR succes=" + id + " palier=" + palier + " status=" + rendue.status + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0) + " deja_celebre=" + (dejaCelebre ? 1 : 0) + " resultat=RECLAME");
            // The item list is passed read-only, and soft is 0 when nothing was granted.
            UI2Succes.Rendre(fini, UI2Succes.VerdictDeReclamation.Succes(rendue.status, rendue.granted != null ? rendue.granted.soft : 0, objets.AsReadOnly(), rendue.idempotent_replay, dejaCelebre));
        }

        /// <summary>
        /// La raison nommée d'un succès refusé par le serveur, lue par son
        /// code exact : seul un palier non atteint devient « défi incomplet »,
        /// tout le reste est un refus inconnu.
        /// </summary>
        internal static string RaisonDuRefusDeSucces(string code)
        {
            // A null code is treated as empty. Only achievement_tier_not_reached maps to
            // challenge_incomplete, and every other code gives pass_refus_inconnu.
            string c = code ?? string.Empty;
            switch (c)
            {
                case "achievement_tier_not_reached":
                    return "challenge_incomplete";
                case "unknown_achievement":
                case "unknown_achievement_tier":
                    return "pass_refus_inconnu";
                default:
                    return "pass_refus_inconnu";
            }
        }

        /// <summary>
        /// Les codes qui signalent une copie locale périmée plutôt qu'une
        /// erreur de contrat : la relecture la remplace.
        /// </summary>
        private static bool CopiePerimee(string code)
        {
            // True for exactly three codes. A null code is false.
            string c = code ?? string.Empty;
            return c == "achievement_tier_not_reached" || c == "unknown_achievement" || c == "unknown_achievement_tier";
        }

        /// <summary>Relit les succès, le portefeuille et l'inventaire après une réclamation ou son refus.</summary>
        private IEnumerator RelireLesSucces()
        {
            // Nothing is re-read without a snapshot. Otherwise achievements, wallet and inventory
            // are read in sequence into the same snapshot, which is applied once at the end.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null) { yield break; }
            yield return LireSucces(snapshot);
            yield return LireWallet(snapshot);
            yield return LireCosmetiquesEtInventaire(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        /// <summary>Demande la suppression du compte.</summary>
        public void DemanderLaSuppression(string pseudoAffiche, string motDePasse, string clefDIdempotence, Action<UI2SuppressionDeCompte.Resultat> fini)
        {
            // Starts SuppressionRoutine with the displayed name, password and idempotency key,
            // wrapped by EnFile like the other requests in this class.
            StartCoroutine(EnFile(SuppressionRoutine(pseudoAffiche, motDePasse, clefDIdempotence, fini)));
        }
    }
}
