namespace Refonte.Hermes
{
    /// <summary>Un agent prévenu quand un point de cession facultatif passe sans céder.</summary>
    public interface IHermesPointDeCession
    {
        void PasseSansCeder();
    }
}
