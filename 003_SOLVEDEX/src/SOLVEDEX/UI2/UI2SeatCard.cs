/*
 * Fills one lobby seat card from a UI2LobbySession.Siege. Appliquer first switches the empty and
 * occupied blocks, the host crown, the bot gear and the swap button, then tries to place the real
 * creature on the stage and shows the portrait vignette only when the stage served nothing. The
 * clair flag picks between two looks: one shows ready and not-ready tints, the other reuses the
 * team tint passed in. Every visibility switch goes through Allumer, so repeated calls only change
 * what differs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UI2 — une carte de slot du salon : vide (boutons d'invitation et d'ajout de bot pour
    /// l'hote), ou occupee avec nom, creature, jeton pret, couronne de l'hote et rouage des
    /// bots. Les modes equipes montrent en plus un bouton echanger sur les sieges adverses.
    /// </summary>
    public sealed class UI2SeatCard : MonoBehaviour
    {
        public Image cadre;
        public Image portrait;
        public Image lueurSilhouette;
        public UI2CreatureStage stage;
        public GameObject silhouette;
        public TextMeshProUGUI pseudo;
        public Image jeton;
        public Sprite jetonPret;
        public Sprite jetonPasPret;
        public TextMeshProUGUI etat;
        public Image pastille;
        public GameObject couronne;
        public GameObject rouage;
        public GameObject echange;
        public GameObject blocVide;
        public UI2ButtonStyle boutonInviter;
        public UI2ButtonStyle boutonAjouterBot;
        public GameObject blocOccupe;
        public GameObject fondOccupe;
        public UI2ButtonStyle bouton;
        public int slot;
        public bool clair;
        public Image chipEtat;
        public Color teintePret = Color.white;
        public Color teintePasPret = Color.white;
        public Color encrePret = Color.white;
        public Color encrePasPret = Color.white;
        /// <summary>
        /// Rewritten on every Appliquer as the opposite of siege.occupe, so it reflects the last
        /// seat applied.
        /// </summary>
        public bool EstVide { get; private set; }

        /// <summary>Tenue du siège affiché dans sa carte de lobby : la tenue du joueur
        /// local (soi), sinon la tenue du compte occupant ; sans compte, UI2LoadoutsDAutrui
        /// se rabat sur le pseudo (ou rien si le nom est servi).</summary>
        public static UI2Tenue TenueDuSiege(UI2LobbySession.Siege siege)
        {
            // The order matters: the local seat wins, then the account, then the pseudo fallback;
            // when nomServi is true the fallback gets a null pseudo.
            if (siege.moi) return UI2TenueDesJoueurs.DuJoueurLocal(siege.creature);
            if (!string.IsNullOrEmpty(siege.compte)) return UI2SiegesDuSalon.TenueDAutrui(siege.compte);
            return UI2LoadoutsDAutrui.Tenue(string.Empty, siege.nomServi ? null : siege.pseudo);
        }

        public void Appliquer(UI2LobbySession.Siege siege, Color teinte, bool jeSuisHote, string langue)
        {
            EstVide = !siege.occupe;
            Allumer(blocVide, EstVide);
            Allumer(blocOccupe, !EstVide);
            Allumer(fondOccupe, !EstVide);
            // The invite button needs all three conditions: an empty seat, the social_friends
            // capability and open invitations; a missing button becomes a null target, which
            // Allumer ignores.
            Allumer(boutonInviter != null ? boutonInviter.gameObject : null,
                EstVide && UI2Capabilities.IsAvailable("social_friends") && UI2Invitations.Ouvertes);
            Allumer(couronne, siege.hote);
            Allumer(rouage, siege.occupe && siege.bot);
            // Shown only in team modes, for an occupied seat that is not mine and whose team
            // differs from MonEquipe().
            Allumer(echange, UI2LobbySession.EnEquipes && siege.occupe && !siege.moi
                             && siege.equipe != UI2LobbySession.MonEquipe());
            // Frames without a sprite keep their own colour.
            if (cadre != null && cadre.sprite != null) cadre.color = teinte;
            if (pastille != null)
            {
                // In clair mode the dot shows the ready state and is hidden for bots; otherwise it
                // carries the team tint and shows for every occupied seat, bots included.
                if (clair)
                {
                    pastille.color = siege.pret ? teintePret : teintePasPret;
                    pastille.gameObject.SetActive(siege.occupe && !siege.bot);
                }
                else
                {
                    pastille.color = teinte;
                    pastille.gameObject.SetActive(siege.occupe);
                }
            }
            // La vraie créature sur sa scène d'étalage ; la vignette sert de repli
            // quand la scène n'a rien posé.
            bool tenueServie = false;
            if (stage != null)
            {
                if (siege.occupe && !string.IsNullOrEmpty(siege.creature))
                {
                    // tenueServie is the result of PoserPourUnSiege; with no stage it stays false.
                    // Example: an occupied seat with stage null gives vignette true, so the
                    // portrait and its glow are shown.
                    tenueServie = stage.PoserPourUnSiege(siege.creature,
                                                          siege.creatureDeBase,
                                                          UI2TailleCreature.Carte,
                                                          TenueDuSiege(siege));
                }
                else stage.Vider();
            }
            bool vignette = siege.occupe && !tenueServie;
            if (portrait != null) portrait.gameObject.SetActive(vignette);
            if (lueurSilhouette != null) lueurSilhouette.gameObject.SetActive(vignette);
            // The silhouette replaces the name only for an occupied human seat with no pseudo;
            // bots always keep their text.
            bool silhouetteAttendue = siege.occupe && string.IsNullOrEmpty(siege.pseudo) && !siege.bot;
            Allumer(silhouette, silhouetteAttendue);
            if (pseudo != null) pseudo.gameObject.SetActive(siege.occupe && !silhouetteAttendue);
            if (pseudo != null && siege.occupe)
            {
                // The bot label uses the lobby-wide difficulty, not one per seat, and the current
                // text is the fallback.
                if (siege.bot)
                    pseudo.text = UI2Strings.Format("ui2_lobby_bot", langue, pseudo.text,
                        UI2Strings.Resolve(TermeDeDifficulte(UI2LobbySession.DifficulteDesBots), langue, string.Empty));
                else if (!string.IsNullOrEmpty(siege.pseudo)) UI2Handle.PoserLeTexteDAutrui(pseudo, siege.pseudo);
            }
            // Jeton pret central ; gris = repli sans sprite.
            if (jeton != null)
            {
                jeton.gameObject.SetActive(siege.occupe && !siege.bot);
                Sprite etiquette = siege.pret ? jetonPret : jetonPasPret;
                // With a sprite the token stays plain white; without one, a not-ready token is
                // greyed through Disabled(white).
                if (etiquette != null)
                {
                    // Étiquette livrée telle quelle : teinte blanc nue,
                    // wash Disabled réservé à l'image de repli sans sprite.
                    jeton.sprite = etiquette;
                    jeton.color = Color.white;
                }
                else jeton.color = siege.pret ? Color.white
                    : UI2ButtonStyle.Disabled(Color.white);
            }
            // The state text is refreshed only for occupied seats; empty seats keep their previous
            // text under the hidden occupied block.
            if (etat != null && siege.occupe)
            {
                etat.gameObject.SetActive(!siege.bot);
                if (clair && chipEtat != null) chipEtat.gameObject.SetActive(!siege.bot);
                etat.text = UI2Strings.Resolve(siege.pret ? "ui2_lobby_pret" : "ui2_lobby_pas_pret",
                                               langue, etat.text);
                if (clair)
                {
                    // When a chip exists it takes the tint and the text colour is left as is;
                    // without it the text itself is inked.
                    if (chipEtat != null) chipEtat.color = siege.pret ? teintePret : teintePasPret;
                    else etat.color = siege.pret ? encrePret : encrePasPret;
                }
                else etat.color = siege.pret ? UI2Palette.Current.goldBright
                    : UI2Palette.Current.parchmentHi;
            }
            // Set on every call, whatever the seat: only the host can use add-bot.
            if (boutonAjouterBot != null) boutonAjouterBot.SetUsable(jeSuisHote);
        }

        public static string TermeDeDifficulte(string difficulte)
        {
            switch (difficulte)
            {
                case "easy": return "ui2_lobby_bot_facile";
                case "hard": return "ui2_lobby_bot_difficile";
                // Any other value, null included, falls back to the medium term.
                default: return "ui2_lobby_bot_moyen";
            }
        }

        static void Allumer(GameObject cible, bool actif)
        {
            // Null targets are ignored, and SetActive runs only when the active state actually
            // changes.
            if (cible != null && cible.activeSelf != actif) cible.SetActive(actif);
        }
    }
}
