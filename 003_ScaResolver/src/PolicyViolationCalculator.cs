/*
 * Decides whether a scan must fail the build: any violated policy whose actions request breaking
 * the build.
 */
using System.Collections.Generic;
using System.Linq;
using ScaAppClient.ServiceClients.PolicyManagement.DTO;

namespace ScaResolver
{
    public static class PolicyViolationCalculator
    {
        public static bool ShouldBreakBuild(IEnumerable<PolicyDto> policies) =>
            policies.Any(p => p.IsViolated && (p.Actions?.BreakBuild ?? false));
    }
}
