/*
 * COM-visible SMTP component that stores settings for a primary and an alternate mail server and
 * sends through one MailQueue per server. Each queue reads its settings live through a wrapper
 * around this object. The two queues are linked as each other's RetryQueue, so a failed mail can
 * move once to the other server. AddMail turns a comma-separated recipient list into one message,
 * or one per recipient, on the chosen queue, and the counter and OAuth members forward to the
 * matching queue. Dispose and StopSending end both queues for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ElraNia.Logic;
using ElraNia.Logic.SettingsWrappers;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ElraNia
{
    /// <summary>
    /// The fixed Guid is the class id COM clients create it by; ClassInterfaceType.None exposes the
    /// members only through IWsSmtp.
    /// </summary>
    [ComVisible(true)]
    [Guid("CF21F162-1FCD-41D7-B29B-F0A908566A05")]
    [ClassInterface(ClassInterfaceType.None)]
    public class WsSmtp : IWsSmtp, IDisposable
    {
        private readonly MailQueue _primaryQueue;
        private readonly MailQueue _alternateQueue;
        /// <summary>
        /// Static, so setting FullDebugLogging on any instance changes the level for every instance
        /// and for the global logger.
        /// </summary>
        private static LoggingLevelSwitch LoggingLevelSwitch;

        static WsSmtp()
        {
            // The initializer replaces the Information level passed to the constructor, so logging
            // starts at Debug.
            LoggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information) {MinimumLevel = LogEventLevel.Debug};
            // Sets the process-wide logger once, writing to the debugger output and to the
            // console, both filtered by the shared switch.
            Log.Logger = new LoggerConfiguration().MinimumLevel.ControlledBy(LoggingLevelSwitch)
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Debug, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}][{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
        }
        /// <summary>
        /// Initializes a new SMTP instance.
        /// </summary>
        public WsSmtp()
        {
            // The wrappers hold this instance, so the queues still see settings assigned after
            // construction.
            _primaryQueue = new MailQueue(new PrimarySettingsWrapper(this));
            _alternateQueue = new MailQueue(new AlternateSettingsWrapper(this));

            // Failed primary mail goes to the alternate queue and the other way round, subject to
            // each side's RequeueOnError and the one-retry limit.
            _primaryQueue.RetryQueue = _alternateQueue;
            _alternateQueue.RetryQueue = _primaryQueue;

            // Stored in seconds; MailQueue multiplies by 1000 for MailKit.
            AlternateTimeout = PrimaryTimeout = 30;
            // Priority 1 makes both queues send mail as Urgent and "High" until it is changed.
            AlternateXPriority = PrimaryXPriority = 1;

            Log.Debug("Component created");
        }

        #region Settings
        /// <summary>
        /// Setting false drops the level to Warning rather than Information, which hides the
        /// Information lines about each send too; the getter reports true only at Debug.
        /// </summary>
        public bool FullDebugLogging {
            get => LoggingLevelSwitch.MinimumLevel == LogEventLevel.Debug;
            set => LoggingLevelSwitch.MinimumLevel = value ? LogEventLevel.Debug : LogEventLevel.Warning;
        }
        public int DunRetries { get; set; }

        public int DUNRetryTimeout { get; set; }

        public string noRetryErrorList { get; set; }

        public string PrimaryMailFrom { get; set; }

        public string PrimaryMailServer { get; set; }

        public int PrimaryMailPort { get; set; }

        public bool PrimaryUseSsl { get; set; }

        public string PrimaryUsername { get; set; }

        public string PrimaryPassword { get; set; }

        /// <summary>
        /// Counters and queue lengths are read from the live queue: this[true] is the primary queue
        /// and this[false] the alternate one.
        /// </summary>
        public int Primary_failed_count => this[true].ItemsFailed;

        public int Primary_mail_send_count => this[true].ItemsSent;

        public int PrimaryTimeout { get; set; }

        public int PrimaryXPriority { get; set; }

        public string PrimaryXMailer { get; set; }

        public string PrimaryXHeader { get; set; }

        public string PrimaryXInfo { get; set; }

        public string PrimaryXSender { get; set; }

        public bool Primary_to_Alternate { get; set; }

        public string Primary_DNS_to_use { get; set; }

        public string Primary_DNS_to_use_2 { get; set; }

        public string Primary_DUN_Domain { get; set; }

        public string Primary_DUN_Entry { get; set; }

        public string Primary_DUN_Password { get; set; }

        public string Primary_DUN_Username { get; set; }

        public int Primary_mail_in_queue => this[true].ItemsInQueue;

        public int Primary_Senders { get; set; }

        public string PrimaryAuthentication { get; set; }

        public bool PrimaryDirect { get; set; }

        public string PrimaryHELO { get; set; }

        public string PrimaryLocalhost { get; set; }

        public int PrimaryMailhostIPCaching { get; set; }

        public string PrimaryMailServerIP { get; set; }

        public int PrimaryMaxSize { get; set; }

        public bool PrimaryMultiAsMultiMail { get; set; }

        public int PrimaryPOP3Port { get; set; }

        public string PrimaryPOP3Server { get; set; }

        public int PrimarySSLStartMode { get; set; }
        
        public bool PrimaryLimitTls12 { get; set; }
        
        public string PrimaryOAuthClientId { get; set; }
        
        public string PrimaryOAuthSecret { get; set; }

        /// <summary>
        /// Starts consent on the primary queue; progress shows in PrimaryOAuthConsentResult.
        /// </summary>
        public void PrimaryOauthStartConsent() => this[true].StartOAuthConsent();

        public string PrimaryOAuthConsentResult => this[true].OAuthConsentResult;

        public string AlternateMailFrom { get; set; }

        public string AlternateMailServer { get; set; }

        public int AlternateMailPort { get; set; }

        public bool AlternateUseSSL { get; set; }

        public string AlternateUsername { get; set; }

        public string AlternatePassword { get; set; }

        public int Alternate_failed_count => this[false].ItemsFailed;

        public int Alternate_mail_send_count => this[false].ItemsSent;

        public int AlternateTimeout { get; set; }

        public int AlternateXPriority { get; set; }

        public string AlternateXMailer { get; set; }

        public string AlternateXHeader { get; set; }

        public string AlternateXInfo { get; set; }

        public string AlternateXSender { get; set; }

        public bool Alternate_to_Primary { get; set; }

        public string Alternate_DNS_to_use { get; set; }

        public string Alternate_DNS_to_use_2 { get; set; }

        public string Alternate_DUN_Domain { get; set; }

        public string Alternate_DUN_Entry { get; set; }

        public string Alternate_DUN_Password { get; set; }

        public string Alternate_DUN_Username { get; set; }

        public int Alternate_mail_in_queue => this[false].ItemsInQueue;

        public int Alternate_Senders { get; set; }

        public string AlternateAuthentication { get; set; }

        public bool AlternateDirect { get; set; }

        public string AlternateHELO { get; set; }

        public string AlternateLocalhost { get; set; }

        public int AlternateMailhostIPCaching { get; set; }

        public string AlternateMailServerIP { get; set; }

        public int AlternateMaxSize { get; set; }

        public bool AlternateMultiAsMultiMail { get; set; }

        public int AlternatePOP3Port { get; set; }

        public string AlternatePOP3Server { get; set; }

        public int AlternateSSLStartMode { get; set; }
        
        public bool AlternateLimitTls12 { get; set; }
        
        public string AlternateOAuthClientId { get; set; }
        
        public string AlternateOAuthSecret { get; set; }

        /// <summary>
        /// Starts consent on the alternate queue; progress shows in AlternateOAuthConsentResult.
        /// </summary>
        public void AlternateOauthStartConsent() => this[false].StartOAuthConsent();

        public string AlternateOAuthConsentResult => this[false].OAuthConsentResult;

        #endregion

        /// <summary>
        /// Add a mail to be sent via the mail queue - default is primary
        /// </summary>
        /// <param name="to">Comma deliminated list of recipients</param>
        /// <param name="subject">Mail subject</param>
        /// <param name="body">Mail body</param>
        /// <param name="primary">Send using the primary queue?</param>
        /// <param name="id">The message id.</param>
        /// <param name="priority">Not used</param>
        public void AddMail(string to, string subject, string body, bool primary, string id = "", int priority = -1)
        {
            // Example: to = "a@x, b@x," gives ["a@x", "b@x"]. With MultiAsMultiMail on, the chosen
            // queue gets two one-recipient messages that share the same id; otherwise it gets one
            // message to both. An empty list gives one message with no recipients, or none at all
            // when MultiAsMultiMail is on.
            var queue = this[primary];

            ISmtpSettings settings = queue.Settings;
            // A null "to" throws here; an empty entry such as a trailing comma is dropped.
            string[] recipients = to.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
            string[][] addresses = settings.MultiAsMultiMail ? recipients.Select(t => new[] { t }).ToArray() : new[] { recipients };

            foreach (var addressArray in addresses)
            {
                var message = new Message { Id = id, To = addressArray, Subject = subject, Body = body, Retried = false };
                queue.Enqueue(message);
            }
        }

        /// <summary>
        /// Dispose the resources
        /// </summary>
        public void Dispose()
        {
            // Primary first, then alternate; each Dispose blocks until that queue's worker has
            // stopped, and mail still waiting is not sent.
            foreach (var queue in Queues)
            {
                queue.Dispose();
            }
        }

        /// <summary>
        /// Stop the relevant queues
        /// </summary>
        public void StopSending()
        {
            // Stop is the same as Dispose on each queue, so the component cannot send afterwards.
            Log.Debug("Stopping queues");
            foreach (var queue in Queues)
            {
                queue.Stop();
            }
        }

        /// <summary>
        /// true selects the primary queue and false the alternate one.
        /// </summary>
        private MailQueue this[bool primary]
        {
            get { return primary ? _primaryQueue : _alternateQueue; }
        }

        private IEnumerable<MailQueue> Queues
        {
            // Builds a new two-element array on every read, with the primary queue first.
            get { return new[] { this[true], this[false] }; }
        }
    }
}
