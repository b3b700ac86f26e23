/*
 * Watches parts of the Unity UI state each frame and reports only what changed through the
 * UI2EtatGrille.Noter* methods. Every 15 frames, Resoudre finds new ScrollRects, children of the
 * root canvas and CanvasGroups, and appends each one to a set of parallel lists together with a
 * sentinel "last value". On every frame, the per-kind methods compare the current values with
 * those last values and report the differences. FileDeReconstruction reads the private graphic
 * rebuild queue of CanvasUpdateRegistry through reflection and reports its contents each frame.
 * The tracked lists only grow, and entries that have been destroyed are skipped.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2EtatSonde : MonoBehaviour
    {
        private static UI2EtatSonde instance;

        /// <summary>
        /// Last selected object that was reported; selectionVue makes the first Selection call
        /// report even when nothing is selected.
        /// </summary>
        private GameObject dernierSelectionne;
        private bool selectionVue;
        /// <summary>
        /// Starts at 0, so the first LateUpdate runs Resoudre at once.
        /// </summary>
        private int prochaineResolution;

        public static void Assurer()
        {
            // Returns without creating anything when UI2EtatGrille.Arme is false, and it keeps a
            // single probe object alive across scene loads.
            if (!UI2EtatGrille.Arme || instance != null) return;
            var objet = new GameObject("UI2EtatSonde");
            DontDestroyOnLoad(objet);
            instance = objet.AddComponent<UI2EtatSonde>();
        }

        private void LateUpdate()
        {
            if (Time.frameCount >= prochaineResolution)
            {
                // Example: at frame 100 a pass runs, and the next one waits until frame 115.
                prochaineResolution = Time.frameCount + 15;
                Resoudre();
            }
            // Resoudre runs first so that objects found this frame are compared in the same frame.
            Selection();
            Defilement();
            Transitions();
            Freres();
            FileDeReconstruction();
        }

        /// <summary>
        /// The reflection lookups are cached in statics and attempted only once per process,
        /// because each flag is set before its lookup, so a failed lookup is never retried.
        /// </summary>
        private static bool fileResolue;
        private static object registre;
        private static FieldInfo champFile;
        private static FieldInfo champListe;
        private static PropertyInfo propCompte;
        private static bool formeResolue;

        private void FileDeReconstruction()
        {
            if (!fileResolue)
            {
                fileResolue = true;
                var instanceDuRegistre = typeof(CanvasUpdateRegistry).GetProperty(
                    "instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                registre = instanceDuRegistre == null ? null : instanceDuRegistre.GetValue(null, null);
                champFile = typeof(CanvasUpdateRegistry).GetField(
                    "m_GraphicRebuildQueue", BindingFlags.NonPublic | BindingFlags.Instance);
                // The outcome is noted once, whether or not the private members were found.
                UI2EtatGrille.NoterFreres("file="
                                          + (registre != null && champFile != null ? "resolue" : "INTROUVABLE"));
            }
            // If the registry or the queue field was not found, the rebuild queue is never read.
            if (registre == null || champFile == null) return;

            // The queue object is read again on every frame, while its member lookups are cached.
            var file = champFile.GetValue(registre);
            if (file == null) return;

            if (!formeResolue)
            {
                formeResolue = true;
                var type = file.GetType();
                // The queue is read through its m_List field and its Count property, looked up on
                // the queue's runtime type.
                champListe = type.GetField("m_List", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                propCompte = type.GetProperty("Count", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                UI2EtatGrille.NoterFreres("forme="
                                          + (champListe != null && propCompte != null
                                              ? "indicee"
                                              : "INTROUVABLE"));
            }
            if (champListe == null || propCompte == null) return;

            var liste = champListe.GetValue(file) as System.Collections.IList;
            if (liste == null) return;
            var compte = (int)propCompte.GetValue(file, null);
            // Count is clamped to the list length so that the index below stays in range.
            if (compte > liste.Count) compte = liste.Count;

            string chemins = null;
            var nombre = 0;
            for (var i = 0; i < compte; i++)
            {
                var element = liste[i];
                var composant = element as Component;
                var chemin = composant != null
                    ? UI2EtatGrille.Chemin(composant)
                    : (element == null ? "(null)" : element.ToString());
                chemins = chemins == null ? chemin : chemins + " " + chemin;
                nombre++;
                // Stops once the 96th path is added and marks the truncation; for example, 200
                // queued items give 96 paths followed by " ...(+)".
                if (nombre >= 96)
                {
                    chemins += " ...(+)";
                    break;
                }
            }
            // An empty queue produces no note.
            if (nombre > 0) UI2EtatGrille.NoterReconstruction(nombre + " | " + chemins);
        }

        private void Resoudre()
        {
            // Only active ScrollRects are found; inactive ones join later, when a pass sees them
            // active.
            var defilementsVus = Object.FindObjectsByType<ScrollRect>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (var i = 0; i < defilementsVus.Length; i++)
            {
                if (defilements.Contains(defilementsVus[i])) continue;
                defilements.Add(defilementsVus[i]);
                // NaN sentinels never equal a real position, so Defilement reports every new list
                // on its first frame.
                derniersV.Add(float.NaN);
                derniersContenus.Add(new Vector2(float.NaN, float.NaN));
                UI2EtatGrille.NoterDefilement("APPARU " + UI2EtatGrille.Chemin(defilementsVus[i]));
            }

            var tuiles = Object.FindObjectsByType<UI2MapTile>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            // The root canvas is taken from the first UI2MapTile found. Without any tile, siblings
            // and groups are not discovered on this pass, though scroll rects still are.
            if (tuiles.Length == 0) return;
            var canvas = tuiles[0].GetComponentInParent<Canvas>();
            var racine = canvas == null ? null : canvas.rootCanvas;
            if (racine == null) return;

            var transformRacine = racine.transform;
            for (var i = 0; i < transformRacine.childCount; i++)
            {
                var frere = transformRacine.GetChild(i);
                if (freres.Contains(frere)) continue;
                freres.Add(frere);
                // A sibling index is never negative, so -1 forces the first report.
                derniersIndices.Add(-1);
            }

            // CanvasGroups are collected even when inactive (the true argument), unlike the scroll
            // rects.
            var transitions = racine.GetComponentsInChildren<CanvasGroup>(true);
            for (var i = 0; i < transitions.Length; i++)
            {
                if (groupes.Contains(transitions[i])) continue;
                groupes.Add(transitions[i]);
                derniersAlphas.Add(float.NaN);
                dernieresEchelles.Add(new Vector3(float.NaN, float.NaN, float.NaN));
            }
        }

        private void Selection()
        {
            var actuel = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            // A change is detected by comparing object references, and the state is stored before
            // the note is written.
            if (selectionVue && actuel == dernierSelectionne) return;
            selectionVue = true;
            dernierSelectionne = actuel;
            UI2EtatGrille.NoterSelection(UI2EtatGrille.Chemin(actuel));
        }

        private readonly List<ScrollRect> defilements = new List<ScrollRect>();
        private readonly List<float> derniersV = new List<float>();
        private readonly List<Vector2> derniersContenus = new List<Vector2>();

        private void Defilement()
        {
            for (var i = 0; i < defilements.Count; i++)
            {
                var liste = defilements[i];
                if (liste == null) continue;
                var v = liste.verticalNormalizedPosition;
                var contenu = liste.content == null ? Vector2.zero : liste.content.anchoredPosition;
                // Exact Equals comparison, so any change at all, however small, produces a note.
                if (derniersV[i].Equals(v) && derniersContenus[i].x.Equals(contenu.x) && derniersContenus[i].y.Equals(contenu.y))
                    continue;
                derniersV[i] = v;
                derniersContenus[i] = contenu;
                UI2EtatGrille.NoterDefilement(UI2EtatGrille.Chemin(liste)
                                              + " v=" + UI2EtatGrille.F(v)
                                              + " contenu=" + UI2EtatGrille.F(contenu.x) + "," + UI2EtatGrille.F(contenu.y));
            }
        }

        private readonly List<CanvasGroup> groupes = new List<CanvasGroup>();
        private readonly List<float> derniersAlphas = new List<float>();
        private readonly List<Vector3> dernieresEchelles = new List<Vector3>();

        private void Transitions()
        {
            for (var i = 0; i < groupes.Count; i++)
            {
                var groupe = groupes[i];
                if (groupe == null) continue;
                var alpha = groupe.alpha;
                var echelle = groupe.transform.localScale;
                // Only the x and y of the scale are compared; a change in z alone goes unreported
                // even though it is stored.
                if (derniersAlphas[i].Equals(alpha)
                    && dernieresEchelles[i].x.Equals(echelle.x)
                    && dernieresEchelles[i].y.Equals(echelle.y))
                    continue;
                derniersAlphas[i] = alpha;
                dernieresEchelles[i] = echelle;
                UI2EtatGrille.NoterTransition(UI2EtatGrille.Chemin(groupe)
                                              + " alpha=" + UI2EtatGrille.F(alpha)
                                              + " echelle=" + UI2EtatGrille.F(echelle.x) + "," + UI2EtatGrille.F(echelle.y));
            }
        }

        private readonly List<Transform> freres = new List<Transform>();
        private readonly List<int> derniersIndices = new List<int>();

        private void Freres()
        {
            for (var i = 0; i < freres.Count; i++)
            {
                var frere = freres[i];
                if (frere == null) continue;
                var indice = frere.GetSiblingIndex();
                // Reports a root child whenever its place among its siblings moves, whether it was
                // moved itself or shifted by another child.
                if (derniersIndices[i] == indice) continue;
                derniersIndices[i] = indice;
                UI2EtatGrille.NoterFreres(frere.name + " -> " + indice);
            }
        }
    }
}
