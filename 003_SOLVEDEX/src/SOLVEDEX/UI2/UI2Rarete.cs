using System;
using DG.Tweening;
using UnityEngine;

/* SKELETON TREE */
// SOLVEDEX.UI2 (Assets/Scripts/SOLVEDEX2/UI2/UI2Rarete.cs)
//    Classe statique [5 raretés et les effets de révélation qui en dépendent]

namespace SOLVEDEX.UI2
{
    /* CLASS API
        static class UI2Rarete
            PUBLIC CONSTANTS
                Commun=1, PeuCommun=2, Rare=3, Epique=4, Legendaire=5
                SonDeRevelation="event:/ui/unlock_item"
                SonEpique="event:/ui/winning_point"
                SonLegendaire="event:/ui/win_golden_boomerang"
                SonDAnticipation="event:/ui/charge_up"
            PUBLIC STRUCTS
                Reglage  (rang; anticipation; particules; teinte Color; palette; sonAjoute string; particulesTelephone; eclair; vibration; eclairBlanc; rayons)
            PUBLIC STATIC METHODS
                Borner, Teinte, Juice, JouerLaCouche, Eclair, Voile, Reveler, Couronne
    */
    /// <summary>
    /// Le grade d'un objet : cinq rangs, de Commun à Légendaire, et les
    /// effets de révélation qui en dépendent.
    /// </summary>
    public static class UI2Rarete
    {
        public const int Commun = 1;
        public const int PeuCommun = 2;
        public const int Rare = 3;
        public const int Epique = 4;
        public const int Legendaire = 5;

        /// <summary>Le son de la révélation, hors l'enveloppe de rareté.</summary>
        public const string SonDeRevelation = "event:/ui/unlock_item";

        /// <summary>La couche sonore de l'Épique, frappée par JouerLaCouche.</summary>
        public const string SonEpique = "event:/ui/winning_point";

        /// <summary>La couche sonore du Légendaire, frappée par JouerLaCouche.</summary>
        public const string SonLegendaire = "event:/ui/win_golden_boomerang";

        /// <summary>Le son d'anticipation.</summary>
        public const string SonDAnticipation = "event:/ui/charge_up";

        /// <summary>Rang borné à 1..5 : hors échelle, il devient Commun.</summary>
        public static int Borner(int rang)
        {
            // Example: 0 and 7 both become 1, Commun.
            return rang >= Commun && rang <= Legendaire ? rang : Commun;
        }

        /// <summary>Teinte de rareté ; hors échelle, l'encre douce du thème clair.</summary>
        public static Color Teinte(int rang)
        {
            return rang >= Commun && rang <= Legendaire
                ? UI2CarteBoutique.CouleurDeRarete(rang)
                : UI2Clair.EncreDouce;
        }

        /// <summary>
        /// Le réglage des effets d'un rang : anticipation, particules,
        /// éclair, vibration, son ajouté (Épique, Légendaire) et palette ;
        /// l'éclair blanc et les rayons pour le Légendaire.
        /// </summary>
        public static Reglage Juice(int rang)
        {
            // r is the clamped rank, but the tint uses the raw rank, so an out-of-range rank keeps
            // the theme's soft ink rather than the Commun colour.
            int r = Borner(rang);
            var teinte = Teinte(rang);
            var juice = new Reglage
            {
                rang = r,
                anticipation = UI2Motion.RecompenseAnticipation[r],
                particules = UI2Motion.MomentParticules[r],
                particulesTelephone = UI2Motion.MomentParticulesTelephone[r],
                eclair = UI2Motion.MomentEclair[r],
                vibration = UI2Motion.MomentVibration[r],
                teinte = teinte,
                sonAjoute = r == Legendaire
                    ? SonLegendaire
                    : r == Epique
                        ? SonEpique
                        : null,
                eclairBlanc = r == Legendaire,
                rayons = r == Legendaire,
            };
            // Un rang hors échelle ramené au Commun prend la palette claire
            // du thème.
            juice.palette = r == Legendaire
                ? new[] { teinte, UnityEngine.Color.Lerp(teinte, UnityEngine.Color.white, 0.55f), UI2Clair.Primaire, UI2Clair.PrimaireClair, UnityEngine.Color.white }
                : r == Commun && rang != Commun
                    ? new[] { UI2Clair.Primaire, UI2Clair.PrimaireClair, UI2Clair.Ciel, UI2Clair.Surface }
                    : new[] { teinte, teinte, UnityEngine.Color.Lerp(teinte, UnityEngine.Color.white, 0.55f), UnityEngine.Color.white };
            return juice;
        }

        /// <summary>
        /// Joue le son ajouté du rang, s'il y en a un, en lecture et quand
        /// l'AudioManager existe.
        /// </summary>
        public static void JouerLaCouche(int rang)
        {
            var son = Juice(rang).sonAjoute;
            if (!Application.isPlaying || string.IsNullOrEmpty(son) || !Singleton<AudioManager>.InstanceExists)
            {
                return;
            }
            UI2Sons.Jouer(son);
        }

        /// <summary>
        /// L'éclair du rang sur le menu hôte : blanc pour le Légendaire,
        /// sinon la teinte éclaircie.
        /// </summary>
        public static void Eclair(RectTransform ancre, Reglage r)
        {
            var couleur = r.eclairBlanc ? Color.white : Color.Lerp(r.teinte, Color.white, 0.6f);
            // Alpha falls back to 0.35 when the rank's eclair is zero or less.
            Voile(ancre, couleur, r.eclair > 0f ? r.eclair : 0.35f, 0.12f);
        }

        /// <summary>
        /// L'objet apparaît à l'échelle `depart`, dépasse à 1,15 puis revient
        /// à 1 ; le fondu optionnel monte en même temps. Sans durée ou hors
        /// régime actif, l'objet est posé d'un coup.
        /// </summary>
        public static Tween Reveler(Transform objet, CanvasGroup fondu = null, float depart = 0.5f)
        {
            if (objet == null)
            {
                return null;
            }
            // The fade lasts at most 0.12 even when the scale runs the full 0.35.
            float duree = UI2Motion.DureeClaire(0.35f);
            // Linked to the object: destroying the object kills the sequence.
            var sequence = DOTween.Sequence().SetUpdate(true).SetLink(objet.gameObject);
            if (fondu != null)
            {
                fondu.alpha = 0f;
                sequence.Insert(0f, fondu.DOFade(1f, Mathf.Min(duree, 0.12f)));
            }
            // The caller always gets a sequence back, even if it is empty, except when objet is
            // null. With motion reduced but a duration still set, the fade still plays while the
            // scale is set at once.
            if (duree <= 0f || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                objet.localScale = Vector3.one;
                if (duree <= 0f && fondu != null)
                {
                    fondu.alpha = 1f;
                }
                return sequence;
            }
            objet.localScale = Vector3.one * depart;
            // Example with a duration of 0.35: grows to 1.15 over 0.21, then settles to 1 over
            // 0.14.
            sequence.Insert(0f, objet.DOScale(1.15f, duree * 0.6f).SetEase(Ease.OutQuad));
            sequence.Insert(duree * 0.6f, objet.DOScale(1f, duree * 0.4f).SetEase(Ease.InOutSine));
            // Tuée avant la fin : l'objet retrouve son échelle.
            sequence.OnKill(() =>
            {
                if (objet != null)
                {
                    objet.localScale = Vector3.one;
                }
            });
            return sequence;
        }

        /// <summary>
        /// Un rectangle teinté couvre le menu hôte de l'ancre, s'éteint puis
        /// se détruit. Rien hors lecture, sans durée ou sans menu hôte.
        /// </summary>
        public static void Voile(RectTransform ancre, Color couleur, float alpha, float dureeNominale)
        {
            float duree = UI2Motion.DureeClaire(dureeNominale);
            var hote = ancre != null ? ancre.GetComponentInParent<UI2MenuBase>() : null;
            if (!Application.isPlaying || duree <= 0f || hote == null)
            {
                return;
            }
            var go = new GameObject("UI2EclairDeRecompense", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.layer = hote.gameObject.layer;
            var rect = (RectTransform)go.transform;
            rect.SetParent(hote.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // Last sibling, so the flash draws over the whole host menu.
            rect.SetAsLastSibling();
            var image = go.GetComponent<UnityEngine.UI.Image>();
            image.raycastTarget = false;
            var depart = couleur;
            depart.a = alpha;
            image.color = depart;
            // The link to go kills the fade if the flash is destroyed early; OnComplete destroys
            // it when the fade ends normally.
            image.DOFade(0f, duree).SetEase(Ease.InQuad).SetUpdate(true).SetLink(go)
                .OnComplete(() => GameObject.Destroy(go));
        }

        /// <summary>
        /// Quatorze étincelles en boucle autour de l'ancre, pour les rangs à
        /// rayons. Null hors lecture, hors régime actif ou sans sprite.
        /// </summary>
        public static GameObject Couronne(RectTransform ancre, Reglage r, GameObject proprietaire, float etendue = 1f)
        {
            if (ancre == null || !r.rayons || !Application.isPlaying || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                return null;
            }
            var sprite = UI2Particules.SpriteDEclat();
            var parent = ancre.parent as RectTransform;
            if (sprite == null || parent == null)
            {
                return null;
            }

            var racine = new GameObject("UI2CouronneDEtincelles", typeof(RectTransform));
            racine.layer = ancre.gameObject.layer;
            var rectRacine = (RectTransform)racine.transform;
            rectRacine.SetParent(parent, false);
            rectRacine.anchorMin = ancre.anchorMin;
            rectRacine.anchorMax = ancre.anchorMax;
            rectRacine.pivot = ancre.pivot;
            rectRacine.anchoredPosition = ancre.anchoredPosition;
            rectRacine.sizeDelta = ancre.sizeDelta;
            // Placed right after the anchor so the sparkles draw above it.
            rectRacine.SetSiblingIndex(ancre.GetSiblingIndex() + 1);

            // Half the anchor size times etendue gives the ellipse radii. Example: a 200x100
            // anchor with etendue 1 gives 100 by 50.
            var etendueRect = ancre.rect.size * 0.5f * etendue;
            var rayons = 14;
            for (var i = 0; i < rayons; i++)
            {
                var go = new GameObject("Etincelle", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                go.layer = racine.layer;
                var rect = (RectTransform)go.transform;
                rect.SetParent(rectRacine, false);
                rect.anchorMin = rect.anchorMax = rectRacine.pivot;
                // Réparties en cercle autour de l'ancre, avec un peu de hasard.
                var angle = i / (float)rayons * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                var pousse = UnityEngine.Random.Range(0.78f, 1.02f);
                var rayon = etendueRect * pousse;
                // Moves the centre from the pivot to the middle of the anchor. Example: pivot
                // (0,1) on 200x100 gives (100,-50).
                var centre = (rectRacine.pivot - new Vector2(0.5f, 0.5f)) * -1f * ancre.rect.size;
                rect.anchoredPosition = new Vector2(Mathf.Cos(angle) * rayon.x, Mathf.Sin(angle) * rayon.y) + centre;
                var taille = UnityEngine.Random.Range(18f, 34f);
                rect.sizeDelta = new Vector2(taille, taille);
                rect.localScale = Vector3.zero;

                var image = go.GetComponent<UnityEngine.UI.Image>();
                // Blanc, puis la teinte de rareté plus ou moins éclaircie.
                image.sprite = sprite;
                image.preserveAspect = true;
                image.raycastTarget = false;
                // Every third sparkle is white; the others are the tint blended 25% or 60% toward
                // white.
                image.color = i % 3 == 0
                    ? Color.white
                    : Color.Lerp(r.teinte, Color.white, i % 3 == 1 ? 0.25f : 0.6f);

                // Apparition, rotation, disparition, en boucle.
                float durée = 0.9f * UnityEngine.Random.Range(0.8f, 1.2f);
                var sequence = DOTween.Sequence().SetUpdate(true).SetLink(go);
                // Delays of 0.09*i stagger the starts. The delay sits inside the looped sequence,
                // so it is replayed on every cycle.
                sequence.AppendInterval(0.09f * i);
                sequence.Append(rect.DOScale(1f, durée * 0.4f).SetEase(Ease.OutBack));
                sequence.Join(rect.DOLocalRotate(new Vector3(0f, 0f, 90f), durée, RotateMode.FastBeyond360).SetEase(Ease.Linear));
                sequence.Append(rect.DOScale(0f, durée * 0.6f).SetEase(Ease.InQuad));
                sequence.AppendInterval(0.63f);
                sequence.SetLoops(-1, LoopType.Restart);
            }
            return racine;
        }

        // <summary>
        // Le réglage des effets d'un rang, rendu par Juice.
        // </summary>
        public struct Reglage
        {
            public int rang;
            public float anticipation;
            public int particules;
            public Color teinte;
            public Color[] palette;
            public string sonAjoute;
            public int particulesTelephone;
            public float eclair;
            public float vibration;
            public bool eclairBlanc;
            public bool rayons;
        }
    }
}
