/*
 * Builds a manifest's dependency tree from nodes and parent-child edges collected one call at a
 * time. DependencyResolutionService keeps a result, a node list and an edge list. The setters fill
 * the result, and AddDependency and AddChildDependency record nodes and edges. An End method links
 * the edges into the node objects, picks which nodes to list, returns the result and resets, so
 * the next manifest starts from empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder
{
    public sealed class ResolvedDependencyV2
    {
        /// <summary>
        /// Every value is fixed at construction; only the Children and Dependencies lists change
        /// later, and DependencyResolutionService fills them.
        /// </summary>
        public ResolvedDependencyV2(Guid id, string name, string version, bool isRoot, bool isDevelopment,
            ResolvingModuleType moduleType, bool isPluginDependency, bool isTestDependency)
        {
            Id = id;
            Name = name;
            Version = version;
            IsRoot = isRoot;
            IsDevelopment = isDevelopment;
            ModuleType = moduleType;
            IsPluginDependency = isPluginDependency;
            IsTestDependency = isTestDependency;
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Version { get; }
        public bool IsRoot { get; }
        public bool IsDevelopment { get; }
        public ResolvingModuleType ModuleType { get; }
        public bool IsPluginDependency { get; }
        public bool IsTestDependency { get; }
        /// <summary>
        /// New tree: the ids of the children.
        /// </summary>
        public List<Guid> Children { get; set; } = new();
        /// <summary>
        /// Old tree: the children themselves.
        /// </summary>
        public List<ResolvedDependencyV2> Dependencies { get; set; } = new();
    }

    public interface IDependencyResolutionService
    {
        void ResetDependencyResolution();
        void SetDependencyResolverStatus(DependencyResolverStatus status);
        void SetResolvingModuleType(ResolvingModuleType moduleType);
        void SetPackageManagerFile(string packageManagerFile);
        void SetMessage(string message);
        void AddDependency(ResolvedDependencyV2 dependency);
        void AddChildDependency(ResolvedDependencyV2 parent, ResolvedDependencyV2 child);
        DependencyResolutionResult EndDependencyResolution();
        DependencyResolutionResult EndDependencyResolutionOldTree();
    }

    /// <summary>
    /// Collects the nodes of one manifest's tree and ends it in the new or the old shape.
    /// </summary>
    public sealed class DependencyResolutionService : IDependencyResolutionService
    {
        private DependencyResolutionResult _result = new();
        private List<ResolvedDependencyV2> _nodes = new();
        /// <summary>
        /// Edges are kept apart from the nodes and applied only at the end, so nodes and edges can
        /// be added in any order.
        /// </summary>
        private List<(ResolvedDependencyV2 Parent, ResolvedDependencyV2 Child)> _edges = new();

        /// <summary>
        /// This is also the state right after construction, so calling it before the first manifest
        /// changes nothing.
        /// </summary>
        public void ResetDependencyResolution()
        {
            _result = new DependencyResolutionResult();
            _nodes = new List<ResolvedDependencyV2>();
            _edges = new List<(ResolvedDependencyV2, ResolvedDependencyV2)>();
        }

        public void SetDependencyResolverStatus(DependencyResolverStatus status) => _result.Status = status;

        public void SetResolvingModuleType(ResolvingModuleType moduleType) => _result.ResolvingModuleType = moduleType;

        public void SetPackageManagerFile(string packageManagerFile) => _result.PackageManagerFile = packageManagerFile;

        public void SetMessage(string message) => _result.Message = message;

        public void AddDependency(ResolvedDependencyV2 dependency) => _nodes.Add(dependency);

        /// <summary>
        /// Recorded as given: a repeated edge is added twice, and neither end has to have been
        /// passed to AddDependency.
        /// </summary>
        public void AddChildDependency(ResolvedDependencyV2 parent, ResolvedDependencyV2 child) =>
            _edges.Add((parent, child));

        /// <summary>
        /// Example: nodes A (root), B and C with edges A to B and B to C give Dependencies [A, B,
        /// C], with A.Children [B.Id] and B.Children [C.Id].
        /// </summary>
        public DependencyResolutionResult EndDependencyResolution()
        {
            foreach (var (parent, child) in _edges)
            {
                // The ids are written into the node objects themselves, so a node reused in
                // another run keeps them.
                parent.Children.Add(child.Id);
            }
            _result.Dependencies = _nodes;
            return End();
        }

        /// <summary>
        /// The same example gives Dependencies [A] only, with A.Dependencies [B] and B.Dependencies
        /// [C], so non-root nodes are reached only through their parents.
        /// </summary>
        public DependencyResolutionResult EndDependencyResolutionOldTree()
        {
            foreach (var (parent, child) in _edges)
            {
                parent.Dependencies.Add(child);
            }
            _result.Dependencies = _nodes.Where(n => n.IsRoot).ToList();
            return End();
        }

        private DependencyResolutionResult End()
        {
            // The result is taken before the reset, so the caller keeps the finished result and
            // later calls build a fresh one.
            var result = _result;
            ResetDependencyResolution();
            return result;
        }
    }
}
