/*
 * Exception for versions that can't be compared, naming the product in its message.
 */
using System;

namespace RenneNo.Core.Exceptions
{
    [Serializable]
    public class VersionMismatchException : Exception
    {
        public VersionMismatchException(string strProductName) : base(string.Format("Couldn't compare versions for Product - {0}.", strProductName)) { }

    }
}
