namespace SOLVEDEX.Net.Contracts
{
    public enum DeploymentEnvironment
    {
        Local = 0,
        Development = 1,
        Staging = 2,
        Official = 3,
    }
}
