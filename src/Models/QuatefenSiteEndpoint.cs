/*
 * Holds what was learned about one IIS-hosted component of a site: IIS site name, folder, file
 * version, folder size in megabytes, certificate state, https port and URL. A new instance starts
 * with a default Certificate, which reads as no certificate and expired, and port 80. The https
 * details are written by QuatefenSite.
 */
using RenneNo.Core.Logging;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenneNo.Core.Models
{
    public class QuatefenSiteEndpoint
    {
        public string strSiteName { get; internal set; }
        public string strPhysicalPath { get; private set; }
        public string strVersion { get; internal set; }
        /// <summary>
        /// Whole megabytes as text. It stays null when the folder is missing or cannot be read.
        /// </summary>
        public string strDiskSpace { get; private set; }
        public Certificate certificate { get; private set; }
        public int iPort { get; internal set; }
        public string strUrl { get; internal set; }
        public QuatefenSiteEndpoint()
        {
            certificate = new Certificate();
            iPort = 80;
        }
        public void setPhysicalPath(string strPhysicalPath)
        {
            try
            {
                if (!Directory.Exists(strPhysicalPath))
                {
                    throw new DirectoryNotFoundException(strPhysicalPath + " not found");
                }
                else
                {
                    // The path is only stored when the folder exists; otherwise it stays null. It
                    // is stored before the size is summed, so an unreadable subfolder leaves only
                    // the disk space unset.
                    this.strPhysicalPath = strPhysicalPath;
                    // Sums every file's length in all subfolders, then divides by 1,048,576 as a
                    // long with integer division. For example, 5,500,000 bytes gives "5", and
                    // anything under one megabyte gives "0".
                    strDiskSpace = ((Directory.GetFiles(strPhysicalPath, "*", SearchOption.AllDirectories).Sum(t => (new FileInfo(t).Length))) / (1024 * 1024)).ToString();
                }

            }
            catch (Exception e)
            {
                LogHelper.fnLogException(string.Format("{0}.{1}", MethodBase.GetCurrentMethod().DeclaringType.ToString(), MethodBase.GetCurrentMethod().Name), e);
            }
        }       
    }
}
