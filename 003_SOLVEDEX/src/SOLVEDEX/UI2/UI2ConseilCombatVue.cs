/*
 * Renders the tip card's text and switches its shape. Poser chooses localization keys by action
 * and input device, then applies either the prefab's card layout or a single-line pill layout
 * sized in millimetres for touch input. The first Poser call records the prefab's sizes, offsets
 * and font sizes, so the card layout can be restored after the pill has changed them. In pill
 * form, MesurerLaLigne caches the text's one-line width, which TailleDeLaPilule turns into the
 * size the presenter applies to the root.
 */
using SOLVEDEX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ConseilCombatVue : MonoBehaviour
    {
        public RectTransform racine;
        public RectTransform colonne;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI texte;
        public Button fermer;
        public CanvasGroup groupe;
        /// <summary>
        /// Stays at zero until the first Poser call copies the prefab's font sizes into corpsTitre
        /// and corpsTexte.
        /// </summary>
        private float corpsTitre;
        private float corpsTexte;
        private bool pilule;
        private bool cotesRetenues;
        private Vector2 tailleCarte;
        private Vector2 colonneMin;
        private Vector2 colonneMax;
        private Vector2 croixTaille;
        private Vector2 croixPosition;
        private Vector2 croixAncreMin;
        private Vector2 croixAncreMax;
        private Vector2 iconeTaille;
        private RectTransform croixRect;
        private RectTransform icone;
        private LayoutElement iconeMesure;
        private bool titreActif;
        private bool enrouleTexte;
        /// <summary>
        /// Starts at -1 so the first comparison in MesurerLaLigne fails and a measurement is made.
        /// </summary>
        private float corpsMesure = -1f;
        private string ligneMesuree;
        private float largeurDeLigne;

        public bool EnPilule => pilule;

        /// <summary>
        /// Counts actual measurements; calls skipped because text and size are unchanged do not
        /// increase it.
        /// </summary>
        public int MesuresDeLaLigne { get; private set; }

        // Rendu inchangé: l'autre paramétrage ne montre pas la pilule.
        public void Poser(string action, bool compact) => Poser(action, compact, false, 0f);

        public void Poser(string action, bool compact, bool enPilule, float unitesParMm)
        {
            if (corpsTitre <= 0f)
            {
                corpsTitre = titre.fontSize;
                corpsTexte = texte.fontSize;
            }
            RetenirLesCotes();
            string langue = UI2Strings.CurrentLanguageCode();
            // The device key, one of doigt, pad or souris, selects the string variant and the
            // close hint.
            string peripherique = UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile ? "doigt" : UI2Peripherique.ManetteActive ? "pad" : "souris";
            titre.text = UI2Strings.Resolve(Terme(action, null), langue, string.Empty);
            // For dash, the bound keyboard key name fills the body's placeholder; gamepad input
            // replaces it below.
            string bouton = action == "dash" ? UI2Commandes.NomDeTouche(UI2Commandes.ToucheDeLAction((int)SolvedexConfigurationVisuelle.Action.Dash, KeyCode.LeftShift), langue) : string.Empty;
            if (peripherique == "pad")
            {
                // On a gamepad, any action other than dash or melee uses the Rappeler binding.
                SolvedexConfigurationVisuelle.Action type = action == "dash" ? SolvedexConfigurationVisuelle.Action.Dash : action == "melee" ? SolvedexConfigurationVisuelle.Action.Melee : SolvedexConfigurationVisuelle.Action.Rappeler;
                UI2PadElement element = UI2Commandes.ElementDeManette(new UI2Commandes.Carte { action = (int)type });
                // Sans manette, ni inventer une touche ni laisser une variable vide.
                bouton = element == UI2PadElement.Aucun ? "—" : element.ToString();
            }
            texte.text = UI2Strings.Format(Terme(action, peripherique), langue, string.Empty, bouton);
            // The pill is used only for touch input with a positive scale, even if the caller
            // asked for it.
            bool enPilulePlomb = enPilule && peripherique == "doigt" && unitesParMm > 0f;
            // Non-touch devices get a second line explaining how to close the tip.
            if (peripherique != "doigt")
                texte.text += "\n" + UI2Strings.Resolve(peripherique == "pad" ? "ui2_conseil_fermer_pad" : "ui2_conseil_fermer_clavier", langue, string.Empty);
            PoserLaForme(enPilulePlomb, unitesParMm);
            if (enPilulePlomb)
                texte.fontSize = UnityEngine.Mathf.Round(2.3f * unitesParMm);
            else
            {
                // Compact layouts raise both font sizes to at least 21; otherwise the prefab's
                // sizes return.
                titre.fontSize = compact ? Mathf.Max(corpsTitre, 21f) : corpsTitre;
                texte.fontSize = compact ? Mathf.Max(corpsTexte, 21f) : corpsTexte;
            }
            // Forces a layout rebuild so the new text and sizes are applied before the line is
            // measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(colonne);
            if (enPilulePlomb)
                MesurerLaLigne();
        }

        private void MesurerLaLigne()
        {
            // Skips measuring when the text and font size match the last measurement.
            if (string.Equals(texte.text, ligneMesuree, System.StringComparison.Ordinal) && Mathf.Approximately(texte.fontSize, corpsMesure))
                return;
            largeurDeLigne = texte.GetPreferredValues(texte.text).x;
            ligneMesuree = texte.text;
            corpsMesure = texte.fontSize;
            MesuresDeLaLigne++;
        }

        /// <summary>Taille de la pilule que ce texte nécessite, le texte entier sur une seule
        /// ligne; nulle si cette forme n'est pas celle en cours.</summary>
        public Vector2 TailleDeLaPilule(float unitesParMm)
        {
            if (!pilule || unitesParMm <= 0f)
                return Vector2.zero;
            MesurerLaLigne();
            float marge = 2.2f * unitesParMm;
            float croix = 2.4f * unitesParMm;
            float entre = 1.4f * unitesParMm;
            // For example, 10 units per mm gives margins of 22, a cross of 24 and a gap of 14. A
            // 200-unit line then gives 22+200+14+24+22 = 282 wide and 50 high.
            return new Vector2(Mathf.Ceil(marge + largeurDeLigne + entre + croix + marge), Mathf.Round(5f * unitesParMm));
        }

        private void RetenirLesCotes()
        {
            // Runs only once, so later restores use the prefab's values, not values already
            // changed for the pill.
            if (cotesRetenues)
                return;
            cotesRetenues = true;
            tailleCarte = racine.sizeDelta;
            colonneMin = colonne.offsetMin;
            colonneMax = colonne.offsetMax;
            titreActif = titre.gameObject.activeSelf;
            enrouleTexte = texte.enableWordWrapping;
            croixRect = fermer != null ? fermer.transform as RectTransform : null;
            if (croixRect != null)
            {
                croixTaille = croixRect.sizeDelta;
                croixPosition = croixRect.anchoredPosition;
                croixAncreMin = croixRect.anchorMin;
                croixAncreMax = croixRect.anchorMax;
                // Looks for the path Contenu/Icone under the close button; if it is missing, the
                // icon is not resized.
                Transform contenu = croixRect.Find("Contenu");
                icone = contenu != null ? contenu.Find("Icone") as RectTransform : null;
                if (icone != null)
                {
                    iconeTaille = icone.sizeDelta;
                    iconeMesure = icone.GetComponent<LayoutElement>();
                }
            }
        }

        private void PoserLaForme(bool enPilule, float unitesParMm)
        {
            pilule = enPilule;
            if (enPilule)
            {
                float marge = 2.2f * unitesParMm;
                float croix = 2.4f * unitesParMm;
                float entre = 1.4f * unitesParMm;
                float cote = 9f * unitesParMm;
                if (titre.gameObject.activeSelf)
                    titre.gameObject.SetActive(false);
                texte.enableWordWrapping = false;
                colonne.offsetMin = new Vector2(marge, 0f);
                // The column's right inset leaves room for the margin, the cross and the gap
                // between text and cross.
                colonne.offsetMax = new Vector2(-(marge + croix + entre), 0f);
                if (croixRect != null)
                {
                    // Épinglée au bord droit, pas à la largeur de la carte.
                    croixRect.anchorMax = croixRect.anchorMin = new Vector2(1f, 0.5f);
                    croixRect.sizeDelta = new Vector2(cote, cote);
                    // Places the cross's centre one margin plus half a cross in from the right
                    // edge.
                    croixRect.anchoredPosition = new Vector2(-(marge + croix * 0.5f), 0f);
                    if (icone != null)
                    {
                        icone.sizeDelta = new Vector2(croix, croix);
                        if (iconeMesure != null)
                        {
                            iconeMesure.preferredWidth = croix;
                            iconeMesure.preferredHeight = croix;
                        }
                    }
                }
            }
            else
            {
                if (titre.gameObject.activeSelf != titreActif)
                    titre.gameObject.SetActive(titreActif);
                texte.enableWordWrapping = enrouleTexte;
                // Only the height is restored; the presenter sets the width.
                racine.sizeDelta = new Vector2(racine.sizeDelta.x, tailleCarte.y);
                colonne.offsetMin = colonneMin;
                colonne.offsetMax = colonneMax;
                if (croixRect != null)
                {
                    croixRect.anchorMin = croixAncreMin;
                    croixRect.anchorMax = croixAncreMax;
                    croixRect.sizeDelta = croixTaille;
                    croixRect.anchoredPosition = croixPosition;
                    if (icone != null)
                    {
                        icone.sizeDelta = iconeTaille;
                        if (iconeMesure != null)
                        {
                            iconeMesure.preferredWidth = iconeTaille.x;
                            iconeMesure.preferredHeight = iconeTaille.y;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With a null device it returns the title key; an unknown action returns an empty string.
        /// </summary>
        private static string Terme(string action, string peripherique)
        {
            switch (action)
            {
                case "throw":
                    return peripherique == null ? "ui2_conseil_throw"
                        : peripherique == "pad" ? "ui2_conseil_throw_pad"
                        : peripherique == "doigt" ? "ui2_conseil_throw_doigt" : "ui2_conseil_throw_souris";
                case "recall":
                    return peripherique == null ? "ui2_conseil_recall"
                        : peripherique == "pad" ? "ui2_conseil_recall_pad"
                        : peripherique == "doigt" ? "ui2_conseil_recall_doigt" : "ui2_conseil_recall_souris";
                case "dash":
                    return peripherique == null ? "ui2_conseil_dash"
                        : peripherique == "pad" ? "ui2_conseil_dash_pad"
                        : peripherique == "doigt" ? "ui2_conseil_dash_doigt" : "ui2_conseil_dash_souris";
                case "melee":
                    return peripherique == null ? "ui2_conseil_melee"
                        : peripherique == "pad" ? "ui2_conseil_melee_pad"
                        : peripherique == "doigt" ? "ui2_conseil_melee_doigt" : "ui2_conseil_melee_souris";
                default:
                    return string.Empty;
            }
        }
    }
}
