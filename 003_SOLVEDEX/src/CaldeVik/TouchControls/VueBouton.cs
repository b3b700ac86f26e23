namespace CaldeVik.TouchControls
{
    /// <summary>Ce que la peau montre d'un bouton à cette frame.</summary>
    public struct VueBouton
    {
        /// <summary>Appui lissé, 0..1.</summary>
        public float Appui;
        public float Echelle;
        public float Opacite;
        public float Lueur;
        public bool Indisponible;
        /// <summary>Ce qu'il reste de recharge à montrer, 0..1.</summary>
        public float Recharge;
        public bool EclairActif;
        public float Eclair;
        public float EclairEchelle;
    }
}
