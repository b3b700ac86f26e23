using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Online;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Contrat d'affichage du reçu de fin de partie (D14, ADR-0108) — seuls les faits
    /// attestés (ADR-0106) peuvent apparaître (R6). Projection pure sans I/O : le reçu
    /// arrive du supervisor (backlog L 6.2.1, AckFin/GetRecu), l'interface s'alimente vue
    /// par vue par le pousser-récupérer (RelecteurDeRecus). Le solde et la progression
    /// après octroi viennent des autres services (wallet-economy L 6.1.1, savoirs L 6.1.3,
    /// saisons-progression L 6.1.5) et entrent par projection optionnelle, absentes sans jeton valide.
    /// </summary>
    public static class UI2Recus
    {
        public const string CapabiliteRecus = "match_receipts";
        public const string Tag = "UI2_RECU";
        public const string FilTag = "UI2_RECU_FIL";
        public const string GenreInconnuTag = "UI2_RECU_OCTROI_INCONNU";

        // Genres d'octroi — contrat wallet v2 (docs/knowledge/ledger-api.md), partagés avec
        // UI2Wallet : deux copies divergentes seraient incohérentes.
        public const string GenreOr = "soft";
        public const string GenreCristal = "premium";
        public const string GenreJeton = "generation_token";
        public const string GenreXpDeCompte = "account_xp";
        public const string GenreXpDeSaison = "season_xp";
        public const string GenreAvanceDeQuete = "quest_progress";

        public const string SourceClassee = "ranked";
        public const string SourceCasual = "casual";

        // Pourquoi un reçu servi n'a pas crédité — clés de la famille recus
        // (docs/presentation/ui2-strings.md).
        public const string RaisonAbandon = "recu_non_credite_abandon";
        public const string RaisonCustom = "recu_non_credite_custom";
        public const string RaisonNonCrediteInconnue = "recu_non_credite_inconnu";

        /// <summary>Groupe d'une ligne du détail : par origine (R7), une ligne par défi.</summary>
        public enum OrigineDetail
        {
            Partie = 0,
            VictoireDuJour = 1,
            Defi = 2,
            Compte = 3,
            Autre = 4,
        }

        /// <summary>
        /// Une ligne du détail (R7) : le groupement de `octrois` par origine connue. Les montants
        /// suivent les totaux par axe (ADR-0077) ; `horsTotaux` porte les octrois sortis des
        /// totaux.
        /// </summary>
        public sealed class LigneDetail
        {
            public OrigineDetail origine;
            public UI2Progression.Defi defi;
            public UI2TexteServi titresDuDefi;
            public UI2TexteServi titresDeSaison;
            public string titreDeSaison;
            public int xpSaison;
            public int baps;
            public int credits;
            public int jetons;
            public int xpCompte;
            public IList<Octroi> horsTotaux = new List<Octroi>();
        }

        /// <summary>
        /// En lecture seule, sans réseau : compose des lignes déjà servies. `octrois` est ignoré
        /// hors reçu servi, dont la liste complète est connue. Les natures de butin et l'XP de
        /// saison forment les totaux (ADR-0077), complétés par nature et par origine.
        /// </summary>
        public static IList<LigneDetail> Detailler(Recu recu)
        {
            List<LigneDetail> lignes = new List<LigneDetail>();
            // An unserved receipt, or one whose grants are not known, yields an empty list rather
            // than partial lines.
            if (!recu.servi || !recu.octroisConnus || recu.octrois == null)
            {
                return lignes.AsReadOnly();
            }

            foreach (Octroi octroi in recu.octrois)
            {
                UI2Progression.Defi defi;
                OrigineDetail origine = OrigineDe(recu, octroi, out defi);
                // Non-challenge origins merge into one line each; challenge lines merge only on
                // the same key and period, so the same challenge in two periods gives two lines.
                LigneDetail ligne = lignes.Find(candidate =>
                    candidate.origine == origine
                    && (origine != OrigineDetail.Defi
                        || (candidate.defi.clef == defi.clef && candidate.defi.periode == defi.periode)));
                if (ligne == null)
                {
                    ligne = new LigneDetail
                    {
                        origine = origine,
                        defi = defi,
                        titresDeSaison = recu.saisonTitres,
                        titreDeSaison = recu.saisonTitre,
                    };
                    UI2TexteServi serverTitle;
                    // A server title is attached only when the challenge key is non-empty and
                    // present in the served dictionary; otherwise titresDuDefi stays default.
                    if (origine == OrigineDetail.Defi && recu.titresDesDefis != null
                        && !string.IsNullOrEmpty(defi.clef) && recu.titresDesDefis.TryGetValue(defi.clef, out serverTitle))
                    {
                        ligne.titresDuDefi = serverTitle;
                    }

                    lignes.Add(ligne);
                }

                // Amounts are added with no overflow check; unknown kinds and quest progress go to
                // horsTotaux and into no total.
                switch (octroi.genre)
                {
                    case GenreOr: ligne.baps += octroi.quantite; break;
                    case GenreCristal: ligne.credits += octroi.quantite; break;
                    case GenreJeton: ligne.jetons += octroi.quantite; break;
                    case GenreXpDeSaison: ligne.xpSaison += octroi.quantite; break;
                    case GenreXpDeCompte: ligne.xpCompte += octroi.quantite; break;
                    default: ligne.horsTotaux.Add(octroi); break;
                }
            }

            // Lines sort by origin enum value, then challenge key, then period, ordinally; null
            // keys sort before any string.
            lignes.Sort((a, b) =>
            {
                int order = a.origine.CompareTo(b.origine);
                if (order == 0)
                {
                    order = string.Compare(a.defi.clef, b.defi.clef, StringComparison.Ordinal);
                    if (order == 0)
                    {
                        order = string.Compare(a.defi.periode, b.defi.periode, StringComparison.Ordinal);
                    }
                }

                return order;
            });
            foreach (LigneDetail ligne in lignes)
            {
                // horsTotaux is replaced by a read-only copy so callers cannot alter a line's
                // grants after composition.
                ligne.horsTotaux = new List<Octroi>(ligne.horsTotaux).AsReadOnly();
            }

            return lignes.AsReadOnly();
        }

        /// <summary>Contrat wallet v2 (depot et clef d'idempotence) et costs.go, BPs de partie.</summary>
        private static OrigineDetail OrigineDe(Recu recu, Octroi octroi, out UI2Progression.Defi defi)
        {
            defi = default(UI2Progression.Defi);
            // Account XP from the progression ledger is always Compte, checked before the match
            // key, so it never lands in Partie.
            if (octroi.genre == GenreXpDeCompte && octroi.registre == "progression")
            {
                return OrigineDetail.Compte;
            }

            bool monnaieOuJeton = octroi.genre == GenreOr || octroi.genre == GenreCristal || octroi.genre == GenreJeton;
            bool progressionDePartie = octroi.genre == GenreXpDeSaison || octroi.genre == GenreAvanceDeQuete;
            // A grant counts only when its ledger fits its kind: currencies and tokens must come
            // from "ledger", season XP and quest progress from "progression"; any other pairing is
            // Autre.
            if (!monnaieOuJeton && !progressionDePartie || octroi.registre != (monnaieOuJeton ? "ledger" : "progression"))
            {
                return OrigineDetail.Autre;
            }

            string suffixe;
            if (!string.IsNullOrEmpty(recu.matchId)
                && SuffixeDuCompte(octroi.clef, "match:" + recu.matchId + ":account:", out suffixe))
            {
                // The daily win is recognised only as gold under the exact suffix
                // "daily-win:soft"; any other kind with that suffix is not a daily win.
                if (octroi.genre == GenreOr && suffixe == "daily-win:soft")
                {
                    return OrigineDetail.VictoireDuJour;
                }

                if (SuffixeDuGain(suffixe, octroi.genre) || (octroi.genre == GenreAvanceDeQuete && SuffixeDeProgressionDeDefi(suffixe)))
                {
                    return OrigineDetail.Partie;
                }
            }

            // Challenge matching needs both the full snapshot and the completed list; without them
            // an unmatched grant stays Autre instead of being guessed.
            if (!recu.instantaneConnu || !recu.defisTerminesConnus || recu.defisTermines == null)
            {
                return OrigineDetail.Autre;
            }

            // A grant is tied to a challenge only when exactly one completed challenge claims its
            // key; zero or several matches both fall back to Autre and the challenge is cleared,
            // so no grant is shared across two challenges.
            int correspondances = 0;
            foreach (UI2Progression.Defi connu in recu.defisTermines)
            {
                // Challenges that are not authoritative, not complete, carry a key or period
                // outside the wallet identifier rules, or lack a fallback title are never
                // candidates.
                if (!connu.autoritaire || !connu.complete || !IdentifiantEconomique(connu.clef)
                    || !IdentifiantEconomique(connu.periode) || string.IsNullOrWhiteSpace(connu.repli))
                {
                    continue;
                }

                string prefixe = "quest:" + connu.clef + ":" + connu.periode + ":account:";
                if (!SuffixeDuCompte(octroi.clef, prefixe, out suffixe))
                {
                    continue;
                }

                // "automatic:" is 10 characters and "claim:" is 6; the remainder must be the same
                // gain suffix a match grant would carry, e.g.
                // "quest:q1:w1:account:<id>:claim:soft" yields "soft".
                string gain = suffixe.StartsWith("automatic:", StringComparison.Ordinal) ? suffixe.Substring(10)
                    : suffixe.StartsWith("claim:", StringComparison.Ordinal) ? suffixe.Substring(6)
                    : null;
                if (gain != null && SuffixeDuGain(gain, octroi.genre))
                {
                    defi = connu;
                    correspondances++;
                }
            }

            if (correspondances == 1)
            {
                return OrigineDetail.Defi;
            }

            defi = default(UI2Progression.Defi);
            return OrigineDetail.Autre;
        }

        private static bool SuffixeDuCompte(string clef, string prefixe, out string suffixe)
        {
            suffixe = string.Empty;
            if (clef == null || !clef.StartsWith(prefixe, StringComparison.Ordinal))
            {
                return false;
            }

            int debut = prefixe.Length;
            // The account segment after the prefix is 37 characters: a four-character tag, 32
            // lowercase hex digits and a closing ':'; the suffix starts right after it. The length
            // must exceed prefix + 37 so the suffix is never empty.
            if (clef.Length <= debut + 37 || string.CompareOrdinal(clef, debut, "solvedex_", 0, 4) != 0 || clef[debut + 36] != ':')
            {
                return false;
            }

            // Only lowercase hex is accepted; an uppercase digit makes the whole key unmatched, so
            // the grant falls to Autre rather than Partie or Defi.
            for (int index = debut + 4; index < debut + 36; index++)
            {
                if ((clef[index] < '0' || clef[index] > '9') && (clef[index] < 'a' || clef[index] > 'f'))
                {
                    return false;
                }
            }

            suffixe = clef.Substring(debut + 37);
            return true;
        }

        private static bool SuffixeDuGain(string suffixe, string genre)
        {
            if (genre == GenreOr || genre == GenreCristal || genre == GenreJeton)
            {
                return suffixe == genre;
            }

            // Season XP suffix is "season:<id>:xp": 7 characters before the id and 3 after, so
            // Length > 10 guarantees a non-empty id, e.g. "season:s1:xp" gives "s1".
            return genre == GenreXpDeSaison
                && suffixe.StartsWith("season:", StringComparison.Ordinal)
                && suffixe.EndsWith(":xp", StringComparison.Ordinal)
                && suffixe.Length > 10
                && IdentifiantEconomique(suffixe.Substring(7, suffixe.Length - 10));
        }

        /// <summary>Progression de défi d'un match, compte du receveur sur son axe — R7.</summary>
        private static bool SuffixeDeProgressionDeDefi(string suffixe)
        {
            if (!suffixe.StartsWith("quest:", StringComparison.Ordinal))
            {
                return false;
            }

            // The search starts at 6, just after "quest:"; separateur > 6 rejects an empty
            // challenge key, and an empty period fails IdentifiantEconomique.
            int separateur = suffixe.IndexOf(':', 6);
            return separateur > 6
                && IdentifiantEconomique(suffixe.Substring(6, separateur - 6))
                && IdentifiantEconomique(suffixe.Substring(separateur + 1));
        }

        /// <summary>Identifiant du contrat wallet v2 : lettres, chiffres, `_` ou `-`, jamais vide.</summary>
        private static bool IdentifiantEconomique(string valeur)
        {
            if (string.IsNullOrEmpty(valeur))
            {
                return false;
            }

            foreach (char c in valeur)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not just ASCII.
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                {
                    return false;
                }
            }

            return true;
        }

        // Nature du butin — ADR-0077 : jamais de devise unique, jamais de cumul de deux axes.
        public static ClasseDOctroi ClasserLeGenre(string genre, out UI2Progression.NatureDeValeur nature)
        {
            nature = UI2Progression.NatureDeValeur.Aucune;
            switch (genre)
            {
                case GenreOr:
                    nature = UI2Progression.NatureDeValeur.Or;
                    return ClasseDOctroi.Butin;
                case GenreCristal:
                    nature = UI2Progression.NatureDeValeur.CristalViolet;
                    return ClasseDOctroi.Butin;
                case GenreJeton:
                    nature = UI2Progression.NatureDeValeur.JetonDeCreation;
                    return ClasseDOctroi.Butin;
                case GenreXpDeSaison:
                    nature = UI2Progression.NatureDeValeur.XpDeSaison;
                    return ClasseDOctroi.XpDeSaison;
                case GenreXpDeCompte:
                case GenreAvanceDeQuete:
                    return ClasseDOctroi.HorsButin;
                default:
                    return ClasseDOctroi.Inconnue;
            }
        }

        /// <summary>Certaines servent les titres par langue ; les reçus historiques gardent le libellé hérité pour chaque langue.</summary>
        public static string TitreDeLaSaison(Recu recu, string langue)
        {
            return UI2TextesServis.Resoudre(recu.saisonTitres, null, recu.saisonTitre ?? string.Empty, langue);
        }

        /// <summary>Titre servi du défi terminé, sinon le texte local, sinon le repli du défi.</summary>
        public static string TitreDuDefiTermine(Recu recu, UI2Progression.Defi defi, string langue, Func<string> local)
        {
            UI2TexteServi serverTitle;
            if (recu.titresDesDefis == null || string.IsNullOrEmpty(defi.clef) || !recu.titresDesDefis.TryGetValue(defi.clef, out serverTitle))
            {
                serverTitle = default(UI2TexteServi);
            }

            return UI2TextesServis.Resoudre(serverTitle, langue, local ?? (() => defi.repli));
        }

        /// <summary>
        /// Clé de raison d'un reçu non crédité, ou chaîne vide si le reçu est crédité ou non
        /// servi : l'appelant n'affiche la note que sur ce qu'elle désigne.
        /// </summary>
        public static string RaisonDuNonCredit(Recu recu)
        {
            // Unserved and credited receipts both give an empty key, so callers must check servi
            // themselves to tell them apart.
            if (!recu.servi || recu.credite)
            {
                return string.Empty;
            }

            // Abandon takes precedence over the custom policy when both hold.
            if (recu.abandonne)
            {
                return RaisonAbandon;
            }

            if (recu.politique == PolitiqueDeCredit.PersonnaliseeSansCredit)
            {
                return RaisonCustom;
            }

            return RaisonNonCrediteInconnue;
        }

        /// <summary>Total par axe (ADR-0077) : Or, Cristal violet ou jeton de création, jamais mêlés.</summary>
        public static int TotalDe(Recu recu, ClasseDOctroi classe, UI2Progression.NatureDeValeur nature)
        {
            // Totals are zero, not absent, when grants are unknown, so a zero shown here does not
            // prove nothing was granted.
            if (!recu.servi || !recu.octroisConnus || recu.octrois == null)
            {
                return 0;
            }

            int somme = 0;
            for (int i = 0; i < recu.octrois.Count; i++)
            {
                Octroi octroi = recu.octrois[i];
                if (octroi.classe != classe)
                {
                    continue;
                }

                // Pour le butin, seule la nature demandée compte.
                if (classe != ClasseDOctroi.Butin || octroi.nature == nature)
                {
                    somme += octroi.quantite;
                }
            }

            return somme;
        }

        public static int XpDeSaisonGagnee(Recu recu)
        {
            return TotalDe(recu, ClasseDOctroi.XpDeSaison, UI2Progression.NatureDeValeur.XpDeSaison);
        }

        // Trio du reçu, ordre fixe de l'ADR-0077 ; la monnaie principale Or prime, Cristal et jeton secondaires.
        public static readonly UI2Progression.NatureDeValeur[] NaturesDeButin = new[]
        {
            UI2Progression.NatureDeValeur.Or,
            UI2Progression.NatureDeValeur.CristalViolet,
            UI2Progression.NatureDeValeur.JetonDeCreation,
        };

        public static int ButinDe(Recu recu, UI2Progression.NatureDeValeur nature)
        {
            return TotalDe(recu, ClasseDOctroi.Butin, nature);
        }

        /// <summary>Bijou de la nature : Or, Cristal violet ou Jeton de Création.</summary>
        public static Sprite PieceDe(Sprite[] iconesDeNature, UI2Progression.NatureDeValeur nature)
        {
            return UI2LeaderboardRow.PieceCuite(iconesDeNature, (int)nature);
        }

        /// <summary>
        /// Inscrit le trio du reçu dans les pastilles : montant écrit en clair dans `ui2_fin_fil_gain`
        /// et bijou de la nature. Le zéro, ou une nature sans bijou, éteint la paire. L'ordre suit
        /// `natures`, pas celui des totaux.
        /// Renvoie le nombre de pastilles allumées — le fil, qui masque sa ligne sans gain, en a besoin.
        /// </summary>
        public static int PoserLesPastilles(
            Pastille[] pastilles,
            Sprite[] iconesDeNature,
            Recu recu,
            UI2Progression.NatureDeValeur[] natures,
            string langue)
        {
            if (pastilles == null)
            {
                return 0;
            }

            int allumees = 0;
            for (int i = 0; i < pastilles.Length; i++)
            {
                Pastille pastille = pastilles[i];
                // Slots beyond the natures array fall back to the enum default nature.
                UI2Progression.NatureDeValeur nature = natures != null && i < natures.Length
                    ? natures[i]
                    : default(UI2Progression.NatureDeValeur);
                int quantite = ButinDe(recu, nature);
                Sprite piece = PieceDe(iconesDeNature, nature);
                // A slot lights only with a positive amount and an icon; a missing icon for a
                // positive amount is logged and the slot stays dark rather than showing an amount
                // with no jewel.
                bool allumee = quantite > 0 && piece != null;
                if (quantite > 0 && piece == null)
                {
                    Debug.LogWarning("[BBBUI2] " + Tag + " nature-sans-piece nature=" + nature
                        + " quantite=" + quantite + " consequence=pastille-eteinte-plutot-qu-habillee");
                }

                if (pastille.piece != null)
                {
                    pastille.piece.gameObject.SetActive(allumee);
                    pastille.piece.sprite = allumee ? piece : null;
                    // Colour is reset on every call so a tint left from earlier use does not carry
                    // over.
                    pastille.piece.color = Color.white;
                }

                if (pastille.montant != null)
                {
                    pastille.montant.gameObject.SetActive(allumee);
                    pastille.montant.text = allumee
                        ? UI2Strings.Format("ui2_fin_fil_gain", langue, "+{0}", quantite.ToString(CultureInfo.InvariantCulture))
                        : string.Empty;
                }

                if (allumee)
                {
                    allumees++;
                }
            }

            return allumees;
        }

        // Identité du match courant et match du reçu publié : un reçu n'y vaut que pour son match.
        private static string matchIdDeLaPartie = string.Empty;
        private static string matchIdDuRecu = string.Empty;
        private static Recu recuDeLaPartie;

        /// <summary>Clé d'idempotence et de fil du match de la partie (`SOLVEDEX_MATCH_ID` / `match_id`), vide sinon. En lecture seule — publiée par l'abonnement à <see cref="OnlineMatchIdentity"/> (<see cref="SAbonnerALIdentiteDuReseau"/>).</summary>
        public static string MatchIdDeLaPartie
        {
            get { return matchIdDeLaPartie; }
        }

        /// <summary>Reçu de la partie servi par le backend, dès sa réception, sans attendre le graphe.</summary>
        public static void PublierLeRecuDeLaPartie(string matchIdDemande, Recu recu)
        {
            // Ids are trimmed and whitespace-only ids count as absent, matching
            // PublierLIdentiteDuMatch so the ordinal comparison lines up.
            matchIdDuRecu = string.IsNullOrWhiteSpace(matchIdDemande) ? string.Empty : matchIdDemande.Trim();
            recuDeLaPartie = recu;
            Debug.Log("[BBBUI2] " + Tag + " recu=" + (recu.servi ? "servi" : "absent")
                + " match=" + (matchIdDuRecu.Length == 0 ? "<absent>" : matchIdDuRecu)
                + " place=" + recu.placement + "/" + recu.participants
                + " credite=" + (recu.credite ? 1 : 0)
                + " octrois=" + (recu.octroisConnus
                    ? (recu.octrois == null ? 0 : recu.octrois.Count).ToString(CultureInfo.InvariantCulture)
                    : "<inconnus>")
                + " saison=" + (recu.saisonConnue ? recu.saisonId : "<aucune>"));
        }

        public static void OublierLeRecuDeLaPartie()
        {
            matchIdDuRecu = string.Empty;
            recuDeLaPartie = default(Recu);
        }

        /// <summary>Le reçu de la partie en cours, le cas échéant.</summary>
        public static bool TryRecuDeLaPartie(out Recu recu)
        {
            recu = recuDeLaPartie;
            // The stored receipt is returned even when false, so callers must honour the result;
            // it is valid only when served and published for the current, non-empty match id.
            return recuDeLaPartie.servi
                && matchIdDeLaPartie.Length > 0
                && string.Equals(matchIdDuRecu, matchIdDeLaPartie, StringComparison.Ordinal);
        }

        /// <summary>Publie l'identité du match courant et oublie un reçu publié pour un autre match.</summary>
        public static void PublierLIdentiteDuMatch(string matchId)
        {
            string identifiant = string.IsNullOrWhiteSpace(matchId) ? string.Empty : matchId.Trim();
            // Publishing the same id again keeps the receipt; any change, including to empty,
            // drops it before the new identity is set.
            if (!string.Equals(matchIdDuRecu, identifiant, StringComparison.Ordinal))
            {
                // Positions attestées par des reçus du match d'avant (ADR-0106 : jamais réattribuées).
                OublierLeRecuDeLaPartie();
            }

            matchIdDeLaPartie = identifiant;
            Debug.Log("[BBBUI2] " + Tag + " identite=" + (matchIdDeLaPartie.Length == 0 ? "<absente>" : matchIdDeLaPartie));
        }

        /// <summary>Chemin normal : l'identité d'armement arrive par l'URL, quelle que soit l'amorce du reçu.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void SAbonnerALIdentiteDuReseau()
        {
            // Removing before adding keeps one subscription when this runs again, such as on a
            // domain reload with static state kept.
            OnlineMatchIdentity.Changed -= PublierLIdentiteDuMatch;
            OnlineMatchIdentity.Changed += PublierLIdentiteDuMatch;
        }

        private static readonly List<Recu> fil = new List<Recu>();
        private static string curseurSuivant = string.Empty;
        private static bool filCharge;

        /// <summary>Les matchs passés du fil — les champs économiques ne sont jamais remplis à partir de ceux-ci (R3).</summary>
        public static IList<Recu> Fil
        {
            get { return fil; }
        }

        public static bool FilCharge
        {
            get { return filCharge; }
        }

        public static string CurseurSuivant
        {
            get { return curseurSuivant; }
        }

        /// <summary>Une demande de page de plus est utile tant que le backend a renvoyé un curseur opaque.</summary>
        public static bool AUneSuite
        {
            // No more pages before the first is loaded, nor once the server returns an empty
            // cursor.
            get { return filCharge && curseurSuivant.Length > 0; }
        }

        /// <summary>Première page, dans l'ordre serveur : c'est le backend qui trie.</summary>
        public static void PoserLaPremierePage(IList<Recu> recus, string curseur)
        {
            fil.Clear();
            if (recus != null)
            {
                // Entries are appended as served, with no deduplication; DejaAuFil is the check
                // for a match already present.
                fil.AddRange(recus);
            }

            curseurSuivant = string.IsNullOrEmpty(curseur) ? string.Empty : curseur;
            filCharge = true;
            Debug.Log("[BBBUI2] " + FilTag + " page=1 items=" + fil.Count + " suite=" + (curseurSuivant.Length > 0 ? 1 : 0));
        }

        /// <summary>Page suivante, ajoutée telle que le serveur l'a servie — le tri demeure le sien.</summary>
        public static void AjouterUnePage(IList<Recu> recus, string curseur)
        {
            // A later page is appended even if the history was cleared and never loaded, and
            // filCharge is left unchanged.
            if (recus != null)
            {
                fil.AddRange(recus);
            }

            curseurSuivant = string.IsNullOrEmpty(curseur) ? string.Empty : curseur;
            Debug.Log("[BBBUI2] " + FilTag + " page=+1 items=" + fil.Count + " suite=" + (curseurSuivant.Length > 0 ? 1 : 0));
        }

        /// <summary>Efface fil et remplissage — une prochaine fiche relistera sans repartir d'une page périmée.</summary>
        public static void Oublier()
        {
            fil.Clear();
            curseurSuivant = string.Empty;
            filCharge = false;
        }

        /// <summary>Réinitialise l'état — tests uniquement, à l'image d'<c>UI2Account.ResetForTests</c>.</summary>
        public static void ResetForTests()
        {
            fil.Clear();
            curseurSuivant = string.Empty;
            filCharge = false;
            matchIdDeLaPartie = string.Empty;
            matchIdDuRecu = string.Empty;
            recuDeLaPartie = default(Recu);
        }

        public static bool DejaAuFil(string matchId)
        {
            // An empty or null id is never reported as present, even if a history entry has an
            // empty id.
            if (string.IsNullOrEmpty(matchId))
            {
                return false;
            }

            for (int i = 0; i < fil.Count; i++)
            {
                if (string.Equals(fil[i].matchId, matchId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Ordre strict du tri serveur (instant desc, match_id desc) — sert à attester les pages reçues.</summary>
        public static bool EstStrictementApres(Recu precedent, Recu suivant)
        {
            // Descending order: later instant first, then higher match id by ordinal comparison;
            // equal instant and id return false, so duplicates fail the strict order.
            int comparaison = DateTime.Compare(suivant.survenuLe, precedent.survenuLe);
            if (comparaison != 0)
            {
                return comparaison < 0;
            }

            return string.CompareOrdinal(suivant.matchId, precedent.matchId) < 0;
        }

        /// <summary>
        /// Issue du calcul de cote servi par le backend (<c>retour.Cote</c>, ADR-0107 et backlog P 4.1).
        /// Projection en consommation seule : jamais recalculée depuis `scoreboard`, et
        /// seules les paires camp/cote des vues reçues alimentent les champs avant/après.
        /// </summary>
        public struct CoteDeFin
        {
            public string mode;
            public double coteAvant;
            public double coteApres;
            public double delta;

            public int pointsAvant;
            public int pointsApres;
            public int deltaPoints;

            // Palier de rang résolu par le backend, identifiant stable de contenu puis rendu par
            // présentation-communaute ; l'indice local ne sert qu'à comparer avant et après.
            public string palierAvantCle;
            public string palierApresCle;
            public int palierAvant;
            public int palierApres;

            /// <summary>Sens de la traversée du palier : 1 montée, 0 stable ou non déterminé, -1 descente.</summary>
            public int SensDuPalier
            {
                // A negative tier index on either side means undetermined and gives 0, so no rise
                // or fall is reported.
                get { return palierAvant >= 0 && palierApres >= 0 ? Math.Sign(palierApres - palierAvant) : 0; }
            }

            public bool MonteeDePalier
            {
                get { return SensDuPalier > 0; }
            }

            public bool DescenteDePalier
            {
                get { return SensDuPalier < 0; }
            }
        }

        /// <summary>Genre d'un participant du scoreboard d'un reçu servi — projection pure fidèle au backend.</summary>
        public enum GenreDeParticipant
        {
            Inconnu = 0,
            Compte = 1,
            Bot = 2,
        }

        /// <summary>
        /// Mode d'attestation du match côté backend (ADR-0106) : classée déposée par le serveur,
        /// casual rapportée. Décide la clarification R8 (« BP bot comptés »).
        /// </summary>
        public enum ModeDeDepot
        {
            Inconnu = 0,
            ServeurAtteste = 1,
            Declaratif = 2,
        }

        /// <summary>Classe d'un octroi du reçu, d'après le genre servi par le contrat v2 (`ledger-api.md`).</summary>
        public enum ClasseDOctroi
        {
            /// <summary>Monnaie et universels de création : or, cristal, jeton.</summary>
            Butin = 1,
            /// <summary>XP de saison, octroi dédié à la barre de progression.</summary>
            XpDeSaison = 2,
            /// <summary>XP de compte et avancée de défi : jamais du butin (R9).</summary>
            HorsButin = 3,
            /// <summary>Hors contrat v2 : non sommé, jamais affiché comme du butin.</summary>
            Inconnue = 0,
        }

        /// <summary>Un octroi du reçu servi, classé selon le contrat `ledger-api.md` et l'ADR-0077.</summary>
        public struct Octroi
        {
            public string clef;
            public string registre;
            public string genre;
            public int quantite;
            public ClasseDOctroi classe;
            public UI2Progression.NatureDeValeur nature;
        }

        /// <summary>Politique de crédit du reçu servi : absence de preuve, branche custom, ou branche gameplay.</summary>
        public enum PolitiqueDeCredit
        {
            Inconnue = 0,
            Creditee = 1,
            PersonnaliseeSansCredit = 2,
        }

        /// <summary>Une ligne de tableau du reçu ou du fil — `solvedexId` vide pour un bot ou un invité (R2).</summary>
        public struct Participant
        {
            public string solvedexId;
            public string displayName;
            public int placement;
            public GenreDeParticipant genre;
            public bool anonymise;
        }

        /// <summary>Paire de pièce et montant d'une pastille du reçu de fin — le wiring Inspector, la logique reste ici.</summary>
        [Serializable]
        public struct Pastille
        {
            /// <summary>Bijou de la nature.</summary>
            public Image piece;
            /// <summary>Montant écrit en clair.</summary>
            public TextMeshProUGUI montant;
        }

        /// <summary>
        /// Champs du reçu — les champs vides, nuls ou `...Connue == false` signifient « donnée
        /// absente du reçu servi » (backlog L 6.2.1 : aucun champ d'octroi ni de durée) ; l'interface
        /// n'invente alors ni fait, ni montant, ni durée (R8). `placement` est 1-indexé,
        /// 0 = inconnu. `...Connue` avec liste nulle : reçu non servi.
        /// Une cote absente reste une `cote` par défaut, `coteServie == false`.
        /// </summary>
        public struct Recu
        {
            public bool servi;
            public string matchId;
            public string source;
            /// <summary>Mode de dépôt côté backend (ADR-0106) : casual `Declaratif`, classée `ServeurAtteste`.</summary>
            public ModeDeDepot depot;
            /// <summary>
            /// Instant de fermeture du match, immuable côté backend (ADR-0106 = « le match, seule
            /// source de vérité »). Tri et groupement du fil seulement — jamais une date de gain
            /// client (R3). <c>default</c> hors reçu servi.
            /// </summary>
            public DateTime survenuLe;
            /// <summary>Un reçu servi par le backend ne veut pas dire un gain crédité ; ce booléen est la preuve.</summary>
            public bool credite;
            /// <summary>Politique par défaut ou <c>custom_match</c> : une absence de preuve n'est pas un crédit refusé.</summary>
            public PolitiqueDeCredit politique;
            /// <summary>Fin anticipée du match — absence de preuve si inconnue.</summary>
            public bool abandonne;
            public int placement;
            public int participants;
            public bool scoreboardConnu;
            public IList<Participant> scoreboard;
            public string mode;
            public int dureeSecondes;
            /// <summary>
            /// Octrois servis, bruts et attestés après la preuve d'autorité. `octroisConnus == false` veut
            /// dire « non servis » ; les totaux valent alors zéro.
            /// </summary>
            public bool octroisConnus;
            public IList<Octroi> octrois;
            /// <summary>RPC enrichi attestant un instantané saison/défis complet sans confondre snapshot manquant et défi actif absent.</summary>
            public bool instantaneConnu;
            /// <summary>
            /// Saison active du receveur après la règle serveur : le gain sur la barre NE vient PAS du
            /// recu servi (backlog saisons-progression 6.1.5 l'exclut explicitement, R8) mais
            /// du pousser-recuperer `account_period_progress`, resolu localement par
            /// <c>UI2Account.TrouverGainDepuisGraphe</c> a partir de ces champs.
            /// </summary>
            public bool saisonConnue;
            public string saisonId;
            public string saisonTitre;
            /// <summary>Titres servis par langue : le fil local relit la saison de chaque match passé, pas celle d'aujourd'hui.</summary>
            public UI2TexteServi saisonTitres;
            public string saisonPhase;
            public int saisonXp;
            public int saisonPalier;
            public bool victoireQuotidienne;
            public bool premierMatchDuJour;
            /// <summary>Défis terminés du receveur : seul le détail nomme un défi.</summary>
            public bool defisTerminesConnus;
            public IList<UI2Progression.Defi> defisTermines;
            /// <summary>Titres serveur des défis, indexés par clé stable.</summary>
            public IDictionary<string, UI2TexteServi> titresDesDefis;
            public bool succesEvalues;
            public IList<UI2SuccesDebloque> succesDebloques;
            public bool partieClassee;
            /// <summary>
            /// `true` quand le calcul de cote de ce match est servi — une clarification préalable
            /// (R8) n'est alors pas requise pour la lecture de fin de partie.
            /// </summary>
            public bool coteServie;
            public CoteDeFin cote;
        }
    }
}
