// Stand-in for Unity Collections: UnsafeUtility.SizeOf, the managed size of an unmanaged struct.
namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct
        {
            return System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        }
    }
}
