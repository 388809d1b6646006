namespace RenneNo.Core.Common
{
    /// <summary>
    /// The kinds of e-mail server a site can be integrated with; the numbers are the ones kept in
    /// iEmailServerType.
    /// </summary>
    public enum EnumQuatefenEmailIntegration
    {
        EXCHANGE = 0,
        SMTP = 1
    }
}
