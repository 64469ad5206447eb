/*
 * Writes the SMTP traffic of one message to the Serilog debug log, tagging each line with the
 * message id given to the constructor, and masks credentials as it goes. A client line starting
 * with "AUTH " turns on an authenticating flag. While the flag is on, every later client line is
 * logged only as asterisks. The first server reply that is not a 334 challenge turns the flag off
 * again.
 */
using MailKit;
using Serilog;
using System;
using System.Text;

namespace ElraNia.Infrastructure
{
    public class SerilogProtocolLogger : IProtocolLogger
    {
        private readonly string _messageId;
        private bool _authenticating;

        public SerilogProtocolLogger(string messageId)
        {
            _messageId = messageId;
        }

        public IAuthenticationSecretDetector AuthenticationSecretDetector { get; set; }

        public void Dispose()
        {

        }

        public void LogConnect(Uri uri)
        {
            Log.Debug("[Message {messageId}] Connected to {Uri}", _messageId, uri);
        }

        public void LogClient(byte[] buffer, int offset, int count)
        {
            var text = Encoding.UTF8.GetString(buffer, offset, count).Trim();
            if (text.StartsWith("AUTH ", StringComparison.OrdinalIgnoreCase))
            {
                _authenticating = true;
                var parts = text.Split(' ');
                if (parts.Length > 2)
                {
                    // For "AUTH PLAIN abc123" this logs "AUTH PLAIN ********"; a bare "AUTH LOGIN"
                    // has only two parts and is logged unchanged, and the credentials that follow
                    // it appear as masked lines.
                    text = parts[0] + " " + parts[1] + " ********";
                }
            }
            else if (_authenticating)
            {
                text = "********";
            }
            Log.Debug("[Message {messageId}] C: {serverResponse}", _messageId, text);
        }

        public void LogServer(byte[] buffer, int offset, int count)
        {
            var text = Encoding.UTF8.GetString(buffer, offset, count).Trim();
            if (_authenticating && !text.StartsWith("334", StringComparison.Ordinal))
            {
                _authenticating = false;
            }
            Log.Debug("[Message {messageId}] S: {serverResponse}", _messageId, text);
        }
    }
}
