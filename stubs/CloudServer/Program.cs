// Stand-in for the cloud backend of the cloud program (see CloudServer.cs). Run it before starting
// the cloud program: `mono CloudServer.exe --port 54321`, which the shipped src/cloud-config.json
// beside the program points at (url http://127.0.0.1:54321, verification_url
// http://127.0.0.1:54321/stand-in/v1/verify). Everything is kept in memory until it stops; the codes
// that would be mailed are printed here and listed at GET /stand-in/v1/outbox.
// `--release VERSION PATH` also serves the update feed of FlowySpace.UpdateSettings.json (UpdateFeed.cs):
// VERSION (four parts, e.g. 1.0.0.1) with the installer at PATH.
using System;
using System.Linq;
using System.Threading;

namespace Misavex.StandIn {
static class Program {
  static int Main(string[] args) {
    int port = 54321, at = Array.IndexOf(args, "--port"), release = Array.IndexOf(args, "--release");
    if (at >= 0 && (at + 1 >= args.Length || !int.TryParse(args[at + 1], out port)) || release >= 0 && release + 2 >= args.Length) { Console.Error.WriteLine("usage: CloudServer.exe [--port N] [--release VERSION PATH]"); return 2; }
    using (var server = new CloudServer()) {
      server.Start(port);
      if (release >= 0) server.PublishRelease(args[release + 1], args[release + 2]);
      Console.WriteLine("Cloud stand-in at " + server.BaseUrl + " (Ctrl+C stops it)");
      var stop = new ManualResetEvent(false);
      Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
      int shown = 0;
      while (!stop.WaitOne(1000)) {
        var mails = server.Outbox;
        foreach (var mail in mails.Skip(shown)) Console.WriteLine("mail to " + mail.To + " (" + mail.Kind + "): " + mail.Code);
        shown = mails.Length;
      }
    }
    return 0;
  }
}
}
