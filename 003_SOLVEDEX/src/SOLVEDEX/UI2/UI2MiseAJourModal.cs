using SOLVEDEX.Online;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La fenêtre de mise à jour. Elle offre la voie de mise à jour que le jeu sait suivre lui-même
    /// quand elle est ouverte, sinon le lien du site. La seconde action se raconte selon ce qu'on
    /// permet : continuer, tant que la version en cours marche encore ; quitter, quand la décision
    /// bloque. La phrase affichée vient de la clé de raison de la décision ; aucune phrase n'est
    /// inventée côté client.
    /// </summary>
    public sealed class UI2MiseAJourModal : UI2MenuBase
    {
        public const string CatalogName = "UI2MiseAJourModal";

        /// <summary>Où Unity charge son modèle quand aucun n'est posé à la main dans la scène.</summary>
        public const string PrefabResourcePath = "UI2/Prefabs/UI2MiseAJourModal";

        public const string Tag = "UI2_MISE_A_JOUR_ECRAN";
        public const string MissingTag = "UI2_MISE_A_JOUR_ECRAN_ABSENT";

        /// <summary>Une seule écoute par instance : Init peut être rejoué.</summary>
        private bool cable;

        public TextMeshProUGUI titre;
        public TextMeshProUGUI message;

        /// <summary>La jauge de téléchargement et son remplissage ; cachés quand ce n'est pas son tour.</summary>
        public RectTransform jauge;
        public Image jaugeRemplissage;

        /// <summary>La ligne « version la plus récente » ; cachée quand la décision n'en porte pas.</summary>
        public RectTransform ligneVersion;
        public TextMeshProUGUI ligneVersionTexte;

        /// <summary>Le bloc du repli sans lien ouvrable.</summary>
        public RectTransform blocSansLien;

        public UI2ButtonStyle boutonTelecharger;
        public UI2ButtonStyle boutonSecond;

        /// <summary>Les glyphes de la seconde action : la croix, ou le glyphe continuer.</summary>
        public Image glypheQuitter;
        public Image glypheContinuer;

        /// <summary>Le glyphe du CTA quand il ouvre le lien du site.</summary>
        public Image glypheLienDuSite;

        /// <summary>Le glyphe du CTA quand il ouvre la voie de mise à jour du jeu.</summary>
        public Image glypheMiseAJourDuJeu;

        /// <summary>La petite ligne du bas : aide, confidentialité, supprimer le compte.</summary>
        public RectTransform rangeeRecours;
        public UI2ButtonStyle boutonAide;
        public UI2ButtonStyle boutonConfidentialite;
        public UI2ButtonStyle boutonSupprimerLeCompte;

        public UI2RegionDeFocus region;

        private SolvedexDecisionDeMiseAJour decision;

        /// <summary>
        /// L'étape de la préparation que la fenêtre a peinte en dernier : seule une transition
        /// d'étape demande de repeindre toute la fenêtre.
        /// </summary>
        private SolvedexEtapeDeMiseAJourAuto etapeDeMiseAJourPeinte;

        /// <summary>
        /// Le motif d'échec du dernier essai de déplacement dans Applications ; remis à rien par
        /// <see cref="Preparer"/>.
        /// </summary>
        private string motifDeDeplacement;

        /// <summary>
        /// Le libellé du CTA d'avant le rangement offert, gardé tant que la fenêtre le remplace ;
        /// rétabli par `Peindre()`.
        /// </summary>
        private string libelleDuCta;

        /// <summary>
        /// Tests : remplace le démarrage de la voie du jeu. N'est suivi que lorsque le mode
        /// développeur est actif.
        /// </summary>
        public static System.Func<SolvedexDecisionDeMiseAJour, bool> VoieDuJeuDeBanc;

        /// <summary>
        /// Tests : remplace l'ouverture du lien du site. N'est suivi que lorsque le mode
        /// développeur est actif.
        /// </summary>
        public static System.Func<string, bool> LienDuSiteDeBanc;

        /// <summary>
        /// Tests : remplace le verdict « la voie du jeu est offerte ». N'est suivi que lorsque le
        /// mode développeur est actif.
        /// </summary>
        public static System.Func<SolvedexDecisionDeMiseAJour, bool> PorteDeLaVoieDuJeuDeBanc;

        private float hauteurCuiteDuCorps = -1f;
        private int revisionDeMiseAJourPeinte = int.MinValue;

        public override bool SeFermeAuClicHorsDuPanneau => false;

        public SolvedexDecisionDeMiseAJour DecisionCourante => decision;

        /// <summary>
        /// Affiche la fenêtre pour une décision. Une fenêtre déjà au sommet est repeinte en place ;
        /// une fenêtre ouverte mais recouverte par un écran plein est ramenée au sommet. Ainsi un
        /// avis déjà ouvert laisse la place — sans empiler une deuxième fenêtre — à la décision
        /// la plus récente.
        /// </summary>
        public static bool Ouvrir(SolvedexDecisionDeMiseAJour decision)
        {
            var instance = UI2Menus.Get(CatalogName) as UI2MiseAJourModal;
            if (instance == null)
            {
                // Le catalogue des écrans ne contient pas cette fenêtre : l'appelant retombe sur
                // l'annonce générique.
                Debug.LogWarning("[BBBUI2] " + MissingTag + " demandeur=UI2MiseAJourModal"
                    + " connus=" + UI2Menus.Count + " consequence=annonce-generique");
                return false;
            }

            // When this window is already on top, the decision is repainted in place before the
            // in-game and before-entry holds are checked, so an update reaches a visible window
            // even while those holds apply.
            if ((UI2Menus.SommetOuvert() as UI2MiseAJourModal) != null)
            {
                instance.RepeindreSiLaDecisionChange(decision);
                return true;
            }

            if (UI2MiseAJour.FenetresRetenuesEnPartie)
            {
                // Aucune fenêtre ne s'ouvre pendant une partie.
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR ouverture=retenue-en-partie"
                    + " phase=" + NetworkMenuSessionRuntime.Phase
                    + " cause=" + decision.Cause
                    + " consequence=aucune-fenetre-sur-l-arene");
                return false;
            }

            if (UI2MiseAJour.FenetresRetenuesAvantLEntree)
            {
                // Les menus ne sont pas encore entrés : la fenêtre s'ouvrira après leur entrée.
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR ouverture=retenue-avant-l-entree"
                    + " cause=" + decision.Cause
                    + " consequence=ouverte-apres-l-entree-des-menus");
                return false;
            }

            if (UI2Menus.IsScreenOpen(instance))
            {
                if (!UI2Menus.EstRecouvertParUnEcranPlein(instance))
                {
                    // La fenêtre ouverte est visible : on la laisse en place et on la repeint.
                    instance.RepeindreSiLaDecisionChange(decision);
                    return true;
                }

                // La fenêtre est ouverte sous un écran plein : on la ramène au sommet.
                instance.Preparer(decision);
                var levee = UI2Menus.RamenerAuSommetEnModale(CatalogName);
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR_ECRAN"
                    + " ouverture=" + (levee ? "ramenee-au-sommet" : "ramenee-refusee")
                    + " cause=" + decision.Cause
                    + " consequence=" + (levee ? "fenetre-enterree-ramenee" : "fenetre-toujours-enterree"));
                return levee;
            }

            // Preparer only stores the decision; painting is left to Init, which the menu system
            // is expected to run when the modal opens.
            instance.Preparer(decision);
            if (UI2Menus.OpenModal(CatalogName))
                return true;

            Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR_ECRAN ouverture=refusee");
            return false;
        }

        public void Preparer(SolvedexDecisionDeMiseAJour decisionPosee)
        {
            decision = decisionPosee;
            // A new decision clears the failure reason from an earlier move to Applications, so
            // the move offer can appear again for it.
            motifDeDeplacement = null;
        }

        /// <summary>
        /// Repeint la fenêtre seulement si la nouvelle décision diffère de celle en main par son
        /// verdict, sa cause, la version proposée ou le lien.
        /// </summary>
        public void RepeindreSiLaDecisionChange(SolvedexDecisionDeMiseAJour nouvelle)
        {
            // Only the verdict, cause, proposed version and link are compared; a change limited to
            // other fields, such as the privacy link or Bloque, leaves the window as painted.
            if (nouvelle.Verdict == decision.Verdict
                && nouvelle.Cause == decision.Cause
                && string.Equals(nouvelle.VersionProposee, decision.VersionProposee, System.StringComparison.Ordinal)
                && string.Equals(nouvelle.Lien, decision.Lien, System.StringComparison.Ordinal))
            {
                return;
            }

            decision = nouvelle;
            Peindre();
        }

        public static bool EstAuSommetEtVisible()
        {
            var instance = UI2Menus.Get(CatalogName) as UI2MiseAJourModal;
            return instance != null && (UnityEngine.Object)UI2Menus.SommetOuvert() == instance
                && instance.isActiveAndEnabled;
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Peindre();
        }

        private void CablerUneFois()
        {
            // Init can run more than once, so the listeners are attached only the first time;
            // otherwise each click would fire its handler several times.
            if (cable)
                return;
            cable = true;
            Lier(BoutonDe(boutonTelecharger), Telecharger);
            Lier(BoutonDe(boutonSecond), SecondGeste);
            Lier(BoutonDe(boutonAide), OuvrirLAide);
            Lier(BoutonDe(boutonConfidentialite), OuvrirLaConfidentialite);
            Lier(BoutonDe(boutonSupprimerLeCompte), SupprimerLeCompte);
        }

        private static Button BoutonDe(UI2ButtonStyle style)
            => style != null ? style.GetComponent<Button>() : null;

        /// <summary>
        /// Pose le corps selon ce que la décision permet : titre, message de raison, ligne de
        /// version, CTA et son glyphe, liens de recours, seconde action, jauge, puis l'état de la
        /// préparation en cours, la rangée du bas et la navigation.
        /// </summary>
        public void Peindre()
        {
            // Le libellé remplacé par le rangement offert est rétabli avant de repeindre.
            if (libelleDuCta != null
                && boutonTelecharger != null && boutonTelecharger.label != null)
            {
                boutonTelecharger.label.text = libelleDuCta;
                libelleDuCta = null;
            }

            if (message != null)
            {
                string codeDeRaison = UI2MiseAJour.CodeDeRaison(decision.Cause);
                message.text = UI2Capabilities.ReasonText(codeDeRaison);
            }
            if (titre != null)
            {
                // « OBLIGATOIRE » seulement pour une version obsolète, sinon « DISPONIBLE ».
                bool bloquant = decision.Verdict == SolvedexVerdictDeMiseAJour.Obsolete;
                var code = bloquant ? "ui2_maj_titre" : "ui2_maj_titre_disponible";
                titre.text = UI2Strings.Resolve(code,
                    UI2Strings.CurrentLanguageCode(),
                    bloquant ? "UPDATE REQUIRED" : "UPDATE AVAILABLE");
            }

            bool versionConnue = !string.IsNullOrEmpty(decision.VersionProposee);
            if (ligneVersion != null)
                ligneVersion.gameObject.SetActive(versionConnue);
            if (versionConnue && ligneVersionTexte != null)
            {
                ligneVersionTexte.text = UI2Strings.Resolve("ui2_maj_version",
                    UI2Strings.CurrentLanguageCode(), "LATEST VERSION")
                    + " " + decision.VersionProposee;
            }

            bool ouvrable = PeutOuvrir(decision.Lien);
            Montrer(boutonTelecharger, ouvrable);
            PoserLeGlypheDuCta();
            if (blocSansLien != null)
                blocSansLien.gameObject.SetActive(!ouvrable);

            Montrer(boutonConfidentialite, PeutOuvrir(decision.LienDeConfidentialite));
            Montrer(boutonAide, UI2LiensOfficiels.PeutOuvrirUnLien);
            PoserLaSecondeAction();
            PeindreLaJauge(null);

            // The preparation state is painted after the decision's base state on purpose: it
            // overrides the message, the CTA and the second action, so swapping the order would
            // let the base state hide the progress.
            PeindreLaMiseAJourDeCoquille();
            // Layout and navigation come last, because both read which buttons are active after
            // every visibility change above.
            RangerLesRecours();
            CoudreLaNavigation();
        }

        /// <summary>
        /// Peint l'état de la préparation en cours pour la version de cette décision : progression,
        /// redémarrage, ou échec.
        /// </summary>
        private void PeindreLaMiseAJourDeCoquille()
        {
            var preparation = PreparationDeCetteDecision();
            if (preparation == null)
                return;

            // The restart stage keeps the progress look but hides Cancel, since EnCours is false
            // there; SecondGeste and Telecharger do nothing during a restart to match.
            if (preparation.EnCours || preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Redemarrage)
            {
                if (message != null)
                    message.text = UI2MiseAJourAutomatique.TexteDeProgression(preparation);
                PeindreLaJauge(preparation);

                Montrer(boutonTelecharger, false);
                if (blocSansLien != null)
                    blocSansLien.gameObject.SetActive(false);

                // Annuler n'est offert que tant que la préparation est en cours.
                Montrer(boutonSecond, preparation.EnCours);
                if (boutonSecond != null && boutonSecond.label != null)
                    boutonSecond.label.text = UI2Strings.Resolve("ui2_maj_annuler", UI2Strings.CurrentLanguageCode(), "CANCEL");
                if (glypheQuitter != null)
                    glypheQuitter.gameObject.SetActive(false);
                if (glypheContinuer != null)
                    glypheContinuer.gameObject.SetActive(false);
                if (region != null)
                    region.premiereSelection = SelectableDe(boutonSecond);
                return;
            }

            if (preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Echec && message != null)
                message.text = UI2MiseAJourAutomatique.TexteDEchec(motifDeDeplacement ?? preparation.Echec);
            PeindreLeRangementMac(preparation);
        }

        /// <summary>
        /// Sur un échec de translocation, le CTA devient le déplacement de l'appli dans
        /// Applications.
        /// </summary>
        private void PeindreLeRangementMac(SolvedexPreparationDeCoquille preparation)
        {
            // The offer is computed before the label null check, but without a CTA label nothing
            // is changed.
            var offre = RangementOffert(preparation, SolvedexMiseAJourMac.DeplacementAOffrir, motifDeDeplacement);
            if (boutonTelecharger == null || boutonTelecharger.label == null)
                return;

            if (offre)
            {
                // Only the first swap saves the label; a second paint with the offer still up
                // would otherwise save "MOVE TO APPLICATIONS" as the label to restore.
                if (libelleDuCta == null)
                    libelleDuCta = boutonTelecharger.label.text;
                boutonTelecharger.label.text = UI2Strings.Resolve("ui2_maj_deplacer",
                    UI2Strings.CurrentLanguageCode(), "MOVE TO APPLICATIONS");
                Montrer(boutonTelecharger, true);
                // Le CTA prend la place du bloc sans lien.
                if (blocSansLien != null)
                    blocSansLien.gameObject.SetActive(false);
                if (glypheMiseAJourDuJeu != null)
                    glypheMiseAJourDuJeu.gameObject.SetActive(true);
                if (glypheLienDuSite != null)
                    glypheLienDuSite.gameObject.SetActive(false);
                if (region != null)
                    region.premiereSelection = SelectableDe(boutonTelecharger);
            }
        }

        /// <summary>
        /// Le déplacement dans Applications est offert quand la préparation a échoué pour cause de
        /// translocation, que le déplacement est possible, et qu'aucun essai de déplacement n'a
        /// déjà échoué.
        /// </summary>
        public static bool RangementOffert(SolvedexPreparationDeCoquille preparation,
            bool deplacementPossible, string motifDeDeplacement)
        {
            // The offer is withdrawn for good after one failed move attempt, through a non-empty
            // reason, until Preparer clears it; after that the CTA falls back to the site link.
            return preparation != null
                && preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Echec
                && preparation.Echec == "translocation"
                && deplacementPossible
                && string.IsNullOrEmpty(motifDeDeplacement);
        }

        /// <summary>
        /// Le glyphe « mise à jour du jeu » pour la voie ouverte, celui du lien du site là où
        /// aucune voie du jeu n'est ouverte.
        /// </summary>
        private void PoserLeGlypheDuCta()
        {
            bool avecVoie = LaVoieDuJeuEstOfferte();
            if (glypheMiseAJourDuJeu == null)
                return;
            glypheMiseAJourDuJeu.gameObject.SetActive(avecVoie);
            if (glypheLienDuSite != null)
                glypheLienDuSite.gameObject.SetActive(!avecVoie);
        }

        private bool LaVoieDuJeuEstOfferte()
        {
            var preparation = PreparationDeCetteDecision();
            // After a failed preparation, the CTA no longer offers the in-game path, so a second
            // click goes to the site link instead of retrying the same path.
            if (preparation != null && preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Echec)
                return false;
            return VoieDuJeuOfferte(decision);
        }

        /// <summary>
        /// `PorteDeLaVoieDuJeuDeBanc` n'est suivie qu'en mode développeur.
        /// </summary>
        public static bool VoieDuJeuOfferte(SolvedexDecisionDeMiseAJour decisionVisee)
        {
            var porte = PorteDeLaVoieDuJeuDeBanc;
            // The test substitutes are followed only when a substitute is set and developer mode
            // is on; outside that, the real component always decides.
            return porte != null && UI2Dev.IsEnabled
                ? porte(decisionVisee)
                : SolvedexMiseAJourAutomatique.PeutProposer(decisionVisee);
        }

        /// <summary>
        /// Ouvre la fenêtre pour la décision donnée puis lance <c>Telecharger()</c>, qui prend la
        /// voie ouverte ou le lien du site si aucune ne l'est.
        /// </summary>
        public static bool Reessayer(SolvedexDecisionDeMiseAJour decisionVisee)
        {
            if (!Ouvrir(decisionVisee))
            {
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=reessayer"
                    + " ecran=absent consequence=aucun-geste");
                return false;
            }
            // Ouvrir has returned true, so the instance exists, but it is fetched again to call
            // the private click path; the decision is reapplied in case Ouvrir took a branch that
            // did not repaint it.
            var instance = UI2Menus.Get(CatalogName) as UI2MiseAJourModal;
            if (instance == null)
                return false;
            instance.RepeindreSiLaDecisionChange(decisionVisee);
            Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=reessayer"
                + " version=" + decisionVisee.VersionProposee
                + " cause=" + decisionVisee.Cause);
            // This runs exactly the CTA click, including its guards, so a retry while a
            // preparation is running does nothing.
            instance.Telecharger();
            return true;
        }

        /// <summary>
        /// La préparation en cours, seulement si elle n'est pas annulée et vise la version de
        /// cette décision.
        /// </summary>
        private SolvedexPreparationDeCoquille PreparationDeCetteDecision()
        {
            var preparation = SolvedexMiseAJourAutomatique.EnCours;
            if (preparation == null || preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Annulee)
                return null;
            // Only a preparation whose ShellId equals this decision's proposed version counts,
            // compared ordinally; a preparation for another version, or a cancelled one, is
            // treated as absent, so its progress never shows on this window.
            return string.Equals(preparation.ShellId, decision.VersionProposee, System.StringComparison.Ordinal)
                ? preparation
                : null;
        }

        private void Update()
        {
            // Update polls every frame, but any work happens only when the preparation's Revision
            // moves; with no preparation the revision reads int.MinValue, so a fresh window that
            // has never painted still sees no change until a preparation appears or the first Init
            // paints it.
            var preparation = SolvedexMiseAJourAutomatique.EnCours;
            var revision = preparation == null ? int.MinValue : preparation.Revision;
            if (revision == revisionDeMiseAJourPeinte)
                return;
            revisionDeMiseAJourPeinte = revision;

            var etape = preparation == null ? SolvedexEtapeDeMiseAJourAuto.Inactive : preparation.Etape;
            // A full repaint happens on a change of stage or when the preparation has gone away;
            // within one stage, only the progress text and gauge are refreshed, so the buttons,
            // focus and layout are not rebuilt on every progress tick.
            if (etape != etapeDeMiseAJourPeinte || preparation == null)
            {
                etapeDeMiseAJourPeinte = etape;
                Peindre();
                return;
            }

            if (preparation.EnCours && message != null && PreparationDeCetteDecision() == preparation)
            {
                message.text = UI2MiseAJourAutomatique.TexteDeProgression(preparation);
                PeindreLaJauge(preparation);
            }
        }

        /// <summary>
        /// La jauge se montre le temps du téléchargement mesuré. Pendant ce temps, la hauteur du
        /// corps est réduite à celle de son texte, plafonnée à la hauteur d'origine.
        /// </summary>
        private void PeindreLaJauge(SolvedexPreparationDeCoquille preparation)
        {
            var telechargementEnCours = UI2MiseAJourAutomatique.JaugeMesure(preparation);
            if (jauge != null)
                jauge.gameObject.SetActive(telechargementEnCours);

            if (message != null && jauge != null)
            {
                var rect = message.rectTransform;
                // The message height from the prefab is captured once, on the first gauge paint,
                // and never re-read; a negative value means not yet captured, so later shrinking
                // never becomes the new reference height.
                if (hauteurCuiteDuCorps < 0f)
                    hauteurCuiteDuCorps = rect.sizeDelta.y;
                var hauteur = hauteurCuiteDuCorps;
                if (telechargementEnCours)
                {
                    // During a measured download the body shrinks to the height its text needs,
                    // rounded up, but never grows past the captured height. For example, text
                    // wanting 61.2 takes 62 when the captured height is 120, while text wanting
                    // 150 stays at 120.
                    var estimee = Mathf.Ceil(message.GetPreferredValues(message.text, rect.sizeDelta.x, 0f).y);
                    hauteur = Mathf.Min(hauteurCuiteDuCorps, estimee);
                }
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, hauteur);
            }

            if (telechargementEnCours && jaugeRemplissage != null)
                jaugeRemplissage.fillAmount = UI2MiseAJourAutomatique.FractionDeTelechargement(preparation);
        }

        /// <summary>
        /// Montre toutes les affordances de la fenêtre à la fois, puis range la rangée du bas et
        /// coud la navigation.
        /// </summary>
        public void MonterToutesLesAffordances()
        {
            Montrer(boutonTelecharger, true);
            Montrer(boutonAide, true);
            Montrer(boutonConfidentialite, true);
            Montrer(boutonSupprimerLeCompte, true);
            if (ligneVersion != null)
                ligneVersion.gameObject.SetActive(true);
            if (blocSansLien != null)
                blocSansLien.gameObject.SetActive(true);
            RangerLesRecours();
            CoudreLaNavigation();
        }

        /// <summary>
        /// « Quitter » quand la décision bloque, « Continuer » sinon, avec le glyphe qui va avec.
        /// </summary>
        private void PoserLaSecondeAction()
        {
            bool bloquant = decision.Bloque;
            if (boutonSecond != null && boutonSecond.label != null)
                boutonSecond.label.text = UI2Strings.Resolve(
                    bloquant ? "ui2_maj_quitter" : "ui2_maj_continuer",
                    UI2Strings.CurrentLanguageCode(),
                    bloquant ? "QUIT" : "CONTINUE");
            if (glypheQuitter != null)
                glypheQuitter.gameObject.SetActive(bloquant);
            if (glypheContinuer != null)
                glypheContinuer.gameObject.SetActive(!bloquant);
            // Le premier focus va au CTA quand la décision bloque, sinon à la seconde action ;
            // à défaut, à la seconde action.
            if (region != null)
            {
                // When the decision blocks, the first focus goes to the CTA so the default press
                // does not quit; if the CTA has no Selectable, focus falls back to the second
                // action.
                UnityEngine.UI.Selectable candidat = bloquant ? SelectableDe(boutonTelecharger) : SelectableDe(boutonSecond);
                region.premiereSelection = candidat ?? SelectableDe(boutonSecond);
            }
        }

        /// <summary>
        /// Navigation explicite entre deux rangées : la rangée des recours et celle des deux
        /// boutons principaux. Gauche/droite dans une rangée, haut/bas vers l'autre rangée.
        /// </summary>
        private void CoudreLaNavigation()
        {
            var rangeeDuDessus = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            if (rangeeRecours != null)
            {
                foreach (RectTransform enfant in rangeeRecours)
                {
                    // activeSelf is read, not activeInHierarchy, so a button hidden by this window
                    // is skipped even while the whole window is still inactive.
                    if (!enfant.gameObject.activeSelf)
                        continue;
                    var selectable = enfant.GetComponent<UnityEngine.UI.Selectable>();
                    if (selectable != null)
                        rangeeDuDessus.Add(selectable);
                }
            }

            var rangeeDuDessous = new System.Collections.Generic.List<UnityEngine.UI.Selectable>();
            AjouterSiOffert(rangeeDuDessous, boutonTelecharger);
            AjouterSiOffert(rangeeDuDessous, boutonSecond);

            // Each row is wired twice, once per direction: the upper row points down, the lower
            // row points up, and only left and right stay within a row.
            Coudre(rangeeDuDessus, rangeeDuDessous, versLeBas: true);
            Coudre(rangeeDuDessous, rangeeDuDessus, versLeBas: false);
        }

        private static void AjouterSiOffert(
            System.Collections.Generic.List<UnityEngine.UI.Selectable> liste, UI2ButtonStyle bouton)
        {
            var selectable = SelectableDe(bouton);
            if (selectable != null && selectable.gameObject.activeSelf)
                liste.Add(selectable);
        }

        private static void Coudre(
            System.Collections.Generic.List<UnityEngine.UI.Selectable> rangee,
            System.Collections.Generic.List<UnityEngine.UI.Selectable> face,
            bool versLeBas)
        {
            for (int i = 0; i < rangee.Count; i++)
            {
                // Face à face par position, bornée au dernier élément de l'autre rangée.
                var navigation = rangee[i].navigation;
                navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                navigation.selectOnLeft = i > 0 ? rangee[i - 1] : null;
                navigation.selectOnRight = i + 1 < rangee.Count ? rangee[i + 1] : null;
                // The lookup in the facing row is clamped: with three recourse buttons and two
                // main buttons, the third recourse maps down to the second main button; an empty
                // facing row leaves vertical moves at null.
                var vis = face.Count == 0 ? null : face[UnityEngine.Mathf.Clamp(i, 0, face.Count - 1)];
                navigation.selectOnDown = versLeBas ? vis : null;
                navigation.selectOnUp = versLeBas ? null : vis;
                rangee[i].navigation = navigation;
            }
        }

        private static UnityEngine.UI.Selectable SelectableDe(UI2ButtonStyle bouton)
            => bouton != null ? bouton.GetComponent<UnityEngine.UI.Selectable>() : null;

        /// <summary>
        /// Chaque recours visible prend la largeur de son libellé plus ses marges, puis la rangée
        /// est centrée avec un espace fixe entre les boutons.
        /// </summary>
        public void RangerLesRecours()
        {
            if (rangeeRecours == null)
                return;

            const float Espace = 8f;
            float totalCuit = 0f;
            int visibles = 0;
            foreach (RectTransform enfant in rangeeRecours)
            {
                if (!enfant.gameObject.activeSelf)
                    continue;
                var style = enfant.GetComponent<UI2ButtonStyle>();
                if (style != null && style.label != null)
                {
                    // Marge horizontale : 42 par bord.
                    float mot = style.label.GetPreferredValues(style.label.text).x;
                    // The width is the label's preferred width plus 84, rounded up; a 100.3 label
                    // gives 185.
                    enfant.sizeDelta = new Vector2(Mathf.Ceil(mot + 84f), enfant.sizeDelta.y);
                }
                totalCuit += enfant.rect.width;
                visibles++;
            }
            if (visibles == 0)
                return;

            // The row is centred on its pivot. For widths 185 and 120 with a gap of 8, the total
            // is 313, the left edge is -156.5, and the centres fall at -64 and 96.5.
            totalCuit += Espace * (visibles - 1);
            float bord = -totalCuit * 0.5f;
            foreach (RectTransform enfant in rangeeRecours)
            {
                if (!enfant.gameObject.activeSelf)
                    continue;
                float monLargeur = enfant.rect.width;
                enfant.anchoredPosition = new Vector2(
                    bord + monLargeur * 0.5f,
                    (rangeeRecours.rect.height - enfant.rect.height) * 0.5f);
                bord += monLargeur + Espace;
            }
        }

        private static bool PeutOuvrir(string lien)
            => !string.IsNullOrEmpty(lien) && UI2LiensOfficiels.PeutOuvrirUnLien;

        public static bool LienDuSiteOuvrable(string lien)
            => PeutOuvrir(lien);

        /// <summary>
        /// Ouvre le lien du site depuis l'avis, par la même porte que le clic du CTA.
        /// </summary>
        public static void OuvrirLeLienDuSite(string lien)
        {
            if (!OuvrirLeSite(lien))
                Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=site-depuis-l-avis issue=lien-inouvrable");
        }

        private static void Montrer(UI2ButtonStyle bouton, bool visible)
        {
            if (bouton != null)
                bouton.gameObject.SetActive(visible);
        }

        private void Telecharger()
        {
            var preparation = PreparationDeCetteDecision();
            // Clicks during an active download or restart are ignored, so the preparation can't be
            // started twice.
            if (preparation != null && (preparation.EnCours || preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Redemarrage))
                return;

            bool echecDeLaSequence = preparation != null && preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Echec;

            // Le déplacement dans Applications, quand il est offert, passe avant tout autre geste.
            if (RangementOffert(preparation, SolvedexMiseAJourMac.DeplacementAOffrir, motifDeDeplacement))
            {
                Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=ranger-dans-applications"
                    + " version=" + decision.VersionProposee);
                string motif = SolvedexMiseAJourMac.DeplacerDansApplications();
                // A null reason means the move was accepted, and the window is left as it is; only
                // a failure repaints, which hides the move offer and shows the reason.
                if (motif != null)
                {
                    motifDeDeplacement = motif;
                    Debug.LogWarning("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=ranger-dans-applications"
                        + " issue=echec motif=" + motif
                        + " consequence=phrase-du-geste-a-la-main_bouton-du-site");
                    Peindre();
                }
                return;
            }

            // La voie du jeu quand elle est offerte et démarre ; sinon, le lien du site.
            if (LaVoieDuJeuEstOfferte() && DemarrerLaVoieDuJeu(decision))
            {
                Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=mettre-a-jour voie=jeu"
                    + " version=" + decision.VersionProposee
                    + " cause=" + decision.Cause);
                Peindre();
                return;
            }

            Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=telecharger"
                + " canal=" + decision.Canal
                + " cause=" + decision.Cause
                + (echecDeLaSequence ? " voie=site-apres-echec" : string.Empty));
            // Un lien qui ne s'ouvre pas fait réagir le bouton au lieu d'un clic mort.
            if (!OuvrirLeSite(decision.Lien) && boutonTelecharger != null)
                boutonTelecharger.Refuse();
        }

        /// <summary>
        /// Démarre la voie du jeu ; `VoieDuJeuDeBanc` n'est suivie qu'en mode développeur.
        /// </summary>
        private static bool DemarrerLaVoieDuJeu(SolvedexDecisionDeMiseAJour decisionVisee)
        {
            var voieDuJeu = VoieDuJeuDeBanc;
            return voieDuJeu != null && UI2Dev.IsEnabled
                ? voieDuJeu(decisionVisee)
                : SolvedexMiseAJourAutomatique.Demarrer(decisionVisee);
        }

        /// <summary>
        /// Ouvre le lien du site ; `LienDuSiteDeBanc` n'est suivi qu'en mode développeur, comme
        /// pour <see cref="DemarrerLaVoieDuJeu"/>.
        /// </summary>
        private static bool OuvrirLeSite(string lien)
        {
            var suppleant = LienDuSiteDeBanc;
            return suppleant != null && UI2Dev.IsEnabled ? suppleant(lien) : UI2LiensOfficiels.Ouvrir(lien);
        }

        private void OuvrirLAide()
        {
            // Le bouton « AIDE » ouvre le lien d'aide communautaire.
            if (!UI2LiensOfficiels.Ouvrir("https://discord.gg/example-invite") && boutonAide != null)
                boutonAide.Refuse();
        }

        /// <summary>
        /// Ouvre le lien de confidentialité porté par la décision ; un lien qui ne s'ouvre pas fait
        /// réagir le bouton.
        /// </summary>
        private void OuvrirLaConfidentialite()
        {
            if (!UI2LiensOfficiels.Ouvrir(decision.LienDeConfidentialite) && boutonConfidentialite != null)
                boutonConfidentialite.Refuse();
        }

        private void SupprimerLeCompte()
        {
            if (!UI2SuppressionCompteModal.Ouvrir() && boutonSupprimerLeCompte != null)
                boutonSupprimerLeCompte.Refuse();
        }

        /// <summary>
        /// Annule la préparation en cours ; pendant un redémarrage, ne fait rien ; sinon quitte le
        /// jeu si la décision bloque, ou ferme la fenêtre pour continuer sur la version actuelle.
        /// </summary>
        private void SecondGeste()
        {
            var preparation = PreparationDeCetteDecision();
            // Cancel comes first, because during a download this button is labelled Cancel
            // whatever the decision says.
            if (preparation != null && preparation.EnCours)
            {
                Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=annuler version=" + preparation.ShellId);
                SolvedexMiseAJourAutomatique.Annuler();
                return;
            }

            if (preparation != null && preparation.Etape == SolvedexEtapeDeMiseAJourAuto.Redemarrage)
                return;

            // Bloque decides between quit and continue, in line with the label set by
            // PoserLaSecondeAction, and not with the Obsolete verdict used for the title.
            if (decision.Bloque)
            {
                Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=quitter cause=" + decision.Cause);
                SolvedexSortieDuJeu.Quitter();
            }
            else
            {
                Debug.Log("[BBBUI2] UI2_MISE_A_JOUR_ECRAN geste=continuer cause=" + decision.Cause);
                UI2Menus.CloseTop();
            }
        }
    }
}
