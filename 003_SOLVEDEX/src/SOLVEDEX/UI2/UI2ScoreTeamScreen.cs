using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// The between-rounds team scoreboard: it shows each squad and its round score,
    /// against a goal "first team to N rounds". Equal scores lead by nothing.
    /// </summary>
    public sealed class UI2ScoreTeamScreen : UI2MenuBase
    {
        /// <summary>
        /// Key this screen is registered and looked up by; renaming it breaks lookups that still
        /// use the old string.
        /// </summary>
        public const string CatalogName = "UI2ScoreTeamScreen";

        public const string PrefabResourcePath = "UI2/Prefabs/UI2ScoreTeamScreen";

        /// <summary>Trace tag.</summary>
        public const string PoseTag = "UI2_TABTEAM_POSE";

        /// <summary>The match mode armed by this screen.</summary>
        public const string ModeEquipes = "equipes";

        /// <summary>One creature stage per team slot.</summary>
        public UI2CreatureStage[] mascottes;

        /// <summary>
        /// Common scale of the bricks; at 1 the computed brick scale alone decides their size.
        /// </summary>
        public const float EchelleDesBlocs = 1f;

        public TextMeshProUGUI titre;

        /// <summary>Parent of the team bricks: one brick per team, dealt side by side.</summary>
        public RectTransform blocs;

        /// <summary>Middle graphic, shown only when exactly two teams are dealt.</summary>
        public RectTransform centre;

        /// <summary>Caption placed by PoserLeCentre.</summary>
        public TextMeshProUGUI legende;

        /// <summary>The panel whose height follows the tallest brick.</summary>
        public RectTransform cadre;

        /// <summary>
        /// Panel size in canvas units; the usable width is derived from the width and the inner
        /// margin.
        /// </summary>
        public const float PanneauLargeur = 1726f;

        public const float PanneauHauteur = 920f;

        public const float MargeInterieure = 64f;

        /// <summary>
        /// Width the bricks share: 1726 - 2 * 64 = 1598.
        /// </summary>
        public const float LargeurUtile = PanneauLargeur - 2f * MargeInterieure;

        /// <summary>Width of a brick outside the Claire flavor, before the common scale.</summary>
        public const float BlocLargeurReleve = 658f;

        /// <summary>The air between two bricks while at most two teams share the line.</summary>
        public const float BlocEcartReleve = 282f;

        /// <summary>The air between three-or-more bricks.</summary>
        public const float BlocEcartResserre = 48f;

        /// <summary>The caption's anchor while exactly two bricks are mounted.</summary>
        public const float LegendeY = -665f;

        /// <summary>The caption's anchor while no brick is mounted.</summary>
        public const float LegendeYSousLesBlocs = -700f;

        /// <summary>The plate's air under the bricks outside the Claire flavor.</summary>
        public const float AirDuCadre = 48f;

        /// <summary>The gap between the lowest brick and the caption.</summary>
        public const float EcartLegendeSousLesBlocs = 30f;

        /// <summary>Half the caption's height.</summary>
        public const float LegendeDemiEncre = 26f;

        /// <summary>True for the Claire flavor.</summary>
        public bool clair;

        /// <summary>The empty-state card, shown only when the round carried no team at all.</summary>
        public GameObject etatVide;

        /// <summary>
        /// Bricks cloned by the last Poser, so the next Poser or Cleanup can destroy exactly these.
        /// </summary>
        private readonly List<GameObject> blocsNes = new List<GameObject>();
        /// <summary>
        /// Depth of the lowest brick's bottom edge below the parent's top; 0 means no brick was
        /// mounted, and the caption and plate code read it that way.
        /// </summary>
        private float basDesBlocs;

        /// <summary>An overlay: the battle behind and the HUD stay visible.</summary>
        public override bool EstUnEcranDAttente => true;

        public override bool EstUnOverlayDeJeu => true;

        /// <summary>The width law of a Claire brick, with small air between the bricks.</summary>
        public static float LargeurDeBlocClaire(int total)
        {
            // Clamped to 1 so a zero or negative count never divides by zero or widens the brick.
            int equipes = Mathf.Max(1, total);
            // Example: 3 teams give (1592 - 2 * 16) / 3 = 520 per brick, each followed by 16 of
            // air.
            return (1592f - (equipes - 1) * 16f) / equipes;
        }

        /// <summary>The lead rule of the scoreboard: the index of the team with STRICTLY the most round points.
        /// Returns -1 when two teams are level at the top or nobody has scored.</summary>
        public static int IndexDeLEquipeEnTete(IList<UI2Stubs.EquipeDeMatch> equipes)
        {
            if (equipes == null || equipes.Count == 0)
                return -1;
            // Starts below any score so the first team always takes the lead slot, even with
            // negative points.
            int meilleur = int.MinValue;
            int indice = -1;
            int ex_aequo = 0;
            for (int i = 0; i < equipes.Count; i++)
            {
                int points = equipes[i].score.points;
                if (points > meilleur)
                {
                    meilleur = points;
                    indice = i;
                    // Resets the tie count whenever a new top score appears, so only ties at the
                    // final top count.
                    ex_aequo = 1;
                }
                else if (points == meilleur)
                {
                    ex_aequo++;
                }
            }
            // Example: points 3, 3, 1 give a tie count of 2, so -1; points 0, 0 give -1 because
            // the top is not above zero.
            return ex_aequo == 1 && meilleur > 0 ? indice : -1;
        }

        /// <summary>The number of team bricks the last Poser dealt.</summary>
        public int BlocsAffiches => blocsNes.Count;

        public override void Init()
        {
            base.Init();
            // The match mode is armed before Poser, which reads the end-of-round snapshot.
            ArmerLeMode();
            Poser();
        }

        public override void Cleanup()
        {
            Vider();
            base.Cleanup();
        }

        // ----------------------------------------------------------------- donnees ---------------------------

        private void ArmerLeMode()
        {
            // A non-empty value of this guarded variable overrides the mode for local runs and
            // wins over the game's own mode.
            string guardeLocale = UI2Dev.ReadGuardedEnvironmentVariable("SOLVEDEX_UI2_MATCH");
            if (!string.IsNullOrEmpty(guardeLocale))
            {
                UI2Stubs.ArmerLeModeDeMatch(guardeLocale);
                return;
            }
            // When the mode already comes from the game, it is left alone rather than forced to
            // the team mode.
            if (UI2Stubs.ModeVientDeLaPartie)
                return;
            UI2Stubs.ArmerLeModeDeMatch(ModeEquipes);
        }

        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            UI2Stubs.InstantaneDeManche round = UI2Stubs.InstantaneDeFinDeManche;
            int objectif = round.objectif;
            IList<UI2Stubs.EquipeDeMatch> teams = round.equipes;

            if (titre != null)
                titre.text = UI2Strings.Format("ui2_match_objectif_equipes", langue, "FIRST TEAM TO {0} ROUNDS", objectif.ToString());
            if (legende != null)
                legende.text = UI2Strings.Resolve("ui2_match_legende_survie", langue, "WIN THE ROUND — TAKE THE POINT");

            // Order matters: the bricks set basDesBlocs, which the caption and the plate height
            // then read.
            PoserLesBlocs(teams, objectif, langue);
            PoserLeCentre(teams != null ? teams.Count : 0);
            AjusterLaHauteurDuCadre(teams != null ? teams.Count : 0);
            if (etatVide != null)
                etatVide.SetActive(teams == null || teams.Count == 0);
            PoserLesMascottes(teams);

            // Runs after the bricks are cloned so the new children follow the screen order as
            // well.
            RealignerLesEnfantsNes();

            Debug.Log($"[BBBUI2] {PoseTag} equipes={(teams != null ? teams.Count : 0)} objectif={objectif} manche={round.manche}");
        }

        /// <summary>Deals one brick per team in the mounting line.</summary>
        private void PoserLesBlocs(IList<UI2Stubs.EquipeDeMatch> equipes, int objectif, string langue)
        {
            // Destroys the previous bricks and resets basDesBlocs to 0, so a repeat Poser never
            // stacks bricks or keeps an old depth.
            ViderLesBlocs();
            if (blocs == null || equipes == null || equipes.Count == 0)
                return;

            GameObject prefab = UI2Bricks.LoadPour("BlocEquipe", UI2VarianteCompacte.EstUneVariante(this));
            if (prefab == null)
                return;

            int total = equipes.Count;
            // The Claire flavor always uses 16 of air; otherwise two or fewer teams get the wide
            // gap and more teams the tight one.
            float airEntreLesBlocs = clair ? 16f : (total <= 2 ? BlocEcartReleve : BlocEcartResserre);
            // Example outside Claire: 3 teams give (1598 - 2 * 48) / 3 ≈ 500.7 per brick.
            float largeurCible = clair ? LargeurDeBlocClaire(total) : (LargeurUtile - (total - 1) * airEntreLesBlocs) / Mathf.Max(1, total);
            // Bricks are only ever shrunk, never enlarged: 500.7 / 658 ≈ 0.76, while 1 or 2 teams
            // stay at scale 1.
            float echelle = clair ? 1f : Mathf.Min(1f, largeurCible / BlocLargeurReleve);
            float pas = largeurCible + airEntreLesBlocs;
            // Centres the row on the parent: with 2 bricks and a pitch p, they sit at -p/2 and
            // +p/2.
            float demiLargeur = 0.5f * (total - 1) * pas;
            // The leader is only highlighted in the Claire flavor; -1 otherwise highlights nobody.
            int enTete = clair ? IndexDeLEquipeEnTete(equipes) : -1;

            for (int i = 0; i < total; i++)
            {
                GameObject bloc = Instantiate(prefab, blocs, false);
                bloc.name = prefab.name;
                blocsNes.Add(bloc);
                // Strings are applied before Montrer fills the brick, so the per-team text written
                // afterwards is not overwritten.
                PreparerBriqueNee(bloc);
                RectTransform rt = bloc.transform as RectTransform;
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0.5f, 1f);
                    rt.anchorMax = new Vector2(0.5f, 1f);
                    rt.pivot = new Vector2(0.5f, 1f);
                    // Claire bricks take the computed width and a height that follows the member
                    // count; other bricks keep the prefab height at a fixed width and rely on the
                    // scale.
                    rt.sizeDelta = clair
                        ? new Vector2(largeurCible, UI2BlocEquipe.HauteurClaire(equipes[i].membres != null ? equipes[i].membres.Count : 0))
                        : new Vector2(BlocLargeurReleve, rt.sizeDelta.y);
                    rt.anchoredPosition = new Vector2(-demiLargeur + i * pas, 0f);
                    rt.localScale = new Vector3(echelle, echelle, 1f);
                    // The scaled height is used because localScale shrinks the visible brick;
                    // keeping the maximum follows the tallest brick.
                    basDesBlocs = Mathf.Max(basDesBlocs, -blocs.anchoredPosition.y + rt.sizeDelta.y * echelle);
                }
                UI2BlocEquipe brique = bloc.GetComponent<UI2BlocEquipe>();
                if (brique != null)
                {
                    brique.Montrer(equipes[i], objectif, langue);
                    brique.PoserEnTete(clair && i == enTete);
                }
            }
        }

        /// <summary>Shows the middle graphic only for two teams and places the caption under the bricks.</summary>
        private void PoserLeCentre(int total)
        {
            if (centre != null)
                centre.gameObject.SetActive(total == 2);
            if (legende == null)
                return;
            legende.gameObject.SetActive(total > 0);

            RectTransform rt = legende.rectTransform;
            // With two bricks outside Claire the caption keeps its fixed anchor; otherwise it sits
            // below the lowest brick, or at the fallback anchor when no brick was mounted.
            float y = clair
                ? (basDesBlocs > 0f ? -(basDesBlocs + 24f + 20f) : LegendeYSousLesBlocs)
                : (total == 2 ? LegendeY
                    : (basDesBlocs > 0f ? -(basDesBlocs + EcartLegendeSousLesBlocs + LegendeDemiEncre) : LegendeYSousLesBlocs));
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
        }

        /// <summary>Sizes the plate so the mounted bricks and the caption keep their air above the plate floor.</summary>
        private void AjusterLaHauteurDuCadre(int total)
        {
            // With no mounted brick the plate keeps its current height.
            if (cadre == null || basDesBlocs <= 0f)
                return;
            float requis = clair
                ? basDesBlocs + 24f + 40f
                : (total == 2 ? basDesBlocs : basDesBlocs + EcartLegendeSousLesBlocs + 2f * LegendeDemiEncre);
            // Example outside Claire with 3 bricks and basDesBlocs 500: 500 + 30 + 52 + 48 = 630.
            cadre.sizeDelta = new Vector2(cadre.sizeDelta.x, requis + (clair ? 32f : AirDuCadre));
            UI2EpauleDuTableau.Reposer(cadre);

        }

        /// <summary>Mounts on each team slot's stage the creature of the team's first present member that has one;
        /// the stage is emptied when the team carries no creature or mounting fails.</summary>
        private void PoserLesMascottes(IList<UI2Stubs.EquipeDeMatch> equipes)
        {
            if (mascottes == null)
                return;
            for (int i = 0; i < mascottes.Length; i++)
            {
                UI2CreatureStage stage = mascottes[i];
                if (stage == null)
                    continue;
                // Stays empty when the team is missing or every member is absent or has no
                // creature, which empties the stage below.
                string creature = String.Empty;
                UI2Tenue TenueEquipe = UI2Tenue.Nue;
                if (equipes != null && i < equipes.Count && equipes[i].membres != null) {
                    for(int j = 0; j < equipes[i].membres.Count; j++) {
                        UI2Stubs.MembreDEquipe membre = equipes[i].membres[j];
                        if(!membre.absent && !String.IsNullOrEmpty(membre.creature)) {
                            creature = membre.creature;
                            TenueEquipe = UI2TenueDesJoueurs.DUnMembre(membre);
                            break;
                        }
                    }
                }
                // The stage is emptied when its mount reports failure, so no creature from an
                // earlier round stays shown.
                if (string.IsNullOrEmpty(creature) || !stage.Poser(creature, stage.taille, TenueEquipe))
                    stage.Vider();
            }
        }

        /// <summary>Empties the team bricks.</summary>
        private void Vider()
        {
            ViderLesBlocs();
        }

        private void ViderLesBlocs()
        {
            for (int i = 0; i < blocsNes.Count; i++)
            {
                GameObject bloc = blocsNes[i];
                if (bloc == null)
                    continue;
                UI2BlocEquipe brique = bloc.GetComponent<UI2BlocEquipe>();
                if (brique != null)
                    brique.Vider();
                // Destroy is deferred and works only in play mode; outside play mode the brick
                // must be destroyed immediately.
                if (Application.isPlaying)
                    Destroy(bloc);
                else
                    DestroyImmediate(bloc);
            }
            blocsNes.Clear();
            basDesBlocs = 0f;
        }

        /// <summary>Applies the localized strings once over a just-cloned team brick.</summary>
        private void PreparerBriqueNee(GameObject brique)
        {
            if (brique == null)
                return;
            // A localization failure is logged and the brick is kept, so one bad brick does not
            // stop the whole layout.
            try { UI2Strings.Apply(brique); }
            catch (Exception x) { Debug.LogWarning($"[BBBUI2] {PoseTag}_LIBELLES {x.GetType().Name}", this); }
        }

        /// <summary>Realigns the just-cloned bricks with the screen order.</summary>
        private void RealignerLesEnfantsNes()
        {
            try { UI2Bootstrap.AlignScreenLayerAtOpen(this); }
            catch (Exception x) { Debug.LogWarning($"[BBBUI2] {PoseTag}_LAYER {x.GetType().Name}", this); }
        }
    }
}
