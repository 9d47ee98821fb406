using System;
using System.ComponentModel;
using System.Reflection;

namespace FenleNex.Win.SharedDependencies.Connect.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// The value's [Description], or its name where it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }
}
