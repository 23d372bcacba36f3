/*
 * Sorts source files by SAST language using a case-insensitive extension table. LanguageOf is the
 * single test behind both public methods. A file counts only if its extension is in the table and
 * its language is not in the excluded array. For the same arguments, every file therefore lands in
 * exactly one of the two outputs: the per-language map or the unsupported extension list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldera.SastCorrelationInfra.Model;

namespace Peldera.SastCorrelationInfra
{
    /// <summary>
    /// Maps source files to the SAST languages by file extension, leaving out the given languages.
    /// </summary>
    public static class SastLanguageProvider
    {
        /// <summary>
        /// The key comparer is OrdinalIgnoreCase, so "Main.CS" maps like "Main.cs". The .c and .h
        /// extensions are grouped under Cpp.
        /// </summary>
        private static readonly Dictionary<string, SastSupportedLanguages> LanguageByExtension =
            new Dictionary<string, SastSupportedLanguages>(StringComparer.OrdinalIgnoreCase)
            {
                { ".cs", SastSupportedLanguages.CSharp },
                { ".java", SastSupportedLanguages.Java },
                { ".js", SastSupportedLanguages.JavaScript },
                { ".jsx", SastSupportedLanguages.JavaScript },
                { ".ts", SastSupportedLanguages.TypeScript },
                { ".tsx", SastSupportedLanguages.TypeScript },
                { ".py", SastSupportedLanguages.Python },
                { ".rb", SastSupportedLanguages.Ruby },
                { ".php", SastSupportedLanguages.Php },
                { ".go", SastSupportedLanguages.Go },
                { ".kt", SastSupportedLanguages.Kotlin },
                { ".scala", SastSupportedLanguages.Scala },
                { ".cpp", SastSupportedLanguages.Cpp },
                { ".c", SastSupportedLanguages.Cpp },
                { ".h", SastSupportedLanguages.Cpp },
                { ".swift", SastSupportedLanguages.Swift }
            };

        public static Dictionary<SastSupportedLanguages, List<string>> MapRelevantSourceFilesByLanguages(
            IEnumerable<string> files, SastSupportedLanguages[] unsupportedLanguages)
        {
            // Example: a.cs, b.py and c.txt with Python excluded give { CSharp: [a.cs] }.
            // Languages without files get no key, and files keep their input order within each
            // list.
            return files
                .Select(file => (file, language: LanguageOf(file, unsupportedLanguages)))
                .Where(x => x.language != null)
                .GroupBy(x => x.language.Value)
                .ToDictionary(g => g.Key, g => g.Select(x => x.file).ToList());
        }

        /// <summary>
        /// The distinct extensions of the files that map to no scanned language.
        /// </summary>
        public static string[] GetUnsupportedFileExtensions(IEnumerable<string> files,
            SastSupportedLanguages[] unsupportedLanguages)
        {
            // The same example gives [".py", ".txt"], and a file with no extension contributes "".
            // Distinct compares case-sensitively, so ".TXT" and ".txt" both appear.
            return files.Where(file => LanguageOf(file, unsupportedLanguages) == null)
                .Select(Path.GetExtension)
                .Distinct()
                .ToArray();
        }

        private static SastSupportedLanguages? LanguageOf(string file, SastSupportedLanguages[] unsupportedLanguages)
        {
            // A null exclusion array excludes nothing.
            if (!LanguageByExtension.TryGetValue(Path.GetExtension(file), out var language) ||
                (unsupportedLanguages?.Contains(language) ?? false))
            {
                return null;
            }

            return language;
        }
    }
}
