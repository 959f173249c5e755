// Plain stand-in for the IDE's API (Core.Api.*, Neo.ApplicationFramework.*), written from the tool's
// calls. The IDE is the host program that loads this plug-in; it is not rebuilt here.
using System;
using System.Collections.Generic;
using Core.Api.Feature;
using Core.Api.Utilities;
using Neo.ApplicationFramework.Features;

namespace Core.Api.Feature
{
    public enum SecurityLevel { ReadOnly }

    public abstract class SecuredFeature
    {
        protected SecuredFeature(bool firstFlag, bool secondFlag)
        {
        }

        protected abstract Guid InternalId { get; }

        protected abstract int ExternalId { get; }

        protected abstract SecurityLevel RequiredSecurityLevel { get; }

        protected abstract string FriendlyName { get; }

        protected abstract string Description { get; }

        protected abstract bool IsEssential { get; }
    }
}

namespace Core.Api.Utilities
{
    public interface ILazy<out T>
    {
        T Value { get; }
    }
}

namespace Core.Api.Service
{
    /// <summary>
    /// Serves the IDE's services, each resolved when its Value is first read; the feature service
    /// is the only one.
    /// </summary>
    public static class ServiceContainerCF
    {
        public static ILazy<T> GetServiceLazy<T>()
        {
            return new LazyService<T>(() => (T)(object)new FeatureSecurityServiceIde());
        }

        private sealed class LazyService<T> : Lazy<T>, ILazy<T>
        {
            public LazyService(Func<T> factory)
                : base(factory)
            {
            }
        }
    }
}

namespace Core.Api.Tools
{
    /// <summary>
    /// Started by the IDE; Start returns whether the tool started.
    /// </summary>
    public interface ITool
    {
        bool Start();
    }

    public interface IApiProvider
    {
        Type ContractType { get; }

        Type ImplementaionType { get; }
    }
}

namespace Neo.ApplicationFramework.Features
{
    public interface IFeatureSecurityServiceIde
    {
        bool IsActivated<T>() where T : SecuredFeature;
    }

    /// <summary>
    /// The licence check: no licence exists on this machine, so no feature is ever activated.
    /// </summary>
    internal sealed class FeatureSecurityServiceIde : IFeatureSecurityServiceIde
    {
        public bool IsActivated<T>() where T : SecuredFeature
        {
            return false;
        }
    }
}

namespace Neo.ApplicationFramework.Tools
{
    public abstract class ToolBaseIde : Core.Api.Tools.ITool
    {
        public bool Start()
        {
            RegisterFeatureAccess();
            if (!HasAccess)
                return false;
            Init();
            return true;
        }

        protected virtual void RegisterFeatureAccess()
        {
        }

        protected void RegisterFeatureAccess(SecuredFeature feature)
        {
            m_Features.Add(feature);
        }

        protected virtual void Init()
        {
        }

        protected abstract bool HasAccess { get; }

        private readonly List<SecuredFeature> m_Features = new List<SecuredFeature>();
    }
}
