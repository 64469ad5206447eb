/*
 * Presents the primary-server fields of an IWsSmtp as ISmtpSettings. Each property reads the
 * wrapped object on every access, so values changed after the queue has started apply to the next
 * send.
 */
namespace ElraNia.Logic.SettingsWrappers
{
    public class PrimarySettingsWrapper : SettingsWrapperBase, ISmtpSettings
    {
        public PrimarySettingsWrapper(IWsSmtp smtp) : base(smtp)
        {
        }

        public string MailServer => _smtp.PrimaryMailServer;

        public int MailPort => _smtp.PrimaryMailPort;

        public bool UseSsl => _smtp.PrimaryUseSsl;

        public string Username => _smtp.PrimaryUsername;

        public string Password => _smtp.PrimaryPassword;

        public string MailFrom => _smtp.PrimaryMailFrom;

        public int Timeout => _smtp.PrimaryTimeout;

        public int XPriority => _smtp.PrimaryXPriority;

        public string XMailer => _smtp.PrimaryXMailer;

        public string XHeader => _smtp.PrimaryXHeader;

        public string XInfo => _smtp.PrimaryXInfo;

        /// <summary>
        /// Primary_to_Alternate decides whether a mail that fails on the primary server is
        /// requeued; the linked retry queue is the alternate one.
        /// </summary>
        public bool RequeueOnError => _smtp.Primary_to_Alternate;

        public bool MultiAsMultiMail => _smtp.PrimaryMultiAsMultiMail;

        public string XSender => _smtp.PrimaryXSender;
        
        public string Authentication => _smtp.PrimaryAuthentication;
        
        public bool LimitTls12 => _smtp.PrimaryLimitTls12;
        
        public string OAuthClientId => _smtp.PrimaryOAuthClientId;
        
        public string OAuthSecret => _smtp.PrimaryOAuthSecret;
    }
}
