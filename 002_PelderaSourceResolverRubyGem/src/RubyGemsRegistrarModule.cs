/*
 * Autofac module that registers every type in this assembly under all its implemented interfaces,
 * with a new instance per resolve. It also registers the resolver as an IDependencyResolver named
 * after its class.
 */
using Autofac;
using System.Reflection;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.RubyGem;

public sealed class RubyGemsRegistrarModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly)
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<RubyGemsDependencyResolver>()
            .Named<IDependencyResolver>(nameof(RubyGemsDependencyResolver));
    }
}
