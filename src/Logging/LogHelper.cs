using RenneNo.Core.Models;
using NLog;
using System;

namespace RenneNo.Core.Logging
{
    /// <summary>
    /// Represents a class having methods to help with logging.
    /// </summary>
    public static class LogHelper
    {

        /// <summary>
        /// Instance of Application Configuration.
        /// </summary>
        private static ApplicationConfiguration applicationConfiguration => ApplicationConfiguration.GetInstance();

        /// <summary>
        /// Instance of an NLog.NLogger class which logs all information message.
        /// </summary>
        private static readonly Logger loggerInfo = NLog.LogManager.GetLogger("Logger_Info");

        /// <summary>
        /// Instance of an NLog.NLogger class which logs all exceptions.
        /// </summary>
        private static readonly Logger loggerException = NLog.LogManager.GetLogger("Logger_Exception");


        /// <summary>
        /// Logs the info message to the log file.
        /// </summary>
        /// <param name="strMessage">string - message to be logged.</param>
        public static void fnLogInfo(string strMessage, object objObjectToLog = null)
        {
            try
            {
                // When logging is disabled, info messages are dropped entirely.
                if (applicationConfiguration.bEnableLogging)
                {
                    if (objObjectToLog == null)
                    {
                        loggerInfo.Log(NLog.LogLevel.Info, strMessage);
                    }
                    else
                    {
                        // The object is attached as the structured property "alpha" rather than
                        // being formatted into the text.
                        loggerInfo.Info(strMessage + ": {alpha}", objObjectToLog);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is routed to the exception logger, and a flush is attempted so that
                // the entry is written out.
                fnLogException($"{System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString()}.{System.Reflection.MethodBase.GetCurrentMethod().Name}", ex);
                LogManager.Flush();
            }
        }

        /// <summary>
        /// Logs any exception to the exceptions log file.
        /// The value for strMethodName can be taken by calling the method - System.Reflection.MethodBase.GetCurrentMethod().Name
        /// </summary>
        /// <param name="strMethodName">string - Name of the method being executed when the exception occurred.</param>
        /// <param name="ex">An instance of System.Exception class.</param>
        public static void fnLogException(string strMethodName, Exception ex)
        {
            try
            {
                // Exceptions are logged only when logging is enabled; otherwise they are
                // discarded. Any error inside logging is swallowed, so this is safe to call from
                // catch blocks.
                if (applicationConfiguration.bEnableLogging)
                {
                    loggerException.Error(ex, $"*******EXCEPTION OCCURRED IN {strMethodName}*******");
                }
            }
            catch (Exception) { }
        }

    }
}
