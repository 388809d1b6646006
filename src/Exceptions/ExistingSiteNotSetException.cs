using System;

namespace RenneNo.Core.Exceptions
{
    #region Exceptions

    /// <summary>
    /// Exception class for ExistingSiteNotSetException.
    /// </summary>
    [System.Serializable]
    public class ExistingSiteNotSetException : Exception
    {
        /// <summary>
        /// Constructor for ExistingSiteNotSetException.
        /// </summary>
        public ExistingSiteNotSetException (string strMethodName) : base(String.Format("Existing QuatefenSite is not set while trying to invoke method - {0}.", strMethodName)) {}
    }

    #endregion
}
