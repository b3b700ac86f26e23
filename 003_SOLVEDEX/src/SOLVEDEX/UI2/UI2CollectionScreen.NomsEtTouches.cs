using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        /// <summary>Pose le corps du nom sur une seule ligne : la taille posée par l'auteur s'il tient dans
        /// <paramref name="place"/>, sinon la plus grande taille (au demi-point) qui tient, sans descendre sous
        /// le socle ni monter au-dessus de la taille de l'auteur. Rend la taille préférée finale.</summary>
        public static Vector2 PoserLeCorpsDUnNom(TMP_Text nom, ref float corpsDAuteur, float place, bool compact)
        {
            if (nom == null) return Vector2.zero;
            const float PlancherPoids = 20f;
            // Le socle : en compact, 17 pixels écran ramenés aux pixels du prefab (au demi-point près) ;
            // ailleurs le plancher fixe.
            float socle = compact ? Mathf.Ceil(17f
                / Mathf.Max(0.01f, EchelleVisuelle(nom.rectTransform)) * 2f) / 2f : PlancherPoids;
            // A size of zero or less means it was not yet captured, so the current font size
            // becomes the author's size and is kept in the ref for later calls.
            if (corpsDAuteur <= 0f) corpsDAuteur = nom.fontSize;
            // The author's size is put back before measuring, so a size shrunk on an earlier call
            // does not shrink the name again.
            if (Mathf.Abs(nom.fontSize - corpsDAuteur) > 0.01f) nom.fontSize = corpsDAuteur;
            Vector2 d = nom.GetPreferredValues(nom.text);
            // Fits at the author's size: the measured width is rounded up before the comparison,
            // and a place of zero or less means no limit, so the author's size is kept as it is.
            if (Mathf.Ceil(d.x) <= place + 0.01f || place <= 0f) return d;
            // The floor is the smaller of the author's size and the base, so a name written
            // smaller than the base is never enlarged.
            float corps = Mathf.Min(corpsDAuteur, socle);
            // La taille qui tient d'un coup, bornée entre le socle et la taille de l'auteur ; on descend
            // ensuite d'un demi-point tant que le nom ne tient pas et que le socle n'est pas atteint.
            float essai = Mathf.Clamp(Mathf.Floor(corpsDAuteur * place / Mathf.Max(1f, d.x) * 2f) / 2f, corps, corpsDAuteur);
            // The loop stops at 64 tries. Each try drops half a point, so it covers 32 points
            // below the first guess.
            for (int tour = 0; tour < 64; tour++)
            {
                nom.fontSize = essai;
                d = nom.GetPreferredValues(nom.text);
                // Stops once the name fits or the floor is reached. At the floor the last measure
                // is returned even if the name still overflows.
                if (Mathf.Ceil(d.x) <= place + 0.01f || essai <= corps + 0.01f) break;
                essai = Mathf.Max(corps, essai - 0.5f);
            }
            return d;
        }

        /// <summary>Une ligne de source qui ne tient pas dans la fiche part en console, une seule fois pour
        /// le même nom, la même ligne et le même filet.</summary>
        private void SignalerLaLigneSansPlace(string ligne, string filet)
        {
            string id = ficheNom != null ? ficheNom.text : string.Empty;
            string cle = id + "|" + ligne + "|" + filet;
            // Only the last key is kept, so the warning repeats if two lines take turns being too
            // wide.
            if (cle == derniereLigneSansPlace) return;
            derniereLigneSansPlace = cle;
            Debug.LogWarning("UI2_LIGNE_DE_SOURCE_SANS_PLACE : « " + ligne + " » (" + id + ") ne tient pas dans la fiche — "
                + filet + (miseEnPage != null && miseEnPage.Compact ? " (téléphone)" : " (PC)"));
        }


        /// <summary>Pose l'identité de la fiche restée en attente, dès que la fiche est active.</summary>
        private void PoserLIdentiteEnAttente()
        {
            // Waits until the card's parent is active in the hierarchy, because a measure taken on
            // an inactive layout would be wrong.
            if (!identiteEnAttente || ficheNom == null || ficheNom.transform.parent == null
                || !ficheNom.transform.parent.gameObject.activeInHierarchy) return;
            PoserLIdentiteDeLaFiche(boutonDeLIdentiteEnAttente, ajusterDeLIdentiteEnAttente);
        }

        /// <summary>Le rectangle touche-t-il l'un des obstacles de la fiche ? <paramref name="jour"/> = le jour
        /// minimal imposé entre les deux rectangles.</summary>
        private bool Touche(Rect r, float jour)
        {
            for (int i = 0; i < obstaclesDeLaFiche.Count; i++)
            {
                Rect o = obstaclesDeLaFiche[i];
                // The half pixel taken off each side lets rectangles that only touch edge to edge
                // pass as clear.
                if (r.xMin < o.xMax + jour - 0.5f && r.xMax > o.xMin - jour + 0.5f
                    && r.yMin < o.yMax + jour - 0.5f && r.yMax > o.yMin - jour + 0.5f) return true;
            }
            return false;
        }

        /// <summary>Place la zone cliquable du i : sans cible, la position de l'auteur telle quelle si elle ne
        /// touche aucun obstacle ; avec une cible, la boîte est agrandie jusqu'à la cible, dans le permis et
        /// sans toucher d'obstacle. <c>false</c> si aucune position ne convient.</summary>
        private bool PlacerLaZoneDuI(Rect boite, float cible, Vector4 padDeLAuteur, Rect permis, float bordGauche, out Vector4 pad)
        {
            pad = padDeLAuteur;
            // Without a target the author's padding is only checked and never changed. A padding
            // that overlaps an obstacle is refused.
            if (cible <= 0f)
            {
                Rect intact = Rect.MinMaxRect(boite.xMin + padDeLAuteur.x, boite.yMin + padDeLAuteur.y,
                    boite.xMax - padDeLAuteur.z, boite.yMax - padDeLAuteur.w);
                return !Touche(intact, 0f);
            }
            float deficitL = Mathf.Max(0f, cible - boite.width);
            float deficitH = Mathf.Max(0f, cible - boite.height);
            // On ne comble le manque horizontal à gauche que jusqu'au permis ; le reste part à droite.
            float ecart = Mathf.Max(bordGauche, permis.xMin);
            // The left share is limited to the room between the box and the permit's left edge or
            // bordGauche, whichever is further right. Example: deficit 10, room 4 gives 4 to the
            // left and 6 to the right.
            float deficitG = Mathf.Min(deficitL, Mathf.Max(0f, boite.xMin - ecart));
            float deficitD = deficitL - deficitG;
            // Only the right edge is tested here. The left growth already fits by construction,
            // and the vertical growth is tested per candidate.
            if (boite.xMax + deficitD > permis.xMax + 0.5f) return false; // la cible pleine dépasse le permis : refus franc
            float haut = permis.yMax - boite.yMax;   // ce qu'il y a de marge utile au-dessus
            float bas  = boite.yMin - permis.yMin;   // ce qu'il y a de marge utile sous
            // d'abord centré, ensuite le plus possible vers le haut, enfin le plus possible vers le bas.
            float[] haussesHaut = { deficitH * 0.5f, Mathf.Min(deficitH, haut), deficitH - Mathf.Min(deficitH, bas) };
            for (int e = 0; e < haussesHaut.Length; e++)
            {
                float hh = haussesHaut[e];
                float hb = deficitH - hh;
                // A split is dropped if either side goes beyond its margin by more than half a
                // pixel, or comes out negative.
                if (hh > haut + 0.5f || hb > bas + 0.5f || hh < -0.01f || hb < -0.01f) continue;
                Rect z = Rect.MinMaxRect(boite.xMin - deficitG, boite.yMin - hb, boite.xMax + deficitD, boite.yMax + hh);
                if (Touche(z, 0f)) continue;
                // The padding is negative because it grows the clickable zone outward from the
                // box.
                pad = new Vector4(-deficitG, -hb, -deficitD, -hh);
                return true;
            }
            return false;
        }

        /// <summary>La boîte du i devient un carré : sa largeur préférée et minimale prennent sa hauteur.</summary>
        private static void RetrecirLaBoiteDuI(RectTransform boite)
        {
            LayoutElement elem = boite.GetComponent<LayoutElement>();
            if (elem == null) return;                                         // i sans layout : rien à poser
            // The side is the preferred height if one is set, otherwise the height the rect
            // actually has.
            float coteJeu = elem.preferredHeight > 0f ? elem.preferredHeight : boite.rect.height;
            // Writes only when the value changes, so the layout is not dirtied on every pass.
            if (Mathf.Abs(elem.preferredWidth - coteJeu) > 0.01f || Mathf.Abs(elem.minWidth - coteJeu) > 0.01f)
                elem.preferredWidth = elem.minWidth = coteJeu;
        }

        /// <summary>Le bloc — nom, et en dessous le pastille puis la ligne s'ils sont présents — centré dans un
        /// cadre de <paramref name="hauteur"/> : rend le décalage de son début.</summary>
        private static float DebutDuBloc(float hauteur, float nom, float pastille, float ligne)
        {
            // The result is negative when the block is taller than the frame, and the block then
            // overflows evenly on both sides.
            return (hauteur - HauteurDuBloc(nom, pastille, ligne)) * 0.5f;
        }

        private static float HauteurDuBloc(float nom, float pastille, float ligne)
        {
            // A negative height means the part is absent. Each part that is present adds 8 of
            // spacing above itself.
            return nom + (pastille >= 0f ? 8f + pastille : 0f) + (ligne >= 0f ? 8f + ligne : 0f);
        }

        /// <summary>Le bloc dépasse le cadre de plus de deux fois <paramref name="debord"/>
        /// (la tolérance d'un demi pixel écarte les erreurs de flottant).</summary>
        private static bool BlocTropHaut(float hauteur, float debord, float nom, float pastille, float ligne)
        {
            // Example: a frame of 100 with an overflow of 10 accepts a block up to 120.5.
            return HauteurDuBloc(nom, pastille, ligne) > hauteur + 2f * debord + 0.5f;
        }

        /// <summary>Largeur et hauteur de la ligne de source mesurée sans retour à la ligne ; le mode de
        /// wrapping est rendu le temps de la mesure et revient.</summary>
        private float LargeurDuTexte(string texte, out float hauteur)
        {
            TextWrappingModes d = ficheSource.textWrappingMode;
            // Measures on one line whatever wrapping the field is set to. The mode is only written
            // when it differs, to avoid needless rebuilds.
            if (d != TextWrappingModes.NoWrap) ficheSource.textWrappingMode = TextWrappingModes.NoWrap;
            Vector2 v = ficheSource.GetPreferredValues(texte);
            if (d != TextWrappingModes.NoWrap) ficheSource.textWrappingMode = d;
            hauteur = Mathf.Ceil(v.y);
            return v.x;
        }

        /// <summary>Coupe la ligne de source en deux lignes à l'un de ses espaces : chaque morceau doit tenir
        /// dans <paramref name="place"/> ; une coupure après une ponctuation passe avant les autres, puis la plus
        /// équilibrée l'emporte. <c>false</c> s'il n'y a pas de coupure possible.</summary>
        private bool DeuxLignesEquilibrees(string texte, float place, out string enDeux, out float largeur, out float hauteur)
        {
            enDeux = null;
            largeur = hauteur = 0f;
            // A place of 1 or less, an empty text, or a text with no space cannot be split, so
            // nothing is measured.
            if (place <= 1f || string.IsNullOrEmpty(texte) || texte.IndexOf(' ') < 0) return false;
            TextWrappingModes d = ficheSource.textWrappingMode;
            if (d != TextWrappingModes.NoWrap) ficheSource.textWrappingMode = TextWrappingModes.NoWrap;
            // The finally block puts the wrapping mode back even if a measure throws.
            try
            {
                float meilleur = float.MaxValue;
                int coupure = -1;
                // Starts from index 1 at the least. A leading space ends the loop at once because
                // i is 0.
                for (int i = texte.IndexOf(' '); i > 0; i = texte.IndexOf(' ', i + 1))
                {
                    string avant = texte.Substring(0, i).TrimEnd();
                    string apres = texte.Substring(i + 1).TrimStart();
                    // Runs of spaces can leave an empty side once trimmed, and such a cut is
                    // skipped.
                    if (avant.Length == 0 || apres.Length == 0) continue;
                    float largeurAvant = ficheSource.GetPreferredValues(avant).x;
                    float largeurApres = ficheSource.GetPreferredValues(apres).x;
                    if (largeurAvant > place + 0.5f || largeurApres > place + 0.5f) continue;
                    char fin = avant[avant.Length - 1];
                    bool ponctuee = fin == ',' || fin == ':' || fin == '·' || fin == ';';
                    // A penalty of 100000 puts any cut after punctuation ahead of any plain cut.
                    // Within each kind, the smaller gap in width wins.
                    float cout = (ponctuee ? 0f : 100000f) + Mathf.Abs(largeurAvant - largeurApres);
                    if (cout < meilleur)
                    {
                        meilleur = cout;
                        coupure = i;
                        // Width keeps the wider half of the best cut, and it is rounded up once
                        // the choice is made.
                        largeur = Mathf.Max(largeurAvant, largeurApres);
                    }
                }
                if (coupure < 0) return false;
                enDeux = texte.Substring(0, coupure).TrimEnd() + "\n" + texte.Substring(coupure + 1).TrimStart();
                largeur = Mathf.Ceil(largeur);
                // The height is measured on the joined two-line text, still without wrapping, so
                // the line break it holds decides the height.
                hauteur = Mathf.Ceil(ficheSource.GetPreferredValues(enDeux).y);
                return true;
            }
            finally
            {
                if (d != TextWrappingModes.NoWrap) ficheSource.textWrappingMode = d;
            }
        }

        /// <summary>Le rectangle d'un élément, élargi de <paramref name="extension"/>, dans le repère de
        /// <paramref name="repere"/> — deux coins opposés posés sur le repère.</summary>
        private static Rect RectDans(RectTransform r, RectTransform repere, Vector4 extension)
        {
            Rect m = r.rect;
            Vector3 a = repere.InverseTransformPoint(r.TransformPoint(new Vector3(m.xMin - extension.x, m.yMin - extension.y, 0f)));
            Vector3 b = repere.InverseTransformPoint(r.TransformPoint(new Vector3(m.xMax + extension.z, m.yMax + extension.w, 0f)));
            // Both corners are reordered with min and max, since a mirror or a rotation in the
            // chain can swap them.
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>L'échelle verticale de <paramref name="r"/> rapportée à celle du canvas racine ; 1 sans
        /// canvas ou pour une racine d'échelle nulle.</summary>
        private static float EchelleVisuelle(RectTransform r)
        {
            Canvas canvas = r.GetComponentInParent<Canvas>();
            Transform racine = canvas != null && canvas.rootCanvas != null ? canvas.rootCanvas.transform : null;
            float echelleRacine = racine != null ? Mathf.Abs(racine.lossyScale.y) : 1f;
            // The negated test also sends a NaN scale back to 1.
            if (!(echelleRacine > 0.0001f)) return 1f;
            // Example: a root scaled 2 and an element scaled 1 give 0.5, so 17 screen pixels
            // become 34 prefab pixels for the font floor.
            return Mathf.Abs(r.lossyScale.y) / echelleRacine;
        }

        private void MontrerLeTexteDeLaLigne(bool montrer)
        {
            if (ficheSource != null && ficheSource.enabled != montrer) ficheSource.enabled = montrer;
        }

        /// <summary>La clé du texte de vitrine vide pour la famille ouverte.</summary>
        private string TermeDuVide()
        {
            // No open family, or an index out of range, gives no empty-showcase key.
            if (familleOuverte < 0 || familleOuverte >= UI2FamillesDeVitrine.Collection.Length) return null;
            switch (UI2FamillesDeVitrine.Collection[familleOuverte].categorie)
            {
                case "hats": return "ui2_vitrine_vide_chapeaux";
                case "glasses": return "ui2_vitrine_vide_lunettes";
                case "shoes": return "ui2_vitrine_vide_chaussures";
            }
            return null;
        }

        private static string NomDeLaCreatureRegardee()
        {
            string espece = UI2Cosmetiques.CreatureRegardee;
            if (!string.IsNullOrEmpty(espece))
            {
                string nom = UI2Cosmetiques.NomDeLaCreature(espece);
                if (nom == null) return string.Empty;
                return nom;
            }
            return string.Empty;
        }

        private void PoserLaVitrineSousToutVoir()
        {
            if (miseEnPage != null)
            {
                miseEnPage.masquerLaVitrine = toutVoirOuvert;
                // The layout is posed again after the showcase mask changes, and a family is
                // passed only while in the showcase.
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
            AllumerAjuster();
            AllumerToutVoir();
            RetenirLApercuSousToutVoir();
            // While "see all" is open the replay button stays hidden, and the showcase is not
            // repainted.
            if (toutVoirOuvert)
            {
                Allumer(boutonRejouer != null ? boutonRejouer.gameObject : null, false);
                return;
            }
            // Redescendu : la vitrine se repeint en entier.
            signatureVitrine = null;
            PeindreLaVitrineDesRecompenses(false);
        }
        private void PoserLesTouchesDuRail()
        {
            if (miseEnPage == null) return;
            UI2Peripherique.Genre peripherique = UI2Peripherique.Courant;
            // Key hints show on keyboard and gamepad, and are hidden on touch.
            bool visibles = peripherique != UI2Peripherique.Genre.Tactile;
            bool manette = peripherique == UI2Peripherique.Genre.Manette;
            // Q/E au clavier, LT/RT à la manette.
            foreach (RectTransform toucheAuteur in new[] { miseEnPage.toucheQ, miseEnPage.toucheE })
            {
                TextMeshProUGUI lettre = toucheAuteur != null ? toucheAuteur.GetComponentInChildren<TextMeshProUGUI>(true) : null;
                if (lettre == null) continue;
                bool gauche = toucheAuteur == miseEnPage.toucheQ;
                SetText(lettre, manette
                    ? (gauche ? "LT" : "RT")
                    : (gauche ? "Q" : "E"));
            }
            RectTransform entreBandes = ToucheDuFil();
            if (entreBandes != null)
            {
                TextMeshProUGUI texte = entreBandes.GetComponentInChildren<TextMeshProUGUI>(true);
                if (texte != null) SetText(texte, manette ? "B" : MotCollection("ui2_touche_esc", "Esc"));
                Allumer(entreBandes.gameObject, visibles);
            }
            // The layout is posed again only when visibility changes, because the hints take room
            // in it.
            if (miseEnPage.toucheVisibles != visibles)
            {
                miseEnPage.toucheVisibles = visibles;
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
            }
        }

        /// <summary>La touche « ToucheRetour » posée sous le parent du bouton de retour du fil.</summary>
        public RectTransform ToucheDuFil()
        {
            Transform porteur = boutonRetourDuFil != null ? boutonRetourDuFil.transform.parent : null;
            return porteur != null ? porteur.Find("ToucheRetour") as RectTransform : null;
        }

        private void LireLesTouchesDeFamille()
        {
            // Family switching only works in the showcase, with "see all" closed, this screen on
            // top of the stack and no gesture held by the chrome.
            if (!Application.isPlaying || !enVitrine || toutVoirOuvert || !EstAuSommetDeLaPile || GestesTenusParLeChrome) return;
            // After going left the method returns, so pressing both directions in the same frame
            // moves left only.
            if (UI2MenuBase.ReadActionDown(TabLeftAction) || UI2PadGlyphes.Current.ClavierPresse("souspage.gauche"))
            {
                FamilleSuivante(-1);
                return;
            }
            if (UI2MenuBase.ReadActionDown(TabRightAction) || UI2PadGlyphes.Current.ClavierPresse("souspage.droit"))
                FamilleSuivante(1);
        }

        /// <summary>À la manette : X fait l'action principale, Y ouvre la feuille.</summary>
        private void LireLActionPrincipale()
        {
            if (!Application.isPlaying || !EstAuSommetDeLaPile || GestesTenusParLeChrome) return;
            Gamepad manette = Gamepad.current;
            if (manette != null && manette.buttonWest.wasPressedThisFrame)
            { FaireLActionPrincipale(); return; }
            if (manette != null && manette.buttonNorth.wasPressedThisFrame) OuvrirLaFeuilleParY();
        }

        /// <summary>Ouvre la feuille du panneau par la même voie que le clic sur la plaque ;
        /// <c>false</c> si la feuille est déjà ouverte, si « tout voir » est ouvert ou si la plaque n'est pas cliquable.</summary>
        public bool OuvrirLaFeuilleParY()
        {
            if (feuilleOuverte || toutVoirOuvert || boutonPlaque == null || !boutonPlaque.gameObject.activeInHierarchy) return false;
            Button bouton = boutonPlaque.GetComponent<Button>();
            if (bouton == null || !bouton.IsInteractable()) return false;
            // Invoking onClick runs the same listeners as a click on the plate.
            bouton.onClick.Invoke();
            return true;
        }

        /// <summary>Les raccourcis sont suspendus tant que la feuille est ouverte.</summary>
        protected override bool RaccourcisSuspendus { get { return feuilleOuverte; } }

        public bool FaireLActionPrincipale()
        {
            // The main action is refused outside the showcase, with "see all" or the sheet open,
            // or when the single button is hidden or not interactable.
            if (!enVitrine || toutVoirOuvert || feuilleOuverte || boutonUnique == null || !boutonUnique.gameObject.activeInHierarchy) return false;
            Button bouton = boutonUnique.GetComponent<Button>();
            if (bouton == null || !bouton.IsInteractable()) return false;
            bouton.onClick.Invoke();
            return true;
        }

        protected override bool SeCacheHorsDeLAffichage { get { return true; } }

        /// <summary>Le filtre « mes créations seules ».</summary>
        public bool MesCreationsSeules { get { return mesCreationsSeules; } }

        public string Categorie { get { return categorie; } }
        public string Selection { get { return selection; } }

        public override void Init()
        {
            InitialiserLObjetDemande();
            // The requested category is consumed here, so it applies to one opening only and then
            // reopens on the matching family.
            string cosmetique = UI2Cosmetiques.ConsommerLaCategorieDemandee();
            if (!string.IsNullOrEmpty(cosmetique))
            {
                categorie = cosmetique;
                selection = string.Empty;
                groupe = Groupe.Accessoires;
                familleAOuvrir = UI2FamillesDeVitrine.IndexDe(UI2FamillesDeVitrine.Collection, cosmetique);
            }
            InitRecompenses();
            foreach (UI2AvantPlanDeVitrine plan in GetComponentsInChildren<UI2AvantPlanDeVitrine>(true))
                plan.reculeSousUnEcran = true;
            // The base Init comes last, once category, group and family are set.
            base.Init();
        }

        public override void Cleanup()
        {
            objetARegarder = familleObjetARegarder = null;
            selection = string.Empty;
            pieceCliquee = repliDitPour = string.Empty;
            RevenirAuCasierSansAnimer();
            CleanupRecompenses();
            base.Cleanup();
        }

        protected override void WireButtons()
        {
            base.WireButtons();
            Lier(boutonCreer != null ? boutonCreer.GetComponent<Button>() : null, CreerDansLAtelier);
            Lier(chipMesCreations != null ? chipMesCreations.GetComponent<Button>() : null, BasculerMesCreations);
            Lier(boutonMesCreations != null ? boutonMesCreations.GetComponent<Button>() : null, OuvrirMesCreations);
            LierEvenement("collection-creations-en-cours",
                () => { UI2Creation.Change -= PoserLeCompteurDesCreations; UI2Creation.Change += PoserLeCompteurDesCreations; },
                () => UI2Creation.Change -= PoserLeCompteurDesCreations);
            Lier(boutonAjuster != null ? boutonAjuster.GetComponent<Button>() : null, OuvrirLAjustement);
            CablerLesRecompenses();
            // L'entrée refusée annonce sa raison. Branché et débranché comme les clics.
            if (boutonAjuster != null)
            {
                // The button is captured in a local so that unbinding works on the same instance
                // even if the field changes.
                UI2ButtonStyle entree = boutonAjuster;
                // The reason is read when the refusal happens, not when the handler is bound.
                // Without an active screen no wrapper is passed.
                Action<UI2ButtonStyle> refus = _ => UI2AjustementScreen.AnnoncerLaRaisonDeLEntree(raisonDAjuster, isActiveAndEnabled ? Wrapper : null);
                LierEvenement("collection-ajuster-refus",
                    () => entree.onRefuse += refus,
                    () => entree.onRefuse -= refus);
            }
            CablerLaVitrine();
            LierEvenement("collection-gabarits-de-la-vedette",
                () =>
                {
                    if (vedetteStage == null) return;
                    vedetteStage.attenteDesPiecesMontree = true;
                    PoserLAnneauDAttenteSurLaPlaque();
                    vedetteStage.surLesGabarits = SuivreLesGabarits;
                },
                () => { if (vedetteStage != null) vedetteStage.surLesGabarits = null; });
        }

        protected override UnityEngine.UI.Selectable[] OrdreDeFocus()
        {
            // La vitrine : l'entrée du centre de la bande, le bouton d'action, puis la navigation.
            if (enVitrine)
            {
                return new Selectable[] { bande != null ? bande.EntreeDuCentre() : null, Sel(boutonUnique), Sel(navCollection) };
            }
            // En casier : le bouton de l'emplacement ouvert, puis la navigation.
            int emplacement = Mathf.Clamp(familleOuverte < 0 ? 0 : familleOuverte, 0, Mathf.Max(0, emplacementsDuCasier.Length - 1));
            UI2EmplacementDeVitrine casier = emplacementsDuCasier.Length != 0 ? emplacementsDuCasier[emplacement] : null;
            return new Selectable[] { casier != null ? Sel(casier.bouton) : null, Sel(navCollection) };
        }

        private static UnityEngine.UI.Selectable Sel(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<UnityEngine.UI.Selectable>() : null;
        }

        /// <summary>Nom affiché d'un objet absent : le terme « aucun choix » s'il n'y a rien de regardé,
        /// sinon un tiret.</summary>
        public static string NomDAbsenceDObjet(string regarde)
        {
            return string.IsNullOrEmpty(regarde) ? UI2EtatVisible.ChoixVide("cosmetics", TermeAucunChoix, RepliAucunChoix) : "—";
        }

        protected override void ApplyCapabilities()
        {
            base.ApplyCapabilities();
            ApplyEntry(boutonCreer, "collection", "UI2AtelierScreen", false);
            ApplyEntry(casierCreer, "collection", "UI2AtelierScreen", false);
            PoserLEntreeAjuster();
        }

        protected override void ApplyData()
        {
            // Cosmetic reads are grouped for the whole pass and released when the using block
            // ends.
            using (UI2Stubs.GrouperLesLecturesCosmetiques())
                AppliquerLaCollection();
        }

        private void AppliquerLaCollection()
        {
            UI2MenuBase.Drainer(AppliquerLaCollectionParUnites());
        }

        private void PoserLEntreeAjuster()
        {
            if (boutonAjuster == null) return;
            // La raison du verrou posé par l'entrée.
            raisonDAjuster = ApplyEntry(boutonAjuster, "collection", ajusterScreenCible, false) ?? string.Empty;
            // Hors vitrine, sans emplacement réglable pour la créature regardée, le bouton s'éteint avec
            // la raison qui le dit.
            string raisonAbsence;
            // Only an entry that is not already locked, outside the showcase, can be turned off
            // for lack of an adjustable slot. The slot's own reason then replaces the empty one.
            if (raisonDAjuster.Length == 0 && !enVitrine
                && UI2AjustementScreen.PremierEmplacementReglable(UI2Cosmetiques.CreatureRegardee, null, out raisonAbsence).Length == 0)
            {
                boutonAjuster.SetUsable(false);
                raisonDAjuster = raisonAbsence;
            }
        }

        public void OuvrirLAjustement()
        {
            // Outside the showcase or with no family open, the first adjustable slot of the
            // creature is asked for, without strict mode.
            if (!enVitrine || familleOuverte < 0)
            {
                string espece = UI2Cosmetiques.CreatureRegardee;
                UI2AjustementScreen.DemanderLEmplacement(espece, UI2AjustementScreen.PremierEmplacementReglable(espece, null));
                OpenScreen(ajusterScreenCible);
                return;
            }
            switch (ActionSecondaireCourante)
            {
                case UI2ModeleDEquipement.ActionSecondaire.Ajuster:
                    OuvrirLAjustementSur(EmplacementDAjustementDeLaFamille(), true);
                    break;
                case UI2ModeleDEquipement.ActionSecondaire.EquiperEtAjuster:
                    EquiperLArticle(ArticleDuCentre(), true);
                    break;
            }
        }

        /// <summary>L'emplacement qui règle la famille ouverte : « face » pour un faceplate, la catégorie
        /// pour une famille d'atelier, rien sinon.</summary>
        private string EmplacementDAjustementDeLaFamille()
        {
            UI2FamillesDeVitrine.Famille famille = familleOuverte >= 0 && familleOuverte < UI2FamillesDeVitrine.Collection.Length
                ? UI2FamillesDeVitrine.Collection[familleOuverte] : null;
            // A faceplate always adjusts "face", whatever its category.
            if (famille != null && famille.kind == "faceplate") return "face";
            return famille != null && famille.atelier ? famille.categorie : string.Empty;
        }

        /// <summary>Ouvre l'écran d'ajustement sur cet emplacement.</summary>
        private void OuvrirLAjustementSur(string emplacement, bool strict)
        {
            if (string.IsNullOrEmpty(emplacement) || !IsOpen) return;
            UI2AjustementScreen.DemanderLEmplacement(UI2Cosmetiques.CreatureRegardee, emplacement, strict);
            OpenScreen(ajusterScreenCible);
        }

        public string ObjetRegarde()
        {
            // An explicit selection wins, then the item the creature wears if it is known, then
            // the first owned item of the category, and finally empty.
            if (!string.IsNullOrEmpty(selection)) return selection;
            string porte = UI2Cosmetiques.ObjetDe(UI2Cosmetiques.CreatureRegardee, categorie);
            UI2Stubs.Cosmetique cosmetique;
            if (!string.IsNullOrEmpty(porte) && UI2Stubs.TryGetCosmetique(porte, out cosmetique)) return porte;
            IList<UI2Stubs.Cosmetique> c = UI2Stubs.CosmetiquesDe(categorie);
            for (int i = 0; i < c.Count; i++) if (c[i].possede) return c[i].cle;
            return string.Empty;
        }

        /// <summary>Pose la créature regardée en vedette avec la tenue de la vitrine, et les étoiles de
        /// l'article regardé.</summary>
        private void ApplyVitrine()
        {
            // Rewards mode and the locker each have their own painting, and they return before the
            // preview is stopped.
            if (EnModeRecompenses) { PeindreLaVitrineDesRecompenses(false); return; }
            if (!enVitrine) { PoserLaCreatureDuCasier(); return; }
            ArreterLApercu();
            string espece = UI2Cosmetiques.CreatureRegardee;
            string regarde = ObjetRegarde();
            UI2Stubs.Cosmetique c;
            bool aLarticle = UI2Stubs.TryGetCosmetique(regarde, out c);
            // An unknown item shows zero stars.
            MontrerLesEtoiles(objetEtoiles, aLarticle ? c.rarete : 0);
            if (vedetteStage == null) return;
            CadrerLaVitrine(true);

            if (string.IsNullOrEmpty(espece))
            {
                // Aucune créature regardée : la scène se vide.
                vedetteStage.Vider();
                return;
            }
            // Une pièce désignée autrement que par son clic oublie la pièce cliquée.
            if (!PieceCliqueeEst(regarde)) pieceCliquee = string.Empty;
            OublierLaCarteToucheeQuitteeParLeRegard(regarde);
            NoterLeClicDeLaCarteTouchee(regarde);
            UI2Tenue tenue = TenueDeLaVitrine(espece, regarde, essayageEnCours, PieceCliqueeEst(regarde));
            DireLeRepliDeLaPiece(regarde);
            tenueDeLaVitrine = tenue;
            vedetteStage.PoserPourUnSiege(espece, UI2Cosmetiques.CreatureDeBasePour(espece), UI2TailleCreature.Vedette, tenue);
            vedetteStage.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(espece));
        }

        public UI2Tenue TenueDeLaVitrinePosee { get { return tenueDeLaVitrine; } }

        /// <summary>Une pièce générée est une pièce de studio si elle est servie comme telle, ou si elle n'est
        /// pas une pièce servie et a un descripteur public.</summary>
        public static bool EstUnePieceDeStudio(string cle)
        {
            if (string.IsNullOrEmpty(cle) || !UI2Cosmetiques.EstUnePieceGeneree(cle)) return false;
            if (UI2CreationsServies.EstUnePieceDeStudioServie(cle)) return true;
            UI2ContenuDescripteur ignore;
            string motif;
            return !UI2CreationsServies.EstUnePieceServie(cle)
                && UI2PiecesDeStudio.DescripteurPublic(cle, out ignore, out motif);
        }

        /// <summary>Une pièce qui vient : en cours de chargement, ou prête.</summary>
        public static bool LaPieceViendra(UI2GabaritsDeCreations.Etat etat)
        {
            return etat == UI2GabaritsDeCreations.Etat.EnVol || etat == UI2GabaritsDeCreations.Etat.Prete;
        }

        /// <summary>La tenue de la vitrine : la tenue de la créature, avec la pièce regardée pendant l'essayage.
        /// Une pièce de studio n'est montée que si son gabarit est chargé, sur le disque, ou cliquée et en
        /// route ; une pièce inconnue retombe sur la tenue de la créature.</summary>
        public static UI2Tenue TenueDeLaVitrine(string creature, string regarde, bool essai, bool cliquee)
        {
            // Outside a try-on, or with nothing being looked at, the creature's own outfit is
            // shown.
            if (!essai || string.IsNullOrEmpty(regarde)) return UI2Tenue.De(creature);
            if (EstUnePieceDeStudio(regarde))
            {
                bool monte = UI2GabaritsDeCreations.GabaritResident(regarde) != null
                    || UI2GabaritsDeCreations.SurLeDisque(regarde)
                    || (cliquee && LaPieceViendra(UI2GabaritsDeCreations.EtatDe(regarde)));
                return monte ? UI2Tenue.DeAvecLaPieceDeStudio(creature, regarde) : UI2Tenue.De(creature);
            }
            UI2Stubs.Cosmetique cosmetique;
            if (!UI2Stubs.TryGetCosmetique(regarde, out cosmetique)) return UI2Tenue.De(creature);
            return UI2Tenue.DeAvec(creature, cosmetique.cle);
        }

        /// <summary>La pièce est-elle celle que l'essayage en cours a cliquée et sélectionnée ?</summary>
        private bool PieceCliqueeEst(string cle) { return essayageEnCours && !string.IsNullOrEmpty(cle) && string.Equals(pieceCliquee, cle, StringComparison.OrdinalIgnoreCase) && string.Equals(selection, cle, StringComparison.OrdinalIgnoreCase); }

        /// <summary>Choisir un accessoire dans le panneau le laisse essayer sur la vitrine.</summary>
        private void EssayerLArticle(Article article)
        {
            // Only a real accessory with a key is tried on. The "none" entry and non-accessories
            // are ignored.
            if (article == null || !article.accessoire || article.aucun || string.IsNullOrEmpty(article.cosmetique.cle)) return;
            selection = article.cosmetique.cle;
            essayageEnCours = true;
            refusDuGeste = string.Empty;
            NoterLeClic(selection);
            ApplyVitrine();
        }

        /// <summary>Le regard a quitté la carte touchée vers autre chose : la carte touchée est oubliée.</summary>
        private void OublierLaCarteToucheeQuitteeParLeRegard(string regarde)
        {
            // An index of -1 or out of range means no touched card.
            if (indexTouche < 0 || indexTouche >= articles.Count) return;
            Article touche = articles[indexTouche];
            // Only an accessory card that shows something other than the looked-at piece is
            // forgotten.
            if (touche != null && touche.accessoire && !touche.aucun && !string.Equals(touche.cosmetique.cle, regarde, StringComparison.OrdinalIgnoreCase))
                indexTouche = -1;
        }

        /// <summary>Pendant l'essayage, la carte touchée qui porte la pièce regardée note son clic, si ce
        /// n'est pas déjà la pièce cliquée.</summary>
        private void NoterLeClicDeLaCarteTouchee(string regarde)
        {
            if (!essayageEnCours || indexTouche < 0 || indexTouche >= articles.Count || PieceCliqueeEst(regarde)) return;
            Article touche = articles[indexTouche];
            if (touche != null && touche.accessoire && !touche.aucun && string.Equals(touche.cosmetique.cle, regarde, StringComparison.OrdinalIgnoreCase))
            {
                NoterLeClic(regarde);
            }
        }

    }
}
