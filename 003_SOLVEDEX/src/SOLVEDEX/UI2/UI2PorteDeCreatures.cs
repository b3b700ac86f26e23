/*
 * Paints a door tile for the creatures section, of either the Galerie or the Atelier kind, from a
 * door state, an in-progress count, a reason and a language. Static helpers turn capability and
 * rights into a state, and a state into its status line. Peindre stores its inputs and skips
 * repainting when they are unchanged. It then writes the word and status line, lets the chevron
 * show only without a status line, recentres the word and dims and disables the button when the
 * door is not usable. The word block's layout position is read once and restored before each
 * recentring, so shifts never add up.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une porte des créatures (Galerie ou Atelier), telle qu'elle est peinte sur l'écran.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2PorteDeCreatures : MonoBehaviour
    {
        public enum Genre
        {
            Galerie = 0,
            Atelier = 1,
        }

        public enum EtatDePorte
        {
            Ouvert = 0,
            EnCours = 1,
            EnPause = 2,
            Fermee = 3,
            HorsLigne = 4,
        }

        public Genre genre;
        public UI2ButtonStyle bouton;
        public TextMeshProUGUI mot;
        public TextMeshProUGUI ligneDEtat;
        public Image chevron;
        /// <summary>
        /// Le pictogramme à côté du mot, quand il existe : il prend la même couleur que le mot.
        /// </summary>
        public Image icone;

        /// <summary>
        /// The -1 cast lies outside the enum values, so the first Peindre never matches the stored
        /// state and always paints.
        /// </summary>
        [NonSerialized] private EtatDePorte etat = (EtatDePorte)(-1);
        [NonSerialized] private int enCours = -1;
        [NonSerialized] private string raison = string.Empty;
        [NonSerialized] private string langueDuMot;
        /// <summary>
        /// Guards the one-time read of the word block's position, so the captured value is the
        /// layout's and not an already shifted one.
        /// </summary>
        [NonSerialized] private bool placeDuMotLue;
        [NonSerialized] private Vector2 placeDuMot;

        public EtatDePorte Etat
        {
            get { return etat; }
        }
        public string Raison
        {
            get { return raison; }
        }
        public bool Utilisable
        {
            get
            {
                // Fermee, HorsLigne and the initial -1 value all count as not usable.
                return etat == EtatDePorte.Ouvert
                    || etat == EtatDePorte.EnCours
                    || etat == EtatDePorte.EnPause;
            }
        }

        public void Peindre(EtatDePorte nouvelEtat, int dossiersEnCours, string phraseDeRaison, string langue)
        {
            // Nothing is repainted when state, count, reason and language are all unchanged; a
            // null reason compares as empty, the same way it is stored below.
            if (nouvelEtat == etat && dossiersEnCours == enCours
                && string.Equals(raison, phraseDeRaison ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(langueDuMot, langue, StringComparison.Ordinal))
            {
                return;
            }
            etat = nouvelEtat;
            enCours = dossiersEnCours;
            raison = phraseDeRaison ?? string.Empty;
            langueDuMot = langue;

            if (mot != null)
            {
                Ecrire(mot, genre == Genre.Galerie
                    ? UI2Strings.Resolve("ui2_cre8_porte_galerie", langue, "Gallery")
                    : UI2Strings.Resolve("ui2_cre8_porte_atelier", langue, "Workshop"));
            }

            // Computed even without a status label, because the chevron and the centring depend on
            // whether it is empty.
            string ligne = LigneDEtat(genre, nouvelEtat, dossiersEnCours, langue);
            if (ligneDEtat != null)
            {
                Ecrire(ligneDEtat, ligne);
                ligneDEtat.enabled = ligne.Length > 0;
            }
            if (chevron != null)
            {
                // Either the status line or the chevron shows, never both, and exactly one of them
                // is shown whenever both components are present.
                chevron.enabled = ligne.Length == 0;
            }
            // The word is centred only when it stands alone, with no status line under it.
            CentrerLeMot(ligne.Length == 0);

            Button rendu = bouton != null ? bouton.GetComponent<Button>() : null;
            if (rendu != null)
            {
                rendu.interactable = Utilisable;
            }
            // Unusable doors keep the ink colour at half alpha; the icon follows the word's
            // colour.
            Color couleur = Utilisable ? UI2Clair.Encre : new Color(UI2Clair.Encre.r, UI2Clair.Encre.g, UI2Clair.Encre.b, 0.5f);
            if (mot != null)
            {
                mot.color = couleur;
            }
            if (icone != null)
            {
                icone.color = couleur;
            }
        }

        /// <summary>
        /// Replace le bloc du mot à sa position d'origine, lue une seule fois ; quand le mot
        /// est seul (pas de ligne d'état), le bloc est centré verticalement sur la porte.
        /// </summary>
        private void CentrerLeMot(bool seul)
        {
            RectTransform porte = transform as RectTransform;
            RectTransform bloc = mot != null ? mot.rectTransform.parent as RectTransform : null;
            // Works only when the word's block is a direct child of the door; otherwise nothing
            // moves.
            if (porte == null || bloc == null || bloc == porte || bloc.parent != porte)
            {
                return;
            }
            if (!placeDuMotLue)
            {
                placeDuMot = bloc.anchoredPosition;
                placeDuMotLue = true;
            }
            // Restored before measuring, so the centring offset is always computed from the
            // original place.
            bloc.anchoredPosition = placeDuMot;
            if (seul)
            {
                // Décale le bloc pour amener son centre sur celui de la porte.
                float ecart = porte.InverseTransformPoint(bloc.TransformPoint(bloc.rect.center)).y;
                // If the block's centre sits at 12 in door space and the door's centre is at 0,
                // the block moves by -12.
                bloc.anchoredPosition = placeDuMot + new Vector2(0f, porte.rect.center.y - ecart);
            }
        }

        public static EtatDePorte EtatDeLaGalerie(bool capaciteOuverte, bool horsLigne)
        {
            if (!capaciteOuverte)
            {
                return EtatDePorte.Fermee;
            }
            return horsLigne ? EtatDePorte.HorsLigne : EtatDePorte.Ouvert;
        }

        public static EtatDePorte EtatDeLAtelier(bool capaciteOuverte, UI2CreationContrat.Droits droits,
            int dossiersActifs)
        {
            // Closed when the capability is off, or when rights are served and the workshop state
            // is Ferme.
            if (!capaciteOuverte || (droits.servis && droits.atelier == UI2CreationContrat.EtatDAtelier.Ferme))
            {
                return EtatDePorte.Fermee;
            }
            // Checked after the closed case, so closed wins. Served rights with a paused workshop
            // or with ouverts false give EnPause.
            if (droits.servis && (droits.atelier == UI2CreationContrat.EtatDAtelier.EnPause || !droits.ouverts))
            {
                return EtatDePorte.EnPause;
            }
            // Otherwise any active file makes it EnCours: 3 files give "3 in progress" on the
            // status line.
            return dossiersActifs > 0 ? EtatDePorte.EnCours : EtatDePorte.Ouvert;
        }

        public static string LigneDEtat(Genre genre, EtatDePorte etat, int dossiersEnCours, string langue)
        {
            switch (etat)
            {
                case EtatDePorte.EnCours:
                    // The count is formatted with the invariant culture, so its digits do not
                    // depend on the device locale.
                    return UI2Strings.Format("ui2_cre8_porte_en_cours", langue, "{0} in progress",
                        dossiersEnCours.ToString(CultureInfo.InvariantCulture));
                case EtatDePorte.EnPause:
                    return UI2Strings.Resolve("ui2_cre8_porte_pause", langue, "Paused");
                case EtatDePorte.Fermee:
                // Closed and offline doors show the same closed text, with a separate string key
                // per kind. Ouvert and any other state give an empty line.
                case EtatDePorte.HorsLigne:
                    return genre == Genre.Galerie
                        ? UI2Strings.Resolve("ui2_cre8_porte_fermee", langue, "Closed")
                        : UI2Strings.Resolve("ui2_cre8_porte_ferme", langue, "Closed");
            }
            return string.Empty;
        }

        private static void Ecrire(TMP_Text t, string valeur)
        {
            // Text is assigned only when it differs; a null value is stored as empty.
            if (t != null && t.text != valeur)
            {
                t.text = valeur ?? string.Empty;
            }
        }
    }
}
