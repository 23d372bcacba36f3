/*
 * Empty type whose assembly the registrar module scans for registrations.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.RubyGem;

[ExcludeFromCodeCoverage]
public sealed class AssemblyAnchor
{
}
