/*
 * Declares the counter backend and clock contracts for UI2 traces: counters are addressed by int
 * index, and the clock supplies time, frame number, an initial delta, a GC collection count and a
 * visibility test.
 */
namespace SOLVEDEX.UI2
{
    public interface IUI2TraceBackendCompteurs
    {
        bool Decrire(int index, out bool release);
        double Lire(int index);
        void Controler(int index, UI2TraceControleCompteur operation);
    }

    public interface IUI2TraceHorloge
    {
        double Maintenant { get; }
        int Image { get; }
        double DeltaInitial { get; }
        int CollectionsGc { get; }
        bool Visible(UI2CreatureStage sujet, UI2MenuBase ecran, UnityEngine.Camera camera, string identite, bool grille);
    }
}
