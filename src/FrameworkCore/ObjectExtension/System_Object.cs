using System;

namespace Torritix.Asimov.FrameworkCore.ObjectExtension
{
    public static class System_Object
    {
        /// <summary>
        /// Hands the object to the action, so a call can follow a null-conditional access.
        /// </summary>
        public static void Pipe<T>(this T obj, Action<T> action)
        {
            action(obj);
        }
    }
}
