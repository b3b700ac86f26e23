/*
 * Refreshes the top of the showcase screen from shared game state: the featured creature, the
 * profile plaque with its XP bar, the active mode card, the coin pill and the badge counts on
 * sections, friends and mail. Poser is the single entry point and runs every step in a fixed
 * order, after the optional phone frame. LaCreatureAChange compares the name, outfit and tint
 * recorded by the last creature pose against current values, so callers can tell whether a new
 * pose is needed. The file also declares the squad, seat and welcome-offer types, and term tables
 * that line up by index with those types and with the mode list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Twelve region names, in the order exposed to callers; readonly fixes only the array
        /// reference, not its entries.
        /// </summary>
        public static readonly string[] OrdreDesRegions = new string[]
        {
            "Action", "Annonce", "Mode", "Creature", "Escouade",
            "Navigation", "Passe", "Atelier", "Accueil", "Defis", "Coins",
            "Amis"
        };

        /// <summary>
        /// Static, so one value is shared by every instance of the screen; it starts at -1, which
        /// is outside any array index.
        /// </summary>
        private static int derniereSection = -1;

        public string DernierToastDuMode { get; private set; } = string.Empty;

        public string DerniereDestinationDeLAtelier { get; private set; } = string.Empty;

        [NonSerialized]
        UI2Annonce.Origine origineDeLAnnonceMontree = (UI2Annonce.Origine)(-1);

        [NonSerialized]
        readonly List<UI2EntreeVivante> entreesVivantes = new List<UI2EntreeVivante>(4);

        [NonSerialized]
        readonly List<UI2Amis.Ami> amisEnLigne = new List<UI2Amis.Ami>(8);

        public float maCouronneJour = 11f;

        [NonSerialized]
        int signatureDesCiblesDeLEscouade = -1;

        [NonSerialized]
        public int appareilForce = -1;

        private bool coutureAFaire = true;

        int revisionSocialeLue = -1;
        [NonSerialized]
        float largeurDuPseudoDAuthoring = -1f;
        int appareilPose = -1;
        readonly List<RectTransform> obstaclesDesInfobulles = new List<RectTransform>();

        public float feuilleDEscouadeJour = 12f;

        [NonSerialized]
        readonly UI2Escouade.Membre[] membresDesSieges = new UI2Escouade.Membre[2];
        [NonSerialized]
        readonly UI2Escouade.Membre[] invitesDesSieges = new UI2Escouade.Membre[2];
        [NonSerialized]
        int tempsAffiche = -1;
        [NonSerialized]
        int decompteAffiche = -1;
        [NonSerialized]
        int acceptationsAffichees = -1;
        [NonSerialized]
        int accepteAffiche = -1;
        /// <summary>
        /// Starts at int.MinValue instead of the -1 used by the neighbouring counters, so -1 can be
        /// a real value here.
        /// </summary>
        [NonSerialized]
        int essaiAffiche = int.MinValue;
        [NonSerialized]
        string dernierRefusDeSuiviAnnonce = string.Empty;
        [Header("Le haut")]
        public UI2ButtonStyle[] onglets = new UI2ButtonStyle[0];
        public GameObject[] pastillesDesSections = new GameObject[0];
        public TextMeshProUGUI[] pastillesDesSectionsTexte = new TextMeshProUGUI[0];
        public UI2ButtonStyle[] rondsDeLArc = new UI2ButtonStyle[0];
        public GameObject[] touchesDuClavier = new GameObject[0];
        public GameObject[] glyphesDeLaManette = new GameObject[0];

        public float rayonDeLaCarte = 48f;
        public Color plaquePortraitTeinteRepli = Color.white;
        public Sprite[] gemmesDesPaliers = new Sprite[0];
        public Sprite[] emblemesDesModes = new Sprite[0];
        public Sprite[] gemmesDeLaCarteDuMode = new Sprite[0];

        public CanvasGroup[] piecesCouvrables = new CanvasGroup[0];
        public CanvasGroup[] piecesAppariees = new CanvasGroup[0];
        readonly List<CanvasGroup> piecesEffacees = new List<CanvasGroup>();

        readonly List<UI2CreatureStage> scenesRetenues = new List<UI2CreatureStage>();

        /// <summary>
        /// Reusable buffer of four corners, the size RectTransform.GetWorldCorners requires.
        /// </summary>
        readonly Vector3[] coinsMonde = new Vector3[4];

        /// <summary>
        /// Any ordinal name difference counts as a change, including null against empty. When the
        /// name is unchanged and empty, nothing else is compared. Otherwise the outfit and the tint
        /// are recomputed and compared; object.Equals copes with a null recorded tint.
        /// </summary>
        private bool LaCreatureAChange()
        {
            string nom = UI2Stubs.CreatureNom;
            if (!string.Equals(creaturePosee, nom, StringComparison.Ordinal))
            {
                return true;
            }
            if (string.IsNullOrEmpty(nom))
            {
                return false;
            }
            return !tenuePosee.Equals(UI2Tenue.De(nom)) ||
                   !object.Equals(teintePosee, UI2Cosmetiques.CouleurDeTeinte(nom));
        }

        /// <summary>
        /// The bool arguments are passed as they stand; the steps run in this fixed order, and the
        /// mode, coin and badge steps read only global state.
        /// </summary>
        public void Poser()
        {
            if (cadreDuTelephone != null)
            {
                cadreDuTelephone.Poser();
            }
            PoserLaCreature();
            PoserLaPlaque();
            PoserLeMode();
            PoserLesPieces();
            PoserLesPastilles();
            PoserLesInfobulles();
            PoserLEcrinRiche();
            PoserLaPlace(true);
            PoserLEscouadeALOuverture();
            PoserLaPorteDeLAtelier();
            PoserLAnnonce();
            PoserLAccueil(false);
        }

        /// <summary>
        /// With no featured stage the method returns before recording the name, so
        /// LaCreatureAChange keeps reporting a change until a stage exists.
        /// </summary>
        private void PoserLaCreature()
        {
            if (vedette == null)
            {
                return;
            }
            string nom = UI2Stubs.CreatureNom;
            creaturePosee = nom;
            // An empty name clears the recorded outfit and tint and empties the stage; the pose
            // counter then stays unchanged.
            if (string.IsNullOrEmpty(nom))
            {
                tenuePosee = default(UI2Tenue);
                teintePosee = null;
                vedette.Vider();
                return;
            }
            tenuePosee = UI2Tenue.De(nom);
            teintePosee = UI2Cosmetiques.CouleurDeTeinte(nom);
            // Counts only real poses, never clears.
            PosesDeLaVedette++;
            vedette.PoserPourUnSiege(nom, UI2Cosmetiques.CreatureDeBasePour(nom),
                UI2TailleCreature.Vedette, tenuePosee);
            vedette.AppliquerTeinte(teintePosee);
            vedette.SuivreLeVisageDuCompte();
        }

        private void PoserLaPlaque()
        {
            UI2Portrait.Poser(plaquePortrait, UI2Stubs.CreatureNom, plaquePortraitRepli,
                plaquePortraitTeinteRepli, null);
            if (plaquePseudo != null)
            {
                // Rich text must be on because PseudoComplet can return a color tag.
                plaquePseudo.richText = true;
                plaquePseudo.text = PseudoComplet();
            }
            // One data key drives both the visibility check and the marker shown when the data is
            // hidden.
            string donnee = "progression";
            bool affichable = UI2EtatVisible.DonneeAffichable(donnee);
            if (plaqueNiveau != null)
            {
                // The label's current text is passed as the fallback format.
                plaqueNiveau.text = UI2Strings.Format(TermeNiveau, UI2Strings.CurrentLanguageCode(),
                    plaqueNiveau.text, UI2EtatVisible.Nombre(donnee, UI2Stubs.Rang));
            }
            if (plaqueXp != null)
            {
                // When progression is hidden, the marker replaces both numbers, for example "1,250
                // / 2,000".
                plaqueXp.text = affichable
                    ? UI2HubScreen.Nombre(UI2Stubs.XpCourant) + " / " + UI2HubScreen.Nombre(UI2Stubs.XpPalier)
                    : UI2EtatVisible.MarqueDe(donnee);
            }
            if (plaqueJauge != null)
            {
                // Fill ratio: 250 XP of 1000 gives 0.25, and values above the tier cap are clamped
                // to 1. A tier value of 0 or hidden data gives 0, which also avoids dividing by
                // zero.
                float remplissage = affichable && UI2Stubs.XpPalier > 0
                    ? Mathf.Clamp01((float)UI2Stubs.XpCourant / UI2Stubs.XpPalier)
                    : 0f;
                // The bar stretches from the left edge to the fill fraction; zero offsets make its
                // width follow the anchors exactly.
                plaqueJauge.anchorMin = Vector2.zero;
                plaqueJauge.anchorMax = new Vector2(remplissage, 1f);
                plaqueJauge.offsetMin = plaqueJauge.offsetMax = Vector2.zero;
                // An empty bar is hidden rather than drawn at zero width.
                plaqueJauge.gameObject.SetActive(remplissage > 0f);
            }
            MettreEnPageMaCouronne();
            if (plaquePastilleSucces != null)
            {
                int succes = UI2PageDuProfil.SuccesAReclamer;
                UI2Pastille.Poser(plaquePastilleSucces, succes, "ecrin-plaque-succes", false);
                if (plaquePastilleSuccesTexte != null)
                {
                    plaquePastilleSuccesTexte.text = Chiffre(succes);
                }
            }
        }

        /// <summary>
        /// Without a handle, or when the handle can't be split, only the neutralised display name
        /// is returned. Otherwise the result looks like
        /// "nom&lt;color=#RRGGBB&gt;#tag&lt;/color&gt;", using the theme's tag color.
        /// </summary>
        private static string PseudoComplet()
        {
            string pseudo = UI2EtatVisible.Texte("account", UI2Stubs.Pseudo);
            string handle = UI2MonIdentifiant.Handle;
            string nom, tag;
            if (string.IsNullOrEmpty(handle) || !UI2Handle.TryDecouper(handle, out nom, out tag))
            {
                return UI2Handle.Neutraliser(pseudo);
            }
            return UI2Handle.Neutraliser(nom) + "<color=#" +
                   ColorUtility.ToHtmlStringRGB(UI2Clair.Ecrin.TagDuPseudo) + ">#" + tag + "</color>";
        }

        /// <summary>
        /// An active mode missing from the mode list falls back to index 0 and the first mode.
        /// </summary>
        private void PoserLeMode()
        {
            string mode = UI2Matchmaking.ModeActif;
            int index = Array.IndexOf(UI2ModesScreen.Modes, mode);
            if (index < 0)
            {
                index = 0;
                mode = UI2ModesScreen.Modes[0];
            }
            string langue = UI2Strings.CurrentLanguageCode();
            // The ranked look needs both the ranked family and a casual queue for this mode.
            bool classe = UI2FeuilleDesModes.FamilleCouranteClassee && UI2ModesScreen.EstFileCasual(mode);
            string palier = classe ? UI2FeuilleDesModes.NomDuPalierServi(mode, langue) : string.Empty;
            Sprite gemme = classe ? GemmeDuPalierServi(mode) : null;
            // The term tables hold four entries, so indices past them leave the label text
            // untouched.
            if (carteNom != null && index < TermesDesNomsDesModes.Length)
            {
                carteNom.text = UI2Strings.Resolve(TermesDesNomsDesModes[index], langue, carteNom.text);
            }
            if (carteLigne != null && index < TermesDesLignesDesModes.Length)
            {
                // Outside ranked, the mode's own line term is used. In ranked, "Ranked · {tier}"
                // is shown when a tier name exists, and the generic ranked term otherwise.
                if (!classe)
                {
                    carteLigne.text = UI2Strings.Resolve(TermesDesLignesDesModes[index], langue, carteLigne.text);
                }
                else if (palier.Length > 0)
                {
                    carteLigne.text = UI2Strings.Format("ui2_ecrin_mode_classe_palier", langue,
                        "Ranked · {0}", palier);
                }
                else
                {
                    carteLigne.text = UI2Strings.Resolve("ui2_ecrin_mode_classe", langue, carteLigne.text);
                }
            }
            // The emblem changes only when the mode has its own emblem; a tier gem then takes
            // precedence over it.
            if (carteEmbleme != null && emblemesDesModes != null && index < emblemesDesModes.Length &&
                emblemesDesModes[index] != null)
            {
                carteEmbleme.sprite = gemme != null ? gemme : emblemesDesModes[index];
            }
            if (carteDisque != null)
            {
                carteDisque.color = classe ? UI2Clair.Ecrin.DisqueDuModeClasse : DisqueDuMode(mode);
            }
        }

        /// <summary>
        /// Returns null unless a season can be read, it is current and its mode equals the key.
        /// </summary>
        private Sprite GemmeDuPalierServi(string cle)
        {
            UI2SaisonClassee.Donnees saison;
            if (!UI2SaisonClassee.TryLire(out saison) || !saison.aUneSaisonCourante ||
                !string.Equals(saison.mode, cle, StringComparison.Ordinal))
            {
                return null;
            }
            int palier = UI2LeaderboardRow.PalierDeLaCleServeur(saison.rangCourant);
            // The mode-card gem set is used when it is non-empty; otherwise the general tier gems
            // are used.
            Sprite[] gemmes = gemmesDeLaCarteDuMode != null && gemmesDeLaCarteDuMode.Length != 0
                ? gemmesDeLaCarteDuMode
                : gemmesDesPaliers;
            // A negative tier or one beyond the chosen array yields no gem, and the caller keeps
            // the mode emblem.
            if (palier < 0 || gemmes == null || palier >= gemmes.Length)
            {
                return null;
            }
            return gemmes[palier];
        }

        /// <summary>
        /// Any key other than the three listed, null included, gets the free-for-all color.
        /// </summary>
        public static Color DisqueDuMode(string cle)
        {
            switch (cle)
            {
                case "duos":
                    return UI2Clair.Ecrin.DisqueDuModeDuos;
                case "trios":
                    return UI2Clair.Ecrin.DisqueDuModeTrios;
                case "custom":
                    return UI2Clair.Ecrin.DisqueDuModePersonnalise;
                default:
                    return UI2Clair.Ecrin.DisqueDuModeChacunPourSoi;
            }
        }

        /// <summary>
        /// Without a text label nothing happens, and the balance counter is not created either.
        /// </summary>
        private void PoserLesPieces()
        {
            if (piecesTexte == null)
            {
                return;
            }
            if (compteurDesPieces == null)
            {
                // Created lazily, once, then reused on every refresh.
                compteurDesPieces = new UI2CompteurDeSolde(UI2Monnaie.Or);
            }
            string donnee = "wallet";
            string affiche = UI2EtatVisible.DonneeAffichable(donnee)
                ? UI2HubScreen.Nombre(UI2Stubs.Or)
                : UI2EtatVisible.MarqueDe(donnee);
            compteurDesPieces.Poser(piecesTexte, UI2Stubs.Or, affiche);
            RectTransform pastille = boutonPieces != null ? (RectTransform)boutonPieces.transform : null;
            if (pastille != null && piecesRetrait > 0f)
            {
                // The width is the inset plus the text's preferred width, rounded up: an inset of
                // 40 and text 57.3 wide give 98.
                float largeur = Mathf.Ceil(piecesRetrait + piecesTexte.GetPreferredValues(affiche).x);
                LayoutElement element = pastille.GetComponent<LayoutElement>();
                // A 0.5 tolerance skips rewriting sizes and rebuilding the layout when the width
                // has barely moved.
                if (Mathf.Abs(pastille.sizeDelta.x - largeur) > 0.5f ||
                    (element != null && Mathf.Abs(element.preferredWidth - largeur) > 0.5f))
                {
                    pastille.sizeDelta = new Vector2(largeur, pastille.sizeDelta.y);
                    if (element != null)
                    {
                        element.minWidth = element.preferredWidth = largeur;
                    }
                    RectTransform parent = pastille.parent as RectTransform;
                    if (parent != null)
                    {
                        LayoutRebuilder.MarkLayoutForRebuild(parent);
                    }
                }
                // This runs even when no resize happened, so the envelope follows the pill's
                // current position.
                TenirLEnveloppeAuBordDesPieces(pastille, largeur);
            }
        }

        /// <summary>
        /// The pill's left edge is x − width × pivot.x: at x −100, width 98 and pivot 0.5 it is
        /// −149. The envelope keeps its profile centre unless the pill's left edge, minus the gap,
        /// would reach it; then it is pushed left.
        /// </summary>
        private void TenirLEnveloppeAuBordDesPieces(RectTransform pastille, float largeur)
        {
            if (cadreDuTelephone == null || boutonCourrier == null || pastille == null)
            {
                return;
            }
            RectTransform courrier = (RectTransform)boutonCourrier.transform;
            UI2Clair.Ecrin.Profil profil = UI2Clair.Ecrin.Telephone;
            float bordGauche = pastille.anchoredPosition.x - largeur * pastille.pivot.x;
            float x = Mathf.Min(profil.courrierCentre.x,
                bordGauche - profil.courrierJour - courrier.sizeDelta.x * (1f - courrier.pivot.x));
            if (Mathf.Abs(courrier.anchoredPosition.x - x) > 0.01f)
            {
                courrier.anchoredPosition = new Vector2(x, courrier.anchoredPosition.y);
            }
        }

        private void PoserLesPastilles()
        {
            // Badges and their labels come from separate arrays that may be shorter than the
            // section table; a missing badge skips that section.
            for (int i = 0; i < UI2TableDesSections.Sections.Length; i++)
            {
                GameObject pastille = pastillesDesSections != null && i < pastillesDesSections.Length
                    ? pastillesDesSections[i]
                    : null;
                if (pastille == null)
                {
                    continue;
                }
                int compte = CompteDe(UI2TableDesSections.Sections[i].pastille);
                UI2Pastille.Poser(pastille, compte,
                    "ecrin-" + UI2TableDesSections.Sections[i].section.ToString(), false);
                TextMeshProUGUI texte = pastillesDesSectionsTexte != null && i < pastillesDesSectionsTexte.Length
                    ? pastillesDesSectionsTexte[i]
                    : null;
                if (texte != null)
                {
                    texte.text = Chiffre(compte);
                }
            }
            // The social count is computed at the current real-time timestamp.
            int compteSocial = UI2FileDesDemandes.CompteurSocial(Time.realtimeSinceStartupAsDouble);
            UI2Pastille.Poser(pastilleAmis, compteSocial, "ecrin-amis", false);
            if (pastilleAmisTexte != null)
            {
                pastilleAmisTexte.text = Chiffre(compteSocial);
            }
            int courrier = UI2Social.CourrierAConsulter;
            UI2Pastille.Poser(pastilleCourrier, courrier, "ecrin-courrier", false);
            if (pastilleCourrierTexte != null)
            {
                pastilleCourrierTexte.text = Chiffre(courrier);
            }
        }

        /// <summary>
        /// Sources other than the two listed always count 0, which Chiffre turns into empty text.
        /// </summary>
        public static int CompteDe(UI2TableDesSections.Pastille source)
        {
            switch (source)
            {
                case UI2TableDesSections.Pastille.PaliersDuPasse:
                    return UI2Progression.RecompensesDePasseReclamables;
                case UI2TableDesSections.Pastille.DefisNonVus:
                    return UI2DefisVus.FinisNonVus;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Zero or negative gives an empty string, 1 to 9 gives the digit, and 10 or more gives
        /// "9+".
        /// </summary>
        public static string Chiffre(int compte)
        {
            if (compte <= 0)
            {
                return string.Empty;
            }
            if (compte <= 9)
            {
                return compte.ToString();
            }
            return "9+";
        }

        public enum ActionDEscouade
        {
            Profil = 0,
            NommerMeneur = 1,
            Expulser = 2,
            Quitter = 3
        }

        /// <summary>
        /// The four entries line up with TermesDesLignesDEscouade and ReplisDesLignesDEscouade:
        /// index 0 is Profil, "ui2_social_profil" and "PROFILE".
        /// </summary>
        public static readonly ActionDEscouade[] ActionsDesLignes = new[]
        {
            ActionDEscouade.Profil,
            ActionDEscouade.NommerMeneur,
            ActionDEscouade.Expulser,
            ActionDEscouade.Quitter
        };

        public enum EtatDeLaPlace
        {
            Jouer = 0,
            Recherche = 1,
            PartieTrouvee = 2,
            Membre = 3,
            Injoignable = 4,
            HorsLigne = 5
        }

        /// <summary>
        /// One squad seat: its occupant kind, the member and any outgoing invitation.
        /// </summary>
        public struct Siege
        {
            public UI2SiegeDEscouade.Occupant occupant;
            public UI2Escouade.Membre membre;
            public UI2Escouade.InvitationSortante invitation;
        }

        /// <summary>
        /// Aucune is 0, so a default value of this enum means no offer.
        /// </summary>
        public enum OffreDAccueil
        {
            Aucune = 0,
            Reprendre = 1,
            Jeton = 2,
            PourBienCommencer = 3
        }

        public static readonly string[] TermesDesLignesDEscouade = new[]
        {
            "ui2_social_profil", "ui2_party_nommer_meneur",
            "ui2_party_expulser", "ui2_party_quitter"
        };

        /// <summary>
        /// Indexed by a mode's position in UI2ModesScreen.Modes; PoserLeMode checks the index
        /// against the length first.
        /// </summary>
        static readonly string[] TermesDesNomsDesModes =
        {
            "ui2_ecrin_mode_ffa_nom", "ui2_ecrin_mode_duos_nom",
            "ui2_ecrin_mode_trios_nom", "ui2_ecrin_mode_custom_nom"
        };

        /// <summary>
        /// Same index as the name terms, used for the card's line outside ranked mode.
        /// </summary>
        static readonly string[] TermesDesLignesDesModes =
        {
            "ui2_ecrin_mode_ffa_ligne", "ui2_ecrin_mode_duos_ligne",
            "ui2_ecrin_mode_trios_ligne", "ui2_ecrin_mode_custom_ligne"
        };

        static readonly string[] ReplisDesLignesDEscouade =
        {
            "PROFILE", "MAKE LEADER", "REMOVE", "LEAVE SQUAD"
        };
    }
}
