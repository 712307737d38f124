// Stand-in of the EVROVO Telemetry Bridge (not the bridge itself): listens for the game's telemetry
// JSON on UDP and forwards each packet to Sim Racing Studio and, with --dirt on, to SimHub.
//
// EVROVO-Telemetry-Bridge [--no-auto] [--dirt off|on] [--exit-after-game] [--srs-port N] [--simhub-port N]
//
// Writes the lines the program compares word for word: waiting at start, found at the first
// packet, closed after 3 s without one, and with --exit-after-game the exit line, then exits 0.
// Exits 2 when the game's port cannot be bound, 3 on an argument it does not know.
using System;
using System.Net;
using System.Net.Sockets;

namespace Bridge;

internal static class Program
{
    private const string WaitingLine = "Waiting for a game...";
    private const string GameFoundLine = "FlatOut 4 VR found.";
    private const string GameClosedLine = "FlatOut 4 VR closed.";
    private const string ExitLine = "The game has closed, so the bridge closes too (--exit-after-game).";

    public static int Main(string[] args)
    {
        // The game's telemetry port, as its Data/flatout_telemetry.cfg says.
        const int gamePort = 20777;
        int srsPort = 33001, simHubPort = 20779;
        bool dirt = false, exitAfterGame = false;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--no-auto": break;
                case "--exit-after-game": exitAfterGame = true; break;
                case "--dirt" when i + 1 < args.Length && args[i + 1] is "on" or "off": dirt = args[++i] == "on"; break;
                case "--srs-port" when i + 1 < args.Length && int.TryParse(args[i + 1], out srsPort): i++; break;
                case "--simhub-port" when i + 1 < args.Length && int.TryParse(args[i + 1], out simHubPort): i++; break;
                default: Say("Unknown argument: " + args[i]); return 3;
            }
        }

        using var listen = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Mono shares a bound port by default; a second bridge must not listen beside the first.
        listen.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
        try { listen.Bind(new IPEndPoint(IPAddress.Loopback, gamePort)); }
        catch (SocketException e) { Say($"The game's telemetry port {gamePort} cannot be used: {e.Message}"); return 2; }
        // A socket of its own for sending, so a motion program that does not listen never
        // disturbs the listening one.
        using var send = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var targets = dirt
            ? new[] { new IPEndPoint(IPAddress.Loopback, srsPort), new IPEndPoint(IPAddress.Loopback, simHubPort) }
            : new[] { new IPEndPoint(IPAddress.Loopback, srsPort) };

        Say(WaitingLine);
        var buffer = new byte[65536];
        var found = false;
        while (true)
        {
            if (!listen.Poll(3_000_000, SelectMode.SelectRead))
            {
                if (!found) continue;
                found = false;
                Say(GameClosedLine);
                if (exitAfterGame) { Say(ExitLine); return 0; }
                continue;
            }
            int n;
            try { n = listen.Receive(buffer); }
            catch (SocketException) { continue; }
            if (!found) { found = true; Say(GameFoundLine); }
            foreach (var t in targets)
                try { send.SendTo(buffer, n, SocketFlags.None, t); }
                catch (SocketException) { }
        }
    }

    private static void Say(string line)
    {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
    }
}
