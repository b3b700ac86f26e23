/*
 * Latches a resume press: Reprendre sets it, OuvertureRetenue reports it, and it stays set until
 * Observer sees the button released.
 */
using SOLVEDEX.UI2;

namespace SOLVEDEX.Echauffement
{
    public sealed class EchauffementAppuiDeReprise
    {
        bool consomme;

        public bool OuvertureRetenue
        {
            get { return consomme; }
        }

        public void Reprendre()
        {
            consomme = true;
        }

        public void Observer(bool appuiTenu)
        {
            if (!appuiTenu)
            {
                consomme = false;
            }
        }
    }
}
