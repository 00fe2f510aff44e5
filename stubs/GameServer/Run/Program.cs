// Stand-in runner: starts StubGameServer on a free loopback port until Enter is pressed.
// The first argument, if given, is the folder whose sub-folders it serves as soundsets.
using WerWirdMillionaer.Stubs.GameServer;

using var server = new StubGameServer { SoundsetRoot = args.Length > 0 ? args[0] : null };
Console.WriteLine("ApiBaseUrl: " + server.ApiBaseUrl);
Console.WriteLine("Enter stops the stand-in.");
Console.ReadLine();
