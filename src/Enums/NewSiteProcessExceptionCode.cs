/*
 * Gives each named failure of a new-site process its own fixed integer code, from 1 to 13.
 */
namespace RenneNo.Core.Enums
{
    public enum NewSiteProcessExceptionCode
    {
        /// <summary>
        /// Numbering starts at 1, so the enum's default value of 0 matches no named member.
        /// </summary>
        CertificateException = 1,
        CreateDirectoriesException = 2,
        BinariesCheckException = 3,
        DownloadBinariesException = 4,
        UnzipBinariesException = 5,
        MoveBinariesException = 6,
        AddEndpointsIISException = 7,
        CopyTemplateFilesException = 8,
        AppPoolUsersToDirectoriesException = 9,
        HostsFileException = 10,
        ReconfigureMongoException = 11,
        ReconfigureSecureSignConfigException = 12,
        AddValuesToWebConfigException = 13,
    }
}
