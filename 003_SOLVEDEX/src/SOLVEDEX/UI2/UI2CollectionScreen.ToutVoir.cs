/*
 * Builds and lays out the see-all grid and the detail card of a collection screen. Articles are
 * ranked into four sections and filtered into a parallel list that the grid is rebuilt or
 * refreshed from, and the owned/total counter and tabs are painted from the full list. The
 * showcase shuffle runs as a sequence of work units, and a refresh keeps the centred article by
 * its identity key. While the screen is closed, the grid can be warmed in small steps under a
 * hidden panel. The identity block of the card is laid out by hand: name, rarity symbol and source
 * line are measured, then text forms and placements are tried against the card's buttons until one
 * fits.
 */
using TMPro;
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
    /// <summary>
    /// The preview is held while the see-all view is open over the showcase, or while a sheet is
    /// open. vedetteStage is only called when its state differs, but apercu is called every time.
    /// </summary>
    private void RetenirLApercuSousToutVoir()
    {
        bool retenir = (toutVoirOuvert && enVitrine) || feuilleOuverte;
        if (vedetteStage != null && vedetteStage.Retenue != retenir)
            vedetteStage.Retenir(retenir);
        if (apercu != null)
            apercu.Retenir(retenir);
    }
    /// <summary>
    /// Choosing the filter that is already active toggles it off to 0, which means no filter. For
    /// example, with filtreToutVoir at 2, choosing 2 gives 0 and choosing 1 gives 1. The grid is
    /// then rebuilt from index 0 so the view starts at the top of the new list.
    /// </summary>
    public void ChoisirLeFiltreDeToutVoir(int filtre)
    {
        filtreToutVoir = filtreToutVoir == filtre ? 0 : filtre;
        ConstruireLesArticlesDeToutVoir();
        grilleToutVoir.Reconstruire(CarteDeLaGrille(), 0);
        PeindreToutVoir();
    }
    /// <summary>
    /// Returns 0 for owned or empty entries, 1 for buyable ones, 2 for creations and 3 for the
    /// rest. For accessories the creation test comes before ownership, so an owned creation still
    /// lands in 2. An entry with a null entree falls in section 0.
    /// </summary>
    private int SectionDeLArticle(Article a)
    {
        if (a.creer) return 2;
        if (a.aucun) return 0;
        if (a.accessoire)
        {
            if (EstUneCreation(a.cosmetique.cle)) return 2;
            if (a.cosmetique.possede) return 0;
            return TrouverOffre(a.cosmetique.cle, out _) ? 1 : 3;
        }
        if (a.entree == null || a.entree.possede || a.entree.aucune) return 0;
        return a.entree.achetable && !a.entree.nonAchetable ? 1 : 3;
    }
    /// <summary>
    /// Lists articles by section 0 to 3, keeping their original order inside each section, so
    /// articlesToutVoir and sectionsToutVoir stay index-aligned. For example, sections [3,0,1,0]
    /// give the order 1,3,2,0. Filter 1 keeps only section 0, filter 2 keeps only section 1, and
    /// any other value keeps all of them.
    /// </summary>
    private void ConstruireLesArticlesDeToutVoir()
    {
        articlesToutVoir.Clear();
        sectionsToutVoir.Clear();
        sectionsDesArticles.Clear();
        foreach (Article a in articles) sectionsDesArticles.Add(SectionDeLArticle(a));
        for (int section = 0; section <= 3; section++)
        {
            if (filtreToutVoir == 1 && section != 0) continue;
            if (filtreToutVoir == 2 && section != 1) continue;
            for (int i = 0; i < articles.Count; i++)
            {
                if (sectionsDesArticles[i] != section) continue;
                articlesToutVoir.Add(articles[i]);
                sectionsToutVoir.Add(section);
            }
        }
        // sectionsDesArticles is only scratch space for this pass.
        sectionsDesArticles.Clear();
    }
    /// <summary>
    /// A null or absent article maps to 0 rather than -1, so callers always get a usable start
    /// index.
    /// </summary>
    private int IndexDansToutVoir(Article a)
    {
        int i = a != null ? articlesToutVoir.IndexOf(a) : -1;
        return Mathf.Max(0, i);
    }
    private void PeindreToutVoir()
    {
        // Tab i is lit when filter i+1 is active, so the first tab matches filter 1.
        for (int i = 0; i < filtresToutVoir.Length; i++) PoserLOnglet(filtresToutVoir[i], i + 1 == filtreToutVoir);
        int possedes = 0;
        int total = 0;
        foreach (Article a in articles)
        {
            // Empty placeholders and non-accessory articles without a real entry are left out of
            // both counts. For example, 3 owned out of 10 counted gives "3 / 10".
            if (a.aucun || !a.accessoire && (a.entree == null || a.entree.aucune)) continue;
            total++;
            if (a.accessoire ? a.cosmetique.possede : a.entree.possede) possedes++;
        }
        SetText(compteurToutVoir, UI2ShopOffer.Nombre(possedes) + " / " + UI2ShopOffer.Nombre(total));
        // The created and in-progress tabs are shown only for a workshop family.
        bool atelier = familleOuverte >= 0 && UI2FamillesDeVitrine.Collection[familleOuverte].atelier;
        Allumer(toutVoirCreees != null ? toutVoirCreees.gameObject : null, atelier);
        Allumer(toutVoirEnCours != null ? toutVoirEnCours.gameObject : null, atelier);
        if (toutVoirCreees != null) PoserLOnglet(toutVoirCreees, mesCreationsSeules);
    }
    /// <summary>
    /// Returns 0 when there is no grid or the screen is open; otherwise it passes on what
    /// PrechaufferLaFenetre reports for a batch of size lot.
    /// </summary>
    public int PrechaufferLaGrilleToutVoir(int lot)
    {
        return grilleToutVoir != null && !UI2Menus.IsScreenOpen(this) ? grilleToutVoir.PrechaufferLaFenetre(CarteDeLaGrille(), lot) : 0;
    }
    /// <summary>
    /// Returns true when nothing is left to do or the step cannot run now, and false when work was
    /// done and another call is needed. One prewarm unit is tried first; only when that reports
    /// nothing does it run card warm-up on the panel.
    /// </summary>
    private bool PreparerLaGrilleToutVoirSousLaCache()
    {
        if (grilleToutVoir == null || panneauToutVoir == null || toutVoirOuvert || UI2Menus.IsScreenOpen(this)) return true;
        if (PrechaufferLaGrilleToutVoir(1) > 0) return false;
        if (grilleToutVoir.CartesARoder == 0) return true;
        GameObject p = panneauToutVoir.gameObject;
        bool etaitActif = p.activeSelf;
        float alpha = groupeToutVoir != null ? groupeToutVoir.alpha : 1f;
        // The panel is made active at zero alpha so the cards can be run without showing anything;
        // the finally block restores activation and alpha even if the call throws.
        if (groupeToutVoir != null) groupeToutVoir.alpha = 0f;
        try
        {
            if (!etaitActif) p.SetActive(true);
            grilleToutVoir.RoderDesCartes(4.0);
        }
        finally
        {
            if (!etaitActif) p.SetActive(false);
            if (groupeToutVoir != null) groupeToutVoir.alpha = alpha;
        }
        return grilleToutVoir.CartesARoder == 0;
    }
    private Vector2 CarteDeLaGrille()
    {
        // The size from miseEnPage is used only when the variant is not compact and both
        // dimensions exceed 1. Otherwise the phone or PC constant applies.
        bool compacte = UI2VarianteCompacte.EstUneVariante(this);
        Vector2 stock = !compacte && miseEnPage != null ? miseEnPage.TailleDesCartesDeLaGrille : Vector2.zero;
        if (stock.x > 1f && stock.y > 1f) return stock;
        return compacte ? UI2Clair.Vitrine.CarteGrilleTel : UI2Clair.Vitrine.CarteGrillePc;
    }
    /// <summary>
    /// The unit sequence is handed to Drainer rather than run here.
    /// </summary>
    private void AppliquerLeMelange() { Drainer(AppliquerLeMelangeParUnites()); }
    /// <summary>
    /// Each yielded true marks the end of one unit of work. If the requested family opens, only the
    /// locker is painted and the sequence stops. Otherwise the locker is painted in its own units,
    /// then the showcase or creature, then the rail, then the title and the creations counter.
    /// </summary>
    private System.Collections.Generic.IEnumerable<bool> AppliquerLeMelangeParUnites()
    {
        if (miseEnPage == null) yield break;
        if (familleAOuvrir >= 0 && OuvrirLaFamilleDemandee()) { PeindreLeCasier(); yield return true; yield break; }
        foreach (bool miEnCours in PeindreLeCasierParUnites()) yield return miEnCours;
        if (enVitrine) RafraichirLaVitrine(); else PoserLaCreatureDuCasier();
        yield return true; PeindreLeRail(); yield return true;
        PeindreLeTitreDuSousEcran(); PoserLeCompteurDesCreations(); yield return true;
    }
    private void RafraichirLaVitrine()
    {
        // The centred article's identity is captured before the rebuild so the same article can be
        // found again afterwards.
        string identiteCourante = ArticleAuCentre;
        int anciennesCartes = articles.Count;
        ConstruireLesArticles(true);
        int indexIdentite = IndexAOuvrirParIdentite(identiteCourante);
        if (bande != null)
        {
            // A full band rebuild happens only when the card count changed or the article has
            // moved. For example, 12 cards before and 12 after, with the same centre index, only
            // refresh the band.
            if (anciennesCartes != articles.Count || indexIdentite != bande.IndexCentre)
                bande.Reconstruire(indexIdentite, false);
            else bande.Rafraichir();
        }
        RegarderLArticle(bande != null ? bande.IndexCentre : indexIdentite, false);
        // The see-all list and grid are refreshed only while that view is open.
        if (toutVoirOuvert && grilleToutVoir != null) { ConstruireLesArticlesDeToutVoir(); grilleToutVoir.Rafraichir(); PeindreToutVoir(); }
        AllumerLaRangeeDeLaBande(); PeindreLEtatDesRecompenses();
    }
    /// <summary>
    /// The key is empty for placeholders, the cosmetic key for accessories, and the entry id
    /// otherwise. Keys are compared ignoring case. A null identity, or one that is not found, falls
    /// back to IndexAOuvrir(null).
    /// </summary>
    private int IndexAOuvrirParIdentite(string identite)
    {
        if (identite == null) return IndexAOuvrir(null);
        for (int i = 0; i < articles.Count; i++)
        {
            Article a = articles[i];
            string cle = a.aucun ? string.Empty : a.accessoire ? a.cosmetique.cle : a.entree?.id;
            if (string.Equals(cle, identite, System.StringComparison.OrdinalIgnoreCase)) return i;
        }
        return IndexAOuvrir(null);
    }
    private void AllumerLaRangeeDeLaBande()
    {
        // Creation controls appear only in a workshop family and outside rewards mode.
        bool atelier = familleOuverte >= 0 && UI2FamillesDeVitrine.Collection[familleOuverte].atelier && !EnModeRecompenses;
        AllumerAjuster();
        AllumerToutVoir();
        Allumer(boutonCreer != null ? boutonCreer.gameObject : null, atelier);
        Allumer(chipMesCreations != null ? chipMesCreations.gameObject : null, atelier);
        Allumer(boutonMesCreations != null ? boutonMesCreations.gameObject : null, atelier);
        if (chipMesCreations != null) PoserLOnglet(chipMesCreations, mesCreationsSeules);
    }
    private void AllumerAjuster()
    {
        // The adjust button is hidden while see-all is open. Outside the showcase it is always
        // shown; in the showcase it is shown only when a secondary action exists.
        bool actif = !toutVoirOuvert && (!enVitrine || ActionSecondaireCourante != UI2ModeleDEquipement.ActionSecondaire.Aucune);
        Allumer(boutonAjuster != null ? boutonAjuster.gameObject : null, actif);
        if (actif && boutonAjuster != null && boutonAjuster.label != null)
            SetText(boutonAjuster.label, enVitrine && ActionSecondaireCourante == UI2ModeleDEquipement.ActionSecondaire.EquiperEtAjuster
                ? MotCollection("ui2_vitrine_bouton_equiper_et_ajuster", "EQUIP AND ADJUST")
                : MotCollection("ui2_ajuster_entree", "ADJUST"));
        bool bouton = boutonUnique != null && boutonUnique.gameObject.activeSelf;
        if (miseEnPage != null)
        {
            // dedans means adjust sits alone in the card; avecLeBouton means it shares the card
            // with the single button. The single & on bools gives the same result as &&.
            bool dedans = enVitrine & actif && !bouton;
            bool avecLeBouton = enVitrine & actif & bouton;
            UI2ActionLayout layout = bouton ? boutonUnique.GetComponent<UI2ActionLayout>() : null;
            // Widths are rounded up so sub-pixel drift does not count as a change.
            float largeurBouton = layout != null ? Mathf.Ceil(layout.LargeurDuContenu()) : 0f;
            UI2ActionLayout ajusterLayout = avecLeBouton && boutonAjuster != null ? boutonAjuster.GetComponent<UI2ActionLayout>() : null;
            float largeurAjuster = ajusterLayout != null ? Mathf.Ceil(ajusterLayout.LargeurDuContenu()) : 0f;
            // The layout is re-laid only when the plan is stale, a flag changed, or a content
            // width moved by more than half a unit. This keeps repeated calls from re-laying an
            // unchanged card.
            if (miseEnPage.PlanPerime || miseEnPage.ajusterSeul != dedans || miseEnPage.ajusterAvecLeBouton != avecLeBouton
                || Mathf.Abs(miseEnPage.largeurDuContenuDuBouton - largeurBouton) > 0.5f || Mathf.Abs(miseEnPage.largeurDuContenuDAjuster - largeurAjuster) > 0.5f)
            {
                miseEnPage.ajusterSeul = dedans;
                miseEnPage.ajusterAvecLeBouton = avecLeBouton;
                miseEnPage.largeurDuContenuDuBouton = largeurBouton;
                miseEnPage.largeurDuContenuDAjuster = largeurAjuster;
                // The family is passed only in the showcase; otherwise -1 is passed.
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
            PoserLIdentiteDeLaFiche(bouton, enVitrine & actif);
        }
        CoudreLePanneauB();
    }
    /// <summary>
    /// Wires gamepad navigation between the panel and the grid. This only happens when the band is
    /// a UI2GrilleToutVoir with toucherValide set and the screen is in the showcase.
    /// </summary>
    private void CoudreLePanneauB()
    {
        UI2GrilleToutVoir grille = bande as UI2GrilleToutVoir;
        if (grille == null || !grille.toucherValide || !enVitrine) return;
        Selectable premierActif = null;
        int indexActif = (int)filtreDuPanneau;
        for (int i = 0; i < filtresDuPanneau.Length; i++)
        {
            Selectable cible = Sel(filtresDuPanneau[i]);
            if (cible == null) continue;
            // The first non-null chip is kept unless the chip of the active filter appears, which
            // then takes its place. The grid's up neighbour therefore prefers the active filter,
            // and falls back to the see-all button when there are no chips.
            if (premierActif == null || i == indexActif) premierActif = cible;
            UI2SortieVersLaGrille.Relayer(cible, grille, MoveDirection.Down);
        }
        grille.voisinHaut = premierActif != null ? premierActif : Sel(boutonToutVoir);
        Selectable premierBas = null;
        foreach (UI2ButtonStyle sortieBasse in new UI2ButtonStyle[] { boutonUnique, boutonAjuster, infoDeLaFiche })
        {
            Selectable cible = Sel(sortieBasse);
            if (cible == null) continue;
            // Every bottom control relays Up into the grid, but only the first one that
            // UI2NavigationDeSecours accepts becomes the grid's down neighbour.
            if (premierBas == null && UI2NavigationDeSecours.Utilisable(cible)) premierBas = cible;
            UI2SortieVersLaGrille.Relayer(cible, grille, MoveDirection.Up);
        }
        grille.voisinBas = premierBas;
        // The left neighbour is the open family's rail button, and only when the family index is
        // within the rail.
        UI2EntreeDeRail rail = familleOuverte >= 0 && familleOuverte < entreesDuRail.Length ? entreesDuRail[familleOuverte] : null;
        grille.voisinGauche = rail != null ? Sel(rail.bouton) : null;
    }
    /// <summary>
    /// Lays out name, rarity symbol and source line by hand inside their block. The block's
    /// VerticalLayoutGroup is disabled, and each child is placed from the top-left edges. If the
    /// block is inactive, the arguments are stored as pending and nothing is placed.
    /// </summary>
    private void PoserLIdentiteDeLaFiche(bool bouton, bool ajusterDansLaFiche)
    {
        RectTransform bloc = ficheNom != null ? ficheNom.transform.parent as RectTransform : null;
        if (bloc == null || miseEnPage == null) return;
        if (!bloc.gameObject.activeInHierarchy)
        {
            identiteEnAttente = true; boutonDeLIdentiteEnAttente = bouton; ajusterDeLIdentiteEnAttente = ajusterDansLaFiche;
            return;
        }
        identiteEnAttente = false;
        VerticalLayoutGroup discipline = bloc.GetComponent<VerticalLayoutGroup>();
        RectTransform symbole = ficheRarete != null ? ficheRarete.rectTransform : null;
        RectTransform ligne = ficheSource != null ? ficheSource.transform.parent as RectTransform : null;
        RectTransform fiche = bloc.parent as RectTransform;
        // Stops silently unless the symbol and the line are direct children of the block.
        if (discipline == null || symbole == null || ligne == null || fiche == null || symbole.parent != bloc || ligne.parent != bloc) return;
        bool compacte = miseEnPage.Compact;
        bool aCoteDuBouton = compacte && bouton && ajusterDansLaFiche && miseEnPage.AjusterACoteDuBoutonSousLeNom;
        bool aCoteDuNom = enVitrine && (aCoteDuBouton || (!compacte && !ajusterDansLaFiche && VeutLaSceneLarge(familleOuverte)));
        // The reserve is never below 24. When the symbol sits beside the name, the right margin is
        // a fixed 24.
        float marge = Mathf.Max(24f, miseEnPage.ReserveDeLIdentite(bouton, ajusterDansLaFiche));
        float margeDroite = aCoteDuNom ? 24f : marge;
        // Only written when off by more than half a unit. For example, offsetMax.x of -24 with a
        // margin of 24 is left alone.
        if (Mathf.Abs(bloc.offsetMax.x + margeDroite) > 0.5f) bloc.offsetMax = new Vector2(-margeDroite, bloc.offsetMax.y);
        if (discipline.enabled) discipline.enabled = false;
        MontrerLeTexteDeLaLigne(true);
        RectTransform glypheCategorie = ficheSourceGlyphe != null && ficheSourceGlyphe.transform.parent == ligne ? ficheSourceGlyphe.rectTransform : null;
        // The glyph is re-shown only if this method hid it on an earlier call; the flag is then
        // cleared so it is never restored twice.
        if (glypheCategorie != null && !glypheCategorie.gameObject.activeSelf && glypheTuParLIdentite) glypheCategorie.gameObject.SetActive(true);
        glypheTuParLIdentite = false;
        string formeCourte = texteLongDeLaLigne ?? string.Empty; string carte = texteCourtDeLaLigne ?? string.Empty;
        string formeDeCoupe = texteTresCourtDeLaLigne ?? string.Empty;
        string aPoser = ficheSource.text != null ? ficheSource.text.Replace("\n", " ") : string.Empty;
        // The three cached forms are long, short and very short. If the current text matches none
        // of them, the text was changed elsewhere, and it becomes the only form.
        if (aPoser != formeCourte && aPoser != carte && aPoser != formeDeCoupe) { formeCourte = aPoser; carte = formeDeCoupe = string.Empty; }
        // The source counts when it has text and the line is active, or when this method hid the
        // line earlier and the text is still the long form.
        bool sourceUtile = !string.IsNullOrEmpty(formeCourte) && (ligne.gameObject.activeSelf || ligneTueeParLIdentite && formeCourte == texteLongDeLaLigne);
        ligneTueeParLIdentite = false;
        if (sourceUtile && !ligne.gameObject.activeSelf) ligne.gameObject.SetActive(true);
        Rect place = bloc.rect;
        float largeur = place.width; float hauteur = place.height;
        RectTransform nom = ficheNom.rectTransform;
        bool symboleUtile = symbole.gameObject.activeSelf;
        float largeurDuSymbole = 0f, hauteurDuSymbole = 0f;
        if (symboleUtile)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(symbole);
            largeurDuSymbole = LayoutUtility.GetPreferredWidth(symbole);
            hauteurDuSymbole = Mathf.Max(1f, LayoutUtility.GetPreferredHeight(symbole));
        }
        // With the symbol beside the name, the name loses the symbol's width plus a 16 gap.
        float largeurPourLeNom = aCoteDuNom && symboleUtile ? largeur - largeurDuSymbole - 16f : largeur;
        Vector2 corpsDuNom = PoserLeCorpsDuNom(largeurPourLeNom, compacte);
        float hauteurDuNom = Mathf.Max(LayoutUtility.GetMinHeight(nom), Mathf.Ceil(corpsDuNom.y));
        float largeurDuNom = Mathf.Max(0f, Mathf.Min(Mathf.Ceil(corpsDuNom.x), largeurPourLeNom));
        // rangeeDuMot is the x offset used when the line is placed on the name's row: name width,
        // optional symbol with its gap, plus a 16 gap.
        float rangeeDuMot = largeurDuNom + (aCoteDuNom && symboleUtile ? 16f + largeurDuSymbole : 0f) + 16f;
        HorizontalLayoutGroup mentionEquipe = ligne.GetComponent<HorizontalLayoutGroup>();
        float espaceDeLaLigne = mentionEquipe != null ? mentionEquipe.spacing : 8f;
        bool glypheUtile = glypheCategorie != null && glypheCategorie.gameObject.activeSelf;
        float largeurDuGlyphe = glypheUtile ? LayoutUtility.GetPreferredWidth(glypheCategorie) : 0f;
        bool iHorsLigne = infoDeLaFiche != null && infoDeLaFiche.gameObject.activeSelf && infoDeLaFiche.transform.parent == ligne;
        RectTransform iIdentite = iHorsLigne ? (RectTransform)infoDeLaFiche.transform : null;
        Graphic iGraphic = iHorsLigne ? infoDeLaFiche.GetComponent<Graphic>() : null;
        if (iHorsLigne && compacte) RetrecirLaBoiteDuI(iIdentite);
        float largeurDuI = iHorsLigne ? LayoutUtility.GetPreferredWidth(iIdentite) : 0f;
        float hauteurDuI = iHorsLigne ? LayoutUtility.GetPreferredHeight(iIdentite) : 0f;
        LayoutElement texteLayout = ficheSource.GetComponent<LayoutElement>();
        float hauteurMinDeLaSource = texteLayout != null ? Mathf.Max(0f, texteLayout.minHeight) : 0f;
        // The width taken by the glyph and the I, with spacing. For example, glyph 20, spacing 8
        // and I 30 give 28+38=66.
        float rangeeDeLaSource = (glypheUtile ? largeurDuGlyphe + espaceDeLaLigne : 0f) + (iHorsLigne ? espaceDeLaLigne + largeurDuI : 0f);
        // Les boutons qui restent sur la ligne réservent leur rectangle utile (cadre et zone souple compris).
        obstaclesDeLaFiche.Clear();
        // Each active button adds two rectangles in block space: its drawn rect, and that rect
        // grown by any negative raycastPadding, which widens its hit area.
        foreach (UI2ButtonStyle obstacle in new[] { bouton ? boutonUnique : null, ajusterDansLaFiche ? boutonAjuster : null })
        {
            if (obstacle == null || !obstacle.gameObject.activeInHierarchy) continue;
            Graphic graphique = obstacle.GetComponent<Graphic>();
            Vector4 touchable = graphique != null ? graphique.raycastPadding : Vector4.zero;
            RectTransform bord = (RectTransform)obstacle.transform;
            obstaclesDeLaFiche.Add(RectDans(bord, bloc, Vector4.zero));
            obstaclesDeLaFiche.Add(RectDans(bord, bloc, new Vector4(
                Mathf.Max(0f, -touchable.x), Mathf.Max(0f, -touchable.y),
                Mathf.Max(0f, -touchable.z), Mathf.Max(0f, -touchable.w))));
        }
        Rect blocSource = RectDans(fiche, bloc, Vector4.zero);
        // The vertical slack is the smaller of the bottom and top insets, less 4, and never
        // negative. For example, offsetMin.y 12 and offsetMax.y -10 give min(12,10)-4=6.
        float retraitVertical = Mathf.Max(0f, Mathf.Min(bloc.offsetMin.y, -bloc.offsetMax.y) - 4f);
        // Only in compact mode, 67 is converted to block units by dividing it by the visual scale,
        // with the scale floored at 0.01.
        float glypheDansLaSource = compacte ? 67f / Mathf.Max(0.01f, EchelleVisuelle(bloc)) : 0f;
        Rect couloirDuI = Rect.MinMaxRect(blocSource.xMin, blocSource.yMin - 8f, blocSource.xMax, blocSource.yMax + 8f);
        Vector4 touchableDuI = iGraphic != null && !compacte ? iGraphic.raycastPadding : Vector4.zero;
        bool identiteRetenue = false;
        string sourceRetenue = formeCourte;
        float xRetenu = 0f, yRetenu = 0f, largeurRetenue = 0f, hauteurRetenue = 0f;
        Vector4 touchableRetenue = Vector4.zero;
        bool mentionSousLeNom = false;
        if (sourceUtile)
        {
            // Duplicates and empties are dropped, keeping the order long, short, very short.
            formesDeLaLigne.Clear();
            foreach (string uneFormeDeLaMention in new[] { formeCourte, carte, formeDeCoupe })
            {
                if (string.IsNullOrEmpty(uneFormeDeLaMention) || formesDeLaLigne.Contains(uneFormeDeLaMention)) continue;
                formesDeLaLigne.Add(uneFormeDeLaMention);
            }
            foreach (string formeCandidate in formesDeLaLigne)
            {
                if (identiteRetenue) break;
                float largeurTexte = Mathf.Ceil(LargeurDuTexte(formeCandidate, out float hauteurUneLigne));
                hauteurUneLigne = Mathf.Max(hauteurMinDeLaSource, hauteurUneLigne);
                // The two-line fallback is allowed only for the long form and for the last,
                // shortest form.
                bool formeDeSecours = formeCandidate == formeCourte || formeCandidate == formesDeLaLigne[formesDeLaLigne.Count - 1];
                // Placement 0 is one line stacked below, 1 is a balanced two-line split below, and
                // 2 is on the name's row, despite the name sousLeNom. Every placement of a form is
                // tried before the next shorter form, so the long text beside the name wins over a
                // shorter text below it.
                for (int placement = 0; placement < 3 && !identiteRetenue; placement++)
                {
                    bool sousLeNom = placement == 2;
                    bool courteDeSecours = placement == 1;
                    if (courteDeSecours && !formeDeSecours) continue;
                    // On the name's row, the line only gets the width left after rangeeDuMot.
                    float cadreCandidat = sousLeNom ? largeur - rangeeDuMot : largeur;
                    float largeurNaturelle = largeurTexte;
                    float hauteurCandidate = hauteurUneLigne;
                    string ligneDeuxLignes = null;
                    if (courteDeSecours && !DeuxLignesEquilibrees(formeCandidate, cadreCandidat - rangeeDeLaSource, out ligneDeuxLignes, out largeurNaturelle, out hauteurCandidate)) continue;
                    hauteurCandidate = Mathf.Max(hauteurMinDeLaSource, hauteurCandidate);
                    float largeurTotale = rangeeDeLaSource + largeurNaturelle;
                    // The row height is the tallest of text, glyph and I.
                    float hauteurDAt = Mathf.Max(hauteurCandidate, Mathf.Max(glypheUtile ? LayoutUtility.GetPreferredHeight(glypheCategorie) : 0f, hauteurDuI));
                    if (largeurTotale > cadreCandidat + 0.5f) continue;
                    float deplacementSousLeNom = sousLeNom ? rangeeDuMot : 0f;
                    float positionXRecto;
                    if (sousLeNom)
                    {
                        float debutCompact = aCoteDuNom ? 0f : DebutDuBloc(hauteur, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, -1f);
                        if (!aCoteDuNom && BlocTropHaut(hauteur, retraitVertical, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, -1f)) continue;
                        positionXRecto = debutCompact + (hauteurDuNom - hauteurDAt) * 0.5f;
                    }
                    else
                    {
                        // Beside the symbol, the line goes 8 below the name and fails if its
                        // bottom passes the height plus the slack.
                        if (aCoteDuNom) { positionXRecto = hauteurDuNom + 8f; if (positionXRecto + hauteurDAt > hauteur + retraitVertical + 0.5f) continue; }
                        else
                        {
                            if (BlocTropHaut(hauteur, retraitVertical, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, hauteurDAt)) continue;
                            // When stacked, the order is name, gap 8, symbol and gap 8 if present,
                            // then the line, all starting at the offset DebutDuBloc returns.
                            positionXRecto = DebutDuBloc(hauteur, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, hauteurDAt) + hauteurDuNom + 8f + (symboleUtile ? hauteurDuSymbole + 8f : 0f);
                        }
                    }
                    // Offsets are measured downward from the top, so the rect's top edge is at
                    // place.yMax minus the offset.
                    Rect candidateRecto = Rect.MinMaxRect(place.xMin + deplacementSousLeNom, place.yMax - positionXRecto - hauteurDAt,
                        place.xMin + deplacementSousLeNom + largeurTotale, place.yMax - positionXRecto);
                    // Rejects the candidate when Touche reports an overlap.
                    if (Touche(candidateRecto, 0f)) continue;
                    Vector4 touchableCandidate = Vector4.zero;
                    if (iHorsLigne)
                    {
                        float xI = candidateRecto.xMin + largeurTotale - largeurDuI;
                        Rect fenetreDuI = Rect.MinMaxRect(xI, candidateRecto.center.y - hauteurDuI * 0.5f, xI + largeurDuI, candidateRecto.center.y + hauteurDuI * 0.5f);
                        if (!PlacerLaZoneDuI(fenetreDuI, glypheDansLaSource, touchableDuI, couloirDuI, place.xMin, out touchableCandidate)) continue;
                    }
                    // The first placement that passes every test is kept; the two-line fallback
                    // keeps the split text.
                    identiteRetenue = true; sourceRetenue = courteDeSecours ? ligneDeuxLignes : formeCandidate;
                    xRetenu = deplacementSousLeNom; yRetenu = positionXRecto; largeurRetenue = largeurTotale; hauteurRetenue = hauteurDAt;
                    touchableRetenue = touchableCandidate; mentionSousLeNom = sousLeNom;
                }
            }
        }
        bool placerIEnFichier = false;
        if (!identiteRetenue && sourceUtile && iHorsLigne)
        {
            // Sans place pour la source, le I reste seul pourvu qu'il ait sa zone séparée.
            for (int placementDuI = 0; placementDuI < 2 && !identiteRetenue; placementDuI++)
            {
                bool sousLeNom = placementDuI == 0;
                float deplacementDuI = sousLeNom ? rangeeDuMot : 0f;
                if (deplacementDuI + largeurDuI > largeur + 0.5f) continue;
                float positionXDuI;
                if (sousLeNom)
                {
                    float debutCompact = aCoteDuNom ? 0f : DebutDuBloc(hauteur, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, -1f);
                    positionXDuI = debutCompact + (hauteurDuNom - hauteurDuI) * 0.5f;
                }
                else
                {
                    if (aCoteDuNom) positionXDuI = hauteurDuNom + 8f;
                    else
                    {
                        positionXDuI = DebutDuBloc(hauteur, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, hauteurDuI) + hauteurDuNom + 8f + (symboleUtile ? hauteurDuSymbole + 8f : 0f);
                    }
                }
                Rect fenetreDuIHorsLigne = Rect.MinMaxRect(place.xMin + deplacementDuI, place.yMax - positionXDuI - hauteurDuI,
                    place.xMin + deplacementDuI + largeurDuI, place.yMax - positionXDuI);
                if (Touche(fenetreDuIHorsLigne, 0f)) continue;
                Vector4 touchableDuIHorsLigne;
                if (!PlacerLaZoneDuI(fenetreDuIHorsLigne, glypheDansLaSource, touchableDuI, couloirDuI, place.xMin, out touchableDuIHorsLigne))
                    continue;
                identiteRetenue = true;
                placerIEnFichier = true;
                SignalerLaLigneSansPlace(formeCourte, "le « i » seul");
                xRetenu = deplacementDuI;
                yRetenu = positionXDuI; largeurRetenue = largeurDuI; hauteurRetenue = hauteurDuI; touchableRetenue = touchableDuIHorsLigne;
                mentionSousLeNom = sousLeNom;
            }
        }
        // The name's start only leaves room for the line when the line is stacked below it.
        bool mentionSousLeNomUtile = identiteRetenue && !mentionSousLeNom && !aCoteDuNom;
        float debutDuNom = aCoteDuNom ? 0f : DebutDuBloc(hauteur, hauteurDuNom, symboleUtile ? hauteurDuSymbole : -1f, mentionSousLeNomUtile ? hauteurRetenue : -1f);
        nom.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, largeurDuNom);
        nom.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, debutDuNom, hauteurDuNom);
        if (symboleUtile)
        {
            if (aCoteDuNom)
            {
                // Beside the name, the symbol sits after a 16 gap and is centred on the name's
                // height.
                symbole.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, largeurDuNom + 16f, largeurDuSymbole);
                symbole.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, Mathf.Max(0f, (hauteurDuNom - hauteurDuSymbole) * 0.5f), hauteurDuSymbole);
            }
            else
            {
                symbole.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0f, largeurDuSymbole);
                symbole.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, debutDuNom + hauteurDuNom + 8f, hauteurDuSymbole);
            }
        }
        // With nothing placed, the line is hidden. The flag records whether it still had a useful
        // source, so a later call can show it again.
        if (!identiteRetenue)
        {
            if (sourceUtile && (ligneEstUneSource || iHorsLigne)) SignalerLaLigneSansPlace(formeCourte, "éteinte");
            if (ligne.gameObject.activeSelf) { ligne.gameObject.SetActive(false); ligneTueeParLIdentite = sourceUtile; }
            return;
        }
        if (placerIEnFichier) { MontrerLeTexteDeLaLigne(false); if (glypheCategorie != null && glypheCategorie.gameObject.activeSelf) { glypheCategorie.gameObject.SetActive(false); glypheTuParLIdentite = true; } }
        else if (ficheSource.text != sourceRetenue) SetText(ficheSource, sourceRetenue);
        if (texteLayout != null && texteLayout.ignoreLayout != placerIEnFichier) texteLayout.ignoreLayout = placerIEnFichier;
        if (ficheSource.textWrappingMode != TextWrappingModes.NoWrap) ficheSource.textWrappingMode = TextWrappingModes.NoWrap;
        // -1 clears any fixed preferred width so the text sizes itself.
        if (texteLayout != null && Mathf.Abs(texteLayout.preferredWidth + 1f) > 0.01f) texteLayout.preferredWidth = -1f;
        ligne.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, xRetenu, largeurRetenue);
        // Rows on the name's row, or beside the symbol, use the chosen offset. Stacked rows are
        // recomputed from the final name start, which may have moved when debutDuNom was set.
        ligne.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, mentionSousLeNom || aCoteDuNom ? yRetenu : debutDuNom + hauteurDuNom + 8f + (symboleUtile ? hauteurDuSymbole + 8f : 0f), hauteurRetenue);
        // The I's hit padding is only rewritten in compact mode, and only when it actually
        // changed.
        if (iHorsLigne && compacte && iGraphic != null && (iGraphic.raycastPadding - touchableRetenue).sqrMagnitude > 0.0001f)
        {
            iGraphic.raycastPadding = touchableRetenue;
        }
        // The line is marked and then rebuilt at once so its children reflect the new rect in this
        // frame.
        LayoutRebuilder.MarkLayoutForRebuild(ligne);
        LayoutRebuilder.ForceRebuildLayoutImmediate(ligne);
    }
    /// <summary>
    /// Delegates to PoserLeCorpsDUnNom, passing corpsDuNomDAuteur by ref so that state persists
    /// between calls.
    /// </summary>
    private Vector2 PoserLeCorpsDuNom(float place, bool compact)
    {
        return PoserLeCorpsDUnNom(ficheNom, ref corpsDuNomDAuteur, place, compact);
    }
    }
}
