using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>une carte de proposition : une création qu'on peut essayer.</summary>
    public sealed class UI2CarteDeProposition : MonoBehaviour
    {
        /// <summary>le cadre, qui change de teinte sur la carte élue.</summary>
        public UI2Surface cadre;
        /// <summary>la vue en grand.</summary>
        public UI2VueProposition principale;
        /// <summary>le rail des vues.</summary>
        public RectTransform vues;
        /// <summary>la vignette de modèle.</summary>
        public UI2VueProposition vignetteModele;
        /// <summary>le poinçon du niveau de la création.</summary>
        public Image medaille;
        /// <summary>les poinçons, dans l'ordre des paliers.</summary>
        public Sprite[] medailles;
        /// <summary>le numéro de la proposition.</summary>
        public TextMeshProUGUI numero;
        /// <summary>le motif du refus, quand il y en a un.</summary>
        public TextMeshProUGUI refus;
        /// <summary>la coche, sur l'élue.</summary>
        public GameObject coche;
        /// <summary>le bloc du refus ou de la quarantaine.</summary>
        public GameObject blocRefus;
        /// <summary>le bouton « afficher en grand ».</summary>
        public UI2ButtonStyle agrandir;

        /// <summary>le candidat que porte la carte.</summary>
        public UI2CreationContrat.Candidat candidat;
        /// <summary>la vue que la carte montre en grand ; remise à la première à chaque autre candidat.</summary>
        public int vueCourante;

        /// <summary>
        /// Shows one candidate on the card; place is zero-based and displayed one higher. The view
        /// index resets only when the candidate id changes, so refreshing the same candidate keeps
        /// the view the player picked.
        /// </summary>
        public void Poser(UI2Creation.Dossier dossier, UI2CreationContrat.Candidat valeur, int place, bool elue)
        {
            // un autre candidat : on revient à la première vue.
            if (candidat.id != valeur.id) vueCourante = 0;
            candidat = valeur;

            numero.text = UI2Propositions.Texte("ui2_u2_proposition", place + 1);
            // The rank badge is looked up by the dossier's tier cast to an int, so medailles must
            // hold one sprite per tier in enum order. With a null dossier the previous badge
            // stays.
            if (dossier != null) medaille.sprite = medailles[(int)dossier.Palier];
            cadre.PoserLePreset(elue ? UI2Surface.Preset.Ivoire : UI2Surface.Preset.CartonClair, false);
            coche.SetActive(elue);

            // Refused and quarantined candidates share the same block and replacement text.
            bool ecarte = valeur.etat == UI2CreationContrat.EtatDeCandidat.Refuse
                || valeur.etat == UI2CreationContrat.EtatDeCandidat.Quarantaine;
            blocRefus.SetActive(ecarte);
            if (ecarte) refus.text = UI2Propositions.Texte("ui2_u2_remplacement");

            // la carte qui n'est pas encore consultable montre l'attente.
            bool consultable = UI2Propositions.Consultable(valeur);
            principale.bouton.SetUsable(consultable);
            agrandir.SetUsable(consultable);
            // The waiting marker shows only for a card that is neither viewable nor set aside; a
            // set-aside card shows its refusal block instead.
            principale.attente.gameObject.SetActive(!consultable && !ecarte);
        }
    }
}
