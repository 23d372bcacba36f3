/*
 * Times asynchronous work as named spans and logs each duration at Debug level through the
 * caller's logger. UseApm stores the on/off switch in a static field that every span reads.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Apm.Extensions
{
    /// <summary>
    /// There is no APM server here: spans are timed and written to the logger, and nothing is sent.
    /// </summary>
    public static class ApmExtensions
    {
        private static bool _enabled;

        public static IApplicationBuilder UseApm(this IApplicationBuilder builder, IConfiguration configuration, bool enabled)
        {
            // The switch is process-wide, so the last call decides for all loggers and threads.
            _enabled = enabled;
            return builder;
        }

        public static async Task<T> CaptureSpanAsync<T>(this IExtendedLogger logger, string name, Func<Task<T>> work, string type)
        {
            var watch = Stopwatch.StartNew();
            try
            {
                return await work();
            }
            finally
            {
                // This runs in finally, so a span is logged with its elapsed time even when the
                // work throws, and the exception still propagates.
                if (_enabled)
                {
                    logger.Debug($"Span {type} '{name}' took {watch.ElapsedMilliseconds} ms");
                }
            }
        }
    }
}
