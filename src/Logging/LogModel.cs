using Newtonsoft.Json;

namespace RenneNo.Core.Logging
{
    /// <summary>
    /// Represents a class representing log information message.
    /// </summary>
    public class LogModel
    {

        #region PROPERTIES

        /// <summary>
        /// Gets date and time of the log message.
        /// </summary>
        [JsonProperty(PropertyName = "time", Required = Required.Always)]
        public string strDateTime { get; private set; }

        /// <summary>
        /// Gets log message level.
        /// </summary>
        [JsonProperty(PropertyName = "level", Required = Required.Always)]
        public string strLevel { get; private set; }

        /// <summary>
        /// Gets the message to be logged.
        /// </summary>
        [JsonProperty(PropertyName = "message", Required = Required.Always)]
        public string strMessage { get; private set; }

        /// <summary>
        /// Gets the object to be logged.
        /// </summary>
        [JsonProperty(PropertyName = "eventProperties", Required = Required.AllowNull)]
        public object objEventProperties { get; private set; }

        /// <summary>
        /// Gets the exception string to be logged.
        /// </summary>
        [JsonProperty(PropertyName = "exception", Required = Required.Default)]
        public string strException { get; private set; }

        #endregion

        /// <summary>
        /// Constructor for LogModel class.
        /// </summary>
        public LogModel()
        {
        }

        /// <summary>
        /// Constructor for LogModel class. It inflates the class with data passed.
        /// </summary>
        /// <param name="strDateTime">string - date and time of the log message.</param>
        /// <param name="strLevel">string - log message level.</param>
        /// <param name="strMessage">string - the message to be logged.</param>
        /// <param name="objEventProperties">object - the object to be logged.</param>
        /// <param name="strException">string - the exception string to be logged.</param>
        public LogModel(string strDateTime, string strLevel, string strMessage = "", object objEventProperties = null, string strException = "")
        {
            // The values are stored as given. time, level and message are Required.Always, so
            // deserializing JSON without them throws.
            this.strDateTime = strDateTime;
            this.strLevel = strLevel;
            this.strMessage = strMessage;
            this.objEventProperties = objEventProperties;
            this.strException = strException;
        }
    }
}
