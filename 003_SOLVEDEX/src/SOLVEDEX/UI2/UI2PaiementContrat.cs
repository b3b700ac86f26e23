using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SOLVEDEX.MiseAJour;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La façade paiement (§10) : les formes, les étiquettes, les décisions et les règles du panneau —
    /// sans Unity, sans mémoire, sans écran. Le panneau (`UI2Paiement`) ne fait qu'exécuter ce qui est
    /// écrit ici.
    ///
    /// Rien ici n'invente un montant, une adresse ni un terme : la boutique affiche le prix et le
    /// crédit de l'offre (§6.1) et l'adresse de paiement telles que l'API les donne.
    /// </summary>
    public static class UI2PaiementContrat
    {
        // ------------------------------------------------------------------ les routes (§5)

        public const string RouteOffres = "/payments/offers";
        public const string RouteCommandes = "/payments/orders";
        public const string RouteHistorique = "/me/payments/orders";
        public const string RouteDocuments = "/me/payments/documents";

        // ------------------------------------------------------------------ les codes (§7)

        public const string CodePaiementsFermes = "payments_disabled";
        public const string CodePlateformeFermee = "payments_unavailable_on_platform";
        public const string CodeMiseAJourRequise = "payments_client_upgrade_required";
        public const string CodeCompteRequis = "account_required";
        public const string CodeCompteBanni = "account_banned";
        public const string CodeCompteSuspendu = "account_suspended";
        public const string CodeSuppressionEnCours = "account_deletion_pending";
        public const string CodePaiementsBloques = "payments_blocked";
        public const string CodeAdresseVerifieeRequise = "payments_verified_email_required";
        public const string CodeCleInvalide = "invalid_idempotency_key";
        public const string CodeRenonciationRequise = "withdrawal_waiver_required";
        public const string CodeRenonciationPerimee = "withdrawal_waiver_outdated";
        public const string CodeArticleInconnu = "payment_sku_unknown";
        public const string CodeDepartInegible = "starter_offer_ineligible";
        public const string CodeCleReutilisee = "idempotency_key_reused";
        public const string CodeTropDeCommandes = "payment_orders_rate_limited";
        public const string CodeTropEnAttente = "payment_orders_pending_limit";
        public const string CodeFournisseurMuet = "payment_provider_unavailable";
        public const string CodeCommandeIntrouvable = "payment_order_not_found";
        public const string CodeCibleRefusee = "client_target_invalid";
        public const string CodeAgeRequis = "age_attestation_required";
        public const string CodeAgePerime = "age_attestation_outdated";
        public const string CodeCgvPerimees = "terms_of_sale_outdated";
        public const string CodeDocumentIntrouvable = "payment_document_not_found";

        // ------------------------------------------------------------------ les termes affichables

        public const string RaisonReseau = "paiement_reseau";
        public const string RaisonSession = "paiement_session";
        public const string RaisonIllisible = "paiement_reponse_illisible";
        public const string RaisonCreationIllisible = "paiement_creation_illisible";
        public const string RaisonSessionChangeeAvantEnvoi = "paiement_session_changee_avant_envoi";
        /// <summary>La session a changé pendant l'échange : ce n'est pas une session tombée.</summary>
        public const string RaisonSessionChangee = "paiement_session_changee";

        // ------------------------------------------------------------------ constantes

        /// <summary>La valeur de `kind` d'un pack de crédits (§6.1).</summary>
        public const string KindPack = "credit_pack";
        /// <summary>La valeur de `kind` de l'offre de départ (§6.3).</summary>
        public const string KindDepart = "starter_offer";
        /// <summary>Le SKU de l'offre de départ (§6.3).</summary>
        public const string SkuDepart = "starter_offer";
        /// <summary>
        /// Le prix, en centimes, du pack mis en avant quand il ne manque aucun crédit (`RangLePlusUtile`).
        /// </summary>
        public const int PrixDuPackParDefaut = 999;

        /// <summary>
        /// Le nombre maximal de relectures d'une commande en attente (`RelectureContinue`).
        /// </summary>
        public const int RelecturesMaximum = 120;

        /// <summary>
        /// Le calendrier des relectures d'une commande : le délai, en secondes, avant chaque relecture ;
        /// au-delà du tableau, le dernier délai se répète (`DelaiDeRelecture`).
        /// </summary>
        public static readonly double[] DelaisDeRelecture =
        {
          4.0,
          4.0,
          5.0,
          6.0,
          8.0,
          10.0,
          15.0,
          20.0,
          30.0,
        };

        /// <summary>
        /// Le TTL de repli quand la réponse du serveur ne le dit pas (`order_ttl_seconds`, §6.1).
        /// </summary>
        public const int TtlParDefautSecondes = 1800;

        /// <summary>
        /// La marge accordée après l'échéance d'une commande avant que la relecture s'arrête.
        /// </summary>
        public const int MargeApresEcheanceSecondes = 120;

        // ------------------------------------------------------------------ la session

        /// <summary>
        /// Une réponse « session changée » si la session courante n'est plus celle de la demande, rien sinon.
        /// </summary>
        public static UI2PaiementContrat.Reponse InterruptionDeSession(long demandee, long courante, bool envoyee)
        {
            // Returns a flagged answer only when the two sessions differ. `envoyee` records
            // whether the request had already left, so the caller can tell it apart from a change
            // before sending.
            if (demandee != courante)
            {
                Reponse reponse = new Reponse();
                reponse.sessionChangee = true;
                reponse.envoyee = envoyee;
                return reponse;
            }
            // Null means "no interruption", not an empty response.
            return null;
        }

        // ------------------------------------------------------------------ la lecture des offres (§6.1, §6.3)

        /// <summary>
        /// Lit la liste des offres (§6.1). Vrai seulement pour un corps complet — la renonciation d'abord :
        /// sans le texte qui la décrit ni sa version, il n'y a pas de renonciation à recueillir, et la
        /// boutique ne l'improvise jamais. Une offre sans prix positif n'entre pas. L'offre de départ est
        /// l'objet `starter_offer` voisin (§6.3), lu à part.
        /// </summary>
        public static bool LireOffres(string corps, out Offres offres)
        {
            offres = null;
            SolvedexValeurJson racine;
            if (!Objet(corps, out racine))
            {
                return false;
            }
            Offres o = new Offres();
            // No currency, or a non-string currency, falls back to "EUR".
            o.devise = Texte(racine, "currency") ?? "EUR";
            o.ttc = Booleen(racine, "tax_included");
            o.ttlSecondes = Entier(racine, "order_ttl_seconds");
            // A negative debt is clamped to 0.
            o.detteDeCredits = Math.Max(0, Entier(racine, "premium_debt_credits"));
            SolvedexValeurJson renonciation = racine.Membre("withdrawal_waiver");
            // No waiver object means the whole offer list is rejected, even if the packs are
            // readable.
            if (renonciation == null || renonciation.Genre != SolvedexGenreJson.Objet)
            {
                return false;
            }
            o.renonciationVersion = Texte(renonciation, "version");
            o.renonciationTexte = Texte(renonciation, "text");
            // The waiver needs both a version and a text; an empty string counts as missing.
            if (string.IsNullOrEmpty(o.renonciationVersion) || string.IsNullOrEmpty(o.renonciationTexte))
            {
                return false;
            }
            // Le taux d'affichage (§6.1) — hypothèses déclarées, JAMAIS un prix réel.
            o.taux = LireLeTaux(racine);
            // L'attestation d'âge (§6.1) et les CGV. Absente ou incomplète : le bloc reste vide.
            SolvedexValeurJson age = racine.Membre("age_attestation");
            if (age != null && age.Genre == SolvedexGenreJson.Objet)
            {
                o.ageVersion = Texte(age, "version");
                o.ageTexte = Texte(age, "text");
                o.ageRequis = Booleen(age, "required");
                // If either the age version or the age text is missing, both are cleared.
                // `ageRequis` keeps whatever was read.
                if (string.IsNullOrEmpty(o.ageVersion) || string.IsNullOrEmpty(o.ageTexte))
                {
                    o.ageVersion = null;
                    o.ageTexte = null;
                }
            }
            SolvedexValeurJson cgv = racine.Membre("terms_of_sale");
            if (cgv != null && cgv.Genre == SolvedexGenreJson.Objet)
            {
                o.cgvVersion = Texte(cgv, "version");
                o.cgvUrl = Texte(cgv, "url");
            }
            // L'achat autorisé + la raison fermée de son blocage (§6.1).
            SolvedexValeurJson achat = racine.Membre("purchase");
            // A missing `purchase` object means purchase is not allowed.
            o.achatPermis = achat != null && Booleen(achat, "allowed");
            o.raisonDeBlocage = achat != null ? Texte(achat, "blocked_reason") : null;
            // A closed purchase always carries a reason: the "unreadable" reason stands in when
            // the server gave none.
            if (!o.achatPermis && string.IsNullOrEmpty(o.raisonDeBlocage))
            {
                o.raisonDeBlocage = RaisonIllisible;
            }
            SolvedexValeurJson packs = racine.Membre("credit_packs");
            if (packs == null || packs.Genre != SolvedexGenreJson.Tableau)
            {
                // Missing `credit_packs`, or a non-array value, rejects the whole list. An array
                // whose entries are all unreadable still succeeds with no packs.
                return false;
            }
            for (int i = 0; i < packs.Elements.Count; i++)
            {
                Offre offre = LireOffre(packs.Elements[i], false);
                if (offre != null)
                {
                    o.packs.Add(offre);
                }
            }
            SolvedexValeurJson depart = racine.Membre("starter_offer");
            if (depart != null && depart.Genre == SolvedexGenreJson.Objet)
            {
                // An unreadable starter offer leaves `depart` null; the list is still accepted.
                o.depart = LireOffre(depart, true);
            }
            offres = o;
            return true;
        }

        /// <summary>
        /// Une offre lisible ou rien. Le prix est un OBJET (§6.1) : `amount_cents` entier, et la devise
        /// est celle de sa paire. Une offre sans identifiant, sans prix positif ou sans crédits n'est pas
        /// affichable. L'offre de départ (§6.3) porte en plus son éligibilité et son affichage.
        /// </summary>
        private static Offre LireOffre(SolvedexValeurJson objet, bool depart)
        {
            if (objet == null || objet.Genre != SolvedexGenreJson.Objet)
            {
                return null;
            }
            Offre offre = new Offre();
            offre.sku = Texte(objet, "sku");
            offre.kind = Texte(objet, "kind");
            offre.offreDeDepart = depart;
            SolvedexValeurJson prix = objet.Membre("price");
            SolvedexValeurJson credits = objet.Membre("credits");
            // `price` and `credits` only need to be present here. A value of the wrong type reads
            // as 0 below, and the offer is then dropped by the positive-amount check.
            if (string.IsNullOrEmpty(offre.sku) || prix == null || credits == null)
            {
                return null;
            }
            offre.centimes = Entier(prix, "amount_cents");
            offre.devise = Texte(prix, "currency") ?? "EUR";
            offre.creditsDeBase = Entier(credits, "base");
            offre.creditsBonus = Entier(credits, "bonus");
            offre.creditsTotal = Entier(credits, "total");
            // Only the price and the total are checked. Base and bonus may be 0 or negative.
            if (offre.centimes <= 0 || offre.creditsTotal <= 0)
            {
                return null;
            }
            if (depart)
            {
                // A missing or non-boolean `eligible` reads as false. This overrides the class
                // default of true.
                offre.eligible = Booleen(objet, "eligible");
                offre.raisons = Textes(objet, "reasons");
                SolvedexValeurJson affichage = objet.Membre("display");
                // A missing `display` object hides the starter offer, because `affichageActif`
                // becomes false.
                offre.affichageActif = affichage != null && Booleen(affichage, "active");
                offre.affichageExpireLe = affichage != null ? Date(affichage, "expires_at") : null;
            }
            return offre;
        }

        // ------------------------------------------------------------------ la lecture des commandes (§6.2)

        /// <summary>Lit une commande (§6.2). Faux si l'identifiant ou l'état manque. Un état INCONNU reste
        /// lisible : il devient `Inconnu`.</summary>
        public static bool LireCommande(string corps, out UI2PaiementContrat.Commande commande)
        {
            commande = null;
            SolvedexValeurJson racine;
            // `LireCommande` runs only when the body parses to a JSON object.
            return Objet(corps, out racine) && LireCommande(racine, out commande);
        }

        private static bool LireCommande(SolvedexValeurJson objet, out UI2PaiementContrat.Commande commande)
        {
            commande = null;
            if (objet == null || objet.Genre != SolvedexGenreJson.Objet)
            {
                return false;
            }
            Commande c = new Commande();
            c.id = Texte(objet, "order_id");
            c.sku = Texte(objet, "sku");
            c.kind = Texte(objet, "kind");
            c.etatBrut = Texte(objet, "state");
            c.adresseDePaiement = Texte(objet, "checkout_url");
            c.creeeLe = Date(objet, "created_at");
            c.expireLe = Date(objet, "expires_at");
            c.payeeLe = Date(objet, "paid_at");
            c.fermeeLe = Date(objet, "closed_at");
            // Dates and URL are read before this check, but the order is dropped when it has no id
            // or no state.
            if (string.IsNullOrEmpty(c.id) || string.IsNullOrEmpty(c.etatBrut))
            {
                return false;
            }
            // An unrecognised state still yields an order, marked `Inconnu`.
            c.etat = Etat(c.etatBrut);
            SolvedexValeurJson prix = objet.Membre("price");
            // With no price, `centimes` stays 0 and `devise` stays null.
            if (prix != null)
            {
                c.centimes = Entier(prix, "amount_cents");
                c.devise = Texte(prix, "currency") ?? "EUR";
            }
            SolvedexValeurJson credits = objet.Membre("credits");
            if (credits != null)
            {
                c.creditsDeBase = Entier(credits, "base");
                c.creditsBonus = Entier(credits, "bonus");
                c.creditsTotal = Entier(credits, "total");
            }
            SolvedexValeurJson reprise = objet.Membre("reversal");
            if (reprise != null && reprise.Genre == SolvedexGenreJson.Objet)
            {
                c.reprise = new Reprise();
                c.reprise.kind = Texte(reprise, "kind");
                c.reprise.le = Date(reprise, "at");
                // Les deux nombres de la reprise (§6.2) : la boutique les montre,
                // elle n'en tire aucun montant d'argent.
                c.reprise.creditsRepris = Math.Max(0, Entier(reprise, "credits_reclaimed"));
                // Both counts are clamped to 0 or more.
                c.reprise.creditsDus = Math.Max(0, Entier(reprise, "credits_owed"));
            }
            commande = c;
            return true;
        }

        // ------------------------------------------------------------------ la lecture de la création (§6.2)

        /// <summary>Lit la réponse de création : la commande, la marque de rejeu, la marque de reprise. Le
        /// `checkout_url` absent est permis.</summary>
        public static bool LireCreation(string corps, out UI2PaiementContrat.Creation creation)
        {
            creation = null;
            SolvedexValeurJson racine;
            UI2PaiementContrat.Commande commande;
            // The order is read from the nested `order` member, not from the root.
            if (!Objet(corps, out racine) || !LireCommande(racine.Membre("order"), out commande))
            {
                return false;
            }
            creation = new UI2PaiementContrat.Creation();
            creation.commande = commande;
            // Missing flags read as false.
            creation.rejeu = Booleen(racine, "idempotent_replay");
            creation.reprise = Booleen(racine, "resumed");
            return true;
        }

        // ------------------------------------------------------------------ la lecture de l'historique (§6.2)

        /// <summary>Lit une page de l'historique : les commandes lisibles, et la clé de page suivante
        /// quand il y en a (absente sur la dernière page). Une commande illisible est rejetée pour elle
        /// seulement — la boutique affiche les autres.</summary>
        public static bool LireHistorique(string corps, out UI2PaiementContrat.PageDHistorique page)
        {
            page = null;
            SolvedexValeurJson racine;
            if (!Objet(corps, out racine))
            {
                return false;
            }
            SolvedexValeurJson commandes = racine.Membre("orders");
            if (commandes == null || commandes.Genre != SolvedexGenreJson.Tableau)
            {
                return false;
            }
            PageDHistorique p = new PageDHistorique();
            // Null on the last page, or when the member is not a string.
            p.suivant = Texte(racine, "next_before");
            for (int i = 0; i < commandes.Elements.Count; i++)
            {
                Commande commande;
                // An unreadable entry is skipped; the page still succeeds, and can be empty.
                if (LireCommande(commandes.Elements[i], out commande))
                {
                    p.commandes.Add(commande);
                }
            }
            page = p;
            return true;
        }

        // ------------------------------------------------------------------ la lecture des pourquoi (§7)

        /// <summary>Lit le corps d'une réponse d'endpoint (§7) en un `Refus` prêt à l'emploi. Un corps
        /// illisible donne un `code` vide — la décision retombe alors sur un terme générique honnête, et
        /// le texte libre des validateurs n'est jamais lu.</summary>
        public static UI2PaiementContrat.Refus LireRefus(long statut, string corps)
        {
            Refus refus = new Refus();
            refus.statut = statut;
            // The code starts empty, so an unreadable body or a missing `detail` yields an empty
            // code, never null.
            refus.code = string.Empty;
            SolvedexValeurJson racine;
            if (!Objet(corps, out racine))
            {
                return refus;
            }
            SolvedexValeurJson detail = racine.Membre("detail");
            if (detail == null || detail.Genre != SolvedexGenreJson.Objet)
            {
                return refus;
            }
            // Only the machine code is read; a non-string code also becomes empty.
            refus.code = Texte(detail, "reason_code") ?? string.Empty;
            refus.versionCourante = Texte(detail, "current_version");
            // A negative wait is clamped to 0. `limite` is not clamped.
            refus.reessayerDansSecondes = Math.Max(0, Entier(detail, "retry_after_seconds"));
            refus.limite = Entier(detail, "limit");
            refus.commande = Texte(detail, "order_id");
            refus.minimumCoquille = Texte(detail, "minimum_shell_id");
            refus.jusqua = Texte(detail, "until");
            refus.raisons = Textes(detail, "reasons");
            return refus;
        }

        // ------------------------------------------------------------------ l'état (§6.2)

        /// <summary>L'état en terme fermé. Une valeur inconnue donne `Inconnu` : un état non compris ne se
        /// peint pas comme un état connu.</summary>
        public static UI2PaiementContrat.EtatDeCommande Etat(string brut)
        {
            // Matching is exact and case-sensitive: "PAID" gives `Inconnu`.
            switch (brut)
            {
                case "pending":
                    return UI2PaiementContrat.EtatDeCommande.EnAttente;
                case "paid":
                    return UI2PaiementContrat.EtatDeCommande.Payee;
                case "expired":
                    return UI2PaiementContrat.EtatDeCommande.Expiree;
                case "cancelled":
                    return UI2PaiementContrat.EtatDeCommande.Annulee;
                case "refunded":
                    return UI2PaiementContrat.EtatDeCommande.Remboursee;
                case "charged_back":
                    return UI2PaiementContrat.EtatDeCommande.Contestee;
                default:
                    return UI2PaiementContrat.EtatDeCommande.Inconnu;
            }
        }

        // ------------------------------------------------------------------ la décision d'ouverture (§7.1)

        /// <summary>
        /// Décide ce que la boutique montre contre la réponse de `/payments/offers` (§7.1) : ouverte sur
        /// une lecture lisible, fermée sur toute autre issue — session changée, transport perdu, corps
        /// illisible, 401 (la session tombée), puis le code du refus.
        /// </summary>
        public static UI2PaiementContrat.Porte JugerLesOffres(
            UI2PaiementContrat.Reponse reponse, out UI2PaiementContrat.Offres offres, out string raison)
        {
            offres = null;
            raison = string.Empty;
            // A session change is tested before anything else. A changed session is not a dropped
            // one, so it must not map to the 401 message.
            if (reponse != null && reponse.sessionChangee)
            {
                // La session a changé pendant l'échange : pas un motif de déconnexion.
                raison = RaisonSessionChangee;
                return UI2PaiementContrat.Porte.Fermee;
            }
            // A null response is treated like a lost connection.
            if (reponse == null || reponse.transportPerdu)
            {
                raison = RaisonReseau;
                return UI2PaiementContrat.Porte.Fermee;
            }
            if (reponse.Reussie)
            {
                // Success alone does not open the shop: a 2xx body that `LireOffres` rejects
                // closes it with the "unreadable" reason.
                if (LireOffres(reponse.corps, out offres))
                {
                    return UI2PaiementContrat.Porte.Ouverte;
                }
                raison = RaisonIllisible;
                return UI2PaiementContrat.Porte.Fermee;
            }
            // 401 is handled before the refusal body is read, so a dropped session always shows
            // the session message whatever the body says.
            if (reponse.statut == 401L)
            {
                raison = RaisonSession;
                return UI2PaiementContrat.Porte.Fermee;
            }
            UI2PaiementContrat.Refus refus = LireRefus(reponse.statut, reponse.corps);
            // A refusal with no readable code is shown as "payments disabled". `raison` is never
            // left empty on this path.
            raison = string.IsNullOrEmpty(refus.code) ? CodePaiementsFermes : refus.code;
            return UI2PaiementContrat.Porte.Fermee;
        }

        public static bool BloqueLesAchatsDuCompte(string code)
        {
            // Account-level blocks, as opposed to platform, version or rate refusals. Other codes
            // return false.
            return code == CodeCompteRequis || code == CodeCompteBanni
                                            || code == CodeCompteSuspendu || code == CodeSuppressionEnCours
                                            || code == CodeAdresseVerifieeRequise
                                            || code == CodePaiementsBloques;
        }

        // ------------------------------------------------------------------ les étiquettes

        /// <summary>
        /// La clé de texte d'une raison de fermeture ou d'un code de refus ; un code sans terme propre
        /// retombe sur le refus générique, jamais sur la clé brute.
        /// </summary>
        public static string TermeDeRaison(string code)
        {
            // The internal reasons share this switch with the server codes. Their values must
            // never equal a server code.
            switch (code)
            {
                case CodePaiementsFermes:
                    return "ui2_paiement_ferme";
                case CodePlateformeFermee:
                case CodeCibleRefusee:
                    return "ui2_paiement_plateforme";
                case CodeMiseAJourRequise:
                    return "ui2_paiement_mise_a_jour";
                case CodeCompteRequis:
                    return "ui2_paiement_invite";
                case CodeAdresseVerifieeRequise:
                    return "ui2_paiement_adresse_verifiee";
                case CodePaiementsBloques:
                    return "ui2_paiement_bloque";
                case CodeCompteBanni:
                case CodeCompteSuspendu:
                case CodeSuppressionEnCours:
                    return "ui2_paiement_compte_indisponible";
                case CodeTropDeCommandes:
                case CodeTropEnAttente:
                    return "ui2_paiement_trop";
                case CodeFournisseurMuet:
                    return "ui2_paiement_fournisseur_muet";
                case CodeRenonciationPerimee:
                case CodeRenonciationRequise:
                    return "ui2_paiement_renonciation_changee";
                case CodeAgePerime:
                case CodeAgeRequis:
                case CodeCgvPerimees:
                    return "ui2_paiement_textes_changes";
                case CodeDepartInegible:
                    return "ui2_paiement_depart_inegible";
                case CodeArticleInconnu:
                    return "ui2_paiement_article_inconnu";
                case CodeCommandeIntrouvable:
                    return "ui2_paiement_commande_introuvable";
                case RaisonReseau:
                    return "ui2_paiement_reseau";
                case RaisonSession:
                    return "ui2_paiement_session";
                case RaisonCreationIllisible:
                    return "ui2_paiement_creation_illisible";
                case RaisonSessionChangeeAvantEnvoi:
                    return "ui2_paiement_session_changee_avant_envoi";
                case RaisonSessionChangee:
                    return "ui2_paiement_session_changee";
                // Any unlisted code, the empty string included, gets the generic refusal key.
                default:
                    return "ui2_paiement_refus_generique";
            }
        }

        /// <summary>La clé de texte de l'état d'une commande.</summary>
        public static string TermeDEtat(UI2PaiementContrat.EtatDeCommande etat)
        {
            switch (etat)
            {
                case UI2PaiementContrat.EtatDeCommande.EnAttente:
                    return "ui2_paiement_etat_attente";
                case UI2PaiementContrat.EtatDeCommande.Payee:
                    return "ui2_paiement_etat_payee";
                case UI2PaiementContrat.EtatDeCommande.Expiree:
                    return "ui2_paiement_etat_expiree";
                case UI2PaiementContrat.EtatDeCommande.Annulee:
                    return "ui2_paiement_etat_annulee";
                case UI2PaiementContrat.EtatDeCommande.Remboursee:
                    return "ui2_paiement_etat_remboursee";
                case UI2PaiementContrat.EtatDeCommande.Contestee:
                    return "ui2_paiement_etat_contestee";
                default:
                    return "ui2_paiement_etat_inconnu";
            }
        }

        /// <summary>Vrai pour l'état qui permet de dire que rien n'a été débité.</summary>
        public static bool DitRienDebite(UI2PaiementContrat.EtatDeCommande etat)
        {
            // Only a cancelled order says nothing was charged. Expired and unknown orders do not.
            return etat == UI2PaiementContrat.EtatDeCommande.Annulee;
        }

        /// <summary>Le nombre d'un prix en centimes, virgule ou point selon la langue ; un tiret sans prix.</summary>
        public static string NombreDuPrix(int centimes, bool francais)
        {
            // Zero or a negative amount shows a dash rather than "0,00".
            if (centimes <= 0)
            {
                return "—";
            }
            // Integer division splits euros from cents. 999 gives "9,99" in French and "9.99"
            // otherwise. 1205 gives "12,05", because the cents are always two digits.
            string unites = (centimes / 100).ToString(CultureInfo.InvariantCulture);
            string reste = (centimes % 100).ToString("00", CultureInfo.InvariantCulture);
            return unites + (francais ? "," : ".") + reste;
        }

        /// <summary>Le bonus en pour cent des crédits de base, arrondi ; zéro sans base ni bonus.</summary>
        public static int PartDuBonus(int creditsDeBase, int creditsBonus)
        {
            // No base, or no bonus, means no percentage. This also avoids a division by zero.
            if (creditsDeBase <= 0 || creditsBonus <= 0)
            {
                return 0;
            }
            // Rounds half away from zero. Base 1000 and bonus 125 give 12.5, shown as 13. Base 300
            // and bonus 100 give 33.
            return (int)Math.Round(creditsBonus * 100d / creditsDeBase, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Le rang de l'offre à mettre en avant. S'il manque des crédits : la plus petite offre qui couvre
        /// le manque, sinon la plus grande. Sinon : le pack au prix par défaut, puis le premier pack,
        /// puis la première offre. -1 sans offre.
        /// </summary>
        public static int RangLePlusUtile(IList<UI2PaiementContrat.Offre> montrees, int manque)
        {
            // -1 tells the caller there is nothing to highlight. Callers must check for it before
            // indexing.
            if (montrees == null || montrees.Count == 0)
            {
                return -1;
            }
            if (manque > 0)
            {
                int suffisante = -1;
                for (int i = 0; i < montrees.Count; i++)
                {
                    // The strict `<` keeps the earliest offer when two cover the gap with the same
                    // total. Example: gap 150, totals 100, 200, 500 gives index 1.
                    if (montrees[i].creditsTotal >= manque
                        && (suffisante < 0 || montrees[i].creditsTotal < montrees[suffisante].creditsTotal))
                    {
                        suffisante = i;
                    }
                }
                if (suffisante >= 0)
                {
                    return suffisante;
                }
                // No offer covers the gap, so the largest total wins, and ties again keep the
                // earliest index. This loop starts from index 0, so the starter offer can be
                // picked here.
                int plusGrande = 0;
                for (int i = 1; i < montrees.Count; i++)
                {
                    if (montrees[i].creditsTotal > montrees[plusGrande].creditsTotal)
                    {
                        plusGrande = i;
                    }
                }
                return plusGrande;
            }
            for (int i = 0; i < montrees.Count; i++)
            {
                // The starter offer is never the default pick when nothing is missing, even if its
                // price is 999 cents.
                if (!montrees[i].offreDeDepart && montrees[i].centimes == PrixDuPackParDefaut)
                {
                    return i;
                }
            }
            for (int i = 0; i < montrees.Count; i++)
            {
                if (!montrees[i].offreDeDepart)
                {
                    return i;
                }
            }
            // Reached only when every shown offer is a starter offer.
            return 0;
        }

        // ------------------------------------------------------------------ la relecture d'une commande

        /// <summary>Le délai avant la relecture de rang `tentative` ; le dernier délai se répète.</summary>
        public static double DelaiDeRelecture(int tentative)
        {
            double[] delais = DelaisDeRelecture;
            // A negative attempt index is treated as the first attempt, 4 seconds.
            if (tentative < 0)
            {
                tentative = 0;
            }
            // Any index past the table repeats the last wait. For example, attempt 9 or attempt 50
            // both wait 30 seconds.
            if (tentative >= delais.Length)
            {
                return delais[delais.Length - 1];
            }
            return delais[tentative];
        }

        /// <summary>
        /// Vrai tant qu'une commande non finale se relit : sous le plafond de tentatives et avant
        /// l'échéance (le TTL lu, ou celui de repli) plus la marge.
        /// </summary>
        public static bool RelectureContinue(int tentativesFaites, double secondesEcoulees, int ttlSecondes, bool finale)
        {
            // A final order never polls again, whatever the count or the time.
            if (finale)
            {
                return false;
            }
            // The attempt cap is checked before the time limit. The table adds up to 102 seconds
            // for the first nine waits, then 30 seconds each. So 120 attempts take at least 102 +
            // 111 × 30 = 3432 seconds, and the default deadline is usually reached first.
            if (tentativesFaites >= RelecturesMaximum)
            {
                return false;
            }
            int ttl = ttlSecondes > 0 ? ttlSecondes : TtlParDefautSecondes;
            // With no TTL from the server, polling stops after 1800 + 120 = 1920 seconds. With
            // `order_ttl_seconds` = 600 it stops after 720 seconds. The comparison is `<=`, so
            // exactly 1920 still polls.
            return secondesEcoulees <= ttl + MargeApresEcheanceSecondes;
        }

        // ------------------------------------------------------------------ la création d'une commande

        /// <summary>Une nouvelle clé d'idempotence.</summary>
        public static string NouvelleCle()
        {
            // Format "N" gives 32 hex digits with no dashes. With the 13-character prefix the key
            // is 45 characters, inside the 8–200 range `CleValide` accepts.
            return "solvedex-pay-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>Une clé d'idempotence acceptable : 8 à 200 caractères, sans blanc autour.</summary>
        public static bool CleValide(string cle)
        {
            // A key beginning with `#erased-` is refused even when its length fits. `Trim() ==
            // cle` rejects leading or trailing whitespace but allows whitespace inside the key.
            return !string.IsNullOrEmpty(cle) && cle.Length >= 8 && cle.Length <= 200 && cle.Trim() == cle
                   && !cle.StartsWith("#erased-", StringComparison.Ordinal);
        }

        /// <summary>
        /// Vrai si la réponse à une création tranche : une session changée, une création exploitable, ou
        /// un refus qui ne se répète pas. Un transport perdu, un 401 ou une panne serveur ne tranchent pas
        /// (sauf 503 « paiements fermés »).
        /// </summary>
        public static bool ReponseDefinitive(UI2PaiementContrat.Reponse reponse)
        {
            // A session change settles the answer even though `Reussie` is false. The result
            // belongs to a session that is no longer current, so it must not be retried under the
            // new one.
            if (reponse != null && reponse.sessionChangee)
            {
                return true;
            }
            if (reponse == null || reponse.transportPerdu)
            {
                return false;
            }
            if (reponse.Reussie)
            {
                UI2PaiementContrat.Creation creation;
                // A 2xx whose body cannot be read, or whose order state is unknown, counts as not
                // settled. The caller may then send the same request again.
                return CreationExploitable(reponse.corps, out creation);
            }
            // A 401 does not settle: the session can be renewed and the same request sent again
            // with its key.
            if (reponse.statut == 401L)
            {
                return false;
            }
            // Client errors other than 401 settle the creation, because repeating the same request
            // would get the same refusal. Server errors leave it open for a retry with the same
            // key. The one exception is a 503 whose `reason_code` is `payments_disabled`, which
            // settles at once.
            return reponse.statut < 500L
                   || (reponse.statut == 503L && LireRefus(reponse.statut, reponse.corps).code == CodePaiementsFermes);
        }

        /// <summary>Une création lisible dont la commande a un état connu.</summary>
        public static bool CreationExploitable(string corps, out UI2PaiementContrat.Creation creation)
        {
            return LireCreation(corps, out creation) && creation.commande != null
                   && creation.commande.etat != UI2PaiementContrat.EtatDeCommande.Inconnu;
        }

        /// <summary>Une date UTC au format ISO 8601.</summary>
        public static string Iso8601(DateTime utc)
        {
            // `ToUniversalTime` treats a value of unspecified kind as local time before converting
            // it. The output has whole seconds and no fractional part.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Le corps de création d'une commande avec sa seule renonciation.</summary>
        public static string CorpsDeCommande(string sku, string coquille, string versionDeRenonciation, DateTime accepteeLeUtc)
        {
            // Sends only the withdrawal waiver. No age attestation, terms-of-sale version or
            // locale is added.
            return "{\"sku\":" + Chaine(sku)
                   + ",\"shell_id\":" + Chaine(coquille)
                   + ",\"withdrawal_waiver\":{\"version\":" + Chaine(versionDeRenonciation)
                   + ",\"accepted\":true,\"accepted_at\":" + Chaine(Iso8601(accepteeLeUtc)) + "}}";
        }

        /// <summary>
        /// Le corps de création complet : la renonciation, puis l'attestation d'âge et les CGV quand
        /// leur version est connue, puis la langue du reçu.
        /// </summary>
        public static string CorpsDeCommande(string sku, string coquille, string versionDeRenonciation, DateTime renonciationLeUtc,
            string versionDAge, DateTime ageLeUtc, string versionDesCgv, string langue)
        {
            StringBuilder corps = new StringBuilder(256);
            corps.Append("{\"sku\":").Append(Chaine(sku));
            corps.Append(",\"shell_id\":").Append(Chaine(coquille));
            corps.Append(",\"withdrawal_waiver\":{\"version\":").Append(Chaine(versionDeRenonciation));
            // The waiver object is closed here so the optional members below are added at the top
            // level.
            corps.Append(",\"accepted\":true,\"accepted_at\":").Append(Chaine(Iso8601(renonciationLeUtc))).Append('}');
            // The age attestation is sent only with a known version. When it is sent, `ageLeUtc`
            // is used as its acceptance time.
            if (!string.IsNullOrEmpty(versionDAge))
            {
                corps.Append(",\"age_attestation\":{\"version\":").Append(Chaine(versionDAge));
                corps.Append(",\"accepted\":true,\"accepted_at\":").Append(Chaine(Iso8601(ageLeUtc))).Append('}');
            }
            // The terms-of-sale version goes as a flat field, not as an accepted object like the
            // other two.
            if (!string.IsNullOrEmpty(versionDesCgv))
            {
                corps.Append(",\"terms_of_sale_version\":").Append(Chaine(versionDesCgv));
            }
            string locale = LocaleDuRecu(langue);
            // With no language, the `locale` member is left out entirely rather than sent as null.
            if (locale != null)
            {
                corps.Append(",\"locale\":").Append(Chaine(locale));
            }
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>La langue du reçu : `fr` ou `en`, rien sans langue.</summary>
        public static string LocaleDuRecu(string langue)
        {
            if (string.IsNullOrEmpty(langue))
            {
                return null;
            }
            // Every language that is not French falls back to "en".
            return UI2Strings.IsFrenchLanguageCode(langue) ? "fr" : "en";
        }

        public static UI2TauxDAffichage LireLeTaux(SolvedexValeurJson racine)
        {
            SolvedexValeurJson taux = racine != null ? racine.Membre("display_rate") : null;
            if (taux == null || taux.Genre != SolvedexGenreJson.Objet)
            {
                return default;
            }
            // Negative values are clamped to 0. A missing or non-object `display_rate` gives the
            // default value of the type.
            return new UI2TauxDAffichage(Math.Max(0, Entier(taux, "credits")), Math.Max(0, Entier(taux, "eur_cents")));
        }

        // ------------------------------------------------------------------ la lecture des documents

        /// <summary>Lit une page de documents ; un document illisible est rejeté pour lui seulement.</summary>
        public static bool LireDocuments(string corps, out UI2PaiementContrat.PageDeDocuments page)
        {
            page = null;
            SolvedexValeurJson racine;
            if (!Objet(corps, out racine))
            {
                return false;
            }
            SolvedexValeurJson documents = racine.Membre("documents");
            if (documents == null || documents.Genre != SolvedexGenreJson.Tableau)
            {
                return false;
            }
            PageDeDocuments p = new PageDeDocuments();
            p.suivant = Texte(racine, "next_before");
            for (int i = 0; i < documents.Elements.Count; i++)
            {
                Document document = LireUnDocument(documents.Elements[i]);
                if (document != null)
                {
                    p.documents.Add(document);
                }
            }
            page = p;
            return true;
        }

        public static bool LireDocument(string corps, out UI2PaiementContrat.Document document)
        {
            document = null;
            SolvedexValeurJson racine;
            if (!Objet(corps, out racine))
            {
                return false;
            }
            document = LireUnDocument(racine);
            return document != null;
        }

        private static Document LireUnDocument(SolvedexValeurJson objet)
        {
            if (objet == null || objet.Genre != SolvedexGenreJson.Objet)
            {
                return null;
            }
            Document d = new Document();
            d.id = Texte(objet, "document_id");
            d.numero = Texte(objet, "number");
            d.genre = Texte(objet, "kind");
            d.raison = Texte(objet, "reason");
            d.emisLe = Date(objet, "issued_at");
            d.commande = Texte(objet, "order_id");
            d.numeroLie = Texte(objet, "related_number");
            // A document needs both an id and a number; the other fields are optional.
            if (string.IsNullOrEmpty(d.id) || string.IsNullOrEmpty(d.numero))
            {
                return null;
            }
            SolvedexValeurJson article = objet.Membre("item");
            if (article != null && article.Genre == SolvedexGenreJson.Objet)
            {
                d.sku = Texte(article, "sku");
                SolvedexValeurJson credits = article.Membre("credits");
                // `item` without `credits` gives 0; a negative total is clamped to 0.
                d.creditsTotal = credits != null ? Math.Max(0, Entier(credits, "total")) : 0;
            }
            SolvedexValeurJson montants = objet.Membre("amounts");
            if (montants != null && montants.Genre == SolvedexGenreJson.Objet)
            {
                // Currency defaults to "EUR" only when `amounts` is present. Otherwise it stays
                // null.
                d.devise = Texte(montants, "currency") ?? "EUR";
                d.totalCentimes = Entier(montants, "total_cents");
                d.htCentimes = Entier(montants, "net_cents");
                d.tvaCentimes = Entier(montants, "vat_cents");
                // The rate is in basis points, for example 2000 for 20 %.
                d.tauxDeTvaPb = Entier(montants, "vat_rate_bp");
            }
            SolvedexValeurJson taxe = objet.Membre("tax");
            if (taxe != null && taxe.Genre == SolvedexGenreJson.Objet)
            {
                d.paysDeLAcheteur = Texte(taxe, "buyer_country");
            }
            SolvedexValeurJson vendeur = objet.Membre("seller");
            if (vendeur != null && vendeur.Genre == SolvedexGenreJson.Objet)
            {
                d.vendeurNom = Texte(vendeur, "legal_name");
                d.vendeurNomCommercial = Texte(vendeur, "trade_name");
                d.vendeurAdresse = Textes(vendeur, "address_lines");
                d.vendeurPays = Texte(vendeur, "country");
                d.vendeurEmail = Texte(vendeur, "email");
                d.vendeurTvaSuisse = Texte(vendeur, "ch_vat_number");
                d.vendeurOss = Texte(vendeur, "eu_oss_number");
            }
            return d;
        }

        // ------------------------------------------------------------------ le JSON

        private static bool Objet(string corps, out SolvedexValeurJson racine)
        {
            racine = null;
            string erreur;
            // The body must be a JSON object at the root. An array or a scalar is rejected like
            // unreadable text.
            return !string.IsNullOrEmpty(corps) && SolvedexJsonStrict.TryLire(corps, out racine, out erreur)
                   && racine != null && racine.Genre == SolvedexGenreJson.Objet;
        }

        private static string Texte(SolvedexValeurJson objet, string nom)
        {
            SolvedexValeurJson valeur = objet != null ? objet.Membre(nom) : null;
            // A member of another type reads as null: a numeric `sku`, for example.
            if (valeur == null || valeur.Genre != SolvedexGenreJson.Texte)
            {
                return null;
            }
            return valeur.Texte;
        }

        private static int Entier(SolvedexValeurJson objet, string nom)
        {
            SolvedexValeurJson valeur = objet != null ? objet.Membre(nom) : null;
            // Missing, non-integer or fractional values read as 0, which callers treat as
            // "absent".
            if (valeur == null || valeur.Genre != SolvedexGenreJson.Entier)
            {
                return 0;
            }
            // Values beyond the `int` range are clamped instead of wrapping.
            if (valeur.Entier > int.MaxValue)
            {
                return int.MaxValue;
            }
            if (valeur.Entier < int.MinValue)
            {
                return int.MinValue;
            }
            return (int)valeur.Entier;
        }

        private static bool Booleen(SolvedexValeurJson objet, string nom)
        {
            SolvedexValeurJson valeur = objet != null ? objet.Membre(nom) : null;
            // Missing or non-boolean reads as false.
            return valeur != null && valeur.Genre == SolvedexGenreJson.Booleen && valeur.Booleen;
        }

        private static List<string> Textes(SolvedexValeurJson objet, string nom)
        {
            List<string> textes = new List<string>();
            SolvedexValeurJson tableau = objet != null ? objet.Membre(nom) : null;
            if (tableau == null || tableau.Genre != SolvedexGenreJson.Tableau)
            {
                return textes;
            }
            for (int i = 0; i < tableau.Elements.Count; i++)
            {
                // Non-string entries are dropped silently; the list is never null.
                if (tableau.Elements[i].Genre == SolvedexGenreJson.Texte)
                {
                    textes.Add(tableau.Elements[i].Texte);
                }
            }
            return textes;
        }

        private static DateTime? Date(SolvedexValeurJson objet, string nom)
        {
            string texte = Texte(objet, nom);
            DateTime date;
            // Without an offset the text is taken as UTC. With an offset it is converted to UTC.
            if (!string.IsNullOrEmpty(texte)
                && DateTime.TryParse(texte, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                // The kind is forced to Utc so later `ToUniversalTime` calls do not shift it
                // again.
                return DateTime.SpecifyKind(date, DateTimeKind.Utc);
            }
            return null;
        }

        private static string Chaine(string valeur)
        {
            if (valeur == null)
            {
                // A null argument becomes the JSON literal `null`, without quotes, so the key is
                // still sent.
                return "null";
            }
            StringBuilder chaine = new StringBuilder(valeur.Length + 2);
            chaine.Append('"');
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (c == '"')
                {
                    chaine.Append("\\\"");
                }
                else if (c == '\\')
                {
                    chaine.Append("\\\\");
                }
                else if (c < ' ')
                {
                    chaine.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    chaine.Append(c);
                }
            }
            chaine.Append('"');
            return chaine.ToString();
        }

        // ------------------------------------------------------------------ les formes

        public sealed class Offre
        {
            public string sku;
            public string kind;
            public int centimes;
            public string devise;
            public int creditsDeBase;
            public int creditsBonus;
            public int creditsTotal;
            public bool offreDeDepart;
            public DateTime? affichageExpireLe;
            /// <summary>
            /// These defaults of true apply to packs. For the starter offer, `LireOffre` overwrites
            /// both from the body.
            /// </summary>
            public bool eligible = true;
            public bool affichageActif = true;
            public List<string> raisons = new List<string>();

            /// <summary>Un pack se montre toujours ; l'offre de départ seulement éligible et affichée.</summary>
            public bool AMontrer
            {
                // A pack always shows. A starter offer shows only when both flags are true.
                get { return !offreDeDepart || (eligible && affichageActif); }
            }
        }

        public sealed class Offres
        {
            public string devise;
            public bool ttc;
            public int ttlSecondes;
            public string renonciationVersion;
            public string renonciationTexte;
            public bool achatPermis;
            public string raisonDeBlocage;
            public int detteDeCredits;
            public Offre depart;
            public UI2TauxDAffichage taux;
            public string ageVersion;
            public string ageTexte;
            public bool ageRequis;
            public string cgvVersion;
            public string cgvUrl;
            public List<Offre> packs = new List<Offre>();

            /// <summary>Les offres à montrer : l'offre de départ en tête si elle se montre, puis les packs.</summary>
            public List<Offre> AMontrer()
            {
                List<Offre> montrees = new List<Offre>();
                // The starter offer, when shown, is always index 0 of the returned list.
                if (depart != null && depart.AMontrer)
                {
                    montrees.Add(depart);
                }
                for (int i = 0; i < packs.Count; i++)
                {
                    montrees.Add(packs[i]);
                }
                return montrees;
            }

            public Offre Trouver(string sku)
            {
                // The starter offer is found by SKU even when it is hidden. Ordinal equality is
                // used, and a null SKU matches null.
                if (depart != null && depart.sku == sku)
                {
                    return depart;
                }
                for (int i = 0; i < packs.Count; i++)
                {
                    if (packs[i].sku == sku)
                    {
                        return packs[i];
                    }
                }
                return null;
            }
        }

        public sealed class Reprise
        {
            public string kind;
            public DateTime? le;
            public int creditsRepris;
            public int creditsDus;
        }

        public sealed class Commande
        {
            public string id;
            public string sku;
            public string kind;
            public EtatDeCommande etat;
            public string etatBrut;
            public int centimes;
            public string devise;
            public int creditsDeBase;
            public int creditsBonus;
            public int creditsTotal;
            public string adresseDePaiement;
            public DateTime? creeeLe;
            public DateTime? expireLe;
            public DateTime? payeeLe;
            public DateTime? fermeeLe;
            public Reprise reprise;

            /// <summary>Un état connu qui n'est plus l'attente.</summary>
            public bool EstFinale
            {
                // `Inconnu` is not final, so an order in an unknown state keeps being polled.
                get { return etat != EtatDeCommande.EnAttente && etat != EtatDeCommande.Inconnu; }
            }
        }

        public sealed class Creation
        {
            public Commande commande;
            public bool rejeu;
            public bool reprise;
        }

        public sealed class PageDHistorique
        {
            public string suivant;
            public List<Commande> commandes = new List<Commande>();
        }

        public sealed class Refus
        {
            public long statut;
            public string code;
            public string versionCourante;
            public int reessayerDansSecondes;
            public int limite;
            public string commande;
            public string minimumCoquille;
            public string jusqua;
            public List<string> raisons = new List<string>();
        }

        public sealed class Reponse
        {
            public long statut;
            public string corps;
            public bool transportPerdu;
            public int retryAfter;
            public bool sessionChangee;
            public bool envoyee;

            public bool Reussie
            {
                // A session change or a lost connection is never a success, whatever the status.
                get { return !transportPerdu && !sessionChangee && statut >= 200L && statut < 300L; }
            }
        }

        public sealed class Document
        {
            public string id;
            public string numero;
            public string genre;
            public string raison;
            public DateTime? emisLe;
            public string commande;
            public string numeroLie;
            public string sku;
            public int creditsTotal;
            public string devise;
            public int totalCentimes;
            public int htCentimes;
            public int tvaCentimes;
            public int tauxDeTvaPb;
            public string paysDeLAcheteur;
            public string vendeurNom;
            public string vendeurNomCommercial;
            public string vendeurPays;
            public string vendeurEmail;
            public string vendeurTvaSuisse;
            public string vendeurOss;
            public List<string> vendeurAdresse = new List<string>();

            public bool EstUnAvoir
            {
                // Only this exact kind string marks a credit note.
                get { return genre == "credit_note"; }
            }
        }

        public sealed class PageDeDocuments
        {
            public string suivant;
            public List<Document> documents = new List<Document>();
        }

        public enum EtatDeCommande
        {
            /// <summary>
            /// 0 is the default value, so an order whose state is never set reads as `Inconnu`.
            /// </summary>
            Inconnu = 0,
            EnAttente = 1,
            Payee = 2,
            Expiree = 3,
            Annulee = 4,
            Remboursee = 5,
            Contestee = 6,
        }

        public enum Porte
        {
            /// <summary>
            /// 0 is the default value, so a door that was never decided is neither open nor closed.
            /// </summary>
            Inconnue = 0,
            Ouverte = 1,
            Fermee = 2,
        }
    }
}
