/*
 * Builds one MEF container over the assembly that defines ITool and this assembly, then starts
 * each exported ITool and prints its type name and whether it started. EchoApiProvider is exported
 * as an IApiProvider that pairs the IEchoService contract with EchoService.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ServiceModel;
using Core.Api.Tools;

namespace Example
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text) => text;
    }

    [Export(typeof(IApiProvider))]
    public class EchoApiProvider : IApiProvider
    {
        public Type ContractType => typeof(IEchoService);

        public Type ImplementaionType => typeof(EchoService);
    }

    /// <summary>
    /// Does the IDE's part: composes the exports and starts every tool.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Both catalogs go into one container, so exports from either assembly are visible,
            // including EchoApiProvider from this one.
            var catalog = new AggregateCatalog(new AssemblyCatalog(typeof(ITool).Assembly), new AssemblyCatalog(typeof(Program).Assembly));
            using (var container = new CompositionContainer(catalog))
            {
                foreach (var tool in container.GetExportedValues<ITool>())
                    Console.WriteLine("{0}: {1}", tool.GetType().Name, tool.Start() ? "started" : "no access, not started");
            }
        }
    }
}
