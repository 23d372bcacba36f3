using Autofac;
using Peldera.SastCorrelationInfra.Interfaces;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Registers the SAST clients and providers; the caller registers ISastClientConfiguration and
    /// the logger.
    /// </summary>
    public class SastProviderRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SastClientsProvider>().As<IClientsProvider>();
            builder.RegisterType<SastServerProvider>().As<ISastServerProvider>();
            builder.RegisterType<SastProxyClient>().As<ISastProxyClient>();
            builder.RegisterType<SastProxyProvider>().As<ISastProxyProvider>();
        }
    }
}
