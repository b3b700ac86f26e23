using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La barre des onglets du menu clair et la pilule qui suit l'onglet actif.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2OngletsClair : MonoBehaviour
    {
        public List<UI2ButtonStyle> onglets = new List<UI2ButtonStyle>();
        public List<RectTransform> boites = new List<RectTransform>();
        public RectTransform pilule;

        /// <summary>D44 : s'élargit autour de son pivot, quel que soit l'ancrage (barre des sections de la boutique).</summary>
        [Tooltip("D44 : s'élargit autour de son pivot, quel que soit l'ancrage (barre des sections de la boutique).")]
        public bool croissanceAutourDuPivot;

        public float debordDroit;
        public float debordDroitAuBout;

        Vector2 cible;
        Vector2 tailleCible;
        Vector2 depart;
        Vector2 tailleDepart;
        float temps;
        bool enRoute;
        int dernierActif = -1;
        int dernierVise = -1;
        UI2MenuBase ecran;

        /// <summary>Combien d'onglets la barre porte.</summary>
        public int NombreDOnglets { get { return onglets.Count; } }

        /// <summary>
        /// L'indice du premier onglet actif, ou -1 si aucun ne l'est.
        /// </summary>
        public int IndiceDeLOngletActif()
        {
            for (int i = 0; i < onglets.Count; i++)
            {
                if (onglets[i] != null && (onglets[i].actifPermanent || onglets[i].ongletActif))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// D36 : onglet actif imposé pour rendu capturé/idle, ou -2147483648.
        /// </summary>
        /// <remarks>
        /// D45 : -1 (aucun) est une valeur légitime — ne pas coller la sentinelle à -1.
        /// </remarks>
        const int SansImposition = -2147483648;

        /// <summary>
        /// Starts at the sentinel rather than -1, because -1 is a real imposed value meaning "no
        /// tab active"; the two must stay distinct so ActifImpose can tell "impose none" from
        /// "impose nothing".
        /// </summary>
        int actifImpose = SansImposition;

        /// <summary>D36 : impose l'actif (piluie + capture). -1 = aucun.</summary>
        public void ImposerLActif(int indice)
        {
            // Any index outside the list collapses to -1, so imposing an out-of-range tab hides
            // the pill instead of indexing past the list later in Poser.
            actifImpose = indice >= 0 && indice < onglets.Count ? indice : -1;
        }

        /// <summary>D45 : rétablit la piste temps réel (sortie du mode idle).</summary>
        public void LeverLImposition()
        {
            if (actifImpose == SansImposition) return;
            actifImpose = SansImposition;
            // A glide started under the imposed pose is cut short here; otherwise the real-time
            // track would keep animating toward a pose it no longer owns.
            if (enRoute)
            {
                enRoute = false;
                EteindreLaForme();
                geste = GesteDePilule.Aucun;
            }
            departImpose = false;
            // Forgetting both indices makes the next Poser treat the tab as new and snap the pill
            // to it, since dernierVise < 0 forces an immediate pose.
            dernierActif = -1;
            dernierVise = -1;
        }

        /// <summary>Vrai quand un onglet actif est imposé.</summary>
        public bool ActifImpose { get { return actifImpose != SansImposition; } }

        public bool EnRoute { get { return enRoute; } }

        /// <summary>
        /// Les gestes de la pilule. Aucun : rien en route.
        /// </summary>
        public enum GesteDePilule { Aucun, Transfert, Naissance, Disparition }

        public GesteDePilule Geste { get { return geste; } }

        /// <summary>Le nombre de gestes partis depuis le demarrage du menu.</summary>
        public int Glissements { get; private set; }

        /// <summary>Où le geste en est, de 0 au départ à 1 à l'arrivée</summary>
        public float Avancement
        {
            get { return enRoute && dureeDuGeste > 0f ? Mathf.Clamp01(temps / dureeDuGeste) : 0f; }
        }

        GesteDePilule geste = GesteDePilule.Aucun;
        float dureeDuGeste;
        int imageDuDemarrage = -1;

        UI2Surface surfacePilule;
        bool surfaceCherchee;
        UI2HoteDEcran hoteDEcran;

        // La largeur de la barre au premier relevé.
        float largeurDAuteur = -1f;

        /// <summary>
        /// De combien la barre s'est élargie au-delà de sa largeur d'auteur.
        /// </summary>
        public float Croissance { get; private set; }

        void Awake()
        {
            // La pilule se pose au centre de son repère.
            if (pilule != null)
            {
                // Every placement assumes a centred anchor and pivot; Poser and the capture pose
                // reimpose it because other code could change it.
                pilule.anchorMin = pilule.anchorMax = new Vector2(0.5f, 0.5f);
                pilule.pivot = new Vector2(0.5f, 0.5f);
            }
        }

        void OnDisable()
        {
            if (!enRoute) return;
            enRoute = false;
            EteindreLaForme();
            if (pilule == null) return;
            // Le prochain demarrage part de la pose tenue, pas d'un geste abandonne.
            if (geste == GesteDePilule.Disparition)
                pilule.gameObject.SetActive(false);
            else
            {
                // On disable a moving pill is left at its target, or hidden if it was fading, so
                // re-enabling does not resume a half-finished shape.
                pilule.anchoredPosition = cible;
                pilule.sizeDelta = tailleCible;
            }
            geste = GesteDePilule.Aucun;
        }

        /// <summary>
        /// Où la pilule se trouve, dans le repère d'un conteneur.
        /// Faux tant qu'elle n'est pas posee, ou qu'elle est eteinte.
        /// </summary>
        public bool DecrireLaPilule(RectTransform wrapper, out Vector2 centre, out Vector2 taille)
        {
            centre = Vector2.zero;
            taille = Vector2.zero;
            if (pilule == null || wrapper == null || !pilule.gameObject.activeSelf) return false;

            // Uses the rect centre rather than the pivot so the result is the visual middle
            // whatever pivot the pill has.
            centre = (Vector2)wrapper.InverseTransformPoint(pilule.TransformPoint(pilule.rect.center));
            taille = pilule.rect.size;
            return true;
        }

        /// <summary>
        /// Retient le point d'où le prochain trajet de la pilule doit partir,
        /// donné dans le repère d'un conteneur.
        /// </summary>
        public void PartirDe(Vector2 centreDansLeWrapper, Vector2 taille, bool visible, RectTransform wrapper)
        {
            RectTransform repere = pilule != null ? pilule.parent as RectTransform : null;
            if (repere == null || wrapper == null) return;

            departImpose = true;
            departImposeVisible = visible;
            // The start is stored in the pill parent's space; DemarrerDepuisLeDepartImpose later
            // shifts it to the anchor point.
            departImposeParent = (Vector2)repere.InverseTransformPoint(wrapper.TransformPoint(centreDansLeWrapper));
            departImposeTaille = taille;
        }

        /// <summary>Le centre et la largeur de la pilule d'un onglet</summary>
        void BoiteDeLaPilule(RectTransform onglet, out Vector2 centre, out Vector2 taille)
        {
            centre = CentreDansLeRepereDeLaPilule(onglet);
            taille = onglet.rect.size;
            // Without overflow the pill matches the tab's box exactly.
            if (debordDroit <= 0f) return;

            float aGauche = debordDroit;
            float aDroite = 0f;
            // le dernier onglet ne déborde au bout que de debordDroitAuBout
            if (onglets.IndexOf(onglet.GetComponent<UI2ButtonStyle>()) == onglets.Count - 1)
            {
                // The last tab keeps at most debordDroitAuBout of overflow on the inner side,
                // clamped to [0, debordDroit], and the rest goes to the opposite side; e.g.
                // debordDroit 12 and debordDroitAuBout 4 give 4 and 8, width +12, centre shifted
                // by -2.
                aGauche = Mathf.Min(debordDroit, Mathf.Max(0f, debordDroitAuBout));
                aDroite = debordDroit - aGauche;
            }
            taille.x += aGauche + aDroite;
            // The centre moves by half the imbalance so the widened box stays anchored to the
            // tab's edges.
            centre.x += (aGauche - aDroite) * 0.5f;
        }

        Vector2 CentreDansLeRepereDeLaPilule(RectTransform onglet)
        {
            RectTransform repere = pilule.parent as RectTransform;
            if (repere == null)
                return onglet.anchoredPosition;

            Vector3 centreMondial = onglet.TransformPoint(onglet.rect.center);
            Vector2 centreDansLaBarre = repere.InverseTransformPoint(centreMondial);
            // The pill's anchored position is measured from its anchor point in the parent, so the
            // tab centre is converted from the parent's rect to that anchor point.
            Vector2 centreDansLeGuide = repere.rect.min +
                Vector2.Scale(pilule.anchorMin, repere.rect.size);
            return centreDansLaBarre - centreDansLeGuide;
        }

        void LateUpdate()
        {
            // While the host reports this bar hidden, neither widths nor pill are updated.
            if (hoteDEcran.EstCache(this)) return;
            PoserLesLargeurs();
            Poser();
        }

        /// <summary>
        /// Donne à chaque onglet la largeur de son contenu, puis élargit la barre
        /// au besoin et reconstruit la mise en page si quelque chose a bougé.
        /// </summary>
        public void PoserLesLargeurs()
        {
            bool moved = false;

            for (int i = 0; i < onglets.Count; i++)
            {
                if (onglets[i] == null) continue;

                LayoutElement le;
                RectTransform contenu = onglets[i].transform.Find("Contenu") as RectTransform;
                if (!onglets[i].TryGetComponent<LayoutElement>(out le) || contenu == null) continue;

                HorizontalLayoutGroup rangeeOnglet;
                if (contenu.TryGetComponent<HorizontalLayoutGroup>(out rangeeOnglet)
                    && contenu.gameObject.activeInHierarchy)
                    rangeeOnglet.CalculateLayoutInputHorizontal();

                // offsetMin.x - offsetMax.x is the horizontal inset of the content inside the tab,
                // added back so the tab's width includes its margins.
                float marges = contenu.offsetMin.x - contenu.offsetMax.x;
                // Rounding up to whole units avoids rewriting preferredWidth every frame for
                // sub-unit layout noise.
                float besoin = Mathf.Ceil(LayoutUtility.GetPreferredWidth(contenu) + marges);

                if (besoin > 0f && !Mathf.Approximately(besoin, le.preferredWidth))
                {
                    le.preferredWidth = besoin;
                    moved = true;
                }
            }
            if (ElargirAuContenu())
                moved = true;
            if (moved)
            {
                // The bar is rebuilt first, then the row if it is a separate object, so both take
                // the new widths this same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
                RectTransform rangee = onglets.Count > 0 && onglets[0] != null
                    ? onglets[0].transform.parent as RectTransform : null;
                if (rangee != null && rangee != transform)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rangee);
            }
        }

        /// <summary>
        /// Vrai quand un groupe de mise en page parent tient déjà la largeur.
        /// </summary>
        static bool LargeurTenueParLeParent(RectTransform rangee)
        {
            HorizontalOrVerticalLayoutGroup groupe;
            if (rangee.parent == null ||
                !rangee.parent.TryGetComponent<HorizontalOrVerticalLayoutGroup>(out groupe) ||
                !groupe.enabled || !groupe.childControlWidth)
                return false;

            LayoutElement element;
            // A LayoutElement set to ignore layout frees the bar from its parent group.
            return !rangee.TryGetComponent<LayoutElement>(out element) || !element.ignoreLayout;
        }

        /// <summary>
        /// Élargit la barre pour qu'elle contienne toute la rangée des onglets,
        /// sans jamais descendre sous sa largeur d'auteur.
        /// </summary>
        bool ElargirAuContenu()
        {
            if (onglets.Count == 0 || onglets[0] == null) return false;
            RectTransform barre = (RectTransform)transform;
            RectTransform rangee = onglets[0].transform.parent as RectTransform;
            HorizontalLayoutGroup layout;
            // la rangée doit être un enfant direct de la barre, étiré sur sa largeur.
            if (rangee == null || rangee == barre || rangee.parent != barre ||
                !rangee.TryGetComponent<HorizontalLayoutGroup>(out layout) ||
                !Mathf.Approximately(rangee.anchorMin.x, 0f) ||
                !Mathf.Approximately(rangee.anchorMax.x, 1f))
                return false;

            if (LargeurTenueParLeParent(barre))
                { Croissance = 0f; return false; }
            if (largeurDAuteur < 0f)
                largeurDAuteur = barre.rect.width;

            // Inactif : pas de relevé — le prochain allumage le refera proprement.
            if (!rangee.gameObject.activeInHierarchy) return false;

            float marges = rangee.offsetMin.x - rangee.offsetMax.x;
            layout.CalculateLayoutInputHorizontal();
            float besoin = Mathf.Ceil(LayoutUtility.GetPreferredWidth(rangee) + marges);

            // The bar never shrinks below its author width; e.g. author 400 and content 460 give a
            // target of 460 and Croissance 60.
            float cible = Mathf.Max(largeurDAuteur, besoin);
            Croissance = cible - largeurDAuteur;
            if (Mathf.Approximately(barre.rect.width, cible))
                return false;

            float avant = barre.rect.width;
            // le point qui reste fixe pendant l'élargissement
            float fixe = croissanceAutourDuPivot ? barre.pivot.x
                : Mathf.Approximately(barre.anchorMin.x, barre.anchorMax.x) ? barre.anchorMin.x : 0.5f;
            barre.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, cible);
            // The size change happens around the pivot, so the bar is shifted by growth times
            // (pivot - fixed point); e.g. growth 60, pivot 0.5, fixed 0 moves it by 30.
            UI2ChromeTenue.Deplacer(barre, new Vector2((cible - avant) * (barre.pivot.x - fixe), 0f));
            return true;
        }

        // Le point de départ imposé au prochain trajet par PartirDe.
        bool departImpose, departImposeVisible;
        Vector2 departImposeParent, departImposeTaille;

        public void Poser()
        {
            if (pilule == null) return;
            pilule.anchorMin = pilule.anchorMax = new Vector2(0.5f, 0.5f);
            pilule.pivot = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < boites.Count && i < onglets.Count; i++)
            {
                if (boites[i] == null || onglets[i] == null) continue;
                RectTransform onglet = (RectTransform)onglets[i].transform;
                boites[i].anchorMin = boites[i].anchorMax = new Vector2(0.5f, 0.5f);
                boites[i].pivot = new Vector2(0.5f, 0.5f);
                boites[i].anchoredPosition = CentreDansLeRepereDeLaPilule(onglet);
                boites[i].sizeDelta = onglet.rect.size;
            }

            // L'imposition ne tient que tant que l'écran est un fantôme de transition.
            if (actifImpose != SansImposition)
            {
                if (ecran == null) ecran = GetComponentInParent<UI2MenuBase>(true);
                // The ghost check runs every frame, so an imposition lapses on its own as soon as
                // the screen stops being a transition ghost.
                if (!UI2Transitions.EstUnFantome(ecran)) LeverLImposition();
            }

            int actif = actifImpose != SansImposition ? actifImpose : IndiceDeLOngletActif();

            // (Re)demarrer un trajet si on a un depart impose
            if (departImpose) { departImpose = false; DemarrerDepuisLeDepartImpose(actif); }

            if (actif < 0)
            {
                // With no active tab, a running Disparition is left to finish its fade; any other
                // gesture is dropped and the pill hidden at once.
                if (enRoute && geste == GesteDePilule.Disparition)
                {
                    AvancerLeGeste();
                    return;
                }
                EteindreLaForme();
                enRoute = false;
                geste = GesteDePilule.Aucun;
                if (pilule.gameObject.activeSelf) pilule.gameObject.SetActive(false);
                dernierActif = -1;
                dernierVise = -1;
                return;
            }

            int viseReelle = actif;
            // Pressed tabs are only followed at play time, so the editor always shows the pill on
            // the active tab.
            if (UnityEngine.Application.isPlaying)
            {
                for (int i = 0; i < onglets.Count; i++)
                {
                    if (i == actif || onglets[i] == null || !onglets[i].EstEnfonce)
                        continue;
                    UnityEngine.UI.Selectable cliquable = onglets[i].GetComponent<UnityEngine.UI.Selectable>();
                    // The first pressed tab that is not interactable stops the search and the pill
                    // stays on the active tab; later pressed tabs are not considered.
                    if (cliquable != null && !cliquable.IsInteractable())
                        break;
                    viseReelle = i;
                    break;
                }
            }

            // The cascade replays only on a real change of active tab, not when a pressed tab
            // merely pulls the pill; the first activation (dernierActif < 0) plays no cascade.
            if (actif != dernierActif)
            {
                // Le contenu de l'ecran rejoue sa cascade dans le sens du changement d'onglet.
                if (dernierActif >= 0)
                {
                    if (ecran == null) ecran = GetComponentInParent<UI2MenuBase>(true);
                    // Direction is +1 when moving to a higher index and -1 to a lower one, so
                    // content sweeps the same way the pill travels.
                    UI2Cascade.RejouerDans(ecran, actif > dernierActif ? 1f : -1f);
                }
                dernierActif = actif;
            }

            RectTransform onglet2 = (RectTransform)onglets[viseReelle].transform;
            BoiteDeLaPilule(onglet2, out cible, out tailleCible);
            // L'actif peut rester stable pendant qu'un autre onglet, enfoncé,
            // prend la main pour le tap courant.
            if (viseReelle != dernierVise)
            {
                // The pill snaps instead of gliding on its first placement, outside play mode, or
                // whenever the motion regime is not the animated start.
                bool poserImmediat = dernierVise < 0 ||
                    !UnityEngine.Application.isPlaying ||
                    UI2Motion.RegimeClair != UI2Motion.Regime.Complet;
                dernierVise = viseReelle;

                if (!pilule.gameObject.activeSelf)
                {
                    pilule.gameObject.SetActive(true);
                    // A pill that was hidden has no meaningful previous pose to glide from, so it
                    // appears directly at its target.
                    poserImmediat = true;
                }

                if (poserImmediat)
                {
                    PoserALaCible();
                    return;
                }
                depart = pilule.anchoredPosition;
                tailleDepart = pilule.sizeDelta;
                DemarrerLeGeste(GesteDePilule.Transfert);
            }

            // Target is recomputed every frame above, so a resting pill follows tabs that resize
            // or move without starting a gesture.
            if (!enRoute)
            {
                pilule.anchoredPosition = cible;
                pilule.sizeDelta = tailleCible;
            }
            else
                AvancerLeGeste();
        }

        void DemarrerDepuisLeDepartImpose(int actif)
        {
            RectTransform zone = pilule.parent as RectTransform;
            bool anime = UnityEngine.Application.isPlaying &&
                UI2Motion.RegimeClair == UI2Motion.Regime.Complet && zone != null;
            Vector2 centreMin = zone != null
                ? zone.rect.min + Vector2.Scale(pilule.anchorMin, zone.rect.size)
                : Vector2.zero;
            Vector2 departLocal = departImposeParent - centreMin;

            if (actif >= 0)
            {
                RectTransform ongletVise = (RectTransform)onglets[actif].transform;
                BoiteDeLaPilule(ongletVise, out cible, out tailleCible);
                dernierActif = actif;
                dernierVise = actif;
                if (!pilule.gameObject.activeSelf) pilule.gameObject.SetActive(true);

                // If the previous screen's pill already sits within 1 unit of this target in x and
                // width, the hand-off is treated as idle and snaps, avoiding a near-zero glide.
                bool idle = departImposeVisible &&
                    Mathf.Abs(departLocal.x - cible.x) < 1f &&
                    Mathf.Abs(departImposeTaille.x - tailleCible.x) < 1f;
                if (!anime || idle)
                    PoserALaCible();
                else if (departImposeVisible)
                {
                    // La pilule de l'écran précédent, hors de la pose de cet écran :
                    // le trajet naît là où elle est, sur l'axe de la barre.
                    depart = new Vector2(departLocal.x, cible.y);
                    tailleDepart = new Vector2(departImposeTaille.x, tailleCible.y);
                    pilule.anchoredPosition = depart;
                    pilule.sizeDelta = tailleDepart;
                    DemarrerLeGeste(GesteDePilule.Transfert);
                }
                else
                {
                    depart = cible;
                    tailleDepart = tailleCible;
                    DemarrerLeGeste(GesteDePilule.Naissance);
                }
                return;
            }

            // With no active tab, a fade is only played for a pill that was visible and animated;
            // otherwise nothing is shown and the state is left as is.
            if (!anime || !departImposeVisible) return;
            depart = departLocal;
            tailleDepart = departImposeTaille;
            // For Disparition the target equals the start, so the pill fades in place.
            cible = depart;
            tailleCible = tailleDepart;
            dernierActif = -1;
            dernierVise = -1;
            if (!pilule.gameObject.activeSelf) pilule.gameObject.SetActive(true);
            DemarrerLeGeste(GesteDePilule.Disparition);
        }

        void DemarrerLeGeste(GesteDePilule nouveau)
        {
            geste = nouveau;
            temps = 0f;
            enRoute = true;
            // The start frame is kept so AvancerLeGeste can cap the first step's delta.
            imageDuDemarrage = Time.frameCount;
            float duree;
            switch (nouveau)
            {
                case GesteDePilule.Naissance: duree = 0.26f; break;
                case GesteDePilule.Disparition: duree = 0.18f; break;
                default:
                    // Un geste vertical garde sa durée fixe. Un glissement
                    // horizontal peut passer par plusieurs onglets : sa durée
                    // dépend donc du chemin parcouru.
                    duree = EstUnTrajetVertical() ? 0.22f :
                        UI2PiluleLiquide.DureeDuTransfert(
                            Mathf.Abs(cible.x - depart.x), PasDOnglet());
                    break;
            }
            // Base durations are in seconds before DureeClaire adjusts them; the counter rises
            // once per gesture started, including snapped-free Transferts only.
            dureeDuGeste = UI2Motion.DureeClaire(duree);
            Glissements++;
        }

        /// <summary>La largeur moyenne des onglets actifs — le pas de la rangée.</summary>
        float PasDOnglet()
        {
            float total = 0f;
            int n = 0;
            for (int i = 0; i < onglets.Count; i++)
            {
                if (onglets[i] == null || !onglets[i].gameObject.activeInHierarchy) continue;
                total += ((RectTransform)onglets[i].transform).rect.width;
                n++;
            }
            // With no active tab the step is 0.
            return n > 0 ? total / n : 0f;
        }

        /// <summary>
        /// Pose la pilule à un avancement donné d'un geste, pour une capture,
        /// puis laisse la barre sans geste en route.
        /// </summary>
        /// <param name="depuis">Onglet du départ (-1 : Naissance)</param>
        /// <param name="vers">Onglet de l'arrivée (-1 : Disparition)</param>
        /// <param name="t">0 = départ … 1 = arrivée</param>
        public bool PoserLeGestePourUneCapture(GesteDePilule nouveau,
            int depuis, int vers, float t)
        {
            if (pilule == null) return false;
            pilule.anchorMin = pilule.anchorMax = new Vector2(0.5f, 0.5f);
            pilule.pivot = new Vector2(0.5f, 0.5f);
            // Fails when either index is past the list, or when both are negative since a gesture
            // needs at least one end.
            if (depuis >= onglets.Count || vers >= onglets.Count
                || (depuis < 0 && vers < 0)) return false;

            if (depuis >= 0)
            {
                var viseDepart = (RectTransform)onglets[depuis].transform;
                BoiteDeLaPilule(viseDepart, out depart, out tailleDepart);
            }
            if (vers >= 0)
            {
                var viseArrivee = (RectTransform)onglets[vers].transform;
                BoiteDeLaPilule(viseArrivee, out cible, out tailleCible);
            }
            else
            {
                // With no arrival tab the target is the start, matching how a real Disparition is
                // set up.
                cible = depart;
                tailleCible = tailleDepart;
            }

            if (!pilule.gameObject.activeSelf) pilule.gameObject.SetActive(true);

            // Poser le geste à son avancement, puis effacer le geste.
            geste = nouveau;
            // enRoute is raised only so AppliquerLeGeste runs as for a live gesture, then both
            // flags are reset so the capture leaves no gesture running.
            enRoute = true;
            AppliquerLeGeste(t);
            enRoute = false;
            geste = GesteDePilule.Aucun;
            return true;
        }

        void AvancerLeGeste()
        {
            float dt = Time.unscaledDeltaTime;
            // Juste après un démarrage, Unity peut annoncer un long temps écoulé
            // à la première image : on le borne à une image.
            if (Time.frameCount <= imageDuDemarrage + 1 && dt > 1f / 60f)
                dt = 1f / 60f;
            temps += dt;
            // A zero duration jumps straight to t = 1 so the gesture ends on its first step
            // instead of dividing by zero.
            AppliquerLeGeste(dureeDuGeste <= 0f ? 1f : temps / dureeDuGeste);
        }

        /// <summary>
        /// Un transfert plus vertical qu'horizontal : la pilule glisse droit
        /// vers la cible, sans forme liquide.
        /// </summary>
        bool EstUnTrajetVertical()
        {
            // Ties count as horizontal; e.g. a move of 30 in y and 30 in x still takes the liquid
            // path.
            return Mathf.Abs(cible.y - depart.y) > Mathf.Abs(cible.x - depart.x);
        }

        void AppliquerLeGlissementVertical(float t)
        {
            EteindreLaForme();
            float k = UI2PiluleLiquide.Ressort(t);
            // LerpUnclamped lets the spring curve overshoot past the target before settling.
            pilule.anchoredPosition = Vector2.LerpUnclamped(depart, cible, k);
            pilule.sizeDelta = Vector2.LerpUnclamped(tailleDepart, tailleCible, k);
            if (t >= 1f)
            {
                pilule.anchoredPosition = cible;
                pilule.sizeDelta = tailleCible;
                enRoute = false;
                geste = GesteDePilule.Aucun;
            }
        }

        void AppliquerLeGeste(float t)
        {
            if (geste == GesteDePilule.Transfert && EstUnTrajetVertical())
            {
                AppliquerLeGlissementVertical(t);
                return;
            }
            UI2Surface surface = SurfaceDeLaPilule();
            if (surface == null)
            {
                // Repli : pas de surface sous la pilule, simple interpolation.
                float p = UI2Motion.Progression(t);
                // In the fallback a Disparition interpolates from the start to itself, so the pill
                // stays still until it is hidden at t >= 1.
                Vector2 fin = geste == GesteDePilule.Disparition ? depart : cible;
                Vector2 tailleFin = geste == GesteDePilule.Disparition ? tailleDepart : tailleCible;
                pilule.anchoredPosition = Vector2.LerpUnclamped(depart, fin, p);
                pilule.sizeDelta = Vector2.LerpUnclamped(tailleDepart, tailleFin, p);
                if (t >= 1f)
                {
                    if (geste == GesteDePilule.Disparition) pilule.gameObject.SetActive(false);
                    enRoute = false;
                    geste = GesteDePilule.Aucun;
                }
                return;
            }

            float v2, s;
            UI2PiluleLiquide.Pose pose;
            switch (geste)
            {
                case GesteDePilule.Naissance:
                    v2 = cible.y; s = tailleCible.y;
                    pose = UI2PiluleLiquide.Naissance(t, cible.x, tailleCible.x, s);
                    break;
                case GesteDePilule.Disparition:
                    v2 = depart.y; s = tailleDepart.y;
                    pose = UI2PiluleLiquide.Disparition(t, depart.x, tailleDepart.x, s);
                    break;
                default:
                    v2 = cible.y; s = tailleCible.y;
                    // les bornes latérales de la rangée.
                    float bordG, bordD;
                    BornesDeLaRangee(out bordG, out bordD);
                    pose = UI2PiluleLiquide.Transfert(t,
                        depart.x, tailleDepart.x, cible.x, tailleCible.x, s, bordG, bordD);
                    break;
            }

            pilule.anchoredPosition = new Vector2(pose.centre, v2);
            pilule.sizeDelta = new Vector2(pose.largeur, s);

            if (pose.avecForme)
            {
                surface.PoserLaForme(0, pose.forme);
                formePosee = true;
            }
            else
                EteindreLaForme();

            // The liquid pose may report the pill invisible mid-gesture; it is hidden then and not
            // shown again by this method.
            if (!pose.visible && pilule.gameObject.activeSelf)
                pilule.gameObject.SetActive(false);
            if (t >= 1f)
            {
                EteindreLaForme();
                enRoute = false;
                if (geste == GesteDePilule.Disparition)
                {
                    if (pilule.gameObject.activeSelf) pilule.gameObject.SetActive(false);
                }
                else
                {
                    // À l'arrivée, la pose exacte de la cible.
                    pilule.anchoredPosition = cible;
                    pilule.sizeDelta = tailleCible;
                }
                geste = GesteDePilule.Aucun;
            }
        }

        /// <summary>
        /// Les bords gauche et droit du repère de la pilule, relatifs au point
        /// d'ancrage de son centre.
        /// </summary>
        void BornesDeLaRangee(out float bordMin, out float bordMax)
        {
            var zone = pilule.parent as RectTransform;
            if (zone == null) { bordMin = bordMax = 0f; return; }

            Vector2 centreMin = zone.rect.min + new Vector2(
                pilule.anchorMin.x * zone.rect.size.x,
                pilule.anchorMin.y * zone.rect.size.y);
            // Edges are relative to the anchor point, matching anchoredPosition, so the liquid
            // transfer can clamp to the row.
            bordMin = zone.rect.xMin - centreMin.x;
            bordMax = zone.rect.xMax - centreMin.x;
        }

        void PoserALaCible()
        {
            EteindreLaForme();
            pilule.anchoredPosition = cible;
            pilule.sizeDelta = tailleCible;
            enRoute = false;
            geste = GesteDePilule.Aucun;
        }

        // La surface de la pilule, cherchée une seule fois.
        UI2Surface SurfaceDeLaPilule()
        {
            if (!surfaceCherchee && pilule != null)
            {
                surfacePilule = pilule.GetComponent<UI2Surface>();
                surfaceCherchee = true;
            }
            return surfacePilule;
        }

        // Vrai tant qu'une forme est posée sur la surface.
        bool formePosee;

        void EteindreLaForme()
        {
            // The flag avoids pushing an empty shape to the surface every frame when none was set.
            if (!formePosee) return;
            formePosee = false;
            var surface = SurfaceDeLaPilule();
            if (surface != null) surface.PoserLaForme(0, default(FormeFusionnee));
        }
    }
}
