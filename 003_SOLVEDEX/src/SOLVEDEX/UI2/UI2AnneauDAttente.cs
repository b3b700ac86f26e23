using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <remarks>
    /// Un anneau d'attente continu pour une attente qui dépasse quarante centièmes de seconde ; une attente plus courte ne le montre jamais.
    /// L'appelant passe <c>true</c> à <see cref="Demander"/> au départ et <c>false</c> au retour ; un anneau montré reste au moins trois dixièmes de seconde.
    /// </remarks>
    [RequireComponent(typeof(RectTransform))]
    public sealed class UI2AnneauDAttente : MonoBehaviour, UI2Mouvement.ISource
    {
        public UnityEngine.UI.Graphic anneau;

        public GameObject[] remplaces = new GameObject[0];

        /// <summary>Un tour complet par seconde.</summary>
        private const float TourDegresParSeconde = 360f;

        private const float SeuilDeMontrage = 0.4f;
        private const float DureeMiseEnPlace = 0.3f;

        [NonSerialized] private bool demande;
        [NonSerialized] private float depuis;
        [NonSerialized] private float montreDepuis = -1f;
        [NonSerialized] private float angle;

        public string Nom { get { return "UI2AnneauDAttente"; } }
        public UI2Mouvement.Famille Famille { get { return UI2Mouvement.Famille.Attente; } }
        public bool Vivante { get { return demande && montreDepuis >= 0f; } }
        public bool Visible { get { return montreDepuis >= 0f; } }

        public void Demander(bool attente)
        {
            // Repeated calls with the same value do nothing, so the timers are not restarted.
            if (attente == demande)
            {
                return;
            }
            demande = attente;
            depuis = 0f;
            if (attente)
            {
                // Une nouvelle attente repart cachée jusqu'au seuil.
                montreDepuis = -1f;
                Poser(false);
                return;
            }
            // L'attente finie : un anneau pas encore montré, ou montré assez longtemps, se tait aussitôt ; sinon il finit sa durée minimale.
            if (montreDepuis < 0f || montreDepuis >= DureeMiseEnPlace)
            {
                montreDepuis = -1f;
                Poser(false);
            }
        }

        private void OnEnable()
        {
            UI2Mouvement.Inscrire(this);
            Poser(montreDepuis >= 0f);
        }

        private void OnDisable()
        {
            UI2Mouvement.Retirer(this);
            // Disabling clears all state so that re-enabling never shows a ring for a wait that
            // was dropped.
            demande = false;
            montreDepuis = -1f;
            Poser(false);
        }

        private void Update()
        {
            // When the test bench drives time, the bench calls Avancer itself; skipping here
            // avoids counting each step twice.
            if (UI2Mouvement.PiloteParLeBanc)
            {
                return;
            }
            Avancer(UI2Mouvement.PasDeTemps);
        }

        public void Avancer(float pas)
        {
            if (!demande && montreDepuis < 0f)
            {
                return;
            }
            depuis += pas;
            // The ring appears on the first step that reaches 0.4 s; a wait that ends sooner never
            // shows it.
            if (demande && montreDepuis < 0f && depuis >= SeuilDeMontrage)
            {
                montreDepuis = 0f;
                Poser(true);
            }
            if (montreDepuis >= 0f)
            {
                montreDepuis += pas;
                if (!demande && montreDepuis >= DureeMiseEnPlace)
                {
                    montreDepuis = -1f;
                    Poser(false);
                    return;
                }
                // The subtraction makes the ring turn clockwise, and Repeat keeps the angle within
                // 0 to 360.
                angle = Mathf.Repeat(angle - TourDegresParSeconde * pas, TourDegresParSeconde);
                if (anneau != null)
                {
                    anneau.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
                }
            }
        }

        public void Suspendre(bool suspendue)
        {
            // Rien à figer : l'anneau tourne seul.
        }

        private void Poser(bool visible)
        {
            if (anneau != null && anneau.enabled != visible)
            {
                anneau.enabled = visible;
            }
            for (int i = 0; i < remplaces.Length; i++)
            {
                // Each replaced object shows exactly when the ring is hidden, and only objects in
                // the wrong state are switched.
                if (remplaces[i] != null && remplaces[i].activeSelf == visible)
                {
                    remplaces[i].SetActive(!visible);
                }
            }
        }
    }
}
