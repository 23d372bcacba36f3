// The scan executors import these namespaces; the types they use live elsewhere.
namespace Peldera.Infra.Providers { }
namespace Peldera.SourceResolver.Infrastructure.ResolverProviders { }
