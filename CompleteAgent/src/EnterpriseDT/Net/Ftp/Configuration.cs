using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// Base of settings classes whose public properties are read from an IConfiguration and
    /// whose getters resolve "{Name}" placeholders against the other properties.
    /// </summary>
    public abstract class Configuration
    {
        /// <summary>
        /// Sets every public writable property whose key is present in the configuration.
        /// </summary>
        protected void ReadPropertiesFromConfiguration(IConfiguration configuration)
        {
            foreach (var property in GetType().GetProperties().Where(p => p.CanWrite))
            {
                string value = configuration[property.Name];
                if (value == null)
                {
                    continue;
                }
                Type type = property.PropertyType;
                object converted;
                if (type == typeof(string))
                {
                    converted = value;
                }
                else if (type == typeof(TimeSpan))
                {
                    converted = TimeSpan.Parse(value);
                }
                else if (type.IsEnum)
                {
                    converted = Enum.Parse(type, value, true);
                }
                else
                {
                    converted = Convert.ChangeType(value, type);
                }
                property.SetValue(this, converted);
            }
        }

        /// <summary>
        /// Replaces each "{Name}" with the value of the property of that name, read through its
        /// getter, so placeholders inside that value are resolved too.
        /// </summary>
        protected string SubstitutePropertyValues(string s)
        {
            if (s == null)
            {
                return null;
            }
            return Regex.Replace(s, @"\{(\w+)\}", m =>
            {
                var property = GetType().GetProperty(m.Groups[1].Value);
                return property == null ? m.Value : Convert.ToString(property.GetValue(this));
            });
        }

        /// <summary>
        /// Expands environment variables and a leading "~" (the user's home folder).
        /// </summary>
        protected static string SubstituteSpecialCharacters(string s)
        {
            if (s == null)
            {
                return null;
            }
            s = Environment.ExpandEnvironmentVariables(s);
            if (s.StartsWith("~"))
            {
                s = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + s.Substring(1);
            }
            return s;
        }

        protected static string EnsureTrailingSlash(string s)
        {
            if (s == null || s.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return s;
            }
            return s + Path.DirectorySeparatorChar;
        }
    }
}
