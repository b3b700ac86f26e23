/*
 * Renders one shop offer card. Poser asks UI2ModeleDeLaBoutique.JugerLaFiche to judge the offer
 * and keeps the resulting Fiche in jugement, then fills in the name, rarity tag, info line,
 * tooltip flag and button from that judgement. Activer is wired once to the button's onClick and
 * raises Agir with the judged action, but only while the action is active. PoserLeBouton,
 * PoserLeGlyphe, Activer and the public properties read only the jugement and prixDeLOffre that
 * Poser last stored. Ecrire and Allumer skip writes that would change nothing, so calling Poser
 * again with the same offer leaves the card as it is.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2FicheDOffre : MonoBehaviour
    {
        public TextMeshProUGUI nom;
        public Image etiquette;
        public TextMeshProUGUI etiquetteMot;
        public TextMeshProUGUI info;
        public UI2ButtonStyle bouton;
        public TextMeshProUGUI boutonMot;
        public Image boutonPiece;
        public TextMeshProUGUI boutonPrix;
        public GameObject boutonGlyphe;
        public UI2SurvolDeVitrine survolDeLaRaison;
        public Sprite pieceOr;
        public Sprite pieceCristal;

        /// <summary>
        /// Stays default until Poser gets an offer and goes back to default on a null offer; its
        /// actionActive is then false, so Activer does nothing.
        /// </summary>
        [NonSerialized] private UI2ModeleDeLaBoutique.Fiche jugement;
        /// <summary>
        /// Stops Activer from being added to onClick twice, because Cabler runs from Awake and
        /// again on every Poser.
        /// </summary>
        [NonSerialized] private bool cable;
        /// <summary>
        /// Copied from offer.Prix so that PoserLeBouton, which gets no offer, can still show the
        /// price.
        /// </summary>
        [NonSerialized] private int prixDeLOffre;

        /// <summary>L'appel d'action unique de la fiche : il ne part pas tant que l'action est inactive.</summary>
        public event Action<UI2ModeleDeLaBoutique.ActionDeLaFiche> Agir;

        public UI2ModeleDeLaBoutique.Fiche Jugement => jugement;

        /// <summary>Vrai quand la fiche manque d'or : la raison passe alors par l'info-bulle au survol.</summary>
        public bool RaisonAvecInfobulle =>
            jugement.etat == UI2ModeleDeLaBoutique.EtatDeLaFiche.PasAssez &&
            jugement.monnaie == UI2Boutique.Monnaie.Or;

        /// <summary>L'action active du juge.</summary>
        public bool ActionActive => jugement.actionActive;

        private void Awake()
        {
            Cabler();
        }

        private void Cabler()
        {
            // When bouton is missing or has no Button, cable stays false and the next Poser tries
            // the wiring again.
            if (cable || bouton == null) return;
            Button bouton2 = bouton.GetComponent<Button>();
            if (bouton2 != null)
            {
                bouton2.onClick.AddListener(Activer);
                cable = true;
            }
        }

        /// <summary>Le geste du bouton de la fiche.</summary>
        public void Activer()
        {
            // An action of Aucune is dropped even when actionActive is true.
            if (!jugement.actionActive || jugement.action == UI2ModeleDeLaBoutique.ActionDeLaFiche.Aucune) return;
            Agir?.Invoke(jugement.action);
        }

        /// <summary>Pose la fiche pour l'offre survolée (null : fiche vide). Converge sans rebâtir si l'offre demeure.</summary>
        public UI2ModeleDeLaBoutique.Fiche Poser(UI2ShopOffer offre, string creature, bool horsLigne)
        {
            // Wires the button in case Poser runs before Awake has done it.
            Cabler();
            string langue = UI2Strings.CurrentLanguageCode();
            if (offre == null)
            {
                // A null offer clears the texts and hides the tag and the button, and returns the
                // default judgement.
                jugement = default;
                Ecrire(nom, string.Empty);
                Ecrire(info, string.Empty);
                Allumer(etiquette != null ? etiquette.gameObject : null, false);
                Allumer(bouton != null ? bouton.gameObject : null, false);
                return jugement;
            }

            prixDeLOffre = offre.Prix;
            bool possede = offre.Possede;
            // Worn only counts for an offer that is owned.
            bool porte = possede && offre.Porte;
            UI2SourcesDesObjets.SourceDObjet source = SourceDe(offre, possede);

            // Non-article offers always count as forgeable. An article counts when
            // RetrouverArticle finds it (index >= 0) or when the offer is a set.
            bool forgable = offre.genre != UI2ShopOffer.Genre.Article ||
                UI2ShopOffer.RetrouverArticle(offre.article) >= 0 || offre.EstSet;

            // An owned offer carries no refusal reason, and "insufficient_funds" is blanked here.
            // The judge is given the price and the balance of the offer's own currency instead.
            string raison = possede ? string.Empty : offre.Refus;
            if (raison == "insufficient_funds")
                raison = string.Empty;

            jugement = UI2ModeleDeLaBoutique.JugerLaFiche(offre.Monnaie, offre.Prix,
                UI2Boutique.Solde(offre.Monnaie), possede, porte, Ajustable(offre), source,
                forgable, horsLigne, raison);

            PoserLeNom(offre, langue);

            // Rareté : l'étiquette et son mot.
            int rarete = offre.Rarete;
            // The tag shows only for rarity above 0. At 0 or below its word is left as it was.
            Allumer(etiquette != null ? etiquette.gameObject : null, rarete > 0);
            if (rarete > 0)
            {
                Ecrire(etiquetteMot, UI2Strings.Resolve(UI2Boutique.TermeDeRarete(rarete), langue, string.Empty));
                UI2EtiquetteDeRarete.Peindre(etiquette, etiquetteMot, rarete, UI2EtiquetteDeRarete.Variante.Pleine);
            }

            // Non-articles take their capitalised overtitle. Articles get a family name from the
            // model, in the current language.
            string famille = offre.genre != UI2ShopOffer.Genre.Article
                ? UI2ModeleDeLaBoutique.Capitaliser(offre.Surtitre)
                : UI2ModeleDeLaBoutique.Famille(offre.article, langue);
            string nomCreature = UI2Cosmetiques.NomDeLaCreature(creature);
            Ecrire(info, UI2ModeleDeLaBoutique.LigneDInformation(jugement, famille, nomCreature, langue));
            // Red danger ink for PasAssez, soft ink for every other state.
            if (info != null)
                info.color = jugement.etat == UI2ModeleDeLaBoutique.EtatDeLaFiche.PasAssez
                    ? UI2Clair.DangerTexte : UI2Clair.EncreDouce;
            // The hover tooltip is switched on only for a gold shortfall. Any other reason shows
            // only in the info line.
            if (survolDeLaRaison != null) survolDeLaRaison.actif = RaisonAvecInfobulle;

            PoserLeBouton(langue);
            return jugement;
        }

        private static bool Ajustable(UI2ShopOffer offre)
        {
            return offre.genre == UI2ShopOffer.Genre.Article &&
                offre.article.support == UI2Boutique.SupportDArticle.Cosmetique3D;
        }

        /// <summary>La provenance honnête d'une offre. Hors boutique, il n'y a pas d'article à fouiller.</summary>
        private static UI2SourcesDesObjets.SourceDObjet SourceDe(UI2ShopOffer offre, bool possede)
        {
            // Non-articles get a muted source without any article lookup.
            if (offre.genre != UI2ShopOffer.Genre.Article)
                return new UI2SourcesDesObjets.SourceDObjet { muette = true };
            UI2Boutique.Article article = offre.article;
            bool reliee = UI2ShopOffer.RetrouverArticle(article) >= 0;
            // Deduire gets ownership, whether the article was found, and the pass index. Its
            // result then goes through SansProvenanceInventee.
            return UI2SourcesDesObjets.SansProvenanceInventee(
                UI2SourcesDesObjets.Deduire(article.reference, article.cleDeContenu, possede, null,
                    reliee, true, UI2SourcesDesObjets.IndexDuPasse.Lire()));
        }

        private void PoserLeNom(UI2ShopOffer offre, string langue)
        {
            Ecrire(nom, offre.Nom);
            if (nom != null)
                nom.color = UI2EtiquetteDeRarete.CouleurDuNom(offre.Rarete);
        }

        private void PoserLeBouton(string langue)
        {
            if (bouton == null) return;
            // The button appears only when the judge offers an action. Otherwise the method stops
            // and the price parts keep their last state.
            bool dApplication = jugement.action != UI2ModeleDeLaBoutique.ActionDeLaFiche.Aucune;
            Allumer(bouton.gameObject, dApplication);
            if (!dApplication) return;

            // Le libellé : le mot du bouton, avec son repli.
            Ecrire(boutonMot, UI2Strings.Resolve(UI2ModeleDeLaBoutique.TermeDeLAction(jugement.action),
                langue, UI2ModeleDeLaBoutique.RepliDeLAction(jugement.action)));

            // Le prix : les règles du juge ; un objet possédé n'en porte pas.
            bool prixVisible = UI2ModeleDeLaBoutique.PrixDansLeBouton(jugement.action) &&
                !(jugement.etat == UI2ModeleDeLaBoutique.EtatDeLaFiche.Possede);
            Allumer(boutonPrix != null ? boutonPrix.gameObject : null, prixVisible);
            Allumer(boutonPiece != null ? boutonPiece.gameObject : null, prixVisible);
            if (prixVisible)
            {
                // « Recharger » montre le manque, pas le prix de l'objet.
                int afficher = jugement.action == UI2ModeleDeLaBoutique.ActionDeLaFiche.Recharger
                    ? jugement.manque : 0;
                // Example: Recharger with manque 120 shows 120. With manque 0, or for any other
                // action, it shows the offer price, and a price of -5 shows as 0.
                Ecrire(boutonPrix, UI2TauxDAffichage.Nombre(afficher > 0 ? afficher : Math.Max(0, prixDeLOffre), langue));
                UI2Prix.Peindre(boutonPrix, boutonPiece, jugement.prix, null);
                // Crystal coin for CristalViolet, gold coin for every other currency.
                if (boutonPiece != null)
                    boutonPiece.sprite = jugement.monnaie == UI2Boutique.Monnaie.CristalViolet ? pieceCristal : pieceOr;
            }

            // Jaune, sauf pour « Ajuster ».
            PoserLeJaune(bouton, jugement.action != UI2ModeleDeLaBoutique.ActionDeLaFiche.Ajuster);
            // Greys the button out when inactive; Activer still checks actionActive on its own.
            bouton.SetUsable(jugement.actionActive);
            // PoserLeGlyphe reads only jugement and the current device, so it can be run again by
            // itself when the device changes.
            PoserLeGlyphe();
        }

        /// <summary>Le glyphe du bouton : sous manette seulement, et quand l'action est active.</summary>
        public void PoserLeGlyphe()
        {
            // The glyph shows only on a gamepad, and only while the action is active.
            Allumer(boutonGlyphe,
                UI2Peripherique.Courant == UI2Peripherique.Genre.Manette && jugement.actionActive);
        }

        /// <summary>Jaune ou bleu, par le preset de la surface « Fond » du bouton.</summary>
        public static void PoserLeJaune(UI2ButtonStyle bouton, bool jaune)
        {
            if (bouton == null) return;
            // Looks for a direct child named "Fond". Without it, or without a UI2Surface on it,
            // nothing changes.
            Transform fond = bouton.transform.Find("Fond");
            UI2Surface surface = fond != null ? fond.GetComponent<UI2Surface>() : null;
            if (surface == null) return;
            // Yellow maps to BoutonPoseur and blue to BoutonAchat. The preset is set only when it
            // differs, so repeated calls do no work.
            UI2Surface.Preset voulu = jaune ? UI2Surface.Preset.BoutonPoseur : UI2Surface.Preset.BoutonAchat;
            if (surface.preset != voulu)
                surface.PoserLePreset(voulu, true);
        }

        private static void Ecrire(TMP_Text texte, string valeur)
        {
            // A null value is written as empty text, and the setter is skipped when the text is
            // already equal.
            if (texte != null && texte.text != valeur)
                texte.text = valeur ?? string.Empty;
        }

        private static void Allumer(GameObject go, bool actif)
        {
            // Comparing activeSelf first avoids a SetActive call when the state would not change.
            if (go != null && go.activeSelf != actif)
                go.SetActive(actif);
        }
    }
}
