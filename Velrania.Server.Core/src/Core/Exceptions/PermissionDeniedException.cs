/*
 * Exception for refused access; a null or omitted message falls back to 'Permission denied.'.
 */
using System;
using System.Security.Principal;

namespace Velrania.Server.Core.Exceptions
{
    [Serializable]
    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message = null)
            : base(message ?? "Permission denied.")
        {
        }
    }
}
