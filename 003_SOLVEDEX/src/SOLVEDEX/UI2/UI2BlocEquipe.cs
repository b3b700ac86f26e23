// UI2BlocEquipe. — bloc d'équipe écran mobile.
//
// Les noms de champs sont la source des liaisons runtime : ruban, titre, places, rangeeJetons.
namespace SOLVEDEX.UI2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;
    using UnityEngine.UI;
    using TMPro;

    /// <summary>
    /// Montrer is the entry point: it colors the ribbon, title and frame, then rebuilds one plate
    /// per member under places and lays out the token row. The clair flag switches every color
    /// source and the token sizing to the light variant.
    /// </summary>
    public sealed class UI2BlocEquipe : MonoBehaviour
    {
        public const int EquipesHabillees = 3;
        /// <summary>
        /// 1 / 0.455 is about 2.197802, the literal cap on the ribbon gain used in
        /// CouleurDeRubanDEquipe and LuminanceCommuneDesRubans; changing this constant alone does
        /// not move that cap.
        /// </summary>
        public const float NormalisationDuRuban = 0.455f;
        public const float EquilibrageDuCadre = 0.86f;

        // Les couleurs de recours quand aucun ColorManager n'est en scène.
        static readonly Color[] CouleursCompilees =
        {
            new Color(0.00f, 0.00f, 0.00f),
            new Color(1.00f, 0.36078432f, 0.32941177f),
            new Color(0.40f, 0.65098041f, 1.00f),
            new Color(0.26666668f, 0.78039217f, 0.34509805f),
        };

        public Image ruban;
        public TextMeshProUGUI titre;
        public Image cadre;
        public RectTransform places;
        public RectTransform rangeeJetons;
        public Sprite jetonPlein;
        public Sprite jetonVide;

        public const float JetonDiametre = 48f;
        public const float JetonPas = 82f;
        /// <summary>
        /// 82 / 48 is about 1.708333, so the pitch-to-diameter ratio keeps JetonPas relative to
        /// JetonDiametre whenever the diameter shrinks.
        /// </summary>
        public const float JetonRapport = 1.70833337f;
        public const float LueurDuBlocAlpha = 0.30f;
        public const float LueurDeJetonAlpha = 0.55f;

        // La variante claire : la sélection et la chip « moi » n'appartiennent qu'à
        // l'équipe résolue.
        public bool clair;
        public GameObject selection;
        public GameObject chipMonEquipe;
        public TextMeshProUGUI total;
        public Image couronne;
        public Sprite jetonLueur;

        public int PlacesAffichees => placesNees.Count;

        /// <summary>
        /// Cached across all instances after the first scene lookup; once the found manager is
        /// destroyed, Unity's null comparison is true again and the next call searches afresh.
        /// </summary>
        static ColorManager gestionnaire;

        public static Color CouleurDEquipe(int equipe)
        {
            if (gestionnaire == null)
            {
                gestionnaire = FindFirstObjectByType<ColorManager>();
            }

            if (gestionnaire != null)
            {
                return gestionnaire.GetTeamColor(equipe);
            }

            // Sans gestionnaire en scène, les couleurs rendent leurs littéraux compilés.
            int index = Mathf.Clamp(equipe, 0, CouleursCompilees.Length - 1);
            return CouleursCompilees[index];
        }

        public static Color CouleurDeChromeDEquipe(int equipe)
        {
            // Le jeton d'équipe du panel actif, sinon la couleur du ColorManager.
            return UI2Palette.Current.TryGetToken(UI2LobbySession.TokenDEquipe(equipe - 1, true), out Color brute)
                ? brute
                : CouleurDEquipe(equipe);
        }

        // La teinte est renormalisée (max = 1, facteur borné à 1 / NormalisationDuRuban), puis
        // ramenée sous la luminance commune des rubans des équipes habillées.
        public static Color CouleurDeRubanDEquipe(int equipe)
        {
            Color chrome = CouleurDeChromeDEquipe(equipe);
            float maxCanal = Mathf.Max(chrome.r, Mathf.Max(chrome.g, chrome.b));
            if (maxCanal < 0.0001f)
            {
                return chrome;
            }

            // Example: chrome (0.2, 0.3, 0.4) has max 0.4, so 1/0.4 = 2.5 is capped to 2.197802
            // and the blue channel rises only to about 0.879.
            float facteur = Mathf.Min(1f / maxCanal, 2.197802f);
            float commune = LuminanceCommuneDesRubans();
            float relevee = Luminance(chrome) * facteur;
            // With luminance already at or under the common floor the gain stays as computed; a
            // floor of 0 (all teams black) disables this step.
            if (commune > 0.0001f && relevee > commune)
            {
                facteur *= commune / relevee;
            }

            // Alpha is forced to 1 here, unlike the frame color, which keeps the chrome alpha.
            return new Color(chrome.r * facteur, chrome.g * facteur, chrome.b * facteur, 1f);
        }

        // Le pire cas des rubans renormalisés des équipes habillées.
        public static float LuminanceCommuneDesRubans()
        {
            float pisCas = float.MaxValue;
            // Only teams 1..EquipesHabillees set the floor; a black team is skipped instead of
            // dragging the floor to 0.
            for (int e = 1; e <= EquipesHabillees; e++)
            {
                Color chrome = CouleurDeChromeDEquipe(e);
                float maxCanal = Mathf.Max(chrome.r, Mathf.Max(chrome.g, chrome.b));
                if (maxCanal < 0.0001f)
                {
                    continue;
                }

                float relevee = Luminance(chrome) * Mathf.Min(1f / maxCanal, 2.197802f);
                pisCas = Mathf.Min(pisCas, relevee);
            }

            return pisCas == float.MaxValue ? 0f : pisCas;
        }

        // Le cadre est assombri par EquilibrageDuCadre, puis ramené sous la luminance commune des cadres.
        public static Color CouleurDeCadreDEquipe(int equipe)
        {
            Color chrome = CouleurDeChromeDEquipe(equipe);
            float facteur = EquilibrageDuCadre;
            // Each frame is first scaled by 0.86, then scaled further so its luminance does not
            // exceed the darkest dressed team's chrome luminance.
            float lumMax = LuminanceCommuneDesCadres();
            float lum = Luminance(chrome);
            if (lumMax > 0.0001f && lum > lumMax)
            {
                facteur *= lumMax / lum;
            }

            return new Color(chrome.r * facteur, chrome.g * facteur, chrome.b * facteur, chrome.a);
        }

        // Le pire cas commun des équipes habillées.
        public static float LuminanceCommuneDesCadres()
        {
            float pisCas = float.MaxValue;
            for (int e = 1; e <= EquipesHabillees; e++)
            {
                pisCas = Mathf.Min(pisCas, Luminance(CouleurDeChromeDEquipe(e)));
            }

            return pisCas == float.MaxValue ? 0f : pisCas;
        }

        public static float Luminance(Color c)
        {
            // Rec. 709 weights applied directly to the stored channel values. Example: (0.4, 0.65,
            // 1.0) gives 0.085 + 0.465 + 0.072, about 0.622.
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        public static Color CouleurClaireDEquipe(int equipe)
        {
            Color[] teintes = UI2Clair.TeintesDEquipe();
            // Teams 0 and 1 both map to the first tint, and team numbers past the tint count wrap
            // around to the start.
            int index = Mathf.Max(0, equipe - 1) % teintes.Length;
            return teintes[index];
        }

        /// <summary>
        /// Montrer must run before PoserScoreIntermediaire, which reads Donnee.equipe and
        /// objectifAffiche.
        /// </summary>
        public UI2Stubs.EquipeDeMatch Donnee { get; private set; }
        int objectifAffiche;
        readonly List<GameObject> placesNees = new List<GameObject>();

        // Chaque place gagne 84 px, plus 8 px d'écart entre deux places.
        public static float HauteurClaire(int membres)
        {
            const float corps = 96f;
            const float place = 84f;
            int nombre = Mathf.Max(0, membres);
            // Beyond the members, 12 + 24 + 24 px are added after the body. Example: 2 members
            // give 96 + 168 + 8 + 60 = 332; 0 members give 156.
            return corps + nombre * place + Mathf.Max(0, nombre - 1) * 8f + 12f + 24f + 24f;
        }

        // La rangée de jetons n'a de sens que pour un objectif qui tient sur une rangée.
        // Au-delà, l'objectif et le score font foi.
        public static bool RangeeDeJetonsLisible(int objectif)
        {
            // An objective of 0 or below, or above 20, hides the light token row.
            return objectif > 0 && objectif <= 20;
        }

        public void Montrer(UI2Stubs.EquipeDeMatch equipe, int objectif, string langue)
        {
            Donnee = equipe;
            objectifAffiche = objectif;
            // Light blocks take their tint from the light team palette; other blocks use the
            // chrome color, which also feeds the tokens.
            Color teinte = clair ? CouleurClaireDEquipe(equipe.equipe) : CouleurDeChromeDEquipe(equipe.equipe);
            if (ruban != null)
            {
                ruban.color = clair ? teinte : CouleurDeRubanDEquipe(equipe.equipe);
            }

            if (clair)
            {
                // La sélection et les chips « moi » n'appartiennent qu'à l'équipe résolue.
                bool ligneLocale = UI2Stubs.EstLaLigneLocale(equipe.score);
                if (selection != null)
                {
                    selection.SetActive(ligneLocale);
                }

                if (chipMonEquipe != null)
                {
                    chipMonEquipe.SetActive(ligneLocale);
                }

                if (total != null)
                {
                    total.text = equipe.score.points.ToString(CultureInfo.InvariantCulture);
                }
            }

            if (titre != null)
            {
                titre.text = UI2Strings.Format("ui2_match_equipe", langue, "TEAM {0}", equipe.equipe.ToString());
            }

            if (cadre != null)
            {
                cadre.color = CouleurDeCadreDEquipe(equipe.equipe);
            }

            // The plates are destroyed and rebuilt on every call, so repeated calls do not
            // accumulate members.
            PoserLesPlaces(equipe.membres, langue);
            PoserLesJetons(equipe.score.points, objectif, teinte);
        }

        void PoserLesPlaces(IList<UI2Stubs.MembreDEquipe> membres, string langue)
        {
            ViderLesPlaces();
            if (places == null || membres == null)
            {
                return;
            }

            // When the brick fails to load, the block is left with no plates rather than throwing.
            GameObject brique = UI2Bricks.LoadPour("PlaqueEquipier", UI2VarianteCompacte.EstUneVariante(this));
            if (brique == null)
            {
                return;
            }

            for (int i = 0; i < membres.Count; i++)
            {
                GameObject nee = Instantiate(brique, places, false);
                // Renaming to the brick name drops the "(Clone)" suffix Unity appends on
                // instantiation.
                nee.name = brique.name;
                // The plate is recorded before preparation so Vider can still destroy it if
                // preparation fails.
                placesNees.Add(nee);
                PreparerBriqueNee(nee);
                if (nee.TryGetComponent(out UI2PlaqueEquipier plaque))
                {
                    plaque.Montrer(membres[i], langue);
                }
            }
        }

        void PoserLesJetons(int acquis, int objectif, Color couleur)
        {
            if (rangeeJetons == null)
            {
                return;
            }

            UI2Palette palette = UI2Palette.Current;
            float largeur = rangeeJetons.rect.width;
            if (clair)
            {
                if (!RangeeDeJetonsLisible(objectif))
                {
                    // The row is emptied before being hidden so no stale tokens return when a
                    // later call shows it again.
                    UI2Jetons.Vider(rangeeJetons);
                    rangeeJetons.gameObject.SetActive(false);
                    return;
                }

                rangeeJetons.gameObject.SetActive(true);

                const float diametreClair = 24f;
                float diametreReel = diametreClair;
                if (objectif > 1 && largeur > 1f)
                {
                    // The row width equals d plus (n - 1) pitches, that is d times facteur.
                    // Example: objective 5 in 100 px gives facteur 7.833 and a diameter of about
                    // 12.8, under the 24 px ceiling.
                    float facteur = 1f + JetonRapport * (objectif - 1);
                    diametreReel = Mathf.Min(diametreClair, largeur / facteur);
                }

                // The light variant paints acquired tokens in the primary color, not the team
                // tint, and draws no glow.
                UI2Jetons.Poser(
                    rangeeJetons,
                    acquis,
                    objectif,
                    diametre: diametreReel,
                    pas: diametreReel * JetonRapport,
                    teintePlein: UI2Clair.Primaire,
                    teinteVide: UI2Clair.TeinteBord,
                    piecePlein: jetonPlein,
                    pieceVide: jetonVide,
                    lueur: null,
                    lueurTeinte: default);
                return;
            }

            float diametre = JetonDiametre;
            if (objectif > 1 && largeur > 1f)
            {
                // Example: objective 10 in 600 px gives facteur 16.375, a diameter of about 36.6
                // and a pitch of about 62.6; a row that is wide enough keeps 48.
                float facteur = 1f + JetonRapport * (objectif - 1);
                diametre = Mathf.Min(JetonDiametre, largeur / facteur);
            }

            // The dark variant has no readability bound, so very large objectives just shrink the
            // tokens.
            UI2Jetons.Poser(
                rangeeJetons,
                acquis,
                objectif,
                diametre: diametre,
                pas: diametre * JetonRapport,
                teintePlein: couleur,
                teinteVide: palette.goldHairline,
                piecePlein: jetonPlein,
                pieceVide: jetonVide,
                lueur: jetonLueur,
                lueurTeinte: new Color(couleur.r, couleur.g, couleur.b, LueurDeJetonAlpha));
        }

        // Une acquisition partielle de manche montre sa couleur d'équipe dans la rangée,
        // sans changer l'objectif affiché.
        public void PoserScoreIntermediaire(int points)
        {
            // The objective shown by the last Montrer call is kept; only the acquired count
            // changes.
            PoserLesJetons(points, objectifAffiche, CouleurDeChromeDEquipe(Donnee.equipe));
        }

        public void PoserEnTete(bool enTete)
        {
            if (couronne != null)
            {
                couronne.gameObject.SetActive(enTete);
            }
        }

        public void Vider()
        {
            ViderLesPlaces();
            // Both the plates and the tokens are cleared; the colors and title set by Montrer
            // stay.
            UI2Jetons.Vider(rangeeJetons);
        }

        void ViderLesPlaces()
        {
            for (int i = 0; i < placesNees.Count; i++)
            {
                DetruireBrique(placesNees[i]);
            }

            placesNees.Clear();
        }

        static void DetruireBrique(GameObject brique)
        {
            if (brique == null)
            {
                return;
            }

            // Destroy is deferred to the end of the frame in play mode, while outside play mode
            // only DestroyImmediate is permitted.
            if (Application.isPlaying)
            {
                Destroy(brique);
            }
            else
            {
                DestroyImmediate(brique);
            }
        }

        void PreparerBriqueNee(GameObject nee)
        {
            if (nee == null)
            {
                return;
            }

            try
            {
                UI2Strings.Apply(nee);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_TABTEAM_LIBELLES " + e.GetType().Name, this);
            }
        }
    }
}
