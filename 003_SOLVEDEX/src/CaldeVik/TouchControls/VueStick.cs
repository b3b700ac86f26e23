namespace CaldeVik.TouchControls
{
    /// <summary>Ce que la peau montre du stick.</summary>
    public struct VueStick
    {
        public float Tenue;
        public bool ChevronVisible;
        /// <summary>Radians, haut = 0.</summary>
        public float ChevronAngle;
        public bool Nuit;
    }
}
