// Stand-in of the host (not GameLink): loads a game plugin as GameLink does and prints its inputs.
//
// GameLink <plugin folder> [--port N | --config file.json] [--install-path DIR] [--patch] [--seconds N]
//
// Prints a line of inputs per packet. Without --seconds it reads stdin: "patch" runs PatchGame,
// an empty line or the end of stdin calls Exit.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using YawGLAPI;

namespace GameLink
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0 || args[0].StartsWith("--"))
			{
				Console.Error.WriteLine("usage: GameLink <plugin folder> [--port N | --config file.json] [--install-path DIR] [--patch] [--seconds N]");
				return 2;
			}
			string configJson = null, installPath = null;
			bool patch = false;
			double seconds = -1;
			for (int i = 1; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--port": configJson = "{\"Port\":" + int.Parse(args[++i], CultureInfo.InvariantCulture) + "}"; break;
					case "--config": configJson = File.ReadAllText(args[++i]); break;
					case "--install-path": installPath = args[++i]; break;
					case "--patch": patch = true; break;
					case "--seconds": seconds = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
					default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
				}
			}

			// YawGLAPI is already loaded here, so the plugin's Game is this host's Game.
			using var container = new CompositionContainer(new DirectoryCatalog(Path.GetFullPath(args[0])));
			var export = container.GetExports<Game, IDictionary<string, object>>().FirstOrDefault();
			if (export == null)
			{
				Console.Error.WriteLine("no Game export in " + args[0]);
				return 1;
			}
			Console.WriteLine("plugin " + export.Metadata["Name"] + " " + export.Metadata["Version"]);
			Game game = export.Value;

			string[] names = game.GetInputData();
			var profileManager = new ProfileManager(names);
			profileManager.PacketDone += inputs => Console.WriteLine("inputs " +
				string.Join(" ", names.Select((name, i) => name + "=" + inputs[i].ToString("0.####", CultureInfo.InvariantCulture))) +
				" yawOut=" + profileManager.prevOutputArray[0].ToString("0.####", CultureInfo.InvariantCulture));
			var dispatcher = new Dispatcher(configJson, installPath, Console.Out);

			game.SetReferences(profileManager, dispatcher);
			Console.WriteLine("default profile: " + game.DefaultProfile().Count + " components, LED input " + game.DefaultLED().InputID);
			game.Init();
			Console.WriteLine("init done");
			if (patch)
				game.PatchGame();

			if (seconds >= 0)
				Thread.Sleep(TimeSpan.FromSeconds(seconds));
			else
			{
				string line;
				while (!string.IsNullOrEmpty(line = Console.ReadLine()))
				{
					if (line.Trim() == "patch")
						game.PatchGame();
				}
			}
			game.Exit();
			Console.WriteLine("exit");
			return 0;
		}
	}
}
