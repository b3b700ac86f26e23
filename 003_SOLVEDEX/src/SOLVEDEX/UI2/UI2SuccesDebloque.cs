namespace SOLVEDEX.UI2
{
    /// <summary>Un succès débloqué servi par un reçu : son id, son palier, ses titres et libellés servis.</summary>
    public struct UI2SuccesDebloque
    {
        public string id;
        public int palier;
        public UI2TexteServi titres;
        public UI2TexteServi libelles;
    }
}
