// STAND-IN phone for clipboard sync (see PhonePeer.cs). Usage:
//   PhonePeer <payloadFile | payload JSON> [clip ...]
// Pairs, prints the code, sends each clip, prints what the PC sends, then sends "quit".
using BravoVel.Stubs;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: PhonePeer <payloadFile | payload JSON> [clip ...]");
    return 1;
}
var payload = File.Exists(args[0]) ? File.ReadAllText(args[0]) : args[0];
using var peer = new PhonePeer("Stand-in phone");
var refused = peer.Pair(payload, onCode: code => Console.WriteLine("CODE " + code));
if (refused != null)
{
    Console.WriteLine("REFUSED " + refused);
    return 1;
}
Console.WriteLine("PAIRED id=" + peer.Id);
new Thread(() =>
{
    try { while (peer.ReceiveClip() is { } text) Console.WriteLine("RECEIVED " + text); }
    catch { } // the connection closed
}) { IsBackground = true }.Start();
foreach (var clip in args.Skip(1))
{
    peer.SendClip(clip);
    Console.WriteLine("SENT " + clip);
}
// Gives the PC's replies time to arrive before "quit" ends its run.
Thread.Sleep(2000);
peer.SendClip("quit");
Console.WriteLine("SENT quit");
Thread.Sleep(500);
return 0;
