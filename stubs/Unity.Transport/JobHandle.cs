// Stand-in for the Unity job system (Unity.Jobs): the driver's update runs at once, so Complete has nothing left to wait for.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }
}
