using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La VUE PLEIN ECRAN d’une entree de la galerie : type, auteur, mention IA,
    /// medaille de palier, sujet (scene de vie ou art de la piece) et gestes
    /// (fermer, feuilleter, signaler, masquer).
    /// </summary>
    public sealed class UI2GalleryViewModal : UI2MenuBase
    {
        /// <summary>Nom stable demande au parent.</summary>
        public const string CatalogName = "UI2GalleryViewModal";

        /// <summary>Prefab Unity charge a la demande.</summary>
        public const string PrefabResourcePath = "UI2/Prefabs/UI2GalleryViewModal";

        /// <summary>Etiquette des preuves quand le panneau n’est pas monte.</summary>
        public const string MissingTag = "UI2_MODALE_VUE_GALERIE_ABSENTE";

        /// <summary>Identifiant demande depuis la galerie.</summary>
        public static string Demandee => demandee;

        /// <summary>Etiquette des preuves du feuilletage.</summary>
        public const string FeuilletageTag = "UI2_VUE_GALERIE_FEUILLETAGE";

        /// <summary>Titre : vide et invisible, le titre vit sur le panneau.</summary>
        public TextMeshProUGUI nom;

        /// <summary>Sorte lisible de l’entree.</summary>
        public TextMeshProUGUI type;

        /// <summary>Auteur de l’entree.</summary>
        public TextMeshProUGUI auteur;

        /// <summary>La mention IA de la creation.</summary>
        public TextMeshProUGUI mentionIA;

        /// <summary>Lettre du palier dans la medaille.</summary>
        public TextMeshProUGUI lettreDuPalier;

        /// <summary>Nom du palier.</summary>
        public TextMeshProUGUI nomDuPalier;

        /// <summary>Medaille du palier.</summary>
        public Image medaille;

        /// <summary>Sprite par palier, indexe par la valeur d’UI2Creation.Palier. Un index
        /// hors bornes garde le sprite courant.</summary>
        public Sprite[] medaillesParPalier;

        /// <summary>Scene de vie : apercu vivant d’un corps, masque pour une piece.</summary>
        public UI2CreatureStage stage;

        /// <summary>Art de vitrine d’une piece, masque pour un corps.</summary>
        public UI2ArtDeVitrine artDePiece;

        /// <summary>Silhouette de repli.</summary>
        public Image silhouette;

        /// <summary>Etat du sujet le temps du chargement, ou en repli.</summary>
        public TextMeshProUGUI etatDuSujet;

        /// <summary>Prononce : vide et masque.</summary>
        public TextMeshProUGUI voeu;

        /// <summary>Coeurs : masques.</summary>
        public TextMeshProUGUI coeurs;

        /// <summary>Fermer : le grand bouton du panneau.</summary>
        public UI2ButtonStyle boutonFermer;

        /// <summary>La croix en angle, jumelle du grand bouton.</summary>
        public UI2ButtonStyle croix;

        /// <summary>Voir l’entree precedente.</summary>
        public UI2ButtonStyle boutonPrecedent;

        /// <summary>Voir l’entree suivante (meme boutonage que <see cref="boutonPrecedent"/>).</summary>
        public UI2ButtonStyle boutonSuivant;

        /// <summary>Signaler : ouvre le <c>UI2SignalerCreationModal</c>.</summary>
        public UI2ButtonStyle boutonSignaler;

        /// <summary>Retirer de la galerie.</summary>
        public UI2ButtonStyle boutonMasquer;

        /// <summary>Le bloc de retrait discret, montre pour une entree retiree.</summary>
        public UI2BlocDeRefus avisRetrait;

        /// <summary>Regions de focus du panneau.</summary>
        public UI2RegionDeFocus regionConsultation;

        public UI2RegionDeFocus regionVitrine;

        public UI2RegionDeFocus regionSurete;

        /// <inheritdoc />
        public override bool SeFermeAuClicHorsDuPanneau => true;

        /// <summary>Index de l’entree affichee dans la galerie, <b>-1</b> : absente
        /// de la galerie, donc sans voisin.</summary>
        public int Index => index;

        private int                  index = -1;

        private static string demandee = string.Empty;

        /// <summary>Le cable des gestes n’a lieu qu’<b>une seule fois par instance</b>.</summary>
        private bool cable;

        /// <summary>Ouvre la vue sur l’entree demandee ; faux quand le panneau n’est pas monte.</summary>
        public static bool Montrer(string identifiant)
        {
            // The request is stored before opening so that Init, which runs on opening, composes
            // the requested entry. A null identifier becomes an empty string.
            demandee = identifiant ?? string.Empty;
            // When the modal cannot be opened, the request stays stored and a warning is logged.
            if (UI2Menus.OpenModal(CatalogName)) { return true; }
            Debug.LogWarning("[BBBUI2] " + MissingTag
                + " identifiant=" + demandee
                + " consequence=la-creation-n-est-pas-montree");
            return false;
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            // The gallery gate is opened before the first compose.
            UI2PiecesDeStudio.OuvrirLaPorteDeGalerie(this);
            Poser();
        }

        /// <summary>Resume : la vue revient a l’entree demandee.</summary>
        public override void Resume()
        {
            base.Resume();
            // Returning to the top of the stack recomposes from the stored request, which the
            // report modal may have let change meanwhile.
            Poser();
        }

        /// <summary>
        /// Cable unique des gestes : fermeture, navigation, signalement, masquage,
        /// et suivi des changements de la galerie.
        /// </summary>
        private void CablerUneFois()
        {
            // Both OnSetup and Init call this method, so the flag keeps listeners from being
            // attached twice to the same buttons.
            if (cable) { return; }
            cable = true;
            Cabler(boutonFermer,     Fermer);
            Cabler(croix,            Fermer);
            Cabler(boutonPrecedent,  () => Precedent());
            Cabler(boutonSuivant,    () => Suivant());
            Cabler(boutonSignaler,   Signaler);
            Cabler(boutonMasquer,    Masquer);

            // The subscription is registered with both its add and remove steps under one key.
            LierEvenement("galerie-apercu",
                () => UI2Galerie.Change += SurChangement,
                () => UI2Galerie.Change -= SurChangement);
        }

        private void Cabler(UI2ButtonStyle style, UnityEngine.Events.UnityAction geste)
        {
            Lier(style != null ? style.GetComponent<Button>() : null, geste);
        }

        /// <summary>La galerie a change : la vue suit la liste.</summary>
        private void SurChangement()
        {
            // A hidden view does not recompose on gallery changes; Init or Resume composes it when
            // it comes back.
            if (isActiveAndEnabled) { Poser(); }
        }

        /// <summary>Ferme la vue.</summary>
        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        /// <summary>
        /// Les entrees feuilletables : toutes sauf les entrees retirees
        /// (<see cref="UI2Galerie.Fiche.retiree"/>).
        /// </summary>
        private static List<UI2Galerie.Fiche> Feuilletables()
        {
            IList<UI2Galerie.Fiche> toutes = UI2Galerie.Fiches;
            // The capacity is the full count, since at most every entry is visible.
            List<UI2Galerie.Fiche> visibles = new List<UI2Galerie.Fiche>(toutes.Count);
            for (int rang = 0; rang < toutes.Count; rang++)
            {
                // Withdrawn entries are skipped but order is kept, so positions follow the gallery
                // order.
                if (toutes[rang].retiree) { continue; }
                visibles.Add(toutes[rang]);
            }
            return visibles;
        }

        /// <summary>Voir l’entree suivante, fini en borne silencieuse.</summary>
        public bool Suivant()
        {
            return Feuilleter(1);
        }

        /// <summary>Voir l’entree precedente, fini en borne silencieuse.</summary>
        public bool Precedent()
        {
            return Feuilleter(-1);
        }

        /// <summary>
        /// Une entree de plus dans le sens demande. En borne, ou avec une entree sans
        /// place dans la galerie, rien ne bouge.
        /// </summary>
        private bool Feuilleter(int pas)
        {
            List<UI2Galerie.Fiche> toutes = Feuilletables();
            int cible = index + pas;
            // An index of -1 means the shown entry has no place in the browsable list, so neither
            // direction has a neighbour even when the list is not empty.
            if (index < 0 || cible < 0 || cible >= toutes.Count)
            {
                Debug.Log("[BBBUI2] " + FeuilletageTag
                    + " pas=" + pas
                    + " index=" + index
                    + " sur=" + toutes.Count
                    + " geste=borne");
                return false;
            }

            demandee = toutes[cible].Identifiant;
            // Poser recomputes index from the new request, so the log below reports the place just
            // reached, not the one left.
            Poser();
            Debug.Log("[BBBUI2] " + FeuilletageTag
                + " pas=" + pas
                + " index=" + index
                + " sur=" + toutes.Count);
            return true;
        }

        /// <summary>
        /// Les chevrons : absents sans autre entree feuilletable, inactifs aux bornes.
        /// </summary>
        private void PoserLesChevrons(int compte)
        {
            // Two or more browsable entries and a known place are needed before the chevrons
            // appear at all. At the ends they stay visible but unusable: with 3 entries and index
            // 2, only Previous can be used.
            bool cible = index >= 0 && compte > 1;
            if (boutonPrecedent != null)
            {
                boutonPrecedent.gameObject.SetActive(cible);
                boutonPrecedent.SetUsable(cible && index > 0);
            }
            if (boutonSuivant != null)
            {
                boutonSuivant.gameObject.SetActive(cible);
                boutonSuivant.SetUsable(cible && index < compte - 1);
            }
        }

        // Clavier et manette : seulement quand la vue est ouverte et en tete de pile.
        private void Update()
        {
            // Outside play mode, or when another menu sits above this one, keyboard and pad input
            // are left to that menu.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) { return; }
            // Only one direction is handled per frame; the left tab wins when both are pressed.
            if (UI2PadGlyphes.Current.ClavierPresse("onglet.gauche")) { Precedent(); return; }
            if (UI2PadGlyphes.Current.ClavierPresse("onglet.droit")) { Suivant(); }
        }

        /// <summary>
        /// Signaler l’entree courante par le modal <see cref="UI2SignalerCreationModal"/>.
        /// </summary>
        public void Signaler()
        {
            UI2Galerie.Fiche fiche = Courante();
            // Nothing is done for an entry that is not served, for example after an unknown
            // request with an empty gallery.
            if (!fiche.Servie) { return; }
            UI2SignalerCreationModal.Montrer(fiche);
        }

        /// <summary>
        /// Retirer l’entree courante de cette galerie, puis passer a l’entree voisine.
        /// </summary>
        public void Masquer()
        {
            UI2Galerie.Fiche fiche = Courante();
            // Same guard as reporting: only a served entry can be hidden.
            if (!fiche.Servie) { return; }
            UI2Galerie.Masquer(fiche.Identifiant);
            UI2Toasts.Montrer(UI2Toast.Type.Info,
                UI2CreationPresentation.Texte("ui2_u5_masquee"),
                UI2CreationPresentation.Texte("ui2_u5_masquee_suite"),
                null);

            // The list is rebuilt after the hide so the hidden entry no longer counts among the
            // browsable ones.
            List<UI2Galerie.Fiche> toutes = Feuilletables();
            if (toutes.Count == 0)
            {
                // Galerie soudain vide : on laisse le vide se dire lui-meme.
                Fermer();
                return;
            }
            // The index still points at the hidden entry's old place, so the entry that followed
            // it now sits at that index. The clamp falls back to the new last entry when the
            // hidden one was last: with 5 visible before and index 4, 4 remain and the view lands
            // on index 3.
            int cible = Mathf.Clamp(index, 0, toutes.Count - 1);
            demandee = toutes[cible].Identifiant;
            Poser();
        }

        private UI2Galerie.Fiche Courante()
        {
            return UI2Galerie.FicheDe(demandee);
        }

        /// <summary>
        /// Compose le panneau pour l’entree courante : type de creation, auteur,
        /// mention IA, medaille et lettre de palier, avis de retrait, gestes et sujet.
        /// </summary>
        public void Poser()
        {
            List<UI2Galerie.Fiche> toutes = Feuilletables();
            // Index is rewritten on every compose, so Index, the chevrons and paging always follow
            // the latest list and request rather than a stored position.
            UI2Galerie.Fiche fiche = Trouver(demandee, toutes, out index);
            // The chevrons are placed after index is known, since their visibility and usability
            // depend on it.
            PoserLesChevrons(toutes.Count);
            string code = UI2Strings.CurrentLanguageCode();

            if (nom != null)
            {
                // The title lives on the panel frame, so this field is always cleared and hidden.
                nom.text = string.Empty;
                nom.gameObject.SetActive(false);
            }

            if (voeu != null)
            {
                voeu.text = string.Empty;
                voeu.gameObject.SetActive(false);
            }

            if (coeurs != null) { coeurs.gameObject.SetActive(false); }

            if (type != null)
            {
                type.text = UI2CreationPresentation.Texte(UI2Galerie.TermeDuType(fiche));
            }

            if (auteur != null)
            {
                auteur.text = UI2Strings.Format("ui2_u5_par", code, auteur.text,
                    fiche.auteur ?? string.Empty);
            }

            if (mentionIA != null)
            {
                mentionIA.text = UI2CreationPresentation.Texte("ui2_u5_mention_ia");
            }

            UI2Creation.Palier rang = fiche.palier;
            if (lettreDuPalier != null) { lettreDuPalier.text = UI2Creation.Lettre(rang); }
            // The index is checked against the array length, and a null slot is skipped, so the
            // current sprite is kept in those cases.
            if (medaille != null
                && medaillesParPalier != null
                && (int)rang < medaillesParPalier.Length
                && medaillesParPalier[(int)rang] != null)
            {
                medaille.sprite = medaillesParPalier[(int)rang];
            }
            if (nomDuPalier != null) { nomDuPalier.text = UI2Creation.NomDuPalier(rang, code); }

            PoserLAvisDeRetrait(fiche);
            PoserLesGestes(fiche);
            PoserLeSujet(fiche);
        }

        /// <summary>
        /// Le bloc de retrait discret : montre pour une entree servie et retiree.
        /// </summary>
        private void PoserLAvisDeRetrait(UI2Galerie.Fiche fiche)
        {
            if (avisRetrait == null) { return; }
            // The notice needs a served entry as well as the withdrawn flag, so the default entry
            // never shows it.
            bool retiree = fiche.Servie && fiche.retiree;
            avisRetrait.gameObject.SetActive(retiree);
            if (!retiree) { return; }
            avisRetrait.PoserLeTon(UI2BlocDeRefus.Ton.Information);
            avisRetrait.Appliquer();
        }

        /// <summary>
        /// Signaler et masquer ne sont montres que pour une entree servie qui n’est pas
        /// une creation du joueur.
        /// </summary>
        private void PoserLesGestes(UI2Galerie.Fiche fiche)
        {
            // A player's own creation cannot be reported or hidden by that player.
            bool ouverts = fiche.Servie && !UI2Resultat.EstUneCreationDuJoueur(fiche.Identifiant);
            if (boutonSignaler != null) { boutonSignaler.gameObject.SetActive(ouverts); }
            if (boutonMasquer != null) { boutonMasquer.gameObject.SetActive(ouverts); }
        }

        /// <summary>
        /// Le coeur du panneau : un corps montre sa scene de vie une fois le sujet pret,
        /// sinon l’etat du sujet (chargement ou repli) ; une piece montre son art de vitrine.
        /// Un sujet pas encore pret est demande.
        /// </summary>
        private void PoserLeSujet(UI2Galerie.Fiche fiche)
        {
            bool repertoriee = fiche.Servie;
            bool lePersonnage = fiche.sorte == UI2Galerie.Sorte.Corps;
            UI2Resultat.EtatDuContenu etat = repertoriee
                ? UI2Galerie.EtatDuSujet(fiche)
                : UI2Resultat.EtatDuContenu.Inconnu;

            // Any served subject that is not ready is requested again on every compose. Gallery
            // changes then call Poser once more, which lets the scene appear when it is ready.
            if (repertoriee && etat != UI2Resultat.EtatDuContenu.Pret)
            {
                UI2Galerie.AcquerirLeSujet(fiche);
            }

            // Only a Ready state counts as a mounted subject. Loading, Unavailable and Absent all
            // keep the live scene hidden.
            bool visageMonte = etat == UI2Resultat.EtatDuContenu.Pret;
            if (stage != null)
            {
                stage.gameObject.SetActive(repertoriee && lePersonnage && visageMonte);
                if (repertoriee && lePersonnage && visageMonte)
                {
                    stage.Poser(fiche.Identifiant, UI2TailleCreature.Vedette, HatType.None);
                }
            }
            if (artDePiece != null)
            {
                // A piece shows its art as soon as it is served, without waiting for a ready
                // state.
                artDePiece.gameObject.SetActive(repertoriee && !lePersonnage);
                if (repertoriee && !lePersonnage)
                {
                    artDePiece.PoserUnAccessoire(fiche.Identifiant,
                        UI2CarteDeGalerie.TypeDeLaPiece(fiche.Identifiant), null);
                }
            }
            if (etatDuSujet == null) { return; }
            string cle = string.Empty;
            // The status notice only concerns a body whose scene is not mounted. A piece or an
            // unserved entry gets an empty key, so the notice is hidden.
            if (repertoriee && lePersonnage && !visageMonte)
            {
                // Unavailable shows the fallback text; any other state that is not ready shows the
                // loading text.
                cle = etat == UI2Resultat.EtatDuContenu.Indisponible
                    ? "ui2_u5_apercu_repli"
                    : "ui2_u5_apercu_chargement";
            }
            bool affiche = !string.IsNullOrEmpty(cle);
            etatDuSujet.gameObject.SetActive(affiche);
            if (affiche) { etatDuSujet.text = UI2CreationPresentation.Texte(cle); }
        }

        /// <summary>Retrouve l’entree demandee et sa place dans la liste feuilletable.</summary>
        private static UI2Galerie.Fiche Trouver(string identifiant, List<UI2Galerie.Fiche> toutes,
            out int rang)
        {
            for (int i = 0; i < toutes.Count; i++)
            {
                UI2Galerie.Fiche candidate = toutes[i];
                // An ordinal comparison makes identifiers match exactly, with no culture or case
                // folding.
                if (!string.Equals(candidate.Identifiant, identifiant, StringComparison.Ordinal)) { continue; }
                rang = i;
                return toutes[i];
            }
            // Hors de la liste feuilletable : l’entree servie s’affiche sans place,
            // sinon la premiere de la galerie.
            UI2Galerie.Fiche isolee = UI2Galerie.FicheDe(identifiant);
            if (isolee.Servie)
            {
                rang = -1;
                return isolee;
            }
            // An unknown request on a non-empty list falls back to the first entry and gives it
            // index 0.
            if (toutes.Count > 0)
            {
                Debug.LogWarning("[BBBUI2] " + MissingTag
                    + " entree inconnue « " + identifiant
                    + " » — repli sur la premiere de la galerie");
                rang = 0;
                return toutes[0];
            }
            // With an empty list and an unknown request, the default entry is returned. It is not
            // served, so the reporting, hiding and subject parts all stay hidden.
            rang = -1;
            return default(UI2Galerie.Fiche);
        }

        /// <summary>Tests : remet la demande a zero.</summary>
        public static void ResetForTests()
        {
            // Only the static request is reset; the index of a live instance is recomputed at its
            // next compose.
            demandee = string.Empty;
        }
    }
}
