/*
 * Shows the player's invoices and credit notes, fetched from a server transport one page at a
 * time. They appear in a fixed pool of row widgets, and a detail panel shows one document. Ouvrir
 * wires the buttons once, resets the state and asks for the first page. Each request goes through
 * Lire, whose callback stores the page, the next-page cursor or an error code and then calls
 * Poser. Poser is the single redraw: it keeps the panels below the back button, switches between
 * list and detail, fills the rows and the status line, and toggles the older-page and retry
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Font = TMPro.TMP_FontAsset;
using Text = System.String;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les factures et avoirs du joueur, lus au serveur page par page : une liste de
    /// lignes (numéro, date, montant, article) et, au toucher d'une ligne, le document
    /// complet.
    /// </summary>
    public sealed class UI2MesFactures : MonoBehaviour
    {
        public TextMeshProUGUI titre;
        public RectTransform liste;
        /// <summary>
        /// Fixed pool of row widgets, where row i shows lus[i]. Its length also sets the page size
        /// asked of the server, clamped to 1..50.
        /// </summary>
        public Ligne[] lignes = new Ligne[0];
        public TextMeshProUGUI etat;
        public UI2ButtonStyle boutonPlusAnciennes;
        public UI2ButtonStyle boutonReessayer;

        [Header("Un document")]
        public RectTransform document;
        public TextMeshProUGUI documentTitre;
        public TextMeshProUGUI documentMentions;
        public UI2ButtonStyle boutonRetour;

        [Serializable]
        public sealed class Ligne
        {
            public GameObject racine;
            public Button bouton;
            public TextMeshProUGUI numero;
            public TextMeshProUGUI date;
            public TextMeshProUGUI montant;
            public TextMeshProUGUI article;
        }

        /// <summary>Écart laissé entre le bas du bouton de retour et le haut de la liste
        /// ou du document.</summary>
        public const float AirSousLaTete = 12f;

        /// <summary>
        /// Raised by Revenir when no document is open, so the owner can close the panel.
        /// </summary>
        public event Action Fermee;

        [NonSerialized] private readonly List<UI2PaiementContrat.Document> lus = new List<UI2PaiementContrat.Document>();
        public IList<UI2PaiementContrat.Document> Lus { get { return lus; } }
        /// <summary>
        /// Cursor given by the server for the next page. Null or empty means there is no further
        /// page, which hides the older-invoices button.
        /// </summary>
        [NonSerialized] private string suivant;
        /// <summary>
        /// True while a request is pending. Reessayer and LireLaSuite won't start another request
        /// meanwhile.
        /// </summary>
        [NonSerialized] private bool lecture;
        /// <summary>
        /// Reason code of the last failure, such as paiement_reseau, or null. Poser turns it into
        /// the status message and the retry button.
        /// </summary>
        [NonSerialized] private string erreur;
        /// <summary>
        /// Bumped by each request. A callback whose captured value no longer matches is stale and
        /// is dropped, so only the latest request can change the list.
        /// </summary>
        [NonSerialized] private int generation;
        [NonSerialized] private bool cable;
        /// <summary>
        /// Document shown in the detail view; null means the list is shown.
        /// </summary>
        [NonSerialized] private UI2PaiementContrat.Document ouvert;
        public UI2PaiementContrat.Document Ouvert { get { return ouvert; } }

        private void Cabler()
        {
            // Listeners are added only once, so reopening the panel does not stack duplicate
            // handlers.
            if (cable)
            {
                return;
            }

            cable = true;
            for (int i = 0; i < lignes.Length; i++)
            {
                // Per-iteration copy of the index for the closure. Capturing i itself would hand
                // every row the final value, lignes.Length, and OuvrirLeDocument would ignore all
                // taps.
                int rang = i;
                Ligne ligne = lignes[i];
                if (ligne != null && ligne.bouton != null)
                {
                    ligne.bouton.onClick.AddListener(() => OuvrirLeDocument(rang));
                }
            }

            Button plusAnciennes = boutonPlusAnciennes != null ? boutonPlusAnciennes.GetComponent<Button>() : null;
            if (plusAnciennes != null)
            {
                plusAnciennes.onClick.AddListener(LireLaSuite);
            }

            Button reessayer = boutonReessayer != null ? boutonReessayer.GetComponent<Button>() : null;
            if (reessayer != null)
            {
                reessayer.onClick.AddListener(Reessayer);
            }

            Button retour = boutonRetour != null ? boutonRetour.GetComponent<Button>() : null;
            if (retour != null)
            {
                // Wrapped in a lambda because Revenir returns a bool and onClick takes a void
                // handler.
                retour.onClick.AddListener(() => Revenir());
            }
        }

        /// <summary>Ouvre la liste à neuf : les documents déjà lus sont oubliés et la
        /// première page est relue.</summary>
        public void Ouvrir()
        {
            Cabler();
            lus.Clear();
            suivant = null;
            erreur = null;
            ouvert = null;
            // With no transport, Lire sets the error and redraws by itself. Otherwise the page
            // arrives later through its callback, and the Poser below shows the loading message
            // meanwhile.
            Lire(null);
            Poser();
        }

        /// <summary>Le document ouvert rabat d'abord sur la liste ; la liste, elle, se
        /// ferme.</summary>
        public bool Revenir()
        {
            if (ouvert != null)
            {
                ouvert = null;
                Poser();
                return true;
            }

            if (Fermee != null)
            {
                Fermee();
            }

            return false;
        }

        public void Reessayer()
        {
            if (lecture)
            {
                return;
            }

            // If nothing has been read yet, it rereads the first page. If a later page failed, it
            // retries that same cursor, which failures leave unchanged. With neither, it only
            // clears the error and redraws.
            erreur = null;
            if (lus.Count == 0)
            {
                Lire(null);
            }
            else if (!string.IsNullOrEmpty(suivant))
            {
                Lire(suivant);
            }

            Poser();
        }

        public void LireLaSuite()
        {
            if (!string.IsNullOrEmpty(suivant) && !lecture)
            {
                Lire(suivant);
                Poser();
            }
        }

        /// <summary>Nombre de documents montrés.</summary>
        public int DocumentsMontres { get { return lus.Count; } }

        /// <summary>
        /// avant is the page cursor, with null for the first page. The transport reports back
        /// through a callback that may run after this method returns.
        /// </summary>
        private void Lire(string avant)
        {
            UI2Paiement.ITransportDesFactures transport = UI2Paiement.TransportDesFactures;
            if (transport == null)
            {
                erreur = "paiement_reseau";
                Poser();
                return;
            }

            lecture = true;
            int tour = ++generation;
            // An empty pool still asks for one document, and a large pool asks for at most 50.
            transport.LireLesFactures(avant, Mathf.Clamp(lignes.Length, 1, 50),
                (UI2PaiementContrat.Reponse reponse) =>
                {
                    // this == null is Unity's test for a destroyed component, so a late reply
                    // after the panel is gone changes nothing.
                    if (this == null || tour != generation)
                    {
                        return;
                    }

                    // Only the current request clears lecture. A stale reply returns early, so a
                    // newer pending request stays marked as reading.
                    lecture = false;
                    UI2PaiementContrat.PageDeDocuments page;
                    if (reponse != null && reponse.Reussie && UI2PaiementContrat.LireDocuments(reponse.corps, out page))
                    {
                        // A successful page replaces what was shown rather than adding to it, so
                        // row i always matches lus[i] of the current page.
                        lus.Clear();
                        lus.AddRange(page.documents);
                        suivant = page.suivant;
                        erreur = null;
                    }
                    else
                    {
                        // No response or a lost transport counts as a network error, and HTTP 401
                        // as a session error. Anything else is an unreadable reply, including a
                        // body LireDocuments cannot parse.
                        erreur = reponse == null || reponse.transportPerdu
                            ? "paiement_reseau"
                            : (reponse.statut == 401L
                                ? "paiement_session"
                                : "paiement_reponse_illisible");
                    }

                    Poser();
                });
        }

        private void OuvrirLeDocument(int rang)
        {
            // Ignores taps on rows whose index lies past the current page.
            if (rang < 0 || rang >= lus.Count)
            {
                return;
            }

            ouvert = lus[rang];
            Poser();
        }

        /// <summary>
        /// Pushes the list and the document panel down so their tops sit at least AirSousLaTete
        /// below the back button's bottom edge.
        /// </summary>
        private void TenirSousLaTete()
        {
            if (boutonRetour == null)
            {
                return;
            }

            RectTransform racine = (RectTransform)transform;
            // Example: if the back button's lowest corner is at y = -80 in the root's space,
            // hautPermis is -92. No panel top may then rise above -92.
            float hautPermis = Bord(racine, (RectTransform)boutonRetour.transform, false) - AirSousLaTete;
            Descendre(liste, racine, hautPermis);
            Descendre(document, racine, hautPermis);
        }

        private static void Descendre(RectTransform cible, RectTransform repere, float hautPermis)
        {
            // Only direct children are moved, because the offset is measured in the root's space
            // and anchoredPosition is in the parent's space. The two spaces match only when the
            // parent is the root.
            if (cible == null || cible.parent != repere)
            {
                return;
            }

            // Example: a top at -70 against hautPermis -92 gives enTrop 22, so the panel moves 22
            // units down. An overlap of 0.01 or less is ignored.
            float enTrop = Bord(repere, cible, true) - hautPermis;
            if (enTrop <= 0.01f)
            {
                return;
            }

            cible.anchoredPosition -= new Vector2(0, enTrop);
            // When both y anchors coincide, sizeDelta.y is the height, and with a top pivot,
            // shrinking it by enTrop keeps the bottom edge in place. The height is left alone
            // unless it would stay positive.
            if (Mathf.Approximately(cible.anchorMin.y, cible.anchorMax.y)
                && Mathf.Approximately(cible.pivot.y, 1f)
                && cible.sizeDelta.y > enTrop)
            {
                cible.sizeDelta -= new Vector2(0, enTrop);
            }
        }

        private static float Bord(RectTransform repere, RectTransform cible, bool haut)
        {
            // Each of the four world corners is brought into repere's local space. The highest y
            // is kept for the top edge and the lowest for the bottom edge.
            Vector3[] coins = new Vector3[4];
            cible.GetWorldCorners(coins);
            float haute = haut ? float.MinValue : float.MaxValue;
            for (int c = 0; c < coins.Length; c++)
            {
                float y = repere.InverseTransformPoint(coins[c]).y;
                haute = haut ? Mathf.Max(haute, y) : Mathf.Min(haute, y);
            }

            return haute;
        }

        public void Poser()
        {
            TenirSousLaTete();
            Text langue = UI2Strings.CurrentLanguageCode();
            Ecrire(titre, UI2Strings.Resolve("ui2_recharge6_mes_factures", langue, "My invoices"));

            bool sur_un_document = ouvert != null;
            Allumer(liste, !sur_un_document);
            Allumer(document, sur_un_document);

            // The detail view returns early, so rows, status text and buttons are not refreshed
            // while a document is open.
            if (sur_un_document)
            {
                Ecrire(documentTitre, ouvert.numero);
                Ecrire(documentMentions, Mentions(ouvert, langue));
                UI2Recharge.RecoudreDepuis(this);
                return;
            }

            for (int i = 0; i < lignes.Length; i++)
            {
                Ligne ligne = lignes[i];
                if (ligne == null || ligne.racine == null)
                {
                    continue;
                }

                // Rows past the current page are hidden, and SetActive is called only when the
                // state changes.
                bool montree = i < lus.Count;
                if (ligne.racine.activeSelf != montree)
                {
                    ligne.racine.SetActive(montree);
                }

                if (!montree)
                {
                    continue;
                }

                UI2PaiementContrat.Document d = lus[i];
                Ecrire(ligne.numero, d.numero);
                // Short date followed by the year, or empty when the document has no issue date.
                Ecrire(ligne.date, d.emisLe.HasValue
                    ? UI2ContenuDesCredits.DateCourte(d.emisLe.Value, langue) + " " + d.emisLe.Value.Year
                    : Text.Empty);
                // Negative totals show as zero. A credit note's amount gets a minus sign formatted
                // by TexteDuDelta with the label's own font.
                string euros = UI2TauxDAffichage.Euros(Math.Max(0, d.totalCentimes), langue);
                Ecrire(ligne.montant, d.EstUnAvoir && ligne.montant != null
                    ? UI2CoteDuClasse.TexteDuDelta("−" + euros, ligne.montant.font)
                    : euros);
                Ecrire(ligne.article, ArticleDeLaLigne(d, langue, ligne.article != null ? ligne.article.font : null));
            }

            // Status order: loading only while nothing is shown yet, then the generic network
            // message. Next come other reason codes, translated through TermeDeRaison with the raw
            // code as fallback, then the empty-list message. Otherwise the text is empty, which
            // hides the label.
            string message = lecture && lus.Count == 0
                          ? UI2Strings.Resolve("ui2_recharge6_factures_lecture", langue, "Loading…")
                      : erreur == "paiement_reseau"
                          ? UI2Strings.Resolve("ui2_recharge6_factures_erreur", langue, "Can't load your invoices right now. Try again.")
                      : !string.IsNullOrEmpty(erreur)
                          ? UI2Strings.Resolve(UI2PaiementContrat.TermeDeRaison(erreur), langue, erreur)
                      : lus.Count == 0
                          ? UI2Strings.Resolve("ui2_recharge6_factures_aucune", langue, "No invoice yet.")
                          : Text.Empty;
            Ecrire(etat, message);
            Allumer(etat, message.Length > 0);
            // Older invoices need a cursor, no pending read and no error. Retry needs an error and
            // no pending read.
            Allumer(boutonPlusAnciennes, !string.IsNullOrEmpty(suivant) && !lecture && string.IsNullOrEmpty(erreur));
            Allumer(boutonReessayer, !string.IsNullOrEmpty(erreur) && !lecture);
            UI2Recharge.RecoudreDepuis(this);
        }

        /// <summary>Désignation d'un document : le nombre de crédits s'il est connu,
        /// sinon un pack de crédits.</summary>
        public static Text Designation(UI2PaiementContrat.Document d, Text langue)
        {
            // A null document, or a credit count of zero or less, falls back to the generic pack
            // label.
            return d != null && d.creditsTotal > 0
                ? UI2Strings.Format("ui2_recharge6_n_credits", langue, "{0} credits", UI2TauxDAffichage.Nombre(d.creditsTotal, langue))
                : UI2Strings.Resolve("ui2_recharge6_pack_de_credits", langue, "Credit pack");
        }

        /// <summary>L'article d'une ligne : un avoir nomme son article, précédé d'un
        /// signe moins quand le nombre de crédits est connu.</summary>
        public static Text ArticleDeLaLigne(UI2PaiementContrat.Document d, Text langue, Font police)
        {
            if (d == null)
            {
                return Text.Empty;
            }

            Text designation = Designation(d, langue);
            if (!d.EstUnAvoir)
            {
                return designation;
            }

            // The minus goes only on a counted designation, never on the generic pack label.
            // police is null when the row has no article label.
            if (d.creditsTotal > 0)
            {
                designation = UI2CoteDuClasse.TexteDuDelta("−" + designation, police);
            }

            return UI2Strings.Format("ui2_recharge6_avoir_ligne", langue, "Credit note · {0}", designation);
        }

        /// <summary>Le texte complet d'un document : en-tête, vendeur, désignation et
        /// montants.</summary>
        public static Text Mentions(UI2PaiementContrat.Document d, Text langue)
        {
            if (d == null)
            {
                return Text.Empty;
            }

            StringBuilder s = new StringBuilder(512);
            Text qualite = d.EstUnAvoir
                ? UI2Strings.Resolve("ui2_recharge6_avoir", langue, "Credit note")
                : UI2Strings.Resolve("ui2_recharge6_facture", langue, "Invoice");
            // First line: document kind, number and, when known, the issue date. A linked number
            // adds a line naming the related document.
            s.Append(qualite).Append(' ').Append(d.numero);
            if (d.emisLe.HasValue)
            {
                s.Append(" · ").Append(UI2ContenuDesCredits.DateCourte(d.emisLe.Value, langue)).Append(' ').Append(d.emisLe.Value.Year);
            }

            if (!string.IsNullOrEmpty(d.numeroLie))
            {
                s.Append('\n').Append(UI2Strings.Format("ui2_recharge6_se_rapporte_a", langue, "Relates to {0}", d.numeroLie));
            }

            s.Append("\n\n");
            if (!string.IsNullOrEmpty(d.vendeurNom))
            {
                s.Append(d.vendeurNom);
                // The trade name is added in parentheses only when it differs from the seller
                // name.
                if (!string.IsNullOrEmpty(d.vendeurNomCommercial) && d.vendeurNomCommercial != d.vendeurNom)
                {
                    s.Append(" (").Append(d.vendeurNomCommercial).Append(')');
                }

                s.Append('\n');
            }

            for (int i = 0; i < d.vendeurAdresse.Count; i++)
            {
                s.Append(d.vendeurAdresse[i]).Append('\n');
            }

            if (!string.IsNullOrEmpty(d.vendeurPays))
            {
                s.Append(d.vendeurPays).Append('\n');
            }

            if (!string.IsNullOrEmpty(d.vendeurEmail))
            {
                s.Append(d.vendeurEmail).Append('\n');
            }

            if (!string.IsNullOrEmpty(d.vendeurTvaSuisse))
            {
                s.Append(UI2Strings.Format("ui2_recharge6_tva_suisse", langue, "Swiss VAT no. {0}", d.vendeurTvaSuisse)).Append('\n');
            }

            if (!string.IsNullOrEmpty(d.vendeurOss))
            {
                s.Append(UI2Strings.Format("ui2_recharge6_oss", langue, "OSS no. {0}", d.vendeurOss)).Append('\n');
            }

            s.Append('\n');
            s.Append(Designation(d, langue)).Append('\n');
            // Amounts below zero are shown as zero here, as in the list.
            s.Append(UI2Strings.Format("ui2_recharge6_ht", langue, "Excl. VAT: {0}", UI2TauxDAffichage.Euros(Math.Max(0, d.htCentimes), langue))).Append('\n');
            // The rate is split into a whole part and a two-digit fraction, joined by the
            // language's decimal separator. With an integer rate, 2000 gives "20", and 550 gives
            // "5,50" in French and "5.50" otherwise.
            Text taux = (d.tauxDeTvaPb / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + (d.tauxDeTvaPb % 100 != 0
                          ? (UI2Strings.IsFrenchLanguageCode(langue) ? "," : ".") + (d.tauxDeTvaPb % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture)
                          : Text.Empty);
            s.Append(UI2Strings.Format("ui2_recharge6_tva", langue, "VAT ({0} %): {1}", taux, UI2TauxDAffichage.Euros(Math.Max(0, d.tvaCentimes), langue))).Append('\n');
            s.Append(UI2Strings.Format("ui2_recharge6_ttc_total", langue, "Total incl. VAT: {0}", UI2TauxDAffichage.Euros(Math.Max(0, d.totalCentimes), langue)));
            if (!string.IsNullOrEmpty(d.paysDeLAcheteur))
            {
                s.Append('\n').Append(UI2Strings.Format("ui2_recharge6_pays", langue, "Buyer country: {0}", d.paysDeLAcheteur));
            }

            return s.ToString();
        }

        private static void Ecrire(TextMeshProUGUI texte, Text valeur)
        {
            // Assigns only when the text differs, so repeated redraws leave unchanged labels
            // alone. A null value becomes an empty string.
            if (texte != null && texte.text != valeur)
            {
                texte.text = valeur ?? Text.Empty;
            }
        }

        private static void Allumer(Component c, bool actif)
        {
            // SetActive is called only when the state changes, so each redraw can call this
            // freely.
            if (c != null && c.gameObject.activeSelf != actif)
            {
                c.gameObject.SetActive(actif);
            }
        }
    }
}
