/*
 * Tests the WCF host tool. When composed through MEF with a single exported provider, the tool
 * must not start, because the feature service never activates a feature. When RegisterWcfHost is
 * called directly, each provider's contract must get its own named pipe and, in the elevated test,
 * an HTTP path. TestService implements all four ping contracts, so one implementation type serves
 * every Provider<TContract>.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.ServiceModel;
using AutomationApiHost;
using Core.Api.Tools;
using Xunit;

namespace Tests
{
    [ServiceContract]
    public interface IStartContract { [OperationContract] void Ping(); }

    [ServiceContract]
    public interface IPipeOneContract { [OperationContract] void Ping(); }

    [ServiceContract]
    public interface IPipeTwoContract { [OperationContract] void Ping(); }

    [ServiceContract]
    public interface IHttpContract { [OperationContract] void Ping(); }

    public class TestService : IStartContract, IPipeOneContract, IPipeTwoContract, IHttpContract
    {
        public void Ping()
        {
        }
    }

    public class Provider<TContract> : IApiProvider
    {
        public Type ContractType => typeof(TContract);

        public Type ImplementaionType => typeof(TestService);
    }

    /// <summary>
    /// StartProvider is the only exported provider here; the other contracts reach the tool only
    /// through the constructor array.
    /// </summary>
    [Export(typeof(IApiProvider))]
    public class StartProvider : Provider<IStartContract>
    {
    }

    public class HostTests
    {
        [Fact]
        public void ComposedToolWithoutLicenceDoesNotStart()
        {
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(ITool).Assembly), new AssemblyCatalog(typeof(HostTests).Assembly));
            using (var container = new CompositionContainer(catalog))
            {
                // Assert.Single fails unless exactly one ITool is exported across both catalogs.
                var tool = Assert.Single(container.GetExportedValues<ITool>());
                Assert.IsType<WCFHostToolIde>(tool);
                // Start must return false because IsActivated returns false for every feature.
                Assert.False(tool.Start());
            }
        }

        [Fact]
        public void EachProviderIsHostedOnItsOwnPipe()
        {
            new WCFHostToolIde(new IApiProvider[] { new Provider<IPipeOneContract>(), new Provider<IPipeTwoContract>() }).RegisterWcfHost();

            var process = Process.GetCurrentProcess();
            // For a process named testhost with id 42, this gives PortalPipetesthost42.
            var name = "PortalPipe" + process.ProcessName + process.Id;
            foreach (var contract in new[] { nameof(IPipeOneContract), nameof(IPipeTwoContract) })
            {
                // The pipe path is name\name\contract. If nothing listens there within 5000 ms,
                // Connect throws and the test fails.
                using (var pipe = new NamedPipeClientStream(".", name + "\\" + name + "\\" + contract))
                    pipe.Connect(5000);
            }
        }

        [Fact]
        public void ElevatedHostServesDiscoveryEndpointOverHttp()
        {
            new WCFHostToolIde(new IApiProvider[] { new Provider<IHttpContract>() }).RegisterWcfHost();

            // The unhosted path sets a baseline status, and the contract's path must answer with a
            // different one.
            Assert.NotEqual(GetStatus("NotHosted"), GetStatus(nameof(IHttpContract)));
        }

        private static HttpStatusCode? GetStatus(string path)
        {
            try
            {
                using (var response = (HttpWebResponse)WebRequest.Create("http://localhost/" + path).GetResponse())
                    return response.StatusCode;
            }
            catch (WebException exception)
            {
                // Error statuses arrive as a WebException that carries the response. A failure
                // with no response, such as a refused connection, yields null.
                return (exception.Response as HttpWebResponse)?.StatusCode;
            }
        }
    }
}
