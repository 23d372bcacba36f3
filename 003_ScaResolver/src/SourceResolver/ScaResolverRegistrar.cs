using Autofac;
using Peldera.SourceResolver.RubyGem;

namespace Peldera.SourceResolver.ScaResolver
{
    /// <summary>
    /// The source-resolver framework with the package-manager plug-ins the CLI ships.
    /// </summary>
    public sealed class ScaResolverRegistrar : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterModule<SourceResolverRegistrar>();
            builder.RegisterModule<RubyGemsRegistrarModule>();
        }
    }
}
