/*
 * Presents the alternate-server fields of an IWsSmtp as ISmtpSettings. Each property reads the
 * wrapped object on every access, so values changed after the queue has started apply to the next
 * send.
 */
namespace ElraNia.Logic.SettingsWrappers
{
    public class AlternateSettingsWrapper : SettingsWrapperBase, ISmtpSettings
    {
        public AlternateSettingsWrapper(IWsSmtp smtp) : base(smtp)
        {
        }

        public string MailServer => _smtp.AlternateMailServer;

        public int MailPort => _smtp.AlternateMailPort;

        public bool UseSsl => _smtp.AlternateUseSSL;

        public string Username => _smtp.AlternateUsername;

        public string Password => _smtp.AlternatePassword;

        public string MailFrom => _smtp.AlternateMailFrom;

        public int Timeout => _smtp.AlternateTimeout;

        public int XPriority => _smtp.AlternateXPriority;

        public string XMailer => _smtp.AlternateXMailer;

        public string XHeader => _smtp.AlternateXHeader;

        public string XInfo => _smtp.AlternateXInfo;

        /// <summary>
        /// Alternate_to_Primary decides whether a mail that fails on the alternate server is
        /// requeued; the linked retry queue is the primary one.
        /// </summary>
        public bool RequeueOnError => _smtp.Alternate_to_Primary;

        public bool MultiAsMultiMail => _smtp.AlternateMultiAsMultiMail;

        public string XSender => _smtp.AlternateXSender;
        
        public string Authentication => _smtp.AlternateAuthentication;
        
        public bool LimitTls12 => _smtp.AlternateLimitTls12;
        
        public string OAuthClientId => _smtp.AlternateOAuthClientId;
        
        public string OAuthSecret => _smtp.AlternateOAuthSecret;
    }
}
