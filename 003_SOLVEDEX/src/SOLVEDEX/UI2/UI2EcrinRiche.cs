using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La variante riche de l'écrin : les références de la mise en page du
    /// panneau du Passe et du panneau des Défis, attachées à la racine de
    /// l'objet.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2EcrinRiche : MonoBehaviour
    {
        [Header("Le panneau du Passe")]
        public UI2ButtonStyle vitrine;
        public UI2EntreeVivante vitrineVivante;
        public GameObject passePuce;
        public TextMeshProUGUI passePuceChiffre;
        /// <summary>Le palier et l'xp du Passe affichés par le panneau.</summary>
        public TextMeshProUGUI passePalier;
        public TextMeshProUGUI passeXp;
        public TextMeshProUGUI vitrineSaison;
        // La pose relevée du panneau du Passe, tenue hors sérialisation.
        [System.NonSerialized] public bool poseDuPasseRelevee;
        [System.NonSerialized] public float panneauY, panneauHauteur;
        [System.NonSerialized] public float resserrement;
        [System.NonSerialized] public RectTransform[] piecesDuPasse;
        [System.NonSerialized] public Vector2[] posesDuPasse;
        public RectTransform jaugeDuPasse;
        public RectTransform remplissageDuPasse;

        /// <summary>La carte du prochain palier, en haut du panneau.</summary>
        public RectTransform carteDuProchain;

        /// <summary>L'image de la vitrine, ses textes et son étiquette.</summary>
        public UnityEngine.UI.Image vitrineScene;
        public TMPro.TextMeshProUGUI vitrineProchain, vitrineNom;
        public UnityEngine.UI.Image vitrineEtiquette;
        public TMPro.TextMeshProUGUI vitrineEtiquetteMot;

        [Header("Le panneau des Défis")]
        public UI2ButtonStyle defis;
        public UI2EntreeVivante defisVivante;
        /// <summary>Le groupe de canvas du panneau des Défis.</summary>
        public CanvasGroup defisGroupe;
        public GameObject defisPuce;
        public TextMeshProUGUI defisPuceChiffre;
        public TextMeshProUGUI defisNouveaux;

        /// <summary>Les lignes de défi du panneau.</summary>
        public UI2LigneDeDefiDeLEcrin[] lignesDeDefi = new UI2LigneDeDefiDeLEcrin[0];

        /// <summary>Remplit <paramref name="sortie"/> avec les entrées vivantes
        /// de l'écrin : le panneau du Passe puis le panneau des Défis, ceux qui
        /// sont renseignés.</summary>
        public void RemplirLesEntreesVivantes(List<UI2EntreeVivante> sortie)
        {
            // The list belongs to the caller and is cleared first, so it can be reused across
            // calls without piling up entries.
            sortie.Clear();
            if (vitrineVivante != null) sortie.Add(vitrineVivante);
            if (defisVivante != null) sortie.Add(defisVivante);
        }
    }
}
