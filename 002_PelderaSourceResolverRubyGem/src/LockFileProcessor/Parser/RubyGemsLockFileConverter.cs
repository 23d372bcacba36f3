/*
 * Turns a parsed lock file into a dependency tree in the resolution service. For each top-level
 * dependency, the spec with the same name is found and walked recursively: each gem is added to
 * the service, linked under its parent, and its children are looked up again in the parser's
 * specs. A set of names on the current path stops cycles, but a gem reached through several paths
 * is added once per path. The caller's isDevelopment value sets both the development and the test
 * flag.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser.DTO;
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System.Linq;

namespace Peldera.SourceResolver.RubyGem.LockFileProcessor.Parser;

public sealed class RubyGemsLockFileConverter :
    IRubyGemsLockFileConverter
{
    private readonly IExtendedLogger _logger;

    public RubyGemsLockFileConverter(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void FillDependencies(IRubyGemsLockFileParser parser,
        IDependencyResolutionService resolutionService, bool isDevelopment)
    {
        // With no specs, the service is marked completed with a message and nothing is added.
        if (!parser.Specs.Any())
        {
            resolutionService.SetMessage("No Dependencies Found");
            resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Completed);
            return;
        }
        
        // Completed is set before the walk, and child failures below are only logged, so they do
        // not change it.
        resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Completed);
        
        foreach(var dependency in parser.Dependencies)
        {
            var dependencySpec = dependency.Value;
            // Top-level entries with no spec of the same name are skipped.
            var specification = GetDependencyForName(parser, dependencySpec.Name);
            if (specification == null)
                continue;
            HandleDependencies(
                parser,
                specification,
                resolutionService,
                null, isDevelopment, isDevelopment);
        }
    }

    private GemDependency GetDependencyForName(IRubyGemsLockFileParser parser, string dependencyName)
    {
        return parser.Specs.FirstOrDefault(spec => spec.Name == dependencyName);
    }

    private void HandleDependencies(
        IRubyGemsLockFileParser parser,
        GemDependency specification,
        IDependencyResolutionService service,
        ResolvedDependencyV2 parent,
        bool isDevelopment,
        bool isTestDependency
    ) {
        HandleDependencies(parser, specification, service, parent, isDevelopment, isTestDependency,
            new HashSet<string>());
    }

    private void HandleDependencies(
        IRubyGemsLockFileParser parser,
        GemDependency specification,
        IDependencyResolutionService service,
        ResolvedDependencyV2 parent,
        bool isDevelopment,
        bool isTestDependency,
        HashSet<string> ancestors
    ) {
        // The node is a root only when it has no parent, and a missing version becomes an empty
        // string.
        var dependency = new ResolvedDependencyV2(
                    Guid.NewGuid(), specification.Name,
                    specification.Version?.Version ?? string.Empty,
                    isRoot: parent == null,
                    isDevelopment,
                    ResolvingModuleType.RubyGems,
                    false, isTestDependency);
        service.AddDependency(dependency);

        if (parent != null)
        {
            service.AddChildDependency(parent, dependency);
        }

        // A null child list ends the walk for this gem after it has been added.
        var dependencies = GetDependencyForName(parser, specification.Name)?.Dependencies;
        if (dependencies == null)
            return;

        // addedToPath is false if the name was already in the set, so the finally removes only
        // what this call added. Removing it lets sibling branches visit the gem again, while A→B→A
        // stops at the second A.
        var addedToPath = ancestors.Add(specification.Name);
        try
        {
            foreach (var child in dependencies)
            {
                // Null entries and bundler, matched in any case, are skipped.
                if(child == null || child.Name.Equals("bundler", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                if (ancestors.Contains(child.Name))
                    continue;
                try
                {
                    // childSpec is null when no spec has this name. The nested call then throws,
                    // and the catch logs it and moves on to the next child.
                    var childSpec = GetDependencyForName(parser, child.Name);
                    
                    HandleDependencies(parser,
                        childSpec,
                        service,
                        dependency,
                        isDevelopment,
                        isTestDependency,
                        ancestors
                    );
                }
                catch (Exception e)
                {
                    _logger.Info($"Failed to load dependency {child.Name}", e);
                }
            }
        }
        finally
        {
            if (addedToPath)
                ancestors.Remove(specification.Name);
        }
    }
}
