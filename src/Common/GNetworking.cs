using RenneNo.Core.Logging;
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;

namespace RenneNo.Core.Common
{
    /// <summary>
    /// Represents a class having methods to read and download files from the update server.
    /// </summary>
    public static class GNetworking
    {
        /// <summary>
        /// Reads the text of a remote file.
        /// </summary>
        /// <param name="strUrl">string - URL of the file.</param>
        /// <param name="bThrowOnFailure">bool - true: a failed read throws; false: it is logged and string.Empty is returned.</param>
        /// <returns>string - the file's text.</returns>
        public static string fnReadContentsFromRemoteFile(string strUrl, bool bThrowOnFailure)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                    return webClient.DownloadString(strUrl);
            }
            catch (Exception ex)
            {
                if (bThrowOnFailure)
                    throw;
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the size of a remote file from the server's Content-Length.
        /// </summary>
        /// <param name="strUrl">string - URL of the file.</param>
        /// <returns>long - the size in bytes; 0 when the file can't be reached.</returns>
        public static long fnGetContentLengthOfRemoteFile(string strUrl)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                httpWebRequest.Method = "HEAD";
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                    return httpWebResponse.ContentLength;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return 0;
            }
        }

        /// <summary>
        /// Downloads a remote file to a local path and waits for it.
        /// </summary>
        /// <returns>bool - true when the file was downloaded.</returns>
        public static bool fnDownloadFromRemotePath_Sync(string strUrl, string strLocalPath)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                    webClient.DownloadFile(strUrl, strLocalPath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }

        /// <summary>
        /// Starts downloading a remote file to a local path; the handlers report progress and the end.
        /// </summary>
        /// <returns>bool - true when the download was started.</returns>
        public static bool fnDownloadFromRemotePath_Async(string strUrl, string strLocalPath, DownloadProgressChangedEventHandler downloadProgressChangedEventHandler, AsyncCompletedEventHandler asyncCompletedEventHandler)
        {
            try
            {
                WebClient webClient = new WebClient();
                if (downloadProgressChangedEventHandler != null)
                    webClient.DownloadProgressChanged += downloadProgressChangedEventHandler;
                if (asyncCompletedEventHandler != null)
                    webClient.DownloadFileCompleted += asyncCompletedEventHandler;
                webClient.DownloadFileCompleted += (sender, e) => webClient.Dispose();
                webClient.DownloadFileAsync(new Uri(strUrl), strLocalPath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), ex);
                return false;
            }
        }
    }
}
