/*
 * Sends one mail through WsSmtp from the command line, setting only the primary server, port and
 * sender, then polls the counters and exits 0 only when exactly one mail was sent and none failed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ElraNia;

// Does a COM caller's part: creates the component, sets the primary server and sends one mail.
if (args.Length != 6)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- SERVER PORT FROM TO[,TO...] SUBJECT BODY");
    return 2;
}

IWsSmtp smtp = new WsSmtp();
smtp.PrimaryMailServer = args[0];
smtp.PrimaryMailPort = int.Parse(args[1]);
smtp.PrimaryMailFrom = args[2];
smtp.AddMail(args[3], args[4], args[5], true);

var clock = Stopwatch.StartNew();
// Polls every 100 ms until any send or failure is counted, giving up after 60 seconds.
while (smtp.Primary_mail_send_count + smtp.Primary_failed_count == 0 && clock.Elapsed < TimeSpan.FromSeconds(60))
{
    Thread.Sleep(100);
}

Console.WriteLine($"sent: {smtp.Primary_mail_send_count}, failed: {smtp.Primary_failed_count}");
smtp.StopSending();
return smtp.Primary_failed_count == 0 && smtp.Primary_mail_send_count == 1 ? 0 : 1;
