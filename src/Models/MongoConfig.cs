/*
 * A plain settings tree grouped into four nested sections: a port, a log destination and path, a
 * data path and an authorization setting.
 */
namespace RenneNo.Core.Models
{    
    public class MongoConfig
    {
        public Net net { get; set; }
        public SystemLog systemLog { get; set; }
        public Storage storage { get; set; }

        public Security security { get; set; }

        /// <summary>
        /// security is not created here, so it stays null unless a caller sets it, unlike the other
        /// three sections.
        /// </summary>
        public MongoConfig()
        {
            net = new Net();
            systemLog = new SystemLog();
            storage = new Storage();
        }

        public class Net
        {
            public string port { get; set; }
        }
        public class SystemLog
        {
            public string destination { get; set; }

            public string path { get; set; }
        }
        public class Storage
        {
            public string dbPath { get; set; }
        }
        public class Security
        {
            public string authorization { get; set; }
        }
    }
}
