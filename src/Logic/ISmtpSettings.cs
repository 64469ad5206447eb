/*
 * Describes one server's settings as getters only, named like the Primary and Alternate properties
 * of IWsSmtp without their prefix, except RequeueOnError, so code reading it cannot change a
 * setting through it.
 */
namespace ElraNia.Logic
{
    /// <summary>
    /// One server's settings under shared names, read by MailQueue and WsSmtp.
    /// </summary>
    public interface ISmtpSettings
    {
        string MailServer { get; }
        int MailPort { get; }
        bool UseSsl { get; }
        string Username { get; }
        string Password { get; }
        string MailFrom { get; }
        int Timeout { get; }
        int XPriority { get; }
        string XMailer { get; }
        string XHeader { get; }
        string XInfo { get; }
        bool RequeueOnError { get; }
        bool MultiAsMultiMail { get; }
        string XSender { get; }
        string Authentication { get; }
        bool LimitTls12 { get; }
        string OAuthClientId { get; }
        string OAuthSecret { get; }
    }
}
