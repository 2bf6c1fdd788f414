using System;
using System.Linq;
using System.Reflection;

namespace ASCOM.DalroTix
{
    /// <summary>The name under which a driver class is served.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServedClassNameAttribute : Attribute
    {
        public ServedClassNameAttribute(string servedClassName)
        {
            DisplayName = servedClassName;
        }

        public string DisplayName { get; }
    }

    public static class AssemblyExtensions
    {
        /// <summary>The assembly's first attribute of type T, or null when it has none.</summary>
        public static T FirstAttributeOfType<T>(this Assembly assembly) where T : Attribute
        {
            return assembly.GetCustomAttributes<T>().FirstOrDefault();
        }
    }
}
