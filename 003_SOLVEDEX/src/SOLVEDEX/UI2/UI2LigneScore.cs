using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une ligne du tableau de score intermanche : avatar, pseudo, rangée de jetons et,
    /// en variante claire, rang, médaille et valeurs.
    /// </summary>
    public sealed class UI2LigneScore : MonoBehaviour
    {
        /// <summary>Largeur du canvas de ligne.</summary>
        public const float LargeurDeLigne = 1271f;
        public const float HauteurDeLigne = 126f;

        /// <summary>Diamètre rendu de l'avatar.</summary>
        public const float AvatarDiametreRendu = 113f;

        public const float RespirationDeColonne = 13f;
        public const float CouronneLargeur = 39f;
        public const float CouronneHauteur = 36f;
        /// <summary>Position de la couronne du premier.</summary>
        public const float CouronneX = 68f;
        public const float CouronneY = 6f;

        public const float AvatarTaille = 116f;
        /// <summary>Épaisseur du cadre et de l'anneau de profil.</summary>
        public const float AnneauRetraitDeBoite = 3f;

        public const float AvatarX = 172f;
        public const float PseudoX = 270f;
        public const float PseudoLargeur = 196f;
        public const float SeparateurX = 239f;
        public const float SeparateurLargeur = 922f;
        public const float SeparateurEpaisseur = 1f;

        /// <summary>Colonne des jetons.</summary>
        public const float JetonRangeeX = 486f;
        public const float JetonRangeeLargeur = 682f;
        public const float JetonDiametre = 33f;

        /// <summary>Plafond du pas entre jetons.</summary>
        public const float JetonPasMaximal = 54f;

        public Image couronne;
        public Image anneau;
        public Image disque;
        public Image portrait;
        public Image silhouette;
        public TextMeshProUGUI pseudo;
        public TextMeshProUGUI etiquetteBot;
        public RectTransform rangeeDeJetons;
        public Image separateur;
        public Sprite jetonPlein;
        public Sprite jetonVide;
        public Sprite jetonCrane;

        /// <summary>Rapport du pas au diamètre des jetons.</summary>
        public const float JetonRapport = 1.6363636f;

        /// <summary>Plafond du diamètre des jetons en variante claire.</summary>
        const float JetonPlafondDUn = 20f;

        /// <summary>Au-delà de ce nombre de cases, la rangée n'est pas lisible.</summary>
        const int JetonsMaximaLisibles = 20;

        /// <summary>
        /// Est-ce qu'une rangée de <paramref name="objectif"/> cases reste lisible ?
        /// </summary>
        public static bool RangeeDeJetonsLisible(int objectif)
            => objectif > 0 && objectif <= JetonsMaximaLisibles;

        /// <summary>
        /// Diamètre des jetons pour que <paramref name="objectif"/> cases tiennent dans
        /// <paramref name="largeur"/>, borné par le plafond clair.
        /// </summary>
        public static float DiametreDansLaLargeur(float largeur, int objectif)
        {
            if (objectif <= 1) return JetonPlafondDUn;
            // A row of n tokens spans one diameter plus n-1 pitches. Example: 5 tokens give 1 +
            // 1.636×4 ≈ 7.545 diameters.
            float nombreDePas = 1f + JetonRapport * (objectif - 1);
            // Example: width 466 and 10 tokens give 466/15.73 ≈ 29.6, capped at 20.
            return Mathf.Min(JetonPlafondDUn, largeur / nombreDePas);
        }

        /// <summary>
        /// Diamètre des jetons en variante claire, sur une rangée de 466 px.
        /// </summary>
        public static float DiametreDesJetonsClair(int objectif)
        {
            if (objectif <= 1) return JetonPlafondDUn;
            // Same formula as DiametreDansLaLargeur, with the width fixed at 466.
            return Mathf.Min(JetonPlafondDUn, 466f / (1f + JetonRapport * (objectif - 1)));
        }

        /// <summary>
        /// Pas entre jetons — <see cref="DiametreDesJetons"/> fois <see cref="JetonRapport"/>.
        /// </summary>
        public static float PasDesJetons(int objectif)
            => DiametreDesJetons(objectif) * JetonRapport;

        /// <summary>
        /// Diamètre des jetons : celui du gabarit tant qu'il tient dans la rangée, puis réduit
        /// à la largeur utile.
        /// </summary>
        public static float DiametreDesJetons(int objectif)
        {
            if (objectif <= 1) return JetonDiametre;
            float nombreDePas = 1f + JetonRapport * (objectif - 1);
            // Example: 682 px and 20 tokens give 682/32.09 ≈ 21.3, below the 33 template.
            return Mathf.Min(JetonDiametre, JetonRangeeLargeur / nombreDePas);
        }

        /// <summary>
        /// Dernière ligne de match montrée.
        /// </summary>
        public UI2Stubs.LigneDeMatch Donnee { get; private set; }

        /// <summary>
        /// Remontre la ligne avec l'objectif déjà affiché.
        /// </summary>
        public void PoserScoreIntermediaire(UI2Stubs.LigneDeMatch ligne, bool termine)
        {
            // Keeps the shown target; the crown stays only when the match is over and this line
            // was leader.
            Montrer(ligne, objectifAffiche, termine && leaderAffiche);
        }

        int objectifAffiche;
        bool leaderAffiche;

        public void Montrer(UI2Stubs.LigneDeMatch ligne, int objectif, bool estLeLeader)
        {
            Donnee = ligne;
            objectifAffiche = objectif;
            // While the intermission board is open the leader flag is frozen, so interim scores do
            // not move it.
            if (!UI2ScoreIntermanche.EstOuvert) leaderAffiche = estLeLeader;
            string lang = UI2Strings.CurrentLanguageCode();

            if (couronne != null) couronne.gameObject.SetActive(estLeLeader);
            if (pseudo != null)
                UI2Handle.PoserLeTexteDAutrui(pseudo, ligne.absent
                    ? UI2Strings.Resolve("ui2_match_deconnecte", lang, "DISCONNECTED")
                    : ligne.pseudo);
            if (etiquetteBot != null) etiquetteBot.gameObject.SetActive(ligne.bot && !ligne.absent);

            UI2AmiLigne.PoserLAvatar(portrait, silhouette, ligne.creature);
            // Team matches and absent players get no seat icon.
            if (UI2Stubs.MatchEnEquipes || ligne.absent) UI2IconeDeLigne.Retirer(portrait);
            else UI2IconeDeLigne.PoserDuSiege(portrait, silhouette, ligne.rowID, UI2Stubs.EstLaLigneLocale(ligne));
            // The light variant skips the dark token row entirely.
            if (clair)
            {
                MontrerClair(ligne, objectif);
                return;
            }

            if (rangeeDeJetons != null)
            {
                UI2Palette p = UI2Palette.Current;
                // A negative total is shown as zero tokens.
                UI2Jetons.Poser(rangeeDeJetons, Mathf.Max(0, ligne.total), objectif,
                    DiametreDesJetons(objectif), PasDesJetons(objectif),
                    p.xpGold, p.goldHairlineHover, jetonPlein, jetonVide,
                    penalites: new UI2Jetons.Penalites
                    {
                        suicides = ligne.suicides, teamKills = ligne.teamKills,
                        piece = jetonCrane, teinte = p.goldHairlineHover,
                    });
            }
        }

        // ── Variante claire ───────────────────────

        public bool clair;
        public GameObject carteSelection;
        public GameObject chipVous;
        public Image medaille;
        public Sprite[] medailles;
        public GameObject badge;
        public TextMeshProUGUI rang;
        public TextMeshProUGUI valeurKills;
        public TextMeshProUGUI valeurTotal;

        void MontrerClair(UI2Stubs.LigneDeMatch ligne, int objectif)
        {
            bool usOuNo = !ligne.absent && UI2Stubs.EstLaLigneLocale(ligne);
            if (carteSelection != null) carteSelection.SetActive(usOuNo);
            if (chipVous != null) chipVous.SetActive(usOuNo);

            // Médaille pour les trois premiers ; les autres rangs passent par le badge.
            int indiceMedaille = ligne.rang > 0 ? ligne.rang - 1 : -1;
            // Rank 1 to 3 maps to medal indices 0 to 2, and only when that sprite exists.
            Sprite spriteMedaille = indiceMedaille >= 0 && indiceMedaille < 3 && !ligne.absent
                && medailles != null && indiceMedaille < medailles.Length ? medailles[indiceMedaille] : null;
            if (medaille != null)
            {
                medaille.sprite = spriteMedaille;
                medaille.gameObject.SetActive(spriteMedaille != null);
            }
            if (badge != null)
                badge.SetActive(spriteMedaille == null && ligne.rang > 0 && !ligne.absent);
            if (rang != null)
                rang.text = ligne.rang > 0 ? ligne.rang.ToString(CultureInfo.InvariantCulture) : string.Empty;
            if (valeurKills != null)
                valeurKills.text = ligne.points.ToString(CultureInfo.InvariantCulture);

            if (valeurTotal != null)
            {
                valeurTotal.text = Mathf.Max(0, ligne.total).ToString(CultureInfo.InvariantCulture);
                // The total cell's parent may have been hidden; it is reopened so the value shows.
                if (valeurTotal.transform.parent != null && !valeurTotal.transform.parent.gameObject.activeSelf)
                    valeurTotal.transform.parent.gameObject.SetActive(true);
            }

            if (rangeeDeJetons == null) return;
            // Absent players and targets over 20 or under 1 get an emptied, hidden row.
            if (ligne.absent || !RangeeDeJetonsLisible(objectif))
            {
                UI2Jetons.Vider(rangeeDeJetons);
                rangeeDeJetons.gameObject.SetActive(false);
                return;
            }
            rangeeDeJetons.gameObject.SetActive(true);

            bool valeurDesJetons = UI2VarianteCompacte.EstUneVariante(this);
            float diametre;
            if (!valeurDesJetons)
            {
                diametre = DiametreDesJetonsClair(objectif);
            }
            else
            {
                // The compact variant measures its actual rect instead of the fixed 466.
                diametre = DiametreDansLaLargeur(rangeeDeJetons.rect.width, objectif);
            }

            UI2Jetons.Poser(rangeeDeJetons, Mathf.Max(0, ligne.total), objectif,
                diametre, diametre * JetonRapport,
                UI2Clair.Primaire, UI2Clair.TeinteBord, jetonPlein, jetonVide,
                penalites: new UI2Jetons.Penalites
                {
                    suicides = ligne.suicides, teamKills = ligne.teamKills,
                    piece = jetonCrane, teinte = UI2Clair.TeinteBord,
                });
        }
    }
}
