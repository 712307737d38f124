/*
 * Loads the plugin through MEF from the test output folder and connects it to a ProfileManager and
 * to a Dispatcher whose text output is captured. Tests then get a UDP sender aimed at the plugin's
 * port. Each time the manager finishes a packet, a copy of the inputs is queued, so Send can wait
 * for exactly one result per packet. Dispose exits the game before it disposes the container, then
 * removes the shared tuning file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GameLink;
using Xunit;
using YawGLAPI;

// The tuning file beside the plugin is shared by every plugin instance.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlatOut4Plugin.Tests
{
	/// <summary>The plugin loaded through MEF as GameLink loads it, joined to the stand-in host.</summary>
	sealed class Rig : IDisposable
	{
		public readonly Game Game;
		public readonly IDictionary<string, object> Metadata;
		public readonly ProfileManager Manager;
		public readonly StringWriter Out = new StringWriter();
		public readonly int Port;
		readonly CompositionContainer container;
		readonly UdpClient sender = new UdpClient();
		readonly BlockingCollection<float[]> packets = new BlockingCollection<float[]>();

		public Rig(string installPath = null)
		{
			container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "FlatOut4Plugin.dll"));
			var export = container.GetExport<Game, IDictionary<string, object>>();
			Metadata = export.Metadata;
			Game = export.Value;
			Manager = new ProfileManager(Game.GetInputData());
			// A clone is queued so that each entry keeps the values of its own packet.
			Manager.PacketDone += inputs => packets.Add((float[])inputs.Clone());
			// Binding port 0 lets the OS pick a free port; the probe is closed at once so the
			// plugin can bind that port itself.
			using (var probe = new UdpClient(0))
				Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			Game.SetReferences(Manager, new Dispatcher("{\"Port\":" + Port + "}", installPath, Out));
		}

		public string TuningPath => Path.Combine(Path.GetDirectoryName(Game.GetType().Assembly.Location), "flatout-gamelink-tuning.cfg");

		public static object Live(float speed, float yawSpeed = 0f, float brake = 0f) =>
			new { OutputActive = 1, Paused = 0, FrameValid = 1, DeltaTime = 0.1f, SpeedMps = speed, YawSpeed = yawSpeed, Brake = brake };

		public void SendRaw(string text) => sender.Send(Encoding.UTF8.GetBytes(text), "127.0.0.1", Port);

		/// <summary>Sends a packet and returns the inputs it set.</summary>
		public float[] Send(object packet)
		{
			SendRaw(JsonSerializer.Serialize(packet));
			// Waits up to 3 s, then checks the queue is empty, which proves the packet produced
			// exactly one set of inputs.
			Assert.True(packets.TryTake(out float[] inputs, 3000), "no inputs set");
			Assert.Empty(packets);
			return inputs;
		}

		public void Dispose()
		{
			Game.Exit();
			sender.Dispose();
			container.Dispose();
			File.Delete(TuningPath);
		}
	}
}
