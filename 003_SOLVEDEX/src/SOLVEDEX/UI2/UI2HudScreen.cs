/*
 * Fills the in-match HUD screen from UI2Stubs: the round label, the objective line, a row of score
 * tokens and one floating name label per anchor. Init runs Poser right after base initialisation.
 * Poser can run again, because the label pass destroys the labels it created earlier before
 * building new ones. Cleanup destroys those labels before the base class cleans up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public sealed class UI2HudScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2HudScreen";
        public Sprite jetonPlein;
        public Sprite jetonVide;
        public const string PrefabResourcePath = "UI2/Prefabs/UI2HudScreen";
        public RectTransform ancresDEtiquette;
        public TMPro.TextMeshProUGUI manche;
        public TMPro.TextMeshProUGUI objectif;
        public RectTransform rangeeDeJetons;
        public const float JetonDiametre = 30f;
        public const float JetonPas = 43f;
        /// <summary>
        /// Always true for this screen, whatever the match state.
        /// </summary>
        public override bool EstUnEcranDAttente
        {
            get
            {
                return true;
            }
        }
        public override void Init()
        {
            base.Init();
            Poser();
        }
        /// <summary>
        /// Labels go first: they were instantiated by this screen and are tracked only in the
        /// etiquettes list.
        /// </summary>
        public override void Cleanup()
        {
            ViderLesEtiquettes();
            base.Cleanup();
        }
        public void Poser()
        {
            // The language code is read once and passed to every formatted string, so all texts on
            // the screen use the same language.
            string langue = UI2Strings.CurrentLanguageCode();
            int objectifDeScore = UI2Stubs.ObjectifDeScore;
            if (manche != null)
            {
                manche.text = UI2Strings.Format("ui2_match_manche", langue, "ROUND {0}", UI2Stubs.MancheDeMatch.ToString());
            }
            if (objectif != null)
            {
                // VictoireParSurvie picks the team objective key; otherwise the individual
                // objective key is used, both filled with the same target score.
                objectif.text = UI2Stubs.VictoireParSurvie
                    ? UI2Strings.Format("ui2_match_objectif_equipes", langue, "FIRST TEAM TO {0} ROUNDS", objectifDeScore.ToString())
                    : UI2Strings.Format("ui2_match_objectif", langue, "FIRST TO {0}", objectifDeScore.ToString());
            }
            PoserLesJetons(objectifDeScore);
            PoserLesEtiquettes(langue);
        }
        private void PoserLesJetons(int objectifDeScore)
        {
            if (rangeeDeJetons == null) return;
            UI2Palette palette = UI2Palette.Current;
            IList<UI2Stubs.LigneDeMatch> lignes = UI2Stubs.LignesDeMatch;
            // The filled count is the points of the first match line, or 0 when there are no
            // lines.
            int meilleur = lignes.Count > 0 ? lignes[0].points : 0;
            // The row width is computed from the target score before the tokens are placed, so the
            // row is sized for every token, filled or empty.
            rangeeDeJetons.sizeDelta = new Vector2(
                UI2Jetons.Largeur(objectifDeScore, JetonDiametre, JetonPas, 20),
                rangeeDeJetons.sizeDelta.y);
            UI2Jetons.Poser(
                rangeeDeJetons,
                meilleur,
                objectifDeScore,
                JetonDiametre,
                JetonPas,
                palette.xpGold,
                palette.goldHairlineHover,
                jetonPlein,
                jetonVide,
                null,
                default(Color),
                default(UI2Jetons.Penalites),
                20);
        }
        private void PoserLesEtiquettes(string langue)
        {
            // Clearing first keeps repeated Poser calls from stacking duplicate labels.
            ViderLesEtiquettes();
            if (ancresDEtiquette == null) return;
            // The compact or normal brick variant follows this screen's own variant check; with no
            // brick loaded, no label is shown.
            GameObject brique = UI2Bricks.LoadPour("EtiquetteFlottante", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null) return;
            IList<UI2Stubs.LigneDeMatch> lignes = UI2Stubs.LignesDeMatch;
            for (int i = 0; i < ancresDEtiquette.childCount; i++)
            {
                RectTransform ancre = ancresDEtiquette.GetChild(i) as RectTransform;
                // Children that are not RectTransforms are skipped, but index i still counts them,
                // so label i always pairs with match line i.
                if (ancre == null) continue;
                // With worldPositionStays false, the label takes its local layout under the
                // anchor. Resetting the name drops the "(Clone)" suffix Unity adds.
                GameObject etiquette = UnityEngine.Object.Instantiate(brique, ancre, false);
                etiquette.name = brique.name;
                // The label is tracked as soon as it exists, so Cleanup destroys it even if its
                // preparation fails.
                etiquettes.Add(etiquette);
                PreparerBriqueNee(etiquette);
                UI2EtiquetteFlottante composant = etiquette.GetComponent<UI2EtiquetteFlottante>();
                // When there are more anchors than match lines, the extra labels show an empty
                // string.
                if (composant != null) composant.Montrer(i < lignes.Count ? lignes[i].pseudo : string.Empty);
            }
            // Alignment runs once, after every label has been created.
            RealignerLesEnfantsNes();
        }
        private void ViderLesEtiquettes()
        {
            for (int i = 0; i < etiquettes.Count; i++) DetruireBrique(etiquettes[i]);
            etiquettes.Clear();
        }
        public int EtiquettesAffichees
        {
            get
            {
                return etiquettes.Count;
            }
        }
        /// <summary>
        /// Destroy is deferred and only allowed in play mode, so edit mode uses DestroyImmediate.
        /// </summary>
        private static void DetruireBrique(GameObject brique)
        {
            if (brique == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(brique);
            else UnityEngine.Object.DestroyImmediate(brique);
        }
        private void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null) return;
            // A failure is logged as a warning with the exception type name only, so one label's
            // strings cannot abort the loop.
            try { UI2Strings.Apply(brique); }
            catch (Exception exception) { Debug.LogWarning("[BBBUI2] UI2_HUD_LIBELLES " + exception.GetType().Name, this); }
        }
        private void RealignerLesEnfantsNes()
        {
            try { UI2Bootstrap.AlignScreenLayerAtOpen(this); }
            catch (Exception exception) { Debug.LogWarning("[BBBUI2] UI2_HUD_LAYER " + exception.GetType().Name, this); }
        }
        /// <summary>
        /// Labels owned by this screen; EtiquettesAffichees reports how many are currently tracked.
        /// </summary>
        private readonly List<GameObject> etiquettes = new List<GameObject>();
    }
}
