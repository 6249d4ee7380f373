/*
 * Runs a pairing-and-echo round trip against a real ClipSync server bound to loopback, driven by
 * an external client that reads the pairing payload from a file. Pairing is confirmed
 * automatically, then each received text except "quit" is echoed back with a "pc:" prefix.
 * Progress goes to stdout as RECEIVED, PAIRING, READY and DONE lines. The method returns 0 when
 * "quit" arrives in time, 2 on timeout and 1 on an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BravoVel.Desktop.Services.ClipSync;

namespace BravoVel.Desktop.Core
{
    /// <summary>loopback integration test: a real ClipSync server over localhost, paired with an external phone client (no UI)</summary>
    public static class ClipSyncTestServer
    {
        public static int Run(string payloadFile, int seconds)
        {
            // A fresh GUID-named temp directory per run keeps the store separate from other runs;
            // the finally block removes it and ignores any delete error.
            var dataDir = Path.Combine(Path.GetTempPath(), "bravovel-clipsync-loopback-" + Guid.NewGuid().ToString("N"));
            Console.OutputEncoding = Encoding.UTF8;
            try
            {
                var store = new ClipSyncStore(Path.Combine(dataDir, "clipsync.dat")) { Port = 0 };
                using var server = new ClipSyncServer(store, null)
                {
                    Bind = IPAddress.Loopback,
                    DiscoveryPort = 0,
                    PcName = "Loopback PC",
                    Addresses = () => new[] { "127.0.0.1", "10.0.2.2" }
                };
                var done = new ManualResetEventSlim();
                int received = 0;
                server.ItemReceived += (phone, text) =>
                {
                    // Interlocked keeps the count correct if the event fires on more than one
                    // thread.
                    Interlocked.Increment(ref received);
                    Console.WriteLine("RECEIVED from " + phone.Name + ": " + text);
                    if (text == "quit") done.Set();
                    else server.Send("pc:" + text);
                };
                server.Start();
                var session = server.BeginPairing(TimeSpan.FromSeconds(seconds));
                session.Changed += s =>
                {
                    Console.WriteLine($"PAIRING {s.State} {s.PhoneName} {s.Code}");
                    // Accepting here lets pairing finish with no user input.
                    if (s.State == ClipSyncServer.PairState.Confirming) server.ConfirmPairing(true);
                    if (s.State == ClipSyncServer.PairState.Paired) server.Send("hello from the PC");
                };
                // The payload file is written before READY is printed, so a client that waits for
                // READY finds it in place.
                File.WriteAllText(payloadFile, session.Payload.Encode());
                Console.WriteLine($"READY port={server.Port}");
                // This wait starts after pairing began, so pairing and the "quit" message must
                // both arrive within the same number of seconds.
                bool ok = done.Wait(TimeSpan.FromSeconds(seconds));
                Console.WriteLine($"DONE received={received} quit={ok}");
                return ok ? 0 : 2;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); return 1; }
            finally { try { Directory.Delete(dataDir, true); } catch { } }
        }
    }
}
