using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Torritix.Asimov.FrameworkCore.Reflection
{
    public static class TypeEx
    {
        /// <summary>
        /// Type.GetType first; then the assemblies loaded in the AppDomain, for the assembly a name
        /// gives and for a name that gives none.
        /// </summary>
        public static Type GetType(string name, bool throwOnError)
        {
            Type type;
            try
            {
                type = Type.GetType(name, false) ?? Type.GetType(name, FindAssembly, FindType, false);
            }
            catch (FileLoadException)
            {
                // The name gives no valid assembly name, so no type has it.
                type = null;
            }
            if (type == null && throwOnError)
                throw new TypeLoadException(string.Format("Unable to find type '{0}'", name));
            return type;
        }

        private static Assembly FindAssembly(AssemblyName assemblyName)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == assemblyName.Name);
        }

        private static Type FindType(Assembly assembly, string name, bool ignoreCase)
        {
            if (assembly != null)
                return assembly.GetType(name, false, ignoreCase);
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(item => item.GetType(name, false, ignoreCase))
                .FirstOrDefault(item => item != null);
        }
    }
}
