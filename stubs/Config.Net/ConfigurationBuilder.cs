// Stand-in for the Config.Net library, which NuGet does not serve here: a small replacement with
// only the members the CLI calls. It binds an interface's properties to the keys of an ini file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Config.Net
{
    public sealed class ConfigurationBuilder<T> where T : class
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads "key = value" lines; a key is found by its own name, whatever its section. Lines
        /// starting with ';' or '#' are comments. A missing file leaves every property at its default.
        /// </summary>
        public ConfigurationBuilder<T> UseIniFile(string path)
        {
            if (!File.Exists(path))
            {
                return this;
            }

            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                {
                    continue;
                }

                var split = line.Split('=', 2);
                if (split.Length != 2)
                {
                    continue;
                }

                _values[split[0].Trim()] = split[1].Trim().Trim('"');
            }

            return this;
        }

        public T Build()
        {
            var proxy = DispatchProxy.Create<T, IniProxy>();
            ((IniProxy)(object)proxy).Values = _values;
            return proxy;
        }
    }

    public class IniProxy : DispatchProxy
    {
        internal Dictionary<string, string> Values { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var type = targetMethod.ReturnType;
            if (!Values.TryGetValue(targetMethod.Name[4..], out var value) || value.Length == 0)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }

            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (targetType.IsEnum)
            {
                return Enum.Parse(targetType, value, true);
            }

            return Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
