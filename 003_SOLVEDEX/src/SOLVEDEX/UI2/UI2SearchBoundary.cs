using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Sortie d'un ecran du parcours qui porte une regle fonctionnelle.
    ///
    /// UI2Matchmaking est l'autorite de l'annulation : la banniere persistante lance la
    /// tentative, recoit la reponse tardive «Matchmaking cancelled», puis rend la recherche.
    /// Cette frontiere demande donc la confirmation avant de lancer la tentative, et attend
    /// que le client ait vraiment rendu Titre/RECHERCHER avant de continuer la sortie.
    /// </summary>
    public static class UI2SearchBoundary
    {
        public const string FrontiereTag = "UI2_RECHERCHE_FRONTIERE";
        public const string EcranMuetTag = "UI2_RECHERCHE_ECRAN_MUET";
        public const string ConfirmationImpossibleTag = "UI2_RECHERCHE_FRONTIERE_SANS_MODALE";

        public const string TermeTitre = "ui2_mm_frontiere_titre";
        public const string TermeMessageQuitter = "ui2_mm_frontiere_quitter";
        public const string TermeMessageCustom = "ui2_mm_frontiere_custom";

        public enum Frontiere
        {
            Titre = 0,
            Rejoindre = 1,
            Heberger = 2,
            LobbyCustom = 3,
        }

        /// <summary>
        /// Deferred exit: set only once the user confirms and the cancel request is accepted,
        /// cleared by OublierLaTraversee. Only one exit can wait at a time; a later confirmation
        /// replaces it.
        /// </summary>
        static Action traverseeEnAttente;
        static UI2MenuBase hoteDeLaTraversee;
        static int generationDeLaTraversee;

        /// <summary>Une recherche en cours demande confirmation avant franchissement ;
        /// un salon ou une partie ne sont jamais concernes.</summary>
        public static bool DemandeConfirmation(UI2Matchmaking.Etat etat)
        {
            return etat == UI2Matchmaking.Etat.Recherche;
        }

        /// <summary>Texte de l'alerte : l'annulation est toujours nommee comme consequence
        /// (quitter une frontiere de menu tue la recherche en cours).</summary>
        public static string TermeMessage(Frontiere frontiere)
        {
            return frontiere == Frontiere.Titre ? TermeMessageQuitter : TermeMessageCustom;
        }

        /// <summary>Reconnait un ecran de frontiere par son nom : l'ecran de jonction
        /// custom «UI2JoinScreen», ou un salon d'attente.</summary>
        public static bool EstUneFrontiere(string screenName, out Frontiere frontiere)
        {
            frontiere = Frontiere.Titre;
            if (string.IsNullOrEmpty(screenName)) return false;
            if (string.Equals(screenName, "UI2JoinScreen", StringComparison.Ordinal))
            {
                frontiere = Frontiere.Rejoindre;
                return true;
            }
            // «UI2LobbyScreen» pour les 1v1, «UI2LobbyDuosScreen» /
            // «UI2LobbyTriosScreen» pour les salons d'equipes.
            if (string.Equals(screenName, "UI2LobbyScreen", StringComparison.Ordinal)
                || string.Equals(screenName, "UI2LobbyDuosScreen", StringComparison.Ordinal)
                || string.Equals(screenName, "UI2LobbyTriosScreen", StringComparison.Ordinal))
            {
                frontiere = Frontiere.LobbyCustom;
                return true;
            }
            return false;
        }

        /// <summary>Franchit la frontiere : une intention rappelle sa cause (jamais de
        /// modale morte), une recherche demande confirmation, sinon on traverse au tick.</summary>
        public static bool Franchir(Frontiere frontiere, Action traversee)
        {
            if (traversee == null) return false;
            if (UI2Matchmaking.IntentionActive)
            {
                // An active intent blocks the exit unless it is a cancellable search, which still
                // goes through the confirmation below.
                bool enAnnulation = DemandeConfirmation(UI2Matchmaking.Courant) && UI2Matchmaking.PeutAnnuler;
                if (!enAnnulation)
                {
                    string terme = UI2PresentationRecherche.MembreDeLaRecherche
                        ? "ui2_mm_chef" : "ui2_mm_resolution_attente";
                    UI2Bandeau.Annoncer(terme, UI2PresentationRecherche.Traduire(terme), false, null);
                    return false;
                }
            }

            if (!DemandeConfirmation(UI2Matchmaking.Courant))
            {
                traversee();
                return true;
            }

            Debug.Log("[BBBUI2] " + FrontiereTag
                      + " frontiere=" + frontiere
                      + " chrono=" + UI2Matchmaking.ChronoDeRecherche
                      + " consequence=confirmation-demandee-la-traversee-est-differee");
            // Captured now so the confirm callback can drop itself if the session changed while
            // the modal was open.
            int generation = UI2Stubs.GenerationDeSession;
            UI2MenuBase hote = UI2Menus.SommetOuvert();
            bool pose = UI2ConfirmModal.Demander(TermeTitre, TermeMessage(frontiere), () =>
            {
                // The search may have ended on its own or the session reset before the user
                // clicked; then confirming does nothing.
                if (generation != UI2Stubs.GenerationDeSession
                    || UI2Matchmaking.Courant != UI2Matchmaking.Etat.Recherche) return;
                traverseeEnAttente = traversee;
                hoteDeLaTraversee = hote;
                generationDeLaTraversee = generation;
                // Store the exit before requesting the cancel, so a result that arrives during the
                // request still finds it waiting.
                if (!UI2Matchmaking.DemanderAnnulation())
                {
                    // Cancel refused: drop the stored exit so a later unrelated result cannot
                    // trigger it.
                    OublierLaTraversee();
                }
                else
                {
                    // La modale se ferme : le bandeau annonce l'annulation en attente.
                    UI2Bandeau.Annoncer("ui2_mm_annulation_attente",
                        UI2PresentationRecherche.Traduire("ui2_mm_annulation_attente"), false, null);
                }
            });
            if (!pose)
            {
                // Aucune modale montable : ni traversee ni annulation (le CANCEL de la
                // banniere reste la sortie).
                Debug.LogWarning("[BBBUI2] " + ConfirmationImpossibleTag
                                 + " frontiere=" + frontiere
                                 + " consequence=aucune-traversee-et-aucune-annulation (le CANCEL de la banniere reste la sortie)");
            }
            // Returns false even when the modal is shown, because the exit only runs later from
            // ActualiserLaTraversee.
            return false;
        }

        /// <summary>Invariant des ecrans empilables : un ecran sans banniere ne doit pas
        /// peindre en silence tout ou partie d'une recherche posee. Verification
        /// observationnelle (borne a une occurrence par ecran) : elle ne masque rien,
        /// la cause reste affichee par la banniere ou par l'ecran qui la porte.</summary>
        public static bool VerifierQueLEcranPeutPorterLaRecherche(bool porteLaBanniere, string ecran)
        {
            // Reset on any screen that can carry the banner or when no search runs, so the next
            // silent screen logs again.
            if (porteLaBanniere || UI2Matchmaking.Courant != UI2Matchmaking.Etat.Recherche)
            {
                dernierEcranMuet = null;
                return false;
            }
            // Logs once per consecutive screen name, so a per-frame caller does not flood the log.
            if (dernierEcranMuet == ecran) return false;
            dernierEcranMuet = ecran;
            Debug.LogWarning("[BBBUI2] " + EcranMuetTag + " ecran=" + (string.IsNullOrEmpty(ecran) ? "(sans nom)" : ecran)
                             + " chrono=" + UI2Matchmaking.ChronoDeRecherche
                             + " consequence=rappel-partage-attendu-aucune-annulation-implicite");
            return false;
        }

        static string dernierEcranMuet;

        /// <summary>UI2Matchmaking appelle ce point au tick qui rend un resultat : ne traverse
        /// que si l'annulation a vraiment abouti (Courant revenu a Inactif). Une recherche
        /// terminee par une autre voie n'aboutit pas a la traversee : elle est oubliee.</summary>
        public static void ActualiserLaTraversee()
        {
            if (traverseeEnAttente == null) return;
            // A null host skips the host check, so only the session generation can drop the exit
            // then.
            if (generationDeLaTraversee != UI2Stubs.GenerationDeSession
                || (hoteDeLaTraversee != null && (!hoteDeLaTraversee.IsOpen || !hoteDeLaTraversee.isActiveAndEnabled)))
            {
                // Session retombee ou hote ferme par une autre voie : rien a traverser.
                OublierLaTraversee();
                return;
            }
            // Wait without forgetting: the result of the cancel has not arrived yet.
            if (UI2Matchmaking.AnnulationEnCours) return;
            // Only these two reasons count as our cancel; any other end of search forgets the exit
            // without running it.
            bool annule = UI2Matchmaking.Courant == UI2Matchmaking.Etat.Inactif
                && (UI2Matchmaking.DerniereRaison == "mm_cancelled"
                    || UI2Matchmaking.DerniereRaison == "mm_party_cancelled");
            if (annule && hoteDeLaTraversee != null && UI2Menus.SommetOuvert() != hoteDeLaTraversee)
            {
                // Le joueur a change de surface pendant l'annulation : ne pas traverser
                // depuis une autre surface.
                if (UI2Menus.SommetOuvert() is UI2ConfirmModal) return;
                OublierLaTraversee();
                return;
            }
            // Clear the state before invoking, so an exit that reopens a boundary starts clean.
            Action suite = traverseeEnAttente;
            OublierLaTraversee();
            if (annule) suite();
        }

        static void OublierLaTraversee()
        {
            traverseeEnAttente = null;
            hoteDeLaTraversee = null;
            generationDeLaTraversee = 0;
        }
    }
}
