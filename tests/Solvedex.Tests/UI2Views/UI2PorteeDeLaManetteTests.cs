using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rewired.Integration.UnityUI;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2PorteeDeLaManetteTests : IDisposable
    {
        private static readonly FieldInfo Appels = typeof(UnityEventBase).GetField("m_Calls", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo EnvoyerLeGeste = typeof(RewiredStandaloneInputModule).GetMethod("SendMove", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Vector2[] Sens = { Vector2.left, Vector2.right, Vector2.up, Vector2.down };

        private readonly SceneDesVues scene = new SceneDesVues();
        private readonly EventSystem systeme;
        private readonly RewiredStandaloneInputModule module;

        public UI2PorteeDeLaManetteTests()
        {
            // The engine runs the game's load hooks; the fallback navigation is one of them.
            typeof(UI2NavigationDeSecours).GetMethod("Installer", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            // The content preparation modal is installed under the content updates flag only.
            SOLVEDEX.ContentUpdateFlag.ForceForTests(true);
            // The pad is in the person's hand.
            UI2Peripherique.Poser(UI2Peripherique.Genre.Manette);
            systeme = scene.Manager.eventSystem;
            module = systeme.GetComponent<RewiredStandaloneInputModule>();
        }

        public void Dispose()
        {
            scene.Dispose();
            SOLVEDEX.ContentUpdateFlag.ResetForTests();
            UI2Peripherique.ResetForTests();
            UI2Matchmaking.ResetForTests();
            UI2FileDesMoments.ResetForTests();
        }

        /// <summary>The data a screen shows its controls with, posed before it opens: a screen opened without them closes at once.</summary>
        private static readonly Dictionary<string, Action> Donnees = new Dictionary<string, Action>
        {
            ["UI2ReadyCheckModal"] = () =>
            {
                UI2Matchmaking.AppliquerLEtatForce("trouve");
                UI2Matchmaking.PoserLeContratDuTicket(new UI2FileCasual.Ticket { Mode = "ffa", PeutAnnuler = true });
            },
            ["UI2MomentDeRecompenseScreen"] = () => UI2FileDesMoments.Ajouter(new UI2Moment { genre = UI2GenreDeMoment.ObjetPorte, source = UI2SourceDuMoment.Partie, objet = "hat_cap" }),
        };

        private static bool Ecoute(UnityEventBase evenement) => ((System.Collections.IList)Appels.GetValue(evenement)).Count > 0 || evenement.GetPersistentEventCount() > 0;

        /// <summary>A control the screen wires: a button with a click, a toggle or a slider with a change listened to.</summary>
        private static bool Cable(Selectable s) => s is Button b ? Ecoute(b.onClick) : s is Toggle t ? Ecoute(t.onValueChanged) : s is Slider c && Ecoute(c.onValueChanged);

        /// <summary>Every object the pad reaches from the selection, a move at a time, as the input module moves it.</summary>
        private HashSet<GameObject> Atteints(UI2MenuBase ecran, GameObject premiere, List<GameObject> allumes = null)
        {
            var atteints = new HashSet<GameObject>();
            var file = new Queue<GameObject>();
            if (premiere != null) atteints.Add(premiere);
            file.Enqueue(premiere);
            while (file.Count > 0)
            {
                GameObject depuis = file.Dequeue();
                foreach (Vector2 sens in Sens)
                {
                    systeme.SetSelectedGameObject(depuis);
                    EnvoyerLeGeste.Invoke(module, new object[] { systeme, sens });
                    EnvoyerLeGeste.Invoke(module, new object[] { systeme, Vector2.zero });
                    PlayerLoopDriver.RunFrame();
                    // A text field chosen with the pad opens the pad's keyboard over the screen: it is closed again.
                    for (int i = 0; i < 10 && UI2Menus.SommetOuvert() != ecran; i++) Fermer();
                    // A control shown for the check stays shown while the screen's frames run.
                    allumes?.ForEach(o => o.SetActive(true));
                    GameObject vers = systeme.currentSelectedGameObject;
                    if (vers != null && vers.transform.IsChildOf(ecran.transform) && atteints.Add(vers)) file.Enqueue(vers);
                }
            }
            systeme.SetSelectedGameObject(premiere);
            return atteints;
        }

        private static string Chemin(Transform objet, Transform ecran)
        {
            var noms = new List<string>();
            for (; objet != null && objet != ecran; objet = objet.parent) noms.Insert(0, objet.name);
            return string.Join("/", noms);
        }

        private void Fermer()
        {
            UI2Menus.CloseTop();
            Tourner();
        }

        private void Tourner()
        {
            for (int i = 0; i < 40; i++)
            {
                PlayerLoopDriver.RunFrame();
                System.Threading.Thread.Sleep(10);
            }
        }

        // From the selection each screen of the catalogue takes when it opens (or, with none, from
        // where the first move puts it), the pad's moves, as the input module sends them through the
        // game's fallback hook and the selected control's navigation, reach every control the screen
        // wires. A wired control hidden when the screen opens (shown with data, on another tab, in a
        // sheet) counts as the code shows it: its hidden parents are switched on, it alone, and it must
        // be reached so. A greyed control is not reachable by design and does not count; the two
        // screens that close at once without data open with it.
        [Fact]
        public void ChaqueControleCableEstAtteintDepuisLaPremiereSelection()
        {
            Assert.True(UI2Bootstrap.Install(scene.Manager));
            var fautes = new List<string>();
            foreach (UI2Catalog.Entry entree in UI2Catalog.Current.ValidEntries())
            {
                for (int i = 0; i < 20 && UI2Menus.OpenCount > 0; i++) Fermer();
                UI2Matchmaking.ResetForTests();
                UI2FileDesMoments.ResetForTests();
                if (Donnees.TryGetValue(entree.name, out Action poser)) poser();
                UI2MenuBase ecran = UI2Menus.Get(entree.name);
                if (ecran == null || !UI2Menus.Open(entree.name)) { fautes.Add(entree.name + " ne s'ouvre pas"); continue; }
                Tourner();
                if (UI2Menus.SommetOuvert() != ecran) { fautes.Add(entree.name + " n'est pas au sommet une fois ouvert"); continue; }

                GameObject vue = Resources.Load<GameObject>(entree.prefabResourcePath);
                var deLaVue = new HashSet<string>(vue.GetComponentsInChildren<Transform>(true).Select(t => Chemin(t, vue.transform)));
                GameObject premiere = systeme.currentSelectedGameObject;
                HashSet<GameObject> atteints = Atteints(ecran, premiere);
                var manquants = new List<string>();
                foreach (Selectable controle in ecran.GetComponentsInChildren<Selectable>(true).Where(Cable))
                {
                    if (UI2NavigationDeSecours.Utilisable(controle))
                    {
                        if (!atteints.Contains(controle.gameObject)) manquants.Add(Chemin(controle.transform, ecran.transform));
                        continue;
                    }
                    // Rows the screen keeps in reserve are not shown controls: only the view's own are.
                    if (!deLaVue.Contains(Chemin(controle.transform, ecran.transform))) continue;
                    var allumes = new List<GameObject>();
                    for (Transform t = controle.transform; t != ecran.transform; t = t.parent)
                        if (!t.gameObject.activeSelf) allumes.Add(t.gameObject);
                    allumes.ForEach(o => o.SetActive(true));
                    if (UI2NavigationDeSecours.Utilisable(controle) && !Atteints(ecran, premiere, allumes).Contains(controle.gameObject))
                        manquants.Add(Chemin(controle.transform, ecran.transform) + " (cache)");
                    for (int i = allumes.Count - 1; i >= 0; i--) allumes[i].SetActive(false);
                }
                if (manquants.Count > 0) fautes.Add(entree.name + " depuis " + (premiere != null ? Chemin(premiere.transform, ecran.transform) : "(rien)") + " : " + string.Join(", ", manquants));
            }
            Assert.True(fautes.Count == 0, string.Join("\n", fautes));
        }
    }
}
