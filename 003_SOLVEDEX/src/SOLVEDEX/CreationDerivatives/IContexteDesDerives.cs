/*
 * Holds a fixed string constant and the contract that supplies a base URL, a token, per-request
 * headers and a coroutine-style refresh whose outcome comes back through a bool callback.
 */
using System;
using System.Collections;
using UnityEngine.Networking;

namespace SOLVEDEX.CreationDerivatives
{
    public static class CreationLecteurAbiSceau
    {
        public const string Valeur = "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587";
    }

    public interface IContexteDesDerives
    {
        string BaseUrl { get; }
        string Jeton { get; }
        void PoserLesEnTetes(UnityWebRequest requete, string chemin);
        IEnumerator Rafraichir(string jetonRefuse, string chemin, Action<bool> fini);
    }
}
