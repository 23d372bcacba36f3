using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScaResolver.Utils
{
    public static class Sanitizers
    {
        /// <summary>
        /// Replaces every character a file name cannot hold, path separators included, with '_'.
        /// </summary>
        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\' }).ToArray();

        public static string SanitizeFileName(string name) =>
            new((name ?? string.Empty).Select(c => InvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
    }

    public interface IEnvironmentVariableResolver
    {
        string ResolveEnvironmentVariable(string value);
    }

    /// <summary>
    /// A value written as $NAME, ${NAME} or %NAME% stands for that environment variable; any other
    /// value, or one naming an unset variable, is returned as it is.
    /// </summary>
    public sealed class EnvironmentVariableResolver : IEnvironmentVariableResolver
    {
        private static readonly Regex VariableReference = new(@"^(?:\$\{(\w+)\}|\$(\w+)|%(\w+)%)$");

        public string ResolveEnvironmentVariable(string value)
        {
            var match = VariableReference.Match(value ?? string.Empty);
            if (!match.Success)
            {
                return value;
            }

            var name = match.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value;
            return Environment.GetEnvironmentVariable(name) ?? value;
        }
    }
}
