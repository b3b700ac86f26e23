/*
 * Plays a score count-up over the scoreboard between rounds, moving each row from the previous
 * end-of-round snapshot to the new one. Presenter checks that the game is in TransitionOut and has
 * not already been shown for this round, then publishes the result and stores the new snapshot
 * before Ouvrir opens the team or free-for-all screen. Ouvrir pairs each score row or team block
 * on that screen with its earlier values, and every Update re-runs Evaluer with the time since
 * opening. A single hidden GameObject holds the component across scenes, and static fields
 * remember the last game and round shown so the same transition is not replayed.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ScoreIntermanche : MonoBehaviour
    {
        public const float DureeAnimation = 2.4f;
        public const string Tag = "UI2_SCORE_INTERMANCHE";

        static UI2ScoreIntermanche instance;
        /// <summary>
        /// Together with derniereManche, this lets a repeated call for the same game and round
        /// return the current open state instead of replaying the animation; Reinitialiser clears
        /// both.
        /// </summary>
        static GameManager dernierJeu;
        static int derniereManche = -1;

        GameManager jeu;
        UI2MenuBase ecran;
        TMP_Text titre;
        float tailleTitre;
        float debut;
        readonly List<LigneAnimee> lignes = new List<LigneAnimee>();

        public static bool EstOuvert { get; private set; }

        public static bool Presenter(GameManager source)
        {
            bool estOuvert;
            // Any exception while opening is turned into a false result after closing the overlay,
            // so a failure leaves no partly built state open.
            try { estOuvert = EssayerDePresenter(source); }
            catch (Exception e) { Fermer(); Debug.LogWarning("[BBBUI2] " + Tag + " echec=" + e.GetType().Name); return false; }
            return estOuvert;
        }

        static bool EssayerDePresenter(GameManager source)
        {
            if (source == null || NetMode.IsServer || source.roundNumber < 1 || source.players.Count == 0) return false;
            if (source.gameState != GameManager.GameState.TransitionOut) return false;
            // A repeat call for a round already presented returns whether that overlay is still
            // open, without publishing the result a second time.
            if (ReferenceEquals(dernierJeu, source) && derniereManche == source.roundNumber) return EstOuvert;
            if (UI2Menus.Get("UI2ScoreTabScreen") == null) return false;

            // The previous snapshot has to be read before MemoriserLInstantaneDeManche replaces
            // it, because it is the starting value for every animated row.
            UI2Stubs.InstantaneDeManche avant = UI2Stubs.InstantaneDeFinDeManche;
            PlayableOnlineRuntime reseau = PlayableOnlineRuntime.Instance;
            if (!UI2Stubs.PublierResultatDuJeu(source, reseau != null ? reseau.LocalSlot : 0)) return false;
            UI2Stubs.MemoriserLInstantaneDeManche(source.roundNumber, UI2Stubs.ObjectifDeScore,
                UI2Stubs.NombreDEquipes, UI2Stubs.LignesDeMatch, UI2Stubs.EquipesDeMatch);
            // The game and round are recorded only after a successful open, so a failed attempt
            // can be retried on the next call.
            if (!Ouvrir(avant, UI2Stubs.InstantaneDeFinDeManche, UI2TransitionDeManche.LigneDIntermanche())) return false;
            instance.jeu = source;
            dernierJeu = source;
            derniereManche = source.roundNumber;
            return true;
        }

        public static bool Ouvrir(UI2Stubs.InstantaneDeManche avant, UI2Stubs.InstantaneDeManche cible, string contexte)
        {
            // Any earlier animation is closed and the tab overlay is closed at once, so the screen
            // opened next is a fresh one built from the new snapshot.
            Fermer();
            UI2TabMaintenu.SuspendrePourIntermanche();
            UI2TabOverlay.FermerImmediatement();
            if (!UI2TabOverlay.Ouvrir(cible.nombreDEquipes > 0 ? "UI2ScoreTeamScreen" : UI2ScoreTabScreen.CatalogName)) return false;
            if (instance == null)
            {
                GameObject go = new GameObject("UI2ScoreIntermanche");
                go.hideFlags = HideFlags.DontSave;
                // DontDestroyOnLoad only runs in play mode, so the helper object survives scene
                // loads there.
                if (Application.isPlaying) DontDestroyOnLoad(go);
                instance = go.AddComponent<UI2ScoreIntermanche>();
            }
            instance.ecran = UI2TabOverlay.EcranOuvert;
            // Unscaled time keeps the animation running while the game is paused or time-scaled.
            instance.debut = Time.unscaledTime;
            instance.lignes.Clear();
            UI2ScoreTabScreen ffa = instance.ecran as UI2ScoreTabScreen;
            UI2ScoreTeamScreen equipes = instance.ecran as UI2ScoreTeamScreen;
            instance.titre = ffa != null ? ffa.titre : equipes != null ? equipes.titre : null;
            if (instance.titre != null)
            {
                instance.tailleTitre = instance.titre.fontSize;
                // The original font size is saved first so that Fermer can undo the shrinking done
                // by PoserLeTitreDIntermanche.
                PoserLeTitreDIntermanche(instance.titre, contexte);
            }
            foreach (UI2LigneScore ligne in instance.ecran.GetComponentsInChildren<UI2LigneScore>(true))
                instance.Ajouter(ligne, null, ligne.Donnee, avant);
            foreach (UI2BlocEquipe bloc in instance.ecran.GetComponentsInChildren<UI2BlocEquipe>(true))
                instance.Ajouter(null, bloc, bloc.Donnee.score, avant);
            EstOuvert = true;
            // Evaluating at time zero shows every row at its previous values before the first
            // Update.
            instance.Evaluer(0f);
            Debug.Log("[BBBUI2] " + Tag + " ouvert manche=" + cible.manche + " lignes=" + instance.lignes.Count + " duree=" + DureeAnimation);
            return true;
        }

        // Le prefab reste generique : le libelle est pose uniquement dans cet overlay transitoire.
        public static void PoserLeTitreDIntermanche(TMP_Text titre, string contexte)
        {
            if (titre == null) return;
            // Line breaks in the context become an inline separator so the label fits on the
            // single title line.
            string texte = string.IsNullOrEmpty(contexte) ? string.Empty : contexte.Replace("\n", "   ·   ");
            titre.text = texte;
            float largeur = titre.rectTransform.rect.width;
            if (largeur <= 1f || texte.Length == 0) return;
            // On ne reduit que si le texte depasse la largeur reelle du titre du template.
            float logique = titre.GetPreferredValues(texte, 0f, 0f).x;
            // The font size is scaled by the width ratio: with a 600-unit title and text that
            // wants 750 units, a size of 40 becomes 32.
            if (logique > largeur) titre.fontSize = titre.fontSize * largeur / logique;
        }

        void Ajouter(UI2LigneScore ffa, UI2BlocEquipe equipe, UI2Stubs.LigneDeMatch cible, UI2Stubs.InstantaneDeManche precedent)
        {
            // When there is no earlier entry, the row starts from its target with all counts set
            // to zero, so a newcomer counts up from nothing but keeps its other fields.
            UI2Stubs.LigneDeMatch avant = cible;
            avant.points = 0; avant.suicides = 0; avant.teamKills = 0; avant.total = 0;
            if (equipe == null && precedent.lignes != null)
            {
                foreach (UI2Stubs.LigneDeMatch valeur in precedent.lignes)
                    if (valeur.rowID == cible.rowID) { avant = valeur; break; }
            }
            if (equipe != null && precedent.equipes != null)
            {
                foreach (UI2Stubs.EquipeDeMatch valeur in precedent.equipes)
                    if (valeur.equipe == equipe.Donnee.equipe) { avant = valeur.score; break; }
            }
            // Each row needs a CanvasGroup so Evaluer can dim it, and the original scale is stored
            // so the pulse is applied relative to it.
            GameObject objet = ffa != null ? ffa.gameObject : equipe.gameObject;
            CanvasGroup groupe = objet.GetComponent<CanvasGroup>();
            if (groupe == null) groupe = objet.AddComponent<CanvasGroup>();
            lignes.Add(new LigneAnimee { ffa = ffa, equipe = equipe, avant = avant, cible = cible, groupe = groupe,
                echelle = objet.transform.localScale });
        }

        /// <summary>
        /// Spends the progress across the absolute differences in order: points first, then
        /// suicides, then team kills. For points 2→5 and suicides 0→1 the budget is 4; at 0.5 that
        /// is 2 steps, giving points 4 and suicides 0. At 0.8 it is 3 steps, giving points 5 and
        /// suicides 0. Total is recomputed and floored at zero, except at progression 1, where the
        /// target is returned exactly.
        /// </summary>
        public static UI2Stubs.LigneDeMatch Interpoler(UI2Stubs.LigneDeMatch avant, UI2Stubs.LigneDeMatch cible, float progression)
        {
            if (progression >= 1f) return cible;
            int deltaPoints = Math.Abs(cible.points - avant.points);
            int deltaSuicides = Math.Abs(cible.suicides - avant.suicides);
            int deltaTk = Math.Abs(cible.teamKills - avant.teamKills);
            int restant = Mathf.FloorToInt(Mathf.Clamp01(progression) * (deltaPoints + deltaSuicides + deltaTk));
            UI2Stubs.LigneDeMatch affichage = cible;
            affichage.points = avant.points + Math.Sign(cible.points - avant.points) * Math.Min(restant, deltaPoints);
            restant = Math.Max(0, restant - deltaPoints);
            affichage.suicides = avant.suicides + Math.Sign(cible.suicides - avant.suicides) * Math.Min(restant, deltaSuicides);
            restant = Math.Max(0, restant - deltaSuicides);
            affichage.teamKills = avant.teamKills + Math.Sign(cible.teamKills - avant.teamKills) * Math.Min(restant, deltaTk);
            affichage.total = Math.Max(0, affichage.points - affichage.suicides - affichage.teamKills);
            return affichage;
        }

        void Update()
        {
            if (!EstOuvert) return;
            // The overlay closes itself when another screen takes over or the game leaves the
            // round-end TransitionOut state.
            if (ecran == null || UI2TabOverlay.EcranOuvert != ecran || (jeu != null && jeu.gameState != GameManager.GameState.TransitionOut))
            {
                Fermer();
                return;
            }
            Evaluer(Time.unscaledTime - debut);
        }

        public void Evaluer(float ecoule)
        {
            // The 2.4 seconds are split evenly across the rows, which run one after another. With
            // 4 rows each gets 0.6 s, so row 2 runs from 1.35 to 1.95 s, and the last row finishes
            // at 2.55 s.
            float fenetre = DureeAnimation / Math.Max(1, lignes.Count);
            for (int indice = 0; indice < lignes.Count; indice++)
            {
                LigneAnimee animee = lignes[indice];
                float debutLigne = 0.15f + indice * fenetre;
                float progression = Mathf.Clamp01((ecoule - debutLigne) / fenetre);
                UI2Stubs.LigneDeMatch affichage = Interpoler(animee.avant, animee.cible, progression);
                // This key packs the displayed counts and a completion flag together, so the row
                // widgets are updated only when something visible changes, not on every frame.
                int pas = affichage.points * 10000 + affichage.suicides * 100 + affichage.teamKills + (progression >= 1f ? 1000000 : 0);
                animee.groupe.alpha = progression <= 0f ? 0.45f : 1f;
                // The scale peaks 3.5% larger at mid-progress and returns to the stored scale at
                // both ends.
                animee.groupe.transform.localScale = animee.echelle * (1f + 0.035f * Mathf.Sin(progression * Mathf.PI));
                if (pas == animee.dernierPas) continue;
                animee.dernierPas = pas;
                if (animee.ffa != null) animee.ffa.PoserScoreIntermediaire(affichage, progression >= 1f);
                else if (animee.equipe != null) animee.equipe.PoserScoreIntermediaire(affichage.points);
            }
        }

        /// <summary>
        /// The overlay screen is closed only if it is still the one this animation opened, so a
        /// screen that has since replaced it stays open.
        /// </summary>
        public static void Fermer()
        {
            if (!EstOuvert) return;
            EstOuvert = false;
            if (instance != null)
            {
                if (instance.titre != null) instance.titre.fontSize = instance.tailleTitre;
                instance.lignes.Clear();
                instance.jeu = null;
                if (ReferenceEquals(UI2TabOverlay.EcranOuvert, instance.ecran)) UI2TabOverlay.FermerImmediatement();
                instance.ecran = null;
            }
            Debug.Log("[BBBUI2] " + Tag + " ferme");
        }

        public static void Reinitialiser()
        {
            Fermer();
            dernierJeu = null;
            derniereManche = -1;
        }

        void OnDestroy()
        {
            // Only the current singleton clears the static state, so destroying any other copy
            // does not close the live animation.
            if (ReferenceEquals(instance, this)) { instance = null; EstOuvert = false; }
        }

        sealed class LigneAnimee
        {
            public UI2LigneScore ffa;
            public UI2BlocEquipe equipe;
            public UI2Stubs.LigneDeMatch avant;
            public UI2Stubs.LigneDeMatch cible;
            public CanvasGroup groupe;
            public Vector3 echelle;
            /// <summary>
            /// Starts at -1 so that the first Evaluer pass, with non-negative counts, gives a
            /// different key and pushes values to the row.
            /// </summary>
            public int dernierPas = -1;
        }
    }
}
