/*
 * Holds runtime-only data for a disc object: a base mesh with a flag saying it is known, a game
 * material with a state flag, and a piece.
 */
using UnityEngine;


namespace SOLVEDEX.Recompenses
{
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class MemoireDuDisque : MonoBehaviour
    {
        [System.NonSerialized]
        public Mesh maillageDeBase;
        [System.NonSerialized]
        public bool baseConnue;
        [System.NonSerialized]
        public Material materiauDuJeu;
        [System.NonSerialized]
        public bool etatDeJeu;
        [System.NonSerialized]
        public GameObject piece;
    }
}
