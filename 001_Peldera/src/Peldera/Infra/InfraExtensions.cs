using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Peldera.Infra
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrWhitespace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool EqualsIgnoreCase(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();
    }

    public static class TaskExtensions
    {
        public static Task<T> ToTask<T>(this T value) => Task.FromResult(value);

        /// <summary>
        /// Blocks until the task ends and rethrows its own exception, not an AggregateException.
        /// </summary>
        public static void Await(this Task task) => task.GetAwaiter().GetResult();
    }

    public static class DirectoryUtils
    {
        /// <summary>
        /// The path of file below rootDirectory, with '/' separators, as a zip entry name.
        /// </summary>
        public static string GetRelativeFilePath(string file, string rootDirectory) =>
            Path.GetRelativePath(rootDirectory, file).Replace('\\', '/');
    }

    public static class StringCompressor
    {
        /// <summary>
        /// UTF-8 bytes of the text, gzip-compressed.
        /// </summary>
        public static byte[] CompressString(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
            {
                gzip.Write(Encoding.UTF8.GetBytes(text));
            }

            return output.ToArray();
        }
    }
}
