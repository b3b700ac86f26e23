/*
 * Fills proposition cards and thumbnail rails, and turns matchmaking state into the localized
 * status band shown on the hub. UI2PresentationPropositions prepares each view, shows an attached
 * illustration directly or starts an asynchronous image load through the coroutine launcher it was
 * given, and skips a view whose content key matches what it last showed. Rail pieces come from a
 * reserve and are kept per parent, so later calls only reactivate, hide or add pieces.
 * UI2PresentationRecherche builds refusal, composition and search texts, then sizes the band and
 * places it in the hub's top row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2PresentationPropositions
    {
        /// <summary>
        /// lancer runs the image-loading coroutines, lier connects a newly created thumbnail button
        /// to its click handler, and the optional actualiser runs after each image callback.
        /// </summary>
        private readonly Action<IEnumerator> lancer; private readonly Action<Button, UnityEngine.Events.UnityAction> lier; private readonly Action actualiser;
        /// <summary>
        /// signatures remembers the last content key given to each view, so repeated Vue calls with
        /// unchanged content do nothing.
        /// </summary>
        private readonly UI2ImagesDePropositions images = new UI2ImagesDePropositions(); private readonly Dictionary<UI2VueProposition, string> signatures = new Dictionary<UI2VueProposition, string>();
        private readonly Dictionary<RectTransform, List<UI2VueProposition>> rails = new Dictionary<RectTransform, List<UI2VueProposition>>(); private readonly UI2ReserveBriques reserve = new UI2ReserveBriques();
        public UI2PresentationPropositions(Action<IEnumerator> lancement, Action<Button, UnityEngine.Events.UnityAction> liaison, Action rafraichir = null) { lancer = lancement; lier = liaison; actualiser = rafraichir; }
        /// <summary>
        /// Rails and reserved pieces survive this reset, but every view is prepared again on its
        /// next Vue call because its saved key is gone.
        /// </summary>
        public void Delier() { images.Vider(); signatures.Clear(); }
        /// <summary>
        /// The int returned by Preparer is passed back unchanged with the sprite to Recevoir. A
        /// view with an illustration receives it at once with no failure flag.
        /// </summary>
        public void Vue(UI2VueProposition cible, UI2Propositions.Vue? vue, string attente = "ui2_u2_vue_chargement")
        {
            if (cible == null) return;
            // The key joins id, url and the illustration's instance id; for id "a", url "u" and no
            // illustration it is "a|u|". Without a view the waiting text itself is the key.
            string signature = vue.HasValue ? vue.Value.id + "|" + vue.Value.url + "|" + (vue.Value.illustration != null ? vue.Value.illustration.GetInstanceID().ToString() : string.Empty) : attente; string ancienne;
            if (signatures.TryGetValue(cible, out ancienne) && ancienne == signature) return; signatures[cible] = signature;
            int version = cible.Preparer(attente); if (!vue.HasValue) return;
            if (vue.Value.illustration != null) { cible.Recevoir(version, vue.Value.illustration, false); return; }
            // Outside play mode no load starts and the view keeps its prepared waiting state. The
            // callback checks cible against null because the view may have been destroyed before
            // the load ends.
            if (Application.isPlaying) lancer(images.Charger(vue.Value, (sprite, echec) => { if (cible != null) { cible.Recevoir(version, sprite, echec); actualiser?.Invoke(); } }));
        }
        /// <summary>
        /// A rail appears only for two or more views: with 0 or 1 view, voulu is 0 and the rail,
        /// its parent and any enclosing ScrollRect are hidden.
        /// </summary>
        public void Rail(RectTransform parent, UI2VueProposition modele, UI2Propositions.Vue[] vues, int active, Action<int> changer)
        {
            if (!rails.TryGetValue(parent, out List<UI2VueProposition> pieces)) { pieces = new List<UI2VueProposition>(); rails[parent] = pieces; } int voulu = vues.Length > 1 ? vues.Length : 0;
            // Only newly created objects get a click binding. The handler reads piece.index when
            // clicked, so it follows the index set here.
            while (pieces.Count < voulu) { bool cree; GameObject reutilisee = reserve.Prendre(modele.gameObject, parent, out cree); UI2VueProposition piece = reutilisee.GetComponent<UI2VueProposition>(); piece.index = pieces.Count; if (cree) lier(piece.bouton.GetComponent<Button>(), () => changer(piece.index)); pieces.Add(piece); }
            // Extra pieces are deactivated, not removed, so they can be shown again later. With 3
            // views and active 1, pieces 0 to 2 are shown and only piece 1 is marked.
            for (int i = 0; i < pieces.Count; i++) { pieces[i].gameObject.SetActive(i < voulu); if (i < voulu) { pieces[i].Marquer(i == active); Vue(pieces[i], vues[i]); } } modele.gameObject.SetActive(false); parent.gameObject.SetActive(voulu > 0); ScrollRect scroll = parent.GetComponentInParent<ScrollRect>(true); if (scroll != null) scroll.gameObject.SetActive(voulu > 0);
        }
        public void Carte(UI2CarteDeProposition carte, UI2Creation.Dossier dossier, UI2CreationContrat.Candidat candidat, int place, bool elue, Action rafraichir)
        {
            // vues is read after Poser has set up the card from the dossier and candidate.
            carte.Poser(dossier, candidat, place, elue); UI2Propositions.Vue[] vues = UI2Propositions.Vues(candidat); RectTransform rect = (RectTransform)carte.principale.transform;
            // The card is 360 tall, or 468 with exactly one view, since no rail is shown then. The
            // center goes to -16 minus half the height, e.g. -250 for 468.
            float hauteur = 360 + (vues.Length == 1 ? 108 : 0); rect.sizeDelta = new Vector2(rect.sizeDelta.x, hauteur); rect.anchoredPosition = new Vector2(0, -16 - hauteur * 0.5f);
            // The current index is clamped to the available views, 0 when there are none; with no
            // view, Vue shows the card-state text from EtatDeCarte as its waiting text.
            carte.vueCourante = Mathf.Clamp(carte.vueCourante, 0, Mathf.Max(0, vues.Length - 1)); Vue(carte.principale, vues.Length == 0 ? (UI2Propositions.Vue?)null : vues[carte.vueCourante], UI2Propositions.EtatDeCarte(dossier, candidat));
            // When the refusal block is visible, the main view's waiting label and loading
            // indicator are hidden.
            if (carte.blocRefus.activeSelf) { carte.principale.attente.gameObject.SetActive(false); if (carte.principale.chargement != null) carte.principale.chargement.SetActive(false); }
            // Choosing a thumbnail stores its index and calls rafraichir so the card can be drawn
            // again with that view.
            Rail(carte.vues, carte.vignetteModele, vues, carte.vueCourante, index => { carte.vueCourante = index; rafraichir(); });
        }
    }
    public static class UI2PresentationRecherche
    {
        public static bool TryGeometrie(string mode, out UI2GeometrieDesModes.Mode geometrie) { return UI2GeometrieDesModes.TryLireLeModeCasual(mode, out geometrie); }
        public static string Traduire(string terme) { return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty); }
        /// <summary>
        /// Only "queue_mode_unavailable" is refined. It is kept if the current queue's capability
        /// is available or no reason code resolves for it.
        /// </summary>
        public static string RaisonDuLancement(string refusDuModele)
        {
            if (refusDuModele != "queue_mode_unavailable") return refusDuModele;
            string capacite = UI2Matchmaking.CapaciteDeLaFileCourante(); if (UI2Capabilities.IsAvailable(capacite)) return refusDuModele;
            string raison = UI2Capabilities.ResolveReasonCode(capacite); return string.IsNullOrEmpty(raison) ? refusDuModele : raison;
        }
        /// <summary>
        /// "party_too_large_for_mode" with a known mode layout gets a solo or team-size message
        /// built from the queue label and seats per team; any other reason uses the general text.
        /// </summary>
        public static string TexteDuRefus(string raison)
        {
            raison = RaisonDuLancement(raison); string mode = UI2Matchmaking.ModeActif; UI2GeometrieDesModes.Mode geometrie;
            if (raison != "party_too_large_for_mode" || !TryGeometrie(mode, out geometrie)) return UI2Matchmaking.TexteDeLaRaison(raison);
            return UI2Strings.Format(geometrie.siegesParEquipe == 1 ? "ui2_mm_mode_solo_refus" : "ui2_mm_mode_taille_refus", UI2Strings.CurrentLanguageCode(), string.Empty, UI2Matchmaking.LibelleDeLaFileCourante(string.Empty), geometrie.siegesParEquipe.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Squad size comes from the current cohort total, else the member count, with a floor of
        /// 1. With 4 seats and a squad of 2, it asks for 2 more; with a squad of 3, the singular
        /// key is used. Solo or full squads give an empty string.
        /// </summary>
        public static string Composition(string mode)
        {
            UI2GeometrieDesModes.Mode geometrie; if (!TryGeometrie(mode, out geometrie)) return string.Empty;
            int escouade = UI2FileEscouade.Courante?.Total ?? UI2Escouade.Membres.Count; if (escouade < 1) escouade = 1;
            int place = geometrie.siegesParEquipe - escouade; if (escouade > 1 && place > 0) return place == 1 ? Traduire("ui2_mm_complement_un") : UI2Strings.Format("ui2_mm_complement", UI2Strings.CurrentLanguageCode(), string.Empty, place.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return string.Empty;
        }
        /// <summary>
        /// True only while a cohort exists and no server-side cancel right or cancellation in
        /// progress applies.
        /// </summary>
        public static bool MembreDeLaRecherche { get { return UI2FileEscouade.Courante != null && !UI2Matchmaking.DroitAnnulationServeur && !UI2Matchmaking.AnnulationEnCours; } }
        public static string Texte()
        {
            // Heading priority is assembling, then servers full, then searching.
            string file = UI2Matchmaking.LibelleDeLaFileCourante(string.Empty); bool cles = UI2Matchmaking.ServeursPleins; string texte = Traduire(UI2Matchmaking.Assemblage ? "ui2_mm_assemblage" : cles ? "ui2_mm_serveurs_pleins" : "ui2_mm_recherche_etat");
            texte += " · " + file + " · " + UI2Matchmaking.ChronoDeRecherche; if (cles) texte += "\n" + Traduire("ui2_mm_serveurs_pleins_detail");
            UI2FileEscouade.Cohorte cohorte = UI2FileEscouade.Courante; if (cohorte != null) texte += "\n" + UI2Strings.Format("ui2_mm_sieges_en_file", UI2Strings.CurrentLanguageCode(), string.Empty, cohorte.EnFile.ToString(System.Globalization.CultureInfo.InvariantCulture), cohorte.Total.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Composition shares the seat line when there is a cohort, otherwise it starts its own
            // line.
            string composition = Composition(UI2Matchmaking.ModeActif); if (composition.Length > 0) texte += (cohorte == null ? "\n" : " · ") + composition;
            if (UI2Matchmaking.AnnulationEnCours) texte += "\n" + Traduire("ui2_mm_annulation_attente"); else if (MembreDeLaRecherche) texte += "\n" + Traduire("ui2_mm_chef"); return texte;
        }
        /// <summary>
        /// Font size is divided by the band's vertical scale when that scale is between 0 and 1,
        /// e.g. scale 0.5 gives 28. Buttons are kept at least 44 tall, and the band is at least 56
        /// tall.
        /// </summary>
        public static void TenirLeRendu(RectTransform bande, TextMeshProUGUI texte, UI2ButtonStyle bouton)
        {
            if (bande == null || texte == null) return; UI2Surface surface = bande.GetComponent<UI2Surface>();
            if (surface != null && surface.preset != UI2Surface.Preset.SocialVerre) surface.PoserLePreset(UI2Surface.Preset.SocialVerre, false);
            texte.enableAutoSizing = false; float amplitude = Mathf.Abs(bande.localScale.y); texte.fontSize = amplitude > 0.0001f && amplitude < 1f ? 14f / amplitude : 14f; texte.textWrappingMode = TextWrappingModes.Normal;
            if (bouton != null && bouton.gameObject.activeSelf)
            {
                RectTransform cible = bouton.transform as RectTransform; UI2ActionLayout layout = bouton.GetComponent<UI2ActionLayout>(); if (layout != null) { layout.minimum.y = Mathf.Max(layout.minimum.y, 44f); layout.Ajuster(); } cible.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(cible.rect.height, 44f));
                LayoutElement element = cible.GetComponent<LayoutElement>(); if (element != null) element.minHeight = element.preferredHeight = cible.rect.height;
            }
            // The layout is rebuilt first so the text width is current; a width of zero or less
            // leaves the band height unchanged.
            LayoutRebuilder.ForceRebuildLayoutImmediate(bande); float largeur = texte.rectTransform.rect.width; if (largeur <= 0f) return;
            float hauteur = Mathf.Ceil(texte.GetPreferredValues(texte.text, largeur, float.PositiveInfinity).y); LayoutElement cellule = texte.GetComponent<LayoutElement>(); if (cellule != null) cellule.minHeight = cellule.preferredHeight = hauteur;
            // Text 30 tall gives a band of 56; text 50 tall gives 66. A second rebuild applies the
            // new height.
            bande.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(56f, hauteur + 16f)); LayoutRebuilder.ForceRebuildLayoutImmediate(bande);
        }
        /// <summary>
        /// Returns whether pivot, width (more than 0.1 off) or base anchor (more than 0.1 away)
        /// differed before the band was moved. A null band leaves hote null, so the row read fails
        /// and the method returns false.
        /// </summary>
        public static bool PlacerLaBandeCompacte(UI2HubScreen hub)
        {
            RectTransform bande = hub.bandeauMatchmaking;
            RectTransform hote = bande != null ? bande.parent as RectTransform : null;
            if (!LireLaRangeeHauteCompacte(hub, hote, out float gauche, out float droite, out float haut)) return false;
            float largeur = droite - gauche; float amplitude = Mathf.Abs(bande.localScale.x);
            if (amplitude <= 0f) return false;
            float centre = (gauche + droite) / 2f;
            // Center x is taken relative to the host's center and top relative to the host's top
            // edge, to match the top-center anchors and pivot set below.
            Vector2 ancrage = new Vector2(centre - hote.rect.center.x, haut - hote.rect.yMax);
            bool changeAncrage = bande.pivot.y != 1f || Mathf.Abs(bande.rect.width * amplitude - largeur) > 0.1f || (UI2DevantLesVitrines.AncrageDeBase(bande) - ancrage).sqrMagnitude > 0.01f;
            bande.anchorMin = bande.anchorMax = bande.pivot = new Vector2(0.5f, 1f);
            bande.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur / amplitude);
            UI2ChromeTenue.Deplacer(bande, ancrage - UI2DevantLesVitrines.AncrageDeBase(bande)); return changeAncrage;
        }
        /// <summary>
        /// Starts from the pill's box, then widens the right edge and lowers the bottom over the
        /// four action buttons that are not wholly below the pill. The band's top goes 12 below
        /// that lowest bottom.
        /// </summary>
        public static bool LireLaRangeeHauteCompacte(UI2HubScreen hub, RectTransform hote, out float gauche, out float droite, out float haut)
        {
            gauche = droite = haut = 0f;
            RectTransform pilule = hub != null ? UI2HudPilule.PiluleDe(hub) : null;
            if (hote == null || pilule == null || !UI2Bandeau.LireLaBoite(hote, pilule, out Rect base_)) return false;
            gauche = base_.xMin; droite = base_.xMax; float minY = base_.yMin;
            foreach (UI2ButtonStyle bouton in new UI2ButtonStyle[] { hub.bandeauBoutonSocial, hub.bandeauBoutonCourrier, hub.bandeauBoutonJournal, hub.bandeauBoutonReglages })
            {
                if (bouton == null || !UI2Bandeau.LireLaBoite(hote, bouton.transform as RectTransform, out Rect action) || action.yMax < base_.yMin) continue;
                droite = Mathf.Max(droite, action.xMax); minY = Mathf.Min(minY, action.yMin);
            }
            haut = minY - 12f; return droite - gauche > 0f;
        }
    }
}
