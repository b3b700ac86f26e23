using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le vol d'une monnaie gagnée : quelques pièces partent de la source et rejoignent le compteur
    /// de cette monnaie, qui bat à leur arrivée. Sans compteur visible, le vol attend (Differer)
    /// qu'un écran le montre ; un gain sans monnaie flotte seul au-dessus de sa source.
    /// </summary>
    public static class UI2VolDeMonnaie
    {
        public const string Tag = "UI2_VOL_DE_MONNAIE";
        public const float DureeDuVol = 0.6f;
        public const float EcartEntrePieces = 0.06f;
        public const int PiecesMax = 8;
        public const float TaillePiece = 40f;

        private struct VolDiffere
        {
            public UI2Monnaie monnaie;
            public int montant;
            public Sprite icone;
        }

        private static readonly List<VolDiffere> differes = new List<VolDiffere>();

        /// <summary>L'icône du compteur visible de la monnaie (son champ à défaut) ; null sans compteur affiché.</summary>
        public static RectTransform CibleVisible(UI2Monnaie monnaie)
        {
            TextMeshProUGUI texte = UI2CompteurDeSolde.TexteVisible(monnaie);
            if (texte == null)
            {
                return null;
            }
            RectTransform icone = UI2CompteurDeSolde.IconeDe(texte);
            return icone != null ? icone : texte.rectTransform;
        }

        /// <summary>
        /// Fait voler la monnaie de <paramref name="source"/> à son compteur. Avec
        /// <paramref name="retenirLeCompteur"/>, le compteur attend l'arrivée des pièces pour rouler.
        /// Sans cible visible ou hors lecture, rien ne part.
        /// </summary>
        public static void Lancer(RectTransform source, UI2Monnaie monnaie, int montant, Sprite icone, bool retenirLeCompteur)
        {
            RectTransform cible = CibleVisible(monnaie);
            if (!Application.isPlaying || source == null || cible == null || montant <= 0)
            {
                return;
            }
            Canvas canvas = cible.GetComponentInParent<Canvas>();
            Transform scene = canvas != null ? canvas.rootCanvas.transform : cible.root;
            Sprite sprite = icone;
            if (sprite == null)
            {
                Image image = cible.GetComponent<Image>();
                sprite = image != null ? image.sprite : null;
            }
            int pieces = Mathf.Clamp(montant, 1, PiecesMax);
            float duree = UI2Motion.DureeClaire(DureeDuVol);
            float total = duree + (pieces - 1) * EcartEntrePieces;
            if (retenirLeCompteur)
            {
                UI2CompteurDeSolde.Retenir(monnaie, total);
            }
            Vector3 depart = source.TransformPoint(source.rect.center);
            for (int i = 0; i < pieces; i++)
            {
                var piece = new GameObject("VolDeMonnaie_" + monnaie, typeof(RectTransform));
                var rt = (RectTransform)piece.transform;
                rt.SetParent(scene, false);
                rt.sizeDelta = new Vector2(TaillePiece, TaillePiece);
                rt.position = depart;
                var image = piece.AddComponent<Image>();
                image.sprite = sprite;
                image.raycastTarget = false;
                bool derniere = i == pieces - 1;
                DOTween.To(() => rt.position, p => rt.position = p, cible.TransformPoint(cible.rect.center), duree)
                    .SetDelay(i * EcartEntrePieces)
                    .SetEase(Ease.InQuad)
                    .SetUpdate(true)
                    .SetLink(piece)
                    .OnComplete(() =>
                    {
                        if (derniere && cible != null)
                        {
                            UI2CompteurDeSolde.Battre(cible, 1.12f, 0.12f);
                        }
                        Object.Destroy(piece);
                    });
            }
            Debug.Log("[BBBUI2] " + Tag + " monnaie=" + monnaie + " montant=" + montant + " pieces=" + pieces);
        }

        /// <summary>Garde le vol jusqu'à ce qu'un écran montre le compteur de sa monnaie.</summary>
        public static void Differer(UI2Monnaie monnaie, int montant, Sprite icone)
        {
            if (montant <= 0)
            {
                return;
            }
            differes.Add(new VolDiffere { monnaie = monnaie, montant = montant, icone = icone });
        }

        /// <summary>
        /// Joue, depuis <paramref name="source"/>, les vols gardés dont le compteur est maintenant
        /// visible ; les autres attendent encore.
        /// </summary>
        public static void JouerLesDifferes(RectTransform source)
        {
            if (source == null || differes.Count == 0)
            {
                return;
            }
            for (int i = 0; i < differes.Count; i++)
            {
                VolDiffere vol = differes[i];
                if (CibleVisible(vol.monnaie) == null)
                {
                    continue;
                }
                differes.RemoveAt(i--);
                Lancer(source, vol.monnaie, vol.montant, vol.icone, true);
            }
        }

        /// <summary>Un montant qui monte et s'efface au-dessus de la source : « +montant suffixe ».</summary>
        public static void FlotterSeul(RectTransform source, int montant, string suffixe)
        {
            if (!Application.isPlaying || source == null)
            {
                return;
            }
            var objet = new GameObject("MontantFlottant", typeof(RectTransform));
            var rt = (RectTransform)objet.transform;
            rt.SetParent(source, false);
            rt.sizeDelta = new Vector2(240f, 48f);
            rt.anchoredPosition = Vector2.zero;
            var texte = objet.AddComponent<TextMeshProUGUI>();
            texte.text = "+" + UI2HubScreen.Nombre(montant) + (string.IsNullOrEmpty(suffixe) ? string.Empty : " " + suffixe);
            texte.alignment = TextAlignmentOptions.Center;
            texte.raycastTarget = false;
            float duree = UI2Motion.DureeClaire(0.9f);
            Vector2 haut = new Vector2(0f, 60f);
            DOTween.To(() => rt.anchoredPosition, p => rt.anchoredPosition = p, haut, duree).SetUpdate(true).SetLink(objet);
            DOTween.To(() => texte.alpha, a => texte.alpha = a, 0f, duree).SetEase(Ease.InQuad).SetUpdate(true).SetLink(objet)
                .OnComplete(() => Object.Destroy(objet));
        }
    }
}
