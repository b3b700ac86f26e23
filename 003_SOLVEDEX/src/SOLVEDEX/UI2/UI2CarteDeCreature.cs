using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une vignette du Roster : le portrait et son nom, la coche en plus sur la creature du joueur,
    /// la lueur de la vignette désignée, et — hors variante téléphone — la ligne « Ta creature ».
    ///
    /// <para>
    /// Un nom trop large pour une ligne passe sur deux lignes à un corps réduit : le bloc du nom
    /// s’ouvre à l’encre mesurée et l’art se raccourcit d’autant, jamais le nom.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDeCreature : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("Les pièces (posées par l'assembleur)")]
        public Image art;
        public Image silhouette;
        public TextMeshProUGUI nom;
        public TextMeshProUGUI ligne;
        public Image coche;
        /// <summary>
        /// Le point « nouveauté » ; absent du prefab, le widget ignore cette pièce.
        /// </summary>
        public Image pointNouvelle;
        public CanvasGroup lueur;
        public Selectable entree;

        [Header("La géographie (au format de la variante)")]
        public bool telephone;
        public float hauteurArt;
        public float hauteurArtDeuxLignes;
        public RectTransform blocDuNom;
        public float hauteurBloc;
        public float hauteurBlocDeuxLignes;
        public float basDeLArt;
        public float interligneDeuxLignes;
        public float corpsNom = 29.75f;
        public float corpsNomDeuxLignes = 27.25f;
        public float largeurDuNom = 152f;

        private string identifiant;
        private UI2Stubs.EtatDeVignette etat;
        private string nomPeint;
        private Sprite portraitPeint;
        private bool joueurPeint, designeePeinte, nouvellePeinte, peinte;
        private Tween survol, pop;

        /// <summary>Le nombre de peintures du widget depuis sa création.</summary>
        public int Peintures { get; private set; }

        public string Identifiant => identifiant ?? string.Empty;

        public event Action<UI2CarteDeCreature> Survolee;
        public event Action<UI2CarteDeCreature> Quittee;

        /// <summary>Peinte sans portrait.</summary>
        public bool PortraitManquant => peinte && portraitPeint == null;

        /// <summary>Le nom pose-t-il deux lignes sur cette carte (corps réduit) ?</summary>
        public bool NomSurDeuxLignes { get; private set; }

        /// <summary>La peinture d’une entrée du roster : nom et portrait lus d’après son identifiant.</summary>
        public void Peindre(UI2Stubs.CreatureDuRoster entreeDuRoster, bool estLaCreatureDuJoueur, bool designee)
        {
            string id = entreeDuRoster.identifiant ?? string.Empty;
            string nomAffiche = UI2Cosmetiques.NomDeLaCreature(id) ?? string.Empty;
            // An empty identifier looks up no portrait, so the card shows its silhouette.
            Sprite portrait = id.Length > 0 ? UI2Portrait.CorpsEntier(id) : null;
            PeindreAvec(id, entreeDuRoster.etat, nomAffiche, portrait, estLaCreatureDuJoueur, designee, entreeDuRoster.nouvelle);
        }

        public void PeindreAvec(string id, UI2Stubs.EtatDeVignette etatDeLEntree, string nomAffiche,
            Sprite portrait, bool estLaCreatureDuJoueur, bool designee, bool nouvelle)
        {
            // Returns early only when every painted input is unchanged; a change in any single
            // field forces a full repaint.
            if (peinte && string.Equals(identifiant, id, StringComparison.Ordinal)
                && etat == etatDeLEntree && string.Equals(nomPeint, nomAffiche, StringComparison.Ordinal)
                && portraitPeint == portrait && joueurPeint == estLaCreatureDuJoueur
                && designeePeinte == designee && nouvellePeinte == nouvelle)
            {
                return; // rien ne bouge : aucun recalcul
            }

            // The tick pops only when the same creature newly becomes the player's. A card reused
            // for another identifier gets no animation.
            bool venaitDesonder = peinte && string.Equals(identifiant, id, StringComparison.Ordinal) && !joueurPeint && estLaCreatureDuJoueur;
            peinte = true;
            identifiant = id;
            etat = etatDeLEntree;
            nomPeint = nomAffiche;
            portraitPeint = portrait;
            joueurPeint = estLaCreatureDuJoueur;
            designeePeinte = designee;
            nouvellePeinte = nouvelle;
            Peintures++;

            if (art != null)
            {
                if (art.sprite != portrait)
                {
                    art.sprite = portrait;
                }
                // Keeps the portrait's proportions when the art box is resized for a two-line
                // name.
                art.preserveAspect = true;
                art.enabled = portrait != null;
            }
            if (silhouette != null)
            {
                silhouette.enabled = portrait == null;
            }

            PoserLeNom(nomAffiche, estLaCreatureDuJoueur);

            if (coche != null)
            {
                coche.enabled = estLaCreatureDuJoueur;
            }
            if (pointNouvelle != null)
            {
                pointNouvelle.enabled = nouvelle;
            }
            if (lueur != null)
            {
                lueur.alpha = designee ? 1f : 0f;
            }

            if (venaitDesonder)
            {
                JouerLePopDeLaCoche();
            }
        }

        /// <summary>
        /// Pose le nom au corps normal sur une ligne ; s’il dépasse la largeur disponible, il passe
        /// sur deux lignes au corps réduit.
        ///
        /// <para>
        /// Le bloc du nom s’ouvre alors à l’encre mesurée, et l’art se raccourcit (téléphone) ou
        /// remonte son bord bas (bureau) de ce que le bloc a pris. Un nom sur une ligne ramène les
        /// blocs à leur taille.
        /// </para>
        /// </summary>
        private void PoserLeNom(string nomAffiche, bool joueur)
        {
            if (nom == null)
            {
                return;
            }

            // Resets to the single-line state at normal size before measuring, so an earlier
            // two-line paint does not skew the test.
            nom.overflowMode = TextOverflowModes.Overflow;
            nom.enableWordWrapping = false;
            nom.fontSize = corpsNom;
            nom.text = nomAffiche;

            // Before the first layout the rect can be near zero wide; below one pixel the
            // configured width is used instead.
            float largeurDispo = nom.rectTransform.rect.width > 1f ? nom.rectTransform.rect.width : largeurDuNom;
            bool surDeuxLignes = largeurDispo > 0f
                && nom.GetPreferredValues(nomAffiche).x > largeurDispo;
            NomSurDeuxLignes = surDeuxLignes;
            nom.lineSpacing = surDeuxLignes ? interligneDeuxLignes : 0f;
            if (surDeuxLignes)
            {
                nom.fontSize = corpsNomDeuxLignes;
                nom.enableWordWrapping = true;
            }

            float bonusBloc = 0f;
            if (blocDuNom != null && hauteurBloc > 0f)
            {
                // Falls back to the one-line height when no two-line height is configured.
                float souhaite = surDeuxLignes && hauteurBlocDeuxLignes > 0f ? hauteurBlocDeuxLignes : hauteurBloc;
                if (surDeuxLignes)
                {
                    // le bloc s’ouvre à l’encre mesurée quand la cible ne suffit pas
                    float encre = Mathf.Ceil(nom.GetPreferredValues(nomAffiche, largeurDispo, 0f).y);
                    souhaite = Mathf.Max(souhaite, encre);
                }
                // Only growth beyond the one-line height counts toward the bonus. A two-line name
                // in a 30 px block that grows to 44 gives a bonus of 14.
                bonusBloc = Mathf.Max(0f, souhaite - hauteurBloc);
                if (!Mathf.Approximately(blocDuNom.sizeDelta.y, souhaite))
                {
                    blocDuNom.sizeDelta = new Vector2(blocDuNom.sizeDelta.x, souhaite);
                }
            }

            if (art != null)
            {
                // Resizes the art's parent when it has one, so the portrait frame shrinks, not
                // just the image.
                RectTransform artRect = art.rectTransform.parent as RectTransform ?? art.rectTransform;
                if (telephone && hauteurArt > 0f)
                {
                    // Only growth beyond the planned two-line height is taken off the art. With
                    // art 100/90, block 30/40 and ink 46, the bonus is 16 and the art is
                    // 90-(16-10) = 84.
                    float cible = (surDeuxLignes && hauteurArtDeuxLignes > 0f ? hauteurArtDeuxLignes : hauteurArt)
                        - Mathf.Max(0f, bonusBloc - (hauteurBlocDeuxLignes - hauteurBloc));
                    if (!Mathf.Approximately(artRect.sizeDelta.y, cible))
                    {
                        artRect.sizeDelta = new Vector2(artRect.sizeDelta.x, cible);
                    }
                }
                else if (!telephone && blocDuNom != null)
                {
                    // L’art rend au bloc du nom la hauteur qu’il vient de prendre.
                    float cible = basDeLArt + bonusBloc;
                    if (!Mathf.Approximately(artRect.offsetMin.y, cible))
                    {
                        artRect.offsetMin = new Vector2(artRect.offsetMin.x, cible);
                    }
                }
            }

            if (ligne != null)
            {
                // La ligne ne se montre que pour la créature du joueur, sur un nom d’une ligne,
                // hors variante téléphone.
                bool fil = joueur && !surDeuxLignes && !telephone;
                ligne.enabled = fil;
                if (fil)
                {
                    string langue = UI2Strings.CurrentLanguageCode();
                    string libelle = UI2Strings.Resolve("ui2_cre8_ta_creature", langue, "Your creature");
                    if (ligne.text != libelle)
                    {
                        ligne.text = libelle;
                    }
                }
            }
        }

        /// <summary>
        /// Le « pop » de la coche à son apparition : un rebond d’échelle en mouvement complet, un
        /// simple fondu en mouvement réduit, rien quand le mouvement est désactivé.
        /// </summary>
        private void JouerLePopDeLaCoche()
        {
            // Nothing plays when animation is off or the mode is disabled; the tick stays at its
            // normal look.
            if (coche == null || !UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                return;
            }

            pop?.Kill();
            RectTransform rect = coche.rectTransform;
            // Resets the scale so an interrupted punch does not leave the tick enlarged.
            rect.localScale = Vector3.one;
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                // Reduced motion fades in to the tick's own alpha instead of bouncing.
                Color deBase = coche.color;
                coche.color = new Color(deBase.r, deBase.g, deBase.b, 0f);
                pop = UI2Mouvement.Preparer(coche.DOFade(deBase.a, 0.16f).SetEase(Ease.OutQuart), gameObject);
                return;
            }
            pop = UI2Mouvement.Preparer(rect.DOPunchScale(Vector3.one * 0.12f, 0.22f, 10, 1f), gameObject);
        }

        /// <summary>Le secouement de refus, cosmétique — seulement en mouvement complet.</summary>
        public void Secouer()
        {
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                return;
            }

            UI2Mouvement.Preparer(((RectTransform)transform)
                    .DOPunchAnchorPos(new Vector2(8f, 0f), 0.26f, 6, 1f, false),
                gameObject);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Eclairer(true);
            Survolee?.Invoke(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Eclairer(false);
            Quittee?.Invoke(this);
        }

        /// <summary>Le petit éclairage de survol — cosmétique : sans animation, l’échelle se pose d’un seul tenant.</summary>
        public void Eclairer(bool allume)
        {
            // Kills the running tween first so quick enter/exit pairs never fight over the scale.
            survol?.Kill();
            survol = null;
            // The hover scale goes through EchelleClaire, so the 1.03 requested here may be
            // adjusted.
            float cible = allume ? UI2Motion.EchelleClaire(1.03f) : 1f;
            if (!UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                transform.localScale = new Vector3(cible, cible, 1f);
                return;
            }

            survol = UI2Mouvement.Preparer(transform.DOScale(new Vector3(cible, cible, 1f), 0.1f), gameObject)
                .SetEase(Ease.OutQuart);
        }

        /// <summary>
        /// Clears tweens and scale so a re-enabled card is never stuck mid-animation or enlarged.
        /// </summary>
        private void OnDisable()
        {
            survol?.Kill();
            survol = null;
            pop?.Kill();
            pop = null;
            transform.localScale = Vector3.one;
        }
    }
}
