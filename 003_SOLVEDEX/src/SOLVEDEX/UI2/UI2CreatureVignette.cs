using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2CreatureVignette : MonoBehaviour, ISelectHandler, IDeselectHandler,
        IPointerEnterHandler, IPointerExitHandler, IUI2MarqueDeSelectionLocale
    {
        public Image portrait;
        public GameObject silhouette;
        public GameObject lueur;
        public GameObject cadenas;
        public GameObject plaqueNom;
        public TextMeshProUGUI nom;
        public GameObject croix;

        public Image cadre;
        public Image halo;
        public CanvasGroup groupeCaseRepos;
        public CanvasGroup groupeCaseSelection;
        public CanvasGroup groupeHalo;

        public const float DureeDuFondu = 0.18f;
        public const Ease  EaseDuFondu  = Ease.OutCubic;

        /// <summary>
        /// Sceau d'acquisition pose au coin du portrait, choisi selon le palier de la
        /// creature possedee ; aucun sceau sans palier.
        ///
        /// <c>sceauEquipe</c> ne s'allume que sur une creature possedee et equipee.
        /// </summary>
        public Image sceauTier;
        public Sprite[] sceauxParTier;
        public GameObject sceauEquipe;

        public UI2ButtonStyle bouton;
        public int index;

        private string identifiant = string.Empty;
        private UI2Stubs.EtatDeVignette etat = UI2Stubs.EtatDeVignette.Verrouillee;
        private string libelleVerrouille;
        private bool libelleReleve;
        private Sprite portraitAutore;
        private Tweener fondu;
        private bool selectionAppliquee;
        private bool selectionRelevee;

        // Les trois signaux (choix, focus, survol) se tiennent separes pour que
        // l'un n'efface jamais l'autre.
        private bool choisie;
        private bool focalisee;
        private bool survolee;

        /// <summary>
        /// Vraie quand la vignette porte son propre groupe de selection.
        /// </summary>
        public bool MarqueDeSelectionActive => groupeCaseSelection != null;

        public string Identifiant => identifiant;
        public UI2Stubs.EtatDeVignette Etat => etat;
        public bool EstPossedee => etat == UI2Stubs.EtatDeVignette.Possedee;

        /// <summary>
        /// Met a jour le choix et le sceau d'equipement sans rejouer toute la vignette.
        /// </summary>
        public void MontrerSelection(bool selectionnee, bool equipee)
        {
            // Seule une creature possedee peut etre choisie ou equipee.
            bool possedee = etat == UI2Stubs.EtatDeVignette.Possedee;
            Allumer(sceauEquipe, equipee && possedee);

            bool choisieCorrigee = selectionnee && possedee;
            // Only the choice is compared, so the equipped seal above is updated even when this
            // returns early.
            if (choisie == choisieCorrigee) return;

            choisie = choisieCorrigee;
            RafraichirLaCase(anime: true);
        }

        public void Montrer(UI2Stubs.CreatureDuRoster entree, bool selectionnee, bool equipee)
        {
            // Le portrait charge en differe rejoue la vignette une fois pret.
            UI2PortraitSuivi.Observer(portrait, entree.identifiant, () => Montrer(entree, selectionnee, equipee));

            // The authored label and sprite are captured once, on the first call and before any
            // change, so later calls can restore the locked label and authored portrait.
            if (!libelleReleve)
            {
                libelleReleve = true;
                libelleVerrouille = nom != null ? nom.text : "???";
                portraitAutore = portrait != null ? portrait.sprite : null;
            }

            etat = entree.etat;
            identifiant = entree.identifiant ?? string.Empty;
            var possedee = etat == UI2Stubs.EtatDeVignette.Possedee;
            var creation = etat == UI2Stubs.EtatDeVignette.Creation;
            var verrouillee = etat == UI2Stubs.EtatDeVignette.Verrouillee;

            Allumer(silhouette, verrouillee);
            Allumer(lueur, verrouillee);
            Allumer(cadenas, verrouillee);
            Allumer(croix, creation);
            Allumer(plaqueNom, verrouillee || possedee);
            Allumer(sceauEquipe, equipee && possedee);

            // Le portrait entier suit l'identifiant ; sans corps disponible, la
            // vignette garde le portrait autore.
            if (portrait != null)
            {
                var corps = possedee ? UI2Portrait.CorpsEntier(identifiant) : null;
                portrait.sprite = corps != null ? corps : portraitAutore;
                // Locked and creation tiles hide the portrait even though the authored sprite is
                // put back.
                portrait.enabled = possedee;
            }

            // Nom affiche pour une creature possedee, libelle d'origine sinon.
            if (nom != null)
                nom.text = possedee ? UI2Resultat.NomDansMesVues(identifiant) : libelleVerrouille;

            // Sceau de palier : absent pour une creature non possedee ou sans palier.
            if (sceauTier != null)
            {
                var palier = possedee
                    ? UI2Creation.PalierDeLaLettre(UI2Creation.LettreDeLaCreature(identifiant))
                    : (UI2Creation.Palier?)null;
                // The seal shows only for an owned creature that has a tier.
                sceauTier.gameObject.SetActive(palier.HasValue);

                if (palier.HasValue)
                {
                    var sprite = SceauDeTier(sceauxParTier, (int)palier.Value);
                    // Without a sprite for this tier, the seal keeps its previous sprite.
                    if (sprite != null) sceauTier.sprite = sprite;
                }
            }

            // A tile that is not owned is never chosen, whatever selectionnee says.
            choisie = selectionnee && possedee;
            RafraichirLaCase(anime: true);
            if (bouton != null)
                bouton.SetUsable(!verrouillee);
        }

        /// <summary>
        /// Surbrillance de la case : fondu entre le groupe au repos et le groupe de
        /// selection.
        ///
        /// L'etat est garde : une demande identique a l'etat deja pose ne relance pas
        /// le fondu. La toute premiere pose est appliquee sans animation.
        /// </summary>
        public void PoserLaSelection(bool selectionnee, bool anime)
        {
            // relacher is true only before the first call; it skips both the guard and the
            // animation, so the first state is applied instantly.
            bool relacher = !selectionRelevee;
            if (!relacher && selectionAppliquee == selectionnee) return;

            selectionRelevee = true;
            selectionAppliquee = selectionnee;

            if (fondu != null)
            {
                fondu.Kill();
                fondu = null;
            }

            float cible = selectionnee ? 1f : 0f;
            // Outside play mode no tween is created, and the target is applied directly.
            if (relacher || !anime || !Application.isPlaying)
            {
                AppliquerLaProgression(cible);
                return;
            }

            // Starting from the selection group's current alpha lets an interrupted fade resume
            // from where it stopped; without that group, it starts from the opposite end.
            float progression = groupeCaseSelection != null ? groupeCaseSelection.alpha : 1f - cible;
            fondu = DOTween.To(() => progression, v => { progression = v; AppliquerLaProgression(v); }, cible, DureeDuFondu)
                           .SetEase(EaseDuFondu)
                           .SetUpdate(true);
        }

        /// <summary>1 pose la selection, 0 la case reposee : les deux groupes se croisent
        /// sur la meme progression, le halo suivant la selection.</summary>
        private void AppliquerLaProgression(float t)
        {
            if (groupeCaseRepos != null) groupeCaseRepos.alpha = 1f - t;
            if (groupeCaseSelection != null) groupeCaseSelection.alpha = t;
            if (groupeHalo != null) groupeHalo.alpha = t;
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Events on a tile under a hidden hub are ignored, and focus is left unchanged.
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            focalisee = UI2FocusReel.EstUnFocus(eventData);
            RafraichirLaCase(anime: true);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            focalisee = false;
            RafraichirLaCase(anime: true);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            survolee = true;
            RafraichirLaCase(anime: true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            survolee = false;
            RafraichirLaCase(anime: true);
        }

        private void RafraichirLaCase(bool anime)
        {
            // Any one of the three signals is enough to light the tile.
            PoserLaSelection(choisie || focalisee || survolee, anime);
        }

        private void OnDisable()
        {
            // The running fade is stopped, and focus and hover are cleared, so a re-enabled tile
            // holds no stale highlight; the choice is kept.
            if (fondu != null)
            {
                fondu.Kill();
                fondu = null;
            }
            focalisee = false;
            survolee = false;
        }

        /// <summary>Sprite du sceau pour un palier, borne a la table.</summary>
        public static Sprite SceauDeTier(Sprite[] table, int tier)
        {
            if (table == null || table.Length == 0) return null;
            // An out-of-range tier falls back to the nearest end: tier 7 with 4 sprites uses index
            // 3, and a negative tier uses index 0.
            int i = Mathf.Clamp(tier, 0, table.Length - 1);
            return table[i];
        }

        private static void Allumer(GameObject cible, bool actif)
        {
            // Comparing activeSelf skips SetActive when the state already matches.
            if (cible != null && cible.activeSelf != actif) cible.SetActive(actif);
        }
    }
}
