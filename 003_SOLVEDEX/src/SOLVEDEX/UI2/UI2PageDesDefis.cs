using System;
using System.Globalization;

using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>La page des défis.
    /// <para>Trois onglets de cadence (Quotidien · Hebdomadaire · Saison) et l'onglet
    /// Retour, UN panneau partagé entre les onglets, la rangée des cadences, et un
    /// relevé toutes les 30 s qui rafraîchit les comptes.</para></summary>
    public sealed partial class UI2PageDesDefis : UI2MenuBase, IUI2MarqueDeSelectionLocale, IUI2PiluleDesSoldes, UI2RechercheVisible.IUI2PageQuiCedeALaBande
    {
        /// <summary>Les onglets, dans l'ordre.</summary>
        public enum Onglet { Quotidien, Hebdo, Saison, Retour }

        /// <summary>Les termes du code des onglets, dans l'ordre de l'enum.</summary>
        public static readonly string[] TermesDesOnglets =
        {
            "ui2_v9_cadence_quotidien", "ui2_v9_cadence_hebdo",
            "ui2_v9_cadence_saison", "ui2_v9_cadence_retour",
        };

        /// <summary>Les replis du code, au cas où un terme manque.</summary>
        public static readonly string[] ReplisDesOnglets = { "Daily", "Weekly", "Season", "Welcome back" };

        /// <summary>Les trois cadences suivies, dans l'ordre de l'enum Onglet — sans le
        /// quatrième onglet, le Retour, qui n'en est pas une.</summary>
        public static readonly UI2Progression.Cadence[] Cadences =
        {
            UI2Progression.Cadence.Quotidien,
            UI2Progression.Cadence.Hebdomadaire,
            UI2Progression.Cadence.Saison,
        };

        public const string CatalogName = "UI2PageDesDefis";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PageDesDefis";
        public const string Tag = "[BBBUI2] UI2_PAGE_DES_DEFIS";

        [Header("La géographie (au format de la variante)")]
        public bool telephone;
        public float origineX;
        public Rect zone;
        public float echelle = 1f;

        [Header("La rangée des cadences")]
        public UI2ButtonStyle boutonRetour;
        public TextMeshProUGUI toucheAvant;
        public TextMeshProUGUI toucheApres;
        public TextMeshProUGUI minuteur;
        public Image horlogeDuMinuteur;
        public TMP_FontAsset policeActive;
        public TMP_FontAsset policeInactive;
        public UI2ButtonStyle[] onglets = new UI2ButtonStyle[0];
        public TextMeshProUGUI[] motsDesOnglets = new TextMeshProUGUI[0];
        public RectTransform[] gouttesDesOnglets = new RectTransform[0];
        public CanvasGroup[] pastillesDesOnglets = new CanvasGroup[0];
        public TextMeshProUGUI[] chiffresDesOnglets = new TextMeshProUGUI[0];

        [Header("Le téléphone : la pilule des soldes")]
        public TextMeshProUGUI soldePieces, soldeCredits, soldeJetons;

        [Header("Les deux états (les défis, le Retour)")]
        public CanvasGroup etatDesDefis, etatDuRetour;

        [Header("Le panneau des défis")]
        public CanvasGroup contenuDesDefis, formesPales;
        public RectTransform panneau;
        public RectTransform defilant;
        public ScrollRect defilement;
        public TextMeshProUGUI titreDesAutres;
        public TextMeshProUGUI cadenceVide;
        public UI2RangeeDeDefi[] rangees = new UI2RangeeDeDefi[0];
        public UI2CarteDAutresDefis[] cartesAutres = new UI2CarteDAutresDefis[0];

        [Header("Le panneau du Passe")]
        public TextMeshProUGUI passeFin, passePalier, passeXp, xpDuJour, prochainPalier, prochainNom;
        public RectTransform remplissageDuPasse;
        public CanvasGroup carteDuProchain;
        public Image sceneDuProchain;
        public Image etiquetteDuProchain;
        public TextMeshProUGUI etiquetteDuProchainMot;
        public TextMeshProUGUI xpDuJourValeur;
        public UI2ButtonStyle voirLePasse;
        public TextMeshProUGUI expiration;
        public float hauteurDeLEtiquette = 30f;

        [Header("L'infobulle et le focus")]
        public UI2Tooltip infobulle;
        public UI2AnneauDeFocus anneauDeFocus;

        private Onglet onglet;
        private bool cable;
        private Sequence fondu;
        private float prochainReleve;
        private SuiviDuPassageAZero suiviDuZero;
        private static Onglet? ongletDemande;
        private static bool dejaArrivee;

        /// <summary>L'onglet affiché.</summary>
        public Onglet OngletActif => onglet;

        /// <summary>Hors ligne : le levier de banc, sinon l'état du réseau.</summary>
        public static bool HorsLigne => LeviersDeBanc.horsLigne ?? UI2EtatDuReseau.HorsLigne;

        /// <summary>L'horloge des compteurs : celle du banc, sinon UTC réel.</summary>
        public static DateTime Maintenant =>
            LeviersDeBanc.maintenant != null ? LeviersDeBanc.maintenant() : DateTime.UtcNow;

        /// <summary>Demande l'onglet à montrer à la prochaine ouverture.</summary>
        public static void Demander(Onglet voulu)
        {
            ongletDemande = voulu;
        }

        /// <summary>Ouvre la page au démarrage du menu.</summary>
        public override void Init()
        {
            base.Init();
            Ouvrir();
        }

        /// <summary>Câble la page, choisit l'onglet demandé (le Quotidien si le Retour
        /// n'est pas visible), relit les données et peint.</summary>
        public void Ouvrir()
        {
            Cabler();
            // GetValueOrDefault on an empty request yields Onglet.Quotidien, so with no pending
            // request the page opens on the daily tab.
            Onglet voulu = ongletDemande.GetValueOrDefault();
            // The request is consumed here so a later reopen without a new Demander call starts on
            // the daily tab again.
            ongletDemande = null;
            // A requested Retour tab is downgraded to the daily tab when the calendar is not
            // visible, so the page never opens on a hidden tab.
            onglet = voulu == Onglet.Retour && !RetourVisible ? Onglet.Quotidien : voulu;
            // A stale refusal reason from a previous visit must not show under the day's card.
            raisonDuRefus = null;
            Relire();
            // The snapshot of finished but unseen challenges must be taken before marking the
            // cadence as seen, or every row would lose its new highlight.
            PrendreLInstantane();
            Poser();
            PoserLesEtatsSansFondu();
            dejaArrivee = true;
            // Seeding the previous timer value here stops the first reading from counting as a
            // fresh pass to zero when the page opens on an already expired period.
            minuteurPrecedent = SecondesDuMinuteur();
            // Marking comes last so the snapshot and painting above still see the unseen state.
            MarquerLaCadenceMontree();
        }

        /// <summary>Demande au backend de relire les défis et le calendrier du Retour —
        /// rien hors ligne.</summary>
        private void Relire()
        {
            // The test hook is notified even offline, so tests can count reload attempts that the
            // guard below then drops.
            if (LeviersDeBanc.surRelecture != null)
                LeviersDeBanc.surRelecture();

            UI2BackendClient client = UI2BackendClient.Courant;
            // Offline or without a backend client nothing is requested; the page keeps painting
            // whatever data is already cached.
            if (client == null || HorsLigne)
                return;

            client.RelireLesDefis();
            UI2CalendrierRetour.DemanderLecture();
        }

        public override void Cleanup()
        {
            ArreterLeFondu();
            CacherLInfobulle();
            base.Cleanup();
        }

        /// <summary>Câble les boutons et les événements, une seule fois.</summary>
        private void Cabler()
        {
            // Cabler runs on every Ouvrir; this guard keeps listeners from being added twice.
            if (cable)
                return;
            cable = true;

            Lier(Bouton(boutonRetour), Revenir);
            for (int i = 0; i < onglets.Length; i++)
            {
                // The loop index is copied so each lambda captures its own tab rather than the
                // final value of i.
                int indice = i;
                Lier(Bouton(onglets[i]), () => ChoisirLOnglet((Onglet)indice));
            }

            for (int i = 0; i < cartesAutres.Length; i++)
            {
                UI2CarteDAutresDefis carte = cartesAutres[i];
                if (carte != null)
                    Lier(Bouton(carte.bouton), () => ChoisirLOnglet((Onglet)Array.IndexOf(Cadences, carte.cadence)));
            }

            Lier(Bouton(voirLePasse), OuvrirLePasse);
            CablerLeRetour();
            LierEvenement("UI2EtatsDeDomaine.Change",
                () =>
                {
                    // Removing before adding keeps at most one subscription even if the bind
                    // action runs more than once.
                    UI2EtatsDeDomaine.Change -= SurLesDonnees;
                    UI2EtatsDeDomaine.Change += SurLesDonnees;
                },
                () =>
                {
                    UI2EtatsDeDomaine.Change -= SurLesDonnees;
                });
            LierEvenement("UI2Peripherique.Change",
                () =>
                {
                    UI2Peripherique.Change -= SurLAppareil;
                    UI2Peripherique.Change += SurLAppareil;
                },
                () =>
                {
                    UI2Peripherique.Change -= SurLAppareil;
                });
            CablerLesInfobulles();
        }

        private void SurLesDonnees()
        {
            Poser();
        }

        /// <summary>L'appareil a changé : la rangée repeint ses touches.</summary>
        private void SurLAppareil()
        {
            // Resetting to -1 forces PoserLesTouches to repaint the key hints instead of skipping
            // an unchanged device.
            appareilDeLaRangee = -1;
            PoserLaRangee(UI2Strings.CurrentLanguageCode());
        }

        private static Button Bouton(UI2ButtonStyle style) =>
            style != null ? style.GetComponent<Button>() : null;

        private int minuteurPrecedent = -1;
        /// <summary>L'appareil pour lequel les touches de la rangée sont peintes ;
        /// -1 force la repeinte.</summary>
        private int appareilDeLaRangee = -1;

        /// <summary>Arme des relectures des défis quand le minuteur de la cadence affichée
        /// passe à zéro, tant que la période servie n'a pas changé.</summary>
        public struct SuiviDuPassageAZero
        {
            /// <summary>Les relectures qui suivent la première.</summary>
            public const int RelecturesEnPlus = 2;

            /// <summary>Les délais des relectures après le passage à zéro, en secondes.</summary>
            public static readonly float[] Delais = { 3f, 10f };

            /// <summary>
            /// While armed, follow-up reloads keep firing until the timer leaves zero, the served
            /// period changes, or RelecturesEnPlus is reached.
            /// </summary>
            private bool arme;
            private string periode;
            private int faites;

            /// <summary>Combien de temps attendre avant la PROCHAINE relecture — 0 signifie
            /// d'attendre les 30 s du relevé ordinaire.</summary>
            public float ProchainDans
            {
                get;
                private set;
            }

            /// <summary>Dit s'il faut relire à ce relevé, et pose le délai du suivant.</summary>
            public bool Releve(int avant, int precedent, string periodeServie)
            {
                // Reset on every reading so a stale delay never carries over into the next
                // schedule.
                ProchainDans = 0f;
                // A fresh pass to zero rearms tracking and records which period was being served
                // at that moment.
                if (UI2PageDesDefis.FautRelireAuReleve(avant, precedent))
                {
                    arme = true;
                    periode = periodeServie;
                    faites = 0;
                    // Example: reading at zero triggers a reload now, another 3 s later, another
                    // 10 s after that, then returns to the 30 s cycle.
                    ProchainDans = Delais[0];
                    return true;
                }

                if (!arme)
                    return false;

                // Leaving zero or a new served period means the backend has delivered the new
                // challenges, so further reloads are pointless.
                if (avant != 0 || !string.Equals(periode, periodeServie, StringComparison.Ordinal) ||
                    faites >= RelecturesEnPlus)
                {
                    arme = false; // le relevé ordinaire prend le relais
                    return false;
                }

                faites++;
                // With RelecturesEnPlus = 2, faites 1 schedules Delais[1] = 10 s and faites 2
                // schedules 0, which falls back to the ordinary 30 s.
                ProchainDans = faites < RelecturesEnPlus ? Delais[faites] : 0f;
                return true;
            }
        }

        /// <summary>
        /// Keys are captured at display time so a row keeps its new highlight for this visit even
        /// after the cadence has been marked seen.
        /// </summary>
        private readonly HashSet<string> nonVusALAffichage = new HashSet<string>();

        /// <summary>La cadence des défis lisibles sur cet onglet — null sur le Retour.</summary>
        public UI2Progression.Cadence? CadenceMontree =>
            onglet == Onglet.Retour ? (UI2Progression.Cadence?)null : Cadences[(int)onglet];

        /// <summary>Relève quels défis affichés sont finis mais NON VUS, au moment de l'affichage.</summary>
        private void PrendreLInstantane()
        {
            nonVusALAffichage.Clear();
            UI2Progression.Cadence? cadence = CadenceMontree;
            // With the Retour tab or no served list the set stays empty, so no row is highlighted.
            if (cadence == null || !Servis(cadence.Value, out IList<UI2Progression.Defi> defis))
                return;

            for (var i = 0; i < defis.Count; i++)
            {
                if (UI2DefisVus.Termine(defis[i]) && !UI2DefisVus.Vu(defis[i]))
                    nonVusALAffichage.Add(UI2DefisVus.Cle(defis[i]));
            }
        }

        /// <summary>Marque vue la cadence AFFICHÉE, repeint les pastilles et prévient
        /// le chrome. Rien sur le Retour ni quand la page est cachée.</summary>
        private void MarquerLaCadenceMontree()
        {
            UI2Progression.Cadence? cadence = CadenceMontree;
            // Marking is skipped while the page is hidden so challenges are only marked seen once
            // the player has actually been shown them.
            if (cadence == null || EstCache)
                return;

            UI2DefisVus.MarquerLaCadence(cadence.Value);
            PoserLesPastilles();
            // The chrome repaints too, so its own counters drop in step with the page's badges.
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            if (chrome != null)
                chrome.SurLesDonnees();
        }

        /// <summary>Le catalogue sert-il la liste de CETTE cadence ?</summary>
        internal static bool Servis(UI2Progression.Cadence cadence, out IList<UI2Progression.Defi> defis)
        {
            defis = null;
            return UI2Progression.Fournisseur != null &&
                UI2Progression.Fournisseur.TryLireDefis(cadence, out defis) && defis != null;
        }

        /// <summary>Le relevé de l'instant : les horloges, les soldes, et — quand
        /// le minuteur de la cadence affichée passe à zéro — la relecture des données.
        /// Hors ligne, la relecture passe par la garde de Relire(). <paramref name="maintenant"/>
        /// est le Time.unscaledTime où le relevé tombe.</summary>
        public void ReleverLesComptes(float maintenant)
        {
            // Poser pushes prochainReleve back 30 s, so any data event also delays this reading.
            if (maintenant < prochainReleve)
                return;

            // The timer is read before Poser so the zero check compares values taken under the
            // same clock and data as the previous reading.
            int avant = SecondesDuMinuteur();
            string periodeServie = PeriodeServie();
            Poser();
            bool relectureDemandee =
                suiviDuZero.Releve(avant, minuteurPrecedent, periodeServie);
            if (relectureDemandee)
                Relire();
            minuteurPrecedent = avant;
            // The follow-up delay overrides the 30 s that Poser just set, so retries land 3 s and
            // 10 s after the pass to zero.
            prochainReleve = maintenant + (suiviDuZero.ProchainDans > 0f ? suiviDuZero.ProchainDans : 30f);
        }

        /// <summary>La période du PREMIER défi de la cadence affichée —
        /// null sans données à lire.</summary>
        private string PeriodeServie()
        {
            UI2Progression.Cadence? cadence = CadenceMontree;
            // Only the first challenge's period is used; the list is assumed to share a single
            // period.
            return cadence != null && Servis(cadence.Value, out IList<UI2Progression.Defi> defis) && defis.Count > 0
                ? defis[0].periode
                : null;
        }

        /// <summary>Peint la rangée, les soldes, la liste, le Passe et le Retour, et
        /// repousse le prochain relevé de 30 s.</summary>
        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            PoserLaRangee(langue);
            PoserLesSoldes();
            PoserLesDefis(langue);
            PoserLePasse(langue);
            PoserLeRetour(langue);
            // Unscaled time keeps the 30 s cycle running while the game's time scale is paused or
            // slowed.
            prochainReleve = Time.unscaledTime + 30f;
        }

        /// <summary>Réapparaît sur Back : rien à reprendre, rien à perdre.</summary>
        public override void Resume()
        {
            base.Resume();
            PrendreLInstantane();
            Poser();
            // Back navigation may reveal challenges that were finished elsewhere, so the snapshot
            // comes before the marking, as in Ouvrir.
            MarquerLaCadenceMontree();
        }

        private void Update()
        {
            // The isPlaying guard stops Update from doing any work outside play mode.
            if (!Application.isPlaying || !IsOpen)
                return;

            ReleverLesComptes(Time.unscaledTime);
            // Input and the focus ring only run on the top menu, so a page covered by another menu
            // ignores keys.
            if (IsTopMenu())
            {
                LireLesEntrees();
                // L'anneau du focus au clavier et à la manette.
                UI2AnneauDeFocus.SuivreLeFocusDe(anneauDeFocus, transform, this);
            }
        }

        // La peinture de la géographie est dans UI2PageDesDefis.Carte.cs.

        /// <summary>La colonne des toasts du chrome porteur.</summary>
        public override UnityEngine.RectTransform HoteDesToasts =>
            UI2ChromeDuPc.ColonneDesToastsDe(Wrapper);

        // PiluleDesSoldes / MarqueDeSelectionActive : face de
        // IUI2PiluleDesSoldes / IUI2MarqueDeSelectionLocale.
        public UnityEngine.RectTransform PiluleDesSoldes =>
            soldePieces != null && soldePieces.GetComponentInParent<UI2Surface>() is UI2Surface surface
                ? (UnityEngine.RectTransform)surface.transform
                : null;

        public bool MarqueDeSelectionActive => anneauDeFocus != null;

        protected override bool SeCacheHorsDeLAffichage => true;

        public void PiecesQuiCedent(List<UI2RechercheVisible.PieceQuiCede> pieces)
        {
            if (!telephone)
                return;
            // The lookup by path is cached; only the phone layout yields the pass column to the
            // search band.
            if (colonneDuPasse == null)
                colonneDuPasse = transform.Find("Wrapper/Cadre/Devant/Passe") as RectTransform;
            if (colonneDuPasse != null)
                pieces.Add(new UI2RechercheVisible.PieceQuiCede(colonneDuPasse, false));
        }

        [NonSerialized]
        private RectTransform colonneDuPasse;

        // Face de IUI2PageQuiCedeALaBande : la page ne réserve pas de place à la bande.
        public bool PlaceDeLaBande(RectTransform porteur, Rect bande, out float centreX)
        {
            centreX = 0f;
            return false;
        }

        /// <summary>Les secondes avant le renouvellement de la cadence affichée ; -1 sur
        /// le Retour ou sans date lisible.</summary>
        private int SecondesDuMinuteur()
        {
            UI2Progression.Cadence? cadence = CadenceMontree;
            if (cadence == null)
                return -1;

            // The result is ignored: when nothing is served defis stays null and the period-based
            // cadences return -1.
            Servis(cadence.Value, out IList<UI2Progression.Defi> defis);
            return SecondesAvantLeRenouvellement(cadence.Value, defis, Maintenant, FinDuPasse());
        }

        /// <summary>Le minuteur vient de passer à zéro.</summary>
        public static bool FautRelireAuReleve(int avant, int precedent) => avant == 0 && precedent != 0;

        /// <summary>La saison est-elle tenue close (phase de grâce, ou close et échue) ?</summary>
        public static bool SaisonTenue
        {
            get
            {
                if (UI2Progression.Fournisseur == null ||
                    !UI2Progression.Fournisseur.TryLirePasse(out UI2Progression.ResumePasse passe))
                    return false;

                // The grace phase counts as closed whatever its end date.
                if (string.Equals(passe.phase, "grace", StringComparison.Ordinal))
                    return true;

                // A closed season only counts as over once its parsed UTC end date is at or before
                // the clock, so a closed phase with a future end date still counts down.
                return string.Equals(passe.phase, "closed", StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(passe.finDeSaison)
                    && DateTime.TryParse(passe.finDeSaison, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime fin)
                    && fin <= Maintenant;
            }
        }

        /// <summary>Le texte du renouvellement d'une cadence ; vide sans date.</summary>
        public string TexteDuRenouvellement(UI2Progression.Cadence cadence, string langue)
        {
            Servis(cadence, out IList<UI2Progression.Defi> defis);
            int secondes = SecondesAvantLeRenouvellement(cadence, defis, Maintenant, FinDuPasse());
            // Both -1 (no readable date) and 0 (expired) produce empty text, which also hides the
            // timer's clock icon.
            if (secondes <= 0)
                return string.Empty;

            string duree = Duree(secondes, langue);
            return cadence != UI2Progression.Cadence.Saison
                ? UI2Strings.Format("ui2_pc_defis_nouveaux", langue, "New challenges in {0}", duree)
                : UI2Strings.Format("ui2_v9_passe_fin", langue, "Pass · ends in {0}", duree);
        }

        /// <summary>Une durée en heures sous un jour, en jours au-delà, arrondie au-dessus.</summary>
        public static string Duree(int secondes, string langue)
        {
            if (secondes < 86400)
            {
                // Rounded up with a floor of 1 so the text never shows 0 h: 90 s gives 1 h and
                // 3601 s gives 2 h.
                int heures = Mathf.Max(1, Mathf.CeilToInt(secondes / 3600f));
                return UI2Strings.Format("ui2_ecrin_duree_heures", langue, "{0} h",
                    heures.ToString(CultureInfo.InvariantCulture));
            }

            // Days are also rounded up: 86400 s gives 1 d and 90000 s gives 2 d.
            int jours = Mathf.CeilToInt(secondes / 86400f);
            return UI2Strings.Format("ui2_v9_duree_jours", langue, "{0} d",
                jours.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Les secondes avant le renouvellement : le lendemain de la période
        /// quotidienne, le lundi suivant la semaine ISO, ou la fin du Passe pour la
        /// saison. -1 sans date lisible, 0 une fois échu.</summary>
        public static int SecondesAvantLeRenouvellement(UI2Progression.Cadence cadence,
            IList<UI2Progression.Defi> defis, DateTime maintenant, string finDuPasse)
        {
            string periode = defis != null && defis.Count > 0 ? defis[0].periode : null;
            DateTime fin;
            switch (cadence)
            {
                case UI2Progression.Cadence.Quotidien:
                    if (periode == null)
                    {
                        // A daily list with no challenges counts down to the next UTC midnight of
                        // the clock's own date.
                        fin = maintenant.Date.AddDays(1d);
                    }
                    else
                    {
                        // A daily period that is not in yyyy-MM-dd form gives -1 rather than
                        // guessing a date.
                        if (!DateTime.TryParseExact(periode, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime jour))
                            return -1;
                        fin = jour.Date.AddDays(1d);
                    }
                    break;
                case UI2Progression.Cadence.Hebdomadaire:
                    if (!LundiDeLaSemaineIso(periode, out DateTime lundi))
                        return -1;
                    // The week ends on the following ISO Monday at 00:00 UTC.
                    fin = lundi.AddDays(7d);
                    break;
                default:
                    // Any cadence other than daily or weekly counts down to the pass end; a
                    // missing or unparsable value gives -1.
                    if (string.IsNullOrEmpty(finDuPasse) || !DateTime.TryParse(finDuPasse, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out fin))
                        return -1;
                    break;
            }

            double secondes = (fin - maintenant).TotalSeconds;
            if (secondes <= 0d)
                return 0;
            // Clamped so a far-off date cannot overflow the int cast.
            return secondes >= int.MaxValue ? int.MaxValue : (int)secondes;
        }

        /// <summary>Le lundi (UTC) d'une clé de semaine ISO « aaaa-Wss ».</summary>
        public static bool LundiDeLaSemaineIso(string cle, out DateTime lundi)
        {
            lundi = default;
            // The key must be exactly 8 characters such as 2025-W03; NumberStyles.None rejects
            // signs and spaces in both numbers.
            if (string.IsNullOrEmpty(cle) || cle.Length != 8 || cle[4] != '-' || cle[5] != 'W'
                || !int.TryParse(cle.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int annee)
                || !int.TryParse(cle.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int semaine)
                || semaine < 1 || semaine > 53 || annee < 2000)
                return false;

            // 4 January always lies in ISO week 1, so its Monday is the start of week 1.
            DateTime quatreJanvier = new DateTime(annee, 1, 4, 0, 0, 0, DateTimeKind.Utc);
            // Maps Monday to 0 through Sunday to 6; example: if 4 January is a Thursday, decalage
            // = (4 + 6) % 7 = 3, and week 1 starts on 1 January.
            int decalage = ((int)quatreJanvier.DayOfWeek + 6) % 7;
            // Week 53 is accepted even in years that have only 52 weeks; it then lands on the next
            // year's first Monday.
            lundi = quatreJanvier.AddDays(-decalage + 7 * (semaine - 1));
            return true;
        }

        /// <summary>La fin du Passe : celle du banc, sinon celle du tenant.</summary>
        public static string FinDuPasse()
        {
            // The test value wins even over a served pass.
            if (LeviersDeBanc.finDuPasse != null)
                return LeviersDeBanc.finDuPasse;

            if (UI2Progression.Fournisseur == null ||
                !UI2Progression.Fournisseur.TryLirePasse(out UI2Progression.ResumePasse passe))
                return null;
            return passe.finDeSaison;
        }

        /// <summary>Peint le panneau du Passe : fin, palier, XP, XP des défis du jour et
        /// la carte du prochain objet.</summary>
        private void PoserLePasse(string langue)
        {
            bool servi = UI2EcrinScreen.PasseServi();
            Ecrire(passeFin, LigneDeFinDuPasse(langue));
            Ecrire(passePalier, servi
                ? UI2Strings.Format("ui2_pc_palier", langue, "Tier {0}",
                    UI2Progression.PalierCourant.ToString(CultureInfo.InvariantCulture))
                : string.Empty);
            Ecrire(passeXp, servi
                ? UI2Strings.Format("ui2_pc_xp", langue, "{0} / {1} XP",
                    UI2HubScreen.Nombre(UI2Progression.XpDansLePalier),
                    UI2HubScreen.Nombre(UI2Progression.XpPourLePalier))
                : string.Empty);
            PoserLaJauge(remplissageDuPasse, servi ? UI2Progression.ProgressionDuPalier : 0f);

            XpDesDefisDuJour(out int gagne, out int total);
            Ecrire(xpDuJour, total > 0 ? UI2Strings.Resolve("ui2_v9_xp_du_jour", langue, "Today's challenge XP") : string.Empty);
            Ecrire(xpDuJourValeur, total > 0 ? UI2HubScreen.Nombre(gagne) + " / " + UI2HubScreen.Nombre(total) : string.Empty);

            int palier = 0;
            string cle = null;
            UI2Stubs.Cosmetique objet = default;
            bool prochain = servi && UI2EcrinScreen.TryProchainObjetDuPasse(out palier, out cle);
            if (prochain)
            {
                objet = UI2PassScreen.ObjetDuPasse(cle);
                // A pass item without a name hides the card rather than showing an empty title.
                prochain = !string.IsNullOrEmpty(objet.nom);
            }

            Montrer(carteDuProchain, prochain);
            if (!prochain)
                return;

            Ecrire(prochainPalier, UI2Strings.Format("ui2_pc_au_palier", langue, "At tier {0}",
                palier.ToString(CultureInfo.InvariantCulture)));
            Ecrire(prochainNom, UI2CasseDePhrase.EnPhrase(objet.nom));
            UI2EtiquetteDeRarete.PeindreLeNom(prochainNom, objet.rarete);
            UI2EtiquetteDeRarete.PoserLeRang(etiquetteDuProchain, etiquetteDuProchainMot, objet.rarete, langue, hauteurDeLEtiquette);
            if (sceneDuProchain != null)
            {
                Sprite vignette = UI2CosmeticThumbnails.Charger(objet.cle, objet.chapeau);
                // The sprite is assigned only when it changed, so the image is not dirtied on
                // every 30 s repaint.
                if (sceneDuProchain.sprite != vignette)
                    sceneDuProchain.sprite = vignette;
                sceneDuProchain.color = vignette != null ? Color.white : Color.clear;
                sceneDuProchain.enabled = vignette != null;
                UI2MiniScene.PoserSurLeRepli(sceneDuProchain, objet.cle, objet.chapeau);
            }
        }

        /// <summary>La ligne de fin du Passe, avec le nom de la saison quand elle en a un.</summary>
        public static string LigneDeFinDuPasse(string langue)
        {
            // The season countdown is computed with no challenge list, because it depends only on
            // the pass end date.
            int secondes = SecondesAvantLeRenouvellement(UI2Progression.Cadence.Saison, null, Maintenant, FinDuPasse());
            if (secondes <= 0)
                return string.Empty;

            string duree = Duree(secondes, langue);
            string nom = UI2Progression.EtatDuNom == UI2Progression.EtatDuNomDeSaison.Nommee
                ? UI2Progression.NomDeLaSaison
                : null;
            return !string.IsNullOrEmpty(nom)
                ? UI2Strings.Format("ui2_v9_saison_fin_dans", langue, "{0} · ends in {1}", nom, duree)
                : UI2Strings.Format("ui2_v9_fin_dans", langue, "Ends in {0}", duree);
        }

        /// <summary>L'XP gagnée et l'XP totale des défis quotidiens.</summary>
        public static void XpDesDefisDuJour(out int gagne, out int total)
        {
            gagne = total = 0;
            if (!Servis(UI2Progression.Cadence.Quotidien, out IList<UI2Progression.Defi> defis))
                return;

            for (int i = 0; i < defis.Count; i++)
            {
                // Negative XP is clamped to 0 so a bad value cannot shrink the totals.
                total += Mathf.Max(0, defis[i].xp);
                gagne += UI2DefisVus.Termine(defis[i]) ? Mathf.Max(0, defis[i].xp) : 0;
            }
        }

        private void OuvrirLePasse()
        {
            UI2TableDesSections.Entree entree = UI2TableDesSections.De(UI2TableDesSections.Section.Passe);
            if (entree != null)
                UI2BoucleDesSections.Ouvrir(this, entree);
        }
    }
}
