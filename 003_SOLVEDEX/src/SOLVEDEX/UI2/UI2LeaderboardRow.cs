using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Une ligne du classement, en palette claire ou sombre.</summary>
    public sealed class UI2LeaderboardRow : MonoBehaviour
    {
        public const string ProfilAbsentTag = "UI2_CLASSEMENT_PROFIL_ABSENT";

        public UI2ButtonStyle boutonLigne;
        public TextMeshProUGUI rang;
        public TextMeshProUGUI pseudo;
        public TextMeshProUGUI rp;
        public Image portrait;
        public Image palierPion;
        public Sprite[] piecesDePalier;
        public Sprite pieceDeDistinction;
        public bool clair;
        public UI2Surface carteClair;
        public Color[] teintesDeRang;
        public Image palierGlyphe;
        public Sprite glypheDePalier;
        public Image veilMoi;
        public Image filetMoiHaut;
        public Image filetMoiBas;
        public Image separateur;
        public Image voileFocus;
        public Image filetFocusHaut;
        public Image filetFocusBas;
        public Image fondPlein;

        private Sprite silhouetteAutoree;
        private Color teinteAutoree;
        private bool repliReleve;

        public const int PaliersDeRang = 6;

        public bool suitLaLigneDuJoueur;

        // Jetons serveur de palier, dans l'ordre des paliers.
        public static readonly string[] ClesDePalierServeur =
        {
            "leaf", "coral", "jade", "emerald", "master", "legend"
        };

        /// <summary>Teinte de repli d'un palier : corail pour 0, or pour 1,
        /// sarcelle au-delà.</summary>
        public static UnityEngine.Color TeinteDePalier(int palier)
        {
            var tc = UI2Palette.Current;
            switch (palier)
            {
                case 0: return tc.teamCoralVif;
                case 1: return tc.tierS;
                default: return tc.teamTealVif;
            }
        }

        /// <summary>Sprite de la distinction « Crête au sommet ».</summary>
        public static string PieceDeDistinction()
        {
            return "UI2_Gemme_CreteSommet";
        }

        /// <summary>Gemme de liste du palier (borné de 0 à 5).</summary>
        public static string GemmeDeListe(int palier)
        {
            return "UI2_GemmeListe_Rang" + IndiceDeGemme(palier)
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Jeton serveur de palier → indice de palier, ou -1 si le
        /// jeton est absent ou inconnu.</summary>
        public static int PalierDeLaCleServeur(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return -1;
            for (var i = 0; i < ClesDePalierServeur.Length; i++)
            {
                if (string.Equals(ClesDePalierServeur[i], cle, System.StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public static string EmblemeDeLaCleServeur(string cle)
        {
            var palier = PalierDeLaCleServeur(cle);
            return palier >= 0 ? EmblemeDeRang(palier) : string.Empty;
        }

        public static int IndiceDeGemme(int palier)
        {
            return Mathf.Clamp(palier, 0, 5);
        }

        public static string EmblemeDeRang(int palier)
        {
            return "UI2_Gemme_Rang" + IndiceDeGemme(palier)
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Portrait carré d'un profil.</summary>
        public static Sprite CarreDeProfil(string identifiant)
        {
            return UI2Portrait.Carre(identifiant);
        }

        /// <summary>Peint la ligne. <paramref name="position"/> à 1 pour le premier
        /// de la liste (l'ordre vient du serveur, jamais retrié localement).</summary>
        public void Montrer(int position, string nom, int points, int distinction,
            int palierDeRang, bool moi, string creature)
        {
            var sansDistinction = distinction == 0;
            var tc = UI2Palette.Current;
            // The authored sprite and tint are captured once, on the first call. Later calls reuse
            // them as the fallback instead of whatever a previous creature left on the image.
            if (!repliReleve)
            {
                repliReleve = true;
                if (portrait != null)
                {
                    silhouetteAutoree = portrait.sprite;
                    teinteAutoree = portrait.color;
                }
            }
            if (rang != null)
            {
                // A position of zero or below shows a dash instead of a number.
                rang.text = position > 0 ? position.ToString() : "—";
            }
            if (pseudo != null)
            {
                // Le pseudo est une donnée d'un autre joueur.
                UI2Handle.PoserLeTexteDAutrui(pseudo, nom);
            }
            if (rp != null)
            {
                rp.text = UI2HubScreen.Nombre(points) + " RP";
            }
            if (portrait != null)
            {
                if (clair)
                {
                    UI2Portrait.Poser(portrait, creature, silhouetteAutoree, teinteAutoree, null);
                    UI2MasqueDeForme.Assurer(portrait);
                }
                else
                {
                    UI2Portrait.PoserLeCorps(portrait, creature, silhouetteAutoree, teinteAutoree, null);
                }
            }
            // Carte de sélection, visible seulement sur la ligne du joueur.
            if (carteClair != null)
            {
                carteClair.PoserLePreset(UI2Surface.Preset.CarteSelection, false);
                // SetActive is only called when the state actually changes, so repeated paints do
                // not toggle the object.
                if (carteClair.gameObject.activeSelf != moi)
                {
                    carteClair.gameObject.SetActive(moi);
                }
            }
            // Pièce cuite du palier en palette claire.
            if (clair && palierPion != null && piecesDePalier != null && piecesDePalier.Length > 0)
            {
                // An index outside the table gives null, which hides the pawn instead of showing a
                // wrong piece.
                var piece = PieceCuite(piecesDePalier, palierDeRang);
                palierPion.enabled = piece != null;
                if (piece != null)
                {
                    palierPion.sprite = piece;
                    palierPion.color = UI2Clair.Blanc;
                }
                if (palierGlyphe != null)
                {
                    palierGlyphe.gameObject.SetActive(sansDistinction);
                }
            }
            else if (clair && palierPion != null)
            {
                // Repli teinte + glyphe si les pièces manquent.
                if (teintesDeRang != null && palierDeRang >= 0
                    && palierDeRang < teintesDeRang.Length)
                {
                    palierPion.color = teintesDeRang[palierDeRang];
                }
                if (palierGlyphe != null)
                {
                    var glyphe = sansDistinction ? pieceDeDistinction : glypheDePalier;
                    if (glyphe != null) palierGlyphe.sprite = glyphe;
                }
            }
            else if (palierPion != null)
            {
                // Emblème de palier, ou teinte de repli sans sprite.
                var gemme = sansDistinction ? pieceDeDistinction : PieceCuite(piecesDePalier, palierDeRang);
                if (gemme != null)
                {
                    palierPion.sprite = gemme;
                    palierPion.color = Color.white;
                }
                else
                {
                    palierPion.color = TeinteDePalier(distinction);
                }
            }
            if (fondPlein != null)
            {
                // Even positions get the dark band, for example position 2 but not 3. The player's
                // own row never shows it, because the veil replaces it.
                var auMontage = (position % 2) == 0;
                fondPlein.enabled = !moi & auMontage;
                fondPlein.color = TeinteDeRangAlterne();
            }
            if (veilMoi != null)
            {
                veilMoi.enabled = moi;
                veilMoi.color = TeinteDuVeilDeLaLigneMoi();
            }
            if (filetMoiHaut != null)
            {
                filetMoiHaut.enabled = moi;
                filetMoiHaut.color = tc.goldFrame;
            }
            if (filetMoiBas != null)
            {
                filetMoiBas.enabled = moi;
                filetMoiBas.color = tc.goldFrame;
            }
            if (separateur != null)
            {
                // Pas de séparateur sur la première ligne, sur celle du joueur
                // ni sur celle qui la suit.
                separateur.enabled = position > 1 & !moi & !suitLaLigneDuJoueur;
                separateur.color = TeinteDuSeparateurDeLigne();
            }
            // Le voile et les filets de focus sont peints à chaque appel.
            if (voileFocus != null)
            {
                voileFocus.color = UI2HistoriqueManette.TeinteDuVoileDeFocus;
            }
            if (filetFocusHaut != null)
            {
                filetFocusHaut.color = UI2HistoriqueManette.TeinteDesFiletsDeFocus;
            }
            if (filetFocusBas != null)
            {
                filetFocusBas.color = UI2HistoriqueManette.TeinteDesFiletsDeFocus;
            }
        }

        /// <summary>Teinte du voile couvrant la ligne du joueur :
        /// <c>xpGold</c> à alpha 0,24.</summary>
        public static Color TeinteDuVeilDeLaLigneMoi()
        {
            // The palette colour keeps its RGB, and only alpha is replaced, with 0.24.
            UnityEngine.Color or = UI2Palette.Current.xpGold;
            return new UnityEngine.Color(or.r, or.g, or.b, 0.24f);
        }

        /// <summary>Teinte du séparateur de ligne : <c>goldHairline</c> à
        /// alpha 0,55.</summary>
        public static Color TeinteDuSeparateurDeLigne()
        {
            Color or = UI2Palette.Current.goldHairline;
            return new Color(or.r, or.g, or.b, 0.55f);
        }

        /// <summary>La pièce cuite du palier, ou <c>null</c> hors bornes.</summary>
        public static Sprite PieceCuite(Sprite[] table, int indice)
        {
            // Returns null for a null table or for an index below 0 or past the end.
            return table != null && indice >= 0 && indice < table.Length
                ? table[indice] : null;
        }

        /// <summary>Lignes alternées : <c>nightPanel</c> à alpha 0,55
        /// derrière une ligne paire.</summary>
        public static Color TeinteDeRangAlterne()
        {
            Color nuit = UI2Palette.Current.nightPanel;
            return new Color(nuit.r, nuit.g, nuit.b, 0.55f);
        }
    }
}
