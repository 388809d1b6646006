using System;

namespace RenneNo.Core.Exceptions
{
    #region Exceptions

    /// <summary>
    /// Exception class for QuatefenConfigCorruptException.
    /// </summary>
    [System.Serializable]
    public class QuatefenConfigCorruptException : Exception
    {
        /// <summary>
        /// Constructor for QuatefenConfigCorruptException.
        /// </summary>
        public QuatefenConfigCorruptException (string strNodePath, string strFilePath) : base(String.Format("Couldn't find not {0} in QuatefenConfig.xml file at path {1}.", strNodePath, strFilePath)) {}
    }

    #endregion
}
