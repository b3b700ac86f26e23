using System;
using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Menu Partie en main (ECRANS_UI2 feuille 06/11) : volumes, vibration,
    /// chat du salon, roster, reprendre / controles / quitter, et le bouton
    /// "Terminer en victoire" quand une offre de victoire est en cours.
    /// Le depart ouvre la modale de depart de partie dediee. Quand l'offre
    /// de victoire est en cours, le bouton prend la place de l'avertissement.
    /// </summary>
    public sealed class UI2MatchMenuScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2MatchMenuScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2MatchMenuScreen";
        public const string RefusTag = "UI2_MATCH_REFUS";
        public const string ReglageTag = "UI2_MATCH_REGLAGE";
        public const string CapabiliteMatchEnCours = "match_live";
        public const string CapabiliteEcranControles = "controls_screen";
        public const string RaisonMatchAbsent = "match_absent";
        public const string RaisonControlesAilleurs = "controles_ailleurs";
        private const string Prefixe = "[BBBUI2] ";

        public Slider curseurGeneral;
        public Slider curseurMusique;
        public Slider curseurEffets;
        public TextMeshProUGUI valeurGeneral;
        public TextMeshProUGUI valeurMusique;
        public TextMeshProUGUI valeurEffets;
        public UI2Switch vibration;
        public UI2ButtonStyle boutonControles;
        public UI2ButtonStyle boutonQuitter;
        public UI2ButtonStyle promptFermer;
        public TextMeshProUGUI raison;

        /// <summary>True quand le menu porte la forme claire (feuille 11) : 
        /// l'inventaire, les reglages, une carte plus large et le roster.</summary>
        public bool clair;
        public UI2ButtonStyle boutonReprendre;
        public RectTransform cartouche;
        public RectTransform contenu;
        public RectTransform titreRect;
        public RectTransform colonneDroite;
        public RectTransform panneauJoueurs;
        public LigneJoueur[] lignesJoueurs;
        public RectTransform zoneChat;
        public UI2IconeChatSalon chatIcone;
        /// <summary>Couleurs des pastilles de presence : l'une pour une place
        /// occupee, l'autre pour un siege abandonne.</summary>
        public Color teintePresent = Color.white;
        public Color teinteAbsent = Color.white;
        /// <summary>Hauteur du menu hors panneaux (cartouche, garde, lignes).</summary>
        public float hauteurHorsContenu;
        /// <summary>Hauteur minimale de la colonne gauche.</summary>
        public float hauteurColonneGauche;
        /// <summary>Les creatures des assis, portant la tenue de leur ligne de match.</summary>
        public UI2CreatureStage[] mascottes;
        public UI2ButtonStyle boutonVictoire;
        public GameObject avertissement;
        private bool offreDeVictoire;
        private bool navigationDeReprendreRelevee;
        private Navigation navigationDeReprendre;

        /// <summary>Le geste "terminer en victoire".</summary>
        public const string VictoireTag = "UI2_MENU_PARTIE_VICTOIRE";

        /// <summary>La sourdine locale : un clic arme ou coupe la regle du siege.</summary>
        public const string SourdineTag = "UI2_MENU_PARTIE_SOURDINE";

        private bool cable;

        /// <summary>Vide quand l'ecran des reglages existe, sinon la raison du refus.</summary>
        public static string JugerLesReglages()
        {
            if (UI2Menus.Get("UI2SettingsScreen") == null)
            {
                return RaisonReglagesAbsents;
            }
            return string.Empty;
        }

        /// <summary>Ouvre les reglages par-dessus le menu. Tant que l'ecran n'existe pas,
        /// la raison est montree.</summary>
        public void OuvrirLesReglages()
        {
            string refus = JugerLesReglages();
            if (!string.IsNullOrEmpty(refus))
            {
                MontrerLaRaison(refus, "reglages");
                return;
            }
            // The reason is shown if the modal does not open even though the screen exists.
            if (UI2Menus.OpenModal("UI2SettingsScreen"))
            {
                Debug.Log(Prefixe + RefusTag + " geste=reglages etat=ouvert-par-dessus");
                return;
            }
            MontrerLaRaison(RaisonReglagesAbsents, "reglages");
        }

        public bool OffreDeVictoire => offreDeVictoire;

        /// <summary>La revendication reelle (via UI2GameBridge), injectable pour les essais.</summary>
        public static Func<bool> RevendicationHook { get; set; }

        public int JoueursAffiches { get; private set; }
        public bool ChatAffiche { get; private set; }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            base.Init();
            CablerUneFois();
            Poser();
            // When this stub flag is set, opening the menu goes straight to the leave gesture.
            if (UI2Stubs.GesteDeRefusDeMatch)
            {
                QuitterLaPartie();
            }
        }

        private void CablerUneFois()
        {
            // Called from both OnSetup and Init. The flag keeps listeners from being added twice,
            // which would make each click fire twice.
            if (cable)
            {
                return;
            }
            cable = true;
            Brancher(promptFermer, Fermer);
            Brancher(boutonReprendre, Fermer);
            // en forme claire, le bouton mene aux reglages ; sinon aux controles
            Brancher(boutonControles, clair ? (UnityAction)OuvrirLesReglages : OuvrirLesControles);
            Brancher(boutonQuitter, QuitterLaPartie);
            Brancher(boutonVictoire, TerminerEnVictoire);
            // la sourdine de chaque siege : un clic 
            // bascule la regle locale du siege et repeint le pupitre.
            if (lignesJoueurs != null)
            {
                for (int i = 0; i < lignesJoueurs.Length; i++)
                {
                    // The index is copied so that each lambda captures its own row index, not the
                    // loop variable.
                    int rang = i;
                    if (lignesJoueurs[i] != null)
                    {
                        Brancher(lignesJoueurs[i].sourdine, () => BasculerLaSourdine(rang));
                    }
                }
            }
            if (boutonControles != null)
            {
                // A refused click still does the gesture, so its reason text gets shown instead of
                // the click being ignored silently.
                boutonControles.onRefuse += _ =>
                {
                    if (clair)
                    {
                        OuvrirLesReglages();
                        return;
                    }
                    OuvrirLesControles();
                };
            }
            if (boutonQuitter != null)
            {
                boutonQuitter.onRefuse += _ => QuitterLaPartie();
            }
            BrancherLeCurseur(curseurGeneral, valeurGeneral, "general", string.Empty);
            // le vrai bus Musique et le vrai Sfx
            BrancherLeCurseur(curseurMusique, valeurMusique, "musique", CleMusique);
            BrancherLeCurseur(curseurEffets, valeurEffets, "effets", CleEffets);
            if (vibration != null && vibration.toggle != null)
            {
                vibration.toggle.onValueChanged.AddListener(actif =>
                    PoserEtAppliquer(CleVibration, actif ? 1 : 0));
            }
        }

        private static void Brancher(UI2ButtonStyle style, UnityAction action)
        {
            Button button = style != null ? style.GetComponent<Button>() : null;
            if (button != null)
            {
                button.onClick.AddListener(action);
            }
        }

        private void BrancherLeCurseur(Slider curseur, TextMeshProUGUI valeur, string sujet, string cleDuJeu)
        {
            if (curseur == null)
            {
                return;
            }
            // eteint ET EXPLIQUE tant qu'aucun bus n'est branche
            if (string.IsNullOrEmpty(cleDuJeu))
            {
                curseur.interactable = false;
                Debug.Log(Prefixe + ReglageTag + " sujet=" + sujet + " statut=eteint raison=" + RaisonSansBusMaitre);
                return;
            }
            string cle = sujet;
            string cleJeu = cleDuJeu;
            TextMeshProUGUI cible = valeur;
            // Uses the Debug.Log value of the slider directly; the stored value is the step, so
            // the percentage label can show a value the preference cannot hold exactly.
            curseur.onValueChanged.AddListener(v =>
            {
                PoserEtAppliquer(cleJeu, CranDepuisLePourcentage(Mathf.RoundToInt(v)));
                EcrireLePourcentage(cible, Mathf.RoundToInt(v));
                Debug.Log(Prefixe + ReglageTag + " sujet=" + cle + " valeur=" + Mathf.RoundToInt(v));
            });
        }

        /// <summary>Pourcentage (0..100, le curseur) → cran (0..10, la preference du jeu).</summary>
        public static int CranDepuisLePourcentage(int pourcentage)
        {
            // Maps a 0..100 percentage to a 0..10 step, rounding to the nearest step. For example,
            // 47 gives 4.7, which rounds to 5, and 150 is clamped to 100 and gives 10.
            return Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(pourcentage, 0, 100) * 10 / 100f), 0, 10);
        }

        /// <summary>Cran (0..10) → pourcentage (0..100) du curseur.</summary>
        public static int PourcentageDepuisLeCran(int cran)
        {
            // Inverse of the step mapping, with integer math exact for every step. For example, 7
            // gives 70. A slider left at 47 is stored as step 5 and is shown as 50 on the next
            // Poser.
            return Mathf.Clamp(cran, 0, 10) * 100 / 10;
        }

        private void PoserEtAppliquer(string cle, int valeur)
        {
            if (!UI2Reglages.Poser(cle, valeur))
            {
                return;
            }
            string raison;
            // When applying fails, the staged value is discarded so that settings match what the
            // game really uses, and the reason is shown.
            if (!UI2Reglages.Appliquer(out raison))
            {
                // rien d'applique : on revient a la realite du jeu, cause montree.
                UI2Reglages.Oublier();
                MontrerLaRaison(raison, "reglage-" + cle);
            }
        }

        public void Poser()
        {
            PoserLeCurseur(curseurGeneral, valeurGeneral, UI2Stubs.VolumeGeneral);
            PoserLeCurseur(curseurMusique, valeurMusique, PourcentageDepuisLeCran(UI2Reglages.Valeur(CleMusique)));
            PoserLeCurseur(curseurEffets, valeurEffets, PourcentageDepuisLeCran(UI2Reglages.Valeur(CleEffets)));
            if (vibration != null)
            {
                // Set without raising the event, so opening the menu does not write the vibration
                // preference back.
                vibration.PoserSansEvenement(UI2Reglages.Valeur(CleVibration) != 0);
            }
            // Order matters: the reason is cleared before capabilities and players are set, and
            // the card is sized last because it depends on JoueursAffiches and the victory offer
            // state.
            EffacerLaRaison();
            AppliquerLesCapacites();
            PoserLesJoueurs();
            PoserLOffreDeVictoire(UI2GameBridge.OffreDeVictoireCourante);
            AjusterLaCarte();
        }

        /// <summary>L'offre visible ou non ; l'avertissement de 
        /// "terminer la partie" ne s'affiche qu'au recul du bouton.</summary>
        public void PoserLOffreDeVictoire(bool active)
        {
            // A requested offer still counts as inactive when there is no victory button. This
            // keeps TerminerEnVictoire from claiming a victory that the menu cannot show.
            bool visible = active && boutonVictoire != null;
            offreDeVictoire = visible;
            if (boutonVictoire != null && boutonVictoire.gameObject.activeSelf != visible)
            {
                boutonVictoire.gameObject.SetActive(visible);
            }
            // The warning is shown exactly when the victory button is hidden. It is only toggled
            // when it is out of step, so repeated calls do no SetActive work.
            if (avertissement != null && avertissement.activeSelf == visible)
            {
                avertissement.SetActive(!visible);
            }
            ChainerLaVictoire(visible);
        }

        private void ChainerLaVictoire(bool active)
        {
            Selectable reprendreSelectable = boutonReprendre != null
                ? boutonReprendre.GetComponent<Selectable>()
                : null;
            Selectable victoireSelectable = boutonVictoire != null
                ? boutonVictoire.GetComponent<Selectable>()
                : null;
            if (reprendreSelectable == null || victoireSelectable == null)
            {
                return;
            }
            // The resume button's navigation is captured once, before any change. Each call starts
            // again from that captured state, so turning the offer off puts back the original
            // navigation rather than the explicit upward link.
            if (!navigationDeReprendreRelevee)
            {
                navigationDeReprendre = reprendreSelectable.navigation;
                navigationDeReprendreRelevee = true;
            }
            Navigation reprendre = navigationDeReprendre;
            if (active)
            {
                // la manette remonte de reprendre vers le bouton de victoire
                reprendre.mode = Navigation.Mode.Explicit;
                reprendre.selectOnUp = victoireSelectable;
                Navigation victoire = victoireSelectable.navigation;
                victoire.mode = Navigation.Mode.Explicit;
                victoire.selectOnDown = reprendreSelectable;
                victoire.selectOnUp = null;
                victoire.selectOnLeft = null;
                // The victory button's right neighbour is copied from the captured resume
                // navigation, not from the live one, which may already point at the victory
                // button.
                victoire.selectOnRight = navigationDeReprendre.selectOnRight;
                victoireSelectable.navigation = victoire;
            }
            reprendreSelectable.navigation = reprendre;
        }

        /// <summary>Revendique la victoire quand l'offre est en cours ; 
        /// ferme le menu si la revendication est envoyee.</summary>
        public void TerminerEnVictoire()
        {
            // Does nothing unless the offer is visible, so a stale click after the offer ends
            // cannot send a claim.
            if (!offreDeVictoire)
            {
                return;
            }
            // A hook that has been set replaces the bridge call completely. When it returns false,
            // the menu stays open and the offer stays visible.
            Func<bool> revendique = RevendicationHook;
            bool envoye = revendique != null ? revendique() : UI2GameBridge.RevendiquerLaVictoire();
            Debug.Log(Prefixe + VictoireTag + " geste=terminer-victoire envoye=" + (envoye ? 1 : 0));
            if (envoye)
            {
                PoserLOffreDeVictoire(false);
                Fermer();
            }
        }

        private static void PoserLeCurseur(Slider curseur, TextMeshProUGUI valeur, int pourcentage)
        {
            int borne = Mathf.Clamp(pourcentage, 0, 100);
            if (curseur != null)
            {
                // SetValueWithoutNotify keeps Poser from firing the listeners, which would write
                // the preferences again and log changes.
                curseur.SetValueWithoutNotify(borne);
            }
            EcrireLePourcentage(valeur, borne);
        }

        private static void EcrireLePourcentage(TextMeshProUGUI cible, int pourcentage)
        {
            if (cible == null)
            {
                return;
            }
            cible.text = UI2Strings.Format(
                TermeValeurPourcent,
                UI2Strings.CurrentLanguageCode(),
                "{0}%",
                pourcentage.ToString());
        }

        private void AppliquerLesCapacites()
        {
            if (boutonQuitter != null)
            {
                boutonQuitter.SetUsable(string.IsNullOrEmpty(JugerLeDepart()));
            }
            if (boutonControles != null)
            {
                // reglages au clair, controles sinon
                boutonControles.SetUsable(string.IsNullOrEmpty(
                    clair ? JugerLesReglages() : JugerLesControles()));
            }
        }

        public const string CleMusique = "musicVolume";
        public const string CleEffets = "sfxVolume";
        public const string CleVibration = "vibrationEnabled";
        public const string RaisonSansBusMaitre = "aucun-bus-maitre-dans-le-jeu";
        public const string TermeValeurPourcent = "ui2_match_valeur_pourcent";
        public const string RaisonReglagesAbsents = "reglages_absents";
        /// <summary>
        /// Seat for each roster row, filled in during PoserLesJoueurs and read on mute clicks. A
        /// value of -1 means the row has no seat to mute. There are six rows.
        /// </summary>
        private readonly int[] siegesDesLignes = { -1, -1, -1, -1, -1, -1 };

        /// <summary>Vide quand un match est en cours, sinon la raison du refus de depart.</summary>
        public static string JugerLeDepart()
        {
            if (!UI2Capabilities.IsAvailable(CapabiliteMatchEnCours))
            {
                return RaisonMatchAbsent;
            }
            return string.Empty;
        }

        /// <summary>Vide quand l'ecran de controles est disponible, sinon la raison du refus.</summary>
        public static string JugerLesControles()
        {
            if (!UI2Capabilities.IsAvailable(CapabiliteEcranControles))
            {
                return RaisonControlesAilleurs;
            }
            return string.Empty;
        }

        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        /// <summary>Le depart de partie OUVRE la modale de confirmation dediee 
        /// (ECRANS_UI2 feuille 05) ; sans match en cours, la raison est montree.</summary>
        public void QuitterLaPartie()
        {
            string motif = JugerLeDepart();
            if (!string.IsNullOrEmpty(motif))
            {
                MontrerLaRaison(motif, "quitter");
                return;
            }
            // If the leave modal does not open, nothing happens apart from the warning log. The
            // match is never left without confirmation.
            if (UI2Menus.OpenModal("UI2LeaveMatchModal"))
            {
                Debug.Log(Prefixe + RefusTag + " geste=quitter etat=confirmation-demandee");
                return;
            }
            Debug.LogWarning(Prefixe + RefusTag + " geste=quitter raison=modale-de-depart-absente consequence=aucun-depart", this);
        }

        public void OuvrirLesControles()
        {
            string motif = JugerLesControles();
            if (!string.IsNullOrEmpty(motif))
            {
                MontrerLaRaison(motif, "controles");
                return;
            }
            // Even with the capability available, no controls screen opens here, and only a
            // warning is logged.
            Debug.LogWarning(Prefixe + RefusTag + " geste=controles raison=capacite-ouverte-sans-ecran-branche", this);
        }

        private void Update()
        {
            // Only the open top menu reacts to input, so Cancel closes the overlaid settings and
            // not this menu beneath them.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu())
            {
                return;
            }
            if (ReadCancelDown())
            {
                Fermer();
                return;
            }
            // l'icone de chat qui apparait ou disparait en cours 
            // de match recompose la carte.
            if (clair && chatIcone != null && ChatAffiche != UI2ChatSalon.IconeVisible)
            {
                AjusterLaCarte();
            }
        }

        /// <summary>Largeur de la carte du match (688 sans roster ni chat, 1248 avec un 
        /// panneau ou le chat, feuille 11).</summary>
        public static float LargeurDeLaCarte(bool roster, bool chat)
        {
            // Either the roster or the chat alone is enough to widen the card to 1248.
            return (roster || chat) ? 1248f : 688f;
        }

        /// <summary>Hauteur du panneau des joueurs (en-tete + lignes + intervalles).</summary>
        public static float HauteurDuPanneauJoueurs(int lignes)
        {
            if (lignes <= 0)
            {
                return 0f;
            }
            // With four lines, this is 72 for the header, plus four row heights, plus 3 gaps of 4,
            // plus 8 of bottom padding. With zero or fewer lines the result is 0, so no header is
            // laid out.
            return 72f + lignes * UI2Clair.LigneJoueurDePartie.y
                + (lignes - 1) * 4f + 8f;
        }

        /// <summary>Le chat garde sa hauteur, plus de quatre joueurs le resserrent.</summary>
        public static float HauteurDeChat(int lignes)
        {
            // With more than four players the chat shrinks to 256, so the right column stays
            // within the card.
            return lignes > 4 ? 256f : 344f;
        }

        /// <summary>Hauteur de la colonne droite, chat compris (16 de garde 
        /// entre le panneau et le chat, nul quand le panneau manque).</summary>
        public static float HauteurDeLaColonneDroite(int lignes, bool chat)
        {
            float hauteur = HauteurDuPanneauJoueurs(lignes);
            if (chat)
            {
                // The 16 gap goes in only when there is a players panel above the chat. Chat alone
                // therefore starts at the top of the column.
                hauteur += (hauteur > 0f ? 16f : 0f) + HauteurDeChat(lignes);
            }
            return hauteur;
        }

        /// <summary>Le siege d'une ligne de roster (negatif sans siege).</summary>
        public static int SiegeDeLaLigne(UI2Stubs.LigneDeMatch ligne)
        {
            return UI2TenueDesJoueurs.SiegeDeLaLigne(ligne);
        }

        private static string PseudoDeLHote()
        {
            // Scans seats 0 through 5 and returns the first occupied host seat with a non-blank
            // name, trimmed. If there is none, it returns an empty string and no row gets the host
            // chip.
            for (int siege = 0; siege < 6; siege++)
            {
                UI2LobbySession.Siege vue = UI2LobbySession.SiegeAt(siege);
                if (vue.hote && vue.occupe && !string.IsNullOrWhiteSpace(vue.pseudo))
                {
                    return vue.pseudo.Trim();
                }
            }
            return string.Empty;
        }

        private void PoserLesJoueurs()
        {
            JoueursAffiches = 0;
            if (lignesJoueurs == null)
            {
                return;
            }
            IList<UI2Stubs.LigneDeMatch> lignes = UI2Stubs.LignesDeMatch;
            for (int i = 0; i < lignesJoueurs.Length; i++)
            {
                LigneJoueur vue = lignesJoueurs[i];
                if (vue == null || vue.racine == null)
                {
                    continue;
                }
                // Rows with no matching match line are hidden. JoueursAffiches counts only the
                // rows that are shown, and the card layout uses that count.
                bool utilisee = lignes != null && i < lignes.Count;
                vue.racine.SetActive(utilisee);
                if (!utilisee)
                {
                    continue;
                }
                UI2Stubs.LigneDeMatch ligne = lignes[i];
                JoueursAffiches++;
                if (vue.pseudo != null)
                {
                    vue.pseudo.text = ligne.pseudo ?? string.Empty;
                }
                if (vue.pastille != null)
                {
                    vue.pastille.color = ligne.absent ? teinteAbsent : teintePresent;
                }
                if (vue.chipBot != null)
                {
                    vue.chipBot.SetActive(ligne.bot);
                }
                if (vue.chipHote != null)
                {
                    // The host's name is matched against the row name without regard to case. Two
                    // players with names that differ only in case would both get the host chip.
                    string hote = PseudoDeLHote();
                    vue.chipHote.SetActive(!ligne.bot
                        && !string.IsNullOrEmpty(hote)
                        && string.Equals(hote, ligne.pseudo, StringComparison.OrdinalIgnoreCase));
                }
                if (vue.selection != null)
                {
                    // la ligne entouree du jeu : le siege local
                    vue.selection.SetActive(UI2Stubs.EstLaLigneLocale(ligne));
                }
                if (vue.portrait != null)
                {
                    UI2AmiLigne.PoserLAvatar(vue.portrait, vue.camee, ligne.creature ?? string.Empty);
                }
                PoserLaSourdine(i, vue, ligne);
            }
            if (mascottes != null)
            {
                for (int i = 0; i < mascottes.Length; i++)
                {
                    if (mascottes[i] == null)
                    {
                        continue;
                    }
                    // A mascot is cleared for an absent player or an empty index, even when that
                    // row's creature is known.
                    string creature = lignes != null && i < lignes.Count && !lignes[i].absent
                        ? lignes[i].creature
                        : string.Empty;
                    if (string.IsNullOrEmpty(creature))
                    {
                        mascottes[i].Vider();
                    }
                    else
                    {
                        mascottes[i].Poser(creature, UI2TailleCreature.Carte,
                            UI2TenueDesJoueurs.DUneLigneDeMatch(lignes[i]));
                    }
                }
            }
        }

        /// <summary>La sourdine locale DU SIEGE : le bouton n'apparait que pour 
        /// un joueur distant present, l'etat coupe/lu se repeint a chaque pose du match.</summary>
        private void PoserLaSourdine(int rang, LigneJoueur vue, UI2Stubs.LigneDeMatch ligne)
        {
            int siege = SiegeDeLaLigne(ligne);
            // Rows beyond the six tracked slots get no seat recorded, so their mute click does
            // nothing.
            if (rang >= 0 && rang < siegesDesLignes.Length)
            {
                siegesDesLignes[rang] = siege;
            }
            if (vue.sourdine == null)
            {
                return;
            }
            // The mute button shows only for a remote human who is present and has a seat. A
            // hidden button is always painted as not muted.
            bool visible = siege >= 0 && !ligne.bot && !ligne.absent
                && !UI2Stubs.EstLaLigneLocale(ligne);
            vue.sourdine.gameObject.SetActive(visible);
            PeindreLaSourdine(vue, visible && SourdineDesEmotes.EstCoupe(siege));
        }

        /// <summary>Coupee : le glyphe prend l'encre douce et la barre apparait.</summary>
        private static void PeindreLaSourdine(LigneJoueur vue, bool coupe)
        {
            if (vue.sourdineGlyphe != null)
            {
                vue.sourdineGlyphe.color = coupe ? UI2Clair.EncreDouce : UI2Clair.Encre;
            }
            if (vue.sourdineBarre != null)
            {
                vue.sourdineBarre.SetActive(coupe);
            }
        }

        /// <summary>Le clic : la sourdine coupe ou rearme pour le siege, le
        /// pupitre se repeint.</summary>
        public void BasculerLaSourdine(int rang)
        {
            if (lignesJoueurs == null || rang < 0
                || rang >= lignesJoueurs.Length
                || rang >= siegesDesLignes.Length)
            {
                return;
            }
            // Uses the seat recorded at the last layout. Between layouts, a click applies to that
            // seat even if the roster has changed since.
            int siege = siegesDesLignes[rang];
            if (siege < 0)
            {
                return;
            }
            bool coupe = SourdineDesEmotes.Basculer(siege);
            if (lignesJoueurs[rang] != null)
            {
                PeindreLaSourdine(lignesJoueurs[rang], coupe);
            }
            Debug.Log(Prefixe + SourdineTag + " seat=" + siege + " coupe=" + coupe);
        }

        /// <summary>Le dimensionnement de la feuille : la carte recoit la hauteur 
        /// de sa colonne la plus haute, le titre et le chat se 
        /// recollent a leur place.</summary>
        private void AjusterLaCarte()
        {
            // Sizing applies only in the light form. The other form keeps its prefab size.
            if (!clair || cartouche == null)
            {
                return;
            }
            bool portraits = JoueursAffiches > 0;
            // l'icone de chat n'apparait qu'en cours de match.
            bool chat = chatIcone != null && UI2ChatSalon.IconeVisible;
            ChatAffiche = chat;
            float largeur = LargeurDeLaCarte(portraits, chat);
            float colonneDroiteHauteur = HauteurDeLaColonneDroite(JoueursAffiches, chat)
                - (portraits || chat ? 128f : 0f);
            float utile = Mathf.Max(hauteurColonneGauche, colonneDroiteHauteur);
            // Card height is rounded up to a multiple of 8. For example, a non-content height of
            // 200 plus a useful height of 400, minus 80, gives 520, which stays 520. A total of
            // 521 would become 528.
            float hauteur = Mathf.Ceil((hauteurHorsContenu + utile - 80f) / 8f) * 8f;
            cartouche.sizeDelta = new Vector2(largeur, hauteur);
            // hors variante compacte, la carte se colle au bord du haut
            if (!UI2VarianteCompacte.EstUneVariante(this))
            {
                cartouche.anchoredPosition = new Vector2(cartouche.anchoredPosition.x, -40f);
            }
            if (contenu != null)
            {
                contenu.sizeDelta = new Vector2(largeur - 128f, utile);
            }
            if (titreRect != null)
            {
                // Puts the title at a fixed offset from the card's left edge (64 + 32 + 280). The
                // title therefore follows when the card switches between 688 and 1248 wide.
                titreRect.anchoredPosition = new Vector2(
                    -largeur * 0.5f + 64f + 32f + 280f,
                    titreRect.anchoredPosition.y);
            }
            if (colonneDroite != null)
            {
                colonneDroite.gameObject.SetActive(portraits || chat);
            }
            if (panneauJoueurs != null)
            {
                panneauJoueurs.gameObject.SetActive(portraits);
                panneauJoueurs.sizeDelta = new Vector2(
                    panneauJoueurs.sizeDelta.x, HauteurDuPanneauJoueurs(JoueursAffiches));
            }
            if (zoneChat != null)
            {
                float zone = HauteurDeChat(JoueursAffiches);
                zoneChat.sizeDelta = new Vector2(zoneChat.sizeDelta.x, zone);
                // The chat is placed by its centre: panel height, plus the 16 gap when portraits
                // are shown, plus half the chat height, measured downward.
                zoneChat.anchoredPosition = new Vector2(
                    zoneChat.anchoredPosition.x,
                    -(HauteurDuPanneauJoueurs(JoueursAffiches)
                        + (portraits ? 16f : 0f) + zone * 0.5f));
            }
            Debug.Log(Prefixe + ReglageTag + " carte=" + largeur.ToString("F0")
                + "x" + hauteur.ToString("F0") + " joueurs=" + JoueursAffiches
                + " chat=" + (chat ? 1 : 0));
        }

        private void MontrerLaRaison(string code, string geste)
        {
            if (raison != null)
            {
                // The text is set from the reason code through ReasonText. The same code and text
                // are logged for tracing.
                raison.gameObject.SetActive(true);
                raison.text = UI2Capabilities.ReasonText(code);
            }
            Debug.Log(Prefixe + RefusTag + " geste=" + geste + " raison=" + code
                + " texte=" + UI2Capabilities.ReasonText(code), this);
        }

        private void EffacerLaRaison()
        {
            if (raison != null)
            {
                raison.text = string.Empty;
                raison.gameObject.SetActive(false);
            }
        }

        #region Le pupitre : lit les vrais joueurs du jeu

        /// <summary>Une ligne du pupitre : la selection marque ta ligne, la mini de 
        /// l'AVATAR partagé, les chips sont les badges de place (bot / hôte du salon), 
        /// la pastille porte l'absent.</summary>
        [Serializable]
        public sealed class LigneJoueur
        {
            public GameObject racine;
            public GameObject selection;
            /// <summary>Le cadre de l'avatar que le jeu peint avec la mini du personnage.</summary>
            public Image portrait;
            public Image camee;
            public Image pastille;
            public TextMeshProUGUI pseudo;
            public GameObject chipBot;
            public GameObject chipHote;
            /// <summary>La sourdine locale du siege : le glyphe seul arme, 
            /// la barre coupe.</summary>
            public UI2ButtonStyle sourdine;
            public Image sourdineGlyphe;
            public GameObject sourdineBarre;
        }

        #endregion
    }
}
