using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace AcarsLib.Enums.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The [Description] of the value. Where several names share the value (aliases), the one
        /// that carries the attribute counts; a value without any gives its name.
        /// </summary>
        public static string Description(this Enum value)
        {
            var attribute = value.GetType()
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => Equals(f.GetValue(null), value))
                .Select(f => f.GetCustomAttribute<DescriptionAttribute>())
                .FirstOrDefault(a => a != null);

            return attribute?.Description ?? value.ToString();
        }
    }
}
