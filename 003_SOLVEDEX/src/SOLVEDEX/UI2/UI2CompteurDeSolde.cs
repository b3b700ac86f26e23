using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le compteur d'une monnaie. Un changement de valeur ne se colle pas : selon le
    /// régime, le nombre roule vers sa nouvelle valeur ou la cible apparaît en fondu.
    /// Un gain bat en plus d'un coup d'instrument ; une dépense ne bat pas. Une retenue
    /// par monnaie fait attendre le roulement. Les animations sont liées à l'objet du
    /// texte par SetLink.
    /// </summary>
    public sealed class UI2CompteurDeSolde
    {
        private readonly UI2Monnaie monnaie;

        private TextMeshProUGUI texte;
        private int depart;
        private int cible;
        private int rendu;
        private bool initialise;
        // Ce que le tween DIT : l'attente de la retenue fait partie du roulement.
        private bool enAttente;

        // La fin de la retenue de chaque monnaie : une retenue longue sur l'une ne
        // vient pas bloquer l'autre.
        private static readonly float[] finDesRetenues = new float[3];

        private Tween defilement;
        private Tween attente;
        private Tween pulsation;
        private Tween pulsationIcone;
        private Color couleurDeRepos;

        private static readonly List<UI2CompteurDeSolde> vivants = new List<UI2CompteurDeSolde>();

        // Les bancs de test animent aussi hors du Play mode quand ce drapeau est armé.
        public static bool AnimerHorsPlayPourLesBancs;

        // Le moment où le dernier défilement de ce compteur a fini ; -1 tant qu'aucun.
        private float finDuDernierDefilement = -1f;

        /// <summary>
        /// Fixed buffer filled from the end: 32 chars hold the ten digits of any int plus three
        /// separators.
        /// </summary>
        private readonly char[] caracteres = new char[32];

        public UI2CompteurDeSolde(UI2Monnaie monnaie)
        {
            this.monnaie = monnaie;
        }

        public int Rendu => rendu;
        public bool Defile => (defilement != null && defilement.IsActive()) || enAttente;
        public bool TientUnTween => (defilement != null && defilement.IsActive())
            || (attente != null && attente.IsActive())
            || (pulsation != null && pulsation.IsActive())
            || (pulsationIcone != null && pulsationIcone.IsActive());

        /// <summary>
        /// Pose une retenue de <paramref name="secondes"/> sur une monnaie : ses compteurs
        /// vivants qui roulent encore, ou viennent de finir, repartent derrière elle.
        /// </summary>
        public static void Retenir(UI2Monnaie monnaie, float secondes)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Unscaled time, so a pause or slowed time scale never stretches the hold. A negative
            // duration counts as zero.
            finDesRetenues[(int)monnaie] = Time.unscaledTime
                + Mathf.Max(0f, secondes);
            // Les compteurs posés AVANT la retenue se reprogramment devant elle.
            for (var i = vivants.Count - 1; i >= 0; i--)
            {
                var compteur = vivants[i];
                // A counter whose text field is gone is pruned here rather than when it is
                // dropped.
                if (compteur.texte == null)
                {
                    vivants.RemoveAt(i);
                    continue;
                }

                if (compteur.monnaie == monnaie)
                {
                    compteur.Reprogrammer();
                }
            }
        }

        private static float ResteDeRetenue(UI2Monnaie monnaie)
            => Mathf.Max(0f, finDesRetenues[(int)monnaie] - Time.unscaledTime);

        /// <summary>
        /// Le champ d'un compteur vivant de cette monnaie, affiché à l'écran ; null sinon. C'est la
        /// cible du vol de la monnaie (UI2VolDeMonnaie).
        /// </summary>
        public static TextMeshProUGUI TexteVisible(UI2Monnaie monnaie)
        {
            for (var i = vivants.Count - 1; i >= 0; i--)
            {
                var compteur = vivants[i];
                if (compteur.monnaie == monnaie && compteur.texte != null
                    && compteur.texte.gameObject.activeInHierarchy)
                {
                    return compteur.texte;
                }
            }

            return null;
        }

        public void Poser(TextMeshProUGUI champ, int valeur, string libelle)
        {
            // A new field resets the counter: old tweens are stopped and the next number is
            // written directly, without rolling.
            if (champ != texte)
            {
                Arreter();
                texte = champ;
                initialise = false;
                if (texte != null)
                {
                    couleurDeRepos = texte.color;
                }
            }

            if (texte == null)
            {
                return;
            }

            if (Application.isPlaying && !vivants.Contains(this))
            {
                vivants.Add(this);
            }

            // Only a label whose first character is a digit counts as a number; anything else,
            // even "-5", is written as text.
            var chiffre = !string.IsNullOrEmpty(libelle)
                && libelle[0] >= '0' && libelle[0] <= '9';
            if (!chiffre)
            {
                // Un compteur qui roule ou attend sa retenue n'est pas écrasé par un
                // libellé ; chaque monnaie se garde seule.
                if (initialise && (Defile || ResteDeRetenue(monnaie) > 0f))
                {
                    return;
                }

                // Un libellé qui n'est pas un nombre s'écrit tel quel, sans roulement.
                Arreter();
                texte.alpha = 1f;
                texte.text = libelle;
                // int.MinValue marks "showing a label", which later lets a number resume from the
                // last rendered value.
                cible = int.MinValue;
                return;
            }

            // Same target again: if idle, only rewrite it to restore the text; never restart a
            // running roll.
            if (initialise && cible == valeur)
            {
                if (!Defile)
                {
                    Ecrire(valeur, true);
                }
                return;
            }

            // Rolling needs a value already shown, play mode or the test flag, and a non-zero
            // motion duration.
            var aRouler = initialise
                && (Application.isPlaying || AnimerHorsPlayPourLesBancs)
                && UI2Motion.DureeClaire(0.5f) > 0f;
            // Un compteur qui sort d'un libellé repart de sa dernière valeur rendue.
            var reprise = cible == int.MinValue;
            depart = rendu;
            cible = valeur;
            if (reprise && aRouler)
            {
                // Coming back from a label, the old number is written first so the roll starts
                // from what it last showed.
                Ecrire(depart, true);
            }
            if (!aRouler)
            {
                Arreter();
                initialise = true;
                Ecrire(valeur, true);
                return;
            }

            initialise = true;
            Programmer();
        }

        private void Reprogrammer()
        {
            if (!initialise || texte == null || cible == int.MinValue)
            {
                return;
            }

            // Deux chemins : un compteur qui roule encore (Defile), ou un compteur arrivé
            // depuis moins d'une demi-seconde ; l'un et l'autre rejouent leur roulement.
            var dansIntervalleApresRoule = finDuDernierDefilement >= 0f
                && Time.unscaledTime - finDuDernierDefilement < 0.5f;
            if (!Defile && !dansIntervalleApresRoule)
            {
                return;
            }

            // The roll restarts from its starting value rather than from the value shown at that
            // moment.
            Ecrire(depart, true);
            Programmer();
        }

        private void Programmer()
        {
            // Any roll or wait in progress is dropped before a new one is scheduled, so only one
            // drives the text.
            KillTweens();
            var attenteDeLaRetenue = ResteDeRetenue(monnaie);
            if (attenteDeLaRetenue > 0f)
            {
                // enAttente keeps Defile true during the wait, so labels and Reprogrammer treat it
                // as rolling.
                enAttente = true;
                attente = DOVirtual.DelayedCall(
                    attenteDeLaRetenue, Rouler).SetLink(texte.gameObject);
                return;
            }

            Rouler();
        }

        private void Rouler()
        {
            enAttente = false;
            attente = null;
            if (texte == null)
            {
                return;
            }

            var duree = UI2Motion.DureeClaire(0.5f);
            var vieux = UI2Motion.RegimeClair == UI2Motion.Regime.Complet;
            // The pulse fires when the roll starts, not when it arrives, and only for a gain.
            Pulser(cible > depart);
            if (duree <= 0f)
            {
                Ecrire(cible, true);
                return;
            }

            if (!vieux)
            {
                // Le chemin vif : on écrit la cible AVANT le fondu et l'on fait
                // apparaître le nombre.
                Ecrire(cible, true);
                texte.alpha = 0f;
                defilement = DOTween.To(
                    () => texte.alpha,
                    valeur => texte.alpha = valeur,
                    1f,
                        duree)
                    .SetEase(Ease.OutQuart)
                    .SetUpdate(true)
                    .SetLink(texte.gameObject)
                    .OnComplete(Fin);
                return;
            }

            // Start and target are captured so a later Poser changing them does not bend a roll
            // already in flight.
            var depart0 = depart;
            var cible0 = cible;
            float temoin = 0f;
            defilement = DOTween.To(
                () => temoin,
                valeur =>
                {
                    temoin = valeur;
                    // LerpUnclamped lets OutQuart's progress map directly; for example 100 to 1100
                    // at 0.5 writes 600.
                    Ecrire(Mathf.RoundToInt(
                        Mathf.LerpUnclamped(depart0, cible0, valeur)));
                },
                1f,
                duree)
                .SetEase(Ease.OutQuart)
                .SetUpdate(true)
                .SetLink(texte.gameObject)
                .OnComplete(Fin);
        }

        private void Fin()
        {
            defilement = null;
            // Recorded for Reprogrammer's half-second window after arrival.
            finDuDernierDefilement = Time.unscaledTime;
            if (texte != null)
            {
                texte.alpha = 1f;
                Ecrire(cible, true);
                var hub = texte.GetComponentInParent<UI2HubScreen>();
                if (hub != null)
                {
                    // Le cadre de la Pilule se réajuste à l'arrivée du roulement.
                    UI2HudPilule.Ajuster(hub);
                }
            }
        }

        // Le battement d'un gain. Hors du régime vieux, le texte passe en Primaire
        // puis revient à sa couleur de repos ; dans le régime vieux, le nombre et
        // son icône gonflent un instant puis reviennent à leur échelle.
        private void Pulser(bool gain)
        {
            if (!gain || texte == null || UI2Motion.DureeClaire(0.12f) <= 0f)
            {
                return;  // Une dépense ne fait pas de bruit : elle baisse, sans battement.
            }

            // Kill(true) finishes the previous pulse, so colour or scale reaches its end before
            // the new one starts.
            if (pulsation != null) pulsation.Kill(true);
            if (pulsationIcone != null) pulsationIcone.Kill(true);
            if (UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                texte.color = UI2Clair.Primaire;
                pulsation = texte.DOColor(couleurDeRepos, 0.12f)
                    .SetUpdate(true)
                    .SetLink(texte.gameObject);
                return;
            }

            const float echelle = 1.12f;
            const float duree = 0.12f;
            // Scale is reset to 1 first so the pulse is never stacked on a leftover scale.
            texte.rectTransform.localScale = Vector3.one;
            pulsation = Battre(texte.rectTransform, echelle, duree);
            var icone = IconeDe(texte);
            if (icone != null)
            {
                icone.localScale = Vector3.one;
                pulsationIcone = Battre(icone, echelle, duree);
            }
        }

        // Un battement d'échelle aller-retour. Un battement tué en plein vol rend
        // l'échelle 1 par son OnKill.
        public static Tween Battre(RectTransform cible, float echelle, float duree)
        {
            var sequence = DOTween.Sequence().SetUpdate(true).SetLink(cible.gameObject);
            // Each half takes half the duration: at 0.12 s, 0.06 s up to 1.12 and 0.06 s back.
            sequence.Append(cible.DOScale(echelle, duree * 0.5f).SetEase(Ease.OutQuad));
            sequence.Append(cible.DOScale(1f, duree * 0.5f).SetEase(Ease.InQuad));
            sequence.OnKill(() => { if (cible != null) cible.localScale = Vector3.one; });
            return sequence;
        }

        // L'icône qui accompagne le nombre dans son parent : le premier frère actif
        // porteur d'une image avec sprite, qui n'est pas un contrôle.
        public static RectTransform IconeDe(TMP_Text nombre)
        {
            if (nombre == null || nombre.transform.parent == null)
            {
                return null;
            }

            var pilule = nombre.transform.parent;
            for (var i = 0; i < pilule.childCount; i++)
            {
                var enfant = pilule.GetChild(i);
                var image = enfant.GetComponent<Image>();
                // Buttons and other Selectable controls are skipped even when they carry a sprite.
                if (enfant != nombre.transform
                    && enfant.gameObject.activeSelf
                    && image != null
                    && image.sprite != null
                    && enfant.GetComponent<Selectable>() == null)
                {
                    return (RectTransform)enfant;
                }
            }

            return null;
        }

        private void KillTweens()
        {
            if (defilement != null)
            {
                // Kill(false) skips OnComplete, so Fin does not run and finDuDernierDefilement is
                // not updated.
                defilement.Kill(false);
                defilement = null;
            }
            if (attente != null)
            {
                attente.Kill(false);
                attente = null;
            }
            enAttente = false;
        }

        public void Arreter()
        {
            // Read before KillTweens, which clears enAttente and the roll.
            var roulait = Defile;
            KillTweens();
            if (pulsation != null)
            {
                pulsation.Kill(true);
                pulsation = null;
            }
            if (pulsationIcone != null)
            {
                pulsationIcone.Kill(true);
                pulsationIcone = null;
            }

            // Un défilement interrompu rend le compteur en PLEINE lisibilité et posé à sa
            // cible.
            if (texte != null && roulait)
            {
                texte.alpha = 1f;
                Ecrire(cible, true);
            }
        }

        /// <summary>Écrit le nombre en valeur absolue, une espace insécable tous les
        /// trois chiffres.</summary>
        private void Ecrire(int valeur, bool force = false)
        {
            if (texte == null || (!force && rendu == valeur))
            {
                return;
            }

            rendu = valeur;
            // The sign is dropped: -1500 prints as "1 500" with a non-breaking space.
            var reste = Mathf.Abs(valeur);
            var curseur = caracteres.Length;
            var rang = 0;
            // do/while so that zero still writes "0".
            do
            {
                if (rang == 3)
                {
                    caracteres[--curseur] = '\u00A0';
                    rang = 0;
                }
                caracteres[--curseur] = (char)('0' + reste % 10);
                reste /= 10;
                rang++;
            } while (reste > 0);

            texte.text = new string(caracteres, curseur, caracteres.Length - curseur);
        }

        public static void ReinitialiserPourTests()
        {
            AnimerHorsPlayPourLesBancs = false;
            for (var i = 0; i < finDesRetenues.Length; i++)
            {
                finDesRetenues[i] = 0f;
            }
            vivants.Clear();
        }
    }
}
