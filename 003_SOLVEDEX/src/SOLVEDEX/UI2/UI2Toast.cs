using System;
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une notification : une tuile douce et une courte phrase (docs/ui-ia/03, §15 &amp; §20).
    /// Trois types, identifies par leur couleur et leur titre, pas par des alertes criardes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2Toast : MonoBehaviour
    {
        /// <summary>Balise des notifications.</summary>
        public const string Tag = "UI2_TOAST";

        /// <summary>Le type du toast.</summary>
        public enum Type { Succes, Info, Erreur }

        [Tooltip("Le type peint a la pose (tuile, glyphe).")]
        public Type type = Type.Info;

        /// <summary>Le groupe de transparence.</summary>
        public CanvasGroup groupe;

        /// <summary>La tuile arrondie.</summary>
        public Image tuile;

        /// <summary>Le glyphe du succes.</summary>
        public Image glypheSucces;

        /// <summary>Le glyphe de l'information.</summary>
        public Image glypheInfo;

        /// <summary>Le glyphe de l'erreur.</summary>
        public Image glypheErreur;

        /// <summary>Le titre du toast.</summary>
        public TextMeshProUGUI titre;

        /// <summary>Le texte du toast.</summary>
        public TextMeshProUGUI texte;

        /// <summary>La croix de fermeture, un bouton subtil.</summary>
        public UI2ButtonStyle croix;

        // --- Etat -------------------------------------------------------

        RectTransform boite;
        Sequence sequence;
        Vector2 place;
        bool placeConnue;
        float glissementEnVol;
        float surplusPose;
        float margeDEquilibre;
        Coroutine vie;
        bool enSortie;
        Action<UI2Toast> retire;

        // L'aplat que ce toast pose sur l'ecran pour garder ce qu'il recouvre.
        UI2DevantLesVitrines devant;

        /// <summary>Le toast joue son entree.</summary>
        public bool EnVol => sequence != null &&
            DG.Tweening.TweenExtensions.IsActive(sequence) &&
            DG.Tweening.TweenExtensions.IsPlaying(sequence);

        /// <summary>Le toast disparait.</summary>
        public bool EnSortie => enSortie;

        // --- Ce que chaque type peint ------------------------------------

        /// <summary>Le titre, sa cle de catalogue et sa phrase de repli (docs/ui-ia/10).</summary>
        public static string TermeDuTitre(Type type, out string repli)
        {
            switch (type)
            {
                case Type.Succes:
                    repli = "Success!";
                    return "ui2_toast_succes";
                case Type.Erreur:
                    repli = "Something went wrong";
                    return "ui2_toast_erreur";
                default:
                    repli = "Info";
                    return "ui2_toast_info";
            }
        }

        /// <summary>La teinte pale de la tuile d'un type (§15).</summary>
        public static Color FondDeTuile(Type type)
        {
            switch (type)
            {
                case Type.Succes: return UI2Clair.SuccesPale;
                case Type.Erreur: return UI2Clair.DangerPale;
                default: return UI2Clair.BleuPale;
            }
        }

        /// <summary>La teinte d'un glyphe d'un type.</summary>
        public static Color EncreDuGlyphe(Type type)
        {
            switch (type)
            {
                case Type.Succes: return UI2Clair.Succes;
                case Type.Erreur: return UI2Clair.DangerTexte;
                default: return UI2Clair.Info;
            }
        }

        /// <summary>Peint le type : une tuile, un seul glyphe allume (§20).</summary>
        public void Peindre(Type nouveau)
        {
            // type is set before Allumer is called, because Allumer reads it to choose the ink.
            type = nouveau;

            if (tuile != null)
            {
                tuile.color = FondDeTuile(nouveau);
            }

            Allumer(glypheSucces, nouveau == Type.Succes);
            Allumer(glypheInfo, nouveau == Type.Info);
            Allumer(glypheErreur, nouveau == Type.Erreur);
        }

        void Allumer(Image glyphe, bool allume)
        {
            if (glyphe == null)
            {
                return;
            }
            // Every glyph takes the ink of the current type, lit or not, so the colour is correct
            // whenever it is switched on.
            glyphe.color = EncreDuGlyphe(type);
            // La garde evite les ecritures inutiles.
            if (glyphe.gameObject.activeSelf != allume)
            {
                glyphe.gameObject.SetActive(allume);
            }
        }

        /// <summary>Renseigne le toast avant qu'il ne se montre.</summary>
        public void Poser(Type nouveau, string titreResolu, string texteResolu,
            Action<UI2Toast> auRetrait)
        {
            retire = auRetrait;
            // L'aplat se pose quand le toast se pose.
            devant = UI2DevantLesVitrines.Assurer(this);
            Peindre(nouveau);

            if (titre != null)
            {
                string repli;
                string cle = TermeDuTitre(nouveau, out repli);
                // A title passed in takes priority. Otherwise the catalogue key is resolved for
                // the current language, with the English fallback.
                titre.text = !string.IsNullOrEmpty(titreResolu)
                    ? titreResolu
                    : UI2Strings.Resolve(cle, UI2Strings.CurrentLanguageCode(), repli);
            }
            if (texte != null)
            {
                texte.text = texteResolu ?? string.Empty;
                // An empty body text is hidden, which removes it from the measurements and the
                // reading time.
                texte.gameObject.SetActive(!string.IsNullOrEmpty(texteResolu));
            }
        }

        void Awake()
        {
            boite = transform as RectTransform;
            if (croix != null)
            {
                Button bouton = croix.GetComponent<Button>();
                if (bouton != null)
                {
                    bouton.onClick.AddListener(Fermer);
                }
            }
        }

        void OnEnable()
        {
            enSortie = false;
            // In edit mode there is no entry animation and no timer.
            if (!Application.isPlaying)
            {
                return;
            }
            JouerLEntree();
            // La vie du toast se compte en temps non mis a l'echelle, dans une coroutine.
            vie = StartCoroutine(Vivre());
        }

        void OnDisable()
        {
            // Disabling kills the tween and the timer. OnEnable starts both again and resets
            // enSortie, so a re-enabled toast can close again.
            sequence = UI2Motion.Tuer(sequence);
            if (vie != null)
            {
                StopCoroutine(vie);
                vie = null;
            }
        }

        IEnumerator Vivre()
        {
            // Only visible text counts toward the reading time. The hidden body text is left out.
            int lettres = (titre != null ? titre.text.Length : 0) +
                (texte != null && texte.gameObject.activeSelf ? texte.text.Length : 0);

            float duree = UI2Motion.DureeDeLecture(lettres, 3.5f);
            float depart = Time.unscaledTime;
            // Unscaled time lets the toast close even while the game's time scale is zero.
            while (Time.unscaledTime - depart < duree)
            {
                yield return null;
            }
            vie = null;
            Fermer();
        }

        void JouerLEntree()
        {
            float duree = UI2Motion.DureeClaire(0.22f);
            float decalage = UI2Motion.DeplacementClair(16f);
            // Once PoserA has run, the place is kept, so the entry slide lands on the stacked
            // position rather than on wherever the toast currently is.
            if (!placeConnue)
            {
                // On retient la place que le rang lui a donnee : il y revient
                // en glissant, il ne saute pas.
                place = boite != null ? boite.anchoredPosition : Vector2.zero;
            }
            glissementEnVol = 0f;

            if (UI2Motion.PoserSansAnimer(duree))
            {
                if (groupe != null)
                {
                    groupe.alpha = 1f;
                }
                return;
            }

            sequence = UI2Motion.Tuer(sequence);
            Sequence seq = UI2Motion.Sequence(gameObject);
            if (groupe != null)
            {
                groupe.alpha = 0f;
                seq.Insert(0f, groupe.DOFade(1f, duree).SetEase(Ease.OutQuart));
            }
            if (boite != null && decalage != 0f)
            {
                glissementEnVol = decalage;
                AppliquerLaPlace();
                // The slide tweens only the vertical offset and adds it to the stored place, so
                // restacking during the entry keeps the new place.
                seq.Insert(0f, DOTween.To(() => glissementEnVol,
                    v => { glissementEnVol = v; AppliquerLaPlace(); },
                    0f, duree).SetEase(Ease.OutQuart));
            }
            sequence = seq;
        }

        /// <summary>Le toast disparait puis se retire.</summary>
        public void Fermer()
        {
            // The enSortie guard makes Fermer run only once. A close-button click and the timer
            // expiring together would otherwise start two fades and call the removal twice.
            if (enSortie)
            {
                return;
            }
            enSortie = true;

            if (vie != null)
            {
                StopCoroutine(vie);
                vie = null;
            }

            float duree = UI2Motion.DureeClaire(0.13f);
            // With no CanvasGroup or with animation turned off, the toast is removed at once
            // without a fade.
            if (groupe == null || UI2Motion.PoserSansAnimer(duree))
            {
                Retirer();
                return;
            }

            sequence = UI2Motion.Tuer(sequence);
            Sequence seq = UI2Motion.Sequence(gameObject);
            seq.Insert(0f, groupe.DOFade(0f, duree).SetEase(Ease.InQuad));
            seq.OnComplete(Retirer);
            sequence = seq;
        }

        void Retirer()
        {
            // The callback is cleared before it is called, so the owner is told at most once even
            // if Retirer runs again.
            Action<UI2Toast> aRetirer = retire;
            retire = null;
            if (aRetirer != null)
            {
                aRetirer(this);
            }

            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>Le toast se met au rang donne de la pile, empile vers le bas.</summary>
        public void PlacerAuRang(int rang)
        {
            PlacerAuRang(rang, 0f);
        }

        /// <summary>
        /// Le toast se met au rang de la pile, decale d'une horizontale quand un
        /// autre toast en occupe deja la voie centrale (docs/ui-ia/15).
        /// </summary>
        public void PlacerAuRang(int rang, float decalageX)
        {
            PlacerAuRang(rang, decalageX, 0f);
        }

        /// <summary>
        /// Le toast se met au rang de la pile, sous une descente : une notifica-
        /// tion sous le bandeau du Continuer se place sous lui, pour
        /// ne pas se masquer derriere sa nappe.
        /// </summary>
        public void PlacerAuRang(int rang, float decalageX, float descente)
        {
            float largeur;
            if (!Dimensionner(decalageX, descente, out largeur))
            {
                return;
            }
            // Each rank sits lower by the toast height plus a 12-unit gap, below the descent,
            // which is clamped to zero or more.
            PoserA(largeur, Mathf.Max(0f, descente) + rang * (boite.sizeDelta.y + 12f));
        }

        /// <summary>
        /// Le toast se place seul sous une descente, sous l'empilement qu'on lui
        /// donne : il rend sa hauteur, pour que l'appelant le
        /// descende assez.
        /// </summary>
        internal float PlacerSousLaPile(float decalageX, float descente, float empilement)
        {
            float largeur;
            if (!Dimensionner(decalageX, descente, out largeur))
            {
                return 0f;
            }
            PoserA(largeur, Mathf.Max(0f, descente) + Mathf.Max(0f, empilement));
            return boite.sizeDelta.y;
        }

        /// <summary>
        /// Le toast prend sa largeur, posee en place : il y tient en
        /// entier, tant que l'ecran le permet (docs/ui-ia/03, §15).
        /// </summary>
        bool Dimensionner(float decalageX, float descente, out float x)
        {
            x = decalageX;
            if (boite == null)
            {
                boite = transform as RectTransform;
            }
            if (boite == null)
            {
                return false;
            }

            // Le toast s'accroche par le haut : il s'ajoute sous son voisin.
            boite.anchorMin = boite.anchorMax = new Vector2(0.5f, 1f);
            boite.pivot = new Vector2(0.5f, 1f);

            float largeur = UI2Clair.ToastGenerique.x;
            if (descente <= 0f)
            {
                // Sans descente, le toast prend sa place dans la voie libre du haut.
                LireLaPlaceDuHaut(decalageX, out x, out largeur);

                // Hors du hub, il s'elargit pour tenir sa phrase entiere.
                RectTransform vaisseau =
                    transform.parent as RectTransform;
                if (vaisseau != null &&
                    vaisseau.GetComponentInParent<UI2HubScreen>() == null)
                {
                    largeur = LargeurPourLaPhraseEntiere(largeur);
                }
            }
            else
            {
                // Sous le bandeau du Continuer, il s'elargit aussi pour tenir
                // sa phrase entiere.
                largeur = LargeurPourLaPhraseEntiere(largeur);
            }

            // Ni plus large que son parent : le toast s'y cale en entier
            // (docs/ui-ia/03, §15).
            RectTransform vaisse = transform.parent as RectTransform;
            // Widths of 1 or less are skipped, so a parent that has not been laid out yet does not
            // shrink the toast to nothing.
            if (vaisse != null && vaisse.rect.width > 1f &&
                largeur > vaisse.rect.width)
            {
                largeur = vaisse.rect.width;
            }

            float ancienne = boite.sizeDelta.x;
            boite.sizeDelta = new Vector2(largeur, boite.sizeDelta.y);

            // La colonne des champs suit le nouveau rectangle.
            RectTransform colonne = Colonne;
            // The column's right edge moves by the same width change, so the fields follow the
            // tile.
            if (colonne != null && !Mathf.Approximately(ancienne, largeur))
            {
                Vector2 max = colonne.offsetMax;
                max.x += largeur - ancienne;
                colonne.offsetMax = max;
            }

            PorterLaPhrase(largeur);
            return true;
        }

        void PoserA(float x, float sousLaMarge)
        {
            // Le toast retient sa place : son entree y revient en glissant.
            place = new Vector2(x, -(24f + sousLaMarge));
            placeConnue = true;
            AppliquerLaPlace();
        }

        // --- La hauteur du toast ---------------------------------------

        /// <summary>
        /// La colonne des champs (titre et texte), le parent du titre quand
        /// ce n'est pas le toast lui-meme.
        /// </summary>
        RectTransform Colonne => titre != null && titre.transform.parent as RectTransform != transform as RectTransform
            ? titre.transform.parent as RectTransform
            : null;

        /// <summary>
        /// La hauteur que prendrait le toast pour tenir sa phrase dans une
        /// largeur donnee, sans le poser : c'est ce que le bandeau du Continuer
        /// lit avant de descendre le toast.
        /// </summary>
        internal float HauteurPourLaLargeur(float largeurDuToast, out bool tient)
        {
            if (boite == null) { boite = transform as RectTransform; }
            float marge, uneLigne, equilibre;
            float bornee = MesurerLaPhrase(largeurDuToast, 2,
                out tient, out marge, out uneLigne, out equilibre);
            // The rest height is the current height minus the extra height already added, so
            // repeated reads do not count that extra twice.
            float soclePose = boite != null ? boite.sizeDelta.y - surplusPose : UI2Clair.ToastGenerique.y;
            return soclePose + bornee;
        }

        /// <summary>
        /// Les corps des notifications, normaux ou compacts : le texte
        /// legerement plus petit que le titre.
        /// </summary>
        public void PoserLesCorps(bool compact)
        {
            PoserLeCorps(titre, compact ? 20f : 27f);
            PoserLeCorps(texte, compact ? 18f : 26f);
        }

        static void PoserLeCorps(TextMeshProUGUI cible, float corps)
        {
            if (cible == null || Mathf.Approximately(cible.fontSize, corps))
            {
                return;
            }
            cible.fontSize = corps;
            cible.havePropertiesChanged = true;
            // Sa hauteur de repos se recale sur le nouveau corps.
            LayoutElement lt = cible.GetComponent<LayoutElement>();
            if (lt != null)
            {
                // The rest height is one measured line, rounded up. If TextMeshPro returns
                // nothing, it is worked out from the font's line height scaled to the new size.
                float ligne = cible.GetPreferredValues("Ag").y;
                if (ligne <= 0f && cible.font != null && cible.font.faceInfo.pointSize > 0f)
                {
                    ligne = cible.font.faceInfo.lineHeight / cible.font.faceInfo.pointSize * cible.fontSize;
                }
                ligne = Mathf.Ceil(ligne);
                if (ligne > 0f)
                {
                    lt.minHeight = ligne;
                }
            }
        }

        /// <summary>
        /// La largeur qui tiendrait la phrase entiere dans deux lignes : le toast
        /// s'elargit par pas jusqu'a ce qu'elle tienne, sans depasser son parent
        /// moins sa marge.
        /// </summary>
        float LargeurPourLaPhraseEntiere(float largeur)
        {
            RectTransform vaisseau = boite != null ? boite.parent as RectTransform : null;
            // Without a parent, max equals the starting width, so the loop never runs.
            float max = vaisseau != null ? vaisseau.rect.width - 128f :
                largeur;
            bool tient;
            float marge, uneLigne, equilibre;
            MesurerLaPhrase(largeur, 2, out tient,
                out marge, out uneLigne, out equilibre);
            // The toast widens in 32-unit steps until the text fits in two lines, never beyond the
            // parent width minus 128. Example: 480 in a 700 parent tries 512, 544, up to 572.
            while (!tient && largeur < max)
            {
                largeur = Mathf.Min(max, largeur + 32f);
                MesurerLaPhrase(largeur, 2, out tient,
                    out marge, out uneLigne, out equilibre);
            }
            return largeur;
        }

        /// <summary>
        /// Le toast prend la hauteur de sa phrase, le titre comme
        /// le texte. Il commence par viser deux lignes, et s'il en faut davantage,
        /// il en accepte jusqu'a six.
        /// Chaque mesure passe par le calcul de TextMeshPro,
        /// pas par un compte de caracteres.
        /// </summary>
        void PorterLaPhrase(float largeurDuToast)
        {
            bool tient;
            float borneeTitre, bornee, equilibre;
            float hauteurBornee = MesurerLaPhrase(largeurDuToast,
                2, out tient, out borneeTitre, out bornee, out equilibre);
            // Two lines are tried first. Six lines are used only when two lines do not fit, and
            // bornee is then capped at six lines.
            if (!tient)
            {
                // La phrase ne loge pas en deux lignes : on la mesure a six lignes.
                hauteurBornee = MesurerLaPhrase(largeurDuToast,
                    6, out tient, out borneeTitre, out bornee, out equilibre);
            }

            // L'equilibre se pose meme a zero : c'est lui qui efface le
            // resserrement d'une passe precedente.
            PoserLEquilibre(equilibre);

            PublierLaHauteur(texte, bornee);
            PublierLaHauteur(titre, borneeTitre);

            // surplusPose holds the extra height already added to the tile and column, so only the
            // difference is applied. Applying the full height each time would make the toast grow
            // on every placement.
            float surplus = hauteurBornee - surplusPose;
            if (!Mathf.Approximately(surplus, 0f))
            {
                boite.sizeDelta += new Vector2(0f, surplus);
                RectTransform colonne = Colonne;
                if (colonne != null)
                {
                    colonne.sizeDelta += new Vector2(0f, surplus);
                }
                surplusPose = hauteurBornee;
            }

            // Le bandeau et ses voisins lisent cette hauteur a la seconde qui
            // suit la pose : on l'etablit tout de suite, pas au layout suivant.
            RectTransform colonneAJour = Colonne;
            if (colonneAJour != null)
            {
                // The layout is rebuilt now because the Continue banner and neighbouring toasts
                // read this height right after placement.
                LayoutRebuilder.ForceRebuildLayoutImmediate(colonneAJour);
            }
        }

        /// <summary>La phrase mesuree a une largeur : les hauteurs bornees des
        /// deux champs, le surplus de hauteur a poser, et la marge
        /// d'equilibre du texte. tient vaut faux quand il faut une ligne de
        /// plus que ce que lignes permet.</summary>
        float MesurerLaPhrase(float largeurDuToast, int lignes,
            out bool tient, out float borneeTitre, out float bornee, out float equilibre)
        {
            tient = true;
            borneeTitre = 0f;
            bornee = 0f;
            equilibre = 0f;

            RectTransform colonne = Colonne;
            if (colonne == null || boite == null)
            {
                return 0f;
            }

            // Le texte se briserait dans la largeur que le toast prendrait :
            // celle de la colonne, ses marges deduites.
            float largeurDuTexte = colonne.rect.width + (largeurDuToast - boite.sizeDelta.x);
            // The text would wrap in the column's current width plus the change in toast width,
            // minus the column padding. Example: column 400, toast going from 480 to 544, padding
            // 40 gives 400 + 64 - 40 = 424.
            LayoutGroup marges = colonne.GetComponent<LayoutGroup>();
            if (marges != null)
            {
                largeurDuTexte -= marges.padding.horizontal;
            }
            if (largeurDuTexte <= 1f)
            {
                return 0f;
            }

            bool titreActif = titre != null && titre.gameObject.activeSelf &&
                !string.IsNullOrEmpty(titre.text);
            bool textteActif = texte != null && texte.gameObject.activeSelf &&
                !string.IsNullOrEmpty(texte.text);

            float credit = 0f;
            if (titreActif)
            {
                bool tientTitre;
                float uneLigneTitre;
                MesurerUnTexte(titre, largeurDuTexte, lignes, out tientTitre, out borneeTitre, out uneLigneTitre);
                tient = tient && tientTitre;
                // Ce que le titre prend au-dela d'une ligne.
                credit += Mathf.Max(0f, borneeTitre - uneLigneTitre);
            }

            if (textteActif)
            {
                // Le texte se mesure sans la marge d'equilibre, qui lui est
                // rendue ensuite.
                float margePrecedente = margeDEquilibre;
                PoserLEquilibre(0f);
                try
                {
                    bool tientTexte;
                    float uneLigne;
                    MesurerSansEquilibre(largeurDuTexte, lignes, out tientTexte, out bornee,
                        out uneLigne, out equilibre);
                    tient = tient && tientTexte;
                    credit += Mathf.Max(0f, bornee - uneLigne);
                }
                finally
                {
                    PoserLEquilibre(margePrecedente);
                }
            }

            float bordures = (titreActif ? borneeTitre : 0f) + (textteActif ? bornee : 0f);
            VerticalLayoutGroup rangeeV = colonne.GetComponent<VerticalLayoutGroup>();
            if (titreActif && textteActif && rangeeV != null)
            {
                bordures += rangeeV.spacing;
            }
            if (marges != null)
            {
                bordures += marges.padding.vertical;
            }
            // Ce qui deborde de la hauteur de repos de la colonne compte aussi.
            float grandir = Mathf.Max(0f, Mathf.Ceil(bordures - (colonne.rect.height - surplusPose)));

            // The extra height is the larger of the lines beyond the first and the overflow past
            // the rest height.
            return Mathf.Max(credit, grandir);
        }

        /// <summary>La hauteur d'une ligne, la hauteur bornee a <paramref name="lignes"/>
        /// lignes, et si la phrase tient dans les lignes donnees.</summary>
        static void MesurerUnTexte(TextMeshProUGUI cible, float largeurDuTexte, int lignes,
            out bool tient, out float bornee, out float uneLigne)
        {
            tient = true;
            bornee = 0f;
            uneLigne = 0f;
            // La mesure se fait avec le retour a la ligne normal.
            if (cible.textWrappingMode != TextWrappingModes.Normal)
            {
                cible.textWrappingMode = TextWrappingModes.Normal;
            }

            // The reference string has one "Ag" line per allowed line. Its measured height sets
            // the limit: for six lines that is "Ag" followed by five more "\nAg" lines.
            string deuxLignes = "Ag";
            for (int i = 1; i < lignes; i++)
            {
                deuxLignes += "\nAg";
            }
            uneLigne = Mathf.Ceil(cible.GetPreferredValues("Ag", largeurDuTexte, 0f).y);
            float deux = Mathf.Ceil(cible.GetPreferredValues(deuxLignes, largeurDuTexte, 0f).y);
            float reel = cible.GetPreferredValues(largeurDuTexte, 0f).y;
            // If the font gives no line height, tient stays true and bornee stays zero, so the
            // caller leaves the layout alone.
            if (uneLigne <= 0f || deux < uneLigne)
            {
                return;
            }
            // The half-unit tolerance keeps rounding from turning a text that fits into one that
            // needs another line.
            tient = reel <= deux + 0.5f;
            bornee = Mathf.Clamp(Mathf.Ceil(reel), uneLigne, deux);
        }

        static void PublierLaHauteur(TextMeshProUGUI cible, float bornee)
        {
            if (cible == null || bornee <= 0f)
            {
                return;
            }
            LayoutElement lt = cible.GetComponent<LayoutElement>();
            if (lt == null)
            {
                lt = cible.gameObject.AddComponent<LayoutElement>();
            }
            lt.preferredHeight = bornee;
            cible.havePropertiesChanged = true;
        }

        /// <summary>
        /// La hauteur bornee du texte mesuree dans une largeur donnee, et si la
        /// phrase y tient. Quand la phrase prend plus d'une ligne, on cherche la
        /// largeur la plus juste qui garde sa hauteur : l'ecart devient la marge
        /// d'equilibre.
        /// </summary>
        void MesurerSansEquilibre(float largeurDuTexte, int lignes,
            out bool tient, out float bornee, out float uneLigne, out float equilibre)
        {
            tient = true;
            bornee = 0f;
            uneLigne = 0f;
            equilibre = 0f;

            MesurerUnTexte(texte, largeurDuTexte, lignes, out tient, out bornee, out uneLigne);
            if (bornee <= 0f)
            {
                return;
            }

            float reel = texte.GetPreferredValues(largeurDuTexte, 0f).y;
            if (tient && reel > uneLigne + 0.5f)
            {
                // Binary search over eight steps between half and full width for the narrowest
                // width whose height stays within half a unit of the real height. The search only
                // runs when the text already fits and takes more than one line.
                float min = largeurDuTexte * 0.5f;
                float max = largeurDuTexte;
                for (int pas = 0; pas < 8; pas++)
                {
                    float essai = (min + max) * 0.5f;
                    if (texte.GetPreferredValues(essai, 0f).y <= reel + 0.5f)
                    {
                        max = essai;
                    }
                    else
                    {
                        min = essai;
                    }
                }
                // The balance margin is the width the text can give up without gaining a line,
                // floored to whole units. Example: full width 424 and narrowest width 361.3 give
                // floor(424 - 362) = 62.
                equilibre = Mathf.Max(0f, Mathf.Floor(largeurDuTexte - Mathf.Ceil(max)));
                // La mesure se refait a la largeur pleine.
                texte.GetPreferredValues(largeurDuTexte, 0f);
            }
        }

        void PoserLEquilibre(float marge)
        {
            if (texte == null || Mathf.Approximately(marge, margeDEquilibre))
            {
                return;
            }
            Vector4 marges = texte.margin;
            marges.z += marge - margeDEquilibre;
            texte.margin = marges;
            margeDEquilibre = marge;
        }

        /// <summary>
        /// La place et la largeur du toast dans la voie libre du haut de
        /// l'ecran du hub, quand il y en a une.
        /// </summary>
        internal void LireLaPlaceDuHaut(float decalageX, out float x, out float largeur)
        {
            largeur = UI2Clair.ToastGenerique.x;
            x = decalageX;
            RectTransform boite = this.boite != null ? this.boite : transform as RectTransform;
            RectTransform vaisseau = boite != null ? boite.parent as RectTransform : null;
            UI2HubScreen portant =
                vaisseau != null ? vaisseau.GetComponentInParent<UI2HubScreen>() : null;
            float maxX, maxLargeur;
            if (portant != null &&
                portant.LireLaVoieDuHaut(vaisseau, 0.5f, out maxX, out maxLargeur))
            {
                largeur = Mathf.Min(largeur, maxLargeur);
                // The toast may be shifted sideways only within the slack the free top lane
                // leaves. Example: a 600 lane with a 480 toast allows ±60 around maxX.
                float marge = (maxLargeur - largeur) * 0.5f;
                x = Mathf.Clamp(decalageX, maxX - marge, maxX + marge);
            }
        }

        void AppliquerLaPlace()
        {
            if (boite != null)
            {
                boite.anchoredPosition = place + new Vector2(0f, glissementEnVol);
            }
            if (devant != null)
            {
                // L'aplat suit les mouvements du toast, qui sont ses animations
                // (docs/ui-ia/03, §15).
                devant.Poser();
            }
        }
    }
}
