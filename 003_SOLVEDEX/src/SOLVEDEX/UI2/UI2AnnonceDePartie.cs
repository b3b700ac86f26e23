/*
 * Drives a single in-match notice card. The host calls Poser with already-resolved strings and a
 * removal callback, then PlacerAuRang to give it a slot in the stack. OnEnable plays a fade and
 * downward slide. Cards that are not persistent close on their own after 3.5 unscaled seconds.
 * Fermer fades the card out, and Retirer then calls the host callback at most once and destroys
 * the object. Position is always the rank slot in place plus the in-flight slide offset, combined
 * in AppliquerLaPlace, so the entry tween and a re-rank do not overwrite each other.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI2R = SOLVEDEX.UI2.UI2RetourEnPartie;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UNE carte du relais de partie, posee par <c>UI2RetourEnPartie</c>.
    /// Le hote la pose, la retire, et pilote la pile : ce composant
    /// n'en sait pas plus que ce que le stimulus lui donne.
    ///
    /// Il ne possede aucun libelle. L'invite « appuie sur A pour rejoindre » n'est
    /// affichee que pour les cartes persistantes ; les autres se ferment seules.
    ///
    /// Il n'annonce jamais le prenom de l'adversaire.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2AnnonceDePartie : MonoBehaviour
    {
        public const string Tag = "UI2_ANNONCE_DE_PARTIE";

        public UI2R.Avis Avis { get; private set; }
        public bool Persistant { get { return persistant; } }
        public bool EnSortie { get { return enSortie; } }

        // Cablage du prefab.
        public CanvasGroup groupe;
        public Image tuile;
        public Image[] glyphes;
        public TextMeshProUGUI titre;
        public TextMeshProUGUI texte;
        public RectTransform invite;
        public TextMeshProUGUI inviteTouche;
        public TextMeshProUGUI inviteMot;
        public RectTransform colonne;

        private RectTransform boite;
        /// <summary>
        /// Running entry or exit tween, kept so it can be killed on disable or before a new tween
        /// starts.
        /// </summary>
        private Sequence sequence;
        /// <summary>
        /// Resting anchored position. placeConnue is set by PlacerAuRang so JouerLEntree keeps that
        /// slot instead of reading the current anchoredPosition.
        /// </summary>
        private Vector2 place;
        private bool placeConnue;
        /// <summary>
        /// Vertical offset added on top of place; the entry tween drives it from the slide distance
        /// down to 0.
        /// </summary>
        private float glissementEnVol;
        private bool enSortie;
        private bool persistant;
        /// <summary>
        /// -1 until OnEnable stamps the unscaled time, so Update does not start the auto-close
        /// clock before that.
        /// </summary>
        private float nesA = -1f;
        /// <summary>
        /// Host callback, cleared by Retirer before it is invoked so it fires at most once.
        /// </summary>
        private System.Action<UI2AnnonceDePartie> retire;

        /// <summary>
        /// La teinte douce de la tuile par avis. L'encre du glyphe reprend ses
        /// versions fortes.
        /// </summary>
        public static Color FondDeTuile(UI2R.Avis avis)
        {
            // Both bot notices share the blue tint, the victory offer uses the primary tint, and
            // any other avis falls through to the success tint; EncreDuGlyphe follows the same
            // grouping.
            switch (avis)
            {
                case UI2R.Avis.BotRemplace:
                case UI2R.Avis.BotJouePourToi:
                    return UI2Clair.BleuPale;
                case UI2R.Avis.OffreDeVictoire:
                    return UI2Clair.PrimairePale;
            }

            return UI2Clair.SuccesPale;
        }

        public static Color EncreDuGlyphe(UI2R.Avis avis)
        {
            switch (avis)
            {
                case UI2R.Avis.BotRemplace:
                case UI2R.Avis.BotJouePourToi:
                    return UI2Clair.Info;
                case UI2R.Avis.OffreDeVictoire:
                    return UI2Clair.AttentionTexte;
            }

            return UI2Clair.Succes;
        }

        /// <summary>
        /// Pose une carte. Les textes sont DEJA resolus par l'appelant : ce composant
        /// n'ouvre jamais le lexique.
        /// </summary>
        public void Poser(UI2R.Avis avis, string titreResolu, string texteResolu, string toucheResolue, string motResolu, System.Action<UI2AnnonceDePartie> auRetrait)
        {
            Avis = avis;
            persistant = UI2R.AvisPersistant(avis);
            retire = auRetrait;

            Peindre(avis);

            if (titre != null)
            {
                titre.text = titreResolu ?? string.Empty;
            }

            if (texte != null)
            {
                texte.text = texteResolu ?? string.Empty;
                // With no body text the line is hidden, so the card shows only its title.
                texte.gameObject.SetActive(!string.IsNullOrEmpty(texteResolu));
            }

            // The join prompt appears only on persistent cards that have a resolved word. The
            // active state is only written when it changes.
            bool invitee = persistant && !string.IsNullOrEmpty(motResolu);
            if (invite != null && invite.gameObject.activeSelf != invitee)
            {
                invite.gameObject.SetActive(invitee);
            }

            if (inviteTouche != null)
            {
                inviteTouche.text = toucheResolue ?? string.Empty;
                // The key label's parent container is hidden when the key text is empty, while the
                // word can still show.
                inviteTouche.transform.parent.gameObject.SetActive(!string.IsNullOrEmpty(toucheResolue));
            }

            if (inviteMot != null)
            {
                inviteMot.text = motResolu ?? string.Empty;
            }

            // Runs after the prompt visibility is set so Dimensionner measures the prompt in its
            // final state.
            Dimensionner(invitee);
        }

        /// <summary>
        /// Largeur de la carte selon l'invite ; la colonne de texte prend ce qui reste
        /// apres le bord gauche, la marge droite et l'invite, sans descendre sous 64.
        /// </summary>
        private void Dimensionner(bool avecInvite)
        {
            if (boite == null)
            {
                boite = transform as RectTransform;
            }

            if (boite == null)
            {
                return;
            }

            // Example: with the prompt, width is 720. A prompt with preferred width 100 gives
            // invitee = 24 + 100 + 16 = 140, so lisible = 720 - 76 - 140 = 504, and the column
            // centre sits at 76 + 252 = 328 from the left edge.
            float largeur = avecInvite ? 720f : UI2Clair.AnnonceDePartie.Taille.x;
            boite.sizeDelta = new Vector2(largeur, UI2Clair.AnnonceDePartie.Taille.y);

            if (colonne == null)
            {
                return;
            }

            float bord = 76f;
            float invitee = 24f;
            if (avecInvite && invite != null)
            {
                // Forces a layout pass so the preferred width reflects the text that Poser just
                // set.
                LayoutRebuilder.ForceRebuildLayoutImmediate(invite);
                invitee += LayoutUtility.GetPreferredWidth(invite) + 16f;
            }

            float lisible = Mathf.Max(64f, largeur - bord - invitee);
            colonne.anchorMin = colonne.anchorMax = new Vector2(0f, 0.5f);
            colonne.pivot = new Vector2(0.5f, 0.5f);
            colonne.sizeDelta = new Vector2(lisible, colonne.sizeDelta.y);
            colonne.anchoredPosition = new Vector2(bord + lisible * 0.5f, 0f);
        }

        public void Peindre(UI2R.Avis avis)
        {
            if (tuile != null)
            {
                tuile.color = FondDeTuile(avis);
            }

            if (glyphes == null)
            {
                return;
            }

            for (int i = 0; i < glyphes.Length; i++)
            {
                Image g = glyphes[i];
                if (g == null)
                {
                    continue;
                }

                // Every glyph gets the ink colour, but only the one at the avis index stays
                // active.
                bool visible = i == UI2R.IndexDuGlyphe(avis);
                g.color = EncreDuGlyphe(avis);
                if (g.gameObject.activeSelf != visible)
                {
                    g.gameObject.SetActive(visible);
                }
            }
        }

        private void Awake()
        {
            boite = transform as RectTransform;
        }

        private void OnEnable()
        {
            enSortie = false;
            // The birth time is stamped even outside play mode, but the entry animation only runs
            // while playing.
            nesA = Time.unscaledTime;
            if (!Application.isPlaying)
            {
                return;
            }

            JouerLEntree();
        }

        private void OnDisable()
        {
            sequence = UI2Motion.Tuer(sequence);
        }

        private void Update()
        {
            // Persistent cards never auto-close, and a card already leaving is not closed again.
            if (!Application.isPlaying || persistant || enSortie || nesA < 0f)
            {
                return;
            }

            // Unscaled time keeps the 3.5 second countdown independent of Time.timeScale.
            if (Time.unscaledTime - nesA >= 3.5f)
            {
                Fermer();
            }
        }

        private void JouerLEntree()
        {
            float duree = UI2Motion.DureeClaire(0.22f);
            float glissement = UI2Motion.DeplacementClair(16f);
            if (!placeConnue)
            {
                place = boite != null ? boite.anchoredPosition : Vector2.zero;
            }

            glissementEnVol = 0f;
            // When motion is skipped, the card becomes fully opaque at once and no tween is built.
            if (UI2Motion.PoserSansAnimer(duree))
            {
                if (groupe != null)
                {
                    groupe.alpha = 1f;
                }

                return;
            }

            // Kills any earlier sequence so two tweens never drive alpha or the offset at the same
            // time.
            sequence = UI2Motion.Tuer(sequence);
            Sequence s = UI2Motion.Sequence(gameObject);
            if (groupe != null)
            {
                groupe.alpha = 0f;
                s.Insert(0f, groupe.DOFade(1f, duree).SetEase(Ease.OutQuart));
            }

            if (boite != null && glissement != 0f)
            {
                glissementEnVol = glissement;
                // Applies the starting offset right away, so the first frame is already shifted up
                // by the slide distance before the tween brings it down to 0.
                AppliquerLaPlace();
                s.Insert(0f, DOTween.To(() => glissementEnVol, v =>
                {
                    glissementEnVol = v;
                    AppliquerLaPlace();
                }, 0f, duree).SetEase(Ease.OutQuart));
            }

            sequence = s;
        }

        public void Fermer()
        {
            if (enSortie)
            {
                return;
            }

            // Set before any fade, so calls made during the fade out return early.
            enSortie = true;
            float duree = UI2Motion.DureeClaire(0.13f);
            // Without a CanvasGroup, outside play mode, or with motion skipped, the card is
            // removed immediately with no fade.
            if (groupe == null || !Application.isPlaying || UI2Motion.PoserSansAnimer(duree))
            {
                Retirer();
                return;
            }

            sequence = UI2Motion.Tuer(sequence);
            Sequence s = UI2Motion.Sequence(gameObject);
            s.Insert(0f, groupe.DOFade(0f, duree).SetEase(Ease.InQuad));
            // Removal waits until the fade has finished.
            s.OnComplete(Retirer);
            sequence = s;
        }

        private void Retirer()
        {
            // The callback is copied and cleared before it is invoked, so it cannot run twice.
            System.Action<UI2AnnonceDePartie> rappel = retire;
            retire = null;
            if (rappel != null)
            {
                rappel(this);
            }

            // Destroy is deferred and used in play mode; DestroyImmediate handles edit mode.
            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Le rang vertical de cette carte. Le hote le dit ; la carte n'en sait pas plus
        /// que l'ordre des rangs.
        ///
        /// Ancrage et pivot en HAUT-centre : la premiere carte se pose a 24 sous le bord,
        /// les suivantes dessous, espacees de 12.
        /// </summary>
        public void PlacerAuRang(int rang)
        {
            if (boite == null)
            {
                boite = transform as RectTransform;
            }

            if (boite == null)
            {
                return;
            }

            boite.anchorMin = boite.anchorMax = new Vector2(0.5f, 1f);
            boite.pivot = new Vector2(0.5f, 1f);
            float hauteurDUne = boite.sizeDelta.y;
            // Example: a card 96 high at rang 2 sits at y = -(24 + 2 × (96 + 12)) = -240 below the
            // top edge.
            place = new Vector2(0f, -(24f + rang * (hauteurDUne + 12f)));
            placeConnue = true;
            AppliquerLaPlace();
        }

        private void AppliquerLaPlace()
        {
            if (boite != null)
            {
                // Adds the slide offset to the rank slot; both PlacerAuRang and the entry tween go
                // through here.
                boite.anchoredPosition = place + new Vector2(0f, glissementEnVol);
            }
        }
    }
}
