/*
 * Caches the assembly-qualified name of each type.
 */
using System;
using System.Collections.Concurrent;

namespace Torritix.Asimov.FrameworkCore.ObjectExtension
{
    public static class System_Type
    {
        private static readonly ConcurrentDictionary<Type, string> _AssemblyQualifiedNames = new ConcurrentDictionary<Type, string>();

        public static string GetAssemblyQualifiedNameCached(Type type)
        {
            // The first call for a type reads the name; later calls return the stored string.
            return _AssemblyQualifiedNames.GetOrAdd(type, item => item.AssemblyQualifiedName);
        }
    }
}
