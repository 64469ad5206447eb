/*
 * Runs a real SMTP server from the SmtpServer library on a loopback port for the tests, keeping
 * each received mail, parsed with MimeKit, with its envelope recipients, and every AUTH attempt. A
 * test can hold a mail mid-transfer: SaveAsync releases Entered and then waits on Gate, so the
 * test sets Gate to an unfinished task, waits on Entered, and later completes Gate. Test
 * parallelization is off for the whole assembly, so tests that swap Console.Out or environment
 * variables never overlap.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraNia.Tests
{
    /// <summary>
    /// An in-process SMTP server on 127.0.0.1 that keeps every mail and login it receives. Not
    /// IDisposable: the server disposes its message store after each session.
    /// </summary>
    public sealed class SmtpPeer : MessageStore
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public SmtpPeer()
        {
            // AllowUnsecureAuthentication lets AUTH run on this plain endpoint, which has no TLS.
            var options = new SmtpServerOptionsBuilder()
                .ServerName("peer")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication())
                .Build();
            var services = new ServiceProvider();
            services.Add(this);
            // Each attempt is queued before the check, so rejected logins are recorded too; only
            // the password "secret" succeeds.
            services.Add(new DelegatingUserAuthenticator((user, password) =>
            {
                Logins.Enqueue((user, password));
                return password == "secret";
            }));
            // Not awaited: the server keeps running in the background until Stop cancels the
            // token.
            _ = new SmtpServer.SmtpServer(options, services).StartAsync(_cts.Token);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so Port already holds a free port
        /// when the endpoint is built.
        /// </summary>
        public int Port { get; } = FreePort();

        public ConcurrentQueue<(MimeMessage Mail, string[] To)> Received { get; } = new ConcurrentQueue<(MimeMessage, string[])>();

        public ConcurrentQueue<(string User, string Password)> Logins { get; } = new ConcurrentQueue<(string, string)>();

        /// <summary>Released each time a mail's data arrives, before Gate is awaited.</summary>
        public SemaphoreSlim Entered { get; } = new SemaphoreSlim(0);

        /// <summary>Holds each mail's data until it completes.</summary>
        public Task Gate { get; set; } = Task.CompletedTask;

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            Entered.Release();
            // If Gate has not completed within 20 seconds, WaitAsync throws TimeoutException and
            // the mail is not stored.
            await Gate.WaitAsync(TimeSpan.FromSeconds(20));
            var mail = MimeMessage.Load(new MemoryStream(buffer.ToArray()));
            Received.Enqueue((mail, transaction.To.Select(t => t.AsAddress()).ToArray()));
            return SmtpResponse.Ok;
        }

        public void Stop() => _cts.Cancel();

        /// <summary>A port on 127.0.0.1 where nothing listens.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose; after Stop the port is free again, though another
            // process could take it before it is used.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(50);
            }
            // Checks once more after the loop, so a condition that turns true right at the
            // deadline still passes.
            Assert.True(condition(), "timed out");
        }
    }
}
