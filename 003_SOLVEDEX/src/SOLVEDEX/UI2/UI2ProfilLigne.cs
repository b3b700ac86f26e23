using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // La ligne de progression d'une carte : le rang a gauche, puis la jauge, puis le compte d'XP, calee avant le
    // chevron de la carte. Le compte prend la forme la plus longue qui laisse assez de place a la jauge.
    public sealed class UI2ProfilLigne : MonoBehaviour
    {
        // Les marges entre le rang et la jauge, entre la jauge et le compte, et devant le chevron.
        const float RangVersCompte = 12f;
        const float MargeBarreCompte = 8f;
        const float MargeDuChevron = 8f;
        // La place a laisser a la jauge en choisissant la forme du compte, et les bornes de la jauge.
        const float FilMinimal = 40f;
        const float LargeurMaxiDeBarre = 160f;
        const float LargeurMiniDeBarre = 16f;
        const int LimiteDesChasses = 512;
        const int SeuilDuGraphismeCompact = 10000;

        public TextMeshProUGUI rang;      // à gauche : « niveau X »
        public TextMeshProUGUI xp;        // après la jauge : le compte
        public RectTransform barre;       // le conteneur de la jauge d'origine
        string dernierRang;
        string dernierXp;
        bool valeursConnues;
        int xpCourant;
        int xpPalier;

        // Le rang brut, le preprocesseur du dernier passage et le rendu memorise qui en resulte.
        string rangBrutMesure;
        string rangRenduMemorise;
        ITextPreprocessor preprocesseurMesure;

        UI2HoteDEcran hoteDEcran;

        float derniereLargeur = -1f;
        readonly Vector3[] coins = new Vector3[4];
        static readonly Dictionary<string, float> chasses = new Dictionary<string, float>();

        // Pose la ligne sur la carte parente commune du rang et du compte, ou rend celle qui y est deja. La jauge est
        // l'ancetre du remplissage qui est enfant direct de la carte.
        public static UI2ProfilLigne Assurer(TextMeshProUGUI rang, TextMeshProUGUI xp, Image remplissage)
        {
            if (rang == null || xp == null || remplissage == null) return null;
            var carte = xp.transform.parent;
            // Rank and count must be siblings under the same card; otherwise no row is created.
            if (carte == null || rang.transform.parent != carte) return null;
            UI2ProfilLigne ligne;
            // Existing rows are returned unchanged, and the arguments then do not rebind the
            // fields.
            if (carte.TryGetComponent<UI2ProfilLigne>(out ligne)) return ligne;
            var barre = remplissage.transform;
            while (barre != null && barre.parent != carte) barre = barre.parent;
            if (barre == null || !(barre is RectTransform)) return null;
            ligne = carte.gameObject.AddComponent<UI2ProfilLigne>();
            ligne.rang = rang;
            ligne.xp = xp;
            ligne.barre = (RectTransform)barre;
            return ligne;
        }

        // Les valeurs d'XP du serveur ; la ligne se re-pose au passage suivant.
        public void PoserLesValeurs(bool connues, int courant, int palier)
        {
            valeursConnues = connues;
            xpCourant = courant;
            xpPalier = palier;
            dernierXp = null;   // force le passage suivant
        }

        private void LateUpdate()
        {
            if (hoteDEcran.EstCache(this)) return;
            Poser();
        }

        public void Poser()
        {
            if (rang == null || xp == null || barre == null) return;
            RectTransform carte = (RectTransform)transform;
            float largeur = carte.rect.width;
            string rangRendu = RangRendu();

            // Skip the layout when the rendered rank, the count text and the card width all match
            // the last pass; PoserLesValeurs clears dernierXp so that new values always get a
            // fresh pass.
            if (dernierRang == rangRendu && dernierXp == xp.text && Mathf.Approximately(derniereLargeur, largeur)) return;

            // L'origine se lit sur le rang tel qu'il est pose, elle n'est pas reecrite.
            float origineX = rang.rectTransform.anchoredPosition.x;

            // Example: origin 0 and a 60 px rank give xpX = 72; with a right edge at 300,
            // largeurFil = 300 - 72 - 8 = 220.
            float rangLargeur = Largeur(rang, rangRendu);
            float bord = BordDroit(carte, largeur);
            float xpX = origineX + rangLargeur + RangVersCompte;
            // La place de la jauge et du compte ensemble, jusqu'au bord droit.
            float largeurFil = bord - xpX - MargeBarreCompte;

            // LE COMPTE : la forme la plus longue qui laisse au moins FilMinimal a la jauge ; a defaut, la plus courte.
            string contenu = xp.text;
            float candidats = Largeur(xp, contenu);
            if (valeursConnues)
            {
                // Only known values are reformatted; otherwise the count keeps whatever text it
                // already has, and only its width is used.
                string[] formats = Formats(xpCourant, xpPalier);
                string court = null;
                float largeurCourt = float.MaxValue;
                bool caseTrouvee = false;
                for (int i = 0; i < formats.Length; i++)
                {
                    float tentative = Largeur(xp, formats[i]);
                    if (tentative < largeurCourt) { largeurCourt = tentative; court = formats[i]; }
                    // Forms are tried longest first, so the first one that leaves FilMinimal (40
                    // px) to the gauge wins. With largeurFil 220, a 180 px form fits and a 181 px
                    // one does not.
                    if (largeurFil - tentative >= FilMinimal)
                    {
                        contenu = formats[i];
                        candidats = tentative;
                        caseTrouvee = true;
                        break;
                    }
                }
                // If no form leaves enough room, the narrowest measured form is used, even though
                // the gauge may then be hidden.
                if (!caseTrouvee) { contenu = court; candidats = largeurCourt; }
                if (xp.text != contenu) xp.text = contenu;
            }

            // LA JAUGE : le reste de la place, plafonne ; trop etroite, elle est masquee.
            float largeurBarre = Mathf.Min(LargeurMaxiDeBarre, largeurFil - candidats);
            bool acceptee = largeurBarre >= LargeurMiniDeBarre;
            if (barre.gameObject.activeSelf != acceptee) barre.gameObject.SetActive(acceptee);
            if (!acceptee) largeurBarre = 0f;
            barre.anchoredPosition = new Vector2(xpX, barre.anchoredPosition.y);
            barre.sizeDelta = new Vector2(largeurBarre, barre.sizeDelta.y);
            // Le bouton de passe epouse la largeur de la jauge.
            var passe = barre.Find("BoutonPasse") as RectTransform;
            if (passe != null)
            {
                passe.sizeDelta = new Vector2(largeurBarre, passe.sizeDelta.y);
                UI2VarianteCompacte.AssurerLaCible(passe.GetComponent<Selectable>());
            }
            rang.rectTransform.sizeDelta = new Vector2(rangLargeur, rang.rectTransform.sizeDelta.y);
            float xpPosX = acceptee ? xpX + largeurBarre + MargeBarreCompte : xpX;
            xp.rectTransform.anchoredPosition = new Vector2(xpPosX, xp.rectTransform.anchoredPosition.y);
            xp.rectTransform.sizeDelta = new Vector2(candidats, xp.rectTransform.sizeDelta.y);
            dernierRang = rangRendu;
            dernierXp = xp.text;
            derniereLargeur = largeur;
        }

        // Le texte du rang tel que son preprocesseur le rend, recalcule seulement si le brut ou le preprocesseur change.
        string RangRendu()
        {
            var preprocesseur = rang.textPreprocessor;
            string brut = rang.text;
            // Running the preprocessor costs time, so its output is cached and rebuilt only when
            // the raw text or the preprocessor instance changes.
            if (rangRenduMemorise == null || preprocesseur != preprocesseurMesure ||
                brut != rangBrutMesure)
            {
                rangRenduMemorise = preprocesseur != null ? preprocesseur.PreprocessText(brut) : brut;
                preprocesseurMesure = preprocesseur;
                rangBrutMesure = brut;
            }
            return rangRenduMemorise;
        }

        float BordDroit(RectTransform carte, float largeurCarte)
        {
            // Le bord droit : 24 px avant le bord de la carte, ou avant le chevron actif s'il commence plus tot.
            float bordChevron = largeurCarte - 24f;
            var chevron = carte.Find("Chevron") as RectTransform;
            if (chevron != null && chevron.gameObject.activeSelf)
            {
                chevron.GetWorldCorners(coins);
                float xInterieur = carte.InverseTransformPoint(coins[0]).x - carte.rect.xMin;
                bordChevron = Mathf.Min(bordChevron, xInterieur - MargeDuChevron);
            }
            return bordChevron;
        }

        // Le nombre de mesures reellement faites, hors cache.
        public static int MesuresDeChasse { get; private set; }

        // La largeur preferee d'un texte, arrondie au pixel superieur, en cache par police, corps, style, espacements,
        // auto-taille et contenu ; le cache est vide quand il atteint sa limite.
        static float Largeur(TextMeshProUGUI texte, string contenu)
        {
            // The key holds every text setting that changes the measured width. Leaving one out
            // would let texts with different styles share a cached width.
            string cle = (texte.font != null ? texte.font.GetInstanceID() : 0).ToString() + "|"
                + texte.fontSize.ToString(CultureInfo.InvariantCulture) + "|" + ((int)texte.fontStyle).ToString() + "|"
                + texte.characterSpacing.ToString(CultureInfo.InvariantCulture) + "|"
                + texte.wordSpacing.ToString(CultureInfo.InvariantCulture) + "|" + (texte.enableAutoSizing ? 1 : 0) + "|" + contenu;
            float largeur;
            if (!chasses.TryGetValue(cle, out largeur))
            {
                largeur = Mathf.Ceil(texte.GetPreferredValues(contenu).x);
                MesuresDeChasse++;
                // The whole cache is cleared at the limit instead of evicting entries one by one,
                // so the count never goes past 512.
                if (chasses.Count >= LimiteDesChasses) chasses.Clear();
                chasses[cle] = largeur;
            }
            return largeur;
        }

        // Les formes candidates du compte, la plus longue d'abord : « a / b », « a/b », puis la forme compacte, qui
        // n'abrege qu'a partir du seuil.
        public static string[] Formats(int courant, int palier)
        {
            string paire = UI2HubScreen.Nombre(courant), limite = UI2HubScreen.Nombre(palier);
            // Below 10000 on both values, the third form is just the unabbreviated "a / b", the
            // same as the first.
            bool compacte = Mathf.Max(Mathf.Abs(courant), Mathf.Abs(palier)) >= SeuilDuGraphismeCompact;
            // L'XP courante est arrondie vers le bas, pour ne pas paraitre atteindre le palier ; le palier au plus proche.
            string compacteCourant = compacte ? Compact(courant, true) : paire;
            string compacteLimite = compacte ? Compact(palier, false) : limite;
            return new[] { paire + " / " + limite, paire + "/" + limite, compacteCourant + " / " + compacteLimite };
        }

        // Une valeur en milliers a une decimale, arrondie au plus proche ou vers le bas : « 1,2 k » en francais, « 1.2k »
        // sinon ; la decimale tombe quand elle est nulle.
        public static string Compact(int valeur, bool versLeBas = false)
        {
            bool francais = string.Equals(UI2Strings.CurrentLanguageCode(), "fr", StringComparison.OrdinalIgnoreCase);
            // Example: 1260 gives 12.6 hundreds, rounded to 13, so "1.3k" ("1,3 k" in French).
            // Rounded down it is 12, so "1.2k". 2000 gives 2.0, shown as "2k".
            float centaines = Mathf.Abs(valeur) / 100f;
            float miliersUnDecimal = (versLeBas ? Mathf.Floor(centaines) : Mathf.Round(centaines)) / 10f;
            string nombre = Mathf.Approximately(miliersUnDecimal, Mathf.Round(miliersUnDecimal))
                ? ((int)Mathf.Round(miliersUnDecimal)).ToString(CultureInfo.InvariantCulture)
                : miliersUnDecimal.ToString("0.0", CultureInfo.InvariantCulture);
            if (francais) nombre = nombre.Replace('.', ',');
            // The absolute value was formatted, so the sign is added back here; zero gives "0k".
            return (valeur < 0 ? "-" : string.Empty) + nombre + (francais ? " k" : "k");
        }
    }
}
