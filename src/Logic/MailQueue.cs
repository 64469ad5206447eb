/*
 * Builds mail and sends it over SMTP through a background worker, with one queue per server
 * configuration. Message turns the stored fields into a MimeKit message with priority and custom
 * headers. MailQueue starts one worker in its constructor; for each message the worker opens a new
 * SmtpClient, connects, authenticates, sends and disconnects. Enqueue stamps the sender and header
 * fields from the queue's own settings, and a failed send can be copied once to RetryQueue, which
 * stamps the copy again. OAuth consent runs apart from sending, and Dispose cancels the worker and
 * waits for it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Nito.AsyncEx;
using ElraNia.Infrastructure;
using Serilog;

namespace ElraNia.Logic
{
    public class Message
    {
        /// <summary>
        /// Set only on the copies that a failed send puts on RetryQueue; a copy that fails again is
        /// not requeued, so a mail moves to the other queue at most once.
        /// </summary>
        public bool Retried { get; set; }

        public string Id { get; set; }
        public string From { get; set; }
        public string[] To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public int XPriority { get; set; }
        public string XMailer { get; set; }
        public string XSender { get; set; }
        public string XHeader { get; set; }
        public string XInfo { get; set; }

        /// <summary>
        /// The display name and the address come from the same string, so "a@x" becomes a mailbox
        /// named "a@x" at "a@x". A null To throws at the loop.
        /// </summary>
        public MimeMessage GetMimeMessage()
        {
            var mimeMessage = new MimeMessage
            {
                Subject = Subject,
                Body = new TextPart("plain")
                {
                    Text = Body
                }
            };

            // A blank Id leaves the message id the MimeMessage already carries; the worker logs
            // whichever id ends up here and tags its protocol log with it.
            if (!string.IsNullOrWhiteSpace(Id))
            {
                mimeMessage.MessageId = Id;
            }

            mimeMessage.From.Add(new MailboxAddress(From, From));
            foreach (var s in To)
            {
                mimeMessage.To.Add(new MailboxAddress(s, s));
            }

            FillHeaders(mimeMessage);

            return mimeMessage;
        }

        private void FillHeaders(MimeMessage message)
        {
            // XPriority runs from 1 (highest) through 3 (normal) to 5 (lowest); Priority and
            // X-MSMail-Priority get the matching word.
            if (XPriority >= 0)
            {
                // Worked cases: 0, 1 or 2 give Urgent and "High", 3 gives Normal and "Normal", and
                // 4, 5 or anything higher give NonUrgent and "Low". A negative value skips all
                // three headers.
                message.Priority = XPriority < 3 ? MessagePriority.Urgent : XPriority == 3 ? MessagePriority.Normal : MessagePriority.NonUrgent;
                message.Headers["X-Priority"] = XPriority.ToString();
                message.Headers["X-MSMail-Priority"] = XPriority < 3 ? "High" : XPriority == 3 ? "Normal" : "Low";
            }

            if (!string.IsNullOrWhiteSpace(XMailer))
            {
                message.Headers["X-Mailer"] = XMailer;
            }

            if (!string.IsNullOrWhiteSpace(XHeader))
            {
                // Splits at the first colon only, so "X-Tag: a:b" sets header "X-Tag" to "a:b";
                // text without a colon gives one part and is only logged.
                var parts = XHeader.Split(new[] { ':' }, 2).Select(p => p.Trim()).ToArray();
                if (parts.Length != 2)
                {
                    Log.Warning("Can not split XHeader: {XHeader}", XHeader);
                }
                else
                {
                    message.Headers[parts[0]] = parts[1];
                }
            }

            if (!string.IsNullOrWhiteSpace(XInfo))
            {
                message.Headers["X-Info"] = XInfo;
            }
            if (!string.IsNullOrWhiteSpace(XSender))
            {
                message.Headers["X-Sender"] = XSender;
            }
        }
    }

    public class MailQueue : IDisposable
    {
        /// <summary>
        /// The single Run loop started by the constructor; nothing restarts it, so a stopped queue
        /// stays stopped.
        /// </summary>
        private readonly Task _workerTask;
        /// <summary>
        /// Null until StartOAuthConsent runs. Its "SUCCESS" or "FAILED" result feeds
        /// OAuthConsentResult, and it is set back to null when a token refresh fails.
        /// </summary>
        private Task<string> _oauthTask;
        /// <summary>
        /// Filled in by RunOauth and read by AuthenticateOauth only after the consent task has
        /// returned "SUCCESS".
        /// </summary>
        private Google.Apis.Auth.OAuth2.UserCredential _oauthCredential;
        private readonly ISmtpSettings _settings;
        private AsyncProducerConsumerQueue<Message> queue = new AsyncProducerConsumerQueue<Message>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed;
        /// <summary>
        /// Changed through Interlocked because Enqueue callers and the worker run on different
        /// threads.
        /// </summary>
        private int _itemsInQueue;

        public MailQueue(ISmtpSettings settings)
        {
            Log.Debug("Mail ctor called");
            _settings = settings;
            // Settings are assigned before this line because the worker reads them for every send.
            _workerTask = Run(_cts.Token);
            Log.Debug("Queue started task ID {taskId}", _workerTask.Id);
        }

        /// <summary>
        /// Receives failed sends; null turns requeueing off whatever RequeueOnError says.
        /// </summary>
        public MailQueue RetryQueue { get; set; }

        public void Enqueue(Message message)
        {
            Log.Debug("Adding message to queue. Status is {queueStatus}, Id = {queueTaskId}", _workerTask.Status, _workerTask.Id);
            // Overwrites whatever the caller set. A message moved here from another queue is sent
            // with this queue's sender and headers but keeps its Id, recipients, subject and body.
            message.From = _settings.MailFrom;
            message.XPriority = _settings.XPriority;
            message.XMailer = _settings.XMailer;
            message.XSender = _settings.XSender;
            message.XHeader = _settings.XHeader;
            message.XInfo = _settings.XInfo;

            // Counted before the enqueue, so the worker's decrement cannot run first and briefly
            // show -1.
            Interlocked.Increment(ref _itemsInQueue);
            queue.Enqueue(message);
            Log.Debug("Message {messageSubj} from {messageFrom} to {messageTo} ID {messageID} enqueued", message.Subject, message.From, string.Join(",", message.To), message.Id);
        }

        public ISmtpSettings Settings => _settings;

        /// <summary>
        /// Same as Dispose; the worker cannot be started again afterwards.
        /// </summary>
        public void Stop()
        {
            Log.Debug("Stop called.");
            Dispose();
        }

        public int ItemsSent { get; set; }

        public int ItemsFailed { get; set; }

        /// <summary>
        /// Mails enqueued and not yet taken by the worker.
        /// </summary>
        public int ItemsInQueue => _itemsInQueue;

        public string OAuthConsentResult
        {
            // Stays "PENDING" until consent completes, then "SUCCESS" or "FAILED".
            get { return (_oauthTask == null || !_oauthTask.IsCompleted) ? "PENDING" : _oauthTask.Result; }
        }

        /// <summary>
        /// The loop ends only by cancellation. ThrowIfCancellationRequested or the cancelled
        /// DequeueAsync throws OperationCanceledException, which the catch filter lets through, and
        /// the task ends in the canceled state that Dispose expects.
        /// </summary>
        private async Task Run(CancellationToken token)
        {
            while (true)
            {
                Log.Debug("Queue Loop begin. Task ID: {takId}", Task.CurrentId);
                Log.Debug("Cts cancellatiopn requested: {cancellationRequested}", _cts.IsCancellationRequested);

                token.ThrowIfCancellationRequested();

                Message message = await queue.DequeueAsync(token);
                // Removed from the count as soon as it is taken, so ItemsInQueue leaves out the
                // mail being sent.
                Interlocked.Decrement(ref _itemsInQueue);

                MimeMessage mimeMessage = null;
                try
                {
                    // Built inside the try, so an invalid address counts as a failed send.
                    mimeMessage = message.GetMimeMessage();
                    Log.Information("Got message {messageId} to send", mimeMessage.MessageId);

                    // Uses a fresh client and connection for every message, with the protocol
                    // logger tagged by this message's id.
                    using (var client = new SmtpClient(new SerilogProtocolLogger(mimeMessage.MessageId)))
                    {
                        // Settings hold seconds and MailKit wants milliseconds, so 30 becomes
                        // 30000.
                        client.Timeout = _settings.Timeout * 1000;
                        if (_settings.LimitTls12)
                        {
                            client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                        }

                        // UseSsl starts TLS on connect; otherwise Auto lets MailKit choose from
                        // the port and from what the server offers.
                        await client.ConnectAsync(_settings.MailServer, _settings.MailPort, _settings.UseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.Auto, token);
                        await Authenticate(client, token);
                        await client.SendAsync(mimeMessage, token);
                        await client.DisconnectAsync(true, token);
                        // Rises only after the disconnect succeeds; an exception at any earlier
                        // step, disconnect included, counts the mail as failed.
                        ItemsSent++;
                        Log.Information("Message {messageId} was sent successfully", mimeMessage.MessageId);
                    }
                }
                // A send cut short by Stop or Dispose is neither a failure nor requeued; the
                // cancellation ends the worker.
                catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
                {
                    ItemsFailed++;
                    // When GetMimeMessage threw, there is no MimeMessage, so the caller's Id is
                    // used.
                    string messageId = mimeMessage?.MessageId ?? message.Id;
                    Log.Error(ex, "Error sending message {messageId}", messageId);
                    // Requeues only when this queue's settings allow it, the mail is not already a
                    // retry, and a retry queue is linked.
                    if (_settings.RequeueOnError && !message.Retried && RetryQueue != null)
                    {
                        // The copy carries the Id, recipients, subject and body; its sender and
                        // header fields come from RetryQueue's Enqueue.
                        Log.Information("Requeueing message {messageId}", messageId);
                        //Enqueue a retried message, so we don't go on endlessly.
                        RetryQueue.Enqueue(new Message()
                        {
                            Id = messageId,
                            To = message.To,
                            Subject = message.Subject,
                            Body = message.Body,
                            Retried = true
                        });
                    }
                }
            }
            // ReSharper disable once FunctionNeverReturns
        }

        /// <summary>
        /// The "N" check is case-sensitive, so "n" still tries to authenticate. "OAUTH" matches in
        /// any case, and every other value uses username and password.
        /// </summary>
        private async Task Authenticate(SmtpClient client, CancellationToken token)
        {
            // Any value other than "N", including null, tries authentication; an empty username
            // skips it.
            if (_settings.Authentication != "N" && !string.IsNullOrWhiteSpace(_settings.Username))
            {
                if (string.Equals(_settings.Authentication, "OAUTH", StringComparison.OrdinalIgnoreCase))
                {
                    await AuthenticateOauth(client, token);
                }
                else
                {
                    await client.AuthenticateAsync(_settings.Username, _settings.Password, token);
                }
            }
        }

        private async Task AuthenticateOauth(SmtpClient client, CancellationToken token)
        {
            // Throws unless consent finished with "SUCCESS", so a pending or failed consent makes
            // the send fail, and the mail may then be requeued.
            var consentResult = OAuthConsentResult;
            if (consentResult != "SUCCESS")
            {
                throw new InvalidOperationException("OAuth authentication was requested but ConsentResult is " + consentResult);
            }

            // Expiry is judged against the credential flow's clock, and only an expired token is
            // refreshed.
            if (_oauthCredential.Token.IsExpired(_oauthCredential.Flow.Clock))
            {
                Log.Debug("OAuth Token expired. Refreshing");
                bool refreshed = await _oauthCredential.RefreshTokenAsync(token);
                Log.Debug("OAuth token refreshed {refreshed}", refreshed);
                if (!refreshed)
                {
                    // Clearing the task makes OAuthConsentResult report "PENDING" again and lets
                    // StartOAuthConsent begin a new consent.
                    _oauthTask = null;
                    throw new InvalidOperationException("OAuth Token expired and was not refreshed");
                }
            }

            // Logs in with XOAUTH2, using the configured username and the current access token.
            SaslMechanism oauth2 = new SaslMechanismOAuth2(_settings.Username, _oauthCredential.Token.AccessToken);
            await client.AuthenticateAsync(oauth2, token);
        }

        /// <summary>
        /// Stops and disposes all resources
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return here, so Stop followed by Dispose does nothing the second time.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (_workerTask != null)
            {
                Log.Debug("Stopping queue task {taskId}", _workerTask.Id);
                // Cancel before completing the queue so the worker stops at the next
                // await instead of handling remaining mails.
                _cts.Cancel();
            }
            // Marks the queue complete for adding, so later Enqueue calls are rejected.
            queue?.CompleteAdding();
            try
            {
                // Blocks the caller until the worker ends. The worker's cancellation arrives
                // wrapped in an AggregateException and is swallowed below; any other fault
                // propagates.
                _workerTask?.Wait();
            }
            catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
            {
                Log.Debug("Queue task cancelled");
            }
            // Disposed only after the wait, once the worker no longer uses the token source.
            _workerTask?.Dispose();
            _cts?.Dispose();
            Log.Debug("Queue disposed");
        }


        /// <summary>
        /// Starts consent only when none has run or the last one has finished; calls made while one
        /// is pending are ignored. The queue's token is passed, so Dispose cancels a consent in
        /// progress.
        /// </summary>
        public void StartOAuthConsent()
        {
            if (_oauthTask == null || _oauthTask.IsCompleted)
            {
                _oauthTask = RunOauth(_cts.Token);
            }
        }

        /// <summary>
        /// Every exception, cancellation included, turns into "FAILED"; the returned string is the
        /// task result that OAuthConsentResult reads.
        /// </summary>
        private async Task<string> RunOauth(CancellationToken cancellationToken)
        {
            Log.Debug("Getting user consent for OAuth.");

            try
            {
                // Tokens are cached per user in a folder named "ElraNia", so later runs can reuse
                // consent without asking again.
                var dataStore = new Google.Apis.Util.Store.FileDataStore("ElraNia");
                // The full mail scope, which Gmail SMTP needs for XOAUTH2.
                var mailScope = new[] { "https://mail.google.com/" };
                var clientSecrets = new Google.Apis.Auth.OAuth2.ClientSecrets()
                {
                    ClientId = _settings.OAuthClientId,
                    ClientSecret = _settings.OAuthSecret
                };

                // The username is also the key in the data store. When a token is cached for it,
                // the broker returns without prompting; otherwise it opens a browser for the
                // user's consent.
                _oauthCredential = await Google.Apis.Auth.OAuth2.GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets,
                    mailScope,
                    _settings.Username,
                    cancellationToken, dataStore);
                Log.Debug("Successfully got token");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while getting OAuth consent");
                return "FAILED";
            }

            return "SUCCESS";
        }
    }
}
