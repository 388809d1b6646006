/*
 * Tests the models that keep passwords only in encrypted form and return them through getters,
 * along with their lookups by key name. Each test builds a model through one of its constructors,
 * checks that the _Enc field differs from the plain password and that the getter or key lookup
 * returns the plain one, then changes the value through a setter and reads it again. MongoInput's
 * summary is encrypted with SymmIOS under Constants.IOSEXCHANGE, and the test decrypts it with the
 * same key to compare the plain text.
 */
using KSecure;
using RenneNo.Core.Common;
using RenneNo.Core.Models;
using Xunit;

namespace RenneNo.Core.Tests
{
    /// <summary>
    /// The repair and input models that keep their passwords encrypted, and their key lookups.
    /// </summary>
    public class ModelEncryptionTests
    {
        [Fact]
        public void FixWebConfig_StoresTheMongoPasswordEncryptedAndReadsItBack()
        {
            // Arguments: the four endpoint URLs, the Mongo server with port, the user and the
            // plain password.
            FixWebConfig fixWebConfig = new FixWebConfig("mgr.h45.example.org", "gwa.h45.example.org", "gwp.h45.example.org", "ws.h45.example.org", "mongo.h45.local:27017", "admin", "h45 Secret!");

            Assert.NotEqual("h45 Secret!", fixWebConfig.strMongoPassword_Enc);
            Assert.Equal("h45 Secret!", fixWebConfig.fnGetMongoPassword());
            // The db_password key reads the decrypted value, not the stored field.
            Assert.Equal("h45 Secret!", fixWebConfig.fnGetPropertyValueUsingKeyName("db_password"));

            // The setter encrypts again, and the key lookup follows the new value.
            fixWebConfig.fnSetMongoPassword("other");
            Assert.Equal("other", fixWebConfig.fnGetPropertyValueUsingKeyName("db_password"));
        }

        [Fact]
        public void FixWebConfig_LooksUpValuesByKeyName()
        {
            FixWebConfig fixWebConfig = new FixWebConfig("mgr.h45.example.org", "gwa.h45.example.org", "gwp.h45.example.org", "ws.h45.example.org", "mongo.h45.local:27017", "h45user", "pw");

            // "mongo.h45.local:27017" is split at the colon into server "mongo.h45.local" and port
            // "27017".
            Assert.Equal("mongo.h45.local", fixWebConfig.fnGetPropertyValueUsingKeyName("db_server"));
            Assert.Equal("27017", fixWebConfig.fnGetPropertyValueUsingKeyName("db_port"));
            Assert.Equal("h45user", fixWebConfig.fnGetPropertyValueUsingKeyName("db_username"));
            // The key is trimmed before matching, and "newmanager" reads the same value as
            // "manager_url".
            Assert.Equal("mgr.h45.example.org", fixWebConfig.fnGetPropertyValueUsingKeyName(" manager_url "));
            Assert.Equal("mgr.h45.example.org", fixWebConfig.fnGetPropertyValueUsingKeyName("newmanager"));
            Assert.Equal("gwa.h45.example.org", fixWebConfig.fnGetPropertyValueUsingKeyName("gwa_url"));
            Assert.Equal("gwp.h45.example.org", fixWebConfig.fnGetPropertyValueUsingKeyName("gwp_url"));
            // collabserver_url reads the fourth URL, the workspace one.
            Assert.Equal("ws.h45.example.org", fixWebConfig.fnGetPropertyValueUsingKeyName("collabserver_url"));
            Assert.Equal("", fixWebConfig.fnGetPropertyValueUsingKeyName("no_such_key"));

            // A Mongo URL without a port, or none at all, gives "" instead of throwing.
            Assert.Equal("", new FixWebConfig("m", "a", "p", "w", "mongo.h45.local", "u", "pw").fnGetPropertyValueUsingKeyName("db_port"));
            // The three-argument constructor takes no Mongo URL at all.
            Assert.Equal("", new FixWebConfig("m", "a", "p").fnGetPropertyValueUsingKeyName("db_server"));
        }

        [Fact]
        public void FixQuatefenConfig_KeepsExchangeAndSmtpSettingsWithEncryptedPasswords()
        {
            // The three-argument form sets up Exchange; the seven-argument form below sets up
            // SMTP.
            FixQuatefenConfig exchange = new FixQuatefenConfig("https://mail.h45.example.org/EWS/Exchange.asmx", "h45svc", "ex pw");
            Assert.Equal((int)EnumQuatefenEmailIntegration.EXCHANGE, exchange.iEmailServerType);
            Assert.Equal("https://mail.h45.example.org/EWS/Exchange.asmx", exchange.strExchangeUrl);
            Assert.Equal("h45svc", exchange.strExchangeUser);
            Assert.NotEqual("ex pw", exchange.strExchangePassword_Enc);
            Assert.Equal("ex pw", exchange.fnGetExchangePassword());

            FixQuatefenConfig smtp = new FixQuatefenConfig("smtp.h45.example.org", 587, "h45login", true, "noreply@h45.example.org", "H45 Sites", "smtp pw");
            Assert.Equal((int)EnumQuatefenEmailIntegration.SMTP, smtp.iEmailServerType);
            Assert.Equal("smtp.h45.example.org", smtp.strSmtpServer);
            Assert.Equal(587, smtp.iSmtpPort);
            Assert.Equal("h45login", smtp.strSmtpLoginId);
            Assert.True(smtp.bSmtpIsSecured);
            Assert.Equal("noreply@h45.example.org", smtp.strSmtpMailFrom);
            Assert.Equal("H45 Sites", smtp.strSmtpMailFromDisplayName);
            Assert.NotEqual("smtp pw", smtp.strSmtpPassword_Enc);
            Assert.Equal("smtp pw", smtp.fnGetSmtpPassword());

            // Switching an existing configuration over sets the type and the other password.
            smtp.fnSetEmailServerType_Exchange("https://mail2.h45.example.org/", "h45other", "second pw");
            Assert.Equal((int)EnumQuatefenEmailIntegration.EXCHANGE, smtp.iEmailServerType);
            Assert.Equal("second pw", smtp.fnGetExchangePassword());
            exchange.fnSetEmailServerType_SMTP("smtp2.h45.example.org", 25, "l", false, "f@h45.example.org", "F", "third pw");
            Assert.Equal((int)EnumQuatefenEmailIntegration.SMTP, exchange.iEmailServerType);
            Assert.Equal(25, exchange.iSmtpPort);
            Assert.Equal("third pw", exchange.fnGetSmtpPassword());
        }

        [Fact]
        public void FixEndpoints_ReadsBackTheCertificatePassword()
        {
            Assert.Equal("pfx pw", new FixEndpoints("h45.pfx", "pfx pw").fnGetCertificatePassword());

            // Eight arguments: pfx path, password, then six physical paths in the order manager,
            // GWA, GWP hybrid, hybrid tools, workspace, adauth.
            FixEndpoints fixEndpoints = new FixEndpoints("h45.pfx", "first", "m", "a", "p", "h", "w", "d");
            fixEndpoints.fnSetCertificatePassword("second");
            Assert.Equal("second", fixEndpoints.fnGetCertificatePassword());
        }

        [Fact]
        public void FixEndpoints_MapsEndpointNamesToPhysicalPaths()
        {
            FixEndpoints fixEndpoints = new FixEndpoints("pfx", "pw", "mgr-path", "gwa-path", "gwp-path", "tools-path", "ws-path", "auth-path");

            // Matching ignores case and the surrounding words and spaces: " H45 Manager " finds
            // the manager path.
            Assert.Equal("mgr-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName(" H45 Manager "));
            Assert.Equal("gwa-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("gwa"));
            Assert.Equal("gwp-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("GWP Hybrid"));
            Assert.Equal("tools-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("hybrid tools"));
            Assert.Equal("ws-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("workspace"));
            // Both "workspace" and "collabservice" name the fifth path.
            Assert.Equal("ws-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("collabservice"));
            Assert.Equal("auth-path", fixEndpoints.fnGetPhysicalPathUsingEndpointName("adauth"));
            Assert.Equal("", fixEndpoints.fnGetPhysicalPathUsingEndpointName("h45 unknown"));
            // An unknown name and a null name both give "".
            Assert.Equal("", fixEndpoints.fnGetPhysicalPathUsingEndpointName(null));
        }

        [Fact]
        public void MongoInput_ToString_IsAnEncryptedSummaryWithThePlainPassword()
        {
            // The password is passed already encrypted under the same key the summary uses.
            MongoInput mongoInput = new MongoInput("27117", "h45data", "h45log", SymmIOS.Encrypt("mongo pw", Constants.IOSEXCHANGE), "h45mongo", "H45 Mongo");

            string strSummary = mongoInput.ToString();

            Assert.True(SymmIOS.Decrypt(strSummary, Constants.IOSEXCHANGE, out string strPlainSummary));
            // Database and username are always "admin" here, whatever the inputs; the password
            // appears decrypted; each line ends with "\n", the last one included.
            Assert.Equal("Port Number : 27117\nData Directory Path : h45data\nLog Directory path : h45log\nDatabase : admin\nUsername : admin\nPassword : mongo pw\nService Name : h45mongo\nService Display Name : H45 Mongo\n", strPlainSummary);
        }
    }
}
