using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Contenu
{
    public sealed class ObjectPoolTests
    {
        [Fact]
        public void UneInstanceRecycleeResertEtLePoolNeSeRetireQueVide()
        {
            var prefab = new GameObject("prefab-de-test");
            ObjectPool.CreatePool(prefab, 1);

            GameObject premiere = ObjectPool.Spawn(prefab, null, Vector3.one, Quaternion.identity);
            Assert.True(ObjectPool.IsSpawned(premiere));
            Assert.True(premiere.activeSelf);
            Assert.Equal(1, ObjectPool.CountSpawned(prefab));
            Assert.False(ObjectPool.DestroyPool(prefab));

            ObjectPool.Recycle(premiere);
            Assert.False(ObjectPool.IsSpawned(premiere));
            Assert.False(premiere.activeSelf);

            Assert.Same(premiere, ObjectPool.Spawn(prefab, null, Vector3.zero, Quaternion.identity));
            ObjectPool.Recycle(premiere);
            Assert.True(ObjectPool.DestroyPool(prefab));
        }
    }
}
