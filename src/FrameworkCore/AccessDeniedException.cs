using System;

namespace Torritix.Asimov.FrameworkCore
{
    /// <summary>The exception that is thrown when a native call is refused access.</summary>
    public sealed class AccessDeniedException : Exception
    {
        /// <summary>Initializes a new instance of the <see cref="AccessDeniedException" /> class.</summary>
        public AccessDeniedException()
        {
        }
    }
}
