/*
 * Carries a failure code from the new-site process and undoes the steps that process had finished
 * before it failed. The constructor stores the code and message, and fnLogException writes them to
 * the exception log. fnRollback stores the configuration in fields and picks one private rollback
 * method by code. Each of those methods first calls the method for the step before it, so one call
 * unwinds every earlier step down to the certificate. The undo actions are non-public instance
 * methods of the NewSiteManager singleton, found and invoked by reflection through the shared
 * dynamicMethod field; every level logs its own exceptions and returns false instead of
 * rethrowing.
 */
using RenneNo.Core.Enums;
using RenneNo.Core.Logging;
using NLog;
using System;
using System.Collections.Generic;
using System.Reflection;
using RenneNo.Core.Models;
using RenneNo.Core.Sites;

namespace RenneNo.Core.Exceptions
{
    /// <summary>
    /// The rollback methods form one ladder in this order: certificate, directories, binaries
    /// check, download, unzip, move, IIS endpoints, template files, app pool users, hosts file,
    /// Mongo, SecureSign config, web.config values. Only seven of these rungs perform an undo
    /// action of their own: certificate, directories, zipped binaries, unzipped binaries, IIS
    /// endpoints, app pool users and host entries. The rest only delegate to the rung below.
    /// </summary>
    [Serializable]
    public class NewSiteProcessException : Exception
    {
        #region DataMembers
        //Loggger to log exceptions in separate exception log file.
        private static readonly Logger loggerException = LogManager.GetLogger("Logger_Exception");

        /// <summary>
        /// Mehtod to be called using reflecion
        /// </summary>
        private MethodInfo dynamicMethod = null;

        /// <summary>
        /// New Site Manager Instance
        /// </summary>
        private readonly NewSiteManager newSiteManager = null;

        /// <summary>
        /// New Site Configuration
        /// </summary>
        private NewSiteConfiguration newSiteConfiguration = null;

        /// <summary>
        /// List of local paths
        /// </summary>
        private List<string> lstStrLocalPaths = null;

        /// <summary>
        /// Gets the exception code.
        /// </summary>
        public NewSiteProcessExceptionCode exceptionCode { get; private set; }

        /// <summary>
        /// Gets the value of exception message
        /// </summary>
        public string strMessage { get; private set; }
        #endregion

        #region CTOR
        /// <summary>
        /// Parameterized constrcutor of the NewSiteProcessException class
        /// </summary>
        /// <param name="exceptionCode"></param>exception code
        /// <param name="strMessage"></param>exception message
        public NewSiteProcessException(NewSiteProcessExceptionCode exceptionCode, string strMessage)
        {
            //Assigning values
            this.exceptionCode = exceptionCode;
            this.strMessage = strMessage;
            // The singleton is fetched once, here, so every later rollback step invokes its
            // private methods on the manager instance that existed when this exception was built.
            newSiteManager = NewSiteManager.GetInstance();            
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// To log the exception
        /// </summary>
        public void fnLogException()
        {
            // A failure while writing the log is swallowed, so logging can never throw out of an
            // error-handling path.
            try
            {
                //Log exception to exception log file
                loggerException.Error("*******EXCEPTION OCCURRED WHILE ADDING NEW SITE*******");
                loggerException.Error("Error Message - " + strMessage);
                loggerException.Error("Error Code - " + exceptionCode.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// To do rollback work based on exception
        /// </summary>
        public bool fnRollback(NewSiteConfiguration newSiteConfiguration,List<string> lstStrLocalPaths)
        {
            // Any exception that escapes the chosen rollback is logged below, and the whole call
            // then returns false.
            try
            {
                //Logging Info
                LogHelper.fnLogInfo("Starting to rollback work done while adding a new site before exception occurred.",exceptionCode);
                // The private rollback methods read these fields instead of taking parameters, so
                // both must be assigned before the switch dispatches.
                this.newSiteConfiguration = newSiteConfiguration;
                this.lstStrLocalPaths = lstStrLocalPaths;
                // Every case overwrites this value, so the initial true never reaches the return.
                bool isRollbackSuccessful = true;
                //Choose Rollback Type
                switch (exceptionCode)
                {
                    // Each case enters the ladder at the failed step and undoes lower steps first.
                    // For example, HostsFileException removes the certificate, then the
                    // directories, the zipped and unzipped binaries, the IIS endpoints and the app
                    // pool users, and finally the host entries.
                    case NewSiteProcessExceptionCode.CertificateException:
                        isRollbackSuccessful = fnRollBack_CertificateException();
                        break;
                    case NewSiteProcessExceptionCode.CreateDirectoriesException:
                        isRollbackSuccessful = fnRollBack_CreateDirectoriesException();
                        break;
                    case NewSiteProcessExceptionCode.BinariesCheckException:
                        isRollbackSuccessful = fnRollBack_BinariesCheckException();
                        break;
                    case NewSiteProcessExceptionCode.DownloadBinariesException:
                        isRollbackSuccessful = fnRollBack_DownloadBinariesException();
                        break;
                    case NewSiteProcessExceptionCode.UnzipBinariesException:
                        isRollbackSuccessful = fnRollBack_UnzipBinariesException();
                        break;
                    case NewSiteProcessExceptionCode.MoveBinariesException:
                        isRollbackSuccessful = fnRollBack_MoveBinariesException();
                        break;
                    case NewSiteProcessExceptionCode.AddEndpointsIISException:
                        isRollbackSuccessful = fnRollBack_AddEndpointsIISException();
                        break;               
                    case NewSiteProcessExceptionCode.CopyTemplateFilesException:
                        isRollbackSuccessful = fnRollBack_CopyTemplateFilesException();
                        break;
                    case NewSiteProcessExceptionCode.AppPoolUsersToDirectoriesException:
                        isRollbackSuccessful = fnRollBack_AppPoolUsersToDirectoriesException();
                        break;
                    case NewSiteProcessExceptionCode.HostsFileException:
                        isRollbackSuccessful = fnRollBack_HostsFileException();
                        break;               
                    case NewSiteProcessExceptionCode.ReconfigureMongoException:
                        isRollbackSuccessful = fnRollBack_ReconfigureMongoException();
                        break;
                    case NewSiteProcessExceptionCode.ReconfigureSecureSignConfigException:
                         isRollbackSuccessful = fnRollBack_ReconfigureSecureSignConfigException();
                        break;
                    case NewSiteProcessExceptionCode.AddValuesToWebConfigException:
                        isRollbackSuccessful = fnRollBack_AddValuesToWebConfigException();
                         break;
                    // A code with no case here undoes nothing and reports failure.
                    default:
                        isRollbackSuccessful = false;
                        break;
                }

                //Return
                return isRollbackSuccessful;
            }
            catch(Exception e)
            {
                // Logs under the full type name plus "fnRollback", read from the reflection
                // metadata of the running method.
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// This is the bottom rung. It uninstalls the certificate through
        /// fnUninstallCertificateUsingFile, passing the configuration's certificate file and the
        /// value of its non-public strCertificateSecuredPassword property.
        /// </summary>
        private bool fnRollBack_CertificateException()
        {
            try
            {
                //Instantiate the dynamicMethod
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnUninstallCertificateUsingFile", BindingFlags.NonPublic | BindingFlags.Instance);
                // If either member lookup finds nothing, it yields null and the call on it throws
                // inside the try, so this step returns false. A result that is not a bool also
                // fails the cast and returns false.
                return (bool)(dynamicMethod.Invoke(newSiteManager,new object[] { newSiteConfiguration.fnGetCertificateFile(), typeof(NewSiteConfiguration).GetProperty("strCertificateSecuredPassword", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(newSiteConfiguration) }));
            }
            catch(Exception e)
            {
                // A failure is logged and reported as false rather than thrown, so the calling
                // rung still goes on to run its own undo action.
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }            
        }

        /// <summary>
        /// Undoes the certificate step, then deletes the site directories through
        /// fnDeleteDirectories.
        /// </summary>
        private bool fnRollBack_CreateDirectoriesException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_CertificateException();
                //Instantiate the dynamicMethod
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnDeleteDirectories", BindingFlags.NonPublic | BindingFlags.Instance);
                // Invoke is the left operand of &&, so the delete runs even when the certificate
                // rollback has already failed. A false from either side makes this rung false, and
                // the same pattern repeats on every higher rung that has an undo action.
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration})) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// This rung has no undo action of its own and only passes the directory rollback's result
        /// upward.
        /// </summary>
        private bool fnRollBack_BinariesCheckException()
        {
            try
            {
                //Rollback lower stages
                return fnRollBack_CreateDirectoriesException();
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Unwinds the directories and the certificate, then deletes the downloaded zip through
        /// fnDeleteZippedBinaries.
        /// </summary>
        private bool fnRollBack_DownloadBinariesException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_BinariesCheckException();
                // Overwrites the dynamicMethod left by lower rungs. The field only holds a value
                // between lookup and invoke within a single rung.
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnDeleteZippedBinaries", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration})) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;

            }
        }

        /// <summary>
        /// Undoes the download, folders and certificate first, then deletes the unzipped binaries.
        /// </summary>
        private bool fnRollBack_UnzipBinariesException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_DownloadBinariesException();
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnDeleteUnzippedBinaries", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration })) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Moving the binaries adds no undo action of its own and reuses the unzip rollback
        /// unchanged.
        /// </summary>
        private bool fnRollBack_MoveBinariesException()
        {
            try
            {
                //Rollback lower stages
                return fnRollBack_UnzipBinariesException();
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Unwinds every binary and folder step and the certificate, then removes the site's
        /// endpoints from IIS.
        /// </summary>
        private bool fnRollBack_AddEndpointsIISException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_MoveBinariesException();

                //Instantiate the dynamicMethod
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnRemoveEndpointsFromIIS", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration})) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Copying the template files adds no undo action of its own and delegates to the IIS
        /// endpoint rollback.
        /// </summary>
        private bool fnRollBack_CopyTemplateFilesException()
        {
            try
            {
                return fnRollBack_AddEndpointsIISException();                
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Unwinds everything through the template files, then removes the app pool users through
        /// fnRemoveAppPoolUsersFromIIS.
        /// </summary>
        private bool fnRollBack_AppPoolUsersToDirectoriesException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_CopyTemplateFilesException();
                //Instantiate the dynamicMethod
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnRemoveAppPoolUsersFromIIS", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration})) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// Unwinds everything through the app pool users, then removes the host entries through
        /// fnRemoveHostEntries. This is the highest rung with an undo action of its own.
        /// </summary>
        private bool fnRollBack_HostsFileException()
        {
            try
            {
                //Rollback lower stages
                bool result = fnRollBack_AppPoolUsersToDirectoriesException();
                //Instantiate the dynamicMethod
                dynamicMethod = typeof(NewSiteManager).GetMethod("fnRemoveHostEntries", BindingFlags.NonPublic | BindingFlags.Instance);
                return ((bool)(dynamicMethod.Invoke(newSiteManager, new object[] { newSiteConfiguration})) && result);
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// The Mongo step adds no undo action of its own, so its rollback equals the hosts file
        /// rollback.
        /// </summary>
        private bool fnRollBack_ReconfigureMongoException()
        {
            try
            {
                return fnRollBack_HostsFileException();
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// The SecureSign config step adds no undo action of its own and delegates to the Mongo
        /// rollback.
        /// </summary>
        private bool fnRollBack_ReconfigureSecureSignConfigException()
        {
            try
            {
                return fnRollBack_ReconfigureMongoException();
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        /// <summary>
        /// This is the top rung. It reaches all seven undo actions, starting with the certificate
        /// and ending with the host entries, yet adds none of its own.
        /// </summary>
        private bool fnRollBack_AddValuesToWebConfigException()
        {
            try
            {
                return fnRollBack_ReconfigureSecureSignConfigException();
            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
                return false;
            }
        }

        #endregion
    }
}
