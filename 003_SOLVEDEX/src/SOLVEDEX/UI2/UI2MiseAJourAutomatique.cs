using System;
using System.Globalization;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La mise à jour automatique de la coquille, vue par l'interface.
    /// Ce fichier dit ce qui se passe à l'écran pendant qu'elle tourne, et la raison
    /// d'un échec en mots de joueur.
    /// </summary>
    public static class UI2MiseAJourAutomatique
    {
        public const string Tag = "UI2_MISE_A_JOUR_AUTO";

        // Les libellés des boutons de l'avis.
        public const string TermeReessayer = "ui2_maj_auto_reessayer";
        public const string TermeSite = "ui2_maj_auto_site";
        public const string TermePlusTard = "ui2_maj_auto_plus_tard";

        // ---- Ce qui se passe à l'écran, étape par étape --------------------------------

        /// <summary>
        /// La ligne d'état de la modale, pendant la mise à jour. Les étapes sans octets à
        /// compter restent des mots ; le téléchargement dit où il en est, en mégaoctets.
        /// Vide quand il n'y a rien à annoncer.
        /// </summary>
        public static string TexteDeProgression(SolvedexPreparationDeCoquille preparation)
        {
            // With no preparation there is no status line, and the empty string hides it.
            if (preparation == null)
            {
                return string.Empty;
            }
            switch (preparation.Etape)
            {
                case SolvedexEtapeDeMiseAJourAuto.Verification:
                    return Terme("ui2_maj_auto_verification", "Checking the update…");
                case SolvedexEtapeDeMiseAJourAuto.Comparaison:
                    return Terme("ui2_maj_auto_comparaison", "Comparing your game files…");
                // Downloading is the only step with a count: received MB, then total MB, then the
                // unit, e.g. "Downloading the update: 1.5 / 12.0 MB".
                case SolvedexEtapeDeMiseAJourAuto.Telechargement:
                    return Terme("ui2_maj_auto_telechargement", "Downloading the update:")
                           + " " + Mo(preparation.OctetsRecus) + " / " + Mo(preparation.OctetsATelecharger)
                           + " " + Terme("ui2_maj_auto_mo", "MB");
                case SolvedexEtapeDeMiseAJourAuto.Preparation:
                    return Terme("ui2_maj_auto_preparation", "Preparing the installation…");
                case SolvedexEtapeDeMiseAJourAuto.Redemarrage:
                    return Terme("ui2_maj_auto_redemarrage", "The game restarts to install the update…");
                // Steps without their own wording show nothing instead of a raw name.
                default:
                    return string.Empty;
            }
        }

        // ---- La raison d'un échec, en mots de joueur -----------------------------------

        /// <summary>
        /// Le texte de l'alerte, selon le motif de l'issue. Un échec se nomme toujours et
        /// dit où aller (le site) : jamais un motif brut, jamais « erreur ».
        /// Le choix du texte se fait sur la classe de l'échec (FamilleDEchec).
        /// </summary>
        public static string TexteDEchec(string motif)
        {
            // The text is chosen by failure family, not by motif, so many raw motifs share one
            // sentence and a motif is never shown raw.
            switch (FamilleDEchec(motif))
            {
                case "translocation":
                    return Terme("ui2_maj_auto_echec_translocation",
                        "macOS runs the game from a protected copy (it was opened where it was downloaded), so it can't update itself. Move it to Applications in one click, then update.");
                case "mac-dossier":
                    return Terme("ui2_maj_auto_echec_mac_dossier",
                        "macOS doesn't let the game replace itself where it is installed. Get the update from the website.");
                case "deplacement":
                    return Terme("ui2_maj_auto_echec_deplacement",
                        "The game couldn't move itself. Drag \"CaldeVik\" into your Applications folder and open it again: it will then update itself. Or get the update from the website.");
                case "reseau":
                    return Terme("ui2_maj_auto_echec_reseau",
                        "The update couldn't be downloaded. Check your connection, or get it from the website.");
                case "securite":
                    return Terme("ui2_maj_auto_echec_securite",
                        "The update failed its security check: nothing was installed. Get it from the website.");
                case "dossier":
                    return Terme("ui2_maj_auto_echec_dossier",
                        "The game folder is full or can't be modified. Free some space, or get the update from the website.");
                // Unknown, empty and null motifs all point to the website.
                default:
                    return Terme("ui2_maj_auto_echec_autre",
                        "The update can't be installed from the game. Get it from the website.");
            }
        }

        /// <summary>
        /// La classe d'un échec, cible du choix de texte : translocation, refus de macOS
        /// sur le dossier, déplacement, réseau, sécurité, dossier, ou « autre ».
        /// </summary>
        public static string FamilleDEchec(string motif)
        {
            // A null or empty motif falls into "autre", so StartsWith below is never called on
            // null.
            if (string.IsNullOrEmpty(motif)) { return "autre"; }
            // Only the exact "translocation" motif is matched here. Motifs that merely begin with
            // it go to the later rules, such as "deplacement".
            if (motif == "translocation") { return "translocation"; }
            // Les motifs du refus de macOS sur le dossier du jeu.
            if (motif == "droits-insuffisants" || motif == "lecture-seule"
                || motif == "autre-volume" || motif == "echange-atomique-indisponible"
                || motif == "bundle-introuvable" || motif == "quarantaine-non-retiree"
                || motif == "echange-mac-refuse" || motif == "preparation-etrangere") { return "mac-dossier"; }
            if (motif == "translocation-origine-introuvable" || motif == "applications-deja-occupe") { return "deplacement"; }
            // This rule comes before the network and security rules, but it gives the same family
            // as the general folder list below.
            if (motif == "copie-impossible") { return "dossier"; }
            if (motif == "fichier-manquant") { return "securite"; }
            // Any motif starting with "http-" counts as a network failure, whatever status
            // follows.
            if (motif == "transport-ou-delai" || motif == "redirection-refusee"
                || motif == "origine-non-https" || motif == "origine-url-invalide"
                || motif == "origine-url-hors-contrat" || motif == "abandon"
                || motif.StartsWith("http-", StringComparison.Ordinal)) { return "reseau"; }
            if (motif == "disque-insuffisant" || motif == "disque-plein" || motif == "ecriture-impossible"
                || motif == "ecriture-refusee" || motif == "destination-occupee" || motif == "disque-insuffisant"
                || motif == "ecriture-impossible" || motif == "chemin-trop-long" || motif == "point-d-analyse-refuse") { return "dossier"; }
            // Every motif from reading the manifest and the delivered package counts as a security
            // failure, so nothing partly read gets installed.
            if (motif == "cle-absente" || motif == "signature-illisible" || motif == "signature-invalide"
                || motif == "objet-corrompu" || motif == "taille-au-dessus-du-manifeste"
                || motif == "longueur-differente-du-manifeste" || EstUnMotifDuLecteur(motif)) { return "securite"; }
            // Unlisted motifs get the generic text that sends the player to the website.
            return "autre";
        }

        /// <summary>
        /// Les motifs que renvoie la lecture du manifeste et du lot livré : tous classés
        /// dans la sécurité par FamilleDEchec.
        /// </summary>
        private static bool EstUnMotifDuLecteur(string motif)
        {
            switch (motif)
            {
                // Le manifeste lui-même.
                case "manifeste-trop-gros":
                case "manifeste-illisible":
                case "champ-manquant":
                case "champ-inconnu":
                case "champ-mal-type":
                case "format-inconnu":
                case "plateforme-inattendue":
                case "canal-inattendu":
                case "coquille-illisible":
                case "coquille-inattendue":
                case "retour-en-arriere":
                case "protocole-illisible":
                case "commit-illisible":
                case "date-illisible":
                // Le lot livré.
                case "base-d-objets-hors-contrat":
                case "fichiers-illisibles":
                case "chemin-refuse":
                case "chemin-reserve":
                case "taille-illisible":
                case "empreinte-illisible":
                case "doublon":
                case "conflit-fichier-dossier":
                case "total-trop-gros":
                // Le programme d'échange.
                case "executable-refuse":
                case "executable-inattendu":
                case "programme-d-echange-refuse":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rejoue l'avis mis de côté au lancement, quand l'espace l'a permis.
        /// Rend vrai quand l'avis a été montré.
        /// </summary>
        public static bool RejouerLAvisDeResultat()
        {
            SolvedexResultatDEchange avis = SolvedexMiseAJourAuDemarrage.AvisEnAttente;
            bool abandon = SolvedexMiseAJourAuDemarrage.AbandonAAnnoncer;
            // Returns false when there is nothing to announce, and nothing is consumed.
            if (avis == null && !abandon) { return false; }
            // Les fenêtres retenues passent avant : l'avis attend.
            if (UI2MiseAJour.FenetresRetenuesEnPartie ||
                UI2MiseAJour.FenetresRetenuesAvantLEntree) { return false; }

            string titre;
            string texte = TexteDeLAvis(avis, abandon, out titre);
            // L'abandon ne re-tente pas.
            SolvedexDecisionDeMiseAJour decisionDeLAvis;
            // An abandon is never retried, even when a retry would otherwise be possible.
            bool reessayer = PeutReessayer(avis, out decisionDeLAvis) && !abandon;

            // Trois gestes : le site pour un refus durable de macOS, « Réessayer » quand
            // une mise à jour est encore offerte, sinon l'alerte simple.
            GesteDAvis geste = GesteDeLAvis(
                avis, abandon, reessayer,
                UI2MiseAJourModal.LienDuSiteOuvrable(decisionDeLAvis.Lien));
            // The link is copied into a local so the lambda captures a string, not the out
            // variable.
            string lien = decisionDeLAvis.Lien;
            // If the two-button modal can't be shown, the code falls through to the plain alert,
            // so the notice is still delivered.
            if (geste == GesteDAvis.Site
                && UI2ConfirmModal.DemanderAvecTexte(titre, texte, TermeSite, TermePlusTard, () => UI2MiseAJourModal.OuvrirLeLienDuSite(lien)))
            {
                // This branch is reached only when avis is not null, because GesteDeLAvis returns
                // Site only for a non-null notice. That makes avis.Issue safe to read here.
                Debug.Log("[BBBUI2] " + Tag + " avis=montre issue=" + avis.Issue
                          + " motif=" + avis.MotifDeLIssue + " geste=site refus=durable");
                SolvedexMiseAJourAuDemarrage.AvisMontre();
                return true;
            }
            if (geste == GesteDAvis.Reessayer)
            {
                // The decision is copied into a local that the retry callback captures.
                SolvedexDecisionDeMiseAJour visee = decisionDeLAvis;
                if (UI2ConfirmModal.DemanderAvecTexte(titre, texte, TermeReessayer, TermePlusTard, () => Reessayer(visee)))
                {
                    Debug.Log("[BBBUI2] " + Tag + " avis=montre issue=" + avis.Issue + " motif=" + avis.MotifDeLIssue + " reessayer=offert version=" + visee.VersionProposee);
                    SolvedexMiseAJourAuDemarrage.AvisMontre();
                    return true;
                }
                // Sans modale de choix, l'alerte simple prend le relais.
            }

            // A false result leaves the notice pending: AvisMontre is not called, so the next call
            // can replay it.
            if (!UI2AlertModal.AnnoncerTexte(titre, texte, "",
                GlypheDeLAvis(avis, abandon)))
            {
                return false;
            }
            // When avis is null this is an abandon, so the log writes placeholders instead of
            // dereferencing it.
            Debug.Log("[BBBUI2] " + Tag + " avis=montre issue=" + (avis == null ? "abandon" : avis.Issue)
                      + " motif=" + (avis == null ? "-" : avis.MotifDeLIssue));
            SolvedexMiseAJourAuDemarrage.AvisMontre();
            return true;
        }

        /// <summary>
        /// Les gestes de l'avis au lancement.
        /// </summary>
        public enum GesteDAvis
        {
            /// <summary>L'alerte simple.</summary>
            Alerte,
            /// <summary>Réessayer (ou plus tard).</summary>
            Reessayer,
            /// <summary>Ouvrir le site (ou plus tard).</summary>
            Site
        }

        /// <summary>Le geste offert par un avis de l'issue : testable sans modale.</summary>
        public static GesteDAvis GesteDeLAvis(
            SolvedexResultatDEchange avis, bool abandon, bool peutReessayer, bool siteOuvrable)
        {
            // A lasting macOS refusal is checked before the retry test, so it is never offered
            // "Retry", whatever peutReessayer says.
            if (!abandon && avis != null &&
                (avis.Issue == "non-installee" || avis.Issue == "restauration-incomplete") &&
                SolvedexRefusDurableMac.EstUnMotifDurable(avis.MotifDeLIssue))
            {
                // When the site link can't be opened, a plain alert is shown instead of a button
                // that would do nothing.
                return siteOuvrable ? GesteDAvis.Site : GesteDAvis.Alerte;
            }
            if (!abandon && peutReessayer)
            {
                return GesteDAvis.Reessayer;
            }
            return GesteDAvis.Alerte;
        }

        /// <summary>
        /// Un réessai a-t-il un sens pour cet avis ? Rend aussi la décision tenue.
        /// </summary>
        public static bool PeutReessayer(SolvedexResultatDEchange avis, out SolvedexDecisionDeMiseAJour decision)
        {
            // The out value is set before any early return, so a caller always gets the held
            // decision, even when the answer is false.
            decision = DecisionTenue();
            // A retry only makes sense for a failed or rolled-back install. A changed installation
            // or a lasting macOS refusal would fail again the same way.
            if (avis == null || (avis.Issue != "non-installee" && avis.Issue != "restauree") ||
                avis.MotifDeLIssue == "installation-modifiee" ||
                SolvedexRefusDurableMac.EstUnMotifDurable(avis.MotifDeLIssue))
            {
                // Un refus durable de macOS ne part pas en tentative.
                return false;
            }
            // Both conditions must hold: the held decision must still call for an update, and the
            // in-game route must be offered for it. Otherwise the notice falls back to the site or
            // the plain alert.
            return AppelleUneMiseAJour(decision) && UI2MiseAJourModal.VoieDuJeuOfferte(decision);
        }

        /// <summary>
        /// La décision du blocage en cours, sinon celle évaluée au démarrage.
        /// </summary>
        private static SolvedexDecisionDeMiseAJour DecisionTenue()
        {
            return UI2MiseAJour.BlocageEnCours
                ? UI2MiseAJour.DecisionDuBlocage
                : UI2MiseAJour.EvaluerAuBoot();
        }

        private static bool AppelleUneMiseAJour(SolvedexDecisionDeMiseAJour decision)
        {
            return decision.Verdict == SolvedexVerdictDeMiseAJour.Obsolete
                   || decision.Verdict == SolvedexVerdictDeMiseAJour.Disponible;
        }

        /// <summary>
        /// Relit la décision tenue et relance la mise à jour : la décision relue si elle
        /// appelle une mise à jour, sinon celle de l'avis. Rien ne part s'il n'y a plus
        /// de mise à jour.
        /// </summary>
        public static void Reessayer(SolvedexDecisionDeMiseAJour decisionDeLAvis)
        {
            SolvedexDecisionDeMiseAJour courante = DecisionTenue();
            // When no update remains, the retry is dropped instead of replaying an outdated
            // decision from the notice.
            if (courante.Verdict == SolvedexVerdictDeMiseAJour.AJour)
            {
                Debug.Log("[BBBUI2] " + Tag + " geste=reessayer issue=plus-de-mise-a-jour"
                          + " consequence=rien-ne-part");
                return;
            }
            // The freshly read decision takes priority, because it may offer a newer version than
            // the one named in the notice.
            SolvedexDecisionDeMiseAJour aRelancer = AppelleUneMiseAJour(courante)
                ? courante
                : decisionDeLAvis;
            Debug.Log("[BBBUI2] " + Tag + " geste=reessayer version=" + aRelancer.VersionProposee + " decision=" + (AppelleUneMiseAJour(courante) ? "relue" : "de-l-avis"));

            UI2MiseAJourModal.Reessayer(aRelancer);
        }

        /// <summary>
        /// Le texte d'un avis survenu au lancement, en mots de joueur — partagé
        /// par l'alerte et par le choix à deux boutons qui le précède.
        /// </summary>
        public static string TexteDeLAvis(
            SolvedexResultatDEchange avis, bool abandon, out string titre)
        {
            // An abandon, a missing notice and an incomplete rollback all share the reinstall
            // message. None of them leaves a known, intact version.
            if (abandon || avis == null || avis.Issue == "restauration-incomplete")
            {
                titre = "ui2_maj_auto_titre_non_installee";
                return Terme("ui2_maj_auto_reinstaller",
                    "The update couldn't be undone cleanly. Reinstall the game from the website.");
            }
            if (avis.Issue == "installee")
            {
                titre = "ui2_maj_auto_titre_installee";
                // On success the text is the shell's ShellId, not a localized version string.
                return Terme("ui2_maj_auto_installee", "Update installed:") + " " + avis.ShellId;
            }
            titre = "ui2_maj_auto_titre_non_installee";
            if (avis.MotifDeLIssue == "installation-modifiee")
            {
                return Terme("ui2_maj_auto_installation_modifiee",
                    "The game was reinstalled or changed meanwhile: the update was dropped, nothing was restored.");
            }
            if (avis.Issue == "non-installee" && avis.MotifDeLIssue == "jeu-toujours-ouvert")
            {
                return Terme("ui2_maj_auto_jeu_pas_ferme",
                    "The game didn't close in time: nothing was installed, your version is intact.");
            }
            if (avis.Issue == "non-installee" && avis.MotifDeLIssue == "mise-a-jour-non-demarree")
            {
                return Terme("ui2_maj_auto_non_demarree",
                    "The new version didn't start on this Mac: your previous version is back. Download the update from the website.");
            }
            // This text is the same as the mac-dossier family in TexteDEchec, so both screens
            // speak with one voice.
            if (avis.Issue == "non-installee" && SOLVEDEX.MiseAJour.SolvedexRefusDurableMac.EstUnMotifDurable(avis.MotifDeLIssue))
            {
                // Jamais « Réessayer » pour un échec qui durera.
                return Terme("ui2_maj_auto_echec_mac_dossier",
                    "macOS doesn't let the game replace itself where it is installed. Get the update from the website.");
            }
            // Any other motif gets a generic reason, followed by whether the previous version was
            // restored or left intact.
            return Terme("ui2_maj_auto_non_installee", "Reason:") + " "
                + RaisonDeLEchange(avis.MotifDeLIssue)
                + " " + (avis.Issue == "restauree"
                    ? Terme("ui2_maj_auto_version_retablie", "— your previous version has been restored.")
                    : Terme("ui2_maj_auto_version_intacte", "— your version is intact."));
        }

        /// <summary>
        /// Le glyphe du corps de la modale d'annonce : le succès seulement quand
        /// l'échange a tenu, sinon l'avertissement.
        /// </summary>
        public static string GlypheDeLAvis(SolvedexResultatDEchange avis, bool abandon)
        {
            // The success glyph appears only for a real install. An abandon or a missing notice
            // always shows the warning.
            return !abandon && avis != null && avis.Issue == "installee"
                ? "CheckCircle"
                : "Warning";
        }

        /// <summary>
        /// La cause d'un échange raté, en mots de joueur ; les motifs non reconnus
        /// retombent sur une erreur inattendue.
        /// </summary>
        public static string RaisonDeLEchange(string motif)
        {
            if (motif == "jeu-toujours-ouvert")
            {
                return Terme("ui2_maj_auto_raison_jeu_ouvert", "the game didn't close in time");
            }
            // Both motifs tell the player about a file, even though FamilleDEchec puts
            // fichier-manquant under security.
            if (motif == "fichier-prepare-invalide" || motif == "fichier-manquant")
            {
                return Terme("ui2_maj_auto_raison_fichier", "a downloaded file was incomplete");
            }
            // Every macOS folder refusal is caught here first, before the busy-file test.
            if (FamilleDEchec(motif) == "mac-dossier")
            {
                return Terme("ui2_maj_auto_raison_dossier", "the game folder can't be modified");
            }
            if (motif == "deplacement-impossible" || motif == "verrou-occupe")
            {
                return Terme("ui2_maj_auto_raison_fichier_occupe", "another program was using a game file");
            }
            if (motif == "chemin-trop-long" || motif == "point-d-analyse-refuse"
                || motif == "ecriture-impossible"
                || FamilleDEchec(motif) == "mac-dossier")
            {
                return Terme("ui2_maj_auto_raison_dossier", "the game folder can't be modified");
            }
            if (motif == "echange-interrompu")
            {
                return Terme("ui2_maj_auto_raison_interrompue", "the installation was interrupted");
            }
            if (FamilleDEchec(motif) == "securite")
            {
                return Terme("ui2_maj_auto_raison_securite", "the security check failed");
            }
            // An unknown, empty or null motif ends here. FamilleDEchec returns "autre" for null
            // without dereferencing it.
            return Terme("ui2_maj_auto_raison_inattendue", "an unexpected error occurred");
        }

        // ---- La jauge du paquet, quand les octets se mesurent --------------------------

        /// <summary>
        /// La jauge dit-elle quelque chose ? Oui pendant le téléchargement, quand la taille
        /// du paquet est connue (SolvedexPreparationDeCoquille.OctetsATelecharger).
        /// </summary>
        public static bool JaugeMesure(SolvedexPreparationDeCoquille preparation)
        {
            // A size of zero or less means the size is not known yet, and the gauge then measures
            // nothing.
            return preparation != null
                   && preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Telechargement
                   && preparation.OctetsATelecharger > 0;
        }

        /// <summary>La fraction du paquet reçue, 0 à 1.</summary>
        public static float FractionDeTelechargement(SolvedexPreparationDeCoquille preparation)
        {
            // With no known size, this returns 0 rather than dividing by zero or by a negative
            // total.
            if (!JaugeMesure(preparation))
            {
                return 0f;
            }
            // The cast to double comes before the division; a division of two longs would truncate
            // every partial download to 0. For example, 3 145 728 of 10 485 760 bytes gives 0.3.
            double fraction = (double)preparation.OctetsRecus / preparation.OctetsATelecharger;
            // The fraction is clamped to the range 0 to 1, so a received count above the announced
            // size, or below zero, never pushes the gauge out of bounds.
            return fraction <= 0d ? 0f : (fraction >= 1d ? 1f : (float)fraction);
        }

        /// <summary>Les octets, en mégaoctets à une décimale.</summary>
        public static string Mo(long octets)
        {
            // 1048576 is 1024 × 1024, so this counts binary megabytes: 5 242 880 bytes shows as
            // "5.0". The invariant culture always writes a dot, so the only separator to swap
            // later is the one put here.
            string texte = (octets / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);
            // En français, la virgule : les mots du joueur.
            return UI2Strings.CurrentLanguageIsFrench() ? texte.Replace('.', ',') : texte;
        }

        private static string Terme(string terme, string repli)
        {
            // The English fallback is shown whenever the key doesn't resolve for the current
            // language.
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
        }
    }
}
