// Stand-in for Addressables (ResourceManager): operation handles; every load runs at once from local files, so a handle is done when returned, except a scene's, done once the scene opens.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>The state behind a handle; released operations make their handles invalid.</summary>
    internal sealed class Operation
    {
        public object Result;
        public AsyncOperationStatus Status;
        public Exception Exception;
        public bool Released;
        public string DebugName;
        public bool Pending;
        public Action Finished;

        public static Operation Done(object result, string name)
        {
            return new Operation { Result = result, Status = AsyncOperationStatus.Succeeded, DebugName = name };
        }

        public static Operation Failed(Exception e, string name)
        {
            return new Operation { Status = AsyncOperationStatus.Failed, Exception = e, DebugName = name };
        }

        public void Complete(object result)
        {
            Result = result;
            Status = AsyncOperationStatus.Succeeded;
            Pending = false;
            Action finished = Finished;
            Finished = null;
            finished?.Invoke();
        }
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op)
        {
            this.op = op;
        }

        public bool IsValid() { return op != null && !op.Released; }
        public bool IsDone => op != null && !op.Pending;
        public AsyncOperationStatus Status => op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => op?.Exception;
        public TObject Result => op != null && op.Result is TObject r ? r : default(TObject);
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => op?.DebugName ?? string.Empty;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);

        /// <summary>A handler is called at once if the operation is complete, else when it completes.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add { AsyncOperationHandle<TObject> h = this; if (op != null && op.Pending) op.Finished += () => value?.Invoke(h); else if (op != null) value?.Invoke(this); }
            remove { }
        }

        public TObject WaitForCompletion() { return Result; }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle)
        {
            return new AsyncOperationHandle(handle.op);
        }
    }

    public struct AsyncOperationHandle
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op)
        {
            this.op = op;
        }

        public bool IsValid() { return op != null && !op.Released; }
        public bool IsDone => op != null && !op.Pending;
        public AsyncOperationStatus Status => op?.Status ?? AsyncOperationStatus.None;
        public Exception OperationException => op?.Exception;
        public object Result => op?.Result;
        public float PercentComplete => IsDone ? 1f : 0f;

        public event Action<AsyncOperationHandle> Completed
        {
            add { AsyncOperationHandle h = this; if (op != null && op.Pending) op.Finished += () => value?.Invoke(h); else if (op != null) value?.Invoke(this); }
            remove { }
        }

        public object WaitForCompletion() { return Result; }

        public AsyncOperationHandle<T> Convert<T>() { return new AsyncOperationHandle<T>(op); }
    }
}

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public Func<ResourceLocations.IResourceLocation, string> InternalIdTransformFunc { get; set; }
        public Action<Networking.UnityWebRequest> WebRequestOverride { get; set; }

        /// <summary>The location's file: the transform if one is set, else its id with {placeholders} evaluated.</summary>
        public string TransformInternalId(ResourceLocations.IResourceLocation location)
        {
            if (InternalIdTransformFunc != null) return InternalIdTransformFunc(location);
            return AddressableAssets.Initialization.AddressablesRuntimeProperties.EvaluateString(location.InternalId);
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string ProviderId { get; }
        IList<IResourceLocation> Dependencies { get; }
        int DependencyHashCode { get; }
        bool HasDependencies { get; }
        object Data { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        int Hash(Type resultType);
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id, string providerId, Type t, params IResourceLocation[] dependencies)
        {
            PrimaryKey = name;
            InternalId = id;
            ProviderId = providerId;
            ResourceType = t;
            Dependencies = new List<IResourceLocation>(dependencies ?? new IResourceLocation[0]);
        }

        public string InternalId { get; }
        public string ProviderId { get; }
        public IList<IResourceLocation> Dependencies { get; }
        public int DependencyHashCode => Dependencies.Count == 0 ? 0 : Dependencies.GetHashCode();
        public bool HasDependencies => Dependencies.Count > 0;
        public object Data { get; set; }
        public string PrimaryKey { get; set; }
        public Type ResourceType { get; }

        public int Hash(Type resultType)
        {
            return (InternalId ?? string.Empty).GetHashCode() ^ (resultType?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return InternalId;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>When a loaded scene's handle is released: held only as the caller's choice.</summary>
    public enum SceneReleaseMode
    {
        ReleaseSceneWhenSceneUnloaded,
    }

    public struct SceneInstance
    {
        public SceneManagement.Scene Scene { get; internal set; }

        public AsyncOperation ActivateAsync()
        {
            return null;
        }
    }

    /// <summary>What a catalog says of an asset bundle a location depends on.</summary>
    public class AssetBundleRequestOptions
    {
        public string Hash { get; set; }
        public uint Crc { get; set; }
        public int Timeout { get; set; }
        public bool ChunkedTransfer { get; set; }
        public int RedirectLimit { get; set; } = -1;
        public int RetryCount { get; set; }
        public string BundleName { get; set; }
        public long BundleSize { get; set; }
        public bool UseCrcForCachedBundle { get; set; }
        public bool UseUnityWebRequestForLocalBundles { get; set; }
        public bool ClearOtherCachedVersionsWhenLoaded { get; set; }
    }
}

namespace UnityEngine.ResourceManagement.Util
{
    public enum LoadType
    {
        None,
        Local,
        Web,
    }

    public static class ResourceManagerConfig
    {
        /// <summary>True for a URL (anything with "://" but a file URL), which a web request must fetch.</summary>
        public static bool ShouldPathUseWebRequest(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Contains("://") && !path.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class ResourceLocationUtil
    {
        public static void GetLoadInfo(ResourceLocations.IResourceLocation location, ResourceManager resourceManager, out LoadType loadType, out string path)
        {
            path = resourceManager != null ? resourceManager.TransformInternalId(location) : location.InternalId;
            loadType = string.IsNullOrEmpty(path) ? LoadType.None : ResourceManagerConfig.ShouldPathUseWebRequest(path) ? LoadType.Web : LoadType.Local;
        }
    }
}
