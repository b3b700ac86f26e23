/*
 * Lays out and paints parts of the screen: an announcement banner sized to its text, with a
 * read-more control once the text needs more than two lines, and a sheet with the full message;
 * the workshop door with its phrase, badge and tooltip, set under the pass panel; and a rich
 * column whose pass and daily-challenge panels resize and shift their children. Every geometry
 * change raises coutureAFaire. Baseline positions are measured once, on the first layout call, and
 * later calls offset from them, so repeated calls never add up. The pass panel is settled before
 * PlacerLaPorteDeLAtelier reads its bottom edge. SuivreLesComptesDeLaColonne refreshes the column
 * at a fixed cadence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.UI2;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Sizes the banner to its text. Example: annonceLargeurMax 600 and annonceRetrait 40 give
        /// 560 of room. Text that wraps to a height of 66 against an annonceDeuxLignes of 44
        /// overflows, so the text box becomes 560 minus the link width minus the gap, 2 lines high,
        /// truncated. Text that stays within two lines hugs its own width, say 300, and the banner
        /// is 340 wide.
        /// </summary>
        private void MesurerLeBandeauDAnnonce()
        {
            // A maximum width of zero or less means the banner is not configured, so nothing is
            // measured.
            if (bandeauDAnnonce == null || annonceTexte == null || annonceLargeurMax <= 0f) return;
            float disponible = annonceLargeurMax - annonceRetrait;
            // Height of the whole text when wrapped to the available width, rounded up.
            float hauteurEnUneLigne = Mathf.Ceil(annonceTexte.GetPreferredValues(annonceTexte.text, disponible, 0f).y);
            // The half-unit tolerance keeps a two-line text whose rounded height lands a hair over
            // annonceDeuxLignes from counting as overflow. Without a read-more control there is
            // never overflow.
            bool depasse = annonceLireLaSuite != null && annonceDeuxLignes > 0f && hauteurEnUneLigne > annonceDeuxLignes + 0.5f;
            // The link is toggled only when its state changes, and the change raises coutureAFaire
            // so the layout is redone.
            if (annonceLireLaSuite != null && annonceLireLaSuite.gameObject.activeSelf != depasse)
            {
                annonceLireLaSuite.gameObject.SetActive(depasse);
                coutureAFaire = true;
            }
            RectTransform t = annonceTexte.rectTransform;
            float largeur;
            float hauteur;
            if (depasse)
            {
                RectTransform suite = (RectTransform)annonceLireLaSuite.transform;
                // Floor keeps the truncated text from reaching into the link and the gap before
                // it.
                largeur = Mathf.Floor(disponible - suite.sizeDelta.x - annonceJourAvantLaSuite);
                hauteur = annonceDeuxLignes;
                annonceTexte.overflowMode = TextOverflowModes.Truncate;
            }
            else
            {
                // A 100000 width keeps the text on one line, giving its natural width; that width
                // is capped to the room available.
                largeur = Mathf.Ceil(Mathf.Min(annonceTexte.GetPreferredValues(annonceTexte.text, 100000f, 0f).x, disponible));
                // The height is measured again at the width actually chosen, since a capped width
                // wraps the text.
                hauteur = Mathf.Ceil(annonceTexte.GetPreferredValues(annonceTexte.text, largeur, 0f).y);
                annonceTexte.overflowMode = TextOverflowModes.Overflow;
            }
            t.sizeDelta = new Vector2(largeur, hauteur);

            float pouce = hauteur + 2f * annonceMargeVerticale;
            // An overflowing banner takes the full maximum width; otherwise it is the text width
            // plus the indent.
            bandeauDAnnonce.sizeDelta = new Vector2(depasse ? annonceLargeurMax : largeur + annonceRetrait, pouce);
        }

        /// <summary>Demande un relevé de l'annonce au client courant, puis ne repeint que si
        /// l'annonce montrée n'est plus celle du moment.</summary>
        private void SuivreLAnnonce()
        {
            // The client read runs before the comparison, so a fresh announcement can be picked up
            // in the same call.
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client != null) client.LireLAnnonce(false, null);

            UI2Annonce.Etat actuel = UI2Annonce.Courant;
            // Origin, severity and message are compared with what was last shown, the message
            // ordinally; any difference triggers a full repaint.
            bool repaintNecessaire = actuel.origine != origineDeLAnnonceMontree
                || actuel.severite != severiteDeLAnnonceMontree
                || !string.Equals(actuel.message, messageDeLAnnonceMontre, StringComparison.Ordinal);
            if (repaintNecessaire) PoserLAnnonce();
        }

        public void OuvrirLaFeuilleDAnnonce()
        {
            // Opens only when a sheet exists and AnnonceAMontrer accepts the current state; the
            // sheet is painted before it opens.
            UI2Annonce.Etat etat = UI2Annonce.Courant;
            if (feuilleDAnnonce == null || !AnnonceAMontrer(etat)) return;
            PeindreLaFeuilleDAnnonce(etat);
            OuvrirLaFeuille(feuilleDAnnonce.gameObject, feuilleDAnnonce.groupe, feuilleDAnnonce.panneau,
                puceDAnnonce != null ? puceDAnnonce : annonceLireLaSuite);
            // Focus moves to the close button only in play mode.
            if (Application.isPlaying && feuilleDAnnonce.boutonFermer != null)
                PoserLaSelection(feuilleDAnnonce.boutonFermer.gameObject);
        }

        /// <summary>La feuille porte le message entier, dans l'encre de sa sévérité.</summary>
        private void PeindreLaFeuilleDAnnonce(UI2Annonce.Etat etat)
        {
            if (feuilleDAnnonce == null) return;

            if (feuilleDAnnonce.corps != null)
            {
                // A null message shows as empty text rather than leaving the previous one.
                feuilleDAnnonce.corps.text = etat.message ?? string.Empty;
                feuilleDAnnonce.corps.color = EncreDeLAnnonce(etat.severite);
            }
            feuilleDAnnonce.MettreEnPage(separerLaDerniere: false);
        }

        /// <summary>La phrase de la porte. Fermée ou hors ligne : la raison. Sinon le terme de
        /// l'aperçu s'il y en a un, puis la pause, puis l'invitation à une première idée ; sinon
        /// rien.</summary>
        public static string PhraseDeLaPorte(UI2PorteDeCreatures.EtatDePorte etat,
            UI2PuceDAtelier.Resume resume, string raison, bool aDejaCree, string langue)
        {
            // Precedence: a closed or offline door shows only its reason. Then a visible summary
            // with a term, then the pause line, then the first-idea invitation for a player with
            // no dossier. Example: a paused door whose summary has a term shows the summary, not
            // the pause line.
            if (etat == UI2PorteDeCreatures.EtatDePorte.Fermee || etat == UI2PorteDeCreatures.EtatDePorte.HorsLigne) return raison ?? string.Empty;
            if (resume.visible && !string.IsNullOrEmpty(resume.terme)) return resume.Texte;
            if (etat == UI2PorteDeCreatures.EtatDePorte.EnPause) return UI2Strings.Resolve("ui2_cux_puce_pause", langue, "Production paused");
            if (!aDejaCree) return UI2Strings.Resolve("ui2_at_apercu_vide", langue, "Your first idea starts in the Workshop");
            return string.Empty;
        }

        /// <summary>La pastille de la porte : l'aperçu attend une décision du joueur, et la porte
        /// n'est ni fermée ni hors ligne.</summary>
        public static bool PastilleDeLaPorte(UI2PorteDeCreatures.EtatDePorte etat, UI2PuceDAtelier.Resume resume)
        {
            // The badge needs a visible summary in the Attend tone on a door that is neither
            // closed nor offline.
            return etat != UI2PorteDeCreatures.EtatDePorte.Fermee && etat != UI2PorteDeCreatures.EtatDePorte.HorsLigne
                && resume.visible && resume.ton == UI2PuceDAtelier.Ton.Attend;
        }

        /// <summary>La porte mène à l'aperçu tant qu'il y a à y lire un terme.</summary>
        public static bool LaPorteMeneALApercu(UI2PuceDAtelier.Resume resume)
        {
            // Same test as the second rule of PhraseDeLaPorte. OuvrirLAtelier uses it to choose
            // between the preview and the arrival screen.
            return resume.visible && !string.IsNullOrEmpty(resume.terme);
        }

        /// <summary>Le résumé imposé par les bancs d'essai, sinon celui de l'accueil.</summary>
        private UI2PuceDAtelier.Resume ResumeDeLAtelier()
        {
            // A summary set by the test benches replaces the live one.
            return resumeDeLAtelierPourLesBancs ?? UI2PuceDAtelier.ResumePourLAccueil();
        }

        /// <summary>Peint la porte de l'atelier : son état, sa raison, sa phrase, sa pastille et
        /// son infobulle, puis la replace.</summary>
        public void PoserLaPorteDeLAtelier()
        {
            if (porteAtelier == null) return;
            string langue = UI2Strings.CurrentLanguageCode();
            bool startup = UI2Capabilities.IsAvailable("creation");
            int actifs = UI2Creation.DossiersActifs;
            // A state forced by the test benches wins over the one computed from the capability,
            // rights and active dossiers.
            UI2PorteDeCreatures.EtatDePorte etat = etatDeLAtelierPourLesBancs
                ?? UI2PorteDeCreatures.EtatDeLAtelier(startup, UI2Creation.Droits, actifs);
            // Only the paused and closed states carry a reason.
            string raison = string.Empty;
            if (etat == UI2PorteDeCreatures.EtatDePorte.EnPause)
                raison = UI2Strings.Resolve("ui2_cux_atelier_en_pause", langue, "Production is paused.");
            else if (etat == UI2PorteDeCreatures.EtatDePorte.Fermee)
                raison = startup
                    ? UI2Strings.Resolve("ui2_at_atelier_ferme", langue, "The Workshop is closed.")
                    : UI2Capabilities.ReasonText(UI2Capabilities.ResolveReasonCode("creation"));

            porteAtelier.Peindre(etat, actifs, raison, langue);

            UI2PuceDAtelier.Resume resume = ResumeDeLAtelier();
            // aDejaCree is true as soon as any dossier exists, which suppresses the first-idea
            // invitation.
            string phrase = PhraseDeLaPorte(etat, resume, raison, UI2Creation.Dossiers.Count > 0, langue);

            if (porteAtelierPhrase != null)
            {
                EcrireSiChange(porteAtelierPhrase, phrase);
                // An empty phrase hides its label, so PlacerLaPorteDeLAtelier falls back to the
                // short height.
                bool pose = phrase.Length > 0;
                if (porteAtelierPhrase.gameObject.activeSelf != pose) porteAtelierPhrase.gameObject.SetActive(pose);
                // A closed door writes its phrase in the softer ink.
                porteAtelierPhrase.color = etat == UI2PorteDeCreatures.EtatDePorte.Fermee
                    ? UI2Clair.EncreDouce : UI2Clair.Encre;
            }
            if (porteAtelierPastille != null && porteAtelierPastille.activeSelf != PastilleDeLaPorte(etat, resume))
                porteAtelierPastille.SetActive(PastilleDeLaPorte(etat, resume));

            UI2TooltipSource tooltip = porteAtelier.bouton != null
                ? porteAtelier.bouton.GetComponent<UI2TooltipSource>() : null;
            if (tooltip != null)
            {
                // The door's own reason is preferred for the tooltip. It is copied into a local,
                // so the tooltip keeps the text from this paint until the next one.
                string explication = porteAtelier.Raison.Length > 0 ? porteAtelier.Raison : phrase;
                if (porteAtelierPhrase != null) tooltip.LireLaDescription = () => explication;
            }
            // The phrase may have changed height, so the door is placed again.
            PlacerLaPorteDeLAtelier();
        }

        /// <summary>La porte prend la hauteur de sa phrase et se pose sous le passe ; la couture
        /// n'est demandée que si elle a bougé.</summary>
        public void PlacerLaPorteDeLAtelier()
        {
            UI2EcrinRiche riche = Riche;
            RectTransform porte = porteAtelier != null && porteAtelier.bouton != null
                ? (RectTransform)porteAtelier.bouton.transform : null;
            RectTransform vitrine = riche != null && riche.vitrine != null
                ? (RectTransform)riche.vitrine.transform : null;
            // A zero short height means the door layout is not configured.
            if (porte == null || vitrine == null || porteAtelierHauteurCourte <= 0f) return;

            float hauteurVoulue = porteAtelierHauteurCourte;
            if (porteAtelierPhrase != null && porteAtelierPhrase.gameObject.activeSelf)
            {
                RectTransform t = porteAtelierPhrase.rectTransform;
                // Measured at the label's current width. The label is then resized to fit the text
                // exactly.
                float hauteurTexte = Mathf.Ceil(porteAtelierPhrase.GetPreferredValues(porteAtelierPhrase.text, t.sizeDelta.x, 0f).y);
                t.sizeDelta = new Vector2(t.sizeDelta.x, hauteurTexte);
                // The door reaches from its top to the label's top, then the text, then a margin.
                // Example: a label at y −20, text 36 high and a margin of 12 give 68.
                hauteurVoulue = -t.anchoredPosition.y + hauteurTexte + porteAtelierMargeSousLaPhrase;
            }

            // Bottom edge of the pass panel, assuming a centered pivot.
            float yPasse = vitrine.anchoredPosition.y - vitrine.sizeDelta.y * 0.5f;
            Vector2 taille = new Vector2(porte.sizeDelta.x, hauteurVoulue);
            Vector2 position = new Vector2(porte.anchoredPosition.x,
                yPasse - JourSousLePasse - hauteurVoulue * 0.5f);
            // Squared distances under 0.01 count as unchanged, so small float noise does not raise
            // coutureAFaire on every refresh.
            if ((porte.sizeDelta - taille).sqrMagnitude > 0.01f
                || (porte.anchoredPosition - position).sqrMagnitude > 0.01f)
            {
                porte.sizeDelta = taille;
                porte.anchoredPosition = position;
                coutureAFaire = true;
            }
            // The welcome card depends on the door's place, so it is placed after it.
            PlacerLaCarteDAccueil();
        }

        /// <summary>L'atelier mène au lieu que la porte montre : l'aperçu tant qu'il y a à y lire
        /// un terme, l'arrivée sinon. Une porte inutilisable ne s'ouvre pas.</summary>
        public void OuvrirLAtelier()
        {
            // A door that exists but is unusable ignores the click. With no door at all, the
            // workshop still opens.
            if (porteAtelier != null && !porteAtelier.Utilisable) return;
            UI2ChromeDuPc chromeOuvrant = ChromeDeLEcrin();
            // The chrome folds at once, with no animation, before the destination is chosen.
            if (chromeOuvrant != null) chromeOuvrant.Replier(sec: true);
            bool apercu = LaPorteMeneALApercu(ResumeDeLAtelier());
            // The destination is recorded before the play-mode check, so it is set outside play
            // mode too.
            DerniereDestinationDeLAtelier = apercu ? "apercu" : "arrivee";
            if (!Application.isPlaying) return;
            if (apercu) UI2ApercuAtelierScreen.Ouvrir(UI2AtelierPresentation.Origine.Accueil);
            else UI2AtelierScreen.OuvrirLArrivee(UI2AtelierPresentation.Origine.Accueil);
        }

        private void CablerLaPorteDeLAtelier()
        {
            if (porteAtelier == null) return;
            // Removing the handler before adding it keeps a second binding from subscribing it
            // twice to the static event.
            Lier(BoutonDe(porteAtelier.bouton), OuvrirLAtelier);
            LierEvenement("UI2Creation.Change.porte",
                () => { UI2Creation.Change -= SurLaCreation; UI2Creation.Change += SurLaCreation; },
                () => UI2Creation.Change -= SurLaCreation);
        }

        /// <summary>
        /// Runs on every creation change.
        /// </summary>
        private void SurLaCreation()
        {
            // this == null catches a destroyed component still subscribed to the static event; an
            // inactive screen skips the repaint.
            if (this == null || !isActiveAndEnabled) return;
            PoserLaPorteDeLAtelier();
        }

        /// <summary>La colonne riche, cherchée une seule fois parmi les enfants ; ses entrées
        /// vivantes sont relevées au passage.</summary>
        public UI2EcrinRiche Riche
        {
            get
            {
                // Searched once, including inactive children, and cached even when nothing is
                // found. A column added later is never picked up, and the live entries are filled
                // only on that first search.
                if (!richeCherche)
                {
                    richeCherche = true;
                    riche = GetComponentInChildren<UI2EcrinRiche>(true);
                    entreesVivantes.Clear();
                    if (riche != null) riche.RemplirLesEntreesVivantes(entreesVivantes);
                }
                return riche;
            }
        }

        public void PoserLEcrinRiche()
        {
            if (Riche == null) return;
            PoserLePanneauDuPasse();
            PoserLePanneauDesDefis();
            // Restarts the cadence so the periodic refresh does not repeat this work straight
            // away.
            prochainReleveDesComptes = Time.unscaledTime + CadenceDesComptes;
        }

        /// <summary>À cadence fixe, relève la saison du passe et le renouvellement des défis,
        /// puis replace la porte de l'atelier.</summary>
        private void SuivreLesComptesDeLaColonne()
        {
            // Unscaled time keeps the cadence running when the time scale is zero.
            if (Riche == null || Time.unscaledTime < prochainReleveDesComptes) return;
            prochainReleveDesComptes = Time.unscaledTime + CadenceDesComptes;
            // Uses the riche field that the Riche getter has just filled.
            PoserLaSaisonDuPasse(riche);
            PoserLeRenouvellementDesDefis(riche);
            PlacerLaPorteDeLAtelier();
        }

        /// <summary>La ligne servie d'une gélule de la colonne ; vide quand il n'y a rien à
        /// dire.</summary>
        public static string LigneServie(UI2TableDesSections.Section section, string langue)
        {
            // Each case returns an empty string when there is nothing to show. Any section not
            // listed falls to the shop's showcase refresh time.
            switch (section)
            {
                case UI2TableDesSections.Section.Creatures:
                    return UneCreationEstPrete() ? UI2Strings.Resolve(TermeColonneCreationPrete, langue, "Your creation is ready") : string.Empty;
                case UI2TableDesSections.Section.Collection:
                {
                    int n = ObjetsPossedes();
                    // Exactly one item takes the singular term; any higher count takes the plural.
                    return n > 0
                        ? UI2Strings.Format(n == 1 ? TermeColonneObjetsUn : TermeColonneObjetsPlusieurs, langue, "{0} items", UI2HubScreen.Nombre(n))
                        : string.Empty;
                }
                case UI2TableDesSections.Section.Passe:
                    // The tier is written with invariant digits whatever the language.
                    return PasseServi()
                        ? UI2Strings.Format(TermeColonnePalier, langue, "Tier {0}", UI2Progression.PalierCourant.ToString(CultureInfo.InvariantCulture))
                        : string.Empty;
                case UI2TableDesSections.Section.Defis:
                {
                    int secondes = SecondesAvantLesNouveauxDefis();
                    return secondes > 0
                        ? UI2Strings.Format(TermeColonneDefisNouveaux, langue, "New in {0}", UI2PageDesDefis.Duree(secondes, langue))
                        : string.Empty;
                }
                default:
                {
                    int secondes = UI2Boutique.SecondesAvantRenouvellementDe(UI2Boutique.Surface.Vitrine);
                    return secondes > 0
                        ? UI2Strings.Format(TermeColonneBoutiqueChange, langue, "Changes in {0}", DureeCourte(secondes, langue))
                        : string.Empty;
                }
            }
        }

        private void PoserLePanneauDuPasse()
        {
            UI2EcrinRiche r = Riche;
            if (r == null) return;
            string langue = UI2Strings.CurrentLanguageCode();

            // The chip shows the count of unseen pass tiers.
            PoserLaPuce(r.passePuce, r.passePuceChiffre, CompteDe(UI2TableDesSections.Pastille.PaliersDuPasse));

            // Tier, XP and gauge are shown only when the pass is served; otherwise they are hidden
            // and their text is left as it was.
            bool servi = PasseServi();
            Montrer(r.passePalier, servi);
            Montrer(r.passeXp, servi);
            if (r.jaugeDuPasse != null && r.jaugeDuPasse.gameObject.activeSelf != servi)
                r.jaugeDuPasse.gameObject.SetActive(servi);
            if (servi)
            {
                EcrireSiChange(r.passePalier, UI2Strings.Format(TermePalier, langue, "Tier {0}", UI2Progression.PalierCourant.ToString(CultureInfo.InvariantCulture)));
                EcrireSiChange(r.passeXp, UI2Strings.Format(TermeXp, langue, "{0} / {1} XP",
                    UI2HubScreen.Nombre(UI2Progression.XpDansLePalier), UI2HubScreen.Nombre(UI2Progression.XpPourLePalier)));

                if (r.remplissageDuPasse != null)
                {
                    // The fill stretches from the left edge to the progression fraction, and zero
                    // offsets make it match its anchors. Example: a progression of 0.25 fills a
                    // quarter of the gauge.
                    float progression = Mathf.Clamp01(UI2Progression.ProgressionDuPalier);
                    r.remplissageDuPasse.anchorMin = Vector2.zero;
                    r.remplissageDuPasse.anchorMax = new Vector2(progression, 1f);
                    r.remplissageDuPasse.offsetMin = r.remplissageDuPasse.offsetMax = Vector2.zero;
                    // A zero fill is hidden rather than drawn as a sliver.
                    if (r.remplissageDuPasse.gameObject.activeSelf != progression > 0f)
                        r.remplissageDuPasse.gameObject.SetActive(progression > 0f);
                }
            }

            // Season line, then showcase, then the door: each reads the layout left by the one
            // before.
            PoserLaSaisonDuPasse(r);
            PoserLaVitrine();
            PlacerLaPorteDeLAtelier();
        }

        /// <summary>La ligne de fin de saison, seulement quand le passe est servi ; sans elle, le
        /// panneau du passe se resserre.</summary>
        private static void PoserLaSaisonDuPasse(UI2EcrinRiche r)
        {
            if (r == null || r.vitrineSaison == null) return;
            // With no season line the panel is tightened, and with one it gets its full height
            // back.
            string texte = PasseServi() ? UI2PageDesDefis.LigneDeFinDuPasse(UI2Strings.CurrentLanguageCode()) : string.Empty;
            bool pose = !string.IsNullOrEmpty(texte);
            Montrer(r.vitrineSaison, pose);
            ResserrerLePanneauDuPasse(r, resserrer: !pose);
            if (pose) EcrireSiChange(r.vitrineSaison, texte);
        }

        /// <summary>Relève une fois la pose du panneau et de ses enfants ancrés en un point, puis
        /// retire ou rend l'espace entre la carte du prochain palier et la jauge.</summary>
        private static void ResserrerLePanneauDuPasse(UI2EcrinRiche r, bool resserrer)
        {
            RectTransform vitrine = r.vitrine != null ? (RectTransform)r.vitrine.transform : null;
            // The pieces moved are the children of the next-tier card's parent.
            RectTransform contenu = r.carteDuProchain != null ? r.carteDuProchain.parent as RectTransform : null;
            if (r.carteDuProchain == null || r.jaugeDuPasse == null || vitrine == null || contenu == null) return;

            // The baseline is taken from the layout at the first call. Later calls offset from it,
            // so switching the tightening on and off many times never drifts.
            if (!r.poseDuPasseRelevee)
            {
                r.poseDuPasseRelevee = true;
                r.panneauY = vitrine.anchoredPosition.y;
                r.panneauHauteur = vitrine.sizeDelta.y;
                var pieces = new List<RectTransform>();
                for (int i = 0; i < contenu.childCount; i++)
                {
                    RectTransform enfant = contenu.GetChild(i) as RectTransform;
                    // Only pieces anchored to a single point are moved; stretched pieces follow
                    // the panel's size.
                    if (enfant != null && enfant.anchorMin == enfant.anchorMax) pieces.Add(enfant);
                }
                r.piecesDuPasse = pieces.ToArray();
                r.posesDuPasse = new Vector2[r.piecesDuPasse.Length];
                for (int i = 0; i < r.piecesDuPasse.Length; i++) r.posesDuPasse[i] = r.piecesDuPasse[i].anchoredPosition;

                // The removable space is the gap between the gauge's bottom and the card's top,
                // less 12 of padding. Example: a gauge at 40, 20 high, ends at 30; a card at −50,
                // 60 high, starts at −20; that gives 50 − 12 = 38. A negative result becomes 0.
                float basLibre = r.jaugeDuPasse.anchoredPosition.y - r.jaugeDuPasse.rect.height * 0.5f;
                float hautPose = r.carteDuProchain.anchoredPosition.y + r.carteDuProchain.rect.height * 0.5f;
                r.resserrement = Mathf.Max(0f, basLibre - hautPose - 12f);
            }
            float retrait = resserrer ? r.resserrement : 0f;
            // Height shrinks by the removed amount while the center rises by half of it, which
            // keeps the top edge in place.
            vitrine.sizeDelta = new Vector2(vitrine.sizeDelta.x, r.panneauHauteur - retrait);
            vitrine.anchoredPosition = new Vector2(vitrine.anchoredPosition.x, r.panneauY + retrait * 0.5f);
            for (int i = 0; i < r.piecesDuPasse.Length; i++)
            {
                if (r.piecesDuPasse[i] == null) continue;
                // The next-tier card rises by half and every other piece drops by half, so the gap
                // between them closes by the full amount.
                float cran = r.piecesDuPasse[i] == r.carteDuProchain ? retrait * 0.5f : -retrait * 0.5f;
                r.piecesDuPasse[i].anchoredPosition = r.posesDuPasse[i] + new Vector2(0f, cran);
            }
        }

        /// <summary>La puce se montre dès que le compte est positif ; son chiffre ne s'écrit que
        /// s'il change.</summary>
        private static void PoserLaPuce(GameObject puce, TextMeshProUGUI chiffre, int compte)
        {
            if (puce == null) return;
            // A zero or negative count hides the chip and leaves its digit unwritten.
            bool visible = compte > 0;
            if (puce.activeSelf != visible) puce.SetActive(visible);
            if (visible) EcrireSiChange(chiffre, Chiffre(compte));
        }

        private static void Montrer(Component piece, bool visible)
        {
            // Only touches the object when visibility actually changes.
            if (piece != null && piece.gameObject.activeSelf != visible) piece.gameObject.SetActive(visible);
        }

        private void PoserLePanneauDesDefis()
        {
            UI2EcrinRiche r = Riche;
            if (r == null) return;
            string langue = UI2Strings.CurrentLanguageCode();

            // When quest data may not be shown, the list stays null and every row is hidden.
            IList<UI2Progression.Defi> quotidiens = UI2EtatVisible.DonneeAffichable("quests")
                ? UI2Progression.Defis(UI2Progression.Cadence.Quotidien) : null;
            for (int i = 0; r.lignesDeDefi != null && i < r.lignesDeDefi.Length; i++)
            {
                UI2LigneDeDefiDeLEcrin ligne = r.lignesDeDefi[i];
                if (ligne == null) continue;
                // Rows beyond the number of daily challenges are hidden.
                bool visible = quotidiens != null && i < quotidiens.Count;
                if (ligne.gameObject.activeSelf != visible) ligne.gameObject.SetActive(visible);
                if (!visible) continue;

                UI2Progression.Defi defi = quotidiens[i];
                bool vu = UI2DefisVus.Termine(defi);
                // Target and current are both converted to instruction units, and current is
                // capped at the target so the counter never reads past it.
                int cible = UI2TextesDesDefis.EnUniteDeConsigne(defi.metrique, defi.cible, objectif: true);
                int courant = Mathf.Min(UI2TextesDesDefis.EnUniteDeConsigne(defi.metrique, defi.courant, false), cible);
                // Progress uses the raw values: 7 of 5 gives 1, and a zero target gives 0 rather
                // than dividing by zero.
                float progression = defi.cible > 0 ? Mathf.Clamp01((float)defi.courant / defi.cible) : 0f;
                bool premium = defi.baps > 0;
                // A currency reward shows as a bare +n and takes priority over XP. With neither,
                // the gain is empty.
                string gain = premium ? "+" + UI2HubScreen.Nombre(defi.baps) : defi.xp > 0 ? UI2Strings.Format("ui2_resultats_xp", langue, "+{0} XP", UI2HubScreen.Nombre(defi.xp)) : string.Empty;
                ligne.Poser(vu, progression, UI2TextesDesDefis.TitreDuDefi(defi, langue),
                    UI2TextesDesDefis.TexteDuCompteur(defi.metrique, courant, cible), gain, premium);
            }

            PoserLaPuce(r.defisPuce, r.defisPuceChiffre, CompteDe(UI2TableDesSections.Pastille.DefisNonVus));
            PoserLeRenouvellementDesDefis(r);
            // The layout runs after the rows are toggled, because it stacks only the active ones.
            MettreEnPageLePanneauDesDefis(r);
        }

        /// <summary>Le panneau des défis prend la hauteur de ses lignes visibles, jamais moins que
        /// sa hauteur de base ; la colonne des toasts et l'invitation cèdent ce qu'il gagne.</summary>
        private void MettreEnPageLePanneauDesDefis(UI2EcrinRiche r)
        {
            RectTransform defis = r != null && r.defis != null ? (RectTransform)r.defis.transform : null;
            // Needs at least one row, and the first row's parent is the content measured.
            if (defis == null || r.lignesDeDefi == null || r.lignesDeDefi.Length == 0) return;
            if (r.lignesDeDefi[0] == null) return;
            RectTransform contenu = r.lignesDeDefi[0].transform.parent as RectTransform;
            if (contenu == null) return;

            // Baseline measured once from the base layout. Each point-anchored piece keeps its
            // distance from the panel's top. Example: a base height of 300 and a piece at y 100
            // give 50.
            if (!panneauDesDefisReleve)
            {
                panneauDesDefisReleve = true;
                defisHauteurDeBase = defis.sizeDelta.y;
                defisYDeBase = defis.anchoredPosition.y;
                var pieces = new List<RectTransform>();
                var distances = new List<float>();
                for (int i = 0; i < contenu.childCount; i++)
                {
                    RectTransform enfant = contenu.GetChild(i) as RectTransform;
                    if (enfant == null || enfant.anchorMin != enfant.anchorMax) continue;
                    pieces.Add(enfant);
                    distances.Add(defisHauteurDeBase * 0.5f - enfant.anchoredPosition.y);
                }
                defisPieces = pieces.ToArray();
                defisDistancesAuHaut = distances.ToArray();

                var defil = r.lignesDeDefi[0];
                /* Le jour entre lignes se mesure entre les deux premières. */
                var seconde = r.lignesDeDefi.Length > 1 && r.lignesDeDefi[1] != null ? r.lignesDeDefi[1] : defil;
                var derniere = r.lignesDeDefi[r.lignesDeDefi.Length - 1];
                defisPremierHaut = HautDans((RectTransform)defil.transform, defisHauteurDeBase, defil.HauteurDAuthoring);
                // The gap between rows is the top of the second minus the bottom of the first;
                // with a single row it is 0.
                defisJourEntreLignes = seconde != defil
                    ? HautDans((RectTransform)seconde.transform, defisHauteurDeBase, seconde.HauteurDAuthoring) - (defisPremierHaut + defil.HauteurDAuthoring)
                    : 0f;

                float basDesLignes = HautDans((RectTransform)derniere.transform, defisHauteurDeBase, derniere.HauteurDAuthoring) + derniere.HauteurDAuthoring;
                RectTransform nouveaux = r.defisNouveaux != null ? r.defisNouveaux.rectTransform : null;
                defisHauteurDeNouveaux = nouveaux != null ? nouveaux.sizeDelta.y : 0f;
                // The gap before the "new" label and the margin under it are derived so that, in
                // the base layout, rows, gap, label and margin add up to the base height.
                defisJourAvantNouveaux = nouveaux != null ? HautDans(nouveaux, defisHauteurDeBase, nouveaux.sizeDelta.y) - basDesLignes : 0f;
                defisMargeSousNouveaux = defisHauteurDeBase - (basDesLignes + defisJourAvantNouveaux + defisHauteurDeNouveaux);

                UI2ChromeDuPc chrome = ChromeDeLEcrin();
                if (chrome != null && chrome.colonneDesToasts != null)
                {
                    // The toast column and invitation positions are stored once, so each layout
                    // offsets from the originals.
                    toastsPositionDeBase = chrome.colonneDesToasts.anchoredPosition;
                    toastsTailleDeBase = chrome.colonneDesToasts.sizeDelta;
                }
                if (chrome != null && chrome.invitation != null)
                    invitationPositionDeBase = chrome.invitation.anchoredPosition;
            }

            /* Les lignes visibles s'empilent à partir du haut ; sans aucune ligne, la place de base
             * est gardée. */
            var centreYDe = new Dictionary<RectTransform, float>();
            // Active rows are stacked downward from the first row's top. Each row records its top
            // offset, and every row after the first adds the gap first.
            float y = defisPremierHaut;
            bool aucunePose = true;
            foreach (UI2LigneDeDefiDeLEcrin ligne in r.lignesDeDefi)
            {
                if (ligne == null || !ligne.gameObject.activeSelf) continue;
                if (!aucunePose) y += defisJourEntreLignes;
                aucunePose = false;
                centreYDe[(RectTransform)ligne.transform] = y;
                y += ligne.Hauteur;
            }
            // With no active row, y is set so that the computed bottom equals the base height
            // exactly, keeping the panel at its base size.
            if (aucunePose) y = defisPremierHaut + (defisHauteurDeBase - defisPremierHaut - defisJourAvantNouveaux - defisHauteurDeNouveaux - defisMargeSousNouveaux);

            RectTransform nouveauxMesures = r.defisNouveaux != null ? r.defisNouveaux.rectTransform : null;
            // The "new" label goes one gap below the last row.
            if (nouveauxMesures != null) centreYDe[nouveauxMesures] = y + defisJourAvantNouveaux;

            float basVoulu = y + defisJourAvantNouveaux + defisHauteurDeNouveaux + defisMargeSousNouveaux;
            // The panel never shrinks below its base height; retrait is how much it has grown.
            float hauteurVoulue = Mathf.Max(defisHauteurDeBase, basVoulu);
            float retrait = hauteurVoulue - defisHauteurDeBase;

            defis.sizeDelta = new Vector2(defis.sizeDelta.x, hauteurVoulue);
            // The center moves down by half the growth, so the top edge stays in place.
            defis.anchoredPosition = new Vector2(defis.anchoredPosition.x, defisYDeBase - retrait * 0.5f);

            for (int i = 0; i < defisPieces.Length; i++)
            {
                RectTransform piece = defisPieces[i];
                if (piece == null) continue;
                // Pieces with a stacked top offset are converted to a center position. The others
                // keep their original distance from the top.
                float haut = centreYDe.TryGetValue(piece, out var centre)
                    ? hauteurVoulue * 0.5f - centre - piece.sizeDelta.y * 0.5f
                    : hauteurVoulue * 0.5f - defisDistancesAuHaut[i];
                piece.anchoredPosition = new Vector2(piece.anchoredPosition.x, haut);
            }

            UI2ChromeDuPc chromeDuStockage = ChromeDeLEcrin();
            if (chromeDuStockage != null && chromeDuStockage.colonneDesToasts != null)
            {
                // The toast column loses the panel's growth. Moving it by growth × pivot.y keeps
                // its bottom edge fixed for any pivot, while its top drops by the full growth.
                chromeDuStockage.colonneDesToasts.sizeDelta = new Vector2(toastsTailleDeBase.x, toastsTailleDeBase.y - retrait);
                chromeDuStockage.colonneDesToasts.anchoredPosition = new Vector2(toastsPositionDeBase.x,
                    toastsPositionDeBase.y - retrait * chromeDuStockage.colonneDesToasts.pivot.y);
            }
            if (chromeDuStockage != null && chromeDuStockage.invitation != null)
                chromeDuStockage.invitation.anchoredPosition = new Vector2(invitationPositionDeBase.x, invitationPositionDeBase.y - retrait);
            coutureAFaire = true;
        }
    }
}
