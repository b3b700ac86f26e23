using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Sceau de panne pour un essai d'Atelier. Il lit le dossier en avant et cale
    // le titre, la cause réelle puis la suite.
    public sealed class UI2PanneDeCreationModal : UI2MenuBase
    {
        public const string CatalogName = "UI2PanneDeCreationModal";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PanneDeCreationModal";
        public const string DecisionTag = "UI2_MODALE_PANNE_CREATION";

        // Montrer pose le dossier demande avant Init, qui le consomme.
        static UI2Creation.Dossier demande;

        public TextMeshProUGUI titre;
        public TextMeshProUGUI argent;
        public Image medailleArgent;
        public Image embleme;
        public Sprite[] sceauxParPalier;
        public Image emblemeGlyphe;
        public UI2BlocDeRefus bloc;
        public TextMeshProUGUI motif;
        public TextMeshProUGUI places;
        public UI2ButtonStyle boutonFermer;
        public UI2ButtonStyle boutonListe;
        public UI2ButtonStyle lienAssistance;

        bool cable, sortie;
        /// <summary>
        /// Set by Init from the pending request or the leading record, or directly by Preparer; may
        /// be null, and Poser guards each use.
        /// </summary>
        UI2Creation.Dossier dossier;

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            sortie = false;
            // Reads and clears the request left by Montrer, so a later Init without Montrer falls
            // back to the leading record.
            dossier = demande ?? UI2Creation.DossierEnAvant;
            demande = null;
            base.Init();
            CablerUneFois();
            Poser();
        }

        public void Preparer(UI2Creation.Dossier cible)
        {
            dossier = cible;
            CablerUneFois();
            Poser();
        }

        void CablerUneFois()
        {
            // Guards against double wiring, since both OnSetup and Init call this and repeated
            // listeners would fire twice.
            if (cable) return;
            cable = true;
            if (boutonFermer != null) Lier(boutonFermer.GetComponent<Button>(), Fermer);
            if (boutonListe != null) Lier(boutonListe.GetComponent<Button>(), OuvrirLaListe);
            if (lienAssistance != null) Lier(lienAssistance.GetComponent<Button>(), OuvrirLAssistance);
            LierEvenement("panne-creation",
                () => UI2Creation.Change += Poser, () => UI2Creation.Change -= Poser);
        }

        public void Poser()
        {
            // Afficher la modale marque le dossier comme vu.
            UI2NotificationsDeCreation.MarquerVue(dossier);
            var famille = UI2Atelier.FamilleDe(dossier);
            FamillePosee = famille;
            if (titre != null) titre.text = UI2CreationPresentation.Texte(UI2Atelier.TermeDuTitreDePanne(famille));
            if (argent != null) argent.text = UI2CreationPresentation.Texte(UI2Atelier.PhraseDArgent(dossier));
            // La famille Contenu ne montre pas le sceau du palier mais le glyphe.
            bool sceau = famille != UI2Atelier.Famille.Contenu;
            if (embleme != null)
            {
                embleme.enabled = sceau;
                // Palier is used as an index, so a value at or past the end of sceauxParPalier
                // leaves the previous sprite in place.
                if (sceau && sceauxParPalier != null && dossier != null
                    && (int)dossier.Palier < sceauxParPalier.Length)
                    embleme.sprite = sceauxParPalier[(int)dossier.Palier];
            }
            if (emblemeGlyphe != null) emblemeGlyphe.enabled = !sceau;
            if (medailleArgent != null && sceauxParPalier != null && dossier != null
                && (int)dossier.Palier < sceauxParPalier.Length)
                medailleArgent.sprite = sceauxParPalier[(int)dossier.Palier];
            // Le texte precis vient du refus reel quand il est connu,
            // sinon du terme generique de la famille.
            if (motif != null)
            {
                var motifReel = UI2Atelier.MotifDe(dossier);
                string cause = motifReel == UI2CreationContrat.MotifDEchec.Aucun
                    ? UI2Atelier.TermeDuMotif(famille)
                    : UI2Atelier.TermeDuMotifDEchec(motifReel);
                motif.text = UI2CreationPresentation.Texte(cause)
                    + "\n" + UI2CreationPresentation.Texte(UI2Atelier.TermeDeLaSuite(famille));
                motif.gameObject.SetActive(true);
                if (bloc != null)
                {
                    if (bloc.libelle != null)
                        bloc.libelle.text = UI2CreationPresentation.Texte(UI2Atelier.TermeDeLEtiquette(famille));
                    bloc.PoserLeTon(UI2Atelier.TonDeLaFamille(famille));
                    bloc.Appliquer();
                }
            }
            if (places != null)
            {
                bool libre = UI2Atelier.LibereUnePlace(famille);
                places.text = UI2CreationPresentation.Texte(libre ? "ui2_u3_panne_place_libre" : "ui2_u3_panne_place_tenue");
            }
            if (boutonListe != null && boutonListe.label != null)
            {
                // Le libelle suit ce que fera le bouton : reprendre l'idee ou ouvrir l'Atelier.
                string terme = PeutRecommencer() ? "ui2_at_reprendre_idee" : "ui2_at_ouvrir_atelier";
                // The localisation component is pointed at the same term, so a later language
                // refresh keeps the label in step with the button's action.
                var pont = boutonListe.label.GetComponent<I2.Loc.Localize>();
                if (pont != null && pont.mTerm != terme) pont.mTerm = terme;
                boutonListe.label.fontStyle |= TMPro.FontStyles.UpperCase;
                boutonListe.label.text = UI2CreationPresentation.Texte(terme);
            }
        }

        // Recommencer demande un voeu, une place liberee, une porte ouverte
        // et un refus qui ne porte pas sur le contenu.
        public bool PeutRecommencer()
            => dossier != null
               && !string.IsNullOrEmpty(dossier.voeu)
               && UI2Atelier.LibereUnePlace(UI2Atelier.FamilleDe(dossier))
               && UI2Creation.RefusDeLaPorte().Length == 0
               && !UI2Atelier.EstUnRefusDeContenu(UI2Atelier.MotifDe(dossier))
               && UI2AtelierScreen.RepriseDeLIdeePermise(dossier);

        public void Fermer()
        {
            // One exit per opening: a second click or ESC during closing does nothing until Init
            // resets the flag.
            if (sortie) return;
            sortie = true;
            Debug.Log("[BBBUI2] " + DecisionTag + " fermee famille=" + FamillePosee);
            UI2Menus.CloseTop();
        }

        public void OuvrirLaListe()
        {
            if (sortie) return;
            sortie = true;
            // Evaluated before closing, while the record is still the one shown.
            bool recommencer = PeutRecommencer();
            UI2Menus.CloseTop();
            // On termine d'abord la sortie de la modale avant de pousser l'Atelier.
            UI2Transitions.TerminerLaSortieEnCours();
            // If restarting is refused, fall through to opening the workshop instead.
            if (recommencer && UI2Creation.RecommencerAvecLeVoeu(dossier)) return;
            UI2AtelierScreen.OuvrirLArrivee(UI2AtelierPresentation.OrigineDuMenuCourant());
        }

        public void OuvrirLAssistance()
        {
            Debug.Log("[BBBUI2] " + DecisionTag + " assistance famille=" + FamillePosee);
            UI2Menus.OpenModal("UI2FeedbackScreen");
        }

        public UI2Atelier.Famille FamillePosee { get; private set; }

        // ESC ferme la modale (convention des autres modales UI2).
        void Update()
        {
            if (Application.isPlaying && IsOpen && IsTopMenu() && ReadCancelDown())
                Fermer();
        }

        // Montre la modale pour un dossier donne.
        public static bool Montrer(UI2Creation.Dossier cible)
        {
            // Stored even when null; Init then clears it and uses the leading record.
            demande = cible;
            return cible != null && UI2Menus.OpenModal(CatalogName);
        }
    }
}
