/*
 * Checks WsSmtp end to end through IWsSmtp against two SmtpPeer servers, one for the primary and
 * one for the alternate settings. xUnit makes a new instance for each test, so every test gets a
 * fresh component and peers on new ports, and Dispose stops them afterwards. Because results reach
 * the counters and peers only later, each test adds mail and then polls with SmtpPeer.WaitUntil
 * before asserting. ConsoleOf captures the console output of an action for the logging tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ElraNia.Tests
{
    public sealed class WsSmtpTests : IDisposable
    {
        /// <summary>
        /// Kept as WsSmtp because Dispose is not part of IWsSmtp; _smtp is the same object seen
        /// through the COM interface.
        /// </summary>
        private readonly WsSmtp _component = new WsSmtp();
        private readonly SmtpPeer _peer = new SmtpPeer();
        private readonly SmtpPeer _alternatePeer = new SmtpPeer();
        private readonly IWsSmtp _smtp;

        public WsSmtpTests()
        {
            _smtp = _component;
            _smtp.PrimaryMailServer = "127.0.0.1";
            _smtp.PrimaryMailPort = _peer.Port;
            _smtp.PrimaryMailFrom = "primary@example.com";
            _smtp.AlternateMailServer = "127.0.0.1";
            _smtp.AlternateMailPort = _alternatePeer.Port;
            _smtp.AlternateMailFrom = "alternate@example.com";
        }

        public void Dispose()
        {
            _component.Dispose();
            _peer.Stop();
            _alternatePeer.Stop();
        }

        private static string ConsoleOf(Action action)
        {
            var original = Console.Out;
            var output = new StringWriter();
            // StringWriter is not thread-safe and writes may come from other threads while the
            // test waits, so the writer is wrapped to serialize them.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so a failing assertion inside the action does not leave the
                // console captured.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void PrimaryMailArrivesWithItsSettings()
        {
            _smtp.PrimaryXMailer = "Mailer 1";
            _smtp.PrimaryXSender = "sender@example.com";
            _smtp.PrimaryXInfo = "info";
            _smtp.PrimaryXHeader = "X-Tag: a:b";

            // A bad address first: the test expects it counted as a failure while the next mail
            // still goes through.
            _smtp.AddMail("not an address", "Subject", "Body", true);
            SmtpPeer.WaitUntil(() => _smtp.Primary_failed_count == 1);
            _smtp.AddMail("to@example.com", "Subject", "Body", true, "id-1@example.com");

            SmtpPeer.WaitUntil(() => _peer.Received.Count == 1);
            var (mail, to) = _peer.Received.Single();
            Assert.Equal("primary@example.com", mail.From.Mailboxes.Single().Address);
            Assert.Equal(new[] { "to@example.com" }, to);
            Assert.Equal("Subject", mail.Subject);
            Assert.Equal("Body", mail.TextBody.Trim());
            Assert.Equal("id-1@example.com", mail.MessageId);
            // Neither the AddMail priority nor PrimaryXPriority is set here, and the mail still
            // carries X-Priority 1.
            Assert.Equal("1", mail.Headers["X-Priority"]);
            Assert.Equal("Mailer 1", mail.Headers["X-Mailer"]);
            Assert.Equal("sender@example.com", mail.Headers["X-Sender"]);
            Assert.Equal("info", mail.Headers["X-Info"]);
            Assert.Equal("a:b", mail.Headers["X-Tag"]);
            // The peer stores a mail before it answers OK, so Received can fill before the
            // component counts the send; that is why this is awaited last.
            SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 1);
        }

        [Fact]
        public void MailsInQueueCountThoseNotYetTaken()
        {
            var gate = new TaskCompletionSource();
            // Gate holds the first mail inside DATA; Entered shows a sender has taken it, so the
            // next two stay queued and the count is 2, not 3.
            _peer.Gate = gate.Task;
            _smtp.AddMail("to@example.com", "First", "Body", true);
            Assert.True(_peer.Entered.Wait(TimeSpan.FromSeconds(20)));

            _smtp.AddMail("to@example.com", "Second", "Body", true);
            _smtp.AddMail("to@example.com", "Third", "Body", true);
            Assert.Equal(2, _smtp.Primary_mail_in_queue);

            // Releasing the gate lets all three finish: 3 sends and an empty queue.
            gate.SetResult();
            SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 3);
            Assert.Equal(0, _smtp.Primary_mail_in_queue);
        }
    
        [Fact]
        public void AlternateMailGoesToTheAlternateServer()
        {
            _smtp.AlternateXMailer = "Mailer 2";

            _smtp.AddMail("to@example.com", "Subject", "Body", primary: false);

            SmtpPeer.WaitUntil(() => _smtp.Alternate_mail_send_count == 1);
            var mail = _alternatePeer.Received.Single().Mail;
            Assert.Equal("alternate@example.com", mail.From.Mailboxes.Single().Address);
            Assert.Equal("Mailer 2", mail.Headers["X-Mailer"]);
            Assert.Equal(0, _smtp.Primary_mail_send_count);
            Assert.Empty(_peer.Received);
        }

        [Fact]
        public void SeveralRecipientsShareOneMailUnlessMultiAsMultiMail()
        {
            // A space after the comma is allowed; the one mail reaches the peer with two envelope
            // recipients.
            _smtp.AddMail("a@example.com, b@example.com", "Together", "Body", true);
            SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 1);
            Assert.Equal(new[] { "a@example.com", "b@example.com" }, _peer.Received.Single().To);

            _smtp.PrimaryMultiAsMultiMail = true;
            _smtp.AddMail("a@example.com, b@example.com", "Apart", "Body", true);
            // One send from before plus one per recipient now: 1 + 2 = 3.
            SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 3);
            // Skip(1) drops the first mail; the test also expects a's mail to arrive before b's.
            var apart = _peer.Received.Skip(1).Select(r => r.To).ToArray();
            Assert.Equal(new[] { new[] { "a@example.com" }, new[] { "b@example.com" } }, apart);
        }

        [Fact]
        public void LoginSendsTheCredentialsAndTheLogMasksThem()
        {
            // Logging is on so the AUTH line is written and its masking can be checked.
            _smtp.FullDebugLogging = true;
            _smtp.PrimaryAuthentication = "LOGIN";
            _smtp.PrimaryUsername = "user";
            _smtp.PrimaryPassword = "secret";

            var log = ConsoleOf(() =>
            {
                _smtp.AddMail("to@example.com", "Subject", "Body", true);
                SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 1);
                Assert.Equal(("user", "secret"), _peer.Logins.Single());
                Assert.Single(_peer.Received);

                // The peer rejects this password, so the mail is counted as failed and Received
                // still holds one mail.
                _smtp.PrimaryPassword = "wrong";
                _smtp.AddMail("to@example.com", "Subject", "Body", true);
                SmtpPeer.WaitUntil(() => _smtp.Primary_failed_count == 1);
                Assert.Single(_peer.Received);
            });
            Assert.Matches(@"C: AUTH \S+ \*{8}", log);
            foreach (var password in new[] { "secret", "wrong" })
            {
                Assert.DoesNotContain(password, log);
                // Besides the plain text, neither the base64 password as LOGIN sends it nor the
                // base64 PLAIN form "\0user\0password" may appear.
                Assert.DoesNotContain(Convert.ToBase64String(Encoding.ASCII.GetBytes(password)), log);
                Assert.DoesNotContain(Convert.ToBase64String(Encoding.ASCII.GetBytes("\0user\0" + password)), log);
            }

            var logins = _peer.Logins.Count;
            // With "N" no login is attempted: the peer's login count stays the same.
            _smtp.PrimaryAuthentication = "N";
            _smtp.AddMail("to@example.com", "Subject", "Body", true);
            SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 2);
            Assert.Equal(logins, _peer.Logins.Count);
        }

        [Fact]
        public void FailedMailMovesOnceToTheOtherServer()
        {
            _smtp.Primary_to_Alternate = true;
            // A free port has no listener, so the primary connection fails and the mail moves to
            // the alternate, which sends it with its own sender address.
            _smtp.PrimaryMailPort = SmtpPeer.FreePort();
            _smtp.AddMail("to@example.com", "Subject", "Body", true);
            SmtpPeer.WaitUntil(() => _smtp.Alternate_mail_send_count == 1);
            Assert.Equal(1, _smtp.Primary_failed_count);
            Assert.Equal("alternate@example.com", _alternatePeer.Received.Single().Mail.From.Mailboxes.Single().Address);

            _smtp.Alternate_to_Primary = true;
            _smtp.AlternateMailPort = SmtpPeer.FreePort();
            _smtp.AddMail("to@example.com", "Subject", "Body", true);
            SmtpPeer.WaitUntil(() => _smtp.Alternate_failed_count == 1);
            // Both servers now fail; the pause gives a bounce back to primary time to show up, and
            // the counts prove it did not happen: primary 2, alternate 1.
            Thread.Sleep(500);
            Assert.Equal(2, _smtp.Primary_failed_count);
            Assert.Equal(1, _smtp.Alternate_failed_count);
        }

        [Fact]
        public void OAuthNeedsConsentAndConsentUsesTheCachedToken()
        {
            _smtp.PrimaryAuthentication = "OAUTH";
            _smtp.PrimaryUsername = "user@example.com";
            _smtp.PrimaryOAuthClientId = "client";
            _smtp.PrimaryOAuthSecret = "client-secret";
            _smtp.AddMail("to@example.com", "Subject", "Body", true);
            // Without a consented token the OAUTH mail fails and the consent result reads PENDING.
            SmtpPeer.WaitUntil(() => _smtp.Primary_failed_count == 1);
            Assert.Equal("PENDING", _smtp.PrimaryOAuthConsentResult);

            var dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var store = Directory.CreateDirectory(Path.Combine(dataHome, "google-filedatastore", "ElraNia")).FullName;
            var now = DateTime.UtcNow.ToString("o");
            // The file follows the Google.Apis FileDataStore naming of type name, dash and user
            // key, with a token issued now, 3600 seconds to live and a refresh token.
            File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-user@example.com"),
                "{\"access_token\":\"access\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"refresh\"," +
                "\"Issued\":\"" + now + "\",\"IssuedUtc\":\"" + now + "\"}");
            var original = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The test relies on the component's token store being found under XDG_DATA_HOME, so
            // it points there only for the consent call.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            try
            {
                _smtp.PrimaryOauthStartConsent();
                SmtpPeer.WaitUntil(() => _smtp.PrimaryOAuthConsentResult != "PENDING");
                Assert.Equal("SUCCESS", _smtp.PrimaryOAuthConsentResult);
            }
            finally
            {
                // Restored and removed in finally so other tests never see the temporary store.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", original);
                Directory.Delete(dataHome, true);
            }
        }

        [Fact]
        public void FullDebugLoggingShowsTheProtocolLines()
        {
            _smtp.FullDebugLogging = false;
            var quiet = ConsoleOf(() =>
            {
                _smtp.AddMail("to@example.com", "Subject", "Body", true);
                SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 1);
            });
            _smtp.FullDebugLogging = true;
            var full = ConsoleOf(() =>
            {
                _smtp.AddMail("to@example.com", "Subject", "Body", true);
                // Same component both times, so the second run waits for a send count of 2.
                SmtpPeer.WaitUntil(() => _smtp.Primary_mail_send_count == 2);
            });
            Assert.DoesNotContain("C: MAIL FROM", quiet);
            Assert.Contains("C: MAIL FROM", full);
        }

        [Fact]
        public void StoppedComponentRefusesMail()
        {
            // AddMail must throw after StopSending; Dispose here and again in the class Dispose
            // means a second Dispose must not throw.
            _smtp.StopSending();
            Assert.Throws<InvalidOperationException>(() => _smtp.AddMail("to@example.com", "Subject", "Body", true));
            _component.Dispose();
        }
    }
}
