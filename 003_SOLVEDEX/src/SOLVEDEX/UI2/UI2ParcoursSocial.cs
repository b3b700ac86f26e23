/*
 * Static helpers for a browser-based social sign-in and account-linking flow, with outcome mapping
 * and provider-button UI. A flow begins with a Depart holding a url, a state and a token. It is
 * then polled, with SecondesAvantLaProchaineSonde setting the interval and LireLEtat decoding the
 * server status, and finally concluded. A refusal at any step goes through VerdictDunRefus, which
 * combines IssueDunRefus and MotifDunRefus into a Verdict. Phrase and AnnoncerLaReussite turn a
 * Verdict into localized text shown as a toast or banner. The platform and browser probes are
 * shared static state: the Substituer methods replace them and ResetForTests clears them.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2ParcoursSocial
    {
        public const string RouteDuDepart = "/auth/social/start";

        public const string RouteDeLaSonde = "/auth/social/status";

        public const string RouteDeLaConclusion = "/auth/social/complete";

        public const string IntentionConnexion = "login";

        public const string IntentionLiaison = "link";

        public const string GesteTag = "UI2_SOCIAL_PARCOURS";

        /// <summary>
        /// Polling interval in seconds during the first FenetreRapprochee seconds of a flow;
        /// CadenceEspacee applies after that.
        /// </summary>
        public const float CadenceRapprochee = 2f;

        public const float CadenceEspacee = 5f;

        public const float FenetreRapprochee = 60f;

        /// <summary>
        /// Fifteen minutes expressed in seconds, i.e. 900.
        /// </summary>
        public const float PlafondDuParcoursSecondes = 15f * 60f;

        /// <summary>
        /// When null, LaPlateformeSaitOuvrirUnNavigateur uses UI2LiensOfficiels.PeutOuvrirUnLien;
        /// only SubstituerLaPlateformePourLesBancs sets it and only ResetForTests clears it.
        /// </summary>
        private static Func<bool> plateforme;

        /// <summary>
        /// When null, OuvrirLeNavigateur uses UI2LiensOfficiels.Ouvrir; set through
        /// SubstituerLeNavigateurPourLesBancs.
        /// </summary>
        private static Func<string, bool> navigateur;

        public const string RaisonSansNavigateur = "no_browser";

        /// <summary>
        /// Number of leading characters of a flow state kept by EmpreinteDeFlux.
        /// </summary>
        public const int LongueurDeLEmpreinte = 6;

        /// <summary>
        /// Uses 2 s before the 60 s mark and 5 s afterwards; a positive server delay can only
        /// lengthen the wait. At 10 s with a server value of 3 the result is max(2, 3) = 3. At 90 s
        /// with 3 it is 5. A server value of 0 or below is ignored.
        /// </summary>
        public static float SecondesAvantLaProchaineSonde(float secondesDepuisLeDepart, int secondesDuServeur)
        {
            float cadence = secondesDepuisLeDepart < FenetreRapprochee ? CadenceRapprochee : CadenceEspacee;
            if (secondesDuServeur <= 0)
            {
                return cadence;
            }
            return Mathf.Max(cadence, (float)secondesDuServeur);
        }

        /// <summary>
        /// Matches the trimmed text case-insensitively, so " READY " gives Pret; null, empty or any
        /// unlisted value gives Inconnu.
        /// </summary>
        public static EtatDuFlux LireLEtat(string servi)
        {
            if (string.IsNullOrEmpty(servi))
            {
                return EtatDuFlux.Inconnu;
            }

            string valeur = servi.Trim();
            if (string.Equals(valeur, "pending", StringComparison.OrdinalIgnoreCase))
            {
                return EtatDuFlux.EnAttente;
            }
            if (string.Equals(valeur, "ready", StringComparison.OrdinalIgnoreCase))
            {
                return EtatDuFlux.Pret;
            }
            if (string.Equals(valeur, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                return EtatDuFlux.Annule;
            }
            if (string.Equals(valeur, "provider_error", StringComparison.OrdinalIgnoreCase))
            {
                return EtatDuFlux.ErreurFournisseur;
            }

            return EtatDuFlux.Inconnu;
        }

        public static bool EstUneReussite(Issue issue)
        {
            return issue == Issue.Connecte
                || issue == Issue.NouveauCompte
                || issue == Issue.Liee
                || issue == Issue.Deliee;
        }

        /// <summary>
        /// True for every outcome except the four successes and CodePasEncoreArrive, so unlike
        /// !EstUneReussite it returns false for a code that has not arrived yet.
        /// </summary>
        public static bool RamenaALaPlaque(Issue issue)
        {
            return issue != Issue.Connecte
                && issue != Issue.NouveauCompte
                && issue != Issue.CodePasEncoreArrive
                && issue != Issue.Liee
                && issue != Issue.Deliee;
        }

        /// <summary>
        /// Trims, then capitalizes the first character and lowercases the rest, so " gOOGLE " gives
        /// "Google"; null or blank gives a dash.
        /// </summary>
        public static string NomDuFournisseur(string fournisseur)
        {
            string valeur = (fournisseur ?? string.Empty).Trim();
            if (valeur.Length == 0)
            {
                return "—";
            }
            return char.ToUpperInvariant(valeur[0]) + valeur.Substring(1).ToLowerInvariant();
        }

        /// <summary>
        /// Localization key for each outcome; AnnuleDansLeJeu, Refus and CodePasEncoreArrive have
        /// no key and get an empty string.
        /// </summary>
        public static string TermeDeLIssue(Issue issue)
        {
            switch (issue)
            {
                case Issue.Connecte:
                    return "ui2_connexion_sociale_connecte";
                case Issue.NouveauCompte:
                    return "ui2_connexion_sociale_nouveau_compte";
                case Issue.Liee:
                    return "ui2_connexion_sociale_liee";
                case Issue.Deliee:
                    return "ui2_liaison_deliee";
                case Issue.RefusDuJoueur:
                    return "ui2_connexion_sociale_refus_du_joueur";
                case Issue.DelaiEcoule:
                    return "ui2_connexion_sociale_delai_ecoule";
                case Issue.FournisseurMuet:
                    return "ui2_connexion_sociale_fournisseur_muet";
                case Issue.NavigateurIndisponible:
                    return "ui2_connexion_sociale_navigateur_absent";
                case Issue.FluxPerdu:
                    return "ui2_connexion_sociale_flux_perdu";
                case Issue.AdresseDejaUtilisee:
                    return "ui2_connexion_sociale_adresse_deja_utilisee";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// In-game cancellation and a pending code yield empty text, so AnnoncerLaReussite shows
        /// nothing for them. Refus delegates to UI2Auth.Phrase with the motif and retry seconds.
        /// Sign-in outcomes fill the template with the player's name; the rest use the formatted
        /// provider name.
        /// </summary>
        public static string Phrase(Verdict verdict, string langue)
        {
            switch (verdict.issue)
            {
                case Issue.AnnuleDansLeJeu:
                case Issue.CodePasEncoreArrive:
                    return string.Empty;
                case Issue.Refus:
                    return UI2Auth.Phrase(verdict.resultat.motif, verdict.resultat.Secondes, langue);
                case Issue.Connecte:
                case Issue.NouveauCompte:
                    return Remplir(TermeDeLIssue(verdict.issue), langue, verdict.pseudo);
                default:
                    return Remplir(TermeDeLIssue(verdict.issue), langue, NomDuFournisseur(verdict.fournisseur));
            }
        }

        /// <summary>
        /// The key resolves with an empty fallback. A template without {0} is returned as is, so
        /// string.Format only runs when there is a slot to fill, and an empty value shows as a
        /// dash.
        /// </summary>
        private static string Remplir(string terme, string langue, string valeur)
        {
            string trame = UI2Strings.Resolve(terme, langue, string.Empty);
            if (trame.IndexOf("{0}", StringComparison.Ordinal) < 0)
            {
                return trame;
            }
            return string.Format(trame, string.IsNullOrEmpty(valeur) ? "—" : valeur);
        }

        /// <summary>
        /// The order of tests matters, and codes are compared ordinally after trimming. A 401
        /// carrying social_email_requires_link gives AdresseDejaUtilisee, not FluxPerdu. A 410
        /// gives DelaiEcoule at every step. oauth_code_pending only counts at Conclusion; elsewhere
        /// it falls through to FluxPerdu on a 401, or to Refus.
        /// </summary>
        public static Issue IssueDunRefus(Etape etape, long statut, string code)
        {
            string valeur = (code ?? string.Empty).Trim();
            if (string.Equals(valeur, "social_provider_unavailable", StringComparison.Ordinal))
            {
                return Issue.FournisseurMuet;
            }
            // Kept as a plain Refus, so its wording comes from the motif that MotifDunRefus picks.
            if (string.Equals(valeur, "reauthentication_required", StringComparison.Ordinal))
            {
                return Issue.Refus;
            }
            if (statut == 410 || string.Equals(valeur, "oauth_state_expired", StringComparison.Ordinal))
            {
                return Issue.DelaiEcoule;
            }
            if (string.Equals(valeur, "social_email_requires_link", StringComparison.Ordinal))
            {
                return Issue.AdresseDejaUtilisee;
            }
            if (etape == Etape.Conclusion && string.Equals(valeur, "oauth_code_pending", StringComparison.Ordinal))
            {
                return Issue.CodePasEncoreArrive;
            }
            // A 401 at Depart stays a plain Refus; only during polling or conclusion does it mean
            // the flow was lost.
            if (etape != Etape.Depart && statut == 401)
            {
                return Issue.FluxPerdu;
            }
            return Issue.Refus;
        }

        /// <summary>
        /// Social-specific codes and 404/405 are honoured only when a real HTTP status arrived
        /// without a transport error. Status 0, transport failures and every other code go to
        /// UI2Auth.Interpreter.
        /// </summary>
        public static UI2Auth.Motif MotifDunRefus(long statut, string code, bool erreurDeTransport, bool reseauJoignable)
        {
            string valeur = (code ?? string.Empty).Trim();
            if (!erreurDeTransport && statut > 0)
            {
                switch (valeur)
                {
                    case "social_login_unavailable":
                        return UI2Auth.Motif.ParcoursPasEncoreOuvert;
                    case "social_rate_limit":
                        return UI2Auth.Motif.TropDeConnexions;
                    case "social_email_held_unverified":
                        return UI2Auth.Motif.AdresseTenueSansVerification;
                    case "oauth_exchange_in_progress":
                        return UI2Auth.Motif.GesteACroiseUnAutre;
                }
                if (statut == 404 || statut == 405)
                {
                    return UI2Auth.Motif.ParcoursPasEncoreOuvert;
                }
            }

            return UI2Auth.Interpreter(statut, valeur, erreurDeTransport, reseauJoignable);
        }

        /// <summary>
        /// Both the issue and the motif are always computed. A plain Refus builds a refusal
        /// verdict; any other issue keeps its name but still carries the motif, the retry delay and
        /// the raw code in resultat.
        /// </summary>
        public static Verdict VerdictDunRefus(Etape etape, string fournisseur, long statut, string code, int retryAfter, bool erreurDeTransport, bool reseauJoignable)
        {
            Issue issue = IssueDunRefus(etape, statut, code);
            UI2Auth.Resultat resultat = UI2Auth.Resultat.Refus(MotifDunRefus(statut, code, erreurDeTransport, reseauJoignable), retryAfter, code);
            if (issue == Issue.Refus)
            {
                return Verdict.Refuse(resultat, fournisseur);
            }
            return Verdict.Nomme(issue, resultat, fournisseur);
        }

        public static bool LaPlateformeSaitOuvrirUnNavigateur
        {
            get
            {
                if (plateforme == null)
                {
                    return UI2LiensOfficiels.PeutOuvrirUnLien;
                }
                return plateforme();
            }
        }

        public static void SubstituerLaPlateformePourLesBancs(Func<bool> sonde)
        {
            plateforme = sonde;
        }

        public static void SubstituerLeNavigateurPourLesBancs(Func<string, bool> ouverture)
        {
            navigateur = ouverture;
        }

        /// <summary>
        /// Clears both substitutes and the routine's substitute, so the next test sees the real
        /// platform and browser.
        /// </summary>
        public static void ResetForTests()
        {
            plateforme = null;
            navigateur = null;
            UI2SocialRoutine.SubstituerPourLesBancs(null);
        }

        public static bool OuvrirLeNavigateur(string url)
        {
            if (navigateur != null)
            {
                return navigateur(url);
            }
            return UI2LiensOfficiels.Ouvrir(url);
        }

        /// <summary>
        /// A provider button is usable only when a browser can be opened and the provider's social
        /// capability is available.
        /// </summary>
        public static bool PlaqueOuverte(string fournisseur)
        {
            return LaPlateformeSaitOuvrirUnNavigateur
                && UI2Capabilities.IsAvailable(UI2Auth.CapaciteSocialeDe(fournisseur));
        }

        /// <summary>
        /// A missing browser takes precedence over any capability reason.
        /// </summary>
        public static string RaisonDeLaPlaque(string fournisseur)
        {
            if (!LaPlateformeSaitOuvrirUnNavigateur)
            {
                return RaisonSansNavigateur;
            }
            return UI2Capabilities.ResolveReasonCode(UI2Auth.CapaciteSocialeDe(fournisseur));
        }

        /// <summary>
        /// Capability styling is applied in every case. Without a browser the button is then forced
        /// unusable, and the no-browser reason replaces whatever the capability returned.
        /// </summary>
        public static string PoserLaPlaque(UI2ButtonStyle plaque, string fournisseur)
        {
            string raison = UI2Capabilities.ApplyTo(plaque, UI2Auth.CapaciteSocialeDe(fournisseur));
            if (LaPlateformeSaitOuvrirUnNavigateur)
            {
                return raison;
            }

            if (plaque != null)
            {
                plaque.SetUsable(false);
            }
            return RaisonSansNavigateur;
        }

        /// <summary>
        /// An empty reason means the button is usable, so no caption text is produced.
        /// </summary>
        public static string TexteDeLaPlaque(UI2ButtonStyle plaque, string fournisseur)
        {
            string raison = PoserLaPlaque(plaque, fournisseur);
            if (!string.IsNullOrEmpty(raison))
            {
                return UI2Capabilities.ReasonText(raison);
            }
            return string.Empty;
        }

        /// <summary>
        /// Width is copied from the parent for a shared caption or from the button otherwise. If
        /// that width is 0, for example because there is no parent or button, the size is left
        /// unchanged; the height is always kept. A hidden caption still receives the new text.
        /// </summary>
        public static void PoserLaMention(TMPro.TextMeshProUGUI mention, string texte, UI2ButtonStyle plaque, bool partagee, bool masquee)
        {
            if (mention == null)
            {
                return;
            }

            mention.text = texte ?? string.Empty;
            mention.gameObject.SetActive(!masquee);
            RectTransform mentionRT = mention.rectTransform;
            RectTransform parent = mentionRT.parent as RectTransform;
            float large = partagee ? (parent != null ? parent.rect.width : 0f)
                                   : (plaque != null ? ((RectTransform)plaque.transform).rect.width : 0f);
            if (large > 0f)
            {
                mentionRT.sizeDelta = new Vector2(large, mentionRT.sizeDelta.y);
            }
        }

        /// <summary>
        /// Tries a toast first, then a banner, and otherwise only logs. An empty phrase, which can
        /// come from a pending code, an in-game cancel or a missing translation, announces nothing.
        /// </summary>
        public static void AnnoncerLaReussite(Verdict verdict)
        {
            string langue = UI2Strings.CurrentLanguageCode();
            string phrase = Phrase(verdict, langue);
            if (string.IsNullOrEmpty(phrase))
            {
                return;
            }
            string titre = UI2Strings.Resolve("ui2_toast_succes", langue, "Success!");
            if (UI2Toasts.MontrerQuandLaPileSePose(UI2Toast.Type.Succes, titre, phrase))
            {
                return;
            }
            UI2Bandeau bandeau = UI2Bandeau.Instancier(null);
            if (bandeau != null)
            {
                bandeau.PoserLeTexte(phrase, false);
                return;
            }
            Debug.Log("[BBBUI2] UI2_SOCIAL_PARCOURS annonce=perdue issue=" + verdict.issue + " cause=aucun-toast-ni-bandeau");
        }

        /// <summary>
        /// Unlike RaisonDeLaPlaque, returns the capability identifier itself rather than its
        /// resolved reason code.
        /// </summary>
        public static string CauseDeLaPlaque(string fournisseur)
        {
            if (!LaPlateformeSaitOuvrirUnNavigateur)
            {
                return RaisonSansNavigateur;
            }
            return UI2Auth.CapaciteSocialeDe(fournisseur);
        }

        /// <summary>
        /// Shortens a state for logs, so "abcdefghij" becomes "abcdef…"; six characters or fewer
        /// are kept whole, and null or empty gives "(vide)".
        /// </summary>
        public static string EmpreinteDeFlux(string etat)
        {
            if (string.IsNullOrEmpty(etat))
            {
                return "(vide)";
            }
            if (etat.Length > LongueurDeLEmpreinte)
            {
                return etat.Substring(0, LongueurDeLEmpreinte) + "…";
            }
            return etat;
        }

        /// <summary>
        /// Reports only whether a token exists, never its value.
        /// </summary>
        public static string TraceDuJetonDeCompletion(string jeton)
        {
            if (!string.IsNullOrEmpty(jeton))
            {
                return "present";
            }
            return "absent";
        }

        public struct Verdict
        {
            public Issue issue;

            public UI2Auth.Resultat resultat;

            public string fournisseur;

            public string pseudo;

            public bool Reussi => UI2ParcoursSocial.EstUneReussite(issue);

            /// <summary>
            /// Successes get an Ok result. Any other issue gets a refusal with motif Ok, zero delay
            /// and an empty code. A null provider becomes empty.
            /// </summary>
            public static Verdict De(Issue issue, string fournisseur)
            {
                return new Verdict
                {
                    issue = issue,
                    resultat = UI2ParcoursSocial.EstUneReussite(issue)
                        ? UI2Auth.Resultat.Ok()
                        : UI2Auth.Resultat.Refus(UI2Auth.Motif.Ok, 0, string.Empty),
                    fournisseur = fournisseur ?? string.Empty,
                    pseudo = string.Empty
                };
            }

            public static Verdict Reussite(Issue issue, string fournisseur, string pseudo)
            {
                Verdict verdict = De(issue, fournisseur);
                verdict.pseudo = pseudo ?? string.Empty;
                return verdict;
            }

            public static Verdict Refuse(UI2Auth.Resultat resultat, string fournisseur)
            {
                return new Verdict
                {
                    issue = Issue.Refus,
                    resultat = resultat,
                    fournisseur = fournisseur ?? string.Empty,
                    pseudo = string.Empty
                };
            }

            public static Verdict Nomme(Issue issue, UI2Auth.Resultat resultat, string fournisseur)
            {
                return new Verdict
                {
                    issue = issue,
                    resultat = resultat,
                    fournisseur = fournisseur ?? string.Empty,
                    pseudo = string.Empty
                };
            }
        }

        public struct Depart
        {
            public Verdict verdict;

            public string url;

            public string etat;

            public string jeton;

            public float secondesAvantEcheance;

            /// <summary>
            /// Counts as successful only when the verdict succeeded and url, state and token are
            /// all non-empty.
            /// </summary>
            public bool Reussi => verdict.Reussi
                && !string.IsNullOrEmpty(url)
                && !string.IsNullOrEmpty(etat)
                && !string.IsNullOrEmpty(jeton);
        }

        public enum Etape
        {
            Depart = 0,
            Sonde = 1,
            Conclusion = 2,
        }

        public enum EtatDuFlux
        {
            EnAttente = 0,
            Pret = 1,
            Annule = 2,
            Inconnu = 3,
            ErreurFournisseur = 4,
        }

        public enum Issue
        {
            Connecte = 0,
            NouveauCompte = 1,
            RefusDuJoueur = 2,
            DelaiEcoule = 3,
            FournisseurMuet = 4,
            AnnuleDansLeJeu = 5,
            NavigateurIndisponible = 6,
            Refus = 7,
            FluxPerdu = 8,
            AdresseDejaUtilisee = 9,
            CodePasEncoreArrive = 10,
            Liee = 11,
            Deliee = 12,
        }

        public struct ReponseDeSonde
        {
            public bool Servie;

            public EtatDuFlux etat;

            public int secondesDuServeur;

            public Verdict verdict;
        }
    }
}
