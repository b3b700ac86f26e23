// UI2BlocDeRefus. — le refus graphique, branché au vif de la partie.
//
// Ce comportement pose sur l'Image "BlocDeRefus." ce que le kit logé ne peut pas allumer
// tout seul : le ton du refus. Il ne fabrique rien — la palette et les glyphes viennent du kit.
//
// Pourquoi un ton. L'encadrement du refus ne change pas de forme, mais sa COULEUR raconte la
// gravite : un danger se peint en rouge, le reste est une information. Un bloc ne peint donc
// jamais un refus lui-meme : un ecran pose son ton par PoserLeTon.
namespace SOLVEDEX.UI2
{
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    /// <summary>
    /// Only one instance per object: the tone state, the authored shape and the measured height are
    /// cached per object and would clash between two copies.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BlocDeRefus : MonoBehaviour
    {
        public enum Ton
        {
            Danger,
            Information,
            Succes
        }

        [Tooltip("La carte (Image portant la UI2Surface CarteDanger).")]
        public Image carte;

        public Image glyphe;
        public TextMeshProUGUI libelle;

        [Tooltip("La phrase du refus : le champ que l'ecran ecrit et allume.")]
        public TextMeshProUGUI texte;

        [Tooltip("Le glyphe du ton DANGER (Warning) — posé par le kit à l'assemblage.")]
        public Sprite glypheDanger;

        [Tooltip("Le glyphe du ton INFORMATION (Info) — posé par le kit à l'assemblage.")]
        public Sprite glypheInformation;

        [Tooltip("Le glyphe du ton SUCCÈS (CheckCircle) — posé par le kit à l'assemblage ; absent, le ton succès s'écrit sans glyphe.")]
        public Sprite glypheSucces;

        [Tooltip("Le ton COURANT du bloc. Un écran le change par PoserLeTon, jamais en peignant lui-meme.")]
        public Ton ton = Ton.Danger;

        /// <summary>
        /// Last tone actually painted; null until the first call, so the first PoserLeTon always
        /// paints even when the value equals the default Danger.
        /// </summary>
        Ton? tonApplique;

        // La forme relevee au premier pose de ton, une fois par objet : le cerne se reconnait a
        // son preset, la pilule a la surface, et le glyphe d'origine reste celui du danger cerne.
        bool formeLue;
        bool familleCernee;
        bool piluleAutoree;
        Sprite glypheAutore;
        bool borneVerifiee;
        Color couleurGlypheAutoree = Color.white;

        /// <summary>
        /// Font size for which UI2LigneRendue.Tenir last ran; -1 forces the first visible pass to
        /// run it, and a later size change runs it again.
        /// </summary>
        float corpsTenu = -1f;

        /// <summary>
        /// Last applied visibility; null forces Appliquer to switch the card, glyph and label on
        /// the next pass.
        /// </summary>
        bool? dernierEtat;

        // LateUpdate saute quand l'hote d'ecran tient le bloc pour cache.
        UI2HoteDEcran hoteDEcran;

        public void PoserLeTon(Ton valeur)
        {
            // The field is written before the early return, so the current tone always reflects
            // the last request even when nothing is repainted.
            ton = valeur;
            if (tonApplique.HasValue && tonApplique.Value == valeur)
            {
                return;
            }

            // The authored shape must be read before the first repaint, otherwise the glyph and
            // colour saved as the original would already be the painted ones.
            LireLaFormeAutoree();
            tonApplique = valeur;
            bool succes = valeur == Ton.Succes;
            // Success counts as information for the preset and the pale card; only its glyph and
            // colours differ.
            bool information = valeur == Ton.Information || succes;

            // Le preset de CETTE boite : une famille cernee garde son cerne et sa pilule.
            UI2Surface surface = carte != null ? carte.GetComponent<UI2Surface>() : null;
            if (surface != null)
            {
                if (familleCernee)
                {
                    // A ringed family keeps its authored pill flag; the plain family always gets
                    // the non-pill card.
                    surface.PoserLePreset(information ? UI2Surface.Preset.InfoCerne : UI2Surface.Preset.RefusCerne, piluleAutoree);
                }
                else
                {
                    surface.PoserLePreset(information ? UI2Surface.Preset.CarteInfo : UI2Surface.Preset.CarteDanger, false);
                }
            }

            // Hors famille cernee, un ton information ou succes teinte la carte en pale.
            if (carte != null)
            {
                carte.color = information && !familleCernee
                    ? (succes ? UI2Clair.SuccesPale : UI2Clair.BleuPale)
                    : Color.white;
            }

            if (glyphe != null)
            {
                // Sans glyphe de succes assigné, le ton succes s'écrit sans pastille — jamais
                // un Warning rouge de substitut sur un message qui dit "REUSSI".
                Sprite nouveau = succes ? glypheSucces : information ? glypheInformation : (familleCernee && glypheAutore != null ? glypheAutore : (glypheDanger != null ? glypheDanger : glypheAutore));
                if (nouveau != null)
                {
                    glyphe.sprite = nouveau;
                }

                // With no success glyph the glyph is made fully transparent, so a leftover sprite
                // is never shown.
                glyphe.color = succes
                    ? (glypheSucces != null ? UI2Clair.SuccesTexte : Color.clear)
                    : (information ? UI2Clair.Info : (familleCernee ? couleurGlypheAutoree : UI2Clair.DangerTexte));
            }

            Color couleurTexte = succes ? UI2Clair.SuccesTexte : (information ? UI2Clair.Encre : UI2Clair.DangerTexte);
            if (libelle != null)
            {
                libelle.color = couleurTexte;
            }

            if (texte != null)
            {
                texte.color = couleurTexte;
            }
        }

        /// <summary>
        /// Runs once per object; later calls return at once, so a preset changed afterwards by
        /// another component is never read back.
        /// </summary>
        void LireLaFormeAutoree()
        {
            if (formeLue)
            {
                return;
            }

            formeLue = true;
            UI2Surface surface = carte != null ? carte.GetComponent<UI2Surface>() : null;
            familleCernee = surface != null && (surface.preset == UI2Surface.Preset.RefusCerne || surface.preset == UI2Surface.Preset.InfoCerne);
            piluleAutoree = surface != null && surface.pilule;

            if (glyphe != null)
            {
                glypheAutore = glyphe.sprite;
                couleurGlypheAutoree = glyphe.color;
            }
        }

        // Un horizontal-fit=Preferred livre a la mise en page une largeur qui vient de cette meme
        // mise en page : le bloc se borne alors a la carte et la phrase passe a la ligne.
        public void BornerALaCarte()
        {
            // Set first, so Appliquer never repeats this check, even when the component below is
            // missing and the method returns early.
            borneVerifiee = true;

            ContentSizeFitter fit = GetComponent<ContentSizeFitter>();
            if (fit == null || fit.horizontalFit != ContentSizeFitter.FitMode.PreferredSize)
            {
                return;
            }

            // A second UI2LargeurBornee is never added if one is already there.
            if (GetComponent<UI2LargeurBornee>() == null)
            {
                gameObject.AddComponent<UI2LargeurBornee>();
            }

            if (texte != null && !texte.enableWordWrapping)
            {
                texte.enableWordWrapping = true;
            }
        }

        void OnEnable()
        {
            // A chaque ouverture de l'ecran le bloc rejoue la transition de sa valeur.
            dernierEtat = null;
            Appliquer();
        }

        void LateUpdate()
        {
            if (hoteDEcran.EstCache(this))
            {
                return;
            }

            Appliquer();
        }

        /// <summary>
        /// Whitespace-only text counts as not visible, so an empty refusal collapses the block.
        /// </summary>
        public bool Visible => texte != null && texte.gameObject.activeSelf && !string.IsNullOrWhiteSpace(texte.text);

        public float HauteurDuContenu(float largeur)
        {
            HorizontalLayoutGroup hlg = GetComponent<HorizontalLayoutGroup>();
            // Without a horizontal group or with a zero or negative width there is nothing to
            // measure; 0 lets the caller's Max keep the floor.
            if (hlg == null || largeur <= 0f)
                return 0f;
            float innerW = largeur - hlg.padding.horizontal;
            float iconH = 0f;
            if (glyphe != null && glyphe.gameObject.activeSelf)
            {
                LayoutElement ge = glyphe.GetComponent<LayoutElement>();
                float gw = ge != null && ge.preferredWidth > 0f ? ge.preferredWidth : glyphe.rectTransform.rect.width;
                iconH = ge != null && ge.preferredHeight > 0f ? ge.preferredHeight : glyphe.rectTransform.rect.height;
                // The glyph takes its width plus one horizontal spacing away from the text column.
                innerW -= gw + hlg.spacing;
            }
            VerticalLayoutGroup vlg = texte != null ? texte.GetComponentInParent<VerticalLayoutGroup>(true) : null;
            // Only a vertical group strictly inside this block counts; the block's own group or
            // one above it would add padding that belongs to another layout.
            if (vlg != null && (vlg.transform == transform || !vlg.transform.IsChildOf(transform)))
                vlg = null;
            float vSpacing = vlg != null ? vlg.spacing : 0f;
            float vPad = vlg != null ? vlg.padding.vertical : 0f;
            if (vlg != null)
                innerW -= vlg.padding.horizontal;
            float stackH = vPad;
            int rows = 0;
            if (libelle != null && libelle.gameObject.activeSelf && !string.IsNullOrEmpty(libelle.text))
            {
                stackH += HauteurDePiece(libelle, innerW);
                rows++;
            }
            if (texte != null && texte.gameObject.activeSelf && !string.IsNullOrEmpty(texte.text))
            {
                stackH += HauteurDePiece(texte, innerW);
                rows++;
            }
            // Vertical spacing only lies between two rows, so it is added only when both label and
            // text are present.
            if (rows == 2)
                stackH += vSpacing;
            // The block is as tall as the taller of the icon and the text stack, plus padding,
            // rounded up. Example: padding 16, icon 40, stack 57.3 gives ceil(73.3) = 74.
            return Mathf.Ceil(hlg.padding.vertical + Mathf.Max(iconH, stackH));
        }

        static float HauteurDePiece(TMP_Text piece, float largeur)
        {
            // Width clamped to at least 1 so a squeezed column still yields a finite wrapped
            // height.
            float h = piece.GetPreferredValues(piece.text, Mathf.Max(1f, largeur), 0f).y;
            LayoutElement le = piece.GetComponent<LayoutElement>();
            if (le != null && !le.ignoreLayout)
            {
                // An authored min or preferred height on the piece acts as a floor on the measured
                // text height.
                h = Mathf.Max(h, Mathf.Max(le.minHeight, le.preferredHeight));
            }
            return h;
        }

        public void Appliquer()
        {
            if (!borneVerifiee)
            {
                BornerALaCarte();
            }

            bool visible = Visible;
            if (visible && texte != null && !Mathf.Approximately(corpsTenu, texte.fontSize))
            {
                corpsTenu = texte.fontSize;
                UI2LigneRendue.Tenir(texte);
            }

            if (visible)
            {
                TenirLaHauteurDuContenu();
            }
            else
            {
                RevenirAuPlancherAutore();
            }

            // Enabled flags change only on a visibility transition; the height follows the content
            // on every pass.
            if (dernierEtat.HasValue && dernierEtat.Value == visible)
            {
                return;
            }

            dernierEtat = visible;
            if (carte != null) { carte.enabled = visible; }
            if (glyphe != null) { glyphe.enabled = visible; }
            if (libelle != null) { libelle.enabled = visible; }
        }

        // La carte epouse sa phrase dans les deux sens : la hauteur preferee suit le contenu,
        // jamais sous le plancher autore. La derniere mesure est memorisee pour ne pas la refaire.
        string texteMesure;
        string libelleMesure;
        float largeurMesuree = -1f;
        float corpsMesure = -1f;
        float hauteurAutoree = -1f;
        LayoutElement mesureAutoree;
        bool mesureLue;

        void TenirLaHauteurDuContenu()
        {
            if (!mesureLue)
            {
                mesureLue = true;
                mesureAutoree = GetComponent<LayoutElement>();
                // The preferred height found the first time becomes the floor for good; a later
                // authored edit is not reread.
                hauteurAutoree = mesureAutoree != null ? mesureAutoree.preferredHeight : -1f;
            }

            // A missing LayoutElement or a floor of zero or less turns content-fitting off.
            if (mesureAutoree == null || hauteurAutoree <= 0f)
            {
                return;
            }

            float largeur = ((RectTransform)transform).rect.width;
            string tex = texte != null ? texte.text : null;
            string lib = libelle != null ? libelle.text : null;
            float corps = texte != null ? texte.fontSize : 0f;
            // Strings are compared by reference: a new string with the same characters still
            // triggers a measurement, which costs one extra pass and is never stale.
            if (ReferenceEquals(tex, texteMesure) && ReferenceEquals(lib, libelleMesure) && Mathf.Approximately(largeur, largeurMesuree) && Mathf.Approximately(corps, corpsMesure))
            {
                return;
            }

            texteMesure = tex;
            libelleMesure = lib;
            largeurMesuree = largeur;
            corpsMesure = corps;

            // On ne COUPE jamais en dessous du plancher autore.
            float hauteur = Mathf.Max(hauteurAutoree, HauteurDuContenu(largeur));
            if (!Mathf.Approximately(mesureAutoree.preferredHeight, hauteur))
            {
                mesureAutoree.preferredHeight = hauteur;
            }
        }

        void RevenirAuPlancherAutore()
        {
            if (!mesureLue || mesureAutoree == null || hauteurAutoree <= 0f)
            {
                return;
            }

            if (!Mathf.Approximately(mesureAutoree.preferredHeight, hauteurAutoree))
            {
                mesureAutoree.preferredHeight = hauteurAutoree;
            }

            // Clearing the cache means the next visible pass always measures again, even with
            // unchanged text.
            texteMesure = null;
            libelleMesure = null;
            largeurMesuree = -1f;
            corpsMesure = -1f;
        }
    }
}
