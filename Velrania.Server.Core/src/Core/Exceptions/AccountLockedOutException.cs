/*
 * Exception with a fixed locked-out message; it takes no arguments, so callers cannot add detail.
 */
namespace Velrania.Server.Core.Exceptions
{
    using System;

    [Serializable]
    public class AccountLockedOutException : Exception
    {
        public AccountLockedOutException()
            : base("The account has been locked out.")
        {

        }
    }
}
