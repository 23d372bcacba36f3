/*
 * Lets code report a named metric through a logger. BuildMetric starts a builder, WithDimension
 * and WithMillisecondsValue fill it fluently, and Send logs it at Info with the dimensions and
 * value as the data object.
 */
using System.Collections.Generic;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Logging.Metrics.Extensions
{
    /// <summary>
    /// Collects a metric's dimensions and value; Send writes it to the logger it was built from.
    /// </summary>
    public sealed class MetricBuilder
    {
        private readonly IExtendedLogger _logger;
        private readonly string _name;
        private readonly Dictionary<string, string> _dimensions = new Dictionary<string, string>();
        private long? _milliseconds;

        internal MetricBuilder(IExtendedLogger logger, string name)
        {
            _logger = logger;
            _name = name;
        }

        public MetricBuilder WithDimension(string name, string value)
        {
            // Assignment by indexer, so a repeated dimension name replaces the earlier value
            // instead of throwing.
            _dimensions[name] = value;
            return this;
        }

        public MetricBuilder WithMillisecondsValue(long milliseconds)
        {
            _milliseconds = milliseconds;
            return this;
        }

        public void Send()
        {
            // Milliseconds is null when no value was set. Send can be called again and logs the
            // builder's current state each time.
            _logger.Info("Metric " + _name, new { Dimensions = _dimensions, Milliseconds = _milliseconds });
        }
    }

    public static class MetricExtensions
    {
        public static MetricBuilder BuildMetric(this IExtendedLogger logger, string name) => new MetricBuilder(logger, name);
    }
}
