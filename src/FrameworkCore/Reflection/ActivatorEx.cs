using System;

namespace Torritix.Asimov.FrameworkCore.Reflection
{
    public static class ActivatorEx
    {
        /// <summary>
        /// Creates an instance with the constructor that fits the arguments.
        /// </summary>
        public static object CreateInstance(Type type, object[] args)
        {
            return Activator.CreateInstance(type, args);
        }
    }
}
