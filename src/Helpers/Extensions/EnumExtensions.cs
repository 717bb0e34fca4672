using System;
using System.ComponentModel;
using System.Reflection;

namespace WebInstaller.Helpers.Extensions
{
    /// <summary>
    /// The company that publishes the product an enum member stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CompanyAttribute : Attribute
    {
        public CompanyAttribute(string company)
        {
            Company = company;
        }

        public string Company { get; }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The member's Description attribute, else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return GetAttribute<DescriptionAttribute>(value)?.Description ?? value.ToString();
        }

        /// <summary>
        /// The member's Company attribute, else an empty string.
        /// </summary>
        public static string GetCompany(this Enum value)
        {
            return GetAttribute<CompanyAttribute>(value)?.Company ?? string.Empty;
        }

        private static T GetAttribute<T>(Enum value) where T : Attribute
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
        }
    }
}
