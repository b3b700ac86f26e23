/*
 * Runs a development-only capture when the screen environment variable is set, and stays idle
 * otherwise. OnBootstrapReady starts CaptureRoutine. That coroutine waits for the boot menus,
 * opens the requested screen and applies optional gestures (tab, pasted code, hover, modal,
 * focus), measures frame cost and then calls Declic once, or once per glass matrix variant, before
 * quitting with exit code 0. Nested coroutines cannot return values, so they report failure
 * through the static flags EchecDOnglet, fondEnEchec and DeclicReussi, which the caller reads
 * right after each yield return. Most failures log a tagged line and quit with a nonzero code, so
 * a batch can tell the failure causes apart. SaisirLaSerie and SerieDuTabMaintenu add timed bursts
 * of frames, and the Tab profile skips the normal single-screen path entirely.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SOLVEDEX.UI2.Diagnostics;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Capture de référence des menus UI2 — outil de développement.
    ///
    /// Activation EXCLUSIVE par variables d'environnement. Sans la variable, <see cref="IsArmed"/>
    /// vaut false et cet objet ne fait strictement rien.
    ///
    /// Variables reconnues :
    ///   <c>SOLVEDEX_UI2_CAPTURE</c>      — le nom de l'écran à capturer (ouvre l'écran).
    ///   <c>SOLVEDEX_UI2_CAPTURE_OUT</c>  — le chemin du PNG produit.
    ///   <c>SOLVEDEX_UI2_CAPTURE_SIZE</c> — la résolution demandée, en fenêtre, <c>LARGEURxHAUTEUR</c>.
    ///   <c>SOLVEDEX_UI2_CAPTURE_MODALE</c> — une sous-page à ouvrir pour la capture.
    ///   <c>SOLVEDEX_UI2_CAPTURE_FOCUS</c> — le nom d'un objet dans l'arbre de l'écran ou de la modale :
    ///                           il est sélectionné pour la capture, exactement comme le choisit la
    ///                           manette. Sans cette variable, la sélection reste celle de l'écran par
    ///                           défaut.
    ///   <c>SOLVEDEX_UI2_CAPTURE_ONGLET</c> — l'onglet à choisir AVANT la capture, par son nom d'objet
    ///                           (Onglet-Informations, Onglet-Pseudo, Onglet-Couleurs…). Sans lui,
    ///                           l'écran tombe sur l'onglet par défaut quel qu'il soit : une campagne
    ///                           cible ainsi le bon pan, et un pan introuvable fait échouer le lot
    ///                           avec la liste des onglets disponibles, au lieu de produire une image
    ///                           d'un autre pan sous le nom voulu.
    ///   <c>SOLVEDEX_UI2_CAPTURE_SAISIE</c> — une valeur à COLLER dans le champ de saisie de l'écran avant
    ///                           la capture (le code d'appariement). Elle passe par le presse-papiers
    ///                           système, pour n'utiliser QUE <c>UI2CodeEntry.Coller()</c> ; le
    ///                           presse-papiers est rétabli ensuite.
    ///   <c>SOLVEDEX_UI2_CAPTURE_SERIE</c> — le nombre d'images STRICTEMENT consécutives (2 à 32) à saisir
    ///                           juste après le geste demandé (écran, modale ou focus). La durée
    ///                           écoulée depuis le geste est dans le nom de chaque image.
    ///   <c>SOLVEDEX_UI2_CAPTURE_TAB</c> — 1 simule un appui maintenu sur Tab : une série est saisie à
    ///                           l'appui, puis une autre au relâchement, avant que l'outil libère la
    ///                           pression.
    ///   <c>SOLVEDEX_UI2_FOND</c> — le fond du cadrage. <c>menu</c> (ou rien) : le menu seul.
    ///                           <c>partie</c> : exige le lancement avec <c>-devcombat</c>, attend
    ///                           <c>GameManager.GameState.Playing</c>, puis capture par-dessus la partie.
    ///   <c>SOLVEDEX_UI2_CAPTURE_SURVOL</c> — le nom d'un OBJET de l'écran : la capture se fait alors
    ///                           POINTEUR POSÉ, ce que la sélection ne montre pas. L'outil appelle
    ///                           <c>IPointerEnterHandler.OnPointerEnter</c> de l'objet nommé avec le
    ///                           pointeur de <c>EventSystem.current</c>, et
    ///                           <c>UI2_CAPTURE_SURVOL screen= objet= encaisse=</c> porte ce que
    ///                           l'objet en a retenu — une infobulle jamais allumée ou un objet sans
    ///                           gestionnaire de pointeur échoue bruyamment au lieu de produire une
    ///                           image sans survol sous un nom de survol.
    /// </summary>
    public static class UI2Capture
    {
        public const string ScreenEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE";
        public const string OutputEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_OUT";
        public const string SizeEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_SIZE";
        public const string ModalEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_MODALE";
        /// <summary>
        /// A modal value that opens no modal screen. CaptureRoutine handles it through
        /// UI2SearchBoundary instead of UI2Menus.OpenModal. ChoisirLOnglet and the focus lookup
        /// treat it as "no modal" and search the main screen.
        /// </summary>
        public const string ModaleFrontiere = "FRONTIERE";
        public const string FocusEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_FOCUS";
        public const string SaisieEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_SAISIE";
        public const string SaisieTag = "UI2_CAPTURE_SAISIE";
        public const string OngletEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_ONGLET";
        public const string OngletTag = "UI2_CAPTURE_ONGLET";
        public const string SerieEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_SERIE";
        public const string SerieTag = "UI2_CAPTURE_SERIE";
        public const string TabEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_TAB";
        public const string TabTag = "UI2_CAPTURE_TAB";
        public const string FondEnvironmentVariable = "SOLVEDEX_UI2_FOND";
        public const string FondTag = "UI2_CAPTURE_FOND";
        public const string VerreDumpEnvironmentVariable = "SOLVEDEX_UI2_VERRE_DUMP";
        public const string VerreDumpNetEnvironmentVariable = "SOLVEDEX_UI2_VERRE_DUMP_NET";
        public const string VerreDumpTag = "UI2_VERRE_DUMP";
        public const string FocusTag = "UI2_CAPTURE_FOCUS";
        /// <summary>
        /// Upper bound checked by LireLeNombreDImages. With at most 32 images, the two-digit index
        /// in CheminDeSerie (D2) is always wide enough.
        /// </summary>
        public const int SerieMaximum = 32;
        public const string DoneTag = "UI2_CAPTURE_DONE";
        public const string FailedTag = "UI2_CAPTURE_FAILED";
        public const string StateTag = "UI2_CAPTURE_ETAT";
        public const string ScreenProbeTag = "UI2_CAPTURE_SONDE";
        public const string SettleEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_DELAY";
        public const string MatriceEnvironmentVariable = "SOLVEDEX_UI2_VERRE_MATRICE";
        public const string MatriceTag = "UI2_VERRE_MATRICE";
        /// <summary>
        /// Frames waited after a matrix override is applied and before the variant is shot.
        /// </summary>
        public const int FramesEntreDeuxVariantes = 4;
        public const string RefusProtocoleTag = "UI2_CAPTURE_REFUS_PROTOCOLE";
        /// <summary>
        /// Used by ReadSettleSeconds whenever the delay variable is missing, unreadable or outside
        /// 0–120 seconds.
        /// </summary>
        public const float DefaultSettleSeconds = 12f;
        /// <summary>
        /// Frames waited after each gesture (screen open, tab click, paste, modal, focus) so the UI
        /// has several updates to react before the next step.
        /// </summary>
        public const int WarmupFrames = 8;
        public const string SurvolEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_SURVOL";
        public const string SurvolTag = "UI2_CAPTURE_SURVOL";
        public const string PlaquesTag = "UI2_CAPTURE_PLAQUES";
        public const string PanneauxDeVerreTag = "UI2_CAPTURE_PANNEAUX_VERRE";
        public const string ArbitreEnvironmentVariable = "SOLVEDEX_UI2_INFOBULLE_ARBITRE";
        public const string FrameCostTag = "UI2_CAPTURE_COUT_FRAME";
        /// <summary>
        /// Frames averaged for the cost line under the current vsync setting. The "libre" mode uses
        /// FramesDeStabilisation and FramesDeMesureLibre instead.
        /// </summary>
        public const int FramesDeMesure = 60;
        public const string CoutEnvironmentVariable = "SOLVEDEX_UI2_CAPTURE_COUT";
        public const int FramesDeStabilisation = 30;
        public const int FramesDeMesureLibre = 240;
        /// <summary>
        /// Exit code used by Abandonner for every shot refused inside Declic.
        /// </summary>
        public const int CodeDeRefus = 12;

        /// <summary>
        /// Variables checked against the glass matrix. Setting any one of them together with a
        /// matrix makes CaptureRoutine refuse the batch with exit code 11.
        /// </summary>
        private static readonly string[] LeviersF10 = new string[] { "SOLVEDEX_F10_FORCE", "SOLVEDEX_F10_TIMING", "SOLVEDEX_F10_ZOOM", "SOLVEDEX_F10_PREWARM", "SOLVEDEX_F10_STALL" };

        /// <summary>
        /// Set by ChoisirLOnglet and read by CaptureRoutine right after each yield return
        /// ChoisirLOnglet, because the nested coroutine has no return value.
        /// </summary>
        private static bool EchecDOnglet;
        /// <summary>
        /// Result of the last Declic. Declic sets it to true on entry, any guard inside the shot
        /// sets it to false, and the caller stops the run when it reads false.
        /// </summary>
        private static bool DeclicReussi;
        /// <summary>
        /// Set by PoserLeFondDemande when the requested background cannot be prepared.
        /// CaptureRoutine stops without a capture when it reads true.
        /// </summary>
        private static bool fondEnEchec;
        /// <summary>
        /// When not null, SortirDuProcessus calls this delegate with the exit code instead of
        /// Application.Quit.
        /// </summary>
        private static Action<int> sortieDeSecoursPourTests;
        /// <summary>
        /// Token returned by UI2VerreRendererFeature.ArmerLeMiroir(true) in PreparerLeDumpDeVerre.
        /// EcrireLaTextureDeVerre passes it to MiroirEstDuTir to check that the mirror belongs to
        /// this shot.
        /// </summary>
        private static int jetonAtteste;
        /// <summary>
        /// Holds the dump path that PurgerCeQueCeDeclicGouverne last deleted, and is empty when
        /// that purge failed. PreparerLeDumpDeVerre resets it to empty, and the dump log compares
        /// it with the dump path for its purge= field.
        /// </summary>
        private static string cheminDeDumpPurge = string.Empty;
        /// <summary>
        /// Matrix label recorded by AttesterLaVariante before each Declic. ExigerLaLigneDeReglages
        /// compares it with the live label and with the documented label after the frame has
        /// rendered.
        /// </summary>
        private static string etiquetteAttestee = string.Empty;
        /// <summary>
        /// Glass camera identifiers captured when the mirror is armed. EcrireLaTextureDeVerre
        /// refuses a mirror whose camera is not in this list.
        /// </summary>
        private static readonly List<int> CamerasAttestees = new List<int>();

        /// <summary>
        /// Prefixes the variant label to the file name and keeps the folder. For example,
        /// "out/menu.png" with label "B" gives "out/B-menu.png", and a bare "menu.png" gives
        /// "B-menu.png".
        /// </summary>
        private static string CheminDeVariante(string chemin, string etiquette)
        {
            string dossier = Path.GetDirectoryName(chemin);
            string fichier = Path.GetFileName(chemin);
            string nom = etiquette + "-" + fichier;
            if (!string.IsNullOrEmpty(dossier))
            {
                return Path.Combine(dossier, nom);
            }
            return nom;
        }

        /// <summary>
        /// Reads every F10 lever and the matrix variable, then defers the decision to the overload
        /// below, which takes plain arrays and so can be called without real environment variables.
        /// </summary>
        private static string ConflitMatriceEtLeviersF10()
        {
            string[] valeurs = new string[LeviersF10.Length];
            for (int i = 0; i < LeviersF10.Length; i++)
            {
                valeurs[i] = UI2Dev.ReadGuardedEnvironmentVariable(LeviersF10[i]);
            }
            return ConflitMatriceEtLeviersF10(UI2Dev.ReadGuardedEnvironmentVariable(MatriceEnvironmentVariable), LeviersF10, valeurs);
        }

        /// <summary>
        /// Returns an empty string unless the matrix is non-blank and at least one lever holds
        /// non-blank text. When the arrays differ in length, only the shorter length is scanned.
        /// For example, matrix " A:X=1 " with FORCE="1" and ZOOM="" gives "matrice=A:X=1
        /// leviersArmes=SOLVEDEX_F10_FORCE".
        /// </summary>
        internal static string ConflitMatriceEtLeviersF10(string consigneMatrice, string[] noms, string[] valeurs)
        {
            if (string.IsNullOrEmpty(consigneMatrice) || consigneMatrice.Trim().Length == 0)
            {
                return string.Empty;
            }
            if (noms == null || valeurs == null)
            {
                return string.Empty;
            }
            StringBuilder armes = new StringBuilder();
            int nombre = noms.Length < valeurs.Length ? noms.Length : valeurs.Length;
            for (int i = 0; i < nombre; i++)
            {
                if (!string.IsNullOrEmpty(valeurs[i]) && valeurs[i].Trim().Length != 0)
                {
                    if (armes.Length > 0)
                    {
                        armes.Append(',');
                    }
                    armes.Append(noms[i]);
                }
            }
            if (armes.Length == 0)
            {
                return string.Empty;
            }
            return "matrice=" + consigneMatrice.Trim() + " leviersArmes=" + armes.ToString();
        }

        /// <summary>
        /// Parses "LABEL:KEY=VAL,KEY=VAL;LABEL2:..." into an ordered list of variants, keeping the
        /// order of the variable. For example, "A:flou=2.5,teinte=0.3;B:flou=0" gives A →
        /// {FLOU:2.5, TEINTE:0.3} and B → {FLOU:0}. Empty segments are skipped, and an empty
        /// variable gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, Dictionary<string, float>>> LireLaMatrice()
        {
            List<KeyValuePair<string, Dictionary<string, float>>> variantes = new List<KeyValuePair<string, Dictionary<string, float>>>();
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(MatriceEnvironmentVariable);
            if (string.IsNullOrEmpty(brut))
            {
                return variantes;
            }
            foreach (string morceau in brut.Split(';'))
            {
                string caseMatrice = morceau.Trim();
                if (caseMatrice.Length == 0)
                {
                    continue;
                }
                int deuxPoints = caseMatrice.IndexOf(':');
                // A result of zero or below covers both a missing colon and a label that would be
                // empty, because the segment has already been trimmed.
                if (deuxPoints <= 0)
                {
                    // A malformed segment requests quit code 6 and returns an empty list, dropping
                    // any variants already parsed.
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED variable=SOLVEDEX_UI2_VERRE_MATRICE case=" + caseMatrice + " detail=pas-de-deux-points attendu=ETIQUETTE:CLE=VAL,... consequence=campagne-refusee");
                    Application.Quit(6);
                    return new List<KeyValuePair<string, Dictionary<string, float>>>();
                }
                string etiquette = caseMatrice.Substring(0, deuxPoints).Trim();
                Dictionary<string, float> reglages = new Dictionary<string, float>();
                foreach (string couple in caseMatrice.Substring(deuxPoints + 1).Split(','))
                {
                    string coupleNettoye = couple.Trim();
                    if (coupleNettoye.Length == 0)
                    {
                        continue;
                    }
                    int egal = coupleNettoye.IndexOf('=');
                    float valeur;
                    // Rejects a missing '=', an empty key, or a value that does not parse as an
                    // invariant-culture float, so "1,5" fails while "1.5" passes.
                    if (egal <= 0 || !float.TryParse(coupleNettoye.Substring(egal + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out valeur))
                    {
                        Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED variable=SOLVEDEX_UI2_VERRE_MATRICE etiquette=" + etiquette + " couple=" + coupleNettoye + " attendu=CLE=nombre consequence=campagne-refusee");
                        Application.Quit(6);
                        return new List<KeyValuePair<string, Dictionary<string, float>>>();
                    }
                    // Keys are trimmed and upper-cased with the invariant culture, so "flou" and
                    // "FLOU" name the same setting. A repeated key in one segment keeps its last
                    // value.
                    reglages[coupleNettoye.Substring(0, egal).Trim().ToUpperInvariant()] = valeur;
                }
                variantes.Add(new KeyValuePair<string, Dictionary<string, float>>(etiquette, reglages));
            }
            Debug.Log("[BBBUI2] UI2_VERRE_MATRICE lue=" + variantes.Count.ToString() + " brut=" + brut);
            return variantes;
        }

        /// <summary>
        /// Accepts only an invariant-culture number from 0 to 120 inclusive. For example, "4.5"
        /// gives 4.5, while "abc", "-1" or "200" fall back to DefaultSettleSeconds (12).
        /// </summary>
        public static float ReadSettleSeconds()
        {
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(SettleEnvironmentVariable);
            float secondes;
            if (!string.IsNullOrEmpty(brut) && float.TryParse(brut, NumberStyles.Float, CultureInfo.InvariantCulture, out secondes) && secondes >= 0f && secondes <= 120f)
            {
                return secondes;
            }
            return DefaultSettleSeconds;
        }

        /// <summary>
        /// Returns 0 for "no series", both when the variable is empty and when it is unreadable.
        /// "1" and "33" are outside 2..SerieMaximum, so they log an error and give 0.
        /// </summary>
        public static int LireLeNombreDImages()
        {
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(SerieEnvironmentVariable);
            if (string.IsNullOrEmpty(brut))
            {
                return 0;
            }
            int nombre;
            if (!int.TryParse(brut, out nombre) || nombre < 2 || nombre > SerieMaximum)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=serie-illisible valeur=" + brut + " attendu=entier-entre-2-et-" + SerieMaximum.ToString() + " consequence=aucune-serie");
                return 0;
            }
            return nombre;
        }

        /// <summary>
        /// Builds one series file name from the base path. For example, "c/menu.png", gesture
        /// "focus", index 3 and 123.6 ms give "c/menu-focus-03-t0124.png". The delay is rounded and
        /// clamped to 0–9999, so it always fits the four-digit field.
        /// </summary>
        public static string CheminDeSerie(string cheminDeBase, string geste, int index, float ms)
        {
            string racine = cheminDeBase;
            if (racine.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                // Removes a trailing ".png" in any letter case so the suffix goes before the
                // extension. A base path without ".png" keeps its full name.
                racine = racine.Substring(0, racine.Length - 4);
            }
            int duree = Mathf.Clamp(Mathf.RoundToInt(ms), 0, 9999);
            return racine + "-" + geste + "-" + index.ToString("D2") + "-t" + duree.ToString("D4") + ".png";
        }

        /// <summary>
        /// Returns the first Selectable, in GetComponentsInChildren order, whose GameObject name
        /// matches exactly (ordinal, case-sensitive). Inactive objects are excluded, and when two
        /// objects share a name, only the first one can be targeted.
        /// </summary>
        public static Selectable TrouverLaCibleDuFocus(GameObject racine, string nom)
        {
            if (racine == null || string.IsNullOrEmpty(nom))
            {
                return null;
            }
            Selectable[] cibles = racine.GetComponentsInChildren<Selectable>(false);
            for (int i = 0; i < cibles.Length; i++)
            {
                if (cibles[i] != null && string.Equals(cibles[i].gameObject.name, nom, StringComparison.Ordinal))
                {
                    return cibles[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as TrouverLaCibleDuFocus, but for UI2TooltipSource components: it skips
        /// inactive objects and the first exact name match wins.
        /// </summary>
        public static UI2TooltipSource TrouverLaSourceDInfobulle(GameObject racine, string nom)
        {
            if (racine == null || string.IsNullOrEmpty(nom))
            {
                return null;
            }
            UI2TooltipSource[] sources = racine.GetComponentsInChildren<UI2TooltipSource>(false);
            for (int i = 0; i < sources.Length; i++)
            {
                if (sources[i] != null && string.Equals(sources[i].gameObject.name, nom, StringComparison.Ordinal))
                {
                    return sources[i];
                }
            }
            return null;
        }

        /// <summary>
        /// A tooltip source takes priority over a Selectable of the same name. voieInfobulle tells
        /// the caller which path was taken: on the tooltip path CaptureRoutine waits for the
        /// tooltip to show, and on the other path it only checks that the pointer-enter event was
        /// handled.
        /// </summary>
        public static GameObject TrouverLaCibleDuSurvol(GameObject racine, string nom, out bool voieInfobulle)
        {
            voieInfobulle = false;
            UI2TooltipSource source = TrouverLaSourceDInfobulle(racine, nom);
            if (source != null)
            {
                voieInfobulle = true;
                return source.gameObject;
            }
            Selectable cible = TrouverLaCibleDuFocus(racine, nom);
            if (cible != null)
            {
                return cible.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Lists at most maximum names, then adds the total when more exist. For example, 30
        /// sources with maximum 24 give 24 names followed by ",… (30 au total)". The fixed
        /// placeholder strings mark a null root and an empty result.
        /// </summary>
        public static string ListerLesSources(GameObject racine, int maximum)
        {
            if (racine == null)
            {
                return "(aucune racine)";
            }
            UI2TooltipSource[] sources = racine.GetComponentsInChildren<UI2TooltipSource>(false);
            StringBuilder liste = new StringBuilder();
            for (int i = 0; i < sources.Length && i < maximum; i++)
            {
                if (liste.Length > 0)
                {
                    liste.Append(',');
                }
                liste.Append(sources[i].gameObject.name);
            }
            if (sources.Length > maximum)
            {
                liste.Append(",… (").Append(sources.Length).Append(" au total)");
            }
            if (liste.Length != 0)
            {
                return liste.ToString();
            }
            return "(aucune source d'infobulle active)";
        }

        /// <summary>
        /// Clicks the requested tab and then checks that its marker really lit. The modal is
        /// searched only when a real modal is requested and contains a tab of that name, whether
        /// per-tab or shared; otherwise the main screen is used. Every failure sets EchecDOnglet
        /// and requests quit code 10, and CaptureRoutine stops when it reads the flag.
        /// </summary>
        private static IEnumerator ChoisirLOnglet(string screenName, string ongletDemande)
        {
            EchecDOnglet = false;
            UI2MenuBase ecran = null;
            string modale = UI2Dev.ReadGuardedEnvironmentVariable(ModalEnvironmentVariable);
            if (!string.IsNullOrEmpty(modale) && modale != ModaleFrontiere)
            {
                UI2MenuBase ecranModal = UI2Menus.Get(modale);
                if (ecranModal != null)
                {
                    RectTransform soulignementDeLaModale;
                    if (TrouverLOnglet(ecranModal.gameObject, ongletDemande) != null || TrouverLOngletASoulignementPartage(ecranModal, ongletDemande, out soulignementDeLaModale) != null)
                    {
                        ecran = ecranModal;
                    }
                }
            }
            if (ecran == null)
            {
                ecran = UI2Menus.Get(screenName);
            }
            UI2ButtonStyle onglet = ecran == null ? null : TrouverLOnglet(ecran.gameObject, ongletDemande);
            RectTransform soulignementPartage = null;
            // A tab with its own marker is tried first. The shared-underline lookup runs only as a
            // fallback, and only it fills soulignementPartage, which later switches the check to a
            // position test.
            if (onglet == null && ecran != null)
            {
                onglet = TrouverLOngletASoulignementPartage(ecran, ongletDemande, out soulignementPartage);
            }
            if (onglet == null)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " onglet=" + ongletDemande + " detail=onglet-introuvable-ou-sans-souligneur disponibles=" + ListerLesOnglets(ecran == null ? null : ecran.gameObject, 24) + " consequence=arret-sans-capture");
                EchecDOnglet = true;
                Application.Quit(10);
                yield break;
            }
            // The tab receives a real pointer-click event built on EventSystem.current, so it
            // changes state through its own click handler.
            ExecuteEvents.Execute(onglet.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            for (int i = 0; i < WarmupFrames; i++)
            {
                yield return null;
            }
            GameObject marqueur = MarqueurDOnglet(onglet);
            Image imageDuMarqueur = marqueur != null ? marqueur.GetComponent<Image>() : null;
            // For a per-tab marker, "lit" means the marker object is active and either the style
            // has a souligneur, the marker has no Image, or its Image is enabled. An underline
            // whose Image is disabled therefore fails.
            bool souligneAllume = marqueur != null && marqueur.activeSelf && (onglet.souligneur != null || imageDuMarqueur == null || imageDuMarqueur.enabled);
            float ecartPx = -1f;
            if (soulignementPartage != null)
            {
                // For a shared underline, the active/enabled test is replaced by a horizontal
                // position test, because the same underline object stays lit whichever tab is
                // selected.
                souligneAllume = LeSoulignementEstSurLOnglet(soulignementPartage, onglet, out ecartPx);
                Debug.Log("[BBBUI2] UI2_CAPTURE_ONGLET screen=" + screenName + " mecanisme=soulignement-partage objet=" + ongletDemande + " ecartPx=" + ecartPx.ToString("F1") + " surLOnglet=" + souligneAllume.ToString());
            }
            // The width logged comes from the tab's own marker when there is one, otherwise from
            // the shared underline.
            RectTransform souligneur = marqueur != null ? marqueur.GetComponent<RectTransform>() : soulignementPartage;
            Debug.Log("[BBBUI2] UI2_CAPTURE_ONGLET screen=" + screenName + " objet=" + ongletDemande
                + " libelle=" + (onglet.label != null ? onglet.label.text : "(aucun)")
                + " souligneAllume=" + souligneAllume.ToString()
                + " souligneurLargeur=" + (souligneur != null ? souligneur.rect.width.ToString("F1") : "-1")
                + " motLargeur=" + (onglet.label != null ? onglet.label.preferredWidth.ToString("F1") : "-1"));
            if (!souligneAllume)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " onglet=" + ongletDemande + " detail=" + (soulignementPartage != null ? "soulignement-partage-hors-onglet ecartPx=" + ecartPx.ToString("F1") : "souligneur-jamais-allume") + " consequence=arret-sans-capture");
                EchecDOnglet = true;
                Application.Quit(10);
                yield break;
            }
        }

        /// <summary>
        /// Only styles that have a marker count as tabs, so a plain button with the same name is
        /// never returned.
        /// </summary>
        public static UI2ButtonStyle TrouverLOnglet(GameObject racine, string nom)
        {
            if (racine == null || string.IsNullOrEmpty(nom))
            {
                return null;
            }
            UI2ButtonStyle[] styles = racine.GetComponentsInChildren<UI2ButtonStyle>(false);
            for (int i = 0; i < styles.Length; i++)
            {
                if (styles[i] != null && MarqueurDOnglet(styles[i]) != null && string.Equals(styles[i].gameObject.name, nom, StringComparison.Ordinal))
                {
                    return styles[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Uses reflection on the screen's public fields "onglets" (a List of UI2ButtonStyle) and
        /// "soulignement" (a RectTransform). Returns null when either field is absent. The out
        /// underline is filled before the list is searched, so it can be non-null even when no tab
        /// matches. Only tabs active in the hierarchy are considered.
        /// </summary>
        public static UI2ButtonStyle TrouverLOngletASoulignementPartage(UI2MenuBase ecran, string nom, out RectTransform soulignementPartage)
        {
            soulignementPartage = null;
            if (ecran == null || string.IsNullOrEmpty(nom))
            {
                return null;
            }
            FieldInfo champOnglets = ecran.GetType().GetField("onglets");
            FieldInfo champSoulignement = ecran.GetType().GetField("soulignement");
            if (champOnglets == null || champSoulignement == null)
            {
                return null;
            }
            soulignementPartage = champSoulignement.GetValue(ecran) as RectTransform;
            List<UI2ButtonStyle> onglets = champOnglets.GetValue(ecran) as List<UI2ButtonStyle>;
            if (onglets == null)
            {
                return null;
            }
            for (int i = 0; i < onglets.Count; i++)
            {
                if (onglets[i] != null && onglets[i].gameObject.activeInHierarchy && string.Equals(onglets[i].gameObject.name, nom, StringComparison.Ordinal))
                {
                    return onglets[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Compares only the horizontal centres in world space. The tolerance is half the tab
        /// width, with a minimum of 1. For example, a tab spanning x 100–300 has centre 200 and
        /// half-width 100: an underline centred at 260 gives a gap of 60 and passes, while one at
        /// 320 gives 120 and fails.
        /// </summary>
        public static bool LeSoulignementEstSurLOnglet(RectTransform soulignement, UI2ButtonStyle onglet, out float ecartPx)
        {
            ecartPx = -1f;
            RectTransform rectOnglet = onglet != null ? onglet.transform as RectTransform : null;
            if (soulignement == null || rectOnglet == null)
            {
                return false;
            }
            Vector3[] coinsOnglet = new Vector3[4];
            rectOnglet.GetWorldCorners(coinsOnglet);
            float centreOnglet = (coinsOnglet[0].x + coinsOnglet[2].x) * 0.5f;
            Vector3[] coinsSoulignement = new Vector3[4];
            soulignement.GetWorldCorners(coinsSoulignement);
            float centreSoulignement = (coinsSoulignement[0].x + coinsSoulignement[2].x) * 0.5f;
            ecartPx = Mathf.Abs(centreSoulignement - centreOnglet);
            float demiLargeur = (coinsOnglet[2].x - coinsOnglet[0].x) * 0.5f;
            return ecartPx <= Mathf.Max(1f, demiLargeur);
        }

        /// <summary>
        /// Prefers souligneur over underline. Returns null when the style has neither, and
        /// TrouverLOnglet and ListerLesOnglets use that null to exclude non-tab buttons.
        /// </summary>
        public static GameObject MarqueurDOnglet(UI2ButtonStyle style)
        {
            if (style == null)
            {
                return null;
            }
            if (style.souligneur != null)
            {
                return style.souligneur.gameObject;
            }
            if (style.underline == null)
            {
                return null;
            }
            return style.underline.gameObject;
        }

        /// <summary>
        /// Only styles with a marker count toward maximum. Unlike the other listers, this one adds
        /// no total when the list is cut short.
        /// </summary>
        public static string ListerLesOnglets(GameObject racine, int maximum)
        {
            if (racine == null)
            {
                return "(aucune racine)";
            }
            UI2ButtonStyle[] styles = racine.GetComponentsInChildren<UI2ButtonStyle>(false);
            StringBuilder liste = new StringBuilder();
            int listes = 0;
            for (int i = 0; i < styles.Length && listes < maximum; i++)
            {
                if (styles[i] == null || MarqueurDOnglet(styles[i]) == null)
                {
                    continue;
                }
                if (liste.Length > 0)
                {
                    liste.Append(',');
                }
                liste.Append(styles[i].gameObject.name);
                listes++;
            }
            if (liste.Length != 0)
            {
                return liste.ToString();
            }
            return "(aucun onglet a marqueur)";
        }

        /// <summary>
        /// Lists active Selectables the same way ListerLesSources does, to show which focus or
        /// hover names were available when a lookup fails.
        /// </summary>
        public static string ListerLesCibles(GameObject racine, int maximum)
        {
            if (racine == null)
            {
                return "(aucune racine)";
            }
            Selectable[] cibles = racine.GetComponentsInChildren<Selectable>(false);
            StringBuilder liste = new StringBuilder();
            for (int i = 0; i < cibles.Length && i < maximum; i++)
            {
                if (liste.Length > 0)
                {
                    liste.Append(',');
                }
                liste.Append(cibles[i].gameObject.name);
            }
            if (cibles.Length > maximum)
            {
                liste.Append(",… (").Append(cibles.Length).Append(" au total)");
            }
            if (liste.Length != 0)
            {
                return liste.ToString();
            }
            return "(aucun Selectable actif)";
        }

        /// <summary>
        /// Reads the environment variable on every access without caching, so any value change is
        /// seen at the next read.
        /// </summary>
        public static bool IsArmed
        {
            get { return !string.IsNullOrEmpty(ReadRequestedScreen()); }
        }

        public static string ReadRequestedScreen()
        {
            return UI2Dev.ReadGuardedEnvironmentVariable(ScreenEnvironmentVariable);
        }

        /// <summary>
        /// The output variable wins. Otherwise the path is &lt;data
        /// root&gt;/ui2-captures/&lt;screen&gt;.png, so two runs on the same screen without the
        /// variable write to the same file.
        /// </summary>
        public static string ResolveOutputPath(string screenName)
        {
            string chemin = UI2Dev.ReadGuardedEnvironmentVariable(OutputEnvironmentVariable);
            if (!string.IsNullOrEmpty(chemin))
            {
                return chemin;
            }
            return Path.Combine(Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, "ui2-captures"), screenName + ".png");
        }

        /// <summary>
        /// Running in the background keeps frames and coroutines advancing when the capture window
        /// loses focus. The return value reports whether capture is armed.
        /// </summary>
        public static bool ArmBackgroundRenderingIfNeeded()
        {
            if (!IsArmed)
            {
                return false;
            }
            Application.runInBackground = true;
            return true;
        }

        /// <summary>
        /// The coroutine is hosted on runner, so in Unity it stops when runner is destroyed or
        /// disabled. The screen name is read once here and passed in.
        /// </summary>
        internal static void OnBootstrapReady(MonoBehaviour runner)
        {
            if (runner == null || !IsArmed)
            {
                return;
            }
            runner.StartCoroutine(CaptureRoutine(ReadRequestedScreen()));
        }

        /// <summary>
        /// Splits on 'x', 'X' or '*'. For example, "1920x1080" gives (1920, 1080). "1920x1080x2",
        /// non-numbers and sizes of zero or below log an error and give Vector2Int.zero, which the
        /// caller treats as "keep the desktop resolution".
        /// </summary>
        public static Vector2Int ReadRequestedSize()
        {
            string brut = UI2Dev.ReadGuardedEnvironmentVariable(SizeEnvironmentVariable);
            if (string.IsNullOrEmpty(brut))
            {
                return Vector2Int.zero;
            }
            string[] parties = brut.Split(new char[] { 'x', 'X', '*' });
            int largeur;
            int hauteur;
            if (parties.Length != 2 || !int.TryParse(parties[0], out largeur) || !int.TryParse(parties[1], out hauteur) || largeur <= 0 || hauteur <= 0)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=taille-illisible valeur=" + brut + " attendu=LARGEURxHAUTEUR consequence=resolution-du-bureau-conservee");
                return Vector2Int.zero;
            }
            return new Vector2Int(largeur, hauteur);
        }

        private static IEnumerator CaptureRoutine(string screenName)
        {
            // The lever/matrix conflict is checked before anything is changed, so a refused batch
            // (code 11) leaves no image and no altered setting.
            string conflit = ConflitMatriceEtLeviersF10();
            if (conflit.Length > 0)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_REFUS_PROTOCOLE screen=" + screenName + " " + conflit + " raison=une-matrice-et-un-levier-F10-ensemble-produisent-des-vignettes-d-etats-differents consequence=lot-REFUSE-aucune-image-produite remede=un-lot-un-levier-OU-une-matrice-sans-levier");
                Application.Quit(11);
                yield break;
            }
            Application.runInBackground = true;
            // The developer console is hidden and disabled so that error logs during the run
            // cannot draw it over the captured screen.
            Debug.developerConsoleVisible = false;
            Debug.developerConsoleEnabled = false;
            UI2EtatSonde.Assurer();
            // Runs before the boot wait, so debugMode can be set for a match background before the
            // game starts its match.
            yield return PreparerLeFondDeSonMieux();
            Vector2Int taille = ReadRequestedSize();
            if (taille != Vector2Int.zero)
            {
                // Two frames are yielded so the windowed resolution has taken effect before
                // anything is laid out or measured.
                Screen.SetResolution(taille.x, taille.y, FullScreenMode.Windowed);
                yield return null;
                yield return null;
            }
            float waitingSince = Time.realtimeSinceStartup;
            int waitingSinceFrame = Time.frameCount;
            // Waits until the Startup object is gone, a UIManager exists and at least one menu is
            // on its stack. UI2Bootstrap.WaitExpired bounds the wait, and an expired wait quits
            // with code 6.
            while (UnityEngine.Object.FindObjectOfType<Startup>() != null || !Singleton<UIManager>.InstanceExists || Singleton<UIManager>.Instance.GetNumMenusInStack() == 0)
            {
                if (UI2Bootstrap.WaitExpired(waitingSince, waitingSinceFrame))
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " detail=logos-jamais-finis consequence=arret-sans-capture");
                    Application.Quit(6);
                    yield break;
                }
                yield return null;
            }
            // A fixed real-time rest, not a frame count, follows the boot so slower machines still
            // get the same number of seconds to settle.
            float settle = ReadSettleSeconds();
            float settleUntil = Time.realtimeSinceStartup + settle;
            while (Time.realtimeSinceStartup < settleUntil)
            {
                yield return null;
            }
            int menusEnPile = Singleton<UIManager>.InstanceExists ? Singleton<UIManager>.Instance.GetNumMenusInStack() : -1;
            Debug.Log("[BBBUI2] UI2_CAPTURE_ETAT startupPresent=" + (UnityEngine.Object.FindObjectOfType<Startup>() != null).ToString()
                + " menusEnPile=" + menusEnPile.ToString()
                + " secondes=" + Time.realtimeSinceStartup.ToString("F1")
                + " repos=" + settle.ToString());
            // Poses the menu or match background. When it has failed, it has already requested its
            // quit code, so the routine only stops here.
            yield return PoserLeFondDemande();
            if (fondEnEchec)
            {
                yield break;
            }
            int imagesDeSerie = LireLeNombreDImages();
            string focusDemande = UI2Dev.ReadGuardedEnvironmentVariable(FocusEnvironmentVariable);
            string saisieDemandee = UI2Dev.ReadGuardedEnvironmentVariable(SaisieEnvironmentVariable);
            string modaleDemandee = UI2Dev.ReadGuardedEnvironmentVariable(ModalEnvironmentVariable);
            // Decides which gesture the series follows: focus beats modal, and modal beats screen.
            // The result is empty when no series is requested. For example, a series of 8 with
            // both a focus and a modal gives "focus", so the burst starts only after the selection
            // has been made.
            string gesteFilme = imagesDeSerie <= 0 ? string.Empty : !string.IsNullOrEmpty(focusDemande) ? "focus" : !string.IsNullOrEmpty(modaleDemandee) ? "modale" : "ecran";
            string cheminDeBase = ResolveOutputPath(screenName);
            string tabDemande = UI2Dev.ReadGuardedEnvironmentVariable(TabEnvironmentVariable);
            // Any value other than empty or "0" switches to the held-Tab profile. That profile
            // ignores every later gesture and quits by itself.
            if (!string.IsNullOrEmpty(tabDemande) && tabDemande != "0")
            {
                yield return SerieDuTabMaintenu(screenName, imagesDeSerie, cheminDeBase);
                yield break;
            }
            // The instant is taken before Open, so series timings include the time spent opening
            // the screen.
            float instantDOuverture = Time.unscaledTime;
            if (!UI2Menus.Open(screenName))
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " detail=ecran-inconnu consequence=arret-sans-capture");
                Application.Quit(2);
                yield break;
            }
            // The screen series runs immediately after Open and before the warmup frames, so its
            // first images show the opening itself.
            if (gesteFilme == "ecran")
            {
                yield return SaisirLaSerie(screenName, "ecran", imagesDeSerie, cheminDeBase, instantDOuverture);
            }
            for (int i = 0; i < WarmupFrames; i++)
            {
                yield return null;
            }
            string ongletDemande = UI2Dev.ReadGuardedEnvironmentVariable(OngletEnvironmentVariable);
            // Without a modal, the tab is chosen here on the main screen. With a modal, the choice
            // waits until after the modal opens, because ChoisirLOnglet then looks for the tab
            // inside the modal.
            if (!string.IsNullOrEmpty(ongletDemande) && string.IsNullOrEmpty(modaleDemandee))
            {
                yield return ChoisirLOnglet(screenName, ongletDemande);
                if (EchecDOnglet)
                {
                    yield break;
                }
            }
            if (!string.IsNullOrEmpty(saisieDemandee))
            {
                // The code is pasted through the system clipboard so that only UI2CodeEntry.Coller
                // fills the field. The previous clipboard text is put back in finally, but only
                // when it was read as non-null.
                UI2CodeEntry champ = UnityEngine.Object.FindFirstObjectByType<UI2CodeEntry>(FindObjectsInactive.Exclude);
                string pressePapiersInitial = null;
                bool colle = false;
                if (champ != null)
                {
                    try
                    {
                        pressePapiersInitial = GUIUtility.systemCopyBuffer;
                        GUIUtility.systemCopyBuffer = saisieDemandee;
                        colle = champ.Coller();
                    }
                    finally
                    {
                        if (pressePapiersInitial != null)
                        {
                            GUIUtility.systemCopyBuffer = pressePapiersInitial;
                        }
                    }
                }
                // Also fails when no active UI2CodeEntry exists, because colle stays false. Both
                // cases quit with code 7.
                if (!colle)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " saisie=" + saisieDemandee + " detail=aucun-champ-de-code-ou-saisie-refusee consequence=arret-sans-capture");
                    Application.Quit(7);
                    yield break;
                }
                Debug.Log("[BBBUI2] UI2_CAPTURE_SAISIE screen=" + screenName + " code=" + saisieDemandee);
                for (int i = 0; i < WarmupFrames; i++)
                {
                    yield return null;
                }
            }
            string survolDemande = UI2Dev.ReadGuardedEnvironmentVariable(SurvolEnvironmentVariable);
            if (!string.IsNullOrEmpty(survolDemande))
            {
                // Only the exact string "0" turns the tooltip arbitration off. Any other value
                // leaves UI2Tooltip.ArbitreActif as it is.
                if (string.Equals(UI2Dev.ReadGuardedEnvironmentVariable(ArbitreEnvironmentVariable), "0", StringComparison.Ordinal))
                {
                    UI2Tooltip.ArbitreActif = false;
                }
                UI2MenuBase ecran = UI2Menus.Get(screenName);
                bool voieInfobulle = false;
                GameObject cibleDuSurvol = ecran == null ? null : TrouverLaCibleDuSurvol(ecran.gameObject, survolDemande, out voieInfobulle);
                // On the Selectable path survolee stays null. Every later use of it is guarded by
                // voieInfobulle.
                UI2TooltipSource survolee = voieInfobulle ? cibleDuSurvol.GetComponent<UI2TooltipSource>() : null;
                if (cibleDuSurvol == null)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " survol=" + survolDemande + " detail=cible-de-survol-introuvable disponibles=" + ListerLesSources(ecran == null ? null : ecran.gameObject, 24) + " selectables=" + ListerLesCibles(ecran == null ? null : ecran.gameObject, 24) + " consequence=arret-sans-capture");
                    Application.Quit(9);
                    yield break;
                }
                UI2Tooltip.LeverLeSilenceDOuverture();
                // ExecuteEvents.Execute sends the event to this object only, not to its parents,
                // and returns whether a pointer-enter handler on it received the event.
                bool encaisse = ExecuteEvents.Execute(cibleDuSurvol, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                // On the tooltip path the loop ends as soon as the tooltip shows, or after 3 s. On
                // the Selectable path the condition stays true, so the loop always waits the full
                // 0.4 s.
                float limite = Time.realtimeSinceStartup + (voieInfobulle ? 3f : 0.4f);
                while (Time.realtimeSinceStartup < limite && (!voieInfobulle || survolee.infobulle == null || !survolee.infobulle.EstAffichee))
                {
                    yield return null;
                }
                bool plaqueAllumee = voieInfobulle && survolee.infobulle != null && survolee.infobulle.EstAffichee;
                Debug.Log("[BBBUI2] UI2_CAPTURE_SURVOL screen=" + screenName + " objet=" + survolDemande
                    + " voie=" + (voieInfobulle ? "infobulle" : "selectable")
                    + " encaisse=" + encaisse.ToString()
                    + " survole=" + (voieInfobulle ? survolee.EstSurvole.ToString() : "n/a")
                    + " plaqueAllumee=" + plaqueAllumee.ToString()
                    + " arbitre=" + UI2Tooltip.ArbitreActif.ToString());
                // A tooltip that never shows and an unhandled pointer-enter on a Selectable both
                // quit with code 9, so an image is never saved under a hover name without the
                // hover.
                if (voieInfobulle && !plaqueAllumee)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " survol=" + survolDemande + " detail=plaque-de-fond-jamais-allumee consequence=arret-sans-capture");
                    Application.Quit(9);
                    yield break;
                }
                if (!voieInfobulle && !encaisse)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " survol=" + survolDemande + " detail=survol-non-encaisse-par-la-cible consequence=arret-sans-capture");
                    Application.Quit(9);
                    yield break;
                }
            }
            string modale = modaleDemandee;
            if (string.Equals(modale, ModaleFrontiere, StringComparison.Ordinal))
            {
                // FRONTIERE continues only when Franchir returns false and matchmaking is in its
                // Recherche state. Any other outcome quits with code 5 without a capture.
                if (!UI2SearchBoundary.Franchir(UI2SearchBoundary.Frontiere.Titre, () => { }) && UI2Matchmaking.Courant == UI2Matchmaking.Etat.Recherche)
                {
                    for (int i = 0; i < WarmupFrames; i++)
                    {
                        yield return null;
                    }
                }
                else
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " modale=FRONTIERE detail=aucune-recherche-en-cours-donc-aucune-confirmation consequence=arret-sans-capture");
                    Application.Quit(5);
                    yield break;
                }
            }
            else if (!string.IsNullOrEmpty(modale))
            {
                // The modal's own instant is taken before OpenModal, so a modal series times the
                // modal opening rather than the screen opening.
                float instantDeLaModale = Time.unscaledTime;
                if (!UI2Menus.OpenModal(modale))
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " modale=" + modale + " detail=modale-non-ouverte consequence=arret-sans-capture");
                    Application.Quit(5);
                    yield break;
                }
                if (gesteFilme == "modale")
                {
                    yield return SaisirLaSerie(modale, "modale", imagesDeSerie, cheminDeBase, instantDeLaModale);
                }
                for (int i = 0; i < WarmupFrames; i++)
                {
                    yield return null;
                }
            }
            // This is the deferred tab step for runs with a modal, matching the condition at the
            // earlier tab step.
            if (!string.IsNullOrEmpty(ongletDemande) && !string.IsNullOrEmpty(modaleDemandee))
            {
                yield return ChoisirLOnglet(screenName, ongletDemande);
                if (EchecDOnglet)
                {
                    yield break;
                }
            }
            if (!string.IsNullOrEmpty(focusDemande))
            {
                // Focus is searched inside the modal when a real modal was opened. FRONTIERE, or
                // no modal, falls back to the main screen.
                string ecranPorteur = string.IsNullOrEmpty(modale) || modale == ModaleFrontiere ? screenName : modale;
                UI2MenuBase porteur = UI2Menus.Get(ecranPorteur);
                Selectable cible = porteur == null ? null : TrouverLaCibleDuFocus(porteur.gameObject, focusDemande);
                if (cible == null)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " focus=" + focusDemande + " detail=cible-de-focus-introuvable disponibles=" + ListerLesCibles(porteur == null ? null : porteur.gameObject, 24) + " consequence=arret-sans-capture");
                    Application.Quit(7);
                    yield break;
                }
                float instantDuFocus = Time.unscaledTime;
                UI2Tooltip.LeverLeSilenceDOuverture();
                // Selection goes through UIManager when it exists, otherwise straight to
                // EventSystem.current. One frame later, EventSystem.current must report this exact
                // object as selected, or the run quits with code 8.
                if (Singleton<UIManager>.InstanceExists)
                {
                    Singleton<UIManager>.Instance.SetSelectedGameObject(cible.gameObject);
                }
                else if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(cible.gameObject);
                }
                yield return null;
                GameObject retenu = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                Debug.Log("[BBBUI2] UI2_CAPTURE_FOCUS screen=" + ecranPorteur + " demande=" + focusDemande + " retenu=" + (retenu != null ? retenu.name : "AUCUN") + " interactif=" + cible.interactable.ToString());
                if (retenu != cible.gameObject)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " focus=" + focusDemande + " detail=selection-refusee-par-l-eventsystem consequence=arret-sans-capture");
                    Application.Quit(8);
                    yield break;
                }
                if (gesteFilme == "focus")
                {
                    yield return SaisirLaSerie(ecranPorteur, "focus", imagesDeSerie, cheminDeBase, instantDuFocus);
                }
                for (int i = 0; i < WarmupFrames; i++)
                {
                    yield return null;
                }
            }
            // Without late forcing, the grid state is forced here, before the bench. With
            // ForcageTardif, forcing moves to after the tooltip log and is followed by
            // FramesApresForcage rest frames.
            if (!UI2EtatGrille.ForcageTardif)
            {
                yield return UI2EtatGrille.AppliquerLeForcage(screenName, modale);
            }
            yield return UI2EtatGrille.AppliquerLeBanc(screenName, modale);
            // The plan B1 swap gets one frame to take effect before frame cost is measured.
            if (UI2Verre.PlanB1Demande())
            {
                UI2Verre.EchangerPourLePlanB1();
                yield return null;
            }
            // Only "libre" (any letter case) turns vsync off and removes the frame cap. It then
            // waits FramesDeStabilisation frames before the measurement and restores both settings
            // afterwards.
            bool libre = string.Equals(UI2Dev.ReadGuardedEnvironmentVariable(CoutEnvironmentVariable), "libre", StringComparison.OrdinalIgnoreCase);
            int vsyncInitial = QualitySettings.vSyncCount;
            int cibleInitiale = Application.targetFrameRate;
            if (libre)
            {
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                for (int i = 0; i < FramesDeStabilisation; i++)
                {
                    yield return null;
                }
            }
            float pire = 0f;
            float cumul = 0f;
            int frames = libre ? FramesDeMesureLibre : FramesDeMesure;
            // Each delta is read after the yield, so it is the duration of the frame that just
            // finished. For example, 60 frames adding up to 1.0 s give moyenneMs 16.67.
            for (int i = 0; i < frames; i++)
            {
                yield return null;
                float duree = Time.unscaledDeltaTime;
                cumul += duree;
                if (duree > pire)
                {
                    pire = duree;
                }
            }
            if (libre)
            {
                QualitySettings.vSyncCount = vsyncInitial;
                Application.targetFrameRate = cibleInitiale;
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_COUT_FRAME screen=" + screenName
                + " regime=" + (libre ? "libre" : "vsync")
                + " frames=" + frames.ToString()
                + " moyenneMs=" + (cumul / frames * 1000f).ToString("F2")
                + " pireMs=" + (pire * 1000f).ToString("F2")
                + " verre=" + (UI2Verre.EstActif ? 1 : 0).ToString()
                + " plan=" + (UI2Verre.PlanB1Demande() ? "B1" : "A"));
            Debug.Log(DescribeScreen(screenName));
            // Lists which tooltips are showing at this moment, to check that the final image shows
            // the intended tooltip and no other.
            UI2Tooltip[] infobulles = UnityEngine.Object.FindObjectsByType<UI2Tooltip>(FindObjectsSortMode.None);
            int allumees = 0;
            StringBuilder porteurs = new StringBuilder();
            for (int i = 0; i < infobulles.Length; i++)
            {
                if (infobulles[i] != null && infobulles[i].EstAffichee)
                {
                    allumees++;
                    if (porteurs.Length > 0)
                    {
                        porteurs.Append(',');
                    }
                    porteurs.Append(infobulles[i].gameObject.name);
                }
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_PLAQUES screen=" + screenName
                + " instances=" + infobulles.Length.ToString()
                + " allumees=" + allumees.ToString()
                + " porteurs=" + (porteurs.Length == 0 ? "aucun" : porteurs.ToString())
                + " arbitre=" + UI2Tooltip.ArbitreActif.ToString());
            if (UI2EtatGrille.ForcageTardif)
            {
                yield return UI2EtatGrille.AppliquerLeForcage(screenName, modale);
                int reposFrames = UI2EtatGrille.FramesApresForcage;
                for (int i = 0; i < reposFrames; i++)
                {
                    yield return null;
                }
                Debug.Log("[BBBUI2] UI2_ETAT_FORCE site=tard reposFrames=" + reposFrames.ToString() + " frame=" + Time.frameCount.ToString());
            }
            // The glass panels are logged before the F10 levers run. The levers then apply in this
            // fixed order: timing, zoom, force.
            JournaliserLesPanneauxDeVerre(screenName);
            yield return UI2F10Timing.Appliquer();
            yield return UI2F10Zoom.Appliquer();
            yield return UI2F10Force.Appliquer();
            List<KeyValuePair<string, Dictionary<string, float>>> matrice = LireLaMatrice();
            // With no matrix, one shot is taken at the plain output path under the current matrix
            // label (null counts as empty). That label is attested first, so
            // ExigerLaLigneDeReglages can match it.
            if (matrice.Count == 0)
            {
                AttesterLaVariante(UI2Verre.EtiquetteDeMatrice ?? string.Empty);
                yield return Declic(screenName, modale, ResolveOutputPath(screenName));
                if (!DeclicReussi)
                {
                    yield break;
                }
            }
            else
            {
                string cheminDeSortie = ResolveOutputPath(screenName);
                // Each variant is applied, attested and given FramesEntreDeuxVariantes frames
                // before it is shot to a label-prefixed path. The first failed shot stops the run,
                // leaving later variants unshot.
                for (int i = 0; i < matrice.Count; i++)
                {
                    UI2Verre.SurchargerLaMatrice(matrice[i].Value, matrice[i].Key);
                    AttesterLaVariante(matrice[i].Key);
                    for (int attente = 0; attente < FramesEntreDeuxVariantes; attente++)
                    {
                        yield return null;
                    }
                    yield return Declic(screenName, modale, CheminDeVariante(cheminDeSortie, matrice[i].Key));
                    if (!DeclicReussi)
                    {
                        yield break;
                    }
                }
                // Clears the override with null and an empty label once every variant has been
                // shot.
                UI2Verre.SurchargerLaMatrice(null, string.Empty);
                Debug.Log("[BBBUI2] UI2_VERRE_MATRICE screen=" + screenName + " variantes=" + matrice.Count.ToString() + " toutes=1");
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_DONE screen=" + screenName
                + " vignettes=" + (matrice.Count == 0 ? 1 : matrice.Count).ToString()
                + " matrice=" + (matrice.Count == 0 ? "aucune" : "oui")
                + " exists=1");
            // Exit code 0 is reached only after every requested shot has passed all of Declic's
            // checks.
            Application.Quit(0);
        }

        /// <summary>
        /// Takes one shot with guards before and after it: purge, mirror arming, end of frame,
        /// label check, glass dump, grid state, screenshot, wait for the file, then the verdict.
        /// Every refusal goes through Abandonner, which purges what this shot governs and exits
        /// with CodeDeRefus.
        /// </summary>
        private static IEnumerator Declic(string screenName, string modale, string path)
        {
            DeclicReussi = true;
            // Old files are removed first, so a PNG or dump left by an earlier run can never be
            // taken for this shot's output.
            if (!PurgerCeQueCeDeclicGouverne(path))
            {
                Abandonner(path);
                yield break;
            }
            if (!PreparerLeDumpDeVerre())
            {
                Abandonner(path);
                yield break;
            }
            // Waiting for the end of the frame puts the label check, the dump read and the
            // screenshot on a fully rendered frame.
            yield return new WaitForEndOfFrame();
            if (!ExigerLaLigneDeReglages())
            {
                Abandonner(path);
                yield break;
            }
            // The glass dump reports failure only through DeclicReussi, so the flag is checked
            // right after the call.
            EcrireLaTextureDeVerre();
            if (!DeclicReussi)
            {
                Abandonner(path);
                yield break;
            }
            // The label comes from the file name without its extension. If that call throws, the
            // label stays empty.
            string etiquetteDuTir = string.Empty;
            try
            {
                etiquetteDuTir = Path.GetFileNameWithoutExtension(path);
            }
            catch (Exception)
            {
            }
            bool etatEcrit = false;
            // Depending on UI2EtatGrille.EcritAvantLeDeclic, the grid state is written either
            // here, before the screenshot, or in VerdictDuTirage after the PNG exists.
            if (UI2EtatGrille.Arme && UI2EtatGrille.EcritAvantLeDeclic)
            {
                etatEcrit = UI2EtatGrille.Ecrire(screenName, modale, etiquetteDuTir);
            }
            // The frame number is recorded so VerdictDuTirage can require that the grid dump came
            // from this same frame.
            int frameDuDeclic = Time.frameCount;
            bool tirLance = false;
            // With a dump path set, the screenshot is taken as a texture and written
            // synchronously. Otherwise CaptureScreenshot writes the file asynchronously, and the
            // existence wait below covers that delay.
            bool parTexture = !string.IsNullOrEmpty(UI2Dev.ReadGuardedEnvironmentVariable(VerreDumpEnvironmentVariable));
            Debug.developerConsoleVisible = false;
            Debug.developerConsoleEnabled = false;
            Debug.ClearDeveloperConsole();
            // The PNG is purged again just before the shot, because the File.Exists wait below
            // would otherwise succeed on a stale file.
            if (!PurgeExistingCapture(path))
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + path + " detail=purge-pre-capture-impossible consequence=le-vieux-png-serait-pris-pour-le-tir-courant-declic-en-echec");
                Abandonner(path);
                yield break;
            }
            try
            {
                string dossier = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                if (parTexture)
                {
                    // CaptureScreenshotAsTexture is called after WaitForEndOfFrame, so it reads
                    // the finished frame. The temporary texture is destroyed once it has been
                    // encoded.
                    Texture2D capture = ScreenCapture.CaptureScreenshotAsTexture();
                    if (capture != null)
                    {
                        File.WriteAllBytes(path, ImageConversion.EncodeToPNG(capture));
                        UnityEngine.Object.Destroy(capture);
                        tirLance = true;
                    }
                }
                else
                {
                    ScreenCapture.CaptureScreenshot(path);
                    tirLance = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " path=" + path + " type=" + e.GetType().Name + " message=" + e.Message);
            }
            if (!tirLance)
            {
                Abandonner(path);
                SortirDuProcessus(3);
                yield break;
            }
            // Waits up to 20 s of real time for the PNG to appear. A PNG that never appears exits
            // with code 4.
            float deadline = Time.realtimeSinceStartup + 20f;
            while (!File.Exists(path) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
            if (!File.Exists(path))
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " path=" + path + " detail=png-jamais-produit consequence=sortie-non-nulle");
                Abandonner(path);
                SortirDuProcessus(4);
                yield break;
            }
            // A PNG can exist and still be refused when the grid state written for it does not
            // match the frame or state of the shot.
            if (!VerdictDuTirage(screenName, modale, etiquetteDuTir, ref etatEcrit, frameDuDeclic))
            {
                Abandonner(path);
                yield break;
            }
            // The F10 dump is written only after every check has passed.
            UI2F10Dump.Ecrire(path, screenName, etiquetteDuTir);
        }

        /// <summary>
        /// Acts only when the background is "partie" (trimmed, any letter case). It waits up to 30
        /// s for the settings and level managers, logs their state and then sets debugMode to true.
        /// If the managers never appear, it only logs, and PoserLeFondDemande makes the quit
        /// decision later.
        /// </summary>
        private static IEnumerator PreparerLeFondDeSonMieux()
        {
            string fond = UI2Dev.ReadGuardedEnvironmentVariable(FondEnvironmentVariable);
            if (string.IsNullOrEmpty(fond) || fond.Trim().ToLowerInvariant() != "partie")
            {
                yield break;
            }
            float limite = Time.realtimeSinceStartup + 30f;
            while (Time.realtimeSinceStartup < limite)
            {
                if (Singleton<SettingsManager>.InstanceExists && Singleton<LevelManager>.InstanceExists)
                {
                    break;
                }
                yield return null;
            }
            if (!Singleton<SettingsManager>.InstanceExists || !Singleton<LevelManager>.InstanceExists)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=managers-absents-avant-le-match consequence=le-decor-de-partie-ne-peut-pas-etre-prepare");
                yield break;
            }
            LevelManager niveaux = Singleton<LevelManager>.Instance;
            SettingsManager reglages = Singleton<SettingsManager>.Instance;
            Debug.Log("[BBBUI2] UI2_CAPTURE_FOND diag=avant-match catalogue=" + (niveaux.levelAssets != null ? niveaux.levelAssets.Count : -1).ToString()
                + " debugMode=" + reglages.debugMode.ToString()
                + " cartesPerso=" + reglages.UseCustomMaps.ToString()
                + " plateforme=" + reglages.currentPlatform.ToString());
            reglages.debugMode = true;
            Debug.Log("[BBBUI2] UI2_CAPTURE_FOND debugMode=1 raison=playlist-vide-sans-lui");
        }

        /// <summary>
        /// Empty or "menu" means no change. Any other value except "partie" quits with code 8, and
        /// so does "partie" without the -devcombat mode. Each of these failures also sets
        /// fondEnEchec for the caller.
        /// </summary>
        private static IEnumerator PoserLeFondDemande()
        {
            string fond = UI2Dev.ReadGuardedEnvironmentVariable(FondEnvironmentVariable);
            if (string.IsNullOrEmpty(fond) || fond.Trim().ToLowerInvariant() == "menu")
            {
                yield break;
            }
            if (fond.Trim().ToLowerInvariant() != "partie")
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED variable=SOLVEDEX_UI2_FOND valeur=" + fond + " attendu=menu|partie consequence=arret-sans-capture");
                fondEnEchec = true;
                Application.Quit(8);
                yield break;
            }
            if (!NetMode.DevCombat)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=devcombat-absent indice=lancer-l-exe-avec--devcombat consequence=partie-non-lancee-arret-sans-capture");
                fondEnEchec = true;
                Application.Quit(8);
                yield break;
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_FOND demande=partie porte=-devcombat");
            // Waits up to 120 s for the GameManager to reach Playing, then rests 3 s more before
            // the arena and player count are logged.
            float limite = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < limite)
            {
                if (Singleton<GameManager>.InstanceExists && Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
                {
                    break;
                }
                yield return null;
            }
            if (!Singleton<GameManager>.InstanceExists || Singleton<GameManager>.Instance.gameState != GameManager.GameState.Playing)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=partie-jamais-Playing etat=" + (Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance.gameState.ToString() : "aucun-GameManager") + " consequence=arret-sans-capture");
                fondEnEchec = true;
                Application.Quit(8);
                yield break;
            }
            float repos = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < repos)
            {
                yield return null;
            }
            string arene = Singleton<LevelManager>.InstanceExists && Singleton<LevelManager>.Instance.level != null ? Singleton<LevelManager>.Instance.level.name : "inconnue";
            Debug.Log("[BBBUI2] UI2_CAPTURE_FOND etat=" + Singleton<GameManager>.Instance.gameState.ToString() + " arene=" + arene + " joueurs=" + Singleton<GameManager>.Instance.players.Count.ToString());
        }

        /// <summary>
        /// Disarms the glass mirror first, whatever happens next. Then it deletes this shot's PNG
        /// (when a path is given) and the glass dump, creating the dump folder if needed. Any
        /// deletion that fails clears DeclicReussi and makes the method return false.
        /// </summary>
        private static bool PurgerCeQueCeDeclicGouverne(string path)
        {
            bool purge = true;
            UI2VerreRendererFeature.ArmerLeMiroir(false);
            if (!string.IsNullOrEmpty(path) && !PurgeExistingCapture(path))
            {
                purge = false;
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + path + " detail=purge-de-la-capture-impossible consequence=un-vieux-png-passerait-pour-le-tir-courant-declic-en-echec");
            }
            string cheminDuDump = UI2Dev.ReadGuardedEnvironmentVariable(VerreDumpEnvironmentVariable);
            if (!string.IsNullOrEmpty(cheminDuDump))
            {
                try
                {
                    string dossier = Path.GetDirectoryName(cheminDuDump);
                    if (!string.IsNullOrEmpty(dossier))
                    {
                        Directory.CreateDirectory(dossier);
                    }
                    if (File.Exists(cheminDuDump))
                    {
                        File.Delete(cheminDuDump);
                    }
                    // Recorded only when the dump deletion succeeded. The catch below resets it to
                    // empty.
                    cheminDeDumpPurge = cheminDuDump;
                }
                catch (Exception e)
                {
                    purge = false;
                    DeclicReussi = false;
                    cheminDeDumpPurge = string.Empty;
                    Debug.LogError("[BBBUI2] UI2_VERRE_DUMP chemin=" + cheminDuDump + " detail=purge-impossible type=" + e.GetType().Name + " message=" + e.Message + " consequence=un-vieux-dump-pourrait-passer-pour-le-courant");
                }
            }
            return purge;
        }

        /// <summary>
        /// Passes without checks when the grid is not armed. Otherwise the shot is valid only when
        /// the state was written, the dump frame equals the shot frame and the grid signature is
        /// unchanged after the PNG appeared. For example, dump frame 500, shot frame 500 and equal
        /// signatures pass, while a state change during the file wait gives memeEtat=0 and a
        /// refusal.
        /// </summary>
        private static bool VerdictDuTirage(string screenName, string modale, string etiquetteDuTir, ref bool etatEcrit, int frameDuDeclic)
        {
            if (!UI2EtatGrille.Arme)
            {
                return true;
            }
            if (!UI2EtatGrille.EcritAvantLeDeclic)
            {
                etatEcrit = UI2EtatGrille.Ecrire(screenName, modale, etiquetteDuTir);
            }
            ulong signatureApres = UI2EtatGrille.Signature();
            bool memeFrame = UI2EtatGrille.FrameDuDump == frameDuDeclic;
            bool memeEtat = signatureApres == UI2EtatGrille.SignatureAuDump;
            Debug.Log("[BBBUI2] UI2_ETAT screen=" + screenName + " etiquette=" + etiquetteDuTir
                + " ecrit=" + (etatEcrit ? 1 : 0).ToString()
                + " frameDump=" + UI2EtatGrille.FrameDuDump.ToString()
                + " frameDeclic=" + frameDuDeclic.ToString()
                + " framePng=" + Time.frameCount.ToString()
                + " signatureDump=" + UI2EtatGrille.SignatureHex(UI2EtatGrille.SignatureAuDump)
                + " signatureApres=" + UI2EtatGrille.SignatureHex(signatureApres)
                + " quand=" + (UI2EtatGrille.EcritAvantLeDeclic ? "avant" : "apres"));
            if (etatEcrit && memeFrame && memeEtat)
            {
                return true;
            }
            Debug.LogError("[BBBUI2] UI2_ETAT_ECHEC screen=" + screenName + " etiquette=" + etiquetteDuTir
                + " ecrit=" + (etatEcrit ? 1 : 0).ToString()
                + " memeFrame=" + (memeFrame ? 1 : 0).ToString()
                + " memeEtat=" + (memeEtat ? 1 : 0).ToString()
                + " consequence=tirage-INVALIDE-ne-pas-classer-le-declic-est-en-echec");
            return false;
        }

        /// <summary>
        /// Refusing a shot also re-runs the purge, so no file written by this shot is left behind.
        /// A purge that fails is logged separately before the exit with CodeDeRefus.
        /// </summary>
        private static void Abandonner(string path)
        {
            DeclicReussi = false;
            if (!PurgerCeQueCeDeclicGouverne(path))
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + path + " detail=post-condition-non-etablie-a-l-abandon consequence=fichier-residuel-NON-CLASSABLE-le-run-est-rate");
            }
            DeclicReussi = false;
            SortirDuProcessus(CodeDeRefus);
        }

        /// <summary>
        /// The whole capture flow ends the process through this method, so the test delegate can
        /// intercept every exit code.
        /// </summary>
        private static void SortirDuProcessus(int code)
        {
            if (sortieDeSecoursPourTests != null)
            {
                sortieDeSecoursPourTests(code);
                return;
            }
            Application.Quit(code);
        }

        /// <summary>
        /// A null label is stored as empty, matching how ExigerLaLigneDeReglages normalises the
        /// live label.
        /// </summary>
        private static void AttesterLaVariante(string etiquette)
        {
            etiquetteAttestee = etiquette ?? string.Empty;
        }

        /// <summary>
        /// Applies only when the glass is active. The live matrix label must equal the attested
        /// one, and UI2Verre.EtiquetteDocumentee must equal it too, with null counting as a
        /// mismatch. For example, attested "B", live "B" and documented "A" refuse the shot.
        /// </summary>
        private static bool ExigerLaLigneDeReglages()
        {
            if (!UI2Verre.EstActif)
            {
                return true;
            }
            string attestee = etiquetteAttestee ?? string.Empty;
            string courante = UI2Verre.EtiquetteDeMatrice ?? string.Empty;
            if (courante != attestee)
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=etiquette-changee-pendant-le-declic attestee=" + (attestee.Length == 0 ? "aucune" : attestee) + " courante=" + (courante.Length == 0 ? "aucune" : courante) + " consequence=ecriture-sous-le-mauvais-chemin-evitee-declic-en-echec");
                return false;
            }
            string documentee = UI2Verre.EtiquetteDocumentee;
            if (documentee != null && documentee == attestee)
            {
                return true;
            }
            DeclicReussi = false;
            Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED detail=aucune-ligne-de-reglages etiquette=" + (attestee.Length == 0 ? "aucune" : attestee) + " documentee=" + (documentee ?? "aucune") + " consequence=vignette-sans-provenance-le-declic-est-en-echec");
            return false;
        }

        /// <summary>
        /// Without a dump path, nothing is armed and the method passes. With one, it snapshots the
        /// glass camera ids (an empty snapshot refuses the shot) and arms the mirror, keeping its
        /// token for the later check.
        /// </summary>
        private static bool PreparerLeDumpDeVerre()
        {
            cheminDeDumpPurge = string.Empty;
            string cheminDuDump = UI2Dev.ReadGuardedEnvironmentVariable(VerreDumpEnvironmentVariable);
            if (string.IsNullOrEmpty(cheminDuDump))
            {
                return true;
            }
            CamerasAttestees.Clear();
            CamerasAttestees.AddRange(UI2Verre.IdentifiantsDesCamerasDeVerre());
            if (CamerasAttestees.Count == 0)
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP detail=aucune-camera-de-verre-declaree-a-l-armement consequence=refus-d-armer-le-declic-est-en-echec");
                return false;
            }
            jetonAtteste = UI2VerreRendererFeature.ArmerLeMiroir(true);
            try
            {
                if (!DeclicReussi)
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP chemin=" + cheminDuDump + " detail=purge-impossible type=" + e.GetType().Name + " message=" + e.Message + " consequence=un-vieux-dump-pourrait-passer-pour-le-courant");
                return false;
            }
        }

        /// <summary>
        /// Writes the glass dump only when the armed token still belongs to this shot and the
        /// mirror's camera was attested. VERRE_DUMP_NET set to exactly "1" selects the sharp scene
        /// texture instead of the blurred glass texture.
        /// </summary>
        private static void EcrireLaTextureDeVerre()
        {
            string cheminDuDump = UI2Dev.ReadGuardedEnvironmentVariable(VerreDumpEnvironmentVariable);
            if (string.IsNullOrEmpty(cheminDuDump))
            {
                return;
            }
            bool net = string.Equals(UI2Dev.ReadGuardedEnvironmentVariable(VerreDumpNetEnvironmentVariable), "1", StringComparison.Ordinal);
            if (!UI2VerreRendererFeature.MiroirEstDuTir(jetonAtteste))
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP detail=miroir-d-un-autre-tir-ou-tir-refuse tirAtteste=" + jetonAtteste.ToString() + " tirCourant=" + UI2VerreRendererFeature.JetonDeTir.ToString() + " consequence=pas-de-dump-le-declic-est-en-echec");
                return;
            }
            if (!CamerasAttestees.Contains(UI2VerreRendererFeature.CameraDuMiroir))
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP detail=miroir-d-une-camera-non-attestee camera=" + UI2VerreRendererFeature.CameraDuMiroir.ToString() + " consequence=pas-de-dump-le-declic-est-en-echec");
                return;
            }
            RenderTexture miroir = net ? UI2VerreRendererFeature.MiroirNet : UI2VerreRendererFeature.MiroirFlou;
            // The source field reports whether a UI2CoucheModale camera existed at dump time, so
            // the log shows which rendering chain produced the mirror.
            string source = miroir == null ? "aucune" : UI2CoucheModale.CameraDeLaCouche != null ? "derniere-chaine-tardive-active" : "derniere-chaine-hote";
            if (miroir == null)
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP detail=aucune-texture-publiee consequence=pas-de-dump-le-declic-est-en-echec");
                return;
            }
            RenderTexture actifInitial = RenderTexture.active;
            Texture2D lecture = null;
            try
            {
                // ReadPixels copies from RenderTexture.active, so the mirror is made active for
                // the read. The finally block restores the previous active texture and destroys
                // the temporary copy.
                RenderTexture.active = miroir;
                lecture = new Texture2D(miroir.width, miroir.height, TextureFormat.RGB24, false);
                lecture.ReadPixels(new Rect(0f, 0f, miroir.width, miroir.height), 0, 0);
                lecture.Apply();
                string dossier = Path.GetDirectoryName(cheminDuDump);
                if (!string.IsNullOrEmpty(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                File.WriteAllBytes(cheminDuDump, ImageConversion.EncodeToPNG(lecture));
                FileInfo fichier = new FileInfo(cheminDuDump);
                // A file that is missing or zero bytes after writing also refuses the shot, not
                // only an exception.
                if (!fichier.Exists || fichier.Length == 0L)
                {
                    DeclicReussi = false;
                    Debug.LogError("[BBBUI2] UI2_VERRE_DUMP chemin=" + cheminDuDump + " detail=dump-absent-ou-vide-apres-ecriture consequence=le-declic-est-en-echec");
                    return;
                }
                Debug.Log("[BBBUI2] UI2_VERRE_DUMP source=" + source
                    + " texture=" + (net ? "scene" : "verre")
                    + " chemin=" + cheminDuDump
                    + " octets=" + fichier.Length.ToString()
                    + " purge=" + (cheminDeDumpPurge == cheminDuDump ? 1 : 0).ToString()
                    + " tir=" + UI2VerreRendererFeature.JetonDeTir.ToString()
                    + " camera=" + UI2VerreRendererFeature.CameraDuMiroir.ToString()
                    + " taille=" + miroir.width.ToString() + "x" + miroir.height.ToString());
            }
            catch (Exception e)
            {
                DeclicReussi = false;
                Debug.LogError("[BBBUI2] UI2_VERRE_DUMP chemin=" + cheminDuDump + " type=" + e.GetType().Name + " message=" + e.Message + " consequence=le-declic-est-en-echec");
            }
            finally
            {
                RenderTexture.active = actifInitial;
                if (lecture != null)
                {
                    UnityEngine.Object.Destroy(lecture);
                }
            }
        }

        /// <summary>
        /// Runs two bursts around a simulated Tab hold on the screen named by
        /// UI2TabMaintenu.EcranDuMode, not on the requested screen. The requested name only sets
        /// the output path. The burst length defaults to 6 when no series was asked for. Press and
        /// release are each timed from their own instant, with a 1.5 s gap between them.
        /// </summary>
        private static IEnumerator SerieDuTabMaintenu(string screenName, int imagesDeSerie, string cheminDeBase)
        {
            int images = imagesDeSerie > 0 ? imagesDeSerie : 6;
            string ecranAttendu = UI2TabMaintenu.EcranDuMode();
            Debug.Log("[BBBUI2] UI2_CAPTURE_TAB demande=" + screenName + " ecranDuMode=" + ecranAttendu + " images=" + images.ToString());
            UI2TabMaintenu.Armer(true);
            UI2TabMaintenu.EnsureInstance();
            yield return null;
            float instantDeLAppui = Time.unscaledTime;
            UI2TabMaintenu.ForcerLaPression(true);
            yield return SaisirLaSerie(ecranAttendu, "tab-appui", images, cheminDeBase, instantDeLAppui);
            Debug.Log("[BBBUI2] UI2_CAPTURE_TAB phase=appui ouvert=" + UI2TabMaintenu.EstOuvert.ToString() + " ecran=" + (UI2TabMaintenu.EcranOuvert ?? "aucun") + " ouvertures=" + UI2TabMaintenu.Ouvertures.ToString());
            float reposEntreLesGestes = Time.realtimeSinceStartup + 1.5f;
            while (Time.realtimeSinceStartup < reposEntreLesGestes)
            {
                yield return null;
            }
            float instantDuRelache = Time.unscaledTime;
            UI2TabMaintenu.ForcerLaPression(false);
            yield return SaisirLaSerie(ecranAttendu, "tab-relache", images, cheminDeBase, instantDuRelache);
            Debug.Log("[BBBUI2] UI2_CAPTURE_TAB phase=relache ouvert=" + UI2TabMaintenu.EstOuvert.ToString() + " ecran=" + (UI2TabMaintenu.EcranOuvert ?? "aucun"));
            // The forced press is released and the tool disarmed before the final shot, so the
            // final image shows the state after release.
            UI2TabMaintenu.LibererLaPression();
            UI2TabMaintenu.Armer(false);
            yield return new WaitForEndOfFrame();
            string path = ResolveOutputPath(screenName);
            bool tirLance = false;
            bool purge = false;
            try
            {
                string dossier = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dossier))
                {
                    Directory.CreateDirectory(dossier);
                }
                // The final shot is taken only after a successful purge. A file that cannot be
                // removed quits with code 3 instead of being reused.
                purge = PurgeExistingCapture(path);
                if (purge)
                {
                    ScreenCapture.CaptureScreenshot(path);
                    tirLance = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " path=" + path + " type=" + e.GetType().Name + " message=" + e.Message);
            }
            if (!purge)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " path=" + path + " detail=purge-impossible-fichier-persistant consequence=sortie-non-nulle");
                Application.Quit(3);
                yield break;
            }
            if (!tirLance)
            {
                Application.Quit(3);
                yield break;
            }
            float limite = Time.realtimeSinceStartup + 20f;
            while (!File.Exists(path) && Time.realtimeSinceStartup < limite)
            {
                yield return null;
            }
            if (!File.Exists(path))
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " detail=png-jamais-produit consequence=sortie-non-nulle");
                Application.Quit(4);
                yield break;
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_DONE screen=" + screenName + " path=" + path + " exists=1 profil=tab");
            Application.Quit(0);
        }

        /// <summary>
        /// Takes nombre strictly consecutive end-of-frame captures. Textures are kept in memory and
        /// encoded and written only after the loop, so no frame inside the burst carries file work.
        /// A failed capture is skipped but keeps its index, so names can have gaps such as 00, 01,
        /// 03. Write failures are only logged and never stop the run.
        /// </summary>
        private static IEnumerator SaisirLaSerie(string screenName, string geste, int nombre, string cheminDeBase, float instantDuGeste)
        {
            UI2MenuBase ecran = UI2Menus.Get(screenName);
            List<string> chemins = new List<string>();
            List<Texture2D> textures = new List<Texture2D>();
            for (int i = 0; i < nombre; i++)
            {
                yield return new WaitForEndOfFrame();
                // Time is measured in unscaled milliseconds since the gesture, so a paused or
                // slowed timeScale does not distort the numbers in the file names.
                float ms = (Time.unscaledTime - instantDuGeste) * 1000f;
                Texture2D capture = null;
                try
                {
                    capture = ScreenCapture.CaptureScreenshotAsTexture();
                }
                catch (Exception e)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED screen=" + screenName + " serie=" + geste + " image=" + i.ToString() + " type=" + e.GetType().Name + " message=" + e.Message);
                }
                if (capture != null)
                {
                    chemins.Add(CheminDeSerie(cheminDeBase, geste, i, ms));
                    textures.Add(capture);
                    Debug.Log("[BBBUI2] UI2_CAPTURE_SERIE geste=" + geste + " image=" + i.ToString() + "/" + nombre.ToString() + " tMs=" + ms.ToString("F1") + " " + UI2Transitions.DecrireEtat(ecran));
                }
            }
            List<byte[]> encodees = new List<byte[]>();
            for (int i = 0; i < textures.Count; i++)
            {
                byte[] png = null;
                try
                {
                    png = ImageConversion.EncodeToPNG(textures[i]);
                }
                catch (Exception e)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + chemins[i] + " detail=serie-non-encodee type=" + e.GetType().Name + " message=" + e.Message);
                }
                // Each texture is destroyed right after encoding, whether or not encoding
                // succeeded. A null entry then marks the image to skip at the write stage.
                UnityEngine.Object.Destroy(textures[i]);
                encodees.Add(png);
            }
            int ecrites = 0;
            for (int i = 0; i < chemins.Count; i++)
            {
                if (encodees[i] == null)
                {
                    continue;
                }
                try
                {
                    string dossier = Path.GetDirectoryName(chemins[i]);
                    if (!string.IsNullOrEmpty(dossier))
                    {
                        Directory.CreateDirectory(dossier);
                    }
                    File.WriteAllBytes(chemins[i], encodees[i]);
                    ecrites++;
                }
                catch (Exception e)
                {
                    Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + chemins[i] + " detail=serie-non-ecrite type=" + e.GetType().Name + " message=" + e.Message);
                }
            }
            Debug.Log("[BBBUI2] UI2_CAPTURE_SERIE geste=" + geste + " screen=" + screenName + " demandees=" + nombre.ToString() + " ecrites=" + ecrites.ToString());
        }

        /// <summary>
        /// Builds one diagnostic line explaining whether the screen can be rendered. Overlay comes
        /// first, then a missing camera, then how many objects lie outside the camera's culling
        /// mask. For example, 40 of 40 outside gives NON-LAYER-HORS-MASQUE, and 3 of 40 gives
        /// PARTIEL-3-objets-hors-masque. The mask is -1 (all layers) when there is no camera.
        /// </summary>
        public static string DescribeScreen(string screenName)
        {
            string entete = "[BBBUI2] UI2_CAPTURE_SONDE screen=" + screenName;
            UI2MenuBase ecran = UI2Menus.Get(screenName);
            if (ecran == null)
            {
                return entete + " detail=ecran-absent-du-registre";
            }
            GameObject objet = ecran.gameObject;
            RectTransform rect = objet.transform as RectTransform;
            Canvas canvas = objet.GetComponentInParent<Canvas>();
            Camera camera = canvas != null ? canvas.rootCanvas.worldCamera : null;
            int masque = camera != null ? camera.cullingMask : -1;
            bool overlay = canvas != null && canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay;
            int total;
            int horsMasque = UI2Build.CountLayerOutsideMask(objet, masque, out total);
            string rendu = overlay ? "overlay-sans-camera"
                : camera == null ? "AUCUNE-CAMERA"
                : horsMasque == 0 ? "oui"
                : horsMasque >= total ? "NON-LAYER-HORS-MASQUE"
                : "PARTIEL-" + horsMasque.ToString() + "-objets-hors-masque";
            RectTransform wrapper = rect != null ? rect.Find("Wrapper") as RectTransform : null;
            return entete
                + " actif=" + objet.activeInHierarchy.ToString()
                + " layer=" + objet.layer.ToString() + "(" + LayerMask.LayerToName(objet.layer) + ")"
                + " horsMasque=" + horsMasque.ToString() + "/" + total.ToString()
                + " rect=" + (rect != null ? rect.rect.size.ToString("F0") : "AUCUN")
                + " wrapper=" + (wrapper != null ? wrapper.rect.size.ToString("F0") : "AUCUN")
                + " echelle=" + objet.transform.lossyScale.ToString("F2")
                + " canvas=" + (canvas != null ? canvas.name : "AUCUN")
                + " mode=" + (canvas != null ? canvas.rootCanvas.renderMode.ToString() : "-")
                + " ordre=" + (canvas != null ? canvas.sortingOrder : 0).ToString()
                + " camera=" + (camera != null ? camera.name : "AUCUNE")
                + " masque=" + masque.ToString()
                + " rendu=" + rendu;
        }

        /// <summary>
        /// Returns true only when the file is absent after the attempt, so a path that never
        /// existed also counts as purged. Exceptions are logged and turned into false.
        /// </summary>
        public static bool PurgeExistingCapture(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return !File.Exists(path);
            }
            catch (Exception e)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_FAILED path=" + path + " detail=purge-impossible type=" + e.GetType().Name + " message=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Logs every glass panel together with its full hierarchy path, image type, material,
        /// on-screen box and sprite border, then the glass, inset and menu-background states at
        /// shot time. Any exception is caught and logged, so this logging can never stop a capture.
        /// </summary>
        public static void JournaliserLesPanneauxDeVerre(string screenName)
        {
            try
            {
                Image[] images = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None);
                StringBuilder liste = new StringBuilder();
                int panneaux = 0;
                for (int i = 0; i < images.Length; i++)
                {
                    Image image = images[i];
                    // Only active Images whose shader is exactly "SOLVEDEX/UI2/VerreDepoli" are
                    // counted.
                    if (image == null || !image.isActiveAndEnabled || image.material == null || image.material.shader == null || image.material.shader.name != "SOLVEDEX/UI2/VerreDepoli")
                    {
                        continue;
                    }
                    panneaux++;
                    if (liste.Length > 0)
                    {
                        liste.Append(',');
                    }
                    // The path is built by inserting each parent name at the front, giving
                    // "Root/Child/Image".
                    StringBuilder cheminDansLArbre = new StringBuilder(image.name);
                    for (Transform parent = image.transform.parent; parent != null; parent = parent.parent)
                    {
                        cheminDansLArbre.Insert(0, '/').Insert(0, parent.name);
                    }
                    liste.Append(cheminDansLArbre).Append(':').Append(image.type).Append(':').Append(image.material.name);
                    Canvas canvas = image.canvas;
                    Camera camera = canvas != null ? canvas.worldCamera : null;
                    Vector2 minimum;
                    Vector2 maximum;
                    // The screen box needs the canvas's world camera. Without one, or when
                    // BoiteEcran fails, the entry says "rect=indisponible".
                    if (camera != null && UI2VerreRectEcran.BoiteEcran(image.rectTransform, camera, out minimum, out maximum))
                    {
                        liste.Append(":rect=").Append(Mathf.RoundToInt(minimum.x)).Append(';').Append(Mathf.RoundToInt(minimum.y)).Append(';').Append(Mathf.RoundToInt(maximum.x)).Append(';').Append(Mathf.RoundToInt(maximum.y));
                    }
                    else
                    {
                        liste.Append(":rect=indisponible");
                    }
                    // A panel without a sprite logs a zero border. The four values follow Unity's
                    // border order: x, y, z, w.
                    Vector4 bord = image.sprite != null ? image.sprite.border : Vector4.zero;
                    liste.Append(":bord=").Append(Mathf.RoundToInt(bord.x)).Append(';').Append(Mathf.RoundToInt(bord.y)).Append(';').Append(Mathf.RoundToInt(bord.z)).Append(';').Append(Mathf.RoundToInt(bord.w));
                }
                Debug.Log("[BBBUI2] UI2_CAPTURE_PANNEAUX_VERRE screen=" + screenName + " panneaux=" + panneaux.ToString() + " liste=" + (liste.Length == 0 ? "aucun" : liste.ToString()));
                Debug.Log("[BBBUI2] " + UI2VerreRectEcran.EtatAuDeclic() + " screen=" + screenName);
                Debug.Log("[BBBUI2] " + UI2VitreInset.EtatAuDeclic() + " screen=" + screenName);
                Debug.Log("[BBBUI2] " + UI2DecorDeMenu.EtatAuDeclic() + " screen=" + screenName);
            }
            catch (Exception e)
            {
                Debug.LogError("[BBBUI2] UI2_CAPTURE_PANNEAUX_VERRE screen=" + screenName + " detail=recensement-impossible type=" + e.GetType().Name + " message=" + e.Message);
            }
        }
    }
}
