/*
 * Lets a UI button quit the game through SolvedexSortieDuJeu.Quitter.
 */
using UnityEngine;
using SOLVEDEX;

public class QuitButton : MonoBehaviour
{
    public void QuitProgram()
    {
        SolvedexSortieDuJeu.Quitter();
    }
}
