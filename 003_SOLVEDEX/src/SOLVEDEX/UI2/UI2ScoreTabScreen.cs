/*
 * Builds the free-for-all scoreboard from the stored end-of-round snapshot: a "first to" title,
 * one instantiated score row per entry, a panel sized to those rows, and the local player's
 * creature as a mascot. Init calls Poser, Cleanup destroys the rows, and the overlay animation
 * reuses the rows built here by finding them on the screen. Rows are created from a brick prefab,
 * which comes in compact and regular variants, and are tracked in a list so that each rebuild
 * removes the previous set first.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ScoreTabScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2ScoreTabScreen";
        public const string NomBandeDroite = "BandeColonnesDroite";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2ScoreTabScreen";
        public const string PoseTag = "UI2_TABFFA_POSE";

        public TextMeshProUGUI titre;
        public RectTransform listeLignes;
        public RectTransform panneau;
        public const float AirDuPanneau = 42f;
        public bool clair;
        public UI2CreatureStage mascotte;

        public int LignesAffichees { get { return lignes.Count; } }

        public override bool EstUnEcranDAttente { get { return true; } }
        public override bool EstUnOverlayDeJeu { get { return true; } }
        public override void Init() { base.Init(); Poser(); }
        public override void Cleanup() { Vider(); base.Cleanup(); }

        public void Poser()
        {
            string code = UI2Strings.CurrentLanguageCode();
            UI2Stubs.InstantaneDeManche instantane = UI2Stubs.InstantaneDeFinDeManche;
            int objectif = instantane.objectif;
            IList<UI2Stubs.LigneDeMatch> donnees = instantane.lignes;
            if (titre != null) titre.text = UI2Strings.Format("ui2_match_objectif", code, "FIRST TO {0}", objectif.ToString());
            PoserLesLignes(donnees, objectif);
            AjusterLaHauteurDuPanneau();
            PoserLaMascotte(donnees);
            Debug.Log("[BBBUI2] " + PoseTag + " lignes=" + lignes.Count + " objectif=" + objectif
                + " manche=" + instantane.manche);
        }

        /// <summary>
        /// Crowns the rows that share the highest total, unless they make up more than half of all
        /// rows. For totals [3,5,5,1] the leader is 5 with 2 ties, and 2 is not more than 2, so
        /// both fives are crowned. For [0,0,0] the leader stays 0 with 3 ties, more than 1.5, so no
        /// row is crowned.
        /// </summary>
        public static bool[] CouronnesDuJeuDeBase(IList<UI2Stubs.LigneDeMatch> donnees)
        {
            int nombre = donnees != null ? donnees.Count : 0;
            bool[] couronnes = new bool[nombre];
            if (nombre == 0) return couronnes;
            int leader = 0;
            int ties = 0;
            for (int indice = 0; indice < nombre; indice++)
            {
                // Finding a new maximum resets the count, and the next check counts that row
                // itself, so the count ends as the number of rows at or above the final leader.
                if (donnees[indice].total > leader) { leader = donnees[indice].total; ties = 0; }
                if (donnees[indice].total >= leader) ties++;
            }
            if (ties > nombre / 2f) return couronnes;
            for (int indice = 0; indice < nombre; indice++) couronnes[indice] = donnees[indice].total >= leader;
            return couronnes;
        }

        void PoserLesLignes(IList<UI2Stubs.LigneDeMatch> donnees, int objectif)
        {
            Vider();
            if (listeLignes == null || donnees == null || donnees.Count == 0) return;
            GameObject prototype = UI2Bricks.LoadPour("LigneScore", UI2VarianteCompacte.EstUneVariante(this));
            if (prototype == null) return;
            bool[] couronnes = CouronnesDuJeuDeBase(donnees);
            for (int indice = 0; indice < donnees.Count; indice++)
            {
                GameObject brique = UnityEngine.Object.Instantiate(prototype, listeLignes, false);
                brique.name = prototype.name;
                // The brick is tracked even when it has no UI2LigneScore, so Vider still destroys
                // it.
                lignes.Add(brique);
                PreparerBriqueNee(brique);
                UI2LigneScore ligne = brique.GetComponent<UI2LigneScore>();
                if (ligne == null) continue;
                ligne.Montrer(donnees[indice], objectif, couronnes[indice]);
            }
            // The layer alignment runs once all the new bricks exist, so it also covers the newly
            // created children.
            RealignerLesEnfantsNes();
        }

        void AjusterLaHauteurDuPanneau()
        {
            if (panneau == null || listeLignes == null || lignes.Count == 0) return;
            GridLayoutGroup grille = UI2VarianteCompacte.EstUneVariante(this)
                ? listeLignes.GetComponent<GridLayoutGroup>() : null;
            if (grille != null)
            {
                // The compact grid places two rows per line, so 5 rows need 3 lines; the height is
                // the list's offset from the top plus those lines, their gaps, and 16 units of
                // margin.
                int rangees = (lignes.Count + 1) / 2;
                grille.constraintCount = Mathf.Max(1, rangees);
                float contenu = -listeLignes.anchoredPosition.y + rangees * grille.cellSize.y
                              + (rangees - 1) * grille.spacing.y;
                panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, contenu + 16f);
                return;
            }
            // With a list offset of 100 and 4 non-light rows, the height is 100 + 4 × 126 + 42 =
            // 646.
            float hauteur = clair
                ? -listeLignes.anchoredPosition.y + lignes.Count * UI2Clair.ScoreLigne.y
                  + (lignes.Count - 1) * 14f
                : -listeLignes.anchoredPosition.y + lignes.Count * 126f;
            hauteur += clair ? 40f : AirDuPanneau;
            panneau.sizeDelta = new Vector2(panneau.sizeDelta.x, hauteur);
            Recentrer(hauteur);
        }

        void Recentrer(float hauteur)
        {
            float composition = HauteurDeComposition;
            panneau.anchoredPosition = new Vector2(panneau.anchoredPosition.x,
                -(composition - hauteur) * 0.5f - (clair ? 32f : 0f));
        }

        float HauteurDeComposition
        {
            get
            {
                RectTransform conteneur = panneau != null ? panneau.parent as RectTransform : null;
                float hauteur = conteneur != null ? conteneur.rect.height : 0f;
                // A container height of 1 or less, as before a layout pass, is ignored in favour
                // of the reference resolution height.
                return hauteur > 1f ? hauteur : UI2Build.ReferenceResolution.y;
            }
        }

        void PoserLaMascotte(IList<UI2Stubs.LigneDeMatch> donnees)
        {
            if (mascotte == null) return;
            // An active mascot is cleared before being posed again, and an inactive one is left
            // untouched.
            if (mascotte.gameObject.activeSelf) mascotte.Vider();
            if (!mascotte.gameObject.activeSelf) return;

            string creature = string.Empty;
            if (donnees != null)
            {
                for (int indice = 0; indice < donnees.Count; indice++)
                {
                    // The first local row that is not marked absent chooses the creature; if none
                    // is found or posing it fails, the mascot stays empty.
                    if (!donnees[indice].absent && UI2Stubs.EstLaLigneLocale(donnees[indice])) { creature = donnees[indice].creature; break; }
                }
            }
            if (string.IsNullOrEmpty(creature) || !mascotte.Poser(creature, mascotte.taille,
                UI2TenueDesJoueurs.DuJoueurLocal(creature))) mascotte.Vider();
        }

        void Vider()
        {
            for (int indice = 0; indice < lignes.Count; indice++) DetruireBrique(lignes[indice]);
            lignes.Clear();
        }

        static void DetruireBrique(GameObject brique)
        {
            if (brique == null) return;
            // Destroy is used in play mode and DestroyImmediate in the editor, where deferred
            // destruction does not run.
            if (Application.isPlaying) UnityEngine.Object.Destroy(brique); else UnityEngine.Object.DestroyImmediate(brique);
        }

        void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null) return;
            // A failure while applying localized strings is logged, and the rest of the rows are
            // still built.
            try { UI2Strings.Apply(brique); }
            catch (Exception exception) { Debug.LogWarning("[BBBUI2] UI2_TABFFA_LIBELLES " + exception.GetType().Name, this); }
        }

        void RealignerLesEnfantsNes()
        {
            try { UI2Bootstrap.AlignScreenLayerAtOpen(this); }
            catch (Exception exception) { Debug.LogWarning("[BBBUI2] UI2_TABFFA_LAYER " + exception.GetType().Name, this); }
        }

        /// <summary>
        /// These are the bricks this screen created and owns; only Vider destroys them.
        /// </summary>
        readonly List<GameObject> lignes = new List<GameObject>();
    }
}
