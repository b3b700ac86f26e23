/*
 * Drives the home screen's welcome offer and its announcement banner. OffreDuJeu gathers three
 * flags, either from offrePourLesBancs or from matchmaking, creation and first-minutes state, and
 * ResoudreLOffre picks a single offer by priority. PoserLAccueil applies that offer: it shows or
 * hides the welcome card and chip, fills in their texts and places the card under the workshop
 * door with PlacerLaCarteDAccueil. A token request is only flagged at that point, and
 * OffrirLeJetonSiDemande opens it later, once the screen is on top with no sheet open.
 * PoserLAnnonce copies UI2Annonce.Courant into the banner, chip, icon and any open announcement
 * sheet. Every real change of size, position or visibility raises coutureAFaire.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// L'écran d'accueil sur clair — la porte du jeu sur Ecrin (le menu principal vivant).
    /// </summary>
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        [Header("L'accueil (A0)")]
        public RectTransform carteDAccueil;
        public UI2ButtonStyle puceDAccueil;
        public UI2FeuilleDeLEcrin feuilleDAccueil;
        public TextMeshProUGUI accueilTitre;
        public TextMeshProUGUI accueilCadre;
        public UI2ButtonStyle accueilDecouvrir;
        public UI2ButtonStyle accueilPlusTard;
        /// <summary>
        /// Fixed part of the welcome card's height; the measured text heights are added to it, and
        /// PlacerLaCarteDAccueil does nothing while this is zero or negative.
        /// </summary>
        public float accueilHauteurSansCadre;
        public float accueilJourSousLeTitre;
        /// <summary>
        /// When set, OffreDuJeu derives all three of its flags from this value instead of the live
        /// game state, and PoserLAccueil never raises jetonAOffrir.
        /// </summary>
        [NonSerialized] public OffreDAccueil? offrePourLesBancs;
        /// <summary>
        /// Raised by PoserLAccueil(true) during play and consumed once by OffrirLeJetonSiDemande.
        /// </summary>
        [NonSerialized] private bool jetonAOffrir;

        /// <summary>Ouvre le jeton demandé quand l'écran est au sommet de la pile, sans feuille ouverte.</summary>
        void OffrirLeJetonSiDemande()
        {
            // Returns without clearing the request, so the token stays pending until a later call
            // finds the screen on top of the stack with no sheet open.
            if (!jetonAOffrir || FeuilleOuverte || !EstAuSommetDeLaPile) return;
            // Cleared before the offer is checked, so the request is used once even when the offer
            // is no longer Jeton by the time it is honoured.
            jetonAOffrir = false;
            // The offer is resolved again at this moment, so a game to resume or a screen that is
            // no longer at rest keeps the token screen closed.
            if (OffreDuJeu() == OffreDAccueil.Jeton) UI2OnboardingJetonScreen.Ouvrir();
        }

        [Header("La rangée du haut du téléphone (QA0-2)")]
        public Vector2 rondsDuHautPremier;
        /// <summary>
        /// Horizontal step between top-row chips; zero or negative turns off PoserLesRondsDuHaut
        /// entirely.
        /// </summary>
        public float rondsDuHautPas;

        [Header("L'annonce (A0)")]
        public RectTransform bandeauDAnnonce;
        public TextMeshProUGUI annonceTexte;
        public Image annonceIcone;
        public Sprite annonceIconeInfo;
        public Sprite annonceIconeAvertissement;
        public float annonceLargeurMax;
        public float annonceRetrait;
        public float annonceMargeVerticale;
        public UI2ButtonStyle puceDAnnonce;
        public UI2FeuilleDeLEcrin feuilleDAnnonce;
        public UI2ButtonStyle annonceLireLaSuite;
        public float annonceDeuxLignes;
        public float annonceJourAvantLaSuite;
        /// <summary>
        /// Last severity and message copied by PoserLAnnonce, taken whether the banner ends up
        /// shown or not; they start as Avertissement and an empty string.
        /// </summary>
        [NonSerialized] private UI2Annonce.Severite severiteDeLAnnonceMontree = UI2Annonce.Severite.Avertissement;
        [NonSerialized] private string messageDeLAnnonceMontre = "";

        [Header("La porte de l'Atelier (A0)")]
        public UI2PorteDeCreatures porteAtelier;
        public TextMeshProUGUI porteAtelierPhrase;
        public GameObject porteAtelierPastille;
        public float porteAtelierHauteurCourte;
        public float porteAtelierMargeSousLaPhrase;

        [NonSerialized] public UI2PorteDeCreatures.EtatDePorte? etatDeLAtelierPourLesBancs;
        [NonSerialized] public UI2PuceDAtelier.Resume? resumeDeLAtelierPourLesBancs;

        /// <summary>
        /// Vertical gap left between the bottom of the workshop door and the top of the welcome
        /// card.
        /// </summary>
        const float JourSousLePasse = 24f;

        public const string TermeTuileAjouter =   "ui2_ecrin_tuile_amis_ajouter";
        public const string TermeColonneCreationPrete = "ui2_ecrin_colonne_creation_prete";
        public const string TermeColonneObjetsUn = "ui2_ecrin_colonne_objets_un";
        public const string TermeColonneObjetsPlusieurs = "ui2_ecrin_colonne_objets_plusieurs";
        public const string TermeColonnePalier = "ui2_ecrin_colonne_palier";
        public const string TermeColonneDefisNouveaux = "ui2_ecrin_colonne_defis_nouveaux";
        public const string TermeColonneBoutiqueChange = "ui2_ecrin_colonne_boutique_change";
        public const string TermeDureeHeures = "ui2_ecrin_duree_heures";
        public const string TermeDureeMinutes = "ui2_ecrin_duree_minutes";
        public const string TermeBulleInviterAmi = "ui2_ecrin_bulle_inviter_ami";
        public const string TermeBulleAjouterAmi = "ui2_ecrin_bulle_ajouter_ami";
        public const string TermePalier = "ui2_pc_palier";
        public const string TermeXp = "ui2_pc_xp";
        public const string TermeAuPalier = "ui2_pc_au_palier";
        public const string TermeDefisNouveaux = "ui2_pc_defis_nouveaux";
        public const string TermeAReclamer = "ui2_pc_a_reclamer";

        public const float CapitaleDeNunito = 0.705f;

        public const float CadenceDesComptes = 30f;
        [NonSerialized] private UI2EcrinRiche riche;
        [NonSerialized] private bool richeCherche;
        [NonSerialized] private float prochainReleveDesComptes;
        [NonSerialized] private bool panneauDesDefisReleve;
        [NonSerialized] private float defisHauteurDeBase;
        [NonSerialized] private float defisYDeBase;
        [NonSerialized] private float defisPremierHaut;
        [NonSerialized] private float defisJourEntreLignes;
        [NonSerialized] private float defisJourAvantNouveaux;
        [NonSerialized] private float defisMargeSousNouveaux;
        [NonSerialized] private float defisHauteurDeNouveaux;
        [NonSerialized] private RectTransform[] defisPieces;
        [NonSerialized] private float[] defisDistancesAuHaut;
        [NonSerialized] private Vector2 toastsPositionDeBase, toastsTailleDeBase;
        [NonSerialized] private Vector2 invitationPositionDeBase;
        [NonSerialized] private UI2MiniScene sceneDeLaVitrine;

        [Header("Les feuilles (E3)")]
        public UI2FeuilleDesModes feuilleDesModes;
        public UI2FeuilleDesSoldes feuilleDesSoldes;
        public RectTransform carteChevron;
        public UI2LegendeDeManette legendeDeManette;

        GameObject selectionSuivie;
        bool focusSuiviVisible;
        bool creatureSurvolee;
        GameObject pastilleCachee;
        string creaturePosee;
        UI2Tenue tenuePosee;
        Color? teintePosee;
        GameObject focusPose;

        GameObject feuille;
        CanvasGroup groupeDeLaFeuille;
        RectTransform panneauDeLaFeuille;
        GameObject sourceDeLaFeuille;
        Tween fonduDeLaFeuille;
        float entreeDeLaFeuille;

        public const string CatalogName = "UI2EcrinScreen";

        [Header("La scène")]
        public UI2DioramaDeVitrine studio;
        public UI2CreatureStage vedette;
        public UI2AnneauDeFocus anneauAuSol;
        public UI2AnneauDeFocus anneauDeFocus;

        [NonSerialized] Transform anneauDeLAvantPlan;

        /// <summary>
        /// TextMeshPro rich-text tag that inserts half an em of horizontal space.
        /// </summary>
        public const string EspaceApresLaTouche = "<space=0.5em>";

        [Header("La plaque (Profil)")]
        public UI2ButtonStyle plaque;
        public Image plaquePortrait;
        public Sprite plaquePortraitRepli;
        public TextMeshProUGUI plaquePseudo;
        public TextMeshProUGUI plaqueNiveau;
        public TextMeshProUGUI plaqueXp;
        public RectTransform plaqueJauge;
        public GameObject plaquePastilleSucces;
        public TextMeshProUGUI plaquePastilleSuccesTexte;

        [Header("Le bloc JOUER")]
        public UI2ButtonStyle boutonJouer;
        public UI2ButtonStyle carteDuMode;
        public TextMeshProUGUI carteNom;
        public TextMeshProUGUI carteLigne;
        public Image carteEmbleme;
        public Image carteDisque;
        public UI2ButtonStyle boutonAmis;
        public GameObject pastilleAmis;
        public TextMeshProUGUI pastilleAmisTexte;
        public UI2ButtonStyle boutonCourrier;
        public GameObject pastilleCourrier;
        public TextMeshProUGUI pastilleCourrierTexte;
        public UI2ButtonStyle boutonPieces;
        public TextMeshProUGUI piecesTexte;
        public float piecesRetrait;
        public UI2ButtonStyle boutonReglages;

        [Header("Le téléphone")]
        public UI2CadreDeComposition cadreDuTelephone;
        public UI2ButtonStyle porteCollection;

        [Header("L'escouade")]
        public UI2ButtonStyle medaillonGauche, medaillonDroit;
        public RectTransform socleGauche, socleDroit;

        [Header("Les entrées (E2)")]
        public UI2ButtonStyle creatureCible;
        public UI2RegionDeFocus regionNavigation;
        public UI2Tooltip infobulle;
        public GameObject flecheDeJouer;

        [Header("La vague 5")]
        public RectTransform ancreBulleCreatures;
        public RectTransform ancreModaleAccueil;

        UI2CompteurDeSolde compteurDesPieces;
        [NonSerialized] bool entreesCablees;
        [NonSerialized] bool suspenduOuvert;

        public const string TermeNiveau = "ui2_ecrin_plaque_niveau";

        public const string TermeBulleJouer = "ui2_ecrin_bulle_jouer";
        public const string TermeBulleCreature = "ui2_ecrin_bulle_creature";
        public const string TermeBulleCollection = "ui2_ecrin_bulle_collection";
        public const string TermeBulleMode = "ui2_ecrin_bulle_mode";
        public const string TermeBulleSoldes = "ui2_ecrin_bulle_soldes";
        public const string TermeBulleProfil = "ui2_ecrin_bulle_profil";
        public const string TermeBulleCreatures = "ui2_ecrin_bulle_creatures";
        public const string TermeBulleCollectionOnglet = "ui2_ecrin_bulle_collection_onglet";
        public const string TermeBulleBoutique = "ui2_ecrin_bulle_boutique";
        public const string TermeBullePasseUn = "ui2_ecrin_bulle_passe_un";
        public const string TermeBullePassePlusieurs = "ui2_ecrin_bulle_passe_plusieurs";
        public const string TermeBullePasseAucun =    "ui2_ecrin_bulle_passe_aucun";
        public const string TermeBulleDefisUn = "ui2_ecrin_bulle_defis_un";
        public const string TermeBulleDefisPlusieurs = "ui2_ecrin_bulle_defis_plusieurs";
        public const string TermeBulleDefisAucun = "ui2_ecrin_bulle_defis_aucun";
        public const string TermeBulleAmisUn = "ui2_ecrin_bulle_amis_un";
        public const string TermeBulleAmisPlusieurs = "ui2_ecrin_bulle_amis_plusieurs";
        public const string TermeBulleAmisAucun = "ui2_ecrin_bulle_amis_aucun";
        public const string TermeBulleCourrierUn = "ui2_ecrin_bulle_courrier_un";
        public const string TermeBulleCourrierPlusieurs = "ui2_ecrin_bulle_courrier_plusieurs";
        public const string TermeBulleCourrierAucun = "ui2_ecrin_bulle_courrier_aucun";

        [Header("L'escouade (E5)")]
        public UI2SiegeDEscouade siegeGauche;
        public UI2SiegeDEscouade siegeDroit;
        public UI2CouronneDeMeneur maCouronne;
        public const int PlacesDeLEcrin = 2;
        public const string TermeBulleDuChat = "ui2_ecrin_bulle_chat_escouade";
        [NonSerialized] private bool escouadePosee;
        public const string TermeQuitterLEscouade = "ui2_party_quitter";
        public const string TermeQuitterLEscouadeMessage = "ui2_party_quitter_confirmation";

        [Header("La feuille d'escouade (A0)")]
        public UI2FeuilleDeLEcrin feuilleDEscouade;
        [NonSerialized] private UI2Escouade.Membre amiDeLaFeuille;
        [NonSerialized] private bool feuilleDuMeneur;
        [NonSerialized] private bool feuilleReduite;
        [NonSerialized] public Action<ActionDEscouade, string> gesteDEscouadePourLesBancs;

        public Vector2 positionDeJouer;
        public Image mascotteDeJouer;
        public UI2VedetteVivante vedetteDeJouer;
        public CanvasGroup groupeDeLaCarte;
        public GameObject piluleRecherche;
        public RectTransform tourniquetDeRecherche;
        public TextMeshProUGUI rechercheTitre;
        public TextMeshProUGUI rechercheTemps;
        public UI2ButtonStyle rechercheFermer;
        public GameObject glypheDAnnulation;
        public GameObject piluleMembre;
        public TextMeshProUGUI membreTexte;
        public GameObject pastilleRaison;
        public TextMeshProUGUI raisonTitre;
        public TextMeshProUGUI raisonLigne;
        public GameObject blocTrouvee;
        public TextMeshProUGUI trouveeTitre;
        public TextMeshProUGUI trouveeFile;
        public TextMeshProUGUI trouveeCompte;
        public Image siegePortrait;
        public Image[] siegesAnneaux;
        public Image[] siegesLueurs;
        public Image[] siegesCoches;
        public Image[] siegesCreux;
        public UI2ButtonStyle boutonRefuser;
        public UI2ButtonStyle boutonAccepter;
        public GameObject glypheDAcceptation;
        public GameObject glypheDeRefus;
        public Image decompteAnneau;
        public TextMeshProUGUI decompteChiffre;
        public RectTransform decompteBoite;
        public float accepterMarge;
        public float accepterJour;
        public float accepterGouttiere;
        public float accepterCorps;
        public float accepterCorpsMin;
        public GameObject piluleAccepte;
        public TextMeshProUGUI accepteTexte;
        public bool compteCourt;
        public RectTransform hoteDesToasts;

        public GameObject pastilleHorsLigne;
        public RectTransform tourniquetHorsLigne;
        public TextMeshProUGUI horsLigneTitre;
        public TextMeshProUGUI horsLigneEssai;
        public RectTransform corpsHorsLigne;
        public float horsLigneHauteur;
        public float horsLigneMarge;
        public float horsLigneMesure;
        [NonSerialized] EtatDeLaPlace etatDeLaPlace;
        [NonSerialized] bool placePosee;
        [NonSerialized] float prochaineRelectureInjoignable;
        [NonSerialized] bool annulationDemandeeIci;
        [NonSerialized] bool forcageDesBancs;
        [NonSerialized] EtatDeLaPlace etatForceParLesBancs;
        [NonSerialized] string accepterTexteMisEnPage;
        [NonSerialized] bool accepterGlypheMisEnPage;
        [NonSerialized] bool repriseMontree;
        [NonSerialized] bool titreDeLaRaisonReleve;
        [NonSerialized] Vector2 titreDeLaRaisonMin;

        public const string TermeJouer = "ui2_accueil_jouer";
        public const string TermeReprendre = "ui2_accueil_reprendre";
        public const string TermePartieEnCours = "ui2_ecrin_partie_en_cours";
        public const string TermePartieEnCoursLigne = "ui2_ecrin_partie_en_cours_ligne";
        [NonSerialized] bool motDeJouerChange;
        [NonSerialized] float corpsDuMotDeJouer;

        /// <summary>Quelle offre l'écran propose aujourd'hui.</summary>
        public OffreDAccueil OffreCourante { get; private set; } = OffreDAccueil.Aucune;

        /// <summary>
        /// Priority order: Reprendre wins even when the screen is not at rest, then not being at
        /// rest gives Aucune, then Jeton, then PourBienCommencer. Example: auRepos true with both
        /// jetonAOffrir and pourBienCommencer true gives Jeton; auRepos false with partieEnCours
        /// true gives Reprendre.
        /// </summary>
        public static OffreDAccueil ResoudreLOffre(bool auRepos, bool partieEnCours, bool jetonAOffrir, bool pourBienCommencer)
        {
            if (partieEnCours) return OffreDAccueil.Reprendre;
            if (!auRepos) return OffreDAccueil.Aucune;
            if (jetonAOffrir) return OffreDAccueil.Jeton;
            if (!pourBienCommencer) return OffreDAccueil.Aucune;
            return OffreDAccueil.PourBienCommencer;
        }

        /// <summary>
        /// At rest means no sheet is open other than the welcome sheet, matchmaking is idle with no
        /// active intent, and the screen is on top of the stack; outside play mode the stack test
        /// is skipped.
        /// </summary>
        bool AuReposPourLAccueil()
        {
            // The welcome sheet is excluded because otherwise opening it would resolve the offer
            // to Aucune, and the next PoserLAccueil would close it again.
            if (FeuilleOuverte && !FeuilleDAccueilOuverte) return false;
            if (UI2Matchmaking.IntentionActive || UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif) return false;
            return !Application.isPlaying || EstAuSommetDeLaPile;
        }

        public OffreDAccueil OffreDuJeu()
        {
            bool partieEnCours, jetonAOffrir, pourBienCommencer;
            // A forced offer maps back to exactly one true flag. The at-rest test still applies,
            // so a forced Jeton or PourBienCommencer gives Aucune when the screen is not at rest.
            if (offrePourLesBancs.HasValue)
            {
                partieEnCours = offrePourLesBancs.Value == OffreDAccueil.Reprendre;
                jetonAOffrir = offrePourLesBancs.Value == OffreDAccueil.Jeton;
                pourBienCommencer = offrePourLesBancs.Value == OffreDAccueil.PourBienCommencer;
            }
            else
            {
                // A game counts as in progress only while matchmaking is in its Reconnexion state.
                partieEnCours = UI2Matchmaking.Courant == UI2Matchmaking.Etat.Reconnexion;
                // The token needs play mode, no active creation files and a draft not at
                // Confirmation; because of short-circuiting, UI2JetonDeCreation.DoitSOuvrir is
                // only called when all of those hold.
                jetonAOffrir = Application.isPlaying && UI2Creation.DossiersActifs == 0
                               && UI2Creation.EtapeDuBrouillon != UI2Creation.Etape.Confirmation && UI2JetonDeCreation.DoitSOuvrir(out _);
                pourBienCommencer = UI2PremieresMinutes.DoitProposer;
            }
            return ResoudreLOffre(AuReposPourLAccueil(), partieEnCours, jetonAOffrir, pourBienCommencer);
        }

        public void PoserLAccueil(bool offrirLeJeton)
        {
            // The offer is resolved once here; the card and chip follow only PourBienCommencer, so
            // every other offer hides both.
            OffreDAccueil offre = OffreDuJeu();
            OffreCourante = offre;
            bool pourBienCommencer = offre == OffreDAccueil.PourBienCommencer;
            // activeSelf is compared first so that coutureAFaire is raised only on a real change.
            if (carteDAccueil != null && carteDAccueil.gameObject.activeSelf != pourBienCommencer)
            {
                carteDAccueil.gameObject.SetActive(pourBienCommencer);
                coutureAFaire = true;
            }
            if (puceDAccueil != null && puceDAccueil.gameObject.activeSelf != pourBienCommencer)
            {
                puceDAccueil.gameObject.SetActive(pourBienCommencer);
                // The chip row is laid out again because hidden chips take no slot, so the other
                // chip may have to move.
                PoserLesRondsDuHaut();
                coutureAFaire = true;
            }
            if (pourBienCommencer)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                if (accueilTitre != null)
                    accueilTitre.text = UI2Strings.Resolve(
                        UI2PremieresMinutes.Statut == "in_progress" ? "ui2_premieres_reprendre" : "ui2_premieres_proposition",
                        langue, "Getting started");
                if (accueilCadre != null)
                    accueilCadre.text = UI2Strings.Format("ui2_premieres_cadre", langue, "Online PvP combat. {0}",
                        UI2ModesScreen.PhraseDeVictoire(UI2Session.ModeSelectionne, langue));
                // Placed after both texts are set, because the card's height is measured from
                // them.
                PlacerLaCarteDAccueil();
                // An open welcome sheet is laid out again so it matches the new texts.
                if (FeuilleDAccueilOuverte) feuilleDAccueil.MettreEnPage(false);
            }
            else if (FeuilleDAccueilOuverte) FermerLaFeuilleSansRendreLeFocus();
            // Le jeton s'offre, il ne s'impose pas : OffrirLeJetonSiDemande l'ouvre plus tard.
            if (offrirLeJeton && Application.isPlaying && !offrePourLesBancs.HasValue) jetonAOffrir = true;
        }

        /// <summary>La carte du premier lancement, posée sous la porte de l'Atelier, à la hauteur de ses textes.</summary>
        public void PlacerLaCarteDAccueil()
        {
            // The door rect is taken from porteAtelier.bouton; it is null when either one is
            // missing or the button's transform is not a RectTransform.
            RectTransform porte = porteAtelier != null && porteAtelier.bouton != null ? porteAtelier.bouton.transform as RectTransform : null;
            // Only a visible card is placed, which is why PoserLAccueil activates the card before
            // calling this.
            if (carteDAccueil == null || porte == null || accueilHauteurSansCadre <= 0f
                || !carteDAccueil.gameObject.activeSelf) return;
            // Height is the fixed base plus the title gap plus each text's measured height.
            // Example: base 120, gap 8, title 40, frame 60 gives 228.
            float hauteur = accueilHauteurSansCadre + accueilJourSousLeTitre;
            foreach (TextMeshProUGUI liaison in new[] { accueilTitre, accueilCadre })
            {
                if (liaison == null) continue;
                RectTransform rt = liaison.rectTransform;
                // With the width fixed to the rect's width and a height of 0, GetPreferredValues
                // returns the wrapped text height; it is rounded up and written back as the text
                // rect's height.
                float lignes = Mathf.Ceil(liaison.GetPreferredValues(liaison.text, rt.sizeDelta.x, 0f).y);
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, lignes);
                hauteur += lignes;
            }
            // The frame text sits right under the title: y = title y − title height − gap.
            // Example: title at −20, height 40, gap 8 puts the frame at −68.
            if (accueilTitre != null && accueilCadre != null)
            {
                RectTransform deux = accueilTitre.rectTransform, cadre = accueilCadre.rectTransform;
                cadre.anchoredPosition = new Vector2(cadre.anchoredPosition.x,
                    deux.anchoredPosition.y - deux.sizeDelta.y - accueilJourSousLeTitre);
            }
            // The door's anchored position is treated as its centre, so its bottom edge is y minus
            // half its height.
            float basDeLaPorte = porte.anchoredPosition.y - porte.sizeDelta.y * 0.5f;
            Vector2 taille = new Vector2(porte.sizeDelta.x, hauteur);
            // The card takes the door's width and x, and its centre sits one gap plus half its own
            // height below the door. Example: door at −300 with height 100 has its bottom at −350,
            // so a card 228 tall centres at −350 − 24 − 114 = −488.
            Vector2 position = new Vector2(porte.anchoredPosition.x, basDeLaPorte - JourSousLePasse - hauteur * 0.5f);
            // The squared-distance threshold of 0.01 (0.1 units) stops float noise from raising
            // coutureAFaire on every call.
            if ((carteDAccueil.sizeDelta - taille).sqrMagnitude > 0.01f ||
                (carteDAccueil.anchoredPosition - position).sqrMagnitude > 0.01f)
            { carteDAccueil.sizeDelta = taille; carteDAccueil.anchoredPosition = position; coutureAFaire = true; }
        }

        /// <summary>
        /// True while either the welcome card or its chip is active.
        /// </summary>
        public bool PourBienCommencerMontre =>
            carteDAccueil != null && carteDAccueil.gameObject.activeSelf ||
            puceDAccueil != null && puceDAccueil.gameObject.activeSelf;

        /// <summary>
        /// The open sheet is tracked through the feuille GameObject, so this is true only while the
        /// welcome sheet is the one open.
        /// </summary>
        public bool FeuilleDAccueilOuverte => feuilleDAccueil != null && feuille == feuilleDAccueil.gameObject;

        public void OuvrirLaFeuilleDAccueil()
        {
            // Does nothing unless the offer resolves to PourBienCommencer right now.
            if (feuilleDAccueil == null || OffreDuJeu() != OffreDAccueil.PourBienCommencer) return;
            // Refreshes the texts and placement before the sheet lays them out; passing false
            // means no token request is raised.
            PoserLAccueil(false);
            feuilleDAccueil.MettreEnPage(false);
            // puceDAccueil is passed as the source of the opened sheet.
            OuvrirLaFeuille(feuilleDAccueil.gameObject, feuilleDAccueil.groupe, feuilleDAccueil.panneau, puceDAccueil);
            // Focus moves to the Découvrir button only in play mode.
            if (Application.isPlaying && accueilDecouvrir != null) PoserLaSelection(accueilDecouvrir.gameObject);
        }

        public void DecouvrirLesCommandes()
        {
            // Closes the welcome sheet first so it is not left open under the how-to screen.
            if (FeuilleDAccueilOuverte) FermerLaFeuilleSansRendreLeFocus();
            Ouvrir("UI2HowToScreen", false);
        }

        public void ProposerPlusTard()
        {
            if (FeuilleDAccueilOuverte) FermerLaFeuilleSansRendreLeFocus();
            // After the deferral is recorded, PoserLAccueil resolves the offer again and hides the
            // card and chip if DoitProposer is now false.
            UI2PremieresMinutes.PlusTard();
            PoserLAccueil(false);
            // Focus moves to the play button only when that button is active in the hierarchy.
            if (Application.isPlaying && boutonJouer != null && boutonJouer.gameObject.activeInHierarchy)
                PoserLaSelection(boutonJouer.gameObject);
        }

        void CablerLAccueil()
        {
            Lier(BoutonDe(accueilDecouvrir), DecouvrirLesCommandes);
            Lier(BoutonDe(accueilPlusTard), ProposerPlusTard);
            Lier(BoutonDe(puceDAccueil), OuvrirLaFeuilleDAccueil);
            // The sheet's close button uses FermerLaFeuille, while the two sheet buttons above
            // close it with FermerLaFeuilleSansRendreLeFocus.
            if (feuilleDAccueil != null) Lier(BoutonDe(feuilleDAccueil.boutonFermer), FermerLaFeuille);
        }

        public void PoserLesRondsDuHaut()
        {
            if (rondsDuHautPas <= 0f) return;
            int rang = 0;
            // The order is fixed, announcement chip first and welcome chip second, and inactive
            // chips take no slot. Example: with only the welcome chip shown it sits at
            // rondsDuHautPremier; with both shown it sits at rondsDuHautPremier + (rondsDuHautPas,
            // 0).
            foreach (UI2ButtonStyle rond in new[] { puceDAnnonce, puceDAccueil })
            {
                if (rond == null || !rond.gameObject.activeSelf) continue;
                RectTransform rt = rond.transform as RectTransform;
                Vector2 place = rondsDuHautPremier + new Vector2(rang * rondsDuHautPas, 0f);
                // Same 0.1-unit tolerance as the card placement, so coutureAFaire is raised only
                // for real moves.
                if ((rt.anchoredPosition - place).sqrMagnitude > 0.01f)
                { rt.anchoredPosition = place; coutureAFaire = true; }
                rang++;
            }
        }

        /// <summary>L'annonce à montrer : une annonce servie, avec un message.</summary>
        public static bool AnnonceAMontrer(UI2Annonce.Etat etat)
        {
            // Other origins, and a null or empty message, keep the announcement hidden.
            return etat.origine == UI2Annonce.Origine.Servie && !string.IsNullOrEmpty(etat.message);
        }

        public static Color EncreDeLAnnonce(UI2Annonce.Severite severite)
        {
            // Avertissement uses the danger ink; every other severity uses the plain ink.
            return severite == UI2Annonce.Severite.Avertissement ? UI2Clair.DangerTexte : UI2Clair.Encre;
        }

        /// <summary>
        /// The banner counts as folded exactly when its read-more button is active.
        /// </summary>
        public bool AnnonceRepliee =>
            annonceLireLaSuite != null && annonceLireLaSuite.gameObject.activeSelf;
        public bool FeuilleDAnnonceOuverte => feuilleDAnnonce != null && feuille == feuilleDAnnonce.gameObject;

        /// <summary>Le message, sa couleur, sa pastille et son icône : les faces du même Courant.</summary>
        public void PoserLAnnonce()
        {
            // Courant is read once so the banner, chip, icon and sheet all reflect the same state.
            UI2Annonce.Etat etat = UI2Annonce.Courant;
            origineDeLAnnonceMontree = etat.origine;
            severiteDeLAnnonceMontree = etat.severite;
            messageDeLAnnonceMontre = etat.message;
            bool montree = AnnonceAMontrer(etat);
            Color encre = EncreDeLAnnonce(etat.severite);
            if (annonceIcone != null)
            {
                // A missing sprite leaves the previous icon in place, but the colour is still
                // updated.
                Sprite sorte = etat.severite == UI2Annonce.Severite.Avertissement
                    ? annonceIconeAvertissement : annonceIconeInfo;
                if (sorte != null) annonceIcone.sprite = sorte;
                annonceIcone.color = encre;
            }
            if (bandeauDAnnonce != null)
            {
                if (bandeauDAnnonce.gameObject.activeSelf != montree)
                    bandeauDAnnonce.gameObject.SetActive(montree);
                // Text, colour and measurement are updated only while the banner is shown; a
                // hidden banner keeps its old text.
                if (montree && annonceTexte != null)
                {
                    annonceTexte.text = etat.message;
                    annonceTexte.color = encre;
                    MesurerLeBandeauDAnnonce();
                }
            }
            // The chip follows the same condition as the banner, and the top row is laid out again
            // when it changes.
            if (puceDAnnonce != null && puceDAnnonce.gameObject.activeSelf != montree)
            {
                puceDAnnonce.gameObject.SetActive(montree);
                PoserLesRondsDuHaut();
                coutureAFaire = true;
            }
            // Une feuille ouverte ne montre pas une annonce qui n'est plus
            if (FeuilleDAnnonceOuverte)
            {
                // A still-shown announcement is repainted from this same state instead of being
                // closed.
                if (!montree) FermerLaFeuille();
                else PeindreLaFeuilleDAnnonce(etat);
            }
        }
    }
}
