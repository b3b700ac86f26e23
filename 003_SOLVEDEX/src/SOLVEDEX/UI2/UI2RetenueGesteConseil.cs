namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Retient un bouton pressé sur la croix tant qu'il reste tenu, puis le signale
    /// encore pendant l'image où il est relâché.
    /// </summary>
    public sealed class UI2RetenueGesteConseil
    {
        private bool retenu;
        private int imageDeLevee = -1;

        public bool Avancer(int image, bool appui, bool tenu, bool surCroix)
        {
            // Holding starts only when a press begins on the cross. A press begun elsewhere that
            // slides over it is ignored.
            if (appui && surCroix) retenu = true;
            // Release is reported as held one more time, on the frame it happens.
            if (retenu && !tenu)
            {
                retenu = false;
                imageDeLevee = image;
                return true;
            }
            // Repeated reads in the release frame keep returning true.
            return retenu || imageDeLevee == image;
        }
    }
}
