/*
 * Sends JSON packets to the running plugin and checks the inputs it sets: their order, the surge
 * boost and slew limit, zeroing and filter restart on packets that are not live, skipped malformed
 * packets, and reloading of the tuning file. Sway is speed times yaw speed over 9.81, so 10 *
 * 0.981 / 9.81 gives 1 g; surge is the speed change over DeltaTime in g, so 30 to 29.019 in 0.1 s
 * gives -1 g.
 */
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FlatOut4Plugin.Tests
{
	public class TelemetryTests
	{
		const int Surge = 3, Sway = 4;

		[Fact]
		public void LivePacketSetsTheInputsInOrder()
		{
			using var rig = new Rig();
			Assert.Equal("FlatOut 4 VR", rig.Metadata["Name"]);
			rig.Game.Init();

			float[] inputs = rig.Send(new
			{
				OutputActive = 1, Paused = 0, FrameValid = 1, DeltaTime = 0.02f, SpeedMps = 10f, RPM = 3000f, Steering = -0.5f,
				YawSpeed = 0.981f, PitchDegrees = 2f, RollDegrees = 3f, YawDegrees = 4f,
				SuspensionTravelRL = 0.11f, SuspensionTravelRR = 0.12f, SuspensionTravelFL = 0.13f, SuspensionTravelFR = 0.14f,
				SuspensionVelocityRL = 0.21f, SuspensionVelocityRR = 0.22f, SuspensionVelocityFL = 0.23f, SuspensionVelocityFR = 0.24f,
				LocalVelocityX = 1f, LocalVelocityY = 2f, LocalVelocityZ = 3f
			});

			// sway: 1 g target through the glide filter, alpha = 0.02 / (0.12 + 0.02)
			float[] expected = { 10, 100, -0.5f, 0, 1f / 7f, 2, 3, 4, 0.11f, 0.12f, 0.13f, 0.14f, 0.21f, 0.22f, 0.23f, 0.24f, 1, 2, 3 };
			Assert.Equal(expected.Length, rig.Game.GetInputData().Length);
			for (int i = 0; i < expected.Length; i++)
				Assert.Equal(expected[i], inputs[i], 1e-3f);
		}

		[Fact]
		public void SurgeIsBoostedWhileBrakingAndSlewLimited()
		{
			using var rig = new Rig();
			rig.Game.Init();

			// The first live packet has no earlier speed to compare against, so surge is 0.
			Assert.Equal(0f, rig.Send(Rig.Live(30f))[Surge]);
			// -1 g doubled by the brake: filtered to -1.54 g, held to 8 g/s * 0.1 s
			Assert.Equal(-0.8f, rig.Send(Rig.Live(29.019f, brake: 1f))[Surge], 1e-3f);
			// The filter moves on from -1.54 to about -1.893 g, but the output may step only
			// another 0.8 g, to -1.6.
			Assert.Equal(-1.6f, rig.Send(Rig.Live(28.038f, brake: 1f))[Surge], 1e-3f);
			// speed held: the filter falls to -1.893 * 0.231 and release (16 g/s) lets the output follow
			Assert.Equal(-0.437f, rig.Send(Rig.Live(28.038f))[Surge], 1e-3f);
		}

		[Fact]
		public void NotLivePacketZerosInputsAndRestartsFilters()
		{
			using var rig = new Rig();
			rig.Game.Init();

			// glide alpha 0.1 / 0.22 toward a 1 g target
			Assert.Equal(1f / 2.2f, rig.Send(Rig.Live(10f, 0.981f))[Sway], 1e-3f);
			Assert.Equal(0.7025f, rig.Send(Rig.Live(10f, 0.981f))[Sway], 1e-3f);

			object[] notLive =
			{
				new { OutputActive = 1, Paused = 1, FrameValid = 1, SpeedMps = 10f, YawDegrees = 5f },
				new { OutputActive = 0, Paused = 0, FrameValid = 1, SpeedMps = 10f, YawDegrees = 5f },
				new { OutputActive = 1, Paused = 0, FrameValid = 0, SpeedMps = 10f, YawDegrees = 5f },
				new { SpeedMps = 10f, YawDegrees = 5f }
			};
			// Paused, output off, invalid frame and missing flags each zero every input.
			foreach (object packet in notLive)
				Assert.All(rig.Send(packet), value => Assert.Equal(0f, value));

			// restarted: no speed change against the packet before the pause, sway from zero
			float[] inputs = rig.Send(Rig.Live(20f, 0.4905f));
			Assert.Equal(0f, inputs[Surge]);
			Assert.Equal(1f / 2.2f, inputs[Sway], 1e-3f);
		}

		[Fact]
		public void MalformedPacketIsSkippedAndExitStopsListening()
		{
			using var rig = new Rig();
			rig.Game.Init();

			rig.SendRaw("{\"SpeedMps\": ");
			rig.SendRaw("[1, 2]");
			// Neither the truncated JSON nor the array produced inputs, because Send would fail on
			// a leftover entry; the live packet still sets speed 12.
			Assert.Equal(12f, rig.Send(Rig.Live(12f))[0]);

			rig.Game.Exit();
			// Binding the same port works only once Exit has released the listener; otherwise the
			// constructor throws.
			using var again = new UdpClient(rig.Port);
		}

		[Fact]
		public void TuningFileChangesFiltersAtMostOncePerSecond()
		{
			using var rig = new Rig();
			File.WriteAllLines(rig.TuningPath, new[]
			{
				"# glide_ms 500",
				"bogus 1",
				"glide_ms fast",
				"glide_ms=0",
				"\tsurge_ms 0",
				"surge_slew = 100"
			});
			rig.Game.Init();

			// The '=' line sets glide_ms 0, so sway jumps straight to 1 g; the comment, unknown
			// key and non-number lines are ignored.
			Assert.Equal(1f, rig.Send(Rig.Live(10f, 0.981f))[Sway], 1e-3f);
			float[] inputs = rig.Send(Rig.Live(10.981f, 0.981f));
			// Speed rose 0.981 m/s in 0.1 s, which is 1 g; surge_ms 0 leaves it unfiltered and the
			// 10 g step allowed is no limit. Sway is 10.981 * 0.981 / 9.81 = 1.0981.
			Assert.Equal(1f, inputs[Surge], 1e-3f);
			Assert.Equal(1.0981f, inputs[Sway], 1e-3f);

			File.WriteAllText(rig.TuningPath, "glide_ms 1000\n");
			// Sway drops to exactly 0, so the 1000 ms glide is not yet in force within the first
			// second.
			Assert.Equal(0f, rig.Send(Rig.Live(10.981f))[Sway], 1e-3f);
			Thread.Sleep(1100);
			// alpha 0.1 / 1.1 toward 1.0981 g
			Assert.Equal(0.0998f, rig.Send(Rig.Live(10.981f, 0.981f))[Sway], 1e-3f);
		}
	}
}
