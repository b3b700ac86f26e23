using System;
using System.Globalization;
using SOLVEDEX.Online;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>La modale « Préparation du contenu » : la phase de la mise à jour du contenu, sa
    /// progression et ses gestes, en carte ou, au Boot, en barre.</summary>
    public sealed class UI2PreparationContenuModal : UI2MenuBase
    {
        public const string CatalogName = "UI2PreparationContenuModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PreparationContenuModal";
        public const string Tag = "UI2_PREPARATION_CONTENU";
        public const string MissingTag = "UI2_PREPARATION_CONTENU_ABSENT";

        private const string TermeTitrePreparation = "ui2_prep_titre_preparation";
        private const string TermeTitreReception = "ui2_prep_titre_reception";
        private const string TermeTitreVerification = "ui2_prep_titre_verification";
        private const string TermeTitreChargement = "ui2_prep_titre_chargement";
        private const string TermeTitrePause = "ui2_prep_titre_pause";
        private const string TermeTitreEchec = "ui2_prep_titre_echec";
        private const string TermeTitreAbandon = "ui2_prep_titre_abandon";
        private const string TermeTitreRedemarrage = "ui2_prep_titre_redemarrage";
        private const string TermeTitreService = "ui2_prep_titre_service";

        private const string TermeCorpsPreparation = "ui2_prep_corps_preparation";
        private const string TermeCorpsReception = "ui2_prep_corps_reception";
        private const string TermeCorpsVerification = "ui2_prep_corps_verification";
        private const string TermeCorpsChargement = "ui2_prep_corps_chargement";
        private const string TermeCorpsPause = "ui2_prep_corps_pause";
        private const string TermeCorpsAbandon = "ui2_prep_corps_abandon";
        private const string TermeCorpsRedemarrage = "ui2_prep_corps_redemarrage";

        private const string TermeOctets = "ui2_prep_octets";
        private const string TermeFichiers = "ui2_prep_fichiers";
        private const string TermeLiberer = "ui2_prep_liberer";
        // Le contexte du Boot, qui n'a pas de carte à occuper : les mêmes gestes, une barre.
        public const string TermeBarreOctets = "ui2_prep_barre_octets";
        public const string TermeBarrePourcent = "ui2_prep_barre_pourcent";
        private const string TermePause = "ui2_prep_pause";
        private const string TermeReprendre = "ui2_prep_reprendre";
        private const string TermeReessayer = "ui2_prep_reessayer";
        private const string TermeQuitter = "ui2_prep_quitter";
        private const string TermeAbandonner = "ui2_prep_abandonner";
        private const string TermePlusTard = "ui2_prep_plus_tard";
        private const string TermeRefusPause = "ui2_prep_refus_pause_indisponible";
        private const string TermeRefusPhase = "ui2_prep_refus_phase_non_interruptible";
        private const string TermeRefusNonRetentable = "ui2_prep_refus_non_retentable";

        // Les familles d'échec : chaque code d'échec se rattache à une famille, dont la phrase
        // s'affiche dans le bloc Pourquoi.
        public const string TermeEchecReseau = "ui2_prep_echec_reseau";
        public const string TermeEchecOrigine = "ui2_prep_echec_origine";
        public const string TermeEchecDisque = "ui2_prep_echec_disque";
        public const string TermeEchecEcriture = "ui2_prep_echec_ecriture";
        public const string TermeEchecContenu = "ui2_prep_echec_contenu";
        public const string TermeEchecManifeste = "ui2_prep_echec_manifeste";
        public const string TermeEchecReleasePerimee = "ui2_prep_echec_release_perimee";
        public const string TermeEchecOuverture = "ui2_prep_echec_ouverture";
        public const string TermeEchecPlateforme = "ui2_prep_echec_plateforme";
        public const string TermeEchecInconnu = "ui2_prep_echec_inconnu";
        public const string TermeEchecContenuRequis = "ui2_prep_echec_contenu_requis";
        public const string TermeEchecCoquilleIncompatible = "ui2_prep_echec_coquille_incompatible";
        public const string TermeEchecReleaseRefusee = "ui2_prep_echec_release_refusee";
        public const string TermeEchecLobbyEnRetard = "ui2_prep_echec_lobby_en_retard";
        public const string TermeEchecFlotteEnCours = "ui2_prep_echec_flotte_en_cours";
        public const string TermeEchecService = "ui2_reason_online_service_unavailable";

        // La modale ne se ferme pas sur un clic hors du panneau.
        public override bool SeFermeAuClicHorsDuPanneau { get { return false; } }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Peindre();
        }

        // Ouverte hors de la pile, la modale se câble et se peint comme à l'Init.
        public override void OuvrirHorsDeLaPile()
        {
            base.OuvrirHorsDeLaPile();
            CablerUneFois();
            Peindre();
        }

        // Ré-entrer dans la pile repeint l'état le plus récent.
        protected override void OnEnable()
        {
            base.OnEnable();
            Peindre();
        }

        private void CablerUneFois()
        {
            // Wiring runs once. Init and OuvrirHorsDeLaPile may both run on the same instance, and
            // wiring twice would double every click.
            if (cable) { return; }
            cable = true;
            Lier(BoutonDe(boutonPrincipal), delegate { GestePrincipal(); });
            Lier(BoutonDe(boutonSecond), delegate { GesteSecond(); });
            Lier(BoutonDe(barrePause), delegate { GesteDeLaBarre(); });

            // Un appui refusé explique pourquoi ; LierEvenement tient l'abonnement et son retrait.
            if (boutonPrincipal != null)
            {
                Action<UI2ButtonStyle> refusPrincipal = delegate { ExpliquerLeRefusDuPrincipal(); };
                LierEvenement("refus-principal",
                    delegate { boutonPrincipal.onRefuse += refusPrincipal; },
                    delegate { boutonPrincipal.onRefuse -= refusPrincipal; });
            }
            if (boutonSecond != null)
            {
                Action<UI2ButtonStyle> refusSecond = delegate { ExpliquerLeRefusDuSecond(); };
                LierEvenement("refus-second",
                    delegate { boutonSecond.onRefuse += refusSecond; },
                    delegate { boutonSecond.onRefuse -= refusSecond; });
            }
        }

        private static Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        private static Selectable SelectableDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Selectable>() : null;
        }

        // ------------------------------------------------------------ peinture

        public EtatDeMiseAJourDeContenu EtatPeint { get; private set; }

        public void Peindre()
        {
            // Painting without an argument reads the service's current state. The overload ignores
            // a null state and leaves the previous paint in place.
            Peindre(ContentUpdateService.Etat);
        }

        public void Peindre(EtatDeLaPreparation etat)
        {
            if (etat == null) { return; }
            var phase = PhasePeinte(etat.Etat);
            // EtatPeint holds the painted phase, so during a relaunch it reads Preparation, not
            // Inactif.
            EtatPeint = phase;
            var barre = EnBarre(phase, Contexte);
            // The presentation must be set before painting either form, because focus and splash
            // state depend on which form is active.
            var permuta = PoserLaPresentation(barre);
            if (barre)
            {
                // En barre, le focus est reposé quand la présentation change ou que le bouton
                // pause vient d'apparaître.
                var repeignit = PeindreLaBarre(etat, phase);
                // The focus is re-taken only on a presentation switch or when the pause button
                // newly appears, not on every progress tick, so navigation is not reset while the
                // bar updates.
                if (permuta || repeignit) { ReposerLeFocus(); }
                return;
            }

            var reception = phase == EtatDeMiseAJourDeContenu.Reception;
            var suspendu = phase == EtatDeMiseAJourDeContenu.Suspendu;
            var prepEnCours = phase == EtatDeMiseAJourDeContenu.Preparation;
            var vaCommoterDesOctets = prepEnCours || reception || suspendu;
            var enCours = prepEnCours || reception || suspendu
                || phase == EtatDeMiseAJourDeContenu.Verification
                || phase == EtatDeMiseAJourDeContenu.Chargement;
            var refus = phase == EtatDeMiseAJourDeContenu.Echec
                || phase == EtatDeMiseAJourDeContenu.ServiceIndisponible;

            PoserLeTexte(titre, TermeDuTitre(phase));
            PoserLeTexte(corps, TermeDuCorps(phase));

            if (fil != null)
            {
                fil.gameObject.SetActive(enCours);
                if (enCours) { fil.Poser(EtapeDe(phase)); }
            }

            // La jauge sert aussi à mesurer la vérification quand il y a des octets à relire.
            // Les lignes d'octets et de fichiers, elles, comptent ce qui se télécharge.
            var verification = phase == EtatDeMiseAJourDeContenu.Verification;
            var receptionUtile = vaCommoterDesOctets;
            // Verification shows the gauge only when it has bytes to reread. The octet and file
            // lines are limited to the download phases.
            var afficherJauge = receptionUtile
                || (verification && etat.OctetsAVerifier > 0L);
            if (jauge != null) { jauge.gameObject.SetActive(afficherJauge); }
            if (jaugeRemplissage != null && afficherJauge)
            {
                jaugeRemplissage.fillAmount = Fraction(etat);
            }

            // Without an expected byte total, the received and left line is hidden rather than
            // showing zeros.
            var afficherOctets = receptionUtile && etat.OctetsAttendus > 0L;
            Montrer(ligneOctets, afficherOctets);
            if (afficherOctets && ligneOctets != null)
            {
                ligneOctets.text = string.Format(CultureInfo.InvariantCulture,
                    UI2Strings.Resolve(TermeOctets, UI2Strings.CurrentLanguageCode(),
                        "{0} received · {1} left"),
                    Poids(etat.OctetsRecus), Poids(etat.OctetsManquants));
            }
            var afficherFichiers = receptionUtile && etat.FichiersAttendus > 0;
            Montrer(ligneFichiers, afficherFichiers);
            if (afficherFichiers && ligneFichiers != null)
            {
                ligneFichiers.text = string.Format(CultureInfo.InvariantCulture,
                    UI2Strings.Resolve(TermeFichiers, UI2Strings.CurrentLanguageCode(), "{0} / {1} files"),
                    etat.FichiersRecus, etat.FichiersAttendus);
            }

            Montrer(blocRefus, refus);
            if (refus && blocRefusTexte != null)
            {
                // The refusal block is repainted from the failure code on every Peindre, which
                // replaces any reason text shown by a refused press.
                blocRefusTexte.text = PhraseDeLaFamille(FamilleDuCode(etat.Echec));
            }

            // The free-space line appears only for a disk family failure that reports a positive
            // amount to free.
            var liberer = refus
                && etat.OctetsALiberer > 0L
                && FamilleDuCode(etat.Echec) == TermeEchecDisque;
            Montrer(ligneLiberer, liberer);
            if (liberer && ligneLiberer != null)
            {
                ligneLiberer.text = string.Format(CultureInfo.InvariantCulture,
                    UI2Strings.Resolve(TermeLiberer, UI2Strings.CurrentLanguageCode(), "Free up {0} to continue."),
                    Poids(etat.OctetsALiberer));
            }

            PoserLesGestes(etat, phase);
            CoudreLaNavigation();
            // Focus is re-taken only after the gestures and navigation are rebuilt, so it lands on
            // the newly chosen first selection.
            if (permuta) { ReposerLeFocus(); }
        }

        // -------------------------------------------- le cadre qu'il occupe

        public enum ContexteDEcran : byte { Jeu = 0, Boot = 1, }

        // Au Boot, quatre phases se peignent en barre ; les autres gardent la carte.
        public static bool EnBarre(EtatDeMiseAJourDeContenu phase, ContexteDEcran contexte)
        {
            // Outside Boot the card is always used. At Boot, Chargement and every outcome phase
            // still use the card.
            if (contexte != ContexteDEcran.Boot) { return false; }
            return phase == EtatDeMiseAJourDeContenu.Preparation
                || phase == EtatDeMiseAJourDeContenu.Reception
                || phase == EtatDeMiseAJourDeContenu.Suspendu
                || phase == EtatDeMiseAJourDeContenu.Verification;
        }

        // Au Boot, la carte retire le splash ; la barre le laisse en place.
        public static bool SplashEnRetrait(bool enBarre, ContexteDEcran contexte)
        {
            // The splash is removed only for the card at Boot. In game it is never toggled on.
            return contexte == ContexteDEcran.Boot && !enBarre;
        }

        public bool BarreAffichee
        {
            get { return barre != null && barre.gameObject.activeSelf; }
        }

        // Bascule entre la carte et la barre ; rend vrai quand la présentation a changé.
        private bool PoserLaPresentation(bool enBarre)
        {
            var retrait = SplashEnRetrait(enBarre, Contexte);
            // The splash is handled before the missing-bar early return, so Boot still removes it
            // when the card is used.
            if (retraitDuSplash != null && retraitDuSplash.gameObject.activeSelf != retrait)
            {
                retraitDuSplash.gameObject.SetActive(retrait);
            }
            if (barre == null)
            {
                // Sans barre dans le prefab, l'écran garde sa forme de carte.
                return false;
            }

            // A missing card reference counts as shown, so a prefab without it compares only on
            // the bar's state.
            var carteAffichee = presentationCarte == null || presentationCarte.gameObject.activeSelf;
            // When the presentation is already in the requested form, nothing is toggled and false
            // is returned. This keeps repeated Peindre calls from logging and refocusing.
            if (barre.gameObject.activeSelf == enBarre && carteAffichee == !enBarre)
            {
                return false;
            }

            barre.gameObject.SetActive(enBarre);
            if (presentationCarte != null) { presentationCarte.gameObject.SetActive(!enBarre); }
            // Le fond du plein écran n'a de sens que sous la carte du menu.
            if (fond != null) { fond.gameObject.SetActive(!enBarre); }
            Debug.Log("[BBBUI2] " + Tag + " presentation="
                      + (enBarre ? "barre" : "carte") + " contexte=" + Contexte + " etat=" + EtatPeint);
            return true;
        }

        // Repose le focus d'entrée de la modale quand elle est ouverte.
        private void ReposerLeFocus()
        {
            // A closed modal does not take focus, even when painted.
            if (IsOpen) { UI2Focus.Reprendre(this); }
        }

        // ------------------------------------------------------ la séquence d'activité

        // La barre du Boot : phase, jauge ou activité, mesure et bouton pause. Rend vrai quand
        // le bouton pause vient d'apparaître.
        private bool PeindreLaBarre(EtatDeLaPreparation etat, EtatDeMiseAJourDeContenu phase)
        {
            PoserLeTexte(barrePhase, TermeDuTitre(phase));

            var jaugeAffichee = JaugeDeLaBarre(etat, phase);
            Montrer(barreJauge, jaugeAffichee);
            if (jaugeAffichee && barreRemplissage != null)
            {
                UI2BarreLueur.PoserSur(barreRemplissage, Fraction(etat));
            }

            var mesure = MesureDeLaBarre(etat, phase, UI2Strings.CurrentLanguageCode());
            Montrer(barreMesure, mesure != null);
            // The text is reassigned only when it differs, so a steady measure does not dirty the
            // TextMesh Pro layout.
            if (mesure != null && barreMesure != null && !string.Equals(barreMesure.text, mesure, StringComparison.Ordinal))
            {
                barreMesure.text = mesure;
            }

            var pause = PauseSurLaBarre(etat, phase);
            // The button's visibility is read before Montrer changes it. This is what lets the
            // method report that pause has just appeared.
            var boutonVisible = barrePause != null && barrePause.gameObject.activeSelf;
            Montrer(barrePause, pause);

            // Sans jauge ni pause, l'indicateur d'activité tient la place.
            var activite = !jaugeAffichee && !pause;
            Montrer(barreActivite, activite);

            // La marge droite de la mesure laisse la place au bouton pause ou à l'indicateur
            // d'activité.
            if (barreMesure != null)
            {
                // The margin is 34 when the right side holds the pause button or the activity
                // indicator, and 0 otherwise. It is reassigned only when it differs, to avoid
                // relayout every paint.
                var marge = MargeDeLaMesure(pause || activite);
                if (!Mathf.Approximately(barreMesure.margin.z, marge))
                {
                    barreMesure.margin = new Vector4(0f, 0f, marge, 0f);
                }
            }

            // This is true only on the hidden-to-shown transition of the pause button. Staying
            // visible returns false.
            return pause && !boutonVisible;
        }

        // Largeur de la marge droite de la mesure quand la droite de la barre est occupée.
        public static float MargeDeLaMesure(bool placeOccupee)
        {
            return placeOccupee ? 34f : 0f;
        }

        // La jauge de la barre n'existe que quand il y a des octets à compter.
        public static bool JaugeDeLaBarre(EtatDeLaPreparation etat, EtatDeMiseAJourDeContenu phase)
        {
            if (etat == null) { return false; }
            switch (phase)
            {
                case EtatDeMiseAJourDeContenu.Reception: return etat.OctetsAttendus > 0L;
                case EtatDeMiseAJourDeContenu.Verification: return etat.OctetsAVerifier > 0L;
                default: return false;
            }
        }

        // Le bouton pause de la barre : en Reception, hors de la fenêtre de relance.
        public static bool PauseSurLaBarre(EtatDeLaPreparation etat, EtatDeMiseAJourDeContenu phase)
        {
            // Pause is offered only in the raw Reception state outside the relaunch window.
            // Preparation, Suspendu and Verification show no pause on the bar.
            return phase == EtatDeMiseAJourDeContenu.Reception && !EnFenetreDeRelance(etat);
        }

        // Le numéral de la barre : la mesure que la phase sait dire, rien quand
        // rien n'a été calculé.
        public static string MesureDeLaBarre(EtatDeLaPreparation etat, EtatDeMiseAJourDeContenu phase, string langue)
        {
            if (etat == null) { return null; }
            // In Reception this shows received over expected, for example "1.5 Ko / 3 Ko". Without
            // an expected size there is nothing to measure, and the method returns null.
            if (phase == EtatDeMiseAJourDeContenu.Reception && etat.OctetsAttendus > 0L)
            {
                return string.Format(CultureInfo.InvariantCulture,
                    UI2Strings.Resolve(TermeBarreOctets, langue, "{0} / {1}"),
                    Poids(etat.OctetsRecus), Poids(etat.OctetsAttendus));
            }
            if (phase == EtatDeMiseAJourDeContenu.Verification && etat.OctetsAVerifier > 0L)
            {
                // The percentage is floored and clamped, so 0.999 shows 99 and the bar reads 100
                // only when everything is verified.
                var pourcents = Mathf.Clamp(Mathf.FloorToInt(Fraction(etat) * 100f), 0, 100);
                return string.Format(CultureInfo.InvariantCulture,
                    UI2Strings.Resolve(TermeBarrePourcent, langue, "{0}%"), pourcents);
            }
            return null;
        }

        // Le bouton de la barre ne fait que demander la pause, et seulement quand la barre la
        // propose.
        private void GesteDeLaBarre()
        {
            var pre = ContentUpdateService.Etat;
            Debug.Log("[BBBUI2] " + Tag + " geste=barre-pause etat=" + pre.Etat);
            // The check is redone at click time, because the service may have left Reception since
            // the bar was painted.
            if (PauseSurLaBarre(pre, PhasePeinte(pre.Etat)))
            {
                ContentUpdateService.DemanderPause();
            }
        }

        /// <summary>La phase que l'écran peint. Pendant la fenêtre de la relance, l'état de repos
        /// se peint « Preparation » ; toute autre phase se peint telle qu'elle est.</summary>
        public static EtatDeMiseAJourDeContenu PhasePeinte(EtatDeMiseAJourDeContenu etat)
        {
            // The service briefly reports Inactif while a relaunch runs. Mapping it to Preparation
            // keeps the card from flashing a failure title between the abandon and the new run.
            // Every consumer that decides on a phase must pass through here so paint, gestures and
            // refusals agree.
            return etat == EtatDeMiseAJourDeContenu.Inactif && ContentUpdateBoot.RelanceEnCours
                ? EtatDeMiseAJourDeContenu.Preparation
                : etat;
        }

        private static bool EnFenetreDeRelance(EtatDeLaPreparation etat)
        {
            return etat != null
                   && etat.Etat == EtatDeMiseAJourDeContenu.Inactif
                   && ContentUpdateBoot.RelanceEnCours;
        }

        // Test des écrans : l'affichage seul, rien n'est traité.
        public void MonterToutesLesAffordances()
        {
            // This forces every piece visible and usable without reading the service. The next
            // Peindre restores the real state.
            if (fil != null) { fil.gameObject.SetActive(true); fil.Poser(1); }
            if (jauge != null) { jauge.gameObject.SetActive(true); }
            if (jaugeRemplissage != null) { jaugeRemplissage.fillAmount = 0.62f; }
            Montrer(ligneOctets, true);
            Montrer(ligneFichiers, true);
            Montrer(ligneLiberer, true);
            Montrer(blocRefus, true);
            Montrer(boutonPrincipal, true);
            Montrer(boutonSecond, true);
            // These calls go through the cache, so the next real paint re-applies only the buttons
            // whose state differs.
            PoserLUtilisabilite(boutonPrincipal, true, ref principalPose);
            PoserLUtilisabilite(boutonSecond, true, ref secondPose);
            CoudreLaNavigation();
        }

        // ---------------------------------------------------------- les gestes

        // Le rôle du bouton principal selon la phase.
        public enum RolePrincipal { Pause, Reprendre, Reessayer, Quitter }

        /// <summary>
        /// Phases not listed, including Preparation, Reception, Verification and Chargement, take
        /// the pause role.
        /// </summary>
        public static RolePrincipal RoleDuPrincipal(EtatDeMiseAJourDeContenu etat)
        {
            switch (etat)
            {
                case EtatDeMiseAJourDeContenu.Suspendu:
                case EtatDeMiseAJourDeContenu.Abandonne:
                    return RolePrincipal.Reprendre;
                case EtatDeMiseAJourDeContenu.Echec:
                case EtatDeMiseAJourDeContenu.ServiceIndisponible:
                    return RolePrincipal.Reessayer;
                case EtatDeMiseAJourDeContenu.RedemarrageRequis:
                    return RolePrincipal.Quitter;
                default:
                    return RolePrincipal.Pause;
            }
        }

        private void PoserLesGestes(EtatDeLaPreparation etat, EtatDeMiseAJourDeContenu phase)
        {
            var relance = EnFenetreDeRelance(etat);
            var role = RoleDuPrincipal(phase);
            // La pause n'agit qu'en Reception ; le réessai, que sur un échec retentable ou un
            // service indisponible.
            var principalUtilisable = role == RolePrincipal.Pause
                ? phase == EtatDeMiseAJourDeContenu.Reception
                : role == RolePrincipal.Reessayer ? etat.Retentable || phase == EtatDeMiseAJourDeContenu.ServiceIndisponible : true;
            // Verification and Chargement count as transfer phases here, so the second button is
            // labelled and shown as abandon in them, even though it is then made unusable.
            var secondVaAbandonner = phase == EtatDeMiseAJourDeContenu.Preparation
                || phase == EtatDeMiseAJourDeContenu.Reception
                || phase == EtatDeMiseAJourDeContenu.Verification
                || phase == EtatDeMiseAJourDeContenu.Chargement
                || phase == EtatDeMiseAJourDeContenu.Suspendu;
            // Verification et Chargement ne s'abandonnent pas : le second bouton y est refusé.
            var secondDeclenche = !secondVaAbandonner
                || phase == EtatDeMiseAJourDeContenu.Preparation
                || phase == EtatDeMiseAJourDeContenu.Reception
                || phase == EtatDeMiseAJourDeContenu.Suspendu;

            // The relaunch window overrides both results above, so the two gestures stay refused
            // until the service leaves Inactif or the relaunch ends.
            if (relance)
            {
                // Pendant la fenêtre de la relance, aucun des deux gestes n'agit.
                principalUtilisable = false;
                secondDeclenche = false;
            }

            // The fallback labels are used when the term is missing from the catalogue.
            PoserLeLibelle(boutonPrincipal, TermeDuPrincipal(role), RepliDuPrincipal(role));
            PoserLeLibelle(boutonSecond, secondVaAbandonner ? TermeAbandonner : TermePlusTard,
                secondVaAbandonner ? "STOP" : "LATER");

            Allumer(glyphePause, role == RolePrincipal.Pause);
            Allumer(glypheReprendre, role == RolePrincipal.Reprendre);
            Allumer(glypheReessayer, role == RolePrincipal.Reessayer);
            Allumer(glypheQuitter, role == RolePrincipal.Quitter);
            Allumer(glypheAbandonner, secondVaAbandonner);
            Allumer(glyphePlusTard, !secondVaAbandonner);

            // Les deux boutons restent visibles ; un geste qui n'agit pas est rendu inutilisable
            // et explique son refus.
            Montrer(boutonPrincipal, true);
            Montrer(boutonSecond, true);
            PoserLUtilisabilite(boutonPrincipal, principalUtilisable, ref principalPose);
            PoserLUtilisabilite(boutonSecond, secondDeclenche, ref secondPose);

            if (region != null)
            {
                // Le focus tombe sur le geste qui peut agir.
                var choix = principalUtilisable ? SelectableDe(boutonPrincipal) : SelectableDe(boutonSecond);
                // When the second button is absent, the first selection falls back to the
                // principal, even if it is unusable.
                region.premiereSelection = choix ?? SelectableDe(boutonPrincipal);
            }
        }

        // Le bouton n'est remis dans l'état appliqué que quand il a changé, et un bouton
        // absent est ignoré.
        private static void PoserLUtilisabilite(UI2ButtonStyle bouton, bool utilisable, ref bool? pose)
        {
            // The cached value starts null, so the first call always applies. After that,
            // SetUsable runs only on a change.
            if (bouton == null || (pose.HasValue && pose.Value == utilisable)) { return; }
            pose = utilisable;
            bouton.SetUsable(utilisable);
        }

        private void GestePrincipal()
        {
            var pre = ContentUpdateService.Etat;
            // The role is computed from the painted phase, exactly as it was painted, so a click
            // cannot trigger a role other than the one the label showed.
            var role = RoleDuPrincipal(PhasePeinte(pre.Etat));
            Debug.Log("[BBBUI2] " + Tag + " geste=principal role=" + role + " etat=" + pre.Etat);
            switch (role)
            {
                case RolePrincipal.Pause:
                    ContentUpdateService.DemanderPause();
                    break;
                case RolePrincipal.Reprendre:
                    // Une pause se reprend telle quelle ; un abandon se relance.
                    if (pre.Etat == EtatDeMiseAJourDeContenu.Suspendu)
                    {
                        ContentUpdateService.Reprendre();
                    }
                    else
                    {
                        UI2PreparationDuContenu.Relancer();
                    }
                    break;
                case RolePrincipal.Reessayer:
                    UI2PreparationDuContenu.Relancer();
                    break;
                case RolePrincipal.Quitter:
                    SolvedexSortieDuJeu.Quitter();
                    break;
            }
        }

        public ContexteDEcran Contexte { get; set; }

        public enum SortieDuSecond : byte { Abandonner, Fermer, Quitter }

        // Le second geste abandonne pendant le transfert ; sinon il ferme la modale, ou quitte
        // le jeu au Boot.
        public static SortieDuSecond SortieDuGesteSecond(EtatDeMiseAJourDeContenu etat, ContexteDEcran contexte)
        {
            // The raw state is used, so during the relaunch window Inactif falls to Fermer or
            // Quitter. The painted gesture already refuses the button in that window.
            if (etat == EtatDeMiseAJourDeContenu.Preparation
                || etat == EtatDeMiseAJourDeContenu.Reception
                || etat == EtatDeMiseAJourDeContenu.Suspendu)
            {
                return SortieDuSecond.Abandonner;
            }
            // At Boot there is no menu underneath to return to, so closing would leave nothing on
            // screen. The exit quits the game instead.
            return contexte == ContexteDEcran.Boot ? SortieDuSecond.Quitter : SortieDuSecond.Fermer;
        }

        private void GesteSecond()
        {
            var pre = ContentUpdateService.Etat;
            var sortie = SortieDuGesteSecond(pre.Etat, Contexte);
            Debug.Log("[BBBUI2] " + Tag + " geste=second forme="
                      + sortie + " contexte=" + Contexte + " etat=" + pre.Etat);
            switch (sortie)
            {
                case SortieDuSecond.Abandonner:
                    ContentUpdateService.DemanderAbandon();
                    break;
                case SortieDuSecond.Quitter:
                    SolvedexSortieDuJeu.Quitter();
                    break;
                default:
                    // Fermer closes the top menu, which is expected to be this modal.
                    UI2Menus.CloseTop();
                    break;
            }
        }

        // Un appui refusé sur le principal dit pourquoi, selon son rôle et la phase peinte.
        private void ExpliquerLeRefusDuPrincipal()
        {
            var etat = ContentUpdateService.Etat;
            var phasePeinte = PhasePeinte(etat.Etat);
            // The reason follows the painted role. Retry refused means the failure is not
            // retentable. Pause refused in Preparation means pause is not yet available. Anything
            // else means the phase cannot be interrupted.
            var terme = RoleDuPrincipal(phasePeinte) == RolePrincipal.Reessayer
                ? TermeRefusNonRetentable
                : phasePeinte == EtatDeMiseAJourDeContenu.Preparation
                    ? TermeRefusPause
                    : TermeRefusPhase;
            MontrerLaRaison(terme, etat);
        }

        // Le second geste n'a qu'une raison de refus : la phase ne s'interrompt pas.
        private void ExpliquerLeRefusDuSecond()
        {
            // The second button is refused only in Verification and Chargement, so a single reason
            // covers it.
            MontrerLaRaison(TermeRefusPhase, ContentUpdateService.Etat);
        }

        private void MontrerLaRaison(string terme, EtatDeLaPreparation etat)
        {
            Debug.Log("[BBBUI2] " + Tag + " refus=" + terme + " etat=" + etat.Etat);
            // The refusal is logged even when the prefab has no reason block to show it in.
            if (blocRefusTexte == null || blocRefus == null) { return; }
            // An unknown term resolves to an empty fallback, so the block may show only the family
            // line.
            var brut = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
            // On a failure the family sentence stays first and the refusal reason is appended, so
            // the cause painted by Peindre is not lost.
            if (etat.Etat == EtatDeMiseAJourDeContenu.Echec
                || etat.Etat == EtatDeMiseAJourDeContenu.ServiceIndisponible)
            {
                blocRefusTexte.text = PhraseDeLaFamille(FamilleDuCode(etat.Echec)) + "\n" + brut;
            }
            else
            {
                blocRefusTexte.text = brut;
            }
            // The block is forced visible even outside a failure. The next Peindre hides it again
            // when the phase is not a refusal.
            blocRefus.gameObject.SetActive(true);
        }

        // ----------------------------------------------------- la navigation

        // Les deux boutons se croisent à gauche et à droite ; rien en haut ni en bas.
        private void CoudreLaNavigation()
        {
            var choix = SelectableDe(boutonPrincipal);
            var autre = SelectableDe(boutonSecond);
            // Navigation is explicit and horizontal only. The principal has nothing on its left
            // and the second nothing on its right, so focus cannot leave the pair.
            Coudre(choix, null, autre);
            Coudre(autre, choix, null);
        }

        private static void Coudre(Selectable entree, Selectable aGauche, Selectable aDroite)
        {
            // A missing button is skipped, and its partner then points to null.
            if (entree == null) { return; }
            var navigation = entree.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = aGauche;
            navigation.selectOnRight = aDroite;
            navigation.selectOnUp = null;
            navigation.selectOnDown = null;
            entree.navigation = navigation;
        }

        // --------------------------------------------------------- les textes

        /// <summary>La famille d'un code d'échec. Un code vide ou hors catalogue devient
        /// l'inconnu ; les codes « http- » et le délai de transport sont le réseau ; les causes
        /// de service retombent sur le service indisponible.</summary>
        public static string FamilleDuCode(string code)
        {
            // A null or empty code maps to the unknown family, never to a network failure.
            if (string.IsNullOrEmpty(code)) { return TermeEchecInconnu; }
            // Any "http-" prefix counts as network, so new HTTP status codes need no entry here.
            if (code.StartsWith("http-", StringComparison.Ordinal) || code == "transport-ou-delai")
            {
                return TermeEchecReseau;
            }
            switch (code)
            {
                case "origine-non-https":
                case "origine-url-invalide":
                case "origine-url-hors-contrat":
                case "redirection-refusee":
                    return TermeEchecOrigine;

                case "disque-insuffisant":
                case "disque-plein":
                    return TermeEchecDisque;

                case "ecriture-impossible":
                case "ecriture-refusee":
                case "destination-occupee":
                    return TermeEchecEcriture;

                case "taille-au-dessus-du-manifeste":
                case "longueur-differente-du-manifeste":
                case "installation-refusee":
                case "contenu-refuse-a-la-verification":
                case "hash-de-catalogue-publie":
                case "catalogue-absent-du-manifeste":
                    return TermeEchecContenu;

                case "manifeste-illisible":
                case "manifeste-d-une-autre-release":
                case "identifiant-de-release-refuse":
                case "manifeste-empreinte-differente":
                case "manifeste-au-dessus-du-plafond":
                case "manifeste-local-non-atteste":
                    return TermeEchecManifeste;

                case "release-jouee-perimee":
                    return TermeEchecReleasePerimee;

                case "contenu-requis":
                    return TermeEchecContenuRequis;
                case "contenu-incompatible-avec-la-coquille":
                    return TermeEchecCoquilleIncompatible;
                case "release-refusee-par-le-backend":
                    return TermeEchecReleaseRefusee;
                case "session-en-retard-de-contenu":
                    return TermeEchecLobbyEnRetard;
                case "flotte-sans-release":
                    return TermeEchecFlotteEnCours;

                case "activation-impossible":
                case "cache-de-catalogue-inaccessible":
                case "lecture-contenu-impossible":
                case "addressables-initialisation":
                case "addressables-catalogue":
                    return TermeEchecOuverture;

                case "plateforme-sans-cible-de-contenu":
                    return TermeEchecPlateforme;

                default:
                    // A code equal to one of these three cause names is shown as service
                    // unavailable, through the capabilities text. Anything else falls to unknown.
                    return code == SolvedexCauseDeContenu.Frontiere.ToString()
                        || code == SolvedexCauseDeContenu.Remote.ToString()
                        || code == SolvedexCauseDeContenu.Parse.ToString()
                        ? TermeEchecService
                        : TermeEchecInconnu;
            }
        }

        /// <summary>Le fil des étapes : Preparation d'abord, la Reception porte la pause
        /// (pas d'étape à part). Verification puis Chargement restent les étapes suivantes.</summary>
        public static int EtapeDe(EtatDeMiseAJourDeContenu etat)
        {
            switch (etat)
            {
                case EtatDeMiseAJourDeContenu.Preparation:
                    return 0;
                case EtatDeMiseAJourDeContenu.Reception:
                case EtatDeMiseAJourDeContenu.Suspendu:
                    // Suspendu shares step 1 with Reception.
                    return 1; // La pause est un sous-état de la Reception : l'étape ne bouge pas.
                case EtatDeMiseAJourDeContenu.Verification:
                    return 2;
                // Chargement and every non-progress phase map to the last step. Peindre shows the
                // step track only for in-progress phases.
                default:
                    return 3;
            }
        }

        public static float Fraction(EtatDeLaPreparation etat)
        {
            if (etat == null) { return 0f; }
            // The painted phase is used, so the relaunch window measures like Preparation, on
            // download bytes.
            if (PhasePeinte(etat.Etat) == EtatDeMiseAJourDeContenu.Verification)
            {
                // En vérification, la fraction compte les octets relus.
                return etat.OctetsAVerifier <= 0L
                    ? 0f : Mathf.Clamp01((float)(etat.OctetsVerifies / (double)etat.OctetsAVerifier));
            }
            return etat.OctetsAttendus <= 0L
                ? 0f : Mathf.Clamp01((float)(etat.OctetsRecus / (double)etat.OctetsAttendus));
        }

        /// <summary>Un décimal ne sert qu'en dessous de cent, et toute la lecture est invariante,
        /// puisque la langue choisie ne bouge jamais le séparateur du poids.</summary>
        public static string Poids(long octets)
        {
            // Negative byte counts are shown as zero.
            if (octets < 0L) { octets = 0L; }
            double valeur;
            string unite;
            // Below 1 MiB the value is in Ko, below 1 GiB in Mo, otherwise in Go, all base 1024.
            // For example, 1536 bytes gives "1.5 Ko", 150 MiB gives "150 Mo", and 0 gives "0 Ko".
            if (octets < 1024L * 1024L) { valeur = octets / 1024d; unite = "Ko"; }
            else if (octets < 1024L * 1024L * 1024L) { valeur = octets / (1024d * 1024d); unite = "Mo"; }
            else { valeur = octets / (1024d * 1024d * 1024d); unite = "Go"; }
            // One optional decimal is kept under 100 only, so 99.94 gives "99.9" and 150.4 gives
            // "150".
            var texte = valeur < 100d
                ? valeur.ToString("0.#", CultureInfo.InvariantCulture)
                : valeur.ToString("0", CultureInfo.InvariantCulture);
            // The no-break space keeps the number and its unit on one line.
            return texte + "\u00A0" + unite;
        }

        private static string TermeDuTitre(EtatDeMiseAJourDeContenu etat)
        {
            switch (etat)
            {
                case EtatDeMiseAJourDeContenu.Preparation:
                    return TermeTitrePreparation;
                case EtatDeMiseAJourDeContenu.Reception:
                    return TermeTitreReception;
                case EtatDeMiseAJourDeContenu.Suspendu:
                    return TermeTitrePause;
                case EtatDeMiseAJourDeContenu.Verification:
                    return TermeTitreVerification;
                case EtatDeMiseAJourDeContenu.Chargement:
                    return TermeTitreChargement;
                case EtatDeMiseAJourDeContenu.Abandonne:
                    return TermeTitreAbandon;
                case EtatDeMiseAJourDeContenu.RedemarrageRequis:
                    return TermeTitreRedemarrage;
                case EtatDeMiseAJourDeContenu.ServiceIndisponible:
                    return TermeTitreService;
                default:
                    // Echec and any phase not listed get the failure title.
                    return TermeTitreEchec;
            }
        }

        private static string TermeDuCorps(EtatDeMiseAJourDeContenu etat)
        {
            switch (etat)
            {
                case EtatDeMiseAJourDeContenu.Preparation:
                    return TermeCorpsPreparation;
                case EtatDeMiseAJourDeContenu.Reception:
                    return TermeCorpsReception;
                case EtatDeMiseAJourDeContenu.Suspendu:
                    return TermeCorpsPause;
                case EtatDeMiseAJourDeContenu.Verification:
                    return TermeCorpsVerification;
                case EtatDeMiseAJourDeContenu.Chargement:
                    return TermeCorpsChargement;
                case EtatDeMiseAJourDeContenu.Abandonne:
                    return TermeCorpsAbandon;
                case EtatDeMiseAJourDeContenu.RedemarrageRequis:
                    return TermeCorpsRedemarrage;
                default:
                    // Echec, ServiceIndisponible & co : pas de corps ; le bloc Pourquoi dit la cause.
                    return null;
            }
        }

        private static string TermeDuPrincipal(RolePrincipal role)
        {
            switch (role)
            {
                case RolePrincipal.Reprendre:
                    return TermeReprendre;
                case RolePrincipal.Reessayer:
                    return TermeReessayer;
                case RolePrincipal.Quitter:
                    return TermeQuitter;
                default:
                    return TermePause;
            }
        }

        // Le libellé de repli du premier bouton annonce le geste, jamais l'état.
        private static string RepliDuPrincipal(RolePrincipal role)
        {
            switch (role)
            {
                case RolePrincipal.Reprendre: return "RESUME";
                case RolePrincipal.Reessayer: return "RETRY";
                case RolePrincipal.Quitter: return "QUIT THE GAME";
                default: return "PAUSE";
            }
        }

        // Une famille « ui2_reason_ » se dit par le texte des capacités ; les autres par le
        // catalogue des chaînes.
        public static string PhraseDeLaFamille(string terme)
        {
            // A term with the "ui2_reason_" prefix is resolved by its suffix through the
            // capabilities text, not through the strings catalogue. A null term falls through to
            // the catalogue lookup.
            if (terme != null && terme.StartsWith("ui2_reason_", StringComparison.Ordinal))
            {
                return UI2Capabilities.ReasonText(terme.Substring("ui2_reason_".Length));
            }
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
        }

        private static void PoserLeTexte(TextMeshProUGUI texte, string terme)
        {
            if (texte == null) { return; }
            // Sans terme : le bloc est caché, pas vidé sur une chaîne vide.
            if (string.IsNullOrEmpty(terme))
            {
                texte.gameObject.SetActive(false);
                return;
            }
            texte.gameObject.SetActive(true);
            // The current text is the fallback, so a missing translation keeps what the prefab or
            // the last paint left.
            var resolu = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), texte.text);
            if (!string.Equals(texte.text, resolu, StringComparison.Ordinal)) { texte.text = resolu; }
        }

        /// <summary>Le libellé d'un bouton, réécrit seulement quand il change.</summary>
        private static void PoserLeLibelle(UI2ButtonStyle bouton, string terme, string repli)
        {
            if (bouton == null || bouton.label == null) { return; }
            var resolu = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
            if (!string.Equals(bouton.label.text, resolu, StringComparison.Ordinal)) { bouton.label.text = resolu; }
        }

        private static void Montrer(Component piece, bool visible)
        {
            if (piece != null) { piece.gameObject.SetActive(visible); }
        }

        private static void Allumer(Image glyphe, bool visible)
        {
            if (glyphe != null) { glyphe.gameObject.SetActive(visible); }
        }

        // ------------------------------------------------------ les références

        public TextMeshProUGUI titre;
        public TextMeshProUGUI corps;
        public UI2FilDEtapes fil;
        public RectTransform jauge;
        public Image jaugeRemplissage;
        public TextMeshProUGUI ligneOctets;
        public TextMeshProUGUI ligneFichiers;
        public TextMeshProUGUI ligneLiberer;
        public RectTransform blocRefus;
        public TextMeshProUGUI blocRefusTexte;
        public UI2ButtonStyle boutonPrincipal;
        public UI2ButtonStyle boutonSecond;
        public Image glyphePause;
        public Image glypheReprendre;
        public Image glypheReessayer;
        public Image glypheQuitter;
        public Image glypheAbandonner;
        public Image glyphePlusTard;
        public UI2RegionDeFocus region;
        // Les deux présentations de la même modale, posées par le prefab : la carte et la barre.
        public RectTransform barre;
        public RectTransform presentationCarte;
        public TextMeshProUGUI barrePhase;
        public TextMeshProUGUI barreMesure;
        public RectTransform barreJauge;
        public Image barreRemplissage;
        public UI2ButtonStyle barrePause;
        public RectTransform barreActivite;
        public UI2RegionDeFocus barreRegion;
        public Image retraitDuSplash;
        private bool cable;
        private bool? principalPose;
        private bool? secondPose;
    }
}
