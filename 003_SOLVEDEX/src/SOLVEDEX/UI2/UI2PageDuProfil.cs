/*
 * Builds a three-tab page (profile, achievements, leaderboard) whose panels are stacked in one
 * place. Every visible text, box, emblem and gauge is rebuilt from static data sources whenever
 * Poser runs. Ouvrir wires buttons, tooltips and event subscriptions once, consumes any pending
 * tab or mode request, asks the backend client to reload career and the shown mode's leaderboard,
 * then paints everything. Leaderboard, domain and device change events repaint through Poser or
 * PoserLaRangee. The methods share the active tab, the shown mode index, the list scroll offsets,
 * the pageMontree snapshot and a layout computed once (Mise). When set, the static fields of
 * LeviersDeBanc replace the live network, clock, ranked-availability, loading and claim sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

namespace SOLVEDEX.UI2
{
    // ------------------------------------------------------------------
    // LE PROFIL ET LES SUCCÈS (prefab `UI2PageDuProfil`)
    //
    // Trois onglets sur des panneaux empilés au même endroit : « Profil », « Succès », « Classement ».
    // ---
    public sealed class UI2PageDuProfil : UI2MenuBase, IUI2MarqueDeSelectionLocale, IUI2PiluleDesSoldes,
        UI2RechercheVisible.IUI2PageQuiCedeALaBande, UI2RechercheVisible.IUI2PageQuiPlaceLaBandeAuPc
    {
        /// <summary>
        /// Key under which UI2Menus knows this page; Disponible, OuvrirSur and the static request
        /// flow all look the page up by this name.
        /// </summary>
        public const string CatalogName = "UI2PageDuProfil";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2PageDuProfil";
        public const string Tag = "[BBBUI2] UI2_PAGE_DU_PROFIL";

        /// <summary>
        /// The index into this array is indiceDuMode, and TermesDesModes and ReplisDesModes are
        /// parallel arrays in the same order, so all three must keep the same length. Modes[0] is
        /// the mode the profile's ranked line, CleDuPalierDuJoueur and SurLeClassement treat as the
        /// reference mode.
        /// </summary>
        public static readonly string[] Modes = { "ffa", "duos", "trios" };
        public static readonly string[] TermesDesModes =
        {
            "ui2_v9_mode_ffa", "ui2_v9_mode_duos", "ui2_v9_mode_trios",
        };
        public static readonly string[] ReplisDesModes = { "Free-for-all", "Duos", "Trios" };
        /// <summary>
        /// Indexed by (int)Onglet, so the order must match the enum: Profil, Succes, Classement.
        /// ReplisDesOnglets supplies the English fallback for the same index when UI2Strings has no
        /// translation.
        /// </summary>
        public static readonly string[] TermesDesOnglets =
        {
            "ui2_v9_onglet_profil", "ui2_v9_onglet_succes", "ui2_v9_onglet_classement",
        };
        public static readonly string[] ReplisDesOnglets = { "Profile", "Achievements", "Leaderboard" };

        /// <summary>
        /// The numeric order of this enum is load-bearing. Cabler casts button indices to it,
        /// CablerLesInfobulles casts tooltip indices to it, and panneaux, onglets,
        /// gouttesDesOnglets and premieresRegionsDesOnglets are all indexed by it. ChangerDOnglet
        /// wraps using the count of its values, and PoserLaRangee treats index 1 as the
        /// achievements tab and index 2 as the leaderboard tab when widening labels.
        /// </summary>
        public enum Onglet
        {
            Profil,
            Succes,
            Classement,
        }

        /// <summary>
        /// Static overrides read in place of live sources. A null or default value falls back to
        /// the live source. horsLigne replaces the network state and classeOuvert replaces the
        /// "ranked" capability. chargement forces loading placeholders on every tab and makes the
        /// leaderboard count as unread. refus forces the refusal state. maintenant replaces UtcNow,
        /// messageDuClasse replaces the closed-ranked message, etatDesSucces replaces the
        /// achievements state, and reclamer replaces the claim request.
        /// </summary>
        public static class LeviersDeBanc
        {
            public static bool? horsLigne;
            public static bool? classeOuvert;
            public static bool chargement;
            public static string refus;
            public static Func<DateTime> maintenant;
            public static string messageDuClasse;
            public static UI2EtatDesSucces etatDesSucces;
            public static Func<string, Action<UI2Succes.VerdictDeReclamation>, bool> reclamer;
            /// <summary>
            /// Restores every override to its default. The fields are static, so a value set here
            /// stays in force for every page instance until this runs.
            /// </summary>
            public static void Remettre()
            {
                horsLigne = null; classeOuvert = null; chargement = false; refus = null;
                maintenant = null; messageDuClasse = null; etatDesSucces = null; reclamer = null;
            }
        }

        // --------------------------------------------------------------
        // Les laisses du prefab
        // --------------------------------------------------------------
        [Header("La géographie (au format de la variante)")]
        public bool telephone;
        /// <summary>
        /// Horizontal origin of the layout space: PoserLaBoite subtracts it from each box's xMin
        /// before scaling, so a box at xMin equal to origineX lands at the left edge.
        /// </summary>
        public float origineX;
        /// <summary>
        /// The page area fed to UI2MiseEnPageDuProfil.Calculer. Mise caches the result on first
        /// read, so a later change to this field is not picked up.
        /// </summary>
        public Rect zone;
        /// <summary>
        /// Layout units times echelle give local pixels. Text preferred widths are divided by it to
        /// come back to layout units; for example, a 96 px label at echelle 1.5 counts as 64 units.
        /// </summary>
        public float echelle = 1f;

        [Header("La rangée de page")]
        public UI2ButtonStyle boutonRetour;
        public UnityEngine.UI.Image emblemeDOnglet;
        /// <summary>
        /// One button per tab, indexed by Onglet; motsDesOnglets and gouttesDesOnglets follow the
        /// same indices, and any of the three may be shorter, in which case the missing tabs are
        /// skipped.
        /// </summary>
        public UI2ButtonStyle[] onglets = new UI2ButtonStyle[0];
        public TextMeshProUGUI[] motsDesOnglets = new TextMeshProUGUI[0];
        public RectTransform[] gouttesDesOnglets = new RectTransform[0];
        public TextMeshProUGUI toucheAvant;
        public TextMeshProUGUI toucheApres;
        public TextMeshProUGUI toucheRetour;

        [Header("Les onglets (des états)")]
        public CanvasGroup[] panneaux = new CanvasGroup[0];
        public TMP_FontAsset policeActive;
        public TMP_FontAsset policeInactive;

        [Header("Le téléphone : la pilule des soldes de l'en-tête des sections")]
        public TextMeshProUGUI soldePieces, soldeCredits, soldeJetons;

        public CanvasGroup groupeDeLaCreature;
        public UI2CreatureStage creature;

        [Header("L'infobulle et le focus")]
        public UI2Tooltip infobulle;
        public UI2AnneauDeFocus anneauDeFocus;

        [Header("Le graphe des régions (§ 3) : R1 → bas → la première région de l'onglet actif")]
        public UI2RegionDeFocus regionDeLaRangee;
        public UI2RegionDeFocus regionDesModes;
        /// <summary>
        /// Indexed by Onglet: the region focus goes down to from the tab row, and where focus moves
        /// when a tab change leaves it stranded in the old panel.
        /// </summary>
        public UI2RegionDeFocus[] premieresRegionsDesOnglets = new UI2RegionDeFocus[0];

        /// <summary>
        /// Sprites stored in the order of UI2LeaderboardRow.ClesDePalierServeur; PoserLEmbleme
        /// hands both sets to UI2PaliersDuClasse.Sprite with a reference size so it can pick
        /// between them.
        /// </summary>
        [Header("Les sprites (cuits, posés par l'assembleur ; ordre de `UI2LeaderboardRow.ClesDePalierServeur`)")]
        public Sprite[] emblemesGrands = new Sprite[0];
        public Sprite[] emblemesPetits = new Sprite[0];

        [Header("Onglet Classement · les modes")]
        public UI2ButtonStyle[] boutonsDesModes = new UI2ButtonStyle[0];
        public TextMeshProUGUI[] motsDesModes = new TextMeshProUGUI[0];
        /// <summary>
        /// One dot per required placement match. PoserLeHeros enables only the first
        /// placementRequis dots and colours them by matches played.
        /// </summary>
        public UnityEngine.UI.Image[] pointsDePlacement = new UnityEngine.UI.Image[0];
        public RectTransform piluleDuMode;

        [Header("Onglet Classement · le bandeau du téléphone (A0 bis, AUD-16)")]
        public UI2ButtonStyle bandeDuHeros;
        public UnityEngine.UI.Image emblemeDeLaBande;
        public TextMeshProUGUI texteDeLaBande;
        public RectTransform chevronDeLaBande;
        public float retraitDuTexteDeLaBande;
        public CanvasGroup feuilleDuHeros;
        public UI2ButtonStyle voileDuHeros;
        /// <summary>
        /// Whether the phone's hero sheet is unfolded. It is not serialized, so it starts folded;
        /// ChoisirLeMode folds it again on every mode change.
        /// </summary>
        [NonSerialized]
        private bool herosDeplie;

        [Header("Onglet Classement · le héros")]
        public CanvasGroup groupeDuHeros;
        public UnityEngine.UI.Image emblemeDuHeros;
        public TextMeshProUGUI nomDuPalier;
        public TextMeshProUGUI pointsDuHeros;
        public TextMeshProUGUI versLeSuivant;
        public TextMeshProUGUI meilleure;
        public TextMeshProUGUI messageDuHeros;
        public RectTransform jaugeDuHeros;
        public CanvasGroup groupeDeLaJaugeDuHeros;

        public bool HerosDeplie { get { return herosDeplie; } }

        [Header("Onglet Classement · l'échelle")]
        public CanvasGroup groupeDeLEchelle;
        public UnityEngine.UI.Image[] emblemesDeLEchelle = new UnityEngine.UI.Image[0];
        public TextMeshProUGUI[] nomsDeLEchelle = new TextMeshProUGUI[0];
        public TextMeshProUGUI[] seuilsDeLEchelle = new TextMeshProUGUI[0];
        public RectTransform remplissageDuRail;
        public RectTransform disqueDuCourant;
        public RectTransform bulleToi;
        public RectTransform pointeDeLaBulle;
        public TextMeshProUGUI bulleToiTexte;

        [Header("Onglet Classement · le top")]
        public CanvasGroup groupeDuTop;
        public TextMeshProUGUI titreDuTop;
        public TextMeshProUGUI totalDuTop;
        public TextMeshProUGUI[] capitalesDuTop = new TextMeshProUGUI[0];
        public UI2RangeeDuClassement[] rangeesDuTop = new UI2RangeeDuClassement[0];
        public TextMeshProUGUI pointsDeSuite;
        public UI2RangeeDuClassement taRangee;

        [Header("Onglet Classement · la saison")]
        public CanvasGroup groupeDeLaSaison, groupeDeLaFin, carteDeRecompense, groupeDesRegles, carteDeSaisonClose;
        public TextMeshProUGUI titreDeLaSaison;
        public TextMeshProUGUI finDeLaSaison;
        public TextMeshProUGUI recompenseLibelle;
        public TextMeshProUGUI recompenseMontant;
        public TextMeshProUGUI recompenseCompte;
        public RectTransform jaugeDeRecompense;
        public TextMeshProUGUI[] regles = new TextMeshProUGUI[0];
        public UI2ButtonStyle enSavoirPlus;
        public TextMeshProUGUI enSavoirPlusMot;
        public TextMeshProUGUI saisonCloseTitre;
        public TextMeshProUGUI saisonCloseRang;
        public TextMeshProUGUI saisonClosePosition;
        public UnityEngine.UI.Image emblemeDeSaisonClose;

        [Header("Onglet Classement · les formes pâles")]
        public CanvasGroup formesDuClassement;

        [Header("Onglet Profil")]
        public UI2CartePlaque plaque;
        public TextMeshProUGUI niveau;
        public RectTransform jaugeDuNiveau;
        public UI2ButtonStyle personnaliser;
        public TextMeshProUGUI personnaliserMot;
        public TextMeshProUGUI titreStatistiques;
        public TextMeshProUGUI titreChacunPourSoi;
        public TextMeshProUGUI titreEscouades;
        public TextMeshProUGUI[] nombresFfa = new TextMeshProUGUI[0];
        public TextMeshProUGUI[] libellesFfa = new TextMeshProUGUI[0];
        public TextMeshProUGUI[] nombresEscouades = new TextMeshProUGUI[0];
        public TextMeshProUGUI[] libellesEscouades = new TextMeshProUGUI[0];
        public UnityEngine.UI.Image emblemeDeLaLigne;
        public TextMeshProUGUI ligneClasse;
        public TextMeshProUGUI ligneClasseValeur;
        public UI2ButtonStyle lienClassement;
        public TextMeshProUGUI lienClassementMot;
        public TextMeshProUGUI titreHistorique;
        public TextMeshProUGUI sousTitreHistorique;
        public TextMeshProUGUI[] capitalesHistorique = new TextMeshProUGUI[0];
        public UI2LigneDHistorique9[] lignesDHistorique = new UI2LigneDHistorique9[0];
        public TextMeshProUGUI historiqueVide;
        public CanvasGroup formesDuProfil;
        public CanvasGroup contenuDuProfil;

        /// <summary>L'état que le classement prend — le premier qui vaut gagne, hors ligne d'abord.</summary>
        public enum EtatDuClassement
        {
            /// <summary>
            /// Listed in priority order: PoserLeClassement checks the conditions from top to bottom
            /// in its own order and keeps the first that matches, with offline-without-cache tested
            /// before everything else.
            /// </summary>
            Servi,
            Chargement,
            HorsLigneSansCache,
            Ferme,
            Refus,
            HorsSaison,
            Placement,
            SansRang,
        }

        /// <summary>
        /// Written only by PoserLeClassement. PoserLaBande reads it, so the strip must be painted
        /// after the state is chosen, which PoserLeClassement does by calling it last.
        /// </summary>
        public EtatDuClassement EtatClassement { get; private set; }
        /// <summary>
        /// Index of the first leaderboard line shown in the top list. It is clamped so the last
        /// window is full, and ChoisirLeMode resets it to 0.
        /// </summary>
        private int debutDuTop;
        /// <summary>
        /// The page read by the last PoserLeClassement, or null when nothing was read or loading
        /// was forced. Top painting, top scrolling, tier tooltips and list-border updates read this
        /// snapshot rather than reading the cache again.
        /// </summary>
        private UI2ClassementParMode.Page pageMontree;

        public int DebutDuTop { get { return debutDuTop; } }
        /// <summary>
        /// Counts the row components in the array, including null slots, not the rows the layout
        /// can show (see RangeesVisibles).
        /// </summary>
        public int RangeesNees { get { return rangeesDuTop.Length; } }

        private void CablerLeClassement()
        {
            // Copying m into indice gives each closure its own value; capturing the loop variable
            // itself would make every mode button use the final value.
            for (int m = 0; m < boutonsDesModes.Length; m++)
            {
                int indice = m;
                Lier(Bouton(boutonsDesModes[m]), () => ChoisirLeMode(indice));
            }
            for (int r = 0; r < rangeesDuTop.Length; r++)
            {
                // Each row button captures its row component and reads Entree and EstMoi at click
                // time, so a click follows whatever entry the row shows after scrolling.
                UI2RangeeDuClassement ligne = rangeesDuTop[r];
                if (ligne != null)
                {
                    Lier(Bouton(ligne.bouton), () => OuvrirLaCartePublique(ligne.Entree, ligne.EstMoi));
                }
            }
            // The strip button toggles the sheet; the veil behind the sheet only folds it.
            Lier(Bouton(bandeDuHeros), () => DeplierLeHeros(!herosDeplie));
            Lier(Bouton(voileDuHeros), () => DeplierLeHeros(false));
        }

        public void DeplierLeHeros(bool voulu)
        {
            // Without a strip button nothing changes, not even the flag. Only the strip is
            // repainted, not the rest of the leaderboard.
            if (bandeDuHeros == null) return;
            herosDeplie = voulu;
            PoserLaBande(UI2Strings.CurrentLanguageCode());
        }

        /// <summary>Le bandeau du téléphone : l'emblème du palier en tête et la ligne du héros.</summary>
        private void PoserLaBande(string langue)
        {
            // Paints the compact strip: the sheet and veil follow herosDeplie, the chevron turns
            // 180° when unfolded, and the line shows either the hero's state message or the tier
            // name, points and progress joined by separators.
            if (bandeDuHeros == null) return;
            Montrer(feuilleDuHeros, herosDeplie);
            if (voileDuHeros != null && voileDuHeros.gameObject.activeSelf != herosDeplie)
            {
                voileDuHeros.gameObject.SetActive(herosDeplie);
            }
            if (chevronDeLaBande != null)
            {
                chevronDeLaBande.localRotation = Quaternion.Euler(0f, 0f, herosDeplie ? 180f : 0f);
            }

            UI2ClassementParMode.Page page;
            // Reads the shown mode's cached page directly, independent of pageMontree. The tier
            // key stays null when there is no page or no entry for the player.
            string cle = UI2ClassementParMode.Lire(ModeMontre, out page) && page.moi != null ? page.moi.TierKey : null;
            int indice = UI2PaliersDuClasse.Indice(cle);
            // Reuses the message PoserLeHeros has just written. Any non-empty state message
            // replaces the tier summary, so PoserLeHeros must run first.
            string annonce = messageDuHeros != null ? messageDuHeros.text : string.Empty;
            bool avecLeMessage = !string.IsNullOrEmpty(annonce);
            bool ferme = EtatClassement == EtatDuClassement.Ferme;
            // The emblem appears only with no message, a tier known to UI2PaliersDuClasse, and a
            // state other than loading.
            bool montreCle = !avecLeMessage && indice >= 0 && EtatClassement != EtatDuClassement.Chargement;

            // A null key leaves the image without a sprite; with ranked closed, the emblem is
            // drawn in the grey tint.
            PoserLEmbleme(emblemeDeLaBande, montreCle ? cle : null, UI2Clair.Profil9.Telephone.emblemeDeBande, ferme);

            if (texteDeLaBande != null)
            {
                Vector4 marge = texteDeLaBande.margin;
                // When the emblem shows, the text is pushed right by retraitDuTexteDeLaBande to
                // clear it. The margin is only written when it differs, so repeated paints do not
                // touch the text mesh.
                float retrait = montreCle ? retraitDuTexteDeLaBande : 0f;
                if (!Mathf.Approximately(marge.x, retrait))
                {
                    texteDeLaBande.margin = new Vector4(retrait, marge.y, marge.z, marge.w);
                }
            }
            string ligne;
            if (avecLeMessage)
            {
                ligne = annonce;
            }
            else
            {
                var morceaux = new List<string>(3);
                // A tier counts as served only when it is known and the state is neither placement
                // nor off-season. In those two states the strip takes the hero's own text instead.
                bool palierServi = indice >= 0 && EtatClassement != EtatDuClassement.Placement
                                                && EtatClassement != EtatDuClassement.HorsSaison;
                // Falls back to whatever PoserLeHeros put in nomDuPalier, such as the off-season
                // word or the "Placement · 2 / 5" line.
                string nom = palierServi ? UI2PaliersDuClasse.Nom(cle, langue)
                          : nomDuPalier != null ? nomDuPalier.text : string.Empty;
                if (!string.IsNullOrEmpty(nom))
                {
                    // A served tier name is wrapped in a TextMeshPro colour tag with the tier's
                    // ink, or the soft ink when ranked is closed.
                    morceaux.Add(palierServi
                        ? "<color=#" + ColorUtility.ToHtmlStringRGB(ferme
                              ? UI2Clair.EncreDouce : UI2PaliersDuClasse.Encre(cle)) + ">" + nom + "</color>"
                        : nom);
                }
                // Empty fields are skipped, so separators never double up.
                foreach (TextMeshProUGUI champ in new[] { pointsDuHeros, versLeSuivant })
                {
                    if (champ != null && !string.IsNullOrEmpty(champ.text)) morceaux.Add(champ.text);
                }
                // For example, parts "A", "B" and "C" join as "A · B · C", and a lone name stays
                // as it is.
                ligne = string.Join(" · ", morceaux.ToArray());
            }
            Ecrire(texteDeLaBande, ligne);
        }

        public void ChoisirLeMode(int indice)
        {
            // Out-of-range input is clamped rather than rejected; for example, 5 becomes 2 and -1
            // becomes 0.
            indice = Mathf.Clamp(indice, 0, Modes.Length - 1);
            // Choosing the shown mode again does nothing, which keeps the top scroll position and
            // the sheet state.
            if (indice == indiceDuMode) return;
            indiceDuMode = indice;
            debutDuTop = 0;
            herosDeplie = false;
            // Clearing the failure flag lets PoserLeClassement leave the Refus state for this mode
            // while the reload is pending.
            UI2ClassementParMode.OublierLEchec(ModeMontre);
            // A reload is requested only when the cache is not fresh, a client exists and the page
            // is not offline.
            if (!UI2ClassementParMode.Frais(ModeMontre))
            {
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client != null && !HorsLigne) client.RelireLeClassement(ModeMontre);
            }
            // The pill's box is captured before repainting, because PoserLesModes moves it
            // straight to the new mode's box and the tween needs the old values as its start.
            Vector2 positionAvant = piluleDuMode != null ? piluleDuMode.anchoredPosition : Vector2.zero;
            Vector2 tailleAvant = piluleDuMode != null ? piluleDuMode.sizeDelta : Vector2.zero;
            PoserLeClassement(UI2Strings.CurrentLanguageCode());
            PoserLesModes(UI2Strings.CurrentLanguageCode());
            // Without animation, the instant layout from the two paints above is final.
            if (!UI2Mouvement.Anime) return;

            // DureeClaire may shorten or zero the duration; every tween below also checks duree >
            // 0.
            float duree = UI2Motion.DureeClaire(0.16f);
            if (piluleDuMode != null && duree > 0f && UI2Motion.DeplacementClair(1f) > 0f)
            {
                // La pilule glisse de l'ancien mode vers le nouveau.
                Vector2 position = piluleDuMode.anchoredPosition;
                Vector2 taille = piluleDuMode.sizeDelta;
                // The pill is put back at the old box, then position and size tween to the new box
                // (read just above) over the same duration.
                piluleDuMode.anchoredPosition = positionAvant;
                piluleDuMode.sizeDelta = tailleAvant;
                UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOAnchorPos(piluleDuMode, position, duree), DG.Tweening.Ease.OutQuad), gameObject);
                UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOSizeDelta(piluleDuMode, taille, duree), DG.Tweening.Ease.OutQuad), gameObject);
            }
            // Only groups already visible fade back in from 0 to their current alpha; hidden
            // groups stay hidden.
            foreach (CanvasGroup groupe in new[] { groupeDuHeros, groupeDuTop, groupeDeLaSaison })
            {
                if (groupe != null && duree > 0f && groupe.alpha > 0f)
                {
                    float alpha = groupe.alpha;
                    groupe.alpha = 0f;
                    UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOFade(groupe, alpha, duree), DG.Tweening.Ease.OutQuad), gameObject);
                }
            }
        }

        private void PoserLesModes(string langue)
        {
            // With no labels, the mode buttons and pill are left as they are.
            if (motsDesModes.Length == 0) return;
            // A slot without a label keeps width 0 and is still passed to the layout.
            float[] largeurs = new float[Modes.Length];
            for (int m = 0; m < Modes.Length && m < motsDesModes.Length; m++)
            {
                TextMeshProUGUI mot = motsDesModes[m];
                Ecrire(mot, UI2Strings.Resolve(TermesDesModes[m], langue, ReplisDesModes[m]));
                if (mot != null)
                {
                    // The selected mode's label takes the accent colour, the others take the
                    // default ink.
                    mot.color = m == indiceDuMode ? UI2Clair.EcrinHybride.Accent : UI2Clair.Encre;
                    // Width in layout units, rounded up so text is never clipped by a fractional
                    // box.
                    largeurs[m] = Mathf.Ceil(mot.GetPreferredValues(mot.text).x / echelle);
                }
            }
            // The layout returns one box per width. Buttons and the pill take boxes by index, and
            // the pill is placed only when the selected index has a box.
            Rect[] boites = UI2MiseEnPageDuProfil.PoserLesModes(largeurs, telephone);
            for (int m = 0; m < boites.Length && m < boutonsDesModes.Length; m++)
            {
                if (boutonsDesModes[m] != null) PoserLaBoite(boutonsDesModes[m].transform as RectTransform, boites[m]);
            }
            if (piluleDuMode != null && indiceDuMode < boites.Length)
            {
                PoserLaBoite(piluleDuMode, boites[indiceDuMode]);
            }
        }

        private void PoserLeClassement(string langue)
        {
            UI2ClassementParMode.Page page;
            // A forced loading state treats the page as unread even if the cache holds one.
            bool lu = UI2ClassementParMode.Lire(ModeMontre, out page) && !LeviersDeBanc.chargement;
            // Other methods work from this snapshot, so a forced loading state also blanks the top
            // list and tier tooltips.
            pageMontree = lu ? page : null;
            bool ouvert = ClasseOuvert;
            UI2BackendLeaderboardEntry moi = lu ? page.moi : null;
            string cle = moi != null ? moi.TierKey : null;
            int indice = UI2PaliersDuClasse.Indice(cle);
            // Placement applies only while matches remain and the player has no known tier; once a
            // tier is known, placementRestant is ignored.
            bool placement = lu && page.placementRestant > 0 && indice < 0;
            UI2SaisonClassee.Donnees saison = lu ? page.saison : default(UI2SaisonClassee.Donnees);
            // Off-season needs the season block to have been served and to report no current
            // season; an unserved season block never means off-season.
            bool horsSaison = lu && page.saisonServie && !saison.aUneSaisonCourante;

            EtatDuClassement etat;
            // The first match wins. For example, offline with no cached page gives
            // HorsLigneSansCache even when ranked is closed. A read page with ranked open, 3
            // placement matches left and no tier gives Placement. The Refus state is reached with
            // an override reason, or with no page and a recorded failure for this mode.
            if (!lu && HorsLigne) etat = EtatDuClassement.HorsLigneSansCache;
            else if (!ouvert) etat = EtatDuClassement.Ferme;
            else if (!string.IsNullOrEmpty(LeviersDeBanc.refus) || (!lu && UI2ClassementParMode.AEchoue(ModeMontre)))
                etat = EtatDuClassement.Refus;
            else if (!lu) etat = EtatDuClassement.Chargement;
            else if (horsSaison) etat = EtatDuClassement.HorsSaison;
            else if (placement) etat = EtatDuClassement.Placement;
            else if (indice < 0) etat = EtatDuClassement.SansRang;
            else etat = EtatDuClassement.Servi;
            EtatClassement = etat;
            // The pale placeholder shapes show only while loading.
            Montrer(formesDuClassement, etat == EtatDuClassement.Chargement);

            // PoserLeHeros runs before PoserLaBande because the strip reads the message and tier
            // text the hero writes.
            PoserLeHeros(langue, etat, page, moi, cle, indice);

            // L'échelle et le top ne se montrent que sur un classement lu et ouvert.
            bool plateau = lu && ouvert && etat != EtatDuClassement.Refus;
            // The ladder and top also stay hidden in the Refus state, even when a page was read.
            // When they are shown, page is non-null, which PoserLEchelle and PoserLeTop rely on.
            Montrer(groupeDeLEchelle, plateau);
            Montrer(groupeDuTop, plateau);
            if (plateau)
            {
                PoserLEchelle(langue, page, moi, cle, indice, placement);
                PoserLeTop(langue, page);
            }
            // With no page, saison is the default struct, so PoserLaSaison sees no current or
            // previous season.
            PoserLaSaison(langue, etat, lu, ouvert, saison);
            PoserLaBande(langue);
        }

        /// <summary>Le haut de l'onglet : le message d'état, ou le palier, les points, la progression et la meilleure cote.</summary>
        private void PoserLeHeros(string langue, EtatDuClassement etat, UI2ClassementParMode.Page page,
            UI2BackendLeaderboardEntry moi, string cle, int indice)
        {
            // Only the offline, closed and refusal states produce a message. Closed with a known
            // tier produces none, so the tier name still shows, greyed.
            string annonce = string.Empty;
            switch (etat)
            {
                case EtatDuClassement.HorsLigneSansCache:
                    annonce = UI2Strings.Resolve("ui2_v9_classement_hors_ligne", langue, "Leaderboard unavailable offline");
                    break;
                case EtatDuClassement.Ferme:
                    if (indice < 0)
                    {
                        // The override text wins, then the "ranked" mode message, then the generic
                        // "opens soon" string when both are empty.
                        string mot = LeviersDeBanc.messageDuClasse ?? UI2ModesDeJeu.Message("ranked");
                        annonce = !string.IsNullOrEmpty(mot) ? mot
                            : UI2Strings.Resolve("ui2_v9_classe_bientot", langue, "Ranked opens soon");
                    }
                    break;
                case EtatDuClassement.Refus:
                    // An override reason is turned into text by the matchmaking reason mapper; a
                    // real fetch failure gets the generic unavailable line.
                    annonce = !string.IsNullOrEmpty(LeviersDeBanc.refus)
                        ? UI2Matchmaking.TexteDeLaRaison(LeviersDeBanc.refus)
                        : UI2Strings.Resolve("ui2_v9_classement_indisponible", langue,
                            "Leaderboard unavailable · try again in a moment");
                    break;
            }
            string message = annonce;
            bool avecLeMessage = message.Length > 0;
            Ecrire(messageDuHeros, message);
            // The hero's fields are filled only with no message and outside loading and
            // offline-without-cache. While loading, the group stays visible with its fields
            // blanked.
            bool montreHeros = !avecLeMessage && etat != EtatDuClassement.Chargement
                && etat != EtatDuClassement.HorsLigneSansCache;
            Montrer(groupeDuHeros, montreHeros || etat == EtatDuClassement.Chargement);

            // Le classement fermé dessine l'emblème en gris.
            bool ferme = etat == EtatDuClassement.Ferme;
            // The hero emblem needs both the hero fields shown and a known tier; a closed page
            // shows it in grey.
            PoserLEmbleme(emblemeDuHeros, montreHeros && indice >= 0 ? cle : null,
                UI2Clair.Profil9.Pc.tailleEmblemeHeros, ferme);

            // Blanks every field, hides the gauge and disables all placement dots so stale values
            // from another mode cannot remain.
            if (!montreHeros)
            {
                Ecrire(nomDuPalier, string.Empty);
                Ecrire(pointsDuHeros, string.Empty);
                Ecrire(versLeSuivant, string.Empty);
                Ecrire(meilleure, string.Empty);
                Montrer(groupeDeLaJaugeDuHeros, false);
                foreach (UnityEngine.UI.Image point in pointsDePlacement)
                {
                    if (point != null) point.enabled = false;
                }
                return;
            }

            // Without an entry for the player the rating is 0, which gives "0 points" on an open
            // page.
            int rayon = moi != null ? moi.RatingPoints : 0;
            string corps = string.Empty;
            string numero = string.Empty;
            string progression = string.Empty;
            string meilleureCote = string.Empty;
            float avancee = 0f;
            bool montreJauge = false;
            if (etat == EtatDuClassement.HorsSaison)
            {
                corps = UI2Strings.Resolve("ui2_v9_hors_saison", langue, "Off-season");
            }
            else if (etat == EtatDuClassement.Placement)
            {
                // Played is required minus remaining, floored at 0. For example, 5 required and 3
                // remaining shows "Placement · 2 / 5".
                int joueUn = Mathf.Max(0, page.placementRequis - page.placementRestant);
                corps = UI2Strings.Format("ui2_v9_placement", langue, "Placement · {0} / {1}",
                    Nombre(joueUn), Nombre(page.placementRequis));
            }
            else if (!ferme)
            {
                // Points are shown only on an open page outside the off-season and placement
                // states.
                numero = UI2Strings.Format("ui2_v9_points", langue, "{0} points", Nombre(rayon));
                if (indice >= 0)
                {
                    corps = UI2PaliersDuClasse.Nom(cle, langue).ToUpper(Culture(langue));
                    // The tier start comes from UI2PaliersDuClasse.Seuil, given the threshold the
                    // server sent for the current tier.
                    int debut = UI2PaliersDuClasse.Seuil(cle, page.seuilDuPalierServi);
                    // The next tier is the server's palierSuivant when present, otherwise the next
                    // key in ClesDePalierServeur order, or null at the last tier.
                    string suivant = !string.IsNullOrEmpty(page.palierSuivant) ? page.palierSuivant
                          : indice + 1 < UI2LeaderboardRow.ClesDePalierServeur.Length
                              ? UI2LeaderboardRow.ClesDePalierServeur[indice + 1] : null;
                    // -1 marks "no next tier", which fails the test below and hides the gauge.
                    int plafond = suivant != null
                        ? UI2PaliersDuClasse.Seuil(suivant, page.seuilDuPalierSuivantServi) : -1;
                    // The gauge and the "to go" line need a ceiling above a non-negative start.
                    // For example, start 1000, ceiling 1500 and rating 1240 give avancee 0.48 and
                    // "260" in bold; a rating above the ceiling shows 0 to go.
                    if (plafond > debut && debut >= 0)
                    {
                        avancee = (float)(rayon - debut) / (plafond - debut);
                        montreJauge = true;
                        progression = UI2Strings.Format("ui2_v9_vers_suivant", langue, "{0} at {1} · {2} to go",
                            UI2PaliersDuClasse.Nom(suivant, langue), Nombre(plafond), "<b>"
                            + Nombre(Mathf.Max(0, plafond - rayon)) + "</b>");
                    }
                }
                // The season best appears only when the season block was served, a season is
                // running and its best rating is positive.
                if (page.saisonServie && page.saison.aUneSaisonCourante && page.saison.coteMaximale > 0)
                {
                    meilleureCote = UI2Strings.Format("ui2_v9_meilleure", langue, "Season best: {0}",
                        Nombre(page.saison.coteMaximale));
                }
            }
            else
            {
                // Closed with a tier: only the upper-cased tier name, without points, progress or
                // best rating.
                corps = UI2PaliersDuClasse.Nom(cle, langue).ToUpper(Culture(langue));
            }

            Ecrire(nomDuPalier, corps);
            if (nomDuPalier != null)
            {
                // Tier ink only for a served tier on an open page; the soft ink when closed; the
                // default ink otherwise, as for off-season and placement.
                nomDuPalier.color = indice >= 0 && !ferme && etat != EtatDuClassement.Placement
                                    && etat != EtatDuClassement.HorsSaison ? UI2PaliersDuClasse.Encre(cle)
                    : ferme ? UI2Clair.EncreDouce : UI2Clair.Encre;
            }
            Ecrire(pointsDuHeros, numero);
            Ecrire(versLeSuivant, progression);
            Ecrire(meilleure, meilleureCote);
            Montrer(groupeDeLaJaugeDuHeros, montreJauge);
            // The fill is still set when hidden, with 0 when no progress was computed, so a later
            // show starts from a consistent value.
            PoserLaJauge(jaugeDuHeros, avancee);
            var imageDeLaJauge = jaugeDuHeros != null ? jaugeDuHeros.GetComponent<UnityEngine.UI.Image>() : null;
            // The fill image takes the tier's ink only for a known tier; otherwise it keeps its
            // previous colour.
            if (imageDeLaJauge != null && indice >= 0) imageDeLaJauge.color = UI2PaliersDuClasse.Encre(cle);

            // Les points de placement : pleins pour les parties jouées.
            int entames = etat == EtatDuClassement.Placement
                ? Mathf.Max(0, page.placementRequis - page.placementRestant) : -1;
            // entames is -1 outside placement, which disables every dot. For example, with 5
            // required and 3 remaining, entames is 2: dots 0–1 take the accent, dots 2–4 the track
            // colour, and dots from index 5 up are disabled.
            for (int i = 0; i < pointsDePlacement.Length; i++)
            {
                UnityEngine.UI.Image point = pointsDePlacement[i];
                if (point == null) continue;
                bool encoreDesPoints = entames >= 0 && i < Mathf.Max(page.placementRequis, 0);
                point.enabled = encoreDesPoints;
                point.color = i < entames ? UI2Clair.EcrinHybride.Accent : UI2Clair.Profil9.PisteDeJauge;
            }
        }

        /// <summary>L'échelle des paliers sur le rail commun, le disque du palier courant et la bulle du joueur.</summary>
        private void PoserLEchelle(string langue, UI2ClassementParMode.Page page, UI2BackendLeaderboardEntry moi,
            string cle, int indice, bool placement)
        {
            // Slot i of the emblems, names and thresholds always stands for
            // ClesDePalierServeur[i]. The loop stops at the shorter of the two arrays.
            string[] cles = UI2LeaderboardRow.ClesDePalierServeur;
            UI2MiseEnPageDuProfil.Page mise = Mise;
            for (int i = 0; i < emblemesDeLEchelle.Length && i < cles.Length; i++)
            {
                PoserLEmbleme(emblemesDeLEchelle[i], cles[i], UI2Clair.Profil9.Pc.tailleEchelle, false);
                // Only the current tier and the server's next tier receive a served threshold;
                // every other slot passes -1 to Seuil.
                int seuil = i == indice ? page.seuilDuPalierServi
                          : string.Equals(cles[i], page.palierSuivant, StringComparison.Ordinal)
                              ? page.seuilDuPalierSuivantServi : -1;
                if (i < nomsDeLEchelle.Length)
                {
                    Ecrire(nomsDeLEchelle[i], UI2PaliersDuClasse.Nom(cles[i], langue));
                    if (nomsDeLEchelle[i] != null)
                    {
                        // Only the current tier's name takes its ink.
                        nomsDeLEchelle[i].color = i == indice ? UI2PaliersDuClasse.Encre(cles[i]) : UI2Clair.Encre;
                    }
                }
                if (i < seuilsDeLEchelle.Length)
                {
                    Ecrire(seuilsDeLEchelle[i], Nombre(UI2PaliersDuClasse.Seuil(cles[i], seuil)));
                }
            }

            int rayon = moi != null ? moi.RatingPoints : 0;
            float avancee = 0f;
            // Progress within the tier is measured toward the next key in array order, even if the
            // server named a different next tier; at the last tier or without a tier it stays 0.
            if (indice >= 0 && indice + 1 < cles.Length)
            {
                int debut = UI2PaliersDuClasse.Seuil(cles[indice], page.seuilDuPalierServi);
                int fin = UI2PaliersDuClasse.Seuil(cles[indice + 1], page.seuilDuPalierSuivantServi);
                // For example, start 1000, end 1500 and rating 1240 give 0.48; a degenerate range
                // where end ≤ start gives 0.
                avancee = fin > debut ? (float)(rayon - debut) / (fin - debut) : 0f;
            }
            // The layout turns tier index plus fraction into an x on the rail. The fill then
            // covers (x − rail.xMin) / rail.width; for example, rail xMin 100, width 400 and x 300
            // fill half.
            float position = UI2MiseEnPageDuProfil.PositionSurLEchelle(mise, indice, avancee);
            Rect rail = mise.railEchelle;
            PoserLaJauge(remplissageDuRail, rail.width > 0f ? (position - rail.xMin) / rail.width : 0f);
            var imageDuRail = remplissageDuRail != null ? remplissageDuRail.GetComponent<UnityEngine.UI.Image>() : null;
            if (imageDuRail != null)
            {
                // A known tier tints the rail fill with its ink; otherwise the fill takes the
                // track colour.
                imageDuRail.color = indice >= 0 ? UI2PaliersDuClasse.Encre(cle) : UI2Clair.Profil9.PisteDeJauge;
            }
            // The current-tier disk is placed only when the layout has a box for that tier index.
            bool courantPose = indice >= 0 && mise.paliers != null && indice < mise.paliers.Length;
            if (disqueDuCourant != null)
            {
                var imageDuDisque = disqueDuCourant.GetComponent<UnityEngine.UI.Image>();
                Rect disque = courantPose ? UI2MiseEnPageDuProfil.DisqueCourant(mise.paliers[indice], telephone)
                    : Rect.zero;
                // A zero-width disk disables the image instead of moving the transform, so the
                // last placed box is kept but not drawn.
                if (imageDuDisque != null) imageDuDisque.enabled = disque.width > 0f;
                if (disque.width > 0f) PoserLaBoite(disqueDuCourant, disque);
            }

            // The "you" bubble needs an entry for the player and is hidden during placement.
            bool montreBulle = moi != null && !placement;
            Montrer(bulleToi != null ? bulleToi.GetComponent<CanvasGroup>() : null, montreBulle);
            if (montreBulle && bulleToiTexte != null)
            {
                // A player inside the top shows their position; otherwise they show their points.
                string phrase = page.MoiDansLeTop
                    ? UI2Strings.Format("ui2_v9_toi_position", langue, "You · #{0}", Nombre(moi.Position))
                    : UI2Strings.Format("ui2_v9_toi_points", langue, "You · {0}", Nombre(rayon));
                Ecrire(bulleToiTexte, phrase);
                // La bulle à la largeur de son texte.
                float largeur = Mathf.Ceil(bulleToiTexte.GetPreferredValues(phrase).x / echelle + 32f);
                // The bubble is sized to its text plus 32 units of padding and aims at the current
                // tier's disk centre, or at the rail position when no disk is placed.
                float centre = courantPose ? mise.paliers[indice].center.x : position;
                // BulleToi returns the final box, which may be centred elsewhere than the aim.
                Rect bulle = UI2MiseEnPageDuProfil.BulleToi(mise, centre, largeur, telephone);
                PoserLaBoite(bulleToi, bulle);
                if (pointeDeLaBulle != null)
                {
                    // La pointe suit le centre visé, le décalage de la bulle absorbé par la pointe.
                    Vector2 recalage = new Vector2((centre - bulle.center.x) * echelle, 0f);
                    // The pointer is shifted by (aim − bubble centre) × echelle so it still points
                    // at the aim. For example, an aim of 300, a bubble centred at 320 and echelle
                    // 1.5 give −30 px. Changes under 0.1 px are not written.
                    if ((pointeDeLaBulle.anchoredPosition - recalage).sqrMagnitude > 0.01f)
                    {
                        pointeDeLaBulle.anchoredPosition = recalage;
                    }
                }
            }
        }

        /// <summary>Le titre du top se lit « TOP 100 · mode ».</summary>
        private void PoserLeTop(string langue, UI2ClassementParMode.Page page)
        {
            // The title is "TOP 100" followed by the shown mode's name in the soft ink, through a
            // colour tag.
            Ecrire(titreDuTop, UI2Strings.Resolve("ui2_v9_top100", langue, "TOP 100") + "  <color=#"
                + ColorUtility.ToHtmlStringRGB(UI2Clair.EncreDouce) + ">"
                + UI2Strings.Resolve(TermesDesModes[indiceDuMode], langue, ReplisDesModes[indiceDuMode]) + "</color>");
            Ecrire(totalDuTop, UI2Strings.Format("ui2_v9_classes", langue, "{0} ranked players", Nombre(page.total)));
            // Header keys and English fallbacks are parallel; the loop stops at whichever of
            // headers or cells is shorter.
            string[] capitales = { "ui2_v9_col_rang", "ui2_v9_col_joueur", "ui2_v9_col_palier",
                "ui2_v9_col_parties", "ui2_v9_col_points" };
            string[] defauts = { "#", "PLAYER", "TIER", "MATCHES", "POINTS" };
            for (int i = 0; i < capitalesDuTop.Length && i < capitales.Length; i++)
            {
                Ecrire(capitalesDuTop[i], UI2Strings.Resolve(capitales[i], langue, defauts[i]));
            }
            // The layout's row boxes decide how many rows can show. The clamp keeps the last
            // window full; for example, 100 lines and 8 places allow starts 0–92, and 5 lines with
            // 8 places force 0.
            int places = Mise.rangeesTop != null ? Mise.rangeesTop.Length : 0;
            debutDuTop = Mathf.Clamp(debutDuTop, 0, Mathf.Max(0, page.lignes.Count - places));
            PeindreLeTop(langue);
            // The top's visible rows may change, so the focus graph and list borders are rebuilt.
            CoudreLOnglet();
        }

        private void PeindreLeTop(string langue)
        {
            // Uses the snapshot from the last PoserLeClassement; with none, the rows keep their
            // previous state.
            var page = pageMontree;
            if (page == null) return;
            int places = Mise.rangeesTop != null ? Mise.rangeesTop.Length : 0;
            bool moiDansLaFenetre = false;
            for (int ligne = 0; ligne < rangeesDuTop.Length; ligne++)
            {
                var rangee = rangeesDuTop[ligne];
                if (rangee == null) continue;
                int indice = debutDuTop + ligne;
                // A row shows only if the layout has a box for it and data exists at start + row;
                // all others are hidden.
                bool montree = ligne < places && indice < page.lignes.Count;
                rangee.Montrer(montree);
                if (!montree) continue;
                var entree = page.lignes[indice];
                // Ordinal AccountId equality marks the player's own line.
                bool estMoi = page.moi != null && string.Equals(entree.AccountId, page.moi.AccountId, StringComparison.Ordinal);
                moiDansLaFenetre |= estMoi;
                // List rows pass -1 in the argument where the player's own bottom row passes its
                // placement count.
                rangee.Peindre(entree, estMoi, langue, this, -1);
            }

            // Ta rangée : hors du top, le joueur est la ligne du bas.
            bool moiHorsDuTop = page.moi != null && !page.MoiDansLeTop;
            // The bottom row shows the player only when the page reports them outside the top,
            // regardless of the current scroll window.
            if (taRangee != null)
            {
                taRangee.Montrer(moiHorsDuTop);
                if (moiHorsDuTop)
                {
                    // -1 outside placement; otherwise the number of placement matches played,
                    // floored at 0.
                    int entames = page.placementRestant > 0
                        ? Mathf.Max(0, page.placementRequis - page.placementRestant) : -1;
                    taRangee.Peindre(page.moi, true, langue, this, entames, page.placementRequis);
                }
            }
            // On PC, an ellipsis appears when the player has an entry but is not in the visible
            // window, including when they are in the top but scrolled out of view.
            string phrase = page.moi != null && !moiDansLaFenetre && !telephone
                ? "• • •" : string.Empty;
            Ecrire(pointsDeSuite, phrase);
        }

        /// <summary>Le défilement du top d'une ligne.</summary>
        public bool FaireDefilerLeTop(int sens)
        {
            // Only the sign of sens counts, so each call moves one line. The return value is false
            // when there is no page or the clamp leaves the start unchanged, which lets the
            // focus-driven caller tell an edge from a scroll.
            if (pageMontree == null) return false;
            int places = Mise.rangeesTop != null ? Mise.rangeesTop.Length : 0;
            int avant = debutDuTop;
            debutDuTop = Mathf.Clamp(debutDuTop + Math.Sign(sens), 0, Mathf.Max(0, pageMontree.lignes.Count - places));
            if (debutDuTop == avant) return false;
            PeindreLeTop(UI2Strings.CurrentLanguageCode());
            CoudreLOnglet();
            return true;
        }

        // La carte publique d'un autre joueur du classement.
        public bool OuvrirLaCartePublique(UI2BackendLeaderboardEntry entree, bool estMoi)
        {
            // Nothing opens for a missing entry, the player's own row or an empty account id.
            if (entree == null || estMoi || string.IsNullOrEmpty(entree.AccountId)) return false;
            // Builds a minimal record with unknown presence and no activity from the leaderboard
            // entry, then hands it to UI2Inspect.
            UI2Inspect.Regarder(new UI2Social.Ami
            {
                accountId = entree.AccountId, displayName = entree.DisplayName,
                characterId = string.Empty, enLigne = false, presenceConnue = false,
                activite = new UI2Social.Activite { genre = UI2Social.GenreDActivite.Aucune, mapName = string.Empty },
            });
            // The inspect screen opens only if it is registered; the method still reports true
            // once the record has been handed over.
            if (UI2Menus.Has("UI2InspectScreen")) UI2Menus.Open("UI2InspectScreen");
            return true;
        }

        // --------------------------------------------------------------
        // La saison : l'échéance, la carte de récompense, les règles et la saison close.
        // ---
        private void PoserLaSaison(string langue, EtatDuClassement etat, bool servie, bool ouvert, UI2SaisonClassee.Donnees saison)
        {
            // The season block hides only offline without cache. A closed or refused leaderboard
            // still shows rules and the previous season.
            bool montreSaison = etat != EtatDuClassement.HorsLigneSansCache;
            Montrer(groupeDeLaSaison, montreSaison);
            if (!montreSaison) return;

            Ecrire(titreDeLaSaison, UI2Strings.Resolve("ui2_v9_saison", langue, "SEASON"));
            // -1 when the end date is missing, unreadable or past, which keeps enCours false.
            int jours = JoursAvant(saison.finSaison);
            // The end countdown needs a read page, ranked open, a running season and a
            // non-negative day count.
            bool enCours = servie && ouvert && saison.aUneSaisonCourante && jours >= 0;
            Montrer(groupeDeLaFin, enCours);
            Ecrire(finDeLaSaison, enCours
                ? UI2Strings.Format("ui2_v9_classe_fin", langue, "Ranked · ends in {0}",
                    UI2Strings.Format("ui2_v9_duree_jours", langue, "{0} d", Nombre(jours)))
                : string.Empty);

            // The reward card also needs a projected reward rank; an empty rank hides it during
            // the season.
            bool montreRecompense = enCours && !string.IsNullOrEmpty(saison.recompenseProjetee.rang);
            // A previous season swaps the rules for the closed-season card.
            bool saisonPassee = servie && saison.aUneSaisonPrecedente;
            Montrer(carteDeRecompense, montreRecompense);
            if (montreRecompense)
            {
                // A rank that is a known tier key is named by the tier's product name; otherwise
                // the server's product name is used, or an empty string when there is none.
                Ecrire(recompenseLibelle,
                    UI2Strings.Format("ui2_v9_recompense_fin", langue, "End-of-season reward · {0}",
                        UI2PaliersDuClasse.Indice(saison.recompenseProjetee.rang) >= 0
                            ? UI2PaliersDuClasse.NomDuProduit(saison.recompenseProjetee.rang, langue)
                            : saison.recompenseProjetee.nomProduit ?? string.Empty));
                Ecrire(recompenseMontant, UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins",
                    Nombre(saison.recompenseProjetee.baps)));
                // The target is at least 1 so the fraction never divides by zero, and played is
                // clamped into 0..target. For example, 23 played with 20 required shows 20 / 20
                // with 0 to go and a full gauge.
                int cible = Mathf.Max(1, saison.matchsPourEligibilite);
                int joue = Mathf.Clamp(saison.matchsDuMode, 0, cible);
                Ecrire(recompenseCompte, UI2Strings.Format("ui2_v9_parties_classees", langue,
                    "{0} / {1} ranked matches · {2} to go", Nombre(joue), Nombre(cible), Nombre(cible - joue)));
                PoserLaJauge(jaugeDeRecompense, (float)joue / cible);
            }

            // The rules show only when no previous-season card is shown.
            Montrer(groupeDesRegles, !saisonPassee);

            string[] termes = { "ui2_v9_regle_placement", "ui2_v9_regle_vingt", "ui2_v9_regle_quitte" };
            string[] replis =
            {
                "5 placement matches per mode",
                "20 ranked matches: the reward",
                "A match you leave doesn't count",
            };
            // Rule keys and fallbacks are parallel; extra rule fields beyond three stay untouched.
            for (int i = 0; i < regles.Length && i < termes.Length; i++)
            {
                Ecrire(regles[i], UI2Strings.Resolve(termes[i], langue, replis[i]));
            }
            Ecrire(enSavoirPlusMot, UI2Strings.Resolve("ui2_v9_en_savoir_plus", langue, "Learn more ›"));

            PoserLaSaisonClose(langue, saisonPassee, saison);
        }

        /// <summary>La saison close : le rang maximal et le statut des récompenses.</summary>
        private void PoserLaSaisonClose(string langue, bool close, UI2SaisonClassee.Donnees saison)
        {
            // Hides the card and stops when there was no previous season, leaving its texts as
            // they were.
            Montrer(carteDeSaisonClose, close);
            if (!close) return;

            Ecrire(saisonCloseTitre, UI2Strings.Resolve("ui2_v9_saison_close", langue, "Previous season ended"));
            string rang = saison.rangMaximalPrecedent;
            // The emblem is picked for a 40-unit reference size and is never greyed here.
            PoserLEmbleme(emblemeDeSaisonClose, rang, 40f, false);
            Ecrire(saisonCloseRang, PhraseDuRang(saison.statutRecompenseRang, langue));
            Ecrire(saisonClosePosition, PhraseDeLaPosition(saison.statutRecompensePosition, langue));
        }

        /// <summary>Le statut de la récompense du rang.</summary>
        public static string PhraseDuRang(string statut, string langue)
        {
            // Maps a server status to its line; any other value, including null, gives an empty
            // string.
            switch (statut)
            {
                case "granted": return UI2Strings.Resolve("ui2_v9_rang_verse", langue, "Tier reward granted");
                case "pending": return UI2Strings.Resolve("ui2_v9_rang_en_cours", langue, "Tier reward on its way");
                case "ineligible": return UI2Strings.Resolve("ui2_v9_rang_non_eligible", langue, "Under 20 matches: no tier reward");
                default: return string.Empty;
            }
        }

        /// <summary>Le statut de la récompense de position.</summary>
        public static string PhraseDeLaPosition(string statut, string langue)
        {
            // Same mapping for the position reward; unlisted statuses give an empty string.
            switch (statut)
            {
                case "granted": return UI2Strings.Resolve("ui2_v9_position_verse", langue, "Position reward granted");
                case "pending_audit": return UI2Strings.Resolve("ui2_v9_position_verif", langue, "Position under review");
                case "claimable": return UI2Strings.Resolve("ui2_v9_position_en_cours", langue, "Position reward on its way");
                case "disqualified": return UI2Strings.Resolve("ui2_v9_position_retiree", langue, "Position reward withdrawn");
                case "not_eligible": return UI2Strings.Resolve("ui2_v9_position_non_eligible", langue, "No position reward this season");
                default: return string.Empty;
            }
        }

        /// <summary>Les jours entiers restants avant l'échéance, arrondis au-dessus ; -1 si passée ou illisible.</summary>
        public static int JoursAvant(string iso)
        {
            // The date is parsed with the invariant culture. A date without a zone is taken as UTC
            // and any zone is converted to UTC, so it compares with Maintenant, which is UTC or
            // the override clock.
            DateTime fin;
            if (string.IsNullOrEmpty(iso)
                || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out fin))
            {
                return -1;
            }
            double delta = (fin - Maintenant).TotalDays;
            // Partial days round up: 2.1 days gives 3 and 0.2 gives 1. A negative remainder gives
            // -1, and exactly zero gives 0.
            return delta < 0 ? -1 : Mathf.CeilToInt((float)delta);
        }

        internal static CultureInfo Culture(string langue)
        {
            // Only "fr" maps to French; every other code, null included, uses en-US. It is used
            // here for upper-casing.
            return CultureInfo.GetCultureInfo(langue == "fr" ? "fr-FR" : "en-US");
        }

        // --------------------------------------------------------------
        // Les entrées (clavier, manette, molette)
        // --------------------------------------------------------------
        private void Update()
        {
            // Input is read only in play mode, while the page is open and on top of the menu
            // stack.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            // Input runs before the focus ring update, so a tab switch in this frame is reflected
            // by the ring in the same frame.
            LireLesEntrees();
            UI2AnneauDeFocus.SuivreLeFocusDe(anneauDeFocus, transform, this);
        }

        /// <summary>
        /// Each handled input returns at once, so one action per frame. Order: PC chrome gestures,
        /// the section loop, cancel, tab switching, tab-specific actions, then the mouse wheel.
        /// </summary>
        private void LireLesEntrees()
        {
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper);
            // While the PC chrome holds gestures, only cancel is forwarded to it; nothing else on
            // this page reacts.
            if (chrome != null && chrome.isActiveAndEnabled && chrome.OccupeLesGestes)
            {
                chrome.LireLeRetourDeSection(UI2MenuBase.ReadCancelDown());
                return;
            }
            if (UI2BoucleDesSections.Lire(this)) return;
            if (UI2MenuBase.ReadCancelDown())
            {
                Revenir();
                return;
            }
            // The keyboard is ignored while a text field has input, so typing Q, E or X does not
            // switch tabs; the gamepad is still read.
            UnityEngine.InputSystem.Keyboard clavier = UI2MenuBase.UneSaisieDeTexteALaMain() ? null : UnityEngine.InputSystem.Keyboard.current;
            UnityEngine.InputSystem.Gamepad manette = UnityEngine.InputSystem.Gamepad.current;
            // Q or the left trigger goes to the previous tab, E or the right trigger to the next,
            // both wrapping.
            if ((clavier != null && clavier.qKey.wasPressedThisFrame) || (manette != null && manette.leftTrigger.wasPressedThisFrame))
            {
                ChangerDOnglet(-1);
                return;
            }
            if ((clavier != null && clavier.eKey.wasPressedThisFrame) || (manette != null && manette.rightTrigger.wasPressedThisFrame))
            {
                ChangerDOnglet(1);
                return;
            }
            if (onglet == Onglet.Profil)
            {
                // On the profile tab, X or the west button opens customisation.
                if ((manette != null && manette.buttonWest.wasPressedThisFrame) || (clavier != null && clavier.xKey.wasPressedThisFrame))
                {
                    Personnaliser();
                    return;
                }
            }
            if (onglet == Onglet.Succes)
            {
                // On the achievements tab, X, Enter, numpad Enter, or the west or south button
                // claims the focused card. The input is consumed even when no card has focus, so
                // the wheel is not read that frame.
                if ((manette != null && (manette.buttonWest.wasPressedThisFrame || manette.buttonSouth.wasPressedThisFrame))
                    || (clavier != null && (clavier.xKey.wasPressedThisFrame || clavier.enterKey.wasPressedThisFrame
                        || clavier.numpadEnterKey.wasPressedThisFrame)))
                {
                    int carte = CarteFocalisee();
                    if (carte >= 0) Reclamer(carte);
                    return;
                }
            }
            UnityEngine.InputSystem.Mouse souris = UnityEngine.InputSystem.Mouse.current;
            float molette = souris != null ? souris.scroll.ReadValue().y : 0f;
            // Tiny wheel values are ignored as noise.
            if (Mathf.Abs(molette) > 0.01f)
            {
                // Wheel up (positive y) moves toward the start of the list, wheel down toward the
                // end.
                int sens = molette > 0f ? -1 : 1;
                if (onglet == Onglet.Profil)
                {
                    FaireDefilerLHistorique(sens);
                    return;
                }
                if (onglet == Onglet.Succes)
                {
                    FaireDefilerLesSucces(sens);
                    return;
                }
                if (onglet == Onglet.Classement)
                {
                    // On the leaderboard, the wheel scrolls the top list one line.
                    FaireDefilerLeTop(sens);
                }
            }
        }

        // --------------------------------------------------------------
        // Les infobulles
        // --------------------------------------------------------------
        private void CablerLesInfobulles()
        {
            // Tooltip texts are closures that read the language when the tooltip opens, so a
            // language change needs no rewiring.
            for (int i = 0; i < onglets.Length; i++)
            {
                UI2TooltipSource source = SourceDe(onglets[i]);
                if (source == null) continue;
                // Relies on tab button i matching Onglet i.
                Onglet o = (Onglet)i;
                source.LireLeTitre = () => TitreDeLOnglet(o, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => string.Empty;
            }
            for (int i = 0; i < boutonsDesModes.Length; i++)
            {
                UI2TooltipSource source = SourceDe(boutonsDesModes[i]);
                if (source == null) continue;
                int m = i;
                // The mode index is copied per iteration so each button reads its own mode's
                // cached page.
                source.LireLeTitre = () => TitreDuMode(m, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => string.Empty;
            }
            string[] cles = UI2LeaderboardRow.ClesDePalierServeur;
            // Each ladder emblem's tooltip describes ClesDePalierServeur[i], captured as a string.
            for (int i = 0; i < emblemesDeLEchelle.Length && i < cles.Length; i++)
            {
                UI2TooltipSource source = SourceDe(emblemesDeLEchelle[i]);
                if (source == null) continue;
                string cle = cles[i];
                source.LireLeTitre = () => TitreDuPalier(cle, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => string.Empty;
            }
            for (int i = 0; i < lignesDHistorique.Length; i++)
            {
                UI2LigneDHistorique9 ligne = lignesDHistorique[i];
                UI2TooltipSource source = SourceDe(ligne);
                if (source == null) continue;
                // Reads the match the row currently holds, so the tooltip follows scrolling.
                source.LireLeTitre = () => UI2NomsDesCartesJouees.Toutes(ligne.Partie.mapName, UI2Strings.CurrentLanguageCode());
                source.LireLaDescription = () => UI2Profil.FormaterDate(ligne.Partie.occurredAt, UI2Strings.CurrentLanguageCode());
            }
            UI2TooltipSource regle = SourceDe(enSavoirPlus);
            if (regle != null)
            {
                // The "learn more" button shows two fixed rule lines.
                regle.LireLeTitre = () => UI2Strings.Resolve("ui2_v9_regle_dernier", UI2Strings.CurrentLanguageCode(),
                    "Leaving a ranked match ranks you last, with no points");
                regle.LireLaDescription = () => UI2Strings.Resolve("ui2_v9_regle_reset", UI2Strings.CurrentLanguageCode(),
                    "Next season, ratings move closer to 1,000");
            }
            // Toute infobulle hors des cartes est bornée à la zone de la page.
            foreach (UI2TooltipSource source in GetComponentsInChildren<UI2TooltipSource>(true))
            {
                // Every title wired so far is wrapped so the tooltip is first bounded to the page
                // area. This happens only once because Cabler guards against re-entry; wrapping
                // twice would nest the call.
                Func<string> titre = source.LireLeTitre;
                if (titre != null)
                {
                    source.LireLeTitre = () =>
                    {
                        BornerLInfobulle(null);
                        return titre();
                    };
                }
            }
            // The achievement cards are wired after the wrap, so their own title closures, which
            // bound to the card's column, replace whatever this loop put on them.
            CablerLesInfobulesDesSucces();
        }

        private static UI2TooltipSource SourceDe(Component piece)
        {
            // Returns null for a missing component or one without a tooltip source, and the
            // callers skip those.
            return piece != null ? piece.GetComponent<UI2TooltipSource>() : null;
        }

        public string TitreDeLOnglet(Onglet o, string langue)
        {
            // The tab name first; some tabs then add a live summary after " · ".
            string titre = UI2Strings.Resolve(TermesDesOnglets[(int)o], langue, ReplisDesOnglets[(int)o]);
            switch (o)
            {
                case Onglet.Profil:
                    // For example, "Profile · Level 12"; the level shown is at least 1.
                    return titre + " · " + UI2Strings.Format("ui2_pc_niveau", langue, "Level {0}", Nombre(Mathf.Max(1, UI2Stubs.Rang)));
                case Onglet.Classement:
                {
                    UI2ClassementParMode.Page page;
                    // The leaderboard tab adds tier and points only when ranked is open, the shown
                    // mode's page exists with an entry for the player, and the tier is known.
                    if (ClasseOuvert && UI2ClassementParMode.Lire(ModeMontre, out page) && page.moi != null
                        && UI2PaliersDuClasse.Indice(page.moi.TierKey) >= 0)
                    {
                        return titre + " · " + UI2PaliersDuClasse.Nom(page.moi.TierKey, langue) + " · " + Nombre(page.moi.RatingPoints);
                    }
                    return titre;
                }
                case Onglet.Succes:
                    // Uses the count from the last PoserLesSucces, so it may lag until the next
                    // paint.
                    if (AReclamerVisibles <= 0) return titre;
                    return titre + " · " + UI2Strings.Format("ui2_v9_a_reclamer", langue, "{0} to claim", Nombre(AReclamerVisibles));
                default:
                    return titre;
            }
        }

        public string TitreDuMode(int m, string langue)
        {
            // The mode index is not bounds-checked; callers pass indices from boutonsDesModes.
            string titre = UI2Strings.Resolve(TermesDesModes[m], langue, ReplisDesModes[m]);
            UI2ClassementParMode.Page page;
            // Reads each mode's own cached page, not only the shown one; with no page or no entry,
            // only the name shows.
            if (!UI2ClassementParMode.Lire(Modes[m], out page) || page.moi == null) return titre;
            // During placement the tooltip shows progress instead of points, for example "Duos ·
            // Placement · 2 / 5".
            if (page.placementRestant > 0)
            {
                return titre + " · " + UI2Strings.Format("ui2_v9_placement", langue, "Placement · {0} / {1}",
                    Nombre(Mathf.Max(0, page.placementRequis - page.placementRestant)), Nombre(page.placementRequis));
            }
            return titre + " · " + UI2Strings.Format("ui2_v9_points", langue, "{0} points", Nombre(page.moi.RatingPoints));
        }

        public string TitreDuPalier(string cle, string langue)
        {
            int seuilServi = -1;
            // The served threshold is used only when the key is the player's current tier on the
            // shown page; any other tier passes -1 to Seuil.
            if (pageMontree != null && pageMontree.moi != null
                && string.Equals(pageMontree.moi.TierKey, cle, StringComparison.Ordinal))
            {
                seuilServi = pageMontree.seuilDuPalierServi;
            }
            return UI2Strings.Format("ui2_v9_infobulle_palier", langue, "{0} · from {1} points · Reward: {2}",
                UI2PaliersDuClasse.Nom(cle, langue), Nombre(UI2PaliersDuClasse.Seuil(cle, seuilServi)),
                UI2PaliersDuClasse.NomDuProduit(cle, langue));
        }

        private void CacherLInfobulle()
        {
            // Passes null to Cacher, whatever that parameter controls.
            if (infobulle != null) infobulle.Cacher(null);
        }

        public bool MontrerLInfobullePourLeHarnais(Component piece)
        {
            // An achievement card shows the tooltip of its target element; any other component
            // shows its own.
            UI2CarteDeSucces carte = piece as UI2CarteDeSucces;
            UI2TooltipSource source = SourceDe(carte != null ? (Component)carte.cible : piece);
            // Returns false when there is no tooltip or the piece has no source, leaving nothing
            // shown.
            if (infobulle == null || source == null) return false;
            source.PoserLaSelectionDuPointeur(true);
            infobulle.Montrer(source);
            return true;
        }

        // --------------------------------------------------------------
        // L'onglet Profil
        //
        // La plaque du pseudo, le niveau, « Personnaliser », les statistiques, la ligne de Classée et « MES PARTIES ».
        // ---
        public const int ListeHistorique = 0;
        /// <summary>
        /// List identifiers for RangeesVisibles and DefilerAuFocus: ListeHistorique (0) picks the
        /// match history, any other value the top list.
        /// </summary>
        public const int ListeTop = 1;
        /// <summary>
        /// First history entry shown; clamped in PoserLHistorique and moved one step at a time by
        /// FaireDefilerLHistorique.
        /// </summary>
        private int debutDeLHistorique;
        /// <summary>
        /// The list last fetched by PoserLHistorique. Painting and scrolling use this cached
        /// reference until the next PoserLHistorique.
        /// </summary>
        private IList<UI2Profil.EntreeDHistorique> historique;

        /// <summary>Le plancher de la liste « MES PARTIES » : les vingt dernières.</summary>
        public const int PartiesGardees = 20;

        public int DebutDeLHistorique { get { return debutDeLHistorique; } }
        public int PartiesDeLHistorique
        {
            // Capped at PartiesGardees; for example, 35 entries count as 20 and a null list counts
            // as 0.
            get { return historique == null ? 0 : Mathf.Min(historique.Count, PartiesGardees); }
        }

        private void CablerLeProfil()
        {
            Lier(Bouton(personnaliser), () => Personnaliser());
            Lier(Bouton(lienClassement), () => ChoisirLOnglet(Onglet.Classement));
            for (int liste = 0; liste < lignesDHistorique.Length; liste++)
            {
                // Copied per iteration so each row toggles its own slot index, which is a row
                // position, not a match index.
                int indice = liste;
                UI2LigneDHistorique9 ligne = lignesDHistorique[liste];
                if (ligne != null && ligne.toucher != null)
                {
                    Lier(ligne.toucher, () => DeplierLaPartie(indice));
                }
            }
        }

        /// <summary>La partie dépliée de « MES PARTIES » ; -1 quand aucune.</summary>
        public int PartieDepliee { get { return partieDepliee; } }
        /// <summary>
        /// Row slot currently unfolded, or -1. Not serialized, so every instance starts folded.
        /// </summary>
        [NonSerialized]
        private int partieDepliee = -1;

        public void DeplierLaPartie(int k)
        {
            // Tapping the unfolded row folds it; tapping another row moves the unfold there.
            partieDepliee = partieDepliee == k ? -1 : k;
            PoserLesDeplis(UI2Strings.CurrentLanguageCode());
        }

        /// <summary>Les lignes sous la partie dépliée descendent de la hauteur de son dépli.</summary>
        private void PoserLesDeplis(string langue)
        {
            // An out-of-range slot counts as none, giving a shift of 0.
            UI2LigneDHistorique9 choisie = partieDepliee >= 0 && partieDepliee < lignesDHistorique.Length
                ? lignesDHistorique[partieDepliee] : null;
            float avant = choisie != null ? choisie.jourDuDepli : 0f;
            for (int k = 0; k < lignesDHistorique.Length; k++)
            {
                UI2LigneDHistorique9 ligne = lignesDHistorique[k];
                // Rows after the unfolded one move down by its unfold height; rows before it, and
                // every row when none is unfolded, get 0. For example, unfold slot 2 with height
                // 90 shifts slots 3 and up by 90.
                if (ligne != null) ligne.PoserLeDepli(k == partieDepliee, k > partieDepliee ? avant : 0f, langue);
            }
        }

        public void Personnaliser()
        {
            if (UI2Menus.Has("UI2CarteDeJoueurScreen")) UI2Menus.Open("UI2CarteDeJoueurScreen");
        }

        private void PoserLeProfil(string langue)
        {
            // Under the loading override the placeholders replace the content, but every field
            // below is still written.
            bool chargement = LeviersDeBanc.chargement;
            Montrer(formesDuProfil, chargement);
            Montrer(contenuDuProfil, !chargement);

            if (plaque != null)
            {
                // The plate is asked to fade its edge when it is the base card, then drawn with
                // the portrait variant of the local card and the rich handle.
                plaque.bordFonduSiDeBase = true;
                plaque.Poser(UI2CartesDeJoueurs.Locale.AvecLePortraitSiIconeDeBase(UI2Stubs.CreatureNom), PseudoRiche(), 0f, false);
            }

            // The level shown is at least 1.
            Ecrire(niveau, UI2Strings.Format("ui2_pc_niveau", langue, "Level {0}", Nombre(Mathf.Max(1, UI2Stubs.Rang))));
            // The ceiling is at least 1 so the division is defined, and negative XP counts as 0.
            // For example, 350 out of 1000 fills 35%.
            int plafond = Mathf.Max(1, UI2Stubs.XpPalier);
            PoserLaJauge(jaugeDuNiveau, Mathf.Max(0, UI2Stubs.XpCourant) / (float)plafond);

            Ecrire(personnaliserMot, UI2Strings.Resolve("ui2_v9_personnaliser", langue, "CUSTOMIZE"));
            Ecrire(titreStatistiques, UI2Strings.Resolve("ui2_v9_statistiques", langue, "STATS"));
            Ecrire(titreChacunPourSoi, UI2Strings.Resolve("ui2_v9_chacun_pour_soi", langue, "Free-for-all"));
            Ecrire(titreEscouades, UI2Strings.Resolve("ui2_v9_escouades", langue, "Squads"));

            var ffa = UI2Profil.StatistiquesFfa;
            var squads = UI2Profil.StatistiquesSquads;
            // Free-for-all uses slots 0–3 and squads slots 0–2; slots beyond the arrays are
            // skipped.
            EcrireLaColonne(nombresFfa, libellesFfa, 0, Nombre(ffa.matches), UI2Strings.Resolve("ui2_v9_parties", langue, "Matches"));
            EcrireLaColonne(nombresFfa, libellesFfa, 1, Nombre(ffa.top1), UI2Strings.Resolve("ui2_v9_top1", langue, "Top 1"));
            EcrireLaColonne(nombresFfa, libellesFfa, 2, Nombre(ffa.podiums), UI2Strings.Resolve("ui2_v9_podiums", langue, "Podiums"));
            EcrireLaColonne(nombresFfa, libellesFfa, 3, Pourcent(ffa.winRate, langue), UI2Strings.Resolve("ui2_v9_pct_victoires", langue, "Win %"));
            EcrireLaColonne(nombresEscouades, libellesEscouades, 0, Nombre(squads.matches), UI2Strings.Resolve("ui2_v9_parties", langue, "Matches"));
            EcrireLaColonne(nombresEscouades, libellesEscouades, 1, Nombre(squads.teamWins), UI2Strings.Resolve("ui2_v9_victoires", langue, "Wins"));
            EcrireLaColonne(nombresEscouades, libellesEscouades, 2, Pourcent(squads.winRate, langue), UI2Strings.Resolve("ui2_v9_pct_victoires", langue, "Win %"));

            PoserLaLigneClasse(langue);
            PoserLHistorique(langue);
        }

        /// <summary>Le pseudo riche du compte, ou le pseudo nu neutralisé.</summary>
        internal static string PseudoRiche()
        {
            // The rich account handle, coloured with the soft ink; when it is empty, the
            // neutralized plain pseudo (null treated as empty) is used.
            string nom = UI2MonIdentifiant.Riche(UI2Clair.EncreDouce);
            return nom.Length > 0 ? nom : UI2Handle.Neutraliser(UI2Stubs.Pseudo ?? string.Empty);
        }

        private static void EcrireLaColonne(TextMeshProUGUI[] nombres, TextMeshProUGUI[] libelles, int i,
            string nombre, string libelle)
        {
            // Each array is bounds-checked on its own, so a short label array does not stop the
            // number from being written.
            if (i < nombres.Length) Ecrire(nombres[i], nombre);
            if (i < libelles.Length) Ecrire(libelles[i], libelle);
        }

        private static string Pourcent(float taux, string langue)
        {
            // Negative rates become 0, and the number is rounded to an int and printed with
            // invariant digits. Mathf.RoundToInt rounds halves to even, so 47.5 gives 48 and 46.5
            // gives 46.
            return UI2Strings.Format("ui2_match_valeur_pourcent", langue, "{0}%",
                Mathf.RoundToInt(Mathf.Max(0f, taux)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>La ligne de Classée du profil : fermée, ou le palier et les points du premier mode.</summary>
        private void PoserLaLigneClasse(string langue)
        {
            // Always reads Modes[0], whatever mode the leaderboard tab shows, which is why
            // SurLeClassement also repaints on that mode's events.
            bool ouvert = ClasseOuvert;
            UI2ClassementParMode.Page page;
            bool lu = UI2ClassementParMode.Lire(Modes[0], out page) && page.moi != null;
            string cle = lu ? page.moi.TierKey : null;
            int indice = UI2PaliersDuClasse.Indice(cle);
            // Closed ranked shows a fixed line and clears the value.
            if (!ouvert)
            {
                Ecrire(ligneClasse, UI2Strings.Resolve("ui2_v9_classe_ferme", langue, "Ranked · Closed for now"));
                Ecrire(ligneClasseValeur, string.Empty);
            }
            else
            {
                Ecrire(ligneClasse, UI2Strings.Resolve("ui2_v9_classe_ligne", langue, "Ranked"));
                string points = lu ? Nombre(page.moi.RatingPoints) : string.Empty;
                // A known tier shows "name · N points" in the tier's ink; a page without a known
                // tier shows points only; no page shows nothing.
                Ecrire(ligneClasseValeur, indice >= 0
                    ? UI2Strings.Format("ui2_ecrin_palier_points", langue, "{0} · {1} points", UI2PaliersDuClasse.Nom(cle, langue), points)
                    : lu ? UI2Strings.Format("ui2_v9_points", langue, "{0} points", points) : string.Empty);
                if (ligneClasseValeur != null)
                {
                    ligneClasseValeur.color = indice >= 0 ? UI2PaliersDuClasse.Encre(cle) : UI2Clair.Encre;
                }
            }
            // The emblem appears only when open with a known tier.
            PoserLEmbleme(emblemeDeLaLigne, ouvert && indice >= 0 ? cle : null, 40f, false);
            // The leaderboard link is hidden and made non-interactive through its CanvasGroup
            // while ranked is closed.
            Montrer(lienClassement != null ? lienClassement.GetComponent<CanvasGroup>() : null, ouvert);
            Ecrire(lienClassementMot, UI2Strings.Resolve("ui2_v9_lien_classement", langue, "Leaderboard ›"));
        }

        internal void PoserLEmbleme(UnityEngine.UI.Image image, string cle, float tailleALaReference, bool grise)
        {
            if (image == null) return;
            // A null or unknown key is expected to yield no sprite, which disables the image
            // below.
            Sprite sprite = UI2PaliersDuClasse.Sprite(emblemesGrands, emblemesPetits, cle, tailleALaReference);
            bool present = sprite != null;
            // Each property is written only when it changes, so repeated paints do not dirty the
            // graphic.
            if (image.sprite != sprite) image.sprite = sprite;
            if (image.enabled != present) image.enabled = present;
            // Greyed emblems take the grey tint; others are drawn in white so the sprite's own
            // colours show.
            Color couleur = grise ? UI2Clair.Profil9.EmblemeGrise : Color.white;
            if (image.color != couleur) image.color = couleur;
        }

        private void PoserLHistorique(string langue)
        {
            Ecrire(titreHistorique, UI2Strings.Resolve("ui2_v9_historique", langue, "MATCH HISTORY"));
            Ecrire(sousTitreHistorique, UI2Strings.Resolve("ui2_v9_tes_dernieres_parties", langue, "Your recent matches"));
            string[] capitales = { "ui2_v9_col_resultat", "ui2_v9_col_mode", "ui2_v9_col_cartes", "ui2_v9_col_quand" };
            string[] defauts = { "RESULT", "MODE", "MAPS", "WHEN" };
            for (int i = 0; i < capitalesHistorique.Length && i < capitales.Length; i++)
            {
                Ecrire(capitalesHistorique[i], UI2Strings.Resolve(capitales[i], langue, defauts[i]));
            }
            // Fetched here only; PeindreLHistorique and scrolling use this cached reference.
            historique = UI2Profil.Historique;
            int parties = PartiesDeLHistorique;
            int places = Mise.rangeesHistorique != null ? Mise.rangeesHistorique.Length : 0;
            // For example, 20 matches and 6 row boxes allow starts 0–14. A shorter list forces 0.
            debutDeLHistorique = Mathf.Clamp(debutDeLHistorique, 0, Mathf.Max(0, parties - places));
            // The empty message shows only when there are no matches.
            Ecrire(historiqueVide, parties == 0
                ? UI2Strings.Resolve("ui2_v9_parties_vides", langue, "Your matches will show here") : string.Empty);
            PeindreLHistorique(langue);
            CoudreLOnglet();
        }

        private void PeindreLHistorique(string langue)
        {
            int parties = PartiesDeLHistorique;
            // One clock reading serves every row so relative times agree within a paint.
            DateTime maintenant = Maintenant;
            for (int k = 0; k < lignesDHistorique.Length; k++)
            {
                UI2LigneDHistorique9 ligne = lignesDHistorique[k];
                if (ligne == null) continue;
                int indice = debutDeLHistorique + k;
                // A row shows only if the layout has a box for it and a match exists at start +
                // row.
                bool montree = k < (Mise.rangeesHistorique != null ? Mise.rangeesHistorique.Length : 0) && indice < parties;
                ligne.Montrer(montree);
                if (montree) ligne.Peindre(historique[indice], langue, maintenant);
            }
            // Re-applies the unfold shifts after rows change their content.
            PoserLesDeplis(langue);
        }

        public bool FaireDefilerLHistorique(int sens)
        {
            int places = Mise.rangeesHistorique != null ? Mise.rangeesHistorique.Length : 0;
            // Moves one entry per call in the sign of sens, clamped to the same range as
            // PoserLHistorique.
            int debut = Mathf.Clamp(debutDeLHistorique + Math.Sign(sens), 0, Mathf.Max(0, PartiesDeLHistorique - places));
            if (debut == debutDeLHistorique) return false;
            debutDeLHistorique = debut;
            // The unfold is dropped because the slot now holds a different match.
            partieDepliee = -1;
            PeindreLHistorique(UI2Strings.CurrentLanguageCode());
            CoudreLOnglet();
            return true;
        }

        // --------------------------------------------------------------
        // L'onglet Succès
        // ---
        /// <summary>Les identifiants des familles qui ont leur médaille dédiée, dans l'ordre des sprites.</summary>
        public static readonly string[] IdsDesMedailles =
        {
            "matches_played", "wins", "win_streak", "days_played", "maps_explored",
            "creatures_played", "friend_matches", "account_level",
            "quests_completed", "ranked_wins", "ranked_peak",
        };

        /// <summary>
        /// formesDesSucces are the loading placeholders, and contenuDesSucces the real grid shown
        /// once loaded.
        /// </summary>
        [Header("Onglet Succès")]
        public CanvasGroup formesDesSucces, contenuDesSucces;
        public RectTransform fenetreDesSucces;
        public RectTransform grilleDesSucces;
        public float retraitDeLaGrille;
        public ScrollRect defilementDesSucces;
        public RectTransform colonneGauche;
        public RectTransform colonneDroite;
        public RectTransform zoneDeLInfobulle;
        public Sprite medailleVierge;
        public Sprite medailleViergeVerrouillee;
        public Sprite pieceDesSucces;
        /// <summary>
        /// One glow tween per card slot, sized to CartesDeSucces (12) and indexed like
        /// cartesDeSucces, so PoserLaLueur can stop or keep a card's loop.
        /// </summary>
        [NonSerialized]
        private readonly DG.Tweening.Tween[] lueurs = new DG.Tweening.Tween[12];

        /// <summary>
        /// Card c shows visible family c; PoserLesSucces sets each card's indice to c, or -1 when
        /// hidden.
        /// </summary>
        public UI2CarteDeSucces[] cartesDeSucces = new UI2CarteDeSucces[0];

        /// <summary>Les médailles des familles atteintes, dans l'ordre de <see cref="IdsDesMedailles"/>.</summary>
        public Sprite[] medaillesDesSucces = new Sprite[0];

        /// <summary>Les médailles verrouillées, dans le même ordre.</summary>
        public Sprite[] medaillesVerrouillees = new Sprite[0];

        [Header("La tête des Succès")]
        public CanvasGroup teteDesSucces;
        public TextMeshProUGUI compteurDesSucces;
        public TextMeshProUGUI motAReclamer;
        public TextMeshProUGUI chiffreDeLaPastille;
        public TextMeshProUGUI messageDesSucces;
        public RectTransform jaugeDuCompteur;
        public RectTransform remplissageDuCompteur;
        public RectTransform pastilleAReclamer;
        public CanvasGroup groupePastilleAReclamer;

        [Header("La pastille de l'onglet Succès")]
        public CanvasGroup pastilleDeLOnglet;
        public TextMeshProUGUI chiffreDeLOnglet;

        /// <summary>
        /// Families filtered for display, in card order. Card k shows visibles[k], and claims,
        /// tooltips and CarteDeLaFamille rely on that pairing.
        /// </summary>
        private readonly List<UI2FamilleDeSucces> visibles = new List<UI2FamilleDeSucces>();
        private readonly List<UnityEngine.RectTransform> obstaclesDeLInfobulle = new List<UnityEngine.RectTransform>();
        /// <summary>
        /// Static scratch list for SuccesAReclamer, cleared after each count so it holds no state
        /// between calls.
        /// </summary>
        private static readonly List<UI2FamilleDeSucces> visiblesDuCompte = new List<UI2FamilleDeSucces>();
        /// <summary>
        /// Index of the first visible family with a tier to claim, or -1. It receives default focus
        /// and a highlight.
        /// </summary>
        private int premiereAReclamer = -1;
        /// <summary>
        /// Count the tab badge last showed. It starts at -1 so the first time the badge appears it
        /// can bounce.
        /// </summary>
        private int pastilleMontree = -1;
        /// <summary>
        /// Set while a claim awaits the server; Reclamer refuses new claims until the callback
        /// clears it.
        /// </summary>
        private bool reclamationEnVol;
        /// <summary>
        /// Grid scroll in layout units, from 0 to DecalageMaximal.
        /// </summary>
        private float decalageDeLaGrille;

        public static UI2EtatDesSucces EtatDesSucces
        {
            // The test override wins over the live state.
            get { return LeviersDeBanc.etatDesSucces ?? UI2Succes.Courant; }
        }

        /// <summary>Le nombre de paliers à réclamer parmi les succès montrés au compte.</summary>
        public static int SuccesAReclamer
        {
            get
            {
                UI2EtatDesSucces etat = EtatDesSucces;
                // Static so it can be read without a page instance. It gives 0 with no state, an
                // unserved state or the loading override.
                if (etat == null || !etat.Servi || LeviersDeBanc.chargement) return 0;
                UI2SuccesVisibles.Filtrer(etat, ClasseOuvert, visiblesDuCompte);
                int atteints, total, aReclamer;
                UI2SuccesVisibles.Compter(visiblesDuCompte, out atteints, out total, out aReclamer);
                visiblesDuCompte.Clear();
                return aReclamer;
            }
        }

        public IList<UI2FamilleDeSucces> FamillesVisibles { get { return visibles; } }
        public int PremiereAReclamer { get { return premiereAReclamer; } }
        /// <summary>
        /// Incremented once per celebrated claim.
        /// </summary>
        public int Celebrations { get; private set; }
        /// <summary>
        /// Claimable tiers among visible families, set by PoserLesSucces; 0 when not served or
        /// loading. It drives the tab badge, the tab width and the tab tooltip.
        /// </summary>
        public int AReclamerVisibles { get; private set; }
        /// <summary>
        /// Card count the glow array is sized for.
        /// </summary>
        public const int CartesDeSucces = 12;

        private void CablerLesSucces()
        {
            for (int c = 0; c < cartesDeSucces.Length; c++)
            {
                UI2CarteDeSucces carte = cartesDeSucces[c];
                if (carte == null) continue;
                // Both claim buttons read carte.indice at click time; a hidden card has -1, which
                // Reclamer rejects.
                Lier(Bouton(carte.reclamerJaune), () => Reclamer(carte.indice));
                Lier(Bouton(carte.reclamerBlanc), () => Reclamer(carte.indice));
            }
        }

        private void PoserLesSucces(string langue)
        {
            UI2EtatDesSucces etat = EtatDesSucces;
            bool charge = LeviersDeBanc.chargement;
            Montrer(formesDesSucces, charge);
            Montrer(contenuDesSucces, !charge);

            // Refills visibles from the current state; the count of visible families decides how
            // many cards show.
            UI2SuccesVisibles.Filtrer(etat, ClasseOuvert, visibles);
            int atteints, total, aReclamer;
            UI2SuccesVisibles.Compter(visibles, out atteints, out total, out aReclamer);
            bool servi = etat.Servi && !charge;
            // Only a served, non-loading state yields claimable tiers.
            AReclamerVisibles = servi ? aReclamer : 0;
            // During catch-up the counter reads "Calculating" and unfinished shown cards glow.
            bool rattrapage = servi && etat.RattrapageEnCours;
            // The offline line shows only when not loading and the state was not served.
            Ecrire(messageDesSucces, !charge && !etat.Servi
                ? UI2Strings.Resolve("ui2_v9_succes_hors_ligne", langue, "Achievements unavailable offline") : string.Empty);

            // La première carte à réclamer prend le focus par défaut.
            premiereAReclamer = -1;
            // The first claimable family gets default focus; the loop stops at the first match.
            for (int k = 0; k < visibles.Count; k++)
            {
                if (visibles[k].PalierAffiche.AReclamer) { premiereAReclamer = k; break; }
            }

            for (int c = 0; c < cartesDeSucces.Length; c++)
            {
                UI2CarteDeSucces carte = cartesDeSucces[c];
                if (carte == null) continue;
                // A card shows only when served and a family exists for it. Hidden cards get
                // indice -1, which turns off claims, tooltips and focus lookup for them.
                bool montree = servi && c < visibles.Count;
                carte.indice = montree ? c : -1;
                carte.Montrer(montree);
                if (montree)
                {
                    carte.Peindre(visibles[c], MedailleDe(visibles[c]), c == premiereAReclamer, rattrapage, langue);
                }
                // The glow runs only on shown, unfinished cards during catch-up; every other card
                // has its loop stopped.
                PoserLaLueur(c, montree && rattrapage && !visibles[c].Finie);
            }

            // The header and badge use the counts just computed, and the grid scroll is re-clamped
            // because the number of rows may have changed.
            PoserLaTeteDesSucces(langue, servi, atteints, total, aReclamer, rattrapage);
            PoserLaPastilleDeLOnglet();
            BornerLaGrille();
        }

        /// <summary>La médaille d'une famille : la sienne, ou la vierge ; verrouillée tant qu'aucun palier n'est atteint.</summary>
        public Sprite MedailleDe(UI2FamilleDeSucces famille)
        {
            // A family stays locked until one of its tiers is reached.
            bool verrouillee = !famille.UnPalierAtteint;
            int rang = Array.IndexOf(IdsDesMedailles, famille.id ?? string.Empty);
            // An id without a dedicated medal uses the blank medal in its locked or unlocked form.
            // For example, "wins" is index 1, so it takes medaillesDesSucces[1] or
            // medaillesVerrouillees[1].
            if (rang < 0) return verrouillee ? medailleViergeVerrouillee : medailleVierge;
            Sprite[] jeu = verrouillee ? medaillesVerrouillees : medaillesDesSucces;
            // An index past the end of the sprite array yields null.
            return rang < jeu.Length ? jeu[rang] : null;
        }

        /// <summary>La tête des succès : le compteur, sa jauge, « à réclamer » et la pastille.</summary>
        private void PoserLaTeteDesSucces(string langue, bool servi, int atteints, int total, int aReclamer, bool rattrapage)
        {
            if (teteDesSucces == null) return;
            // On phone the header shows whenever served; on PC only on the achievements tab.
            // Raycasts are off so it never blocks clicks on the grid.
            bool montree = servi && (telephone || onglet == Onglet.Succes);
            Montrer(teteDesSucces, montree);
            teteDesSucces.blocksRaycasts = false;
            // Without a served state the header is hidden and its texts and boxes keep their
            // previous values.
            if (!servi) return;
            Ecrire(compteurDesSucces, rattrapage ? UI2Strings.Resolve("ui2_v9_calcul_en_cours", langue, "Calculating")
                : UI2Strings.Format("ui2_v9_paliers_compte", langue, "{0} / {1} tiers", Nombre(atteints), Nombre(total)));
            PoserLaJauge(remplissageDuCompteur, total > 0 ? (float)atteints / total : 0f);
            Ecrire(motAReclamer, aReclamer > 0 ? UI2Strings.Resolve("ui2_pc_a_reclamer", langue, "to claim") : string.Empty);
            Ecrire(chiffreDeLaPastille, Nombre(aReclamer));
            Montrer(groupePastilleAReclamer, aReclamer > 0);
            if (groupePastilleAReclamer != null) groupePastilleAReclamer.blocksRaycasts = false;

            Rect bande;
            // On PC the header band spans the page width at the height of the back-button row.
            if (!telephone)
            {
                // Sur le PC, la tête tient la hauteur de la rangée du retour, sur toute la largeur.
                bande = Rect.MinMaxRect(zone.xMin, Mise.retour.yMin, zone.xMax, Mise.retour.yMax);
            }
            else
            {
                // On phone the layout supplies its own header band.
                bande = Mise.teteSucces;
            }

            // Widths are in layout units; empty texts measure 0 so their boxes collapse.
            float largeur = Largeur(compteurDesSucces), largeurDuMot = Largeur(motAReclamer);
            float taillePastille = 34f, largeurDeLaJauge = 200f;
            float centreY = bande.center.y, hauteur = bande.height;
            Rect compteur, jauge, mot, pastille;
            // Phone layout runs left to right: counter 16 units in, gauge 24 after it, the "to
            // claim" word against the right margin.
            if (telephone)
            {
                float gauche = bande.xMin + 16f;
                compteur = new Rect(gauche, bande.yMin, largeur, hauteur);
                jauge = Rect.MinMaxRect(compteur.xMax + 24f, centreY - 5f, compteur.xMax + 24f + largeurDeLaJauge, centreY + 5f);
                float droite = bande.xMax - 16f;
                mot = new Rect(droite - largeurDuMot, bande.yMin, largeurDuMot, hauteur);
            }
            else
            {
                // PC layout runs right to left from the band's right edge. For example, with xMax
                // 1000, a counter 120 wide and a word 80 wide: gauge 800–1000, counter 668–788,
                // word 564–644, and badge 518–552 from the shared line below.
                float droite = bande.xMax;
                jauge = Rect.MinMaxRect(droite - largeurDeLaJauge, centreY - 5f, droite, centreY + 5f);
                compteur = new Rect(jauge.xMin - EcartEntreLesMonnaies - largeur, bande.yMin, largeur, hauteur);
                mot = new Rect(compteur.xMin - 24f - largeurDuMot, bande.yMin, largeurDuMot, hauteur);
            }
            // On both layouts the 34-unit badge sits 12 units left of the word, centred vertically
            // in the band.
            pastille = Rect.MinMaxRect(mot.xMin - EcartEntreLesMonnaies - taillePastille, centreY - taillePastille * 0.5f,
                mot.xMin - EcartEntreLesMonnaies, centreY + taillePastille * 0.5f);
            // The counter and word boxes are applied to each label's parent, not to the label
            // itself.
            PoserLaBoite(compteurDesSucces != null ? compteurDesSucces.rectTransform.parent as RectTransform : null, compteur);
            PoserLaBoite(jaugeDuCompteur, jauge);
            PoserLaBoite(motAReclamer != null ? motAReclamer.rectTransform.parent as RectTransform : null, mot);
            PoserLaBoite(pastilleAReclamer, pastille);
        }

        private float Largeur(TextMeshProUGUI t)
        {
            return t == null || string.IsNullOrEmpty(t.text) ? 0f
                : Mathf.Ceil(t.GetPreferredValues(t.text).x / echelle);
        }

        /// <summary>La pastille de l'onglet Succès : le nombre à réclamer, cachée quand l'onglet est ouvert.</summary>
        private void PoserLaPastilleDeLOnglet()
        {
            if (pastilleDeLOnglet == null) return;
            // The badge counts zero while its own tab is open, which hides it.
            int nombre = onglet == Onglet.Succes ? 0 : AReclamerVisibles;
            Ecrire(chiffreDeLOnglet, Nombre(nombre));
            bool montree = nombre > 0;
            Montrer(pastilleDeLOnglet, montree);
            // The badge never takes raycasts, so it cannot block the tab button.
            pastilleDeLOnglet.blocksRaycasts = false;
            // The bounce plays only when the badge appears after being at zero (or unset), with
            // animation on and motion at its full setting.
            if (montree && pastilleMontree <= 0 && UI2Mouvement.Anime && UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                // L'apparition de la pastille : un court rebond.
                Transform t = pastilleDeLOnglet.transform;
                // Any running scale tween is completed first, so the bounce starts from a settled
                // scale of 1.15 and eases back to 1.
                DG.Tweening.ShortcutExtensions.DOKill(t, true);
                t.localScale = Vector3.one * 1.15f;
                UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.ShortcutExtensions.DOScale(t, 1f, 0.22f), DG.Tweening.Ease.OutBack, 1.15f), gameObject);
            }
            // Records the count so a badge that stays visible does not bounce again.
            pastilleMontree = nombre;
        }

        /// <summary>La lueur d'une carte pendant le rattrapage : un fondu lent en boucle.</summary>
        private void PoserLaLueur(int i, bool allumee)
        {
            UI2CarteDeSucces carte = cartesDeSucces[i];
            // The glow animates the card's gauge group alpha.
            CanvasGroup lueur = carte != null ? carte.groupeDeLaJauge : null;
            if (lueur == null) return;
            // Without the glow, or with reduced or disabled motion, the loop is killed and alpha
            // reset to 1.
            if (!allumee || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet)
            {
                if (lueurs[i] != null) { DG.Tweening.TweenExtensions.Kill(lueurs[i]); lueurs[i] = null; }
                lueur.alpha = 1f;
                return;
            }
            // A new loop starts only when none is running, so repeated paints keep one glow per
            // card: alpha goes 1 → 0.55 over 2 s and back, endlessly.
            if (lueurs[i] == null || !DG.Tweening.TweenExtensions.IsActive(lueurs[i]))
            {
                lueur.alpha = 1f;
                lueurs[i] = UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetLoops(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOFade(lueur, 0.55f, 2f), DG.Tweening.Ease.InOutSine), -1, DG.Tweening.LoopType.Yoyo), gameObject);
            }
        }

        /// <summary>La cascade des cartes, jouée une seule fois.</summary>
        private static bool cascadeJouee;

        private void JouerLaCascadeDesSucces()
        {
            // The flag is static, so the cascade plays at most once for all instances until the
            // process restarts, and only with full motion.
            if (cascadeJouee || !UI2Mouvement.Anime || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return;
            cascadeJouee = true;
            // Delays stop growing after the first row's worth of cards: 6 on phone, 8 on PC.
            int ligne = telephone ? 6 : 8;
            const float duree = 0.22f;
            for (int i = 0; i < cartesDeSucces.Length && i < visibles.Count; i++)
            {
                UI2CarteDeSucces carte = cartesDeSucces[i];
                if (carte == null || carte.groupe == null) continue;
                // For example, card 3 waits 0.105 s, and any card past the cap waits 0.21 s on
                // phone or 0.28 s on PC.
                float delai = Mathf.Min(i, ligne) * 0.035f;
                // Each card starts invisible at 96% scale, then fades to 1 and grows to full size
                // with a slight overshoot.
                carte.groupe.alpha = 0f;
                carte.transform.localScale = Vector3.one * 0.96f;
                UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.TweenSettingsExtensions.SetDelay(DG.Tweening.DOTweenModuleUI.DOFade(carte.groupe, 1f, duree), delai), DG.Tweening.Ease.OutQuad), gameObject);
                UI2Mouvement.Preparer(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.TweenSettingsExtensions.SetDelay(DG.Tweening.ShortcutExtensions.DOScale(carte.transform, 1f, duree), delai), DG.Tweening.Ease.OutBack, 1.15f), gameObject);
            }
        }

        /// <summary>La réclamation du palier d'une carte ; le bouton attend la réponse du serveur.</summary>
        public bool Reclamer(int indice)
        {
            // Refused while another claim is pending, for an out-of-range index, or for a missing
            // card.
            if (reclamationEnVol || indice < 0 || indice >= visibles.Count || indice >= cartesDeSucces.Length
                || cartesDeSucces[indice] == null) return false;
            UI2CarteDeSucces carte = cartesDeSucces[indice];
            // Without a visible claim button there is nothing to hold during the request, so the
            // claim is refused.
            UI2ButtonStyle bouton = carte.ReclamerMontre;
            if (bouton == null) return false;
            UI2FamilleDeSucces famille = visibles[indice];
            // The flag and the held button are released first in the callback, whatever the
            // verdict.
            reclamationEnVol = true;
            // The claim goes to the override when set, otherwise to
            // UI2Succes.DemanderLaReclamation, with the family id and the callback below.
            UI2Reclamation.Attente attente = UI2Reclamation.Attendre(bouton);
            (LeviersDeBanc.reclamer ?? UI2Succes.DemanderLaReclamation)(famille.id,
                verdict =>
                {
                    reclamationEnVol = false;
                    attente.Rendre();
                    // `this == null` is the Unity test for a destroyed component; a destroyed or
                    // hidden page does no repaint or effects.
                    if (this == null || EstCache) return;
                    // Repainting may move families to other cards, so the card for the feedback is
                    // looked up again by family id, falling back to the card that was clicked.
                    Poser();
                    // La carte qui porte maintenant la famille, après la remise en page.
                    UI2CarteDeSucces vive = CarteDeLaFamille(famille.id) ?? carte;

                    if (!verdict.reussi)
                    {
                        // A failure shows the server's reason, or a default reason key when it is
                        // empty, and shakes the button.
                        vive.PoserLaRaison(UI2TextesDesDefis.TexteDeLaRaison(
                            string.IsNullOrEmpty(verdict.raison) ? "capability_unknown" : verdict.raison));
                        UI2Motion.Secouer(bouton.transform as RectTransform, gameObject);
                        return;
                    }
                    // Success celebrates only when the verdict asks for it, with the verdict's
                    // coin amount.
                    if (verdict.ACelebrer) Celebrer(vive, bouton, verdict.baps);
                });
            return true;
        }

        /// <summary>La célébration d'un palier réclamé : le battement de la carte et les pièces qui volent.</summary>
        private void Celebrer(UI2CarteDeSucces carte, UI2ButtonStyle bouton, int baps)
        {
            // The counter rises even when the pulse is skipped for reduced motion.
            Celebrations++;
            if (UI2Mouvement.Anime && UI2Motion.RegimeClair == UI2Motion.Regime.Complet)
            {
                UI2Mouvement.Preparer(UI2CompteurDeSolde.Battre(carte.transform as RectTransform, 1.04f, 0.16f), gameObject);
            }
            // Coins fly from the claim button toward the card's coin icon, or with no target when
            // the card has none.
            UI2Reclamation.Feter(bouton.transform as RectTransform, carte.piece != null ? carte.piece.rectTransform : null,
                pieceDesSucces, UI2Monnaie.Or, baps, null);
        }

        private UI2CarteDeSucces CarteDeLaFamille(string id)
        {
            // Only shown slots are searched, and families are matched by ordinal id.
            for (int k = 0; k < cartesDeSucces.Length && k < visibles.Count; k++)
            {
                if (cartesDeSucces[k] != null && string.Equals(visibles[k].id, id, StringComparison.Ordinal))
                    return cartesDeSucces[k];
            }
            return null;
        }

        /// <summary>L'indice de la carte qui tient le focus, ou -1.</summary>
        public int CarteFocalisee()
        {
            EventSystem system = EventSystem.current;
            GameObject selection = system != null ? system.currentSelectedGameObject : null;
            // With no selection, no card is focused.
            if (selection == null) return -1;
            for (int i = 0; i < cartesDeSucces.Length; i++)
            {
                UI2CarteDeSucces carte = cartesDeSucces[i];
                // A card is focused when the selection is its target or lies inside it. The value
                // returned is carte.indice, which equals its slot for shown cards, and hidden
                // cards are skipped.
                if (carte != null && carte.indice >= 0
                    && (selection == (carte.cible != null ? carte.cible.gameObject : null)
                        || selection.transform.IsChildOf(carte.transform))) return carte.indice;
            }
            return -1;
        }

        private void BornerLaGrille()
        {
            // Called after painting so the scroll fits the new number of rows.
            decalageDeLaGrille = Mathf.Clamp(decalageDeLaGrille, 0f, DecalageMaximal());
            PoserLeDecalage();
        }

        private float DecalageMaximal()
        {
            // Without a window there is nothing to scroll.
            if (fenetreDesSucces == null) return 0f;
            // Deux cartes par ligne.
            int lignes = (Mathf.Min(visibles.Count, cartesDeSucces.Length) + 1) / 2;
            // Two cards per row, rounded up. Content height is rows × step − gutter, and the limit
            // is that minus the window height in layout units. For example, 11 families give 6
            // rows; with step 120 and gutter 12 that is 708, and a 450 px window at echelle 1.5
            // (300 units) allows 408.
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            float contenu = lignes * p.pasSucces - p.gouttiereSucces;
            return Mathf.Max(0f, contenu - fenetreDesSucces.rect.height / echelle);
        }

        /// <summary>La grille glisse d'un pas de carte dans le sens donné.</summary>
        public bool FaireDefilerLesSucces(int sens)
        {
            UI2Clair.Profil9.Profil p = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            // One card step per call, in the sign of sens.
            return GlisserLesSucces(Math.Sign(sens) * p.pasSucces);
        }

        /// <summary>Vrai si la grille s'est déplacée.</summary>
        public bool GlisserLesSucces(float delta)
        {
            // Returns false when clamping leaves the offset where it was, for example at either
            // end.
            float apres = Mathf.Clamp(decalageDeLaGrille + delta, 0f, DecalageMaximal());
            if (Mathf.Approximately(apres, decalageDeLaGrille)) return false;
            decalageDeLaGrille = apres;
            PoserLeDecalage();
            return true;
        }

        private void PoserLeDecalage()
        {
            // The grid is moved here only when no ScrollRect is assigned; with one, the ScrollRect
            // owns the position.
            if (grilleDesSucces == null || defilementDesSucces != null) return;
            // A positive offset raises the grid; x is kept as it was.
            Vector2 position = new Vector2(grilleDesSucces.anchoredPosition.x, decalageDeLaGrille * echelle);
            if ((grilleDesSucces.anchoredPosition - position).sqrMagnitude > 0.01f)
            {
                grilleDesSucces.anchoredPosition = position;
            }
        }

        private void CablerLesInfobulesDesSucces()
        {
            for (int c = 0; c < cartesDeSucces.Length; c++)
            {
                UI2CarteDeSucces carte = cartesDeSucces[c];
                // Cards without a target or tooltip source are skipped.
                UI2TooltipSource source = SourceDe(carte != null ? carte.cible : null);
                if (source == null) continue;
                // The title first bounds the tooltip to the card's column; hidden cards give empty
                // texts.
                source.LireLeTitre = () =>
                {
                    BornerLInfobulle(carte);
                    if (carte.indice < 0) return string.Empty;
                    return UI2Succes.Titre(carte.Famille, UI2Strings.CurrentLanguageCode());
                };
                source.LireLaDescription = () => carte.indice >= 0
                    ? DescriptionDeLaCarte(carte, UI2Strings.CurrentLanguageCode()) : string.Empty;
            }
            if (infobulle != null)
            {
                // The tooltip asks for obstacles when it places itself.
                infobulle.LireLesObstacles = ObstaclesDeLInfobulle;
            }
        }

        /// <summary>L'infobulle d'une carte est bornée à sa colonne ; sinon à la zone de la page.</summary>
        private void BornerLInfobulle(UI2CarteDeSucces carte)
        {
            if (infobulle == null) return;
            RectTransform colonne = null;
            // Even card indices sit in the left column and odd ones in the right, because the grid
            // has two cards per row.
            if (carte != null && carte.indice >= 0)
            {
                colonne = carte.indice % 2 == 0 ? colonneGauche : colonneDroite;
            }
            // Without a card, or without a column, the tooltip is bounded to the page's tooltip
            // zone.
            infobulle.zoneDeBornage = colonne != null ? colonne : zoneDeLInfobulle;
            infobulle.retraitDeBornage = 0f;
        }

        private IList<UnityEngine.RectTransform> ObstaclesDeLInfobulle()
        {
            // One list instance is cleared and reused on each call, so callers should not keep it.
            obstaclesDeLInfobulle.Clear();
            // On the leaderboard, the ladder's names, emblems and thresholds are obstacles, plus
            // the "you" bubble while it is visible.
            if (onglet == Onglet.Classement)
            {
                var bandeau = bulleToi != null ? bulleToi.GetComponent<CanvasGroup>() : null;
                if (bandeau != null && bandeau.alpha > 0f) obstaclesDeLInfobulle.Add(bulleToi);
                foreach (TextMeshProUGUI nom in nomsDeLEchelle) if (nom != null) obstaclesDeLInfobulle.Add(nom.rectTransform);
                foreach (UnityEngine.UI.Image emblem in emblemesDeLEchelle) if (emblem != null) obstaclesDeLInfobulle.Add(emblem.rectTransform);
                foreach (TextMeshProUGUI seuil in seuilsDeLEchelle) if (seuil != null) obstaclesDeLInfobulle.Add(seuil.rectTransform);
                return obstaclesDeLInfobulle;
            }
            // The profile tab has no obstacles.
            if (onglet != Onglet.Succes) return obstaclesDeLInfobulle;
            for (int k = 0; k < cartesDeSucces.Length; k++)
            {
                // On achievements, the claim buttons of shown cards are obstacles.
                UI2ButtonStyle b = cartesDeSucces[k] != null && cartesDeSucces[k].indice >= 0 ? cartesDeSucces[k].ReclamerMontre : null;
                if (b != null) obstaclesDeLInfobulle.Add(b.transform as RectTransform);
            }
            return obstaclesDeLInfobulle;
        }

        /// <summary>Le texte de l'infobulle d'une carte : la famille entière, ses paliers, leur gain et leur état.</summary>
        public static string DescriptionDeLaCarte(UI2CarteDeSucces carte, string langue)
        {
            UI2FamilleDeSucces famille = carte.Famille;
            // The text starts with the family description, then adds one line per tier.
            var detail = new StringBuilder(UI2Succes.Description(famille, langue));
            string[] romains = { "I", "II", "III", "IV", "V", "VI" };
            bool aReclamer = false;
            if (famille.paliers != null) for (int rang = 0; rang < famille.paliers.Count; rang++)
            {
                UI2PalierDeSucces palier = famille.paliers[rang];
                // A tier's state is "Claimed", then "to claim" once reached. Otherwise it is the
                // target tier's name for key-based families, or the progress "n / target" with n
                // clamped to 0..target; for example, 7 toward 25 gives "7 / 25".
                string etat = palier.reclame ? UI2Strings.Resolve("ui2_v9_reclame", langue, "Claimed")
                    : palier.atteint ? UI2Strings.Resolve("ui2_pc_a_reclamer", langue, "to claim")
                    : famille.progressionParCle ? (!string.IsNullOrEmpty(palier.cleCible) ? UI2PaliersDuClasse.Nom(palier.cleCible, langue) : string.Empty)
                    : Nombre(Mathf.Clamp(famille.progression, 0, palier.cible)) + " / " + Nombre(palier.cible);
                aReclamer |= palier.AReclamer;
                if (detail.Length > 0) detail.Append('\n');
                detail.Append(rang < romains.Length ? romains[rang] : (rang + 1).ToString()).Append(" · ")
                    .Append(UI2Succes.Libelle(palier, langue));
                if (palier.baps > 0)
                    detail.Append(" · ").Append(UI2Strings.Format("ui2_v9_pieces", langue, "{0} Coins", Nombre(palier.baps)));
                if (etat.Length > 0) detail.Append(" · ").Append(etat);
            }
            // La touche de réclamation, sauf au tactile.
            if (aReclamer && UI2Peripherique.Courant != UI2Peripherique.Genre.Tactile) detail.Append('\n')
                .Append(UI2Strings.Resolve("ui2_v9_touche_reclamer", langue, "Enter or X: claim"));
            // A claim hint line is appended only when some tier is claimable and the current
            // device is not touch.
            return detail.ToString();
        }

        // ---------------------------------------------------------------
        // Le chrome, la bande et les pièces qui cèdent
        // ---------------------------------------------------------------
        public override RectTransform HoteDesToasts { get { return UI2ChromeDuPc.ColonneDesToastsDe(Wrapper); } }

        public RectTransform PiluleDesSoldes
        {
            get
            {
                // The pill is the nearest UI2Surface above the coin label, or null when there is
                // no label or no surface.
                return soldePieces != null && soldePieces.GetComponentInParent<UI2Surface>() != null
                    ? soldePieces.GetComponentInParent<UI2Surface>().transform as RectTransform : null;
            }
        }

        /// <summary>
        /// The page draws its own selection mark whenever a focus ring is assigned.
        /// </summary>
        public bool MarqueDeSelectionActive { get { return anneauDeFocus != null; } }

        protected override bool SeCacheHorsDeLAffichage { get { return true; } }

        public void PiecesQuiCedent(List<UI2RechercheVisible.PieceQuiCede> pieces)
        {
            // Only the phone layout gives pieces to the search band; on PC the list is left
            // unchanged.
            if (!telephone) return;
            if (onglet == Onglet.Succes)
            {
                // Paths are relative to Wrapper/Cadre/Devant, and missing paths are skipped. The
                // boolean is passed through to each PieceQuiCede; the panels, columns and the
                // window get true, the header and message false.
                Ceder(pieces, "OngletSucces/Panneau", raccourcit: true);
                Ceder(pieces, "OngletSucces/Contenu/ColonneGauche", raccourcit: true);
                Ceder(pieces, "OngletSucces/Contenu/ColonneDroite", raccourcit: true);
                if (fenetreDesSucces != null) pieces.Add(new UI2RechercheVisible.PieceQuiCede(fenetreDesSucces, true));
                Ceder(pieces, "OngletSucces/Contenu/Tete", raccourcit: false);
                Ceder(pieces, "OngletSucces/Contenu/Message", raccourcit: false);
            }
            else if (onglet == Onglet.Classement)
            {
                // On the leaderboard tab, the mode row and the two season pieces are handed over;
                // the profile tab hands over nothing.
                Ceder(pieces, "OngletClassement/Modes", raccourcit: false);
                Ceder(pieces, "OngletClassement/Saison", raccourcit: true);
                Ceder(pieces, "OngletClassement/GroupeDeLaSaison", raccourcit: false);
            }
        }

        /// <summary>Au téléphone, sur le Profil, la bande se place entre la carte et la créature si elle y tient.</summary>
        public bool PlaceDeLaBande(RectTransform porteur, Rect bande, out float centreX)
        {
            // Only on phone, on the profile tab, with a holder.
            centreX = 0f;
            if (!telephone || onglet != Onglet.Profil || porteur == null) return false;
            RectTransform carte = transform.Find("Wrapper/Cadre/Devant/OngletProfil/Contenu/RegionCarte/Carte") as RectTransform;
            RectTransform laCreature = transform.Find("Wrapper/Cadre/GroupeDeLaCreature/Creature") as RectTransform;
            Rect boiteCarte, boiteCreature;
            // Both the card and the creature must be found and measurable in the holder's space.
            if (carte == null || laCreature == null || !UI2Bandeau.LireLaBoite(porteur, carte, out boiteCarte)
                || !UI2Bandeau.LireLaBoite(porteur, laCreature, out boiteCreature)) return false;
            float gauche = boiteCarte.xMax;
            float droite = boiteCreature.xMin;
            // The strip fits only if the gap between the card's right edge and the creature's left
            // edge is at least its width. For example, card xMax 400, creature xMin 700 and strip
            // width 250 give centreX 550.
            if (droite - gauche < bande.width) return false;
            centreX = (gauche + droite) * 0.5f;
            return true;
        }

        /// <summary>Au PC, la colonne libre de la bande : à droite de la rangée des onglets, avant le rail et le contenu visible.</summary>
        public bool ColonneDeLaBandeAuPc(RectTransform porteur, out float gauche, out float droite)
        {
            // Only on PC, with the tab row, the chrome and its rail all present and measurable.
            gauche = droite = 0f;
            RectTransform rangee = transform.Find("Wrapper/Devant/Rangee") as RectTransform;
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(porteur);
            Rect rail;
            if (telephone || porteur == null || rangee == null || chrome == null || chrome.rail == null
                || !UI2Bandeau.LireLaBoite(porteur, chrome.rail, out rail)) return false;
            float bordDroit = float.MinValue;
            float haut = float.MinValue;
            float bas = float.MaxValue;
            var pieces = new List<UnityEngine.UI.Graphic>();
            rangee.GetComponentsInChildren(false, pieces);
            // Keeps the right-most visible graphic of the tab row and takes its top and bottom as
            // the band's height.
            for (int i = 0; i < pieces.Count; i++)
            {
                Rect boite;
                if (PieceVisible(pieces[i], porteur, out boite) && boite.xMax > bordDroit)
                {
                    bordDroit = boite.xMax;
                    haut = boite.yMax;
                    bas = boite.yMin;
                }
            }
            // A tab row with nothing visible gives no column.
            if (bordDroit == float.MinValue) return false;
            // The column starts 24 units right of the row and ends 24 units left of the rail.
            gauche = bordDroit + 24f;
            droite = rail.xMin - 24f;
            // The panel is found by the enum name, for example "OngletClassement".
            RectTransform panneau = transform.Find("Wrapper/Devant/Onglet" + onglet.ToString()) as RectTransform;
            if (panneau != null)
            {
                pieces.Clear();
                panneau.GetComponentsInChildren(false, pieces);
                for (int i = 0; i < pieces.Count; i++)
                {
                    Rect boite;
                    // Any visible graphic in the active panel that overlaps the band vertically
                    // and reaches past the left edge pulls the right edge to 24 units before it.
                    if (PieceVisible(pieces[i], porteur, out boite) && boite.yMax > bas && boite.yMin < haut && boite.xMax > gauche)
                    {
                        droite = Mathf.Min(droite, boite.xMin - 24f);
                    }
                }
            }
            // Succeeds only when some width remains.
            return droite > gauche;
        }

        private bool PieceVisible(UnityEngine.UI.Graphic g, RectTransform porteur, out Rect boite)
        {
            boite = default(Rect);
            // A graphic counts only when it is enabled, at least 5% opaque, and, for text, not
            // blank.
            if (g == null || !g.enabled || g.color.a < 0.05f) return false;
            TMP_Text texte = g as TMP_Text;
            if (texte != null && string.IsNullOrWhiteSpace(texte.text)) return false;
            float alpha = 1f;
            // CanvasGroup alphas multiply up to the page root. For example, two groups at 0.2 give
            // 0.04, below the 0.05 threshold, so the graphic is treated as invisible.
            for (Transform t = g.transform; t != null && t != transform; t = t.parent)
            {
                CanvasGroup groupe = t.GetComponent<CanvasGroup>();
                if (groupe != null) alpha *= groupe.alpha;
            }
            // It also needs a measurable box larger than half a unit on each side.
            return alpha >= 0.05f && UI2Bandeau.LireLaBoite(porteur, g.rectTransform, out boite)
                && boite.width > 0.5f && boite.height > 0.5f;
        }

        private void Ceder(List<UI2RechercheVisible.PieceQuiCede> pieces, string chemin, bool raccourcit)
        {
            // Paths are relative to Wrapper/Cadre/Devant; missing pieces are skipped.
            RectTransform piece = transform.Find("Wrapper/Cadre/Devant/" + chemin) as RectTransform;
            if (piece != null) pieces.Add(new UI2RechercheVisible.PieceQuiCede(piece, raccourcit));
        }

        public override bool EstUneSousPageDeSection { get { return true; } }

        public static bool Disponible
        {
            // True when the menu catalog has this page registered.
            get { return UI2Menus.Has(CatalogName); }
        }

        // --------------------------------------------------------------
        // L'état : l'onglet actif et le mode de classement montré.
        // ---
        public Onglet OngletActif { get { return onglet; } }
        /// <summary>
        /// The mode's string key, used for cache reads, reloads and change events.
        /// </summary>
        public string ModeMontre { get { return Modes[indiceDuMode]; } }
        private Onglet onglet;
        private int indiceDuMode;
        private bool cable;
        private DG.Tweening.Sequence fondu;
        private string langueDeLaRangee;
        /// <summary>
        /// Static requests set by Demander. They survive until Ouvrir or PrendreLaDemande consumes
        /// them, so a request made before the page exists still applies.
        /// </summary>
        private static Onglet? ongletDemande;
        private static string modeDemande;
        private static string familleDemandee;
        /// <summary>
        /// Set once Ouvrir has run.
        /// </summary>
        private static bool dejaArrivee;
        /// <summary>
        /// Gap in layout units between balance cells, also reused between the achievement header's
        /// parts.
        /// </summary>
        public const float EcartEntreLesMonnaies = 12f;
        /// <summary>
        /// Last device the key hints were written for; -1 forces the next PoserLesTouches to write
        /// them.
        /// </summary>
        private int appareilDeLaRangee = -1;

        public static bool HorsLigne
        {
            // The override wins over the live network state.
            get { return LeviersDeBanc.horsLigne ?? UI2EtatDuReseau.HorsLigne; }
        }

        public static bool ClasseOuvert
        {
            // The override wins over the "ranked" capability.
            get { return LeviersDeBanc.classeOuvert ?? UI2Capabilities.IsAvailable("ranked"); }
        }

        /// <summary>La clé du palier du joueur dans le premier mode ; <c>null</c> quand Classée est fermée ou le joueur sans palier.</summary>
        public static string CleDuPalierDuJoueur()
        {
            UI2ClassementParMode.Page page;
            // Uses Modes[0] only, and returns null when ranked is closed, there is no page or
            // entry, or the key is not a known tier.
            if (!ClasseOuvert || !UI2ClassementParMode.Lire(Modes[0], out page) || page.moi == null) return null;
            return UI2PaliersDuClasse.Indice(page.moi.TierKey) < 0 ? null : page.moi.TierKey;
        }

        /// <summary>
        /// UTC now, unless the clock override is set.
        /// </summary>
        public static DateTime Maintenant { get { return LeviersDeBanc.maintenant == null ? DateTime.UtcNow : LeviersDeBanc.maintenant(); } }

        public static void Demander(Onglet ongletVoulu, string mode = null, string familleSucces = null)
        {
            // Only stores the request; the tab changes when the page opens or resumes.
            ongletDemande = ongletVoulu;
            modeDemande = mode;
            familleDemandee = familleSucces;
        }

        public static void OublierLaDemande()
        {
            ongletDemande = null;
            modeDemande = null;
            familleDemandee = null;
        }

        public static bool OuvrirSur(Onglet ongletVoulu, string mode = null, string familleSucces = null)
        {
            // The request is stored first, so Ouvrir can read it if opening creates the page
            // fresh.
            Demander(ongletVoulu, mode, familleSucces);
            UI2PageDuProfil page = UI2Menus.Get(CatalogName) as UI2PageDuProfil;
            bool ok = page != null && UI2Menus.OuvrirOuRevenir(CatalogName);
            // When the page is already on top after opening or returning, the request is applied
            // immediately.
            if (ok && UI2Menus.SommetOuvert() == page) page.PrendreLaDemande();
            // A failed open clears the request so it does not apply to a later open.
            if (!ok) OublierLaDemande();
            return ok;
        }

        private void PrendreLaDemande()
        {
            // Without a pending tab nothing is applied, not even a pending mode.
            if (!ongletDemande.HasValue) return;
            Onglet voulu = ongletDemande.Value;
            int mode = Array.IndexOf(Modes, modeDemande ?? string.Empty);
            // The request is cleared before it is applied, so nothing triggered by the tab change
            // can apply it twice; an unknown mode is ignored.
            OublierLaDemande();
            ChoisirLOnglet(voulu);
            if (mode >= 0) ChoisirLeMode(mode);
        }

        public override void Init()
        {
            // After base setup, the page opens on any pending request, then registers with the
            // chrome relay.
            base.Init();
            Ouvrir();
            TenirLaChromeDuRelais();
        }

        protected internal override void AvantLaSortieAnimee()
        {
            base.AvantLaSortieAnimee();
            // The chrome relay is told of the exit after the base class prepares it.
            UI2RelaisDeChrome.TenirALaSortie(this);
        }

        public void Ouvrir()
        {
            // Wiring comes first so buttons, events and tooltips exist before the first paint.
            Cabler();
            // Opens on the requested tab or the profile, and on the requested mode or mode 0. The
            // tab is set directly, so no fade plays.
            onglet = ongletDemande ?? Onglet.Profil;
            int mode = Array.IndexOf(Modes, modeDemande ?? string.Empty);
            indiceDuMode = mode >= 0 ? mode : 0;
            ongletDemande = null;
            modeDemande = null;
            familleDemandee = null;
            // Leftover failure reasons on the cards are cleared.
            foreach (UI2CarteDeSucces carte in cartesDeSucces)
            {
                if (carte != null) carte.PoserLaRaison(string.Empty);
            }
            PoserLActifDuChrome();
            // Reloads are requested before painting, so the first paint shows cache or loading,
            // and change events repaint when data arrives.
            Relire();
            PoserLaCreature();
            Poser();
            // Panels snap to the opening tab without a fade.
            PoserLesOngletsSansFondu();
            dejaArrivee = true;
            // Opening straight on achievements plays the one-time cascade and focuses the first
            // claimable card.
            if (onglet == Onglet.Succes)
            {
                JouerLaCascadeDesSucces();
                FocaliserLaPremiereAReclamer();
            }
        }

        /// <summary>Le focus tombe sur la première carte à réclamer.</summary>
        private void FocaliserLaPremiereAReclamer()
        {
            EventSystem system = EventSystem.current;
            // Nothing happens outside play mode, without an event system, or when no card is
            // claimable.
            if (!Application.isPlaying || system == null || premiereAReclamer < 0
                || premiereAReclamer >= cartesDeSucces.Length) return;
            UI2CarteDeSucces carte = cartesDeSucces[premiereAReclamer];
            // Prefers the card's target, then its visible claim button.
            GameObject cible = carte != null
                ? (carte.cible != null ? carte.cible.gameObject
                      : carte.ReclamerMontre != null ? carte.ReclamerMontre.gameObject : null)
                : null;
            if (cible != null) system.SetSelectedGameObject(cible);
        }

        /// <summary>La créature du joueur, avec sa tenue et sa teinte.</summary>
        private void PoserLaCreature()
        {
            if (creature == null) return;
            string espece = UI2Cosmetiques.CreatureDuJoueur;
            // With no species for the player, the stage is emptied.
            if (string.IsNullOrEmpty(espece)) { creature.Vider(); return; }
            creature.Poser(espece, UI2TailleCreature.Vedette, UI2TenueDesJoueurs.DuJoueurLocal(espece));
            creature.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(espece));
            creature.SuivreLeVisageDuCompte();
        }

        public override void Resume()
        {
            base.Resume();
            PoserLActifDuChrome();
            // A pending request is applied before repainting, so a page returning from another
            // menu lands on the requested tab.
            PrendreLaDemande();
            Poser();
            // The creature is resumed or held according to the tab, because it may have been
            // suspended while covered.
            PoserLaCreatureSelonLOnglet();
            TenirLaChromeDuRelais();
        }

        private void PoserLActifDuChrome()
        {
            UI2ChromeDuPc chrome = UI2RelaisDeChrome.ChromeDe(Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform);
            // Passes -1 as the chrome's active item.
            if (chrome != null) chrome.ChangerLActif(-1);
        }

        private void Relire()
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // Nothing is requested without a client or while offline.
            if (client == null || HorsLigne) return;

            client.RelireLaCarriere();
            client.RelireLeClassement(ModeMontre);
        }

        private void TenirLaChromeDuRelais()
        {
            // A relay failure is logged rather than thrown, so opening or resuming continues.
            try { UI2RelaisDeChrome.TenirALEntree(this); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        protected override void OnDisable()
        {
            // Same for the relay release, which happens before the base class is disabled.
            try { UI2RelaisDeChrome.Relever(this); }
            catch (Exception exception) { Debug.LogException(exception); }
            base.OnDisable();
        }

        public override void Cleanup()
        {
            // The tab fade is stopped and any tooltip hidden before base cleanup.
            ArreterLeFondu();
            CacherLInfobulle();
            base.Cleanup();
        }

        private void Cabler()
        {
            // The flag makes every later call return at once, so handlers are never attached
            // twice.
            if (cable) return;
            cable = true;

            Lier(Bouton(boutonRetour), () => Revenir());
            for (int i = 0; i < onglets.Length; i++)
            {
                int indice = i;
                Lier(Bouton(onglets[i]), () => ChoisirLOnglet((Onglet)indice));
            }
            CablerLeProfil();
            CablerLeClassement();
            CablerLesSucces();
            // Each subscription removes before adding, so repeated activation leaves one handler;
            // the second delegate detaches it.
            LierEvenement("UI2ClassementParMode.Change",
                () => { UI2ClassementParMode.Change -= SurLeClassement; UI2ClassementParMode.Change += SurLeClassement; },
                () => UI2ClassementParMode.Change -= SurLeClassement);
            LierEvenement("UI2EtatsDeDomaine.Change",
                () => { UI2EtatsDeDomaine.Change -= SurLesDonnees; UI2EtatsDeDomaine.Change += SurLesDonnees; },
                () => UI2EtatsDeDomaine.Change -= SurLesDonnees);
            LierEvenement("UI2Peripherique.Change",
                () => { UI2Peripherique.Change -= SurLAppareil; UI2Peripherique.Change += SurLAppareil; },
                () => UI2Peripherique.Change -= SurLAppareil);
            CablerLesInfobulles();
        }

        private void SurLeClassement(string mode)
        {
            // Le mode montré et le premier mode (celui de la ligne du profil) repeignent la page.
            if (string.Equals(mode, ModeMontre, StringComparison.Ordinal)
                || string.Equals(mode, Modes[0], StringComparison.Ordinal))
            {
                // Only changes to the shown mode or to Modes[0] repaint the page; other modes are
                // ignored.
                Poser();
            }
        }

        private void SurLesDonnees()
        {
            Poser();
        }

        /// <summary>
        /// Clearing the cached device makes PoserLesTouches rewrite the key hints.
        /// </summary>
        private void SurLAppareil() { appareilDeLaRangee = -1; PoserLaRangee(); }

        private static UnityEngine.UI.Button Bouton(UI2ButtonStyle style)
        {
            // Returns null for a missing style or one without a Button component.
            return style != null ? style.GetComponent<UnityEngine.UI.Button>() : null;
        }

        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            // The tab row is laid out first and again at the end, because the achievements tab's
            // width depends on AReclamerVisibles, which PoserLesSucces recomputes.
            PoserLaRangee();
            PoserLesSoldes();
            PoserLeProfil(langue);
            PoserLeClassement(langue);
            PoserLesSucces(langue);
            PoserLaRangee();
        }

        /// <summary>La rangée des onglets : l'emblème du palier, les libellés, leurs boîtes, les gouttes et les touches.</summary>
        private void PoserLaRangee()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            UI2ClassementParMode.Page page;
            // The row emblem uses the shown mode's tier, only when ranked is open.
            string cleDuMoi = ClasseOuvert && UI2ClassementParMode.Lire(ModeMontre, out page) && page.moi != null ? page.moi.TierKey : null;
            UI2Clair.Profil9.Profil profil = telephone ? UI2Clair.Profil9.Telephone : UI2Clair.Profil9.Pc;
            PoserLEmbleme(emblemeDOnglet, UI2PaliersDuClasse.Indice(cleDuMoi) >= 0 ? cleDuMoi : null,
                profil.emblemeDOnglet, false);

            float[] largeurs = new float[onglets.Length];
            for (int i = 0; i < onglets.Length && i < motsDesOnglets.Length; i++)
            {
                TextMeshProUGUI mot = motsDesOnglets[i];
                if (mot == null) continue;
                bool actif = i == (int)onglet;
                string libelle = UI2Strings.Resolve(TermesDesOnglets[i], langue, ReplisDesOnglets[i]);
                // The active tab's label is upper-cased in the page language and uses the active
                // font, with the font's material applied along with it.
                Ecrire(mot, actif ? libelle.ToUpper(Culture(langue)) : libelle);
                TMP_FontAsset police = actif ? policeActive : policeInactive;
                if (police != null && mot.font != police) { mot.font = police; mot.fontSharedMaterial = police.material; }
                mot.color = actif ? UI2Clair.EcrinHybride.Accent : UI2Clair.Encre;
                // Tab width is label width in layout units plus 32 of padding.
                float largeur = mot.GetPreferredValues(mot.text).x / echelle + 32f;
                // The leaderboard tab widens for the emblem plus its gap when the emblem shows.
                if (i == 2 && emblemeDOnglet != null && emblemeDOnglet.enabled)
                    largeur += profil.emblemeDOnglet + profil.ecartEmblemeDOnglet;
                // The achievements tab widens for its badge when claims exist and another tab is
                // active. For example, a 100-unit label on PC with the badge gives 100 + 32 + 34 +
                // 6 = 172.
                if (i == 1 && onglet != Onglet.Succes && AReclamerVisibles > 0)
                    // La place de la pastille de l'onglet.
                    largeur += 34f * (telephone ? 1.1785715f : 1f) + 6f;
                // Widths are rounded up before layout.
                largeurs[i] = Mathf.Ceil(largeur);
            }
            Rect ligneDesEtats;
            // The layout returns one box per tab and a box for the key-hint row.
            Rect[] boites = UI2MiseEnPageDuProfil.PoserLesOnglets(largeurs, telephone, out ligneDesEtats);
            for (int i = 0; i < onglets.Length && i < boites.Length; i++)
            {
                if (onglets[i] == null) continue;
                PoserLaBoite(onglets[i].transform as RectTransform, boites[i]);
                // actifPermanent is cleared on every tab button here.
                onglets[i].actifPermanent = false;
                // La goutte sous l'onglet actif, invisible ailleurs.
                if (i < gouttesDesOnglets.Length && gouttesDesOnglets[i] != null)
                {
                    // Only the active tab's drop is drawn; the others have their image disabled.
                    bool active = i == (int)onglet;
                    UnityEngine.UI.Image goutte = gouttesDesOnglets[i].GetComponent<UnityEngine.UI.Image>();
                    if (goutte != null && goutte.enabled != active) goutte.enabled = active;
                }
            }
            // The key hints are placed through the CanvasGroup above toucheApres, and only when
            // the layout gave that row a width.
            var groupeEtats = toucheApres != null ? toucheApres.GetComponentInParent<CanvasGroup>() : null;
            if (groupeEtats != null && ligneDesEtats.width > 0f)
                PoserLaBoite(groupeEtats.transform as RectTransform, ligneDesEtats);
            // The key hints are rewritten only when the device changed, and the mode row is laid
            // out on every call.
            PoserLesTouches();
            PoserLesModes(langue);
        }

        /// <summary>La pilule des soldes du téléphone.</summary>
        private void PoserLesSoldes()
        {
            // Pages without any balance label skip this.
            if (soldePieces == null && soldeCredits == null && soldeJetons == null) return;
            string marque = "wallet";
            // When the wallet is not displayable, each cell shows the neutral mark instead of a
            // number.
            bool montre = UI2EtatVisible.DonneeAffichable(marque);
            string neutre = UI2EtatVisible.MarqueDe(marque);
            Ecrire(soldePieces, montre ? Nombre(UI2Stubs.Or) : neutre);
            Ecrire(soldeCredits, montre ? Nombre(UI2Stubs.CristalViolet) : neutre);
            Ecrire(soldeJetons, montre ? Nombre(UI2Stubs.CristalBleu) : neutre);
            RangerLaPiluleDesSoldes(soldePieces, soldeCredits, soldeJetons);
        }

        /// <summary>Les cellules de la pilule à la largeur de leurs chiffres, l'ensemble centré dans la ligne.</summary>
        internal static void RangerLaPiluleDesSoldes(params TextMeshProUGUI[] chiffres)
        {
            RectTransform ligne = null;
            float largeurUtile = 0f;
            int prise = 0;
            foreach (TextMeshProUGUI chiffre in chiffres)
            {
                // Expected nesting: digit label → box → cell → row. A chiffre without that chain
                // is skipped.
                RectTransform boite = chiffre != null ? chiffre.rectTransform.parent as RectTransform : null;
                RectTransform cellule = boite != null ? boite.parent as RectTransform : null;
                if (cellule == null) continue;
                ligne = cellule.parent as RectTransform;
                // Each cell takes its box's x offset plus the rounded text width.
                largeurUtile += boite.anchoredPosition.x + Mathf.Ceil(chiffre.GetPreferredValues(chiffre.text).x);
                prise++;
            }
            // With no usable cell, nothing moves.
            if (ligne == null || prise == 0) return;
            largeurUtile += EcartEntreLesMonnaies * (prise - 1);
            // The leftover width is split evenly on both sides, floored at 0. For example, a
            // 300-wide row with two cells of 20 + 60 and 20 + 40 needs 152 with one gap, so the
            // first cell starts at 74.
            float apres = Mathf.Max(0f, (ligne.rect.width - largeurUtile) * 0.5f);
            foreach (TextMeshProUGUI chiffre in chiffres)
            {
                RectTransform boite = chiffre != null ? chiffre.rectTransform.parent as RectTransform : null;
                RectTransform cellule = boite != null ? boite.parent as RectTransform : null;
                if (cellule == null) continue;
                float largeur = Mathf.Ceil(chiffre.GetPreferredValues(chiffre.text).x);
                boite.sizeDelta = new Vector2(largeur + 2f, boite.sizeDelta.y);
                cellule.anchoredPosition = new Vector2(apres, cellule.anchoredPosition.y);
                cellule.sizeDelta = new Vector2(boite.anchoredPosition.x + largeur, cellule.sizeDelta.y);
                // Cells are packed left to right from that start: the first cell is 80 wide at 74,
                // and the next starts at 166 and is 60 wide.
                apres += cellule.sizeDelta.x + EcartEntreLesMonnaies;
            }
        }

        /// <summary>Les touches des bords de la rangée, reposées quand l'appareil change.</summary>
        private void PoserLesTouches()
        {
            int appareil = (int)UI2Peripherique.Courant;
            // Nothing is rewritten until the device changes or the cache is cleared.
            if (appareil == appareilDeLaRangee) return;
            appareilDeLaRangee = appareil;
            bool manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            bool clavier = UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris;
            // Hints show on PC with a gamepad or keyboard and mouse; on phone or touch their group
            // goes transparent.
            bool visible = !telephone && (manette || clavier);
            // Gamepad shows LT, RT and B; keyboard shows Q, E and the localized Esc.
            EcrireLaTouche(toucheAvant, manette ? "LT" : "Q", visible);
            EcrireLaTouche(toucheApres, manette ? "RT" : "E", visible);
            EcrireLaTouche(toucheRetour, manette ? "B" : UI2Strings.Resolve("ui2_touche_esc", UI2Strings.CurrentLanguageCode(), "Esc"), visible);
        }

        private static void EcrireLaTouche(TextMeshProUGUI lettre, string valeur, bool visible)
        {
            if (lettre == null) return;
            Ecrire(lettre, valeur);
            CanvasGroup groupe = lettre.GetComponentInParent<CanvasGroup>();
            // Only the parent group's alpha changes; interactivity is left alone.
            if (groupe != null) groupe.alpha = visible ? 1f : 0f;
        }

        // --------------------------------------------------------------
        // L'interaction
        // --------------------------------------------------------------
        public void ChoisirLOnglet(Onglet voulu)
        {
            // Choosing the active tab does nothing.
            if (voulu == onglet) return;
            int ancien = (int)onglet;
            // Un classement en échec est relu en y revenant.
            if (voulu == Onglet.Classement && UI2ClassementParMode.AEchoue(ModeMontre))
            {
                // A leaderboard whose last fetch failed is retried when the tab is opened, when
                // online and a client exists.
                UI2ClassementParMode.OublierLEchec(ModeMontre);
                UI2BackendClient client = UI2BackendClient.Courant;
                if (client != null && !HorsLigne) client.RelireLeClassement(ModeMontre);
            }
            // The selection is captured before repainting so focus can be moved out of the old
            // panel afterward.
            GameObject focus = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            onglet = voulu;
            // Painting order: tooltip hidden, tab row, achievements (its header and badge depend
            // on the tab), creature, focus graph, search band notice, then any running fade
            // stopped.
            CacherLInfobulle();
            PoserLaRangee();
            PoserLesSucces(UI2Strings.CurrentLanguageCode());
            PoserLaCreatureSelonLOnglet();
            CoudreLOnglet();
            UI2RechercheVisible.LaPageAChange(this);
            ArreterLeFondu();

            // Entering achievements plays the cascade if it has not played yet.
            if (onglet == Onglet.Succes) JouerLaCascadeDesSucces();

            // With motion allowed, the fade lasts 0.22 s plus the drop slide; otherwise 0.16 s.
            bool glisse = UI2Motion.DeplacementClair(1f) > 0f;
            float duree = UI2Motion.DureeClaire(glisse ? 0.22f : 0.16f);
            // With zero duration or animation off, the panels snap and focus follows at once.
            if (duree <= 0f || !UI2Mouvement.Anime)
            {
                PoserLesOngletsSansFondu();
                SuivreLeFocusALOnglet(focus, ancien);
                return;
            }
            fondu = UI2Motion.Sequence(gameObject);
            RectTransform goutte = (int)onglet < gouttesDesOnglets.Length ? gouttesDesOnglets[(int)onglet] : null;
            // The drop slides only when motion is allowed and both tab buttons and the new drop
            // exist.
            if (glisse && goutte != null && ancien < onglets.Length && onglets[ancien] != null && onglets[(int)onglet] != null)
            {
                // La goutte part du centre de l'onglet quitté.
                RectTransform quitte = onglets[ancien].transform as RectTransform;
                RectTransform entree = onglets[(int)onglet].transform as RectTransform;
                // The drop starts at the old tab's centre measured from the new tab's centre, then
                // slides to 0. For example, old centre 150 and new centre 400 start it at −250.
                float depart = quitte.anchoredPosition.x + quitte.sizeDelta.x * 0.5f - (entree.anchoredPosition.x + entree.sizeDelta.x * 0.5f);
                goutte.anchoredPosition = new Vector2(depart, goutte.anchoredPosition.y);
                fondu.Join(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOAnchorPosX(goutte, 0f, UI2Motion.DureeClaire(0.16f)), DG.Tweening.Ease.OutQuad));
            }
            for (int i = 0; i < panneaux.Length; i++)
            {
                CanvasGroup panneau = panneaux[i];
                if (panneau == null) continue;
                bool actif = i == (int)onglet;
                // Input switches at once, while only the old and new panels fade; every other
                // panel snaps to 0.
                TenirLeGroupe(panneau, actif);
                if (i == ancien || actif) fondu.Join(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOFade(panneau, actif ? 1f : 0f, duree), DG.Tweening.Ease.OutQuad));
                else panneau.alpha = 0f;
            }
            // The creature's group fades in on the profile tab and out elsewhere, with the panels.
            if (groupeDeLaCreature != null) fondu.Join(DG.Tweening.TweenSettingsExtensions.SetEase(DG.Tweening.DOTweenModuleUI.DOFade(groupeDeLaCreature, onglet == Onglet.Profil ? 1f : 0f, duree), DG.Tweening.Ease.OutQuad));
            SuivreLeFocusALOnglet(focus, ancien);
        }

        /// <summary>Le focus resté dans le panneau quitté passe à la première région du nouvel onglet, ou à son bouton.</summary>
        private void SuivreLeFocusALOnglet(GameObject selectionAvant, int avant)
        {
            EventSystem system = EventSystem.current;
            // Focus moves only if the selection is unchanged since before the tab change and lay
            // inside the panel being left.
            if (system == null || selectionAvant == null || system.currentSelectedGameObject != selectionAvant) return;
            if (avant < 0 || avant >= panneaux.Length || panneaux[avant] == null) return;
            if (!selectionAvant.transform.IsChildOf(panneaux[avant].transform)) return;
            // The target is the new tab's first region, or the tab's own button when the region
            // resolves to nothing.
            UI2RegionDeFocus region = (int)onglet < premieresRegionsDesOnglets.Length ? premieresRegionsDesOnglets[(int)onglet] : null;
            UnityEngine.UI.Selectable cible = region != null ? region.Resoudre() : null;
            if (cible == null && (int)onglet < onglets.Length && onglets[(int)onglet] != null)
                cible = onglets[(int)onglet].GetComponent<UnityEngine.UI.Selectable>();
            if (cible != null) system.SetSelectedGameObject(cible.gameObject);
        }

        /// <summary>L'onglet voisin dans le sens donné, en boucle.</summary>
        public void ChangerDOnglet(int sens)
        {
            int total = Enum.GetValues(typeof(Onglet)).Length;
            // The double modulo keeps negative steps in range. For example, Profil (0) with sens
            // −1 gives (−1 % 3 + 3) % 3 = 2, the leaderboard.
            ChoisirLOnglet((Onglet)((((int)onglet + Math.Sign(sens)) % total + total) % total));
        }

        /// <summary>La pose des panneaux sans fondu.</summary>
        public void PoserLesOngletsSansFondu()
        {
            // Any slide is stopped and drops are reset before panels snap.
            ArreterLeFondu();
            for (int i = 0; i < panneaux.Length; i++)
            {
                if (panneaux[i] == null) continue;
                panneaux[i].alpha = i == (int)onglet ? 1f : 0f;
                TenirLeGroupe(panneaux[i], i == (int)onglet);
            }
            // The creature's group is visible only on the profile tab.
            if (groupeDeLaCreature != null) groupeDeLaCreature.alpha = onglet == Onglet.Profil ? 1f : 0f;
            PoserLaCreatureSelonLOnglet();
            CoudreLOnglet();
        }

        /// <summary>Les sorties de la rangée vers la première région de l'onglet actif, et vers les modes au Classement.</summary>
        public void CoudreLOnglet()
        {
            // Without a tab-row region there is no focus graph to update.
            if (regionDeLaRangee == null) return;
            var sorties = new List<UI2RegionDeFocus.Sortie>();
            if (regionDeLaRangee.sorties != null)
                foreach (UI2RegionDeFocus.Sortie s in regionDeLaRangee.sorties)
                    if (s.region != regionDesModes && Array.IndexOf(premieresRegionsDesOnglets, s.region) < 0) sorties.Add(s);
            UI2RegionDeFocus premiere = (int)onglet < premieresRegionsDesOnglets.Length ? premieresRegionsDesOnglets[(int)onglet] : null;
            // Down from the tab row leads to the active tab's first region; on the leaderboard,
            // right leads to the modes.
            if (premiere != null) sorties.Add(new UI2RegionDeFocus.Sortie(UI2RegionDeFocus.Direction.Bas, premiere));
            if (onglet == Onglet.Classement && regionDesModes != null) sorties.Add(new UI2RegionDeFocus.Sortie(UI2RegionDeFocus.Direction.Droite, regionDesModes));
            regionDeLaRangee.sorties = sorties.ToArray();
            // The graph is stitched again and list edges updated, since scrolling and tab changes
            // call this.
            UI2CoutureDesRegions.Coudre(transform);
            OuvrirLesBordsDesListes();
        }

        /// <summary>Le nombre de lignes visibles d'une liste focusable (historique ou top).</summary>
        public int RangeesVisibles(int liste)
        {
            // The count comes from the layout's row boxes for the chosen list, and is 0 without
            // them.
            UnityEngine.Rect[] boites = liste == ListeHistorique ? Mise.rangeesHistorique : Mise.rangeesTop;
            return boites == null ? 0 : boites.Length;
        }

        /// <summary>Le défilement d'une liste quand le focus atteint son bord.</summary>
        public bool DefilerAuFocus(int liste, int sens)
        {
            // Lets focus navigation scroll the list when it reaches an edge; it returns false when
            // the list cannot move further.
            return liste == ListeHistorique ? FaireDefilerLHistorique(sens) : FaireDefilerLeTop(sens);
        }

        /// <summary>Les bords d'une liste qui a une suite ne sortent plus du focus : la liste défile à la place.</summary>
        private void OuvrirLesBordsDesListes()
        {
            // History edges are updated only when the visible count fits inside the row
            // components.
            int visibles = RangeesVisibles(ListeHistorique);
            if (visibles > 0 && visibles <= lignesDHistorique.Length)
                Border(lignesDHistorique[0], lignesDHistorique[visibles - 1],
                    debutDeLHistorique > 0, debutDeLHistorique + visibles < PartiesDeLHistorique);
            int top = RangeesVisibles(ListeTop);
            // The top list follows the same rule using pageMontree's line count, and only when
            // both edge rows exist.
            if (top > 0 && top <= rangeesDuTop.Length && rangeesDuTop[0] != null && rangeesDuTop[top - 1] != null)
                Border(rangeesDuTop[0].bouton, rangeesDuTop[top - 1].bouton,
                    debutDuTop > 0, pageMontree != null && debutDuTop + top < pageMontree.lignes.Count);
        }

        private static void Border(Component premiere, Component derniere, bool avant, bool apres)
        {
            UnityEngine.UI.Selectable haut = premiere != null ? premiere.GetComponent<UnityEngine.UI.Selectable>() : null;
            UnityEngine.UI.Selectable bas = derniere != null ? derniere.GetComponent<UnityEngine.UI.Selectable>() : null;
            // Navigation is a struct, so it is copied, changed and assigned back. Only the cleared
            // direction changes; nothing here restores a cleared link.
            if (avant && haut != null) { UnityEngine.UI.Navigation n = haut.navigation; n.selectOnUp = null; haut.navigation = n; }
            if (apres && bas != null) { UnityEngine.UI.Navigation n = bas.navigation; n.selectOnDown = null; bas.navigation = n; }
        }

        private static void TenirLeGroupe(CanvasGroup g, bool actif)
        {
            // Called with the tab state so hidden panels neither receive clicks nor take focus.
            g.interactable = actif;
            g.blocksRaycasts = actif;
        }

        /// <summary>La créature ne vit que sur l'onglet Profil, page visible.</summary>
        private void PoserLaCreatureSelonLOnglet()
        {
            if (creature == null) return;
            // The creature runs only on the profile tab while the page is not hidden; otherwise it
            // is suspended, and held only when the tab is not the profile.
            if (onglet == Onglet.Profil && !EstCache) { creature.Retenir(false); creature.ReprendreApresLaCache(); }
            else
            {
                creature.SuspendreSousLaCache();
                if (onglet != Onglet.Profil) creature.Retenir(true);
            }
        }

        private void ArreterLeFondu()
        {
            // Killing the sequence leaves tweens mid-way, so each drop is snapped back to x 0.
            if (fondu != null) { DG.Tweening.TweenExtensions.Kill(fondu); fondu = null; }
            for (int i = 0; i < gouttesDesOnglets.Length; i++)
            {
                if (gouttesDesOnglets[i] != null && gouttesDesOnglets[i].anchoredPosition.x != 0f)
                    gouttesDesOnglets[i].anchoredPosition = new Vector2(0f, gouttesDesOnglets[i].anchoredPosition.y);
            }
        }

        /// <summary>Le retour ferme la page quand elle est au sommet.</summary>
        public void Revenir()
        {
            // Only the top menu closes; a covered page ignores the request.
            if (IsTopMenu()) UI2Menus.CloseTop();
        }

        public void PoserLaBoite(RectTransform r, Rect b)
        {
            if (r == null) return;
            // Anchors and pivot are forced to the top-left, so the box's layout position maps
            // directly to the anchored position.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            // For example, box (130, 40, 200, 50) with origineX 10 and echelle 1.5 gives position
            // (180, −60) and size (300, 75). Changes under 0.1 px are not written.
            Vector2 position = new Vector2((b.xMin - origineX) * echelle, -b.yMin * echelle);
            Vector2 dimension = new Vector2(b.width * echelle, b.height * echelle);
            if ((r.anchoredPosition - position).sqrMagnitude > 0.01f) r.anchoredPosition = position;
            if ((r.sizeDelta - dimension).sqrMagnitude > 0.01f) r.sizeDelta = dimension;
        }

        /// <summary>La mise en page de la variante, calculée une fois.</summary>
        public UI2MiseEnPageDuProfil.Page Mise
        {
            get
            {
                // Computed from zone and telephone on first read and cached for the life of the
                // component.
                if (!miseCalculee)
                {
                    mise = UI2MiseEnPageDuProfil.Calculer(zone, telephone);
                    miseCalculee = true;
                }
                return mise;
            }
        }

        private UI2MiseEnPageDuProfil.Page mise;
        private bool miseCalculee;

        // --------------------------------------------------------------
        // Outillage partagé
        // --------------------------------------------------------------
        internal static void Ecrire(TMP_Text texte, string valeur)
        {
            // Null is written as empty, and the text is assigned only when it differs, which keeps
            // TextMeshPro from rebuilding unchanged labels.
            if (texte != null && !string.Equals(texte.text, valeur ?? string.Empty, StringComparison.Ordinal)) texte.text = valeur ?? string.Empty;
        }

        /// <summary>
        /// Shows or hides a group fully: alpha 1 or 0 with raycasts and interactivity matching.
        /// Alpha is written only when it differs.
        /// </summary>
        internal static void Montrer(CanvasGroup groupe, bool visible)
        {
            if (groupe == null) return;
            float apres = visible ? 1f : 0f;
            if (!Mathf.Approximately(groupe.alpha, apres)) groupe.alpha = apres;
            groupe.blocksRaycasts = visible;
            groupe.interactable = visible;
        }

        internal static string Nombre(int n)
        {
            // All numbers on the page share the hub screen's formatting.
            return UI2HubScreen.Nombre(n);
        }

        /// <summary>
        /// The fill stretches from the left by moving its right anchor; the value is clamped to
        /// 0..1, so 0.48 sets anchorMax.x to 0.48, −0.2 gives 0 and 1.3 gives 1.
        /// </summary>
        internal static void PoserLaJauge(RectTransform remplissage, float part)
        {
            if (remplissage == null) return;
            remplissage.anchorMin = new Vector2(0f, 0f);
            float apres = Mathf.Clamp01(part);
            if (!Mathf.Approximately(remplissage.anchorMax.x, apres) || !Mathf.Approximately(remplissage.anchorMax.y, 1f))
                remplissage.anchorMax = new Vector2(apres, 1f);
            // Offsets are zeroed so the anchors alone decide the fill's size.
            remplissage.offsetMin = remplissage.offsetMax = Vector2.zero;
        }

    }
}
