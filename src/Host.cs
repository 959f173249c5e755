/*
 * Hosts each imported API provider as a WCF service on a named pipe unique to the current process,
 * with access gated by a registered feature. MEF builds the tool with every IApiProvider export,
 * then the tool registers the discovery feature and, on Init, opens one ServiceHost per provider.
 * When the process runs as administrator, each host also gets a WSHttp endpoint plus discovery and
 * HTTP metadata behaviors for proxy generation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Discovery;
using Core.Api.Feature;
using Core.Api.Service;
using Core.Api.Tools;
using Core.Api.Utilities;
using Neo.ApplicationFramework.Features;
using Neo.ApplicationFramework.Tools;

namespace AutomationApiHost
{
    #region Internal Members

    /// <summary>
    /// Feature whose activation state, read through the feature security service, decides whether
    /// the hosting tool has access.
    /// </summary>
    internal sealed class AutomationApiDiscoveryFeature : SecuredFeature
    {
        #region Constructors

        public AutomationApiDiscoveryFeature()
            : base(false, true)
        {
        }

        #endregion Constructors

        #region Protected Properties

        protected override Guid InternalId => new Guid("B11B1221-264A-448F-BDA5-08A4827DA5FC");

        protected override int ExternalId => 6666;

        protected override SecurityLevel RequiredSecurityLevel => SecurityLevel.ReadOnly;

        protected override string FriendlyName => "Automation Api Service Discovery";

        protected override string Description => "Enables WSHttp endpoint for proxy generation";

        protected override bool IsEssential => false;

        #endregion Protected Properties
    }

    [Export(typeof(ITool))]
    internal sealed class WCFHostToolIde : ToolBaseIde
    {
        #region Constructors

        [ImportingConstructor]
        public WCFHostToolIde([ImportMany] IEnumerable<IApiProvider> apiProviders)
        {
            m_ApiProviders = apiProviders;
            m_FeatureSecurityServiceIde = ServiceContainerCF.GetServiceLazy<IFeatureSecurityServiceIde>();
        }

        #endregion Constructors

        #region Protected Methods

        protected override void RegisterFeatureAccess()
        {
            base.RegisterFeatureAccess();
            // Registering this feature lets HasAccess later ask whether it is activated.
            RegisterFeatureAccess(new AutomationApiDiscoveryFeature());
        }

        protected override void Init()
        {
            base.Init();
            // Hosts are opened only after the base initialization has completed.
            RegisterWcfHost();
        }
        #endregion Protected Methods


        #region Private Methods

        public void RegisterWcfHost()
        {
            var currentProcess = Process.GetCurrentProcess();
            // For a process named Editor with id 1234 this gives PortalPipeEditor1234, so separate
            // instances of the same program listen on different pipes.
            var pipeBaseName = string.Format("PortalPipe{0}{1}", currentProcess.ProcessName, currentProcess.Id);
            foreach (var apiProvider in m_ApiProviders)
            {
                var contractType = apiProvider.ContractType;
                var implementationType = apiProvider.ImplementaionType;
                var namedPipeBaseAddress = string.Format("net.pipe://localhost/{0}", pipeBaseName);
                var serviceHost = new ServiceHost(implementationType, new Uri(namedPipeBaseAddress));
                var pipeName = string.Format("{0}/{1}", pipeBaseName, contractType.Name);

                serviceHost.AddServiceEndpoint(contractType,
                    new NetNamedPipeBinding
                    {
                        // increase max pool buffer size otherwise large results executions will fail
                        MaxBufferPoolSize = int.MaxValue,
                        MaxBufferSize = int.MaxValue,
                        MaxReceivedMessageSize = int.MaxValue
                    },
                    pipeName);
                // Without administrator rights only the named pipe endpoint is exposed.
                if (IsElevated())
                    AddHttpDiscoveryEndpoint(contractType, serviceHost);
                // Each host is opened inside the loop, so an exception from one provider stops the
                // remaining providers from being hosted.
                serviceHost.Open();
            }
        }

        /// <summary>
        /// True only while the discovery feature is activated.
        /// </summary>
        protected override bool HasAccess => m_FeatureSecurityServiceIde.Value.IsActivated<AutomationApiDiscoveryFeature>();

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private static bool IsElevated()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void AddHttpDiscoveryEndpoint(Type contractType, ServiceHost serviceHost)
        {
            var httpGetUrl = string.Format("http://localhost/{0}", contractType.Name);
            serviceHost.AddServiceEndpoint(contractType, new WSHttpBinding(), httpGetUrl);
            serviceHost.Description.Behaviors.Add(new ServiceDiscoveryBehavior());
            serviceHost.Description.Behaviors.Add(new ServiceMetadataBehavior { HttpGetEnabled = true, HttpGetUrl = new Uri(httpGetUrl) });
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// Every provider exported through MEF, each hosted by RegisterWcfHost.
        /// </summary>
        private readonly IEnumerable<IApiProvider> m_ApiProviders;
        /// <summary>
        /// Resolved lazily and first read when HasAccess is evaluated.
        /// </summary>
        private readonly ILazy<IFeatureSecurityServiceIde> m_FeatureSecurityServiceIde;

        #endregion Private Fields
    }

    #endregion Internal Members
}
