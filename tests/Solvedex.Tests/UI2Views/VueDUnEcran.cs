using System;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>
    /// A UI2 screen made from its shipped view (UI2/Prefabs/&lt;name&gt;), set up and opened as the menus do, with no
    /// backend snapshot nor domain state left by an earlier test (the test's own state is posed just before it opens).
    /// </summary>
    internal sealed class VueDUnEcran<T> : IDisposable where T : UI2MenuBase
    {
        private readonly List<GameObject> objets = new List<GameObject>();

        public T Ecran { get; }

        public VueDUnEcran(string nom, Action avantLOuverture = null)
        {
            UI2Stubs.ResetForTests();
            UI2EtatsDeDomaine.ResetForTests();
            avantLOuverture?.Invoke();
            objets.Add(new GameObject("UIManager").AddComponent<UIManager>().gameObject);
            GameObject vue = Resources.Load<GameObject>("UI2/Prefabs/" + nom);
            GameObject instance = Object.Instantiate(vue);
            objets.Add(instance);
            Ecran = instance.GetComponent<T>();
            Ecran.Setup();
            Ecran.Init();
        }

        public void Dispose()
        {
            objets.ForEach(Object.DestroyImmediate);
            UI2Stubs.ResetForTests();
            UI2EtatsDeDomaine.ResetForTests();
        }
    }
}
