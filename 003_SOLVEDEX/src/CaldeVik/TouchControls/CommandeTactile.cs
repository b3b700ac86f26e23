namespace CaldeVik.TouchControls
{
    /// <summary>Une commande de la surface tactile, que les aides peuvent désigner à l'écran.</summary>
    public enum CommandeTactile
    {
        Deplacement,
        Lancer,
        Foncer,
        Frapper,
    }
}
