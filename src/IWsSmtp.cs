/*
 * Exposes WsSmtp to COM callers as a flat set of settings, counters and calls, with each server
 * option in a Primary and an Alternate copy. Callers set a side's server, port and sender, then
 * queue mail with AddMail, whose primary flag picks the side; the counters report results later,
 * and the tests poll them. The tests expect AddMail to throw InvalidOperationException once
 * StopSending has been called.
 */
using System.Runtime.InteropServices;

namespace ElraNia
{
    /// <summary>
    /// The COM face of WsSmtp: its settings, counts, consent calls and mail calls.
    /// </summary>
    [ComVisible(true)]
    public interface IWsSmtp
    {
        /// <summary>
        /// The tests expect protocol lines such as "C: MAIL FROM" on the console only when this is
        /// true, with AUTH credentials shown as eight asterisks.
        /// </summary>
        bool FullDebugLogging { get; set; }
        int DunRetries { get; set; }
        int DUNRetryTimeout { get; set; }
        string noRetryErrorList { get; set; }
        string PrimaryMailFrom { get; set; }
        string PrimaryMailServer { get; set; }
        int PrimaryMailPort { get; set; }
        bool PrimaryUseSsl { get; set; }
        string PrimaryUsername { get; set; }
        string PrimaryPassword { get; set; }
        /// <summary>
        /// The tests expect a bad address, a rejected login, an unreachable server or missing OAuth
        /// consent each to add one failure here.
        /// </summary>
        int Primary_failed_count { get; }
        int Primary_mail_send_count { get; }
        int PrimaryTimeout { get; set; }
        int PrimaryXPriority { get; set; }
        string PrimaryXMailer { get; set; }
        /// <summary>
        /// Tests set "X-Tag: a:b" and expect a header X-Tag with value a:b, so the text is split at
        /// its first colon.
        /// </summary>
        string PrimaryXHeader { get; set; }
        string PrimaryXInfo { get; set; }
        string PrimaryXSender { get; set; }
        /// <summary>
        /// The tests expect a failed primary mail to move once to the alternate server, and not
        /// back again even when Alternate_to_Primary is also set.
        /// </summary>
        bool Primary_to_Alternate { get; set; }
        string Primary_DNS_to_use { get; set; }
        string Primary_DNS_to_use_2 { get; set; }
        string Primary_DUN_Domain { get; set; }
        string Primary_DUN_Entry { get; set; }
        string Primary_DUN_Password { get; set; }
        string Primary_DUN_Username { get; set; }
        /// <summary>
        /// The tests expect this to count mails added but not yet taken by a sender: 2 while a
        /// first mail is in transfer and two more wait.
        /// </summary>
        int Primary_mail_in_queue { get; }
        int Primary_Senders { get; set; }
        string PrimaryAuthentication { get; set; }
        bool PrimaryDirect { get; set; }
        string PrimaryHELO { get; set; }
        string PrimaryLocalhost { get; set; }
        int PrimaryMailhostIPCaching { get; set; }
        string PrimaryMailServerIP { get; set; }
        int PrimaryMaxSize { get; set; }
        /// <summary>
        /// When false, a comma-separated recipient list gets one mail with all recipients; when
        /// true, one mail per recipient, each counted as a send.
        /// </summary>
        bool PrimaryMultiAsMultiMail { get; set; }
        int PrimaryPOP3Port { get; set; }
        string PrimaryPOP3Server { get; set; }
        int PrimarySSLStartMode { get; set; }
        bool PrimaryLimitTls12 { get; set; }
        string PrimaryOAuthClientId { get; set; }
        string PrimaryOAuthSecret { get; set; }
        void PrimaryOauthStartConsent();
        string PrimaryOAuthConsentResult { get; }
        string AlternateMailFrom { get; set; }
        string AlternateMailServer { get; set; }
        int AlternateMailPort { get; set; }
        bool AlternateUseSSL { get; set; }
        string AlternateUsername { get; set; }
        string AlternatePassword { get; set; }
        int Alternate_failed_count { get; }
        int Alternate_mail_send_count { get; }
        int AlternateTimeout { get; set; }
        int AlternateXPriority { get; set; }
        string AlternateXMailer { get; set; }
        string AlternateXHeader { get; set; }
        string AlternateXInfo { get; set; }
        string AlternateXSender { get; set; }
        bool Alternate_to_Primary { get; set; }
        string Alternate_DNS_to_use { get; set; }
        string Alternate_DNS_to_use_2 { get; set; }
        string Alternate_DUN_Domain { get; set; }
        string Alternate_DUN_Entry { get; set; }
        string Alternate_DUN_Password { get; set; }
        string Alternate_DUN_Username { get; set; }
        int Alternate_mail_in_queue { get; }
        int Alternate_Senders { get; set; }
        string AlternateAuthentication { get; set; }
        bool AlternateDirect { get; set; }
        string AlternateHELO { get; set; }
        string AlternateLocalhost { get; set; }
        int AlternateMailhostIPCaching { get; set; }
        string AlternateMailServerIP { get; set; }
        int AlternateMaxSize { get; set; }
        bool AlternateMultiAsMultiMail { get; set; }
        int AlternatePOP3Port { get; set; }
        string AlternatePOP3Server { get; set; }
        int AlternateSSLStartMode { get; set; }
        bool AlternateLimitTls12 { get; set; }
        string AlternateOAuthClientId { get; set; }
        string AlternateOAuthSecret { get; set; }
        void AlternateOauthStartConsent();
        string AlternateOAuthConsentResult { get; }
        /// <summary>
        /// to may hold several addresses separated by commas, and a nonempty id becomes the
        /// Message-ID header.
        /// </summary>
        void AddMail(string to, string subject, string body, bool primary, string id = "", int priority = -1);
        void StopSending();
    }
}
