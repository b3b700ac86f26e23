/*
 * Paints one achievement card from a family of tiers. Peindre first hashes its inputs and returns
 * early when the hash matches the last one painted. Otherwise it fills the background, medal,
 * title, objective, tier dots, gauge, count, reward lines and the claim button that should show.
 * When the count reads "Calculating", the gauge track is narrowed to leave room for it. When
 * Peindre repaints it clears any reason, so a reason set with PoserLaRaison must come after that
 * call.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La carte d'un succes du Profil : medaille, titre, points de paliers, jauge, recompense et
    /// bouton de reclamation.
    /// </summary>
    public sealed class UI2CarteDeSucces : MonoBehaviour
    {
        public CanvasGroup groupe;
        public UI2ButtonStyle cible;
        public Image fond;
        public Image medaille;
        public TextMeshProUGUI nom;
        public TextMeshProUGUI objectif;
        public TextMeshProUGUI compte;
        public TextMeshProUGUI recompense;
        public TextMeshProUGUI objet;
        public TextMeshProUGUI termine;
        public TextMeshProUGUI raison;
        public RectTransform remplissage;
        public Image imageDuRemplissage;
        public CanvasGroup groupeDeLaJauge;
        public CanvasGroup groupeDeLaRecompense;
        public CanvasGroup groupeTermine;
        public CanvasGroup groupeJaune;
        public CanvasGroup groupeBlanc;
        public Image piece;
        public UI2ButtonStyle reclamerJaune;
        public UI2ButtonStyle reclamerBlanc;
        /// <summary>Les points de paliers, poses apres le nom.</summary>
        public Image[] points = new Image[0];
        /// <summary>Les centres des points : montres pour les paliers a reclamer.</summary>
        public Image[] centresDesPoints = new Image[0];
        /// <summary>Index de la carte dans la liste du volet.</summary>
        [NonSerialized] public int indice = -1;

        private UI2FamilleDeSucces famille;
        /// <summary>
        /// Hash of the inputs last painted; int.MinValue marks a card that has not been painted
        /// yet.
        /// </summary>
        private int signature = int.MinValue;
        /// <summary>
        /// Original width of the gauge track, read on the first layout pass; -1 means it has not
        /// been read yet.
        /// </summary>
        private float largeurDeLaJauge = -1f;

        public UI2FamilleDeSucces Famille => famille;

        /// <summary>
        /// Le bouton de reclamation visible : le jaune s'il est montre, sinon le blanc, sinon aucun.
        /// </summary>
        public UI2ButtonStyle ReclamerMontre
        {
            get
            {
                // A group counts as shown when its alpha is above zero, and the yellow button is
                // checked before the white one.
                if (groupeJaune != null && groupeJaune.alpha > 0f)
                {
                    return reclamerJaune;
                }
                if (groupeBlanc != null && groupeBlanc.alpha > 0f)
                {
                    return reclamerBlanc;
                }
                return null;
            }
        }

        public void Montrer(bool visible)
        {
            UI2PageDuProfil.Montrer(groupe, visible);
        }

        public void Peindre(UI2FamilleDeSucces f, Sprite sprite, bool premiereAReclamer, bool rattrapage, string langue)
        {
            int signatureDemandee = Signature(f, sprite, premiereAReclamer, rattrapage, langue);
            // The family is stored before the early return, so Famille follows the last call even
            // when nothing is redrawn.
            famille = f;
            if (signatureDemandee == signature)
            {
                return;
            }
            signature = signatureDemandee;

            UI2PalierDeSucces affiche = f.PalierAffiche;
            bool aReclamer = affiche.AReclamer;
            bool finie = f.Finie;

            if (fond != null)
            {
                // A cream background marks a card whose displayed tier is waiting to be claimed.
                Color couleur = aReclamer ? UI2Clair.Profil9.CremeDeLaCarteAReclamer : Color.white;
                if (fond.color != couleur)
                {
                    fond.color = couleur;
                }
            }

            // The sprite is reassigned only when it differs, and a null sprite hides the medal
            // image.
            if (medaille != null && medaille.sprite != sprite)
            {
                medaille.sprite = sprite;
                medaille.enabled = sprite != null;
                medaille.color = Color.white;
            }

            UI2PageDuProfil.Ecrire(nom, UI2Succes.Titre(f, langue));
            UI2PageDuProfil.Ecrire(objectif, UI2Succes.Libelle(affiche, langue));
            PeindreLesPoints(f.paliers);

            // La jauge et le compte se mesurent a la cible du palier affiche.
            int cible = Mathf.Max(1, affiche.cible);
            // The target is forced to at least 1, so a target of 0 cannot divide by zero.
            // Progression 30 on target 50 gives 0.6, and a finished family or a reached tier fills
            // the gauge.
            float fraction = finie || affiche.atteint
                ? 1f
                : Mathf.Clamp01(Mathf.Max(0, f.progression) / (float)cible);
            UI2PageDuProfil.PoserLaJauge(remplissage, fraction);
            if (imageDuRemplissage != null)
            {
                // The colour is chosen in priority order: finished first, then waiting to be
                // claimed, then in progress.
                imageDuRemplissage.color = finie
                    ? UI2Clair.Profil9.JaugeTerminee
                    : aReclamer ? UI2Clair.Profil9.OrDesSucces : UI2Clair.Profil9.JaugeEnCours;
            }

            string compteTexte;
            // While catching up on an unfinished family the count reads "Calculating". A family
            // counted by key shows that key's name instead.
            if (rattrapage && !finie)
            {
                compteTexte = UI2Strings.Resolve("ui2_v9_calcul_en_cours", langue, "Calculating");
            }
            else if (f.progressionParCle)
            {
                compteTexte = UI2PaliersDuClasse.Nom(f.cleDeProgression, langue);
            }
            else if (finie)
            {
                int total = f.paliers != null ? f.paliers.Count : 0;
                // A finished family with 5 tiers reads "5 / 5", and with no tier list it reads "0
                // / 0".
                compteTexte = Sur(total, total);
            }
            else
            {
                // Progress is clamped to the target: 70 on target 50 reads "50 / 50", and -3 reads
                // "0 / 50".
                compteTexte = Sur(affiche.atteint ? cible : Mathf.Clamp(f.progression, 0, cible), cible);
            }
            UI2PageDuProfil.Ecrire(compte, compteTexte);
            // This runs after the count is written, because the narrowed width is measured from
            // the count text.
            PoserLaLargeurDeLaJauge(rattrapage && !finie);

            UI2PageDuProfil.Montrer(groupeTermine, finie);
            UI2PageDuProfil.Montrer(groupeDeLaRecompense, !finie);
            UI2PageDuProfil.Ecrire(termine, UI2Strings.Resolve("ui2_v9_termine", langue, "Completed"));

            // The coin icon and the "+N Coins" line appear only when the tier gives coins.
            // Otherwise the line is left empty.
            bool enPieces = affiche.baps > 0;
            if (piece != null && piece.enabled != enPieces)
            {
                piece.enabled = enPieces;
            }
            UI2PageDuProfil.Ecrire(recompense, enPieces
                ? "+" + UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins", UI2PageDuProfil.Nombre(affiche.baps))
                : string.Empty);
            // The item hint shows only while the tier is neither finished nor waiting to be
            // claimed.
            UI2PageDuProfil.Ecrire(objet, !finie && !aReclamer ? TexteDeLObjet(affiche.objets, langue) : string.Empty);

            // The yellow button marks the first claimable card and the white button marks the
            // others. Neither shows once the family is finished.
            UI2PageDuProfil.Montrer(groupeJaune, !finie && aReclamer && premiereAReclamer);
            UI2PageDuProfil.Montrer(groupeBlanc, !finie && aReclamer && !premiereAReclamer);
            EcrireLeMot(reclamerJaune, langue);
            EcrireLeMot(reclamerBlanc, langue);

            // Clearing the reason here turns the objective back on.
            PoserLaRaison(string.Empty);
        }

        /// <summary>
        /// Raccourcie, la piste de la jauge laisse la place au texte du compte dans son espace ;
        /// sinon elle reprend sa largeur d'origine et le compte est coupe par des points de suspension.
        /// </summary>
        private void PoserLaLargeurDeLaJauge(bool raccourcie)
        {
            // The track is the parent of the fill rect. Without it, or without a count label, the
            // layout is left unchanged.
            RectTransform piste = remplissage != null ? remplissage.parent as RectTransform : null;
            if (piste == null || compte == null)
            {
                return;
            }
            // The original width is captured once, so a narrowed width never becomes the new
            // baseline.
            if (largeurDeLaJauge < 0f)
            {
                largeurDeLaJauge = piste.sizeDelta.x;
            }
            float largeur = largeurDeLaJauge;
            RectTransform espace = (RectTransform)compte.rectTransform.parent;
            if (raccourcie)
            {
                float fin = espace.anchoredPosition.x + espace.sizeDelta.x;
                float reserve = compte.GetPreferredValues(compte.text).x;
                // Example: space at x 0 and 140 wide, count text 40 wide, track at x 10 → 140 − 40
                // − 12 − 10 = 78. The 12-unit gap scales with the space's width over 140, and the
                // result is capped by the original width and floored at 0.
                largeur = Mathf.Max(0f, Mathf.Min(largeurDeLaJauge, fin - reserve - 12f * (espace.sizeDelta.x / 140f) - piste.anchoredPosition.x));
                // While the gauge yields room, the count overflows instead of being cut with an
                // ellipsis.
                compte.overflowMode = TextOverflowModes.Overflow;
            }
            else
            {
                compte.overflowMode = TextOverflowModes.Ellipsis;
            }
            // The size is written only on a real change.
            if (!Mathf.Approximately(piste.sizeDelta.x, largeur))
            {
                piste.sizeDelta = new Vector2(largeur, piste.sizeDelta.y);
            }
        }

        /// <summary>
        /// Le motif d'indisponibilite est ecrit sur la carte ; non vide, il cache l'objectif.
        /// </summary>
        public void PoserLaRaison(string texte)
        {
            UI2PageDuProfil.Ecrire(raison, texte);
            // The objective is toggled only when its current state is the opposite of what the
            // reason requires.
            bool l = !string.IsNullOrEmpty(texte);
            if (objectif != null && objectif.enabled == l)
            {
                objectif.enabled = !l;
            }
        }

        /// <summary>
        /// Signature des entrees, paliers compris dans l'ordre, pour ne repeindre la carte que
        /// lorsqu'elle change.
        /// </summary>
        private static int Signature(UI2FamilleDeSucces f, Sprite sprite, bool premiere, bool rattrapage, string langue)
        {
            // Unchecked arithmetic lets the hash wrap on overflow instead of throwing.
            unchecked
            {
                int h = 17;
                h = h * 31 + (f.id != null ? f.id.GetHashCode() : 0);
                h = h * 31 + f.progression;
                h = h * 31 + (sprite != null ? sprite.GetInstanceID() : 0);
                // Both flags share one term, with the first-claimable flag adding 1 and the
                // catch-up flag adding 2.
                h = h * 31 + (premiere ? 1 : 0) + (rattrapage ? 2 : 0);
                h = h * 31 + (langue != null ? langue.GetHashCode() : 0);
                h = h * 31 + UI2Succes.Titre(f, langue).GetHashCode();
                if (f.paliers != null)
                {
                    for (int i = 0; i < f.paliers.Count; i++)
                    {
                        UI2PalierDeSucces p = f.paliers[i];
                        // Multiplying the target by 4 leaves the low two bits for reached (1) and
                        // claimed (2). For example, target 3 reached and claimed gives 15.
                        h = h * 31 + p.cible * 4 + (p.atteint ? 1 : 0) + (p.reclame ? 2 : 0);
                        h = h * 31 + p.baps;
                    }
                }
                return h;
            }
        }

        /// <summary>
        /// Un point par palier, pose a la suite de la fin du nom : dore une fois atteint, avec son
        /// centre montre quand le palier est a reclamer.
        /// </summary>
        private void PeindreLesPoints(IList<UI2PalierDeSucces> paliers)
        {
            int n = paliers != null ? paliers.Count : 0;
            float debut = 0f;
            if (nom != null)
            {
                RectTransform rectNom = nom.rectTransform;
                // The dots start where the title's drawn text ends. That width is capped at the
                // title rect's width, so a cut-off title cannot push them further right.
                float largeurAdaptee = Mathf.Min(nom.GetPreferredValues(nom.text).x, rectNom.rect.width);
                debut = ((RectTransform)rectNom.parent).anchoredPosition.x + largeurAdaptee;
            }
            for (int i = 0; i < points.Length; i++)
            {
                Image point = points[i];
                if (point == null)
                {
                    continue;
                }
                bool visible = i < n;
                if (point.enabled != visible)
                {
                    point.enabled = visible;
                }
                Image centre = i < centresDesPoints.Length ? centresDesPoints[i] : null;
                // The tier list is only indexed when i < n, so a null or short list never reaches
                // paliers[i].
                bool centrer = visible && paliers[i].AReclamer;
                if (centre != null && centre.enabled != centrer)
                {
                    centre.enabled = centrer;
                }
                if (!visible)
                {
                    continue;
                }
                point.color = paliers[i].atteint ? UI2Clair.Profil9.OrDesSucces : UI2Clair.Profil9.PisteDeJauge;
                RectTransform rect = point.rectTransform;
                // Spacing and offset scale with the dot's width. A 14-wide dot gives spacing 20
                // and offset 12, so with start 100 the third dot lands at 100 + 12 + 2 × 20 = 152.
                float espacement = rect.sizeDelta.x / 14f * 20f;
                float rayon = rect.sizeDelta.x / 14f * 12f;
                Vector2 place = new Vector2(debut + rayon + i * espacement, rect.anchoredPosition.y);
                // A dot is moved only when it is more than 0.1 units away from its computed place.
                if ((rect.anchoredPosition - place).sqrMagnitude > 0.01f)
                {
                    rect.anchoredPosition = place;
                }
            }
        }

        /// <summary>
        /// Le libelle de l'objet de recompense, choisi d'apres le prefixe du premier objet.
        /// </summary>
        public static string TexteDeLObjet(IList<string> objets, string langue)
        {
            // A null or empty list, or an empty first id, yields an empty string. Only the first
            // id is ever inspected.
            if (objets == null || objets.Count == 0 || string.IsNullOrEmpty(objets[0]))
            {
                return string.Empty;
            }
            string premier = objets[0];
            // Prefixes are matched case-insensitively, and any unknown prefix falls back to the
            // generic item text.
            if (premier.StartsWith("title_", StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve("ui2_v9_plus_titre", langue, "+ a title");
            }
            if (premier.StartsWith("icon_", StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve("ui2_v9_plus_icone", langue, "+ an icon");
            }
            if (premier.StartsWith("frame_", StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve("ui2_v9_plus_cadre", langue, "+ a frame");
            }
            return UI2Strings.Resolve("ui2_v9_plus_objet", langue, "+ an item");
        }

        /// <summary>
        /// Both numbers are formatted as "a / b", such as "3 / 5".
        /// </summary>
        private static string Sur(int a, int b)
        {
            return UI2PageDuProfil.Nombre(a) + " / " + UI2PageDuProfil.Nombre(b);
        }

        private static void EcrireLeMot(UI2ButtonStyle bouton, string langue)
        {
            // Both buttons are relabelled whether shown or not, and a button without a label is
            // skipped.
            if (bouton != null && bouton.label != null)
            {
                UI2PageDuProfil.Ecrire(bouton.label, UI2Strings.Resolve("ui2_v9_reclamer", langue, "CLAIM"));
            }
        }
    }
}
