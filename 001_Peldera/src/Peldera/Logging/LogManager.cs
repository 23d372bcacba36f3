/*
 * Builds loggers that format one line per entry and write it to the console, a daily-named file,
 * or both. ExtendedLoggerFactory turns the configured minimum level into an index into its level
 * table. Every logger it creates forwards to Write with a fixed index, so filtering, formatting
 * and output happen in one place under one lock. LogManager holds one factory for the whole
 * process and names loggers after types.
 */
using System;
using System.Diagnostics;
using System.IO;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;

namespace Peldera.Logging.Logger
{
    public class CustomLoggerConfiguration
    {
        /// <summary>
        /// Indents the extra data object when true.
        /// </summary>
        public bool Pretty { get; set; }

        /// <summary>
        /// Folder of the log file; no file is written when empty.
        /// </summary>
        public string LogFileLocation { get; set; }

        public bool EnableStdout { get; set; } = true;

        /// <summary>
        /// Lowest level written: Verbose, Debug, Info, Warning, Error or Fatal.
        /// </summary>
        public string LogEventLevel { get; set; } = "Info";
    }

    public class ExtendedLoggerFactory
    {
        /// <summary>
        /// The order matters: a level's index is its severity, and Write compares indices against
        /// the minimum.
        /// </summary>
        private static readonly string[] Levels = { "Verbose", "Debug", "Info", "Warning", "Error", "Fatal" };
        private readonly CustomLoggerConfiguration _configuration;
        private readonly int _minimumLevel;
        private readonly string _logFile;
        private readonly object _sync = new object();

        public ExtendedLoggerFactory(CustomLoggerConfiguration configuration)
        {
            _configuration = configuration;
            // The lookup ignores case, so "warning" gives 3 and Debug (1) and Info (2) are then
            // dropped. A name that is not in the table gives -1, and every level passes.
            _minimumLevel = Array.FindIndex(Levels, l => l.Equals(configuration.LogEventLevel, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(configuration.LogFileLocation))
            {
                Directory.CreateDirectory(configuration.LogFileLocation);
                // CreateDirectory does nothing if the folder exists. The date is taken once here,
                // so every entry from this factory goes to this one file however long it runs.
                _logFile = Path.Combine(configuration.LogFileLocation, $"log-{DateTime.Now:yyyyMMdd}.txt");
            }
        }

        public IExtendedLogger CreateLogger(string name) => new ExtendedLogger(this, name);

        internal void Write(int level, string name, string message, Exception exception, object data)
        {
            if (level < _minimumLevel)
            {
                return;
            }

            // The line is a bracketed timestamp and upper-case level followed by the message, and
            // the data JSON is appended after a space.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Levels[level].ToUpperInvariant()}] {message}";
            if (data != null)
            {
                // Serialization errors are marked handled and reference cycles are skipped, so an
                // awkward data object yields partial JSON instead of failing the log call.
                line += " " + JsonConvert.SerializeObject(data,
                    _configuration.Pretty ? Formatting.Indented : Formatting.None,
                    new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (_, e) => e.ErrorContext.Handled = true });
            }
            if (exception != null)
            {
                // The exception's ToString, with type, message and stack trace, goes on the
                // following lines.
                line += Environment.NewLine + exception;
            }

            // One lock per factory keeps lines from concurrent loggers from interleaving and keeps
            // file appends from colliding.
            lock (_sync)
            {
                if (_configuration.EnableStdout)
                {
                    Console.WriteLine(line);
                }
                if (_logFile != null)
                {
                    // Only the file line carries the logger name, in parentheses at the end.
                    File.AppendAllText(_logFile, $"{line} ({name}){Environment.NewLine}");
                }
            }
        }

        private sealed class ExtendedLogger : IExtendedLogger
        {
            private readonly ExtendedLoggerFactory _factory;
            private readonly string _name;

            public ExtendedLogger(ExtendedLoggerFactory factory, string name)
            {
                _factory = factory;
                _name = name;
            }

            /// <summary>
            /// These are fixed indices into Levels: Debug 1, Info 2, Warning 3, Error 4.
            /// </summary>
            public void Debug(string message, object data = null) => _factory.Write(1, _name, message, null, data);

            public void Info(string message, object data = null) => _factory.Write(2, _name, message, null, data);

            public void Warning(string message, Exception exception = null, object data = null) =>
                _factory.Write(3, _name, message, exception, data);

            public void Error(string message, Exception exception = null, object errorOutput = null) =>
                _factory.Write(4, _name, message, exception, errorOutput);
        }
    }

    /// <summary>
    /// Hands out loggers of the factory given to Initialize; before that, of a stdout-only factory at
    /// Info level.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// This default lets loggers be obtained before Initialize. Loggers already handed out keep
        /// the factory they were created from, even after Initialize replaces it.
        /// </summary>
        private static ExtendedLoggerFactory _factory = new ExtendedLoggerFactory(new CustomLoggerConfiguration());

        public static void Initialize(ExtendedLoggerFactory factory)
        {
            _factory = factory;
        }

        public static IExtendedLogger GetLogger(Type type) => _factory.CreateLogger(type.FullName);

        /// <summary>
        /// Frame 1 is the method that called this one, so the logger is named after that method's
        /// declaring type. The name is null when the frame or type is unavailable.
        /// </summary>
        public static IExtendedLogger GetCurrentClassLogger() =>
            _factory.CreateLogger(new StackFrame(1).GetMethod()?.DeclaringType?.FullName);
    }
}
