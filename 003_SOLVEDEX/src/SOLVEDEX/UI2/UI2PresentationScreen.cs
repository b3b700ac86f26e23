using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2 presentation waiting room: one vignette per seat, with its pseudo,
    /// its creature and its player card, and the countdown until the start.
    /// </summary>
    public sealed class UI2PresentationScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2PresentationScreen";

        public const string PrefabResourcePath = "UI2/Prefabs/UI2PresentationScreen";

        public const string MissingTag = "UI2_PRESENTATION_ABSENTE";

        /// <summary>
        /// Fallback pseudo shown when the screen does not know it.
        /// </summary>
        public const string RepliPseudo = "JOUEUR ";

        public const string Ellipse = "…";

        public const UI2TailleCreature Gabarit = UI2TailleCreature.Carte;

        public const string NomDeLaPastilleDeCreature = "ChipCreature";

        [Serializable]
        public sealed class Vignette
        {
            public int siege;
            public TextMeshProUGUI pseudo;
            public TextMeshProUGUI creature;
            public Image portrait;
            public Image marqueDuJoueurLocal;
            public GameObject cocheLocale;

            /// <summary>
            /// Creature miniature of the vignette.  Optional.
            /// </summary>
            public Image miniature;

            /// <summary>
            /// The creature stage grafted into the vignette's cell.  Null until
            /// it has been built.
            /// </summary>
            [NonSerialized]
            public UI2CreatureStage vitrine;

            /// <summary>
            /// True once building the stage has been attempted, so a failure is
            /// not retried on every repaint.
            /// </summary>
            [NonSerialized]
            public bool vitrineTentee;

            /// <summary>
            /// The zone the stage fills.  Optional: without it the box is measured
            /// from the portrait and the texts of the cell.
            /// </summary>
            public RectTransform zoneVitrine;

            /// <summary>
            /// The player card that fills this seat.  Optional.
            /// </summary>
            public UI2CarteVerticale carte;

            /// <summary>
            /// The reward sheet last seen for this seat, remembered by reference:
            /// a changed reference is a sheet that has arrived.
            /// </summary>
            [NonSerialized]
            public SeatRewardsV29 recompensesVues;

            /// <summary>
            /// The last pose logged for this vignette, so a pose that does not
            /// change is logged once.
            /// </summary>
            [NonSerialized]
            public string dernierePoseJournalisee;
        }

        public TextMeshProUGUI titre;

        /// <summary>
        /// The countdown label: a plain number.  The server owns the deadline;
        /// the client only formats it.
        /// </summary>
        public TextMeshProUGUI rebours;

        /// <summary>
        /// The countdown pill around the label, pulsing softly each second.
        /// Optional: hidden whenever the timer is not armed.
        /// </summary>
        public RectTransform reboursPilule;

        /// <summary>
        /// The chip of the session's Mode.  Optional.
        /// </summary>
        public TextMeshProUGUI chipMode;

        /// <summary>
        /// The chip of the session's Map.  Optional.
        /// </summary>
        public TextMeshProUGUI chipCarte;

        public Vignette[] vignettes;

        private readonly List<string> pseudos = new List<string>();
        private readonly List<string> creatures = new List<string>();

        /// <summary>
        /// What to render per seat, separate from the displayed text (compressed
        /// wheel position).  Empty = same as <see cref="creatures"/>.
        /// </summary>
        private readonly List<string> creaturesAPoser = new List<string>();

        /// <summary>Clothing per seat.</summary>
        private readonly List<UI2Tenue> tenues = new List<UI2Tenue>();

        /// <summary>
        /// Base creature identifiers per seat.  Empty means no seat has a base
        /// creature.
        /// </summary>
        private readonly List<string> creaturesDeBase = new List<string>();

        private int siegesRendus;
        private int siegeLocal = -1;
        private double finRealtime;
        private bool reboursArme;

        private static readonly Vector3[] coins = new Vector3[4];

        // Number of seats displayed, at most six.
        public int SiegesRendus
        {
            get { return siegesRendus; }
        }

        // The roster flag given with the last roster.
        public bool RosterDiffuseRecu { get; private set; }

        /// <summary>
        /// Seconds shown by the countdown, rounded up.  Never negative; 0 when
        /// no timer is armed.
        /// </summary>
        public int SecondesRestantes
        {
            get
            {
                if (!reboursArme)
                {
                    return 0;
                }
                double restant = finRealtime - Time.realtimeSinceStartupAsDouble;
                if (restant <= 0d)
                {
                    return 0;
                }
                // Rounded up so the label reads 1 until the deadline itself: 0.2 s left shows 1,
                // not 0. Time.realtimeSinceStartupAsDouble ignores timeScale, so pausing the game
                // does not freeze the countdown.
                return (int)Math.Ceiling(restant);
            }
        }

        /// <param name="pseudosParSiege">Display name per seat.</param>
        /// <param name="creaturesParSiege">Displayed creature per seat.</param>
        /// <param name="siegeDuJoueur">Screen seat of the game's own player.
        ///   -1 when unknown.</param>
        /// <param name="nombreDeSieges">Number of seats displayed, clamped to
        ///   six.</param>
        /// <param name="secondesRestantes">Seconds until the start; the timer
        ///   is armed only when positive.</param>
        /// <param name="rosterDiffuse">False when the roster is an optimistic
        ///   fallback, not what the server confirmed.</param>
        /// <param name="creaturesAPoserParSiege">Optional: what to render per seat when
        ///   it differs from display (compressed wheel position); null or empty
        ///   = same as <paramref name="creaturesParSiege"/>.</param>
        /// <param name="tenuesParSiege">Optional: clothing per seat, in the same
        ///   order as the creatures.</param>
        /// <param name="creaturesDeBaseParSiege">Optional: base creature per
        ///   seat.</param>
        public void Preparer(
            IList<string> pseudosParSiege,
            IList<string> creaturesParSiege,
            int siegeDuJoueur,
            int nombreDeSieges,
            double secondesRestantes,
            bool rosterDiffuse,
            IList<string> creaturesAPoserParSiege = null,
            IList<UI2Tenue> tenuesParSiege = null,
            IList<string> creaturesDeBaseParSiege = null)
        {
            // Every list is emptied first, so a null argument means "no data" for this roster
            // rather than keeping the previous roster's values.
            pseudos.Clear();
            creatures.Clear();
            creaturesAPoser.Clear();
            tenues.Clear();
            creaturesDeBase.Clear();

            if (creaturesDeBaseParSiege != null)
            {
                for (int i = 0; i < creaturesDeBaseParSiege.Count; i++)
                {
                    creaturesDeBase.Add(creaturesDeBaseParSiege[i]);
                }
            }

            if (pseudosParSiege != null)
            {
                for (int i = 0; i < pseudosParSiege.Count; i++)
                {
                    pseudos.Add(pseudosParSiege[i]);
                }
            }
            if (creaturesParSiege != null)
            {
                for (int i = 0; i < creaturesParSiege.Count; i++)
                {
                    creatures.Add(creaturesParSiege[i]);
                }
            }
            if (creaturesAPoserParSiege != null)
            {
                for (int i = 0; i < creaturesAPoserParSiege.Count; i++)
                {
                    creaturesAPoser.Add(creaturesAPoserParSiege[i]);
                }
            }
            if (tenuesParSiege != null)
            {
                for (int i = 0; i < tenuesParSiege.Count; i++)
                {
                    tenues.Add(tenuesParSiege[i]);
                }
            }

            siegeLocal = siegeDuJoueur;
            RosterDiffuseRecu = rosterDiffuse;
            // Clamped so a seat index at or beyond six is never treated as displayed, matching the
            // six-seat limit enforced in Poser.
            siegesRendus = Mathf.Clamp(nombreDeSieges, 0, 6);

            reboursArme = secondesRestantes > 0d;
            // The deadline is stored as an absolute realtime value so every later read subtracts
            // from it instead of decrementing per frame. Zero or negative seconds leave the timer
            // unarmed and the pill hidden.
            finRealtime = reboursArme
                ? Time.realtimeSinceStartupAsDouble + secondesRestantes
                : 0d;

            // Repaints at once only when open; a closed screen is painted by Init when it opens.
            if (IsOpen)
            {
                Poser();
            }
        }

        public override bool EstUnEcranDAttente
        {
            get { return true; }
        }

        public override void Init()
        {
            base.Init();
            EteindreLAncienPasser();
            Poser();
            FaireEntrerLesCartes();
        }

        /// <summary>
        /// The old Passer keycap: the screen no longer offers this act, so it is
        /// hidden.
        /// </summary>
        private void EteindreLAncienPasser()
        {
            // Looked up by path on each Init; if absent or already hidden, nothing is changed.
            Transform ancien = transform.Find("Wrapper/KeycapPasser");
            if (ancien != null && ancien.gameObject.activeSelf)
            {
                ancien.gameObject.SetActive(false);
            }
        }

        public override void Cleanup()
        {
            // Both sequences are killed before base cleanup; killing the entrance triggers its
            // OnKill, which resets every stage's scale and hold.
            battement = UI2Motion.Tuer(battement);
            entreeDesVitrines = UI2Motion.Tuer(entreeDesVitrines);
            reboursArme = false;
            finRealtime = 0d;
            base.Cleanup();
        }

        private const float DephasageEntreSieges = 0.173f;

        private Sequence entreeDesVitrines;

        private Sequence battement;

        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            PoserLeRebours();
            SuivreLesRecompensesDesSieges();
        }

        /// <summary>
        /// The reward sheets arrive one seat at a time, so a seat is re-dressed
        /// when its sheet changes reference, which keeps the per-frame cost to a
        /// comparison of references.
        /// </summary>
        private void SuivreLesRecompensesDesSieges()
        {
            if (vignettes == null)
            {
                return;
            }
            for (int i = 0; i < vignettes.Length; i++)
            {
                Vignette vignette = vignettes[i];
                if (vignette == null || vignette.siege < 0 || vignette.siege >= siegesRendus)
                {
                    continue;
                }

                SeatRewardsV29 recompenses = OnlineRecompensesEnPartie.Recompenses(vignette.siege);
                // Reference comparison, not equality: a sheet that arrives as a new object
                // re-dresses the seat even if its contents match, and an unchanged reference costs
                // only this check each frame.
                if (object.ReferenceEquals(recompenses, vignette.recompensesVues))
                {
                    continue;
                }

                if (vignette.carte != null)
                {
                    // PoserLaCarte also stores the current sheet in recompensesVues; the
                    // assignment below keeps it in step when the seat has no card.
                    PoserLaCarte(vignette, true);
                }
                // Recorded before the face is set, so a seat whose stage cannot be built is still
                // not re-checked every frame.
                vignette.recompensesVues = recompenses;
                UI2CreatureStage vitrine = VitrineDe(vignette);
                if (vitrine != null && vitrine.gameObject.activeSelf)
                {
                    vitrine.PoserLeVisage(UI2Visages.DuSiege(vignette.siege));
                }
            }
        }

        public void Poser()
        {
            if (vignettes == null)
            {
                return;
            }

            for (int i = 0; i < vignettes.Length; i++)
            {
                Vignette v = vignettes[i];
                // Seat indices outside 0..5 are ignored entirely, so such a vignette is neither
                // shown nor hidden here.
                if (v == null || v.siege < 0 || v.siege >= 6)
                {
                    continue;
                }

                bool rendu = v.siege < siegesRendus;

                // A cell beyond the displayed seats is hidden.  The cell is the
                // parent of the pseudo.
                if (v.cocheLocale != null && v.pseudo != null)
                {
                    GameObject cell = v.pseudo.transform.parent != null
                        ? v.pseudo.transform.parent.gameObject
                        : null;
                    if (cell != null && cell.activeSelf != rendu)
                    {
                        cell.SetActive(rendu);
                    }
                }
                if (v.pseudo != null)
                {
                    v.pseudo.text = rendu ? PseudoDuSiege(v.siege) : string.Empty;
                }
                if (v.marqueDuJoueurLocal != null)
                {
                    v.marqueDuJoueurLocal.enabled = rendu && v.siege == siegeLocal;
                }
                if (v.cocheLocale != null)
                {
                    bool locale = rendu && v.siege == siegeLocal;
                    if (v.cocheLocale.activeSelf != locale)
                    {
                        v.cocheLocale.SetActive(locale);
                    }
                }
                if (v.portrait != null)
                {
                    v.portrait.enabled = rendu;
                }
                // Stage before label: the label is read from the identifier the stage has actually
                // posed.
                PoserLaVitrine(v, rendu);
                PoserLEtiquetteDeCreature(v, rendu);
                PoserLaCarte(v, rendu);
            }

            PoserLeRebours();
            PoserLeContexte();

            // Runs after all texts are written, so the floor applies to their final content.
            UI2VarianteCompacte.PlancherDesTextes(this);
        }

        /// <summary>
        /// The player card of a displayed seat: its colours, its pseudo and a
        /// phase offset per seat.
        /// </summary>
        private void PoserLaCarte(Vignette vignette, bool rendu)
        {
            if (vignette.carte == null || !rendu)
            {
                return;
            }
            // Stored here as well, so a full repaint also stops the per-frame watcher from
            // repainting the same card on the next Update.
            vignette.recompensesVues = OnlineRecompensesEnPartie.Recompenses(vignette.siege);
            vignette.carte.Poser(
                UI2CartesDeJoueurs.DuSiege(vignette.siege, vignette.siege == siegeLocal),
                PseudoDuSiege(vignette.siege),
                vignette.siege * DephasageEntreSieges,
                false);
        }

        /// <summary>
        /// The cards enter one after the other the moment the room opens.
        /// </summary>
        private void FaireEntrerLesCartes()
        {
            entreeDesVitrines = UI2Motion.Tuer(entreeDesVitrines);
            if (vignettes == null)
            {
                return;
            }
            // A seat with no card to move is skipped without advancing the
            // cascade.
            int rang = 0;
            for (int i = 0; i < vignettes.Length; i++)
            {
                Vignette vignette = vignettes[i];
                // Only seats below the displayed count animate; the rank counts animated seats
                // only, so cards keep a steady 0.08 s spacing with no gaps for skipped seats.
                if (vignette == null || vignette.carte == null || vignette.siege >= siegesRendus)
                {
                    continue;
                }
                vignette.carte.Entrer(rang * 0.08f);
                FaireEntrerLaVitrine(vignette, rang);
                rang++;
            }
        }

        /// <summary>
        /// The creature stage of the seat zooms in a beat after its card.
        /// </summary>
        private void FaireEntrerLaVitrine(Vignette vignette, int rang)
        {
            Transform cible = vignette.vitrine != null ? vignette.vitrine.transform : null;
            if (cible == null)
            {
                return;
            }
            // Reset to full scale first, so every early return below leaves the stage visible at
            // its normal size.
            cible.localScale = Vector3.one;

            UI2CreatureStage stage = vignette.vitrine;
            stage.Retenir(false);

            float duree = UI2Motion.DureeClaire(0.36f);
            float depart = UI2Motion.EchelleClaire(0.72f);
            // No zoom when animation is off or when the start scale is already 1, since the tween
            // would do nothing.
            if (UI2Motion.PoserSansAnimer(duree) || Mathf.Approximately(depart, 1f))
            {
                return;
            }

            if (entreeDesVitrines == null)
            {
                entreeDesVitrines = UI2Motion.Sequence(gameObject);
            }
            // The stage is held while the cascade owns its scale.
            stage.Retenir(true);
            cible.localScale = Vector3.one * depart;
            float debut = UI2Motion.RetardDeCascade(rang) + 0.11f;
            Transform cibleLocale = cible;
            entreeDesVitrines.InsertCallback(debut, () =>
            {
                if (cibleLocale != null)
                {
                    cibleLocale.localScale = Vector3.one * depart;
                }
                if (stage != null)
                {
                    stage.Retenir(false);
                }
            });
            entreeDesVitrines.Insert(debut,
                cible.DOScale(1f, duree).SetEase(Ease.OutBack));

            // On kill, whether by Cleanup, a new cascade or completion, every stage returns to
            // scale 1 and is released, so an interrupted entrance never leaves a stage shrunk or
            // held.
            entreeDesVitrines.OnKill(() =>
            {
                if (vignettes == null)
                {
                    return;
                }
                for (int i = 0; i < vignettes.Length; i++)
                {
                    if (vignettes[i] != null && vignettes[i].vitrine != null)
                    {
                        vignettes[i].vitrine.transform.localScale = Vector3.one;
                        vignettes[i].vitrine.Retenir(false);
                    }
                }
            });
        }

        /// <summary>
        /// The two chips of the session's context: the Mode and the Map.  Each
        /// chip's column hides when its value is unknown.
        /// </summary>
        private void PoserLeContexte()
        {
            if (chipMode == null && chipCarte == null)
            {
                return;
            }

            string mode;
            string carte;
            UI2TransitionDeManche.ComposerLeContexte(out mode, out carte);
            PoserLeChip(chipMode, mode);
            PoserLeChip(chipCarte, carte);
        }

        private static void PoserLeChip(TextMeshProUGUI texte, string valeur)
        {
            if (texte == null)
            {
                return;
            }
            // An empty value keeps the old text but hides the column, the text's parent or else
            // the text itself.
            bool montrer = !string.IsNullOrEmpty(valeur);
            if (montrer)
            {
                texte.text = valeur;
            }
            GameObject colonne = texte.transform.parent != null
                ? texte.transform.parent.gameObject
                : texte.gameObject;
            if (colonne.activeSelf != montrer)
            {
                colonne.SetActive(montrer);
            }
        }

        /// <summary>
        /// Draws the seat's miniature and its creature stage: the creature to
        /// render, its base creature and its clothing.
        /// </summary>
        private void PoserLaVitrine(Vignette vignette, bool rendu)
        {
            if (vignette.miniature != null)
            {
                UI2AmiLigne.PoserLAvatar(
                    vignette.miniature,
                    null,
                    rendu ? CreatureAPoserDuSiege(vignette.siege) : string.Empty);
            }

            UI2CreatureStage vitrine = VitrineDe(vignette);
            if (vitrine == null)
            {
                return;
            }
            if (!rendu)
            {
                if (vitrine.gameObject.activeSelf)
                {
                    vitrine.gameObject.SetActive(false);
                }
                return;
            }
            if (!vitrine.gameObject.activeSelf)
            {
                vitrine.gameObject.SetActive(true);
            }

            string aPoser = CreatureAPoserDuSiege(vignette.siege);
            // A displayed seat with nothing to pose stays active but empty, so the label beside it
            // falls back to the seat's name.
            if (string.IsNullOrEmpty(aPoser))
            {
                vitrine.Vider();
                return;
            }

            UI2Tenue tenue = TenueDuSiege(vignette.siege);
            vitrine.PoserPourUnSiege(
                aPoser,
                CreatureDeBaseDuSiege(vignette.siege),
                UI2TailleCreature.Carte,
                tenue);
            vitrine.PoserLeVisage(UI2Visages.DuSiege(vignette.siege));
            JournaliserLaPose(vignette, aPoser, tenue);
        }

        /// <summary>
        /// Le journal joint l'identité de vitrine (base + couches) à
        /// PRESENTATION_VIGNETTE_POSEE.
        /// </summary>
        private void JournaliserLaPose(Vignette vignette, string identifiant, UI2Tenue tenue)
        {
            if (!UI2Dev.IsEnabled)
            {
                return;
            }

            string vitrine = ClefsDeLaTenue(tenue);
            string cle = identifiant + "|" + vitrine;
            // Ordinal comparison of creature plus outfit keys: logged only when either changes,
            // and only in dev builds.
            if (string.Equals(vignette.dernierePoseJournalisee, cle, StringComparison.Ordinal))
            {
                return;
            }
            vignette.dernierePoseJournalisee = cle;

            // Once per pose: a pose that does not change announces nothing new.
            Debug.Log("[BBBUI2] PRESENTATION_VIGNETTE_POSEE seat=" + vignette.siege
                + " creature=" + identifiant
                + " tenue=" + vitrine);
        }

        private static string ClefsDeLaTenue(UI2Tenue tenue)
        {
            if (tenue.EstNue)
            {
                return "nue";
            }
            System.Text.StringBuilder clefs = new System.Text.StringBuilder();
            if (tenue.principale != HatType.None)
            {
                clefs.Append(tenue.principale);
            }
            if (tenue.secondaire != HatType.None)
            {
                if (clefs.Length > 0) { clefs.Append('+'); }
                clefs.Append(tenue.secondaire);
            }
            for (int i = 0; i < CosmeticsCatalog.TypesPosables.Length; i++)
            {
                string piece = tenue.PiecePipelineDe(CosmeticsCatalog.TypesPosables[i]);
                if (!string.IsNullOrEmpty(piece))
                {
                    if (clefs.Length > 0) { clefs.Append('+'); }
                    clefs.Append(piece);
                }
            }
            // An outfit that is not nude yet has no named parts still logs as "nue".
            return clefs.Length == 0 ? "nue" : clefs.ToString();
        }

        /// <summary>
        /// The creature to draw for a seat: the compressed wheel position when one
        /// is provided, else the displayed creature.
        /// </summary>
        public string CreatureAPoserDuSiege(int siege)
        {
            // An empty or null entry falls back to the displayed creature, so a partial list
            // overrides only the seats it fills.
            if (siege >= 0 && siege < creaturesAPoser.Count
                && !string.IsNullOrEmpty(creaturesAPoser[siege]))
            {
                return creaturesAPoser[siege];
            }
            return CreatureDuSiege(siege);
        }

        /// <summary>
        /// Creature identifier to draw as a base creature for a seat, or the
        /// empty string when the seat has none.
        /// </summary>
        public string CreatureDeBaseDuSiege(int siege)
        {
            if (siege < 0 || siege >= creaturesDeBase.Count)
            {
                return string.Empty;
            }
            return creaturesDeBase[siege] ?? string.Empty;
        }

        /// <summary>The seat's clothing, or nude when unknown.</summary>
        public UI2Tenue TenueDuSiege(int siege)
        {
            if (siege < 0 || siege >= tenues.Count)
            {
                return UI2Tenue.Nue;
            }
            return tenues[siege];
        }

        /// <summary>
        /// Name of the creature actually on the stage: a generated body is
        /// named by its own name; otherwise the seat's displayed name.
        /// </summary>
        public static string EtiquetteDeLaCreatureAffichee(
            string affichee, string aPoser, string nomDuSiege)
        {
            string visible = affichee ?? string.Empty;
            string reservation = aPoser ?? string.Empty;

            // A generated body on stage is always named by its own name, whatever the seat
            // reserved.
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(visible))
            {
                return NomDUnCorpsGenere(visible);
            }
            // Nothing on stage yet: a generated reservation is named in advance, otherwise the
            // seat's name is used.
            if (visible.Length == 0)
            {
                return UI2PersonnagesRuntime.EstUnPersonnageGenere(reservation)
                    ? NomDUnCorpsGenere(reservation)
                    : (nomDuSiege ?? string.Empty);
            }
            // Something on stage while a generated body is reserved: the stage's catalog name is
            // shown, or its raw identifier when the catalog has none.
            if (UI2PersonnagesRuntime.EstUnPersonnageGenere(reservation))
            {
                string habille = UI2CreatureCatalog.NomAffichable(visible);
                return habille.Length > 0 ? habille : visible;
            }
            return nomDuSiege ?? string.Empty;
        }

        /// <summary>
        /// Surface name of a generated identifier: the studio name when one is
        /// served, else the normalised pack name.
        /// </summary>
        public static string NomDUnCorpsGenere(string identifiant)
        {
            string nom = UI2CreaturesDeStudio.NomServi(identifiant);
            if (!string.IsNullOrEmpty(nom))
            {
                return nom;
            }
            return SeatDisplayName.Normaliser(
                UI2PersonnagesRuntime.NomDuPaquet(identifiant)) ?? string.Empty;
        }

        /// <summary>
        /// Writes the creature label drawn on the seat's vignette.  An empty
        /// label hides the pill around it.
        /// </summary>
        private void PoserLEtiquetteDeCreature(Vignette vignette, bool rendu)
        {
            if (vignette.creature == null)
            {
                return;
            }

            string etiquette = string.Empty;
            if (rendu)
            {
                // Lu sur la scène réellement posée.
                UI2CreatureStage vitrine = vignette.vitrine;
                // An inactive or missing stage counts as nothing posed.
                string affichee = vitrine != null && vitrine.gameObject.activeSelf
                    ? vitrine.IdentifiantPose
                    : string.Empty;
                etiquette = EtiquetteDeLaCreatureAffichee(
                    affichee, CreatureAPoserDuSiege(vignette.siege), CreatureDuSiege(vignette.siege));

                // La miniature suit la même scène.
                if (vignette.miniature != null && !string.IsNullOrEmpty(affichee))
                {
                    UI2AmiLigne.PoserLAvatar(vignette.miniature, null, affichee);
                }
            }

            UI2Handle.PoserLeTexteDAutrui(vignette.creature, etiquette);

            // The pill is hidden only when its own text is empty.
            Transform cellule = vignette.creature.transform.parent;
            if (cellule != null
                && cellule.name == NomDeLaPastilleDeCreature)
            {
                // A hidden seat keeps the pill active with an empty label; only a displayed seat
                // with no label hides it.
                bool visible = !rendu || etiquette.Length > 0;
                if (cellule.gameObject.activeSelf != visible)
                {
                    cellule.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// The label drawn on a seat's vignette.  Empty when the seat has no
        /// vignette or its pill is hidden.
        /// </summary>
        public string EtiquetteDeCreatureAffichee(int siege)
        {
            if (vignettes == null)
            {
                return string.Empty;
            }
            for (int i = 0; i < vignettes.Length; i++)
            {
                Vignette vignette = vignettes[i];
                if (vignette != null && vignette.siege == siege
                    && vignette.creature != null)
                {
                    Transform cellule = vignette.creature.transform.parent;
                    // A hidden pill reports empty even if its text still holds an old label.
                    return cellule != null
                        && cellule.name == NomDeLaPastilleDeCreature
                        && !cellule.gameObject.activeSelf
                        ? string.Empty
                        : vignette.creature.text ?? string.Empty;
                }
            }
            return string.Empty;
        }

        private void RepeindreLesEtiquettesDeCreature()
        {
            if (vignettes == null)
            {
                return;
            }
            for (int i = 0; i < vignettes.Length; i++)
            {
                Vignette vignette = vignettes[i];
                if (vignette != null && vignette.siege >= 0 && vignette.siege < 6)
                {
                    PoserLEtiquetteDeCreature(vignette, vignette.siege < siegesRendus);
                }
            }
        }

        /// <summary>
        /// The seat's creature stage, grafted into the vignette's cell on first
        /// use.  No box, no stage: nothing is invented.
        /// </summary>
        private UI2CreatureStage VitrineDe(Vignette vignette)
        {
            if (vignette.vitrine != null)
            {
                return vignette.vitrine;
            }

            // The graft is attempted once.
            if (vignette.vitrineTentee)
            {
                return null;
            }
            vignette.vitrineTentee = true;

            RectTransform cellule;
            Rect boite;
            if (!TryBoiteDeVitrine(vignette, out cellule, out boite))
            {
                Debug.LogWarning("[BBBUI2] UI2_VITRINE_GABARIT_ABSENT siege=" + vignette.siege
                    + " detail=boite-de-vignette-indeterminable"
                    + " consequence=vignette-sans-creature-3D");
                return null;
            }
            // Checked twice: fenetreDeCarte is set only on success, and failure returns null
            // without registering the event.
            vignette.vitrine = UI2VitrineDeSiege.Greffer(cellule, UI2TailleCreature.Carte, boite, true);
            if (vignette.vitrine != null)
            {
                vignette.vitrine.fenetreDeCarte = cellule;
            }
            if (vignette.vitrine == null)
            {
                return null;
            }
            RangerSousLePortrait(vignette, cellule);

            // The labels follow the pose that is actually on stage.
            UI2CreatureStage greffee = vignette.vitrine;
            // Keyed per seat; removing the handler before adding it keeps a repeated bind from
            // subscribing twice.
            LierEvenement("vitrine-pose-" + vignette.siege.ToString(CultureInfo.InvariantCulture), () =>
            {
                greffee.PoseChangee -= RepeindreLesEtiquettesDeCreature;
                greffee.PoseChangee += RepeindreLesEtiquettesDeCreature;
            }, () =>
            {
                greffee.PoseChangee -= RepeindreLesEtiquettesDeCreature;
            });

            return vignette.vitrine;
        }

        /// <summary>
        /// The box that becomes the stage's window, read off the built layout.
        /// A zone set on the vignette wins over the layout.
        /// </summary>
        private static bool TryBoiteDeVitrine(
            Vignette vignette, out RectTransform cellule, out Rect boite)
        {
            boite = default(Rect);
            cellule = CelluleDe(vignette);
            if (cellule == null)
            {
                return false;
            }
            Rect rect = cellule.rect;
            // A cell of one unit or less is treated as not yet laid out.
            if (rect.height <= 1f || rect.width <= 1f)
            {
                return false;
            }

            // The box grows up from the zone's bottom edge, clamped at the zone's
            // top edge.
            if (vignette.zoneVitrine != null)
            {
                float topZone = BordHaut(cellule, vignette.zoneVitrine, rect.yMax);
                vignette.zoneVitrine.GetWorldCorners(coins);
                float basZone = cellule.InverseTransformPoint(coins[0]).y;
                float h = UI2VitrineDeSiege.HauteurQuiTientAuDessusDe(
                    UI2TailleCreature.Carte, topZone, basZone);
                if (h <= 1f)
                {
                    return false;
                }
                // The box spans the cell's full width and hangs from the zone's top edge, so a
                // shorter allowed height trims from below.
                boite = new Rect(rect.center.x - rect.width * 0.5f, topZone - h, rect.width, h);
                return true;
            }

            // The portrait comes before the texts in the variant's own cell.
            float bordDuHaut = BordHaut(cellule,
                vignette.portrait != null ? vignette.portrait.rectTransform : null,
                rect.yMax);
            float bordDuBas = rect.yMin;
            // The bottom edge is the highest of the cell's bottom and the tops of the two texts,
            // so the stage never overlaps either.
            bordDuBas = Mathf.Max(bordDuBas, BordHaut(
                cellule,
                vignette.pseudo != null ? vignette.pseudo.rectTransform : null,
                rect.yMin));
            bordDuBas = Mathf.Max(bordDuBas, BordHaut(
                cellule,
                vignette.creature != null ? vignette.creature.rectTransform : null,
                rect.yMin));

            // Clear of the texts.
            bordDuBas = Mathf.Min(bordDuHaut, bordDuBas + 10f);
            float hauteur = UI2VitrineDeSiege.HauteurQuiTientAuDessusDe(
                UI2TailleCreature.Carte, bordDuHaut, bordDuBas);
            if (hauteur <= 1f)
            {
                return false;
            }
            boite = new Rect(rect.center.x - rect.width * 0.5f, bordDuHaut - hauteur,
                rect.width, hauteur);
            return true;
        }

        /// <summary>
        /// The vignette's own cell: the parent of its pseudo, or else the
        /// grandparent of its portrait.
        /// </summary>
        private static RectTransform CelluleDe(Vignette vignette)
        {
            if (vignette.pseudo != null)
            {
                RectTransform cellule = vignette.pseudo.rectTransform.parent as RectTransform;
                if (cellule != null)
                {
                    return cellule;
                }
            }
            // Used when there is no pseudo: the portrait sits inside a frame, so the cell is two
            // levels up.
            return vignette.portrait != null && vignette.portrait.rectTransform.parent != null
                ? vignette.portrait.rectTransform.parent.parent as RectTransform
                : null;
        }

        /// <summary>
        /// Height of a non-rotated element's top border, in the frame of
        /// <paramref name="repere"/>.
        /// </summary>
        private static float BordHaut(RectTransform repere, RectTransform cible, float defaut)
        {
            if (repere == null || cible == null)
            {
                return defaut;
            }
            cible.GetWorldCorners(coins);
            // The upper edge of an element without rotation passes through its two
            // upper corners: the higher of the two is that border.
            float coinBas = repere.InverseTransformPoint(coins[1]).y;
            float coinHaut = repere.InverseTransformPoint(coins[2]).y;
            return Mathf.Max(coinBas, coinHaut);
        }

        /// <summary>
        /// Puts the stage right after its zone, or else right after the
        /// portrait's frame, among the cell's children.
        /// </summary>
        private static void RangerSousLePortrait(Vignette vignette, RectTransform cellule)
        {
            if (vignette.vitrine != null && vignette.zoneVitrine != null
                && vignette.zoneVitrine.parent == cellule)
            {
                // Placed just after the zone so the stage draws above it but under the cell's
                // later children.
                vignette.vitrine.transform.SetSiblingIndex(
                    vignette.zoneVitrine.GetSiblingIndex() + 1);
                return;
            }

            if (vignette.vitrine == null || vignette.portrait == null)
            {
                return;
            }
            Transform frere = vignette.portrait.rectTransform.parent;
            if (frere == null || frere.parent != cellule)
            {
                return;
            }
            vignette.vitrine.transform.SetSiblingIndex(frere.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// The countdown is discrete: the label only changes when the displayed
        /// second does, and the pill pulses on each tick.
        /// </summary>
        private int secondeMontree = int.MinValue;

        private void PoserLeRebours()
        {
            if (rebours == null)
            {
                return;
            }

            // -1 stands for an unarmed timer, distinct from a legitimate 0 shown when the deadline
            // has passed; both differ from the int.MinValue sentinel, so the first call always
            // paints.
            int secondes = reboursArme ? SecondesRestantes : -1;
            if (secondes == secondeMontree)
            {
                return;
            }
            // No pulse on the first paint after opening (secondeMontree still at its sentinel) and
            // none when the timer goes unarmed (-1), so only a real tick from one displayed second
            // to the next pulses.
            bool battement = secondeMontree != int.MinValue && secondes >= 0;
            secondeMontree = secondes;
            rebours.text = secondes < 0
                ? string.Empty
                : secondes.ToString("D2", CultureInfo.InvariantCulture);

            if (reboursPilule != null)
            {
                bool actif = secondes >= 0;
                if (reboursPilule.gameObject.activeSelf != actif)
                {
                    reboursPilule.gameObject.SetActive(actif);
                }
                if (battement)
                {
                    Battre();
                }
            }
        }

        private void Battre()
        {
            // The previous pulse is killed and the scale reset before deciding whether to animate,
            // so a skipped pulse never leaves the pill stuck at 1.08.
            battement = UI2Motion.Tuer(battement);
            reboursPilule.localScale = Vector3.one;
            // The pulse plays only in the nominal motion regime; any other regime or a
            // no-animation request keeps the pill still at scale 1.
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet
                || UI2Motion.PoserSansAnimer(0.18f))
            {
                return;
            }

            reboursPilule.localScale = Vector3.one * 1.08f;
            battement = UI2Motion.Sequence(gameObject);
            battement.Append(reboursPilule
                .DOScale(1f, 0.18f)
                .SetEase(Ease.OutBack));
        }

        public string PseudoDuSiege(int siege)
        {
            if (siege >= 0 && siege < pseudos.Count && !string.IsNullOrEmpty(pseudos[siege]))
            {
                return Ellipser(pseudos[siege]);
            }
            // Seats are shown 1-based: seat 0 falls back to "JOUEUR 1".
            return RepliPseudo + (siege + 1).ToString(CultureInfo.InvariantCulture);
        }

        public string CreatureDuSiege(int siege)
        {
            // A null entry reads as empty; unlike the pseudo, no fallback name is made.
            return (siege >= 0 && siege < creatures.Count && creatures[siege] != null)
                ? creatures[siege]
                : string.Empty;
        }

        /// <summary>
        /// Fewer than 24 code points: shown whole.  Otherwise the first 23
        /// code points + "…".  The cut never falls inside a surrogate pair.
        /// </summary>
        public static string Ellipser(string pseudo)
        {
            if (string.IsNullOrEmpty(pseudo))
            {
                return string.Empty;
            }
            // With 24 or more code points the first 23 are kept and the ellipsis brings the result
            // to 24, so a shown name never exceeds 24 code points. A 23-point name is returned
            // unchanged.
            if (MatchmadeRoster.CountCodePoints(pseudo) < 24)
            {
                return pseudo;
            }
            int coupure = IndexApresPointsDeCode(pseudo, 23);
            return pseudo.Substring(0, coupure) + Ellipse;
        }

        /// <returns>Index, in code UNITS, of the boundary following the
        /// first <paramref name="pointsDeCode"/> code points.</returns>
        private static int IndexApresPointsDeCode(string valeur, int pointsDeCode)
        {
            // Walks code units but counts code points: a well-formed surrogate pair advances i
            // twice and counts once, so the returned index never splits a pair. A lone surrogate
            // counts as one point on its own.
            int points = 0;
            for (int i = 0; i < valeur.Length; i++)
            {
                if (points == pointsDeCode)
                {
                    return i;
                }
                points++;
                if (char.IsHighSurrogate(valeur[i]) && i + 1 < valeur.Length
                    && char.IsLowSurrogate(valeur[i + 1]))
                {
                    i++;
                }
            }
            // Reached when the string holds exactly pointsDeCode code points or fewer, so the
            // whole string is kept.
            return valeur.Length;
        }
    }
}
