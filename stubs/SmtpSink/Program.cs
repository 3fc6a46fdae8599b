// Stand-in mail server for runs on this machine: netDumbster receives mail on 127.0.0.1 at the port
// given (default 2525); each message is printed and kept as an .eml file in the folder given
// (default mail/). Ctrl+C stops it.
using System.Net;
using netDumbster.smtp;

var port = args.Length > 0 ? int.Parse(args[0]) : 2525;
var dir = Directory.CreateDirectory(args.Length > 1 ? args[1] : "mail").FullName;
using var server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
server.MessageReceived += (_, e) =>
{
    var path = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}.eml");
    File.WriteAllText(path, e.Message.Data);
    Console.WriteLine($"{e.Message.Subject} -> {string.Join(", ", e.Message.ToAddresses.Select(a => a.Address))}: {path}");
};
Console.WriteLine($"SMTP sink on 127.0.0.1:{port}, messages kept in {dir}");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
