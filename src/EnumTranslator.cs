/*
 * Finds format strings for enum values by name among the static string properties of a resource
 * type, then formats them with arguments in the current culture. The constructor reads every
 * property value once into a dictionary, and later calls look up prefix plus enum name in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DatabaseMaintenance
{
    public class EnumTranslator<TResource, TEnum>
    {
        private readonly Dictionary<string, string> strings;
        private readonly string resourcePrefix;

        public EnumTranslator(string resourcePrefix = null)
        {
            this.resourcePrefix = resourcePrefix ?? string.Empty;

            strings = new Dictionary<string, string>();
            foreach (var property in typeof(TResource).GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(property => property.PropertyType == typeof(string)))
            {
                strings.Add(property.Name, (string)property.GetValue(null));
            }
        }

        public string Translate(TEnum progress, params object[] parameters)
        {
            // A missing resource gives a null format, which makes string.Format throw
            // ArgumentNullException.
            return string.Format(CultureInfo.CurrentCulture, GetFormat(progress), parameters);
        }

        public string GetFormat(TEnum enumValue)
        {
            string resourceName = GetResourceName(enumValue);

            if (!strings.ContainsKey(resourceName))
            {
                return null;
            }
            return strings[resourceName];
        }

        public string GetResourceName(TEnum enumValue)
        {
            // With prefix Step_ and value Done the name is Step_Done; an undefined value has no
            // name, so only the prefix remains.
            return resourcePrefix + Enum.GetName(typeof(TEnum), enumValue);
        }
    }
}
