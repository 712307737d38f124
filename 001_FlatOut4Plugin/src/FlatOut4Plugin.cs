/*
 * Listens for JSON telemetry packets on a UDP port and parses each one on a background thread. It
 * turns speed change and yaw rate into filtered surge and sway values and pushes 19 inputs to the
 * profile manager, using indices that follow the order of GetInputData. SetReferences must run
 * before Init, because Init uses the dispatcher and the yaw helper. Exit stops the loop by
 * clearing the flag and closing the socket. Tuning values come from a file beside the assembly,
 * and PatchGame writes the game's telemetry config file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition; // to export plugin for Profile Manager
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using YawGLAPI;

namespace FlatOut4Plugin
{
	// config params for FlatOut 4: Total Insanity VR (local UDP telemetry, enabled by default)
	public struct Config
	{
		/// <summary>
		/// The same port is bound in Init and written into the game's config by PatchGame, so the
		/// two always agree.
		/// </summary>
		[Info(Description = "UDP port the game sends telemetry to (Data\\flatout_telemetry.cfg)")]
		public int Port;

		public Config()
		{
			Port = 20777;
		}
	}

	[Export(typeof(Game))]
	[ExportMetadata("Name", "FlatOut 4 VR")]
	[ExportMetadata("Version", "1.0")]
	public class FlatOut4Plugin : Game
	{
		private UdpClient udpClient;
		private Thread readThread;
		private IPEndPoint remoteIP;
		private IProfileManager controller;
		private IMainFormDispatcher dispatcher;
		/// <summary>
		/// Volatile so the receive thread sees the false written by Exit on another thread.
		/// </summary>
		private volatile bool running;
		private GameLinkYaw gameLink;

		// surge/sway filter state
		private float _prevSpeed;
		/// <summary>
		/// While false, the first live packet yields zero acceleration instead of a jump computed
		/// from a stale or zero speed.
		/// </summary>
		private bool _havePrev;
		/// <summary>
		/// _surgeG is the low-passed target, and _surgeOut is the slew-limited value actually sent
		/// as surge.
		/// </summary>
		private float _surgeG;
		private float _swayG;
		private float _surgeOut;

		// tuning values, reloaded from flatout-gamelink-tuning.cfg next to the plugin
		private float _tSurgeMs = 30f;
		/// <summary>
		/// Slew and release are rates in g per second, multiplied by dt per packet; for example, 8
		/// at dt 1/60 allows about 0.13 g per packet.
		/// </summary>
		private float _tSurgeSlew = 8f;
		private float _tSurgeRelease = 16f;
		private float _tBrakeSurge = 2f;
		private float _tGlideMs = 120f;
		/// <summary>
		/// Left at zero, road grain is off until the tuning file sets it.
		/// </summary>
		private float _tRoadGrain;
		/// <summary>
		/// Starts at zero, so the first call to ReadTuning loads the file immediately.
		/// </summary>
		private long _lastTuneTicks;
		private string _tunePath;

		public string PROCESS_NAME => "Flatout";
		public int STEAM_ID => 3844750;
		public string AUTHOR => "EVROVO Studios";
		public bool PATCH_AVAILABLE => true;
		public string Description => "<h3>FlatOut 4: Total Insanity VR</h3>" +
		                             "<p>The game ships telemetry enabled out of the box (Data\\flatout_telemetry.cfg, UDP 127.0.0.1:20777, 60 Hz JSON). No game modification is needed. \"Patch\" only verifies/enables that config file.</p>" +
		                             "<p>Input layout matches the Dirt Rally 2 plugin, so rally-style profiles carry over.</p>";

		public Stream Logo => GetStream("logo.png");
		public Stream SmallLogo => GetStream("recent.png");
		public Stream Background => GetStream("wide.png");

		public List<Profile_Component> DefaultProfile()
		{
			// The profile and the LED defaults are both parsed from the same embedded JSON.
			return dispatcher.JsonToComponents(ReadText("defProfile.json"));
		}

		public YawGLAPI.LedEffect DefaultLED()
		{
			return dispatcher.JsonToLED(ReadText("defProfile.json"));
		}

		public string[] GetInputData()
		{
			return new string[]
			{
				"Speed", "RPM", "Steer", "Force_long", "Force_lat",
				"Pitch", "Roll", "Yaw",
				"suspen_pos_bl", "suspen_pos_br", "suspen_pos_fl", "suspen_pos_fr",
				"suspen_vel_bl", "suspen_vel_br", "suspen_vel_fl", "suspen_vel_fr",
				"VelocityX", "VelocityY", "VelocityZ"
			};
		}

		public void SetReferences(IProfileManager controller, IMainFormDispatcher dispatcher)
		{
			this.controller = controller;
			this.dispatcher = dispatcher;
			gameLink = new GameLinkYaw(controller);
			// A NaN input with the tight flag wraps any previous yaw into [-180, 180) without
			// recording a new input.
			gameLink.KeepInRange(float.NaN, true);
		}

		/// <summary>
		/// Does nothing if SetReferences has not created the helper yet.
		/// </summary>
		void KeepYawInRange(float input) => gameLink?.KeepInRange(input);

		public void Init()
		{
			gameLink?.KeepInRange(float.NaN, true);
			udpClient = new UdpClient(dispatcher.GetConfigObject<Config>().Port);
			// Receive throws a SocketException every 2 s without data, so the loop rechecks the
			// running flag.
			udpClient.Client.ReceiveTimeout = 2000;
			running = true;
			// Background thread, so it does not keep the process alive on shutdown.
			readThread = new Thread(ReadFunction) { IsBackground = true };
			readThread.Start();
		}

		public void Exit()
		{
			running = false;
			// Closing unblocks a pending Receive; the loop then ends because running is already
			// false.
			try { udpClient?.Close(); } catch { }
			udpClient = null;
			gameLink?.KeepInRange(float.NaN, true);
		}

		static float F(JsonElement e, string name)
		{
			// A missing or non-numeric field reads as 0, so absent status flags make a packet
			// count as not live.
			return e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number
				? (float)p.GetDouble() : 0f;
		}

		void ReadTuning()
		{
			try
			{
				if (_tunePath == null)
					_tunePath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location) ?? ".", "flatout-gamelink-tuning.cfg");

				// reload at most once per second
				long now = DateTime.UtcNow.Ticks;
				// Packets arrive about 60 times a second, but the file is read at most once per
				// second.
				if (now - _lastTuneTicks < TimeSpan.TicksPerSecond) return;
				_lastTuneTicks = now;
				if (!File.Exists(_tunePath)) return;

				foreach (string rawLine in File.ReadAllLines(_tunePath))
				{
					string line = rawLine.Trim();
					if (line.Length == 0 || line[0] == '#') continue;

					// Splitting on spaces, tabs and '=' accepts both "surge_ms = 40" and "surge_ms
					// 40"; unknown keys and unparsable values leave the previous setting
					// unchanged.
					string[] parts = line.Split(new[] { ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length < 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
						continue;

					switch (parts[0])
					{
						case "surge_ms": _tSurgeMs = value; break;
						case "surge_slew": _tSurgeSlew = value; break;
						case "surge_release": _tSurgeRelease = value; break;
						case "brake_surge": _tBrakeSurge = value; break;
						case "glide_ms": _tGlideMs = value; break;
						case "road_grain": _tRoadGrain = value; break;
					}
				}
			}
			catch { }
		}

		void ReadFunction()
		{
			while (running)
			{
				try
				{
					byte[] data = udpClient.Receive(ref remoteIP);
					using JsonDocument doc = JsonDocument.Parse(data);
					JsonElement root = doc.RootElement;
					ReadTuning();

					// All three flags must be set; otherwise the outputs become zero and the
					// filters are reset below.
					bool live = F(root, "OutputActive") > 0.5f &&
					            F(root, "Paused") < 0.5f &&
					            F(root, "FrameValid") > 0.5f;

					float surge = 0f;
					float sway = 0f;
					if (live)
					{
						// The clamp keeps a zero or missing DeltaTime from dividing by zero, and a
						// long hitch from producing a huge step.
						float dt = Math.Clamp(F(root, "DeltaTime"), 0.001f, 0.1f);
						float speed = F(root, "SpeedMps");

						// longitudinal g from the speed change, boosted while braking
						float accelG = _havePrev ? (speed - _prevSpeed) / dt / 9.81f : 0f;
						// For example, speed rising from 20 to 20.5 at dt 1/60 gives 0.5·60/9.81 ≈
						// 3.06, which the clamp below cuts to 3.
						_prevSpeed = speed;
						_havePrev = true;
						// Deceleration is scaled while the brake is past 0.2, and this happens
						// before the ±3 clamp.
						if (accelG < 0f && F(root, "Brake") > 0.2f)
							accelG *= _tBrakeSurge;
						accelG = Math.Clamp(accelG, -3f, 3f);

						// First-order low-pass: with 30 ms and dt 1/60, alpha ≈ 0.0167/0.0467 ≈
						// 0.36 of the gap each packet.
						float surgeAlpha = dt / (_tSurgeMs / 1000f + dt);
						_surgeG += (accelG - _surgeG) * surgeAlpha;
						// The slew rate applies while the magnitude grows and the release rate
						// while it shrinks.
						float maxStep = (Math.Abs(_surgeG) > Math.Abs(_surgeOut) ? _tSurgeSlew : _tSurgeRelease) * dt;
						_surgeOut += Math.Clamp(_surgeG - _surgeOut, -maxStep, maxStep);

						float grain = 0f;
						// Grain fades in with speed above 2 m/s, reaches full size at 25 m/s, and
						// mixes 11 Hz and 23 Hz sines of race time.
						if (_tRoadGrain != 0f && Math.Abs(speed) > 2f)
						{
							float t = F(root, "RaceTimeMS") / 1000f;
							grain = _tRoadGrain * Math.Min(Math.Abs(speed) / 25f, 1f) *
							        (0.6f * (float)Math.Sin(t * 2f * Math.PI * 11d) + 0.4f * (float)Math.Sin(t * 2f * Math.PI * 23d));
						}
						surge = Math.Clamp(_surgeOut + grain, -3f, 3f);

						// lateral g from speed and yaw rate
						float swayTarget = speed * F(root, "YawSpeed") / 9.81f;
						// The target is speed times yaw rate over 9.81; speed 20 and YawSpeed 0.5
						// give about 1.02, and a 120 ms glide moves alpha ≈ 0.12 of the gap per
						// packet.
						float glideAlpha = dt / (_tGlideMs / 1000f + dt);
						_swayG += (swayTarget - _swayG) * glideAlpha;
						sway = _swayG;
					}
					else
					{
						// Clearing all filter state means resuming after a pause starts from zero.
						_havePrev = false;
						_surgeG = 0f;
						_swayG = 0f;
						_surgeOut = 0f;
					}

					// Indices 0 to 18 follow the names in GetInputData one for one.
					controller.SetInput(0, live ? F(root, "SpeedMps") : 0f);
					controller.SetInput(1, live ? F(root, "RPM") / 30f : 0f);
					controller.SetInput(2, live ? F(root, "Steering") : 0f);
					controller.SetInput(3, surge);
					controller.SetInput(4, sway);
					controller.SetInput(5, live ? F(root, "PitchDegrees") : 0f);
					controller.SetInput(6, live ? F(root, "RollDegrees") : 0f);
					float yaw = live ? F(root, "YawDegrees") : 0f;
					controller.SetInput(7, yaw);
					// The helper wraps the manager's previous yaw output into [-180, 180) once
					// both the desired output and this input have stayed unchanged for 100 ms, and
					// into [-150, 210) otherwise.
					KeepYawInRange(yaw);
					controller.SetInput(8, live ? F(root, "SuspensionTravelRL") : 0f);
					controller.SetInput(9, live ? F(root, "SuspensionTravelRR") : 0f);
					controller.SetInput(10, live ? F(root, "SuspensionTravelFL") : 0f);
					controller.SetInput(11, live ? F(root, "SuspensionTravelFR") : 0f);
					controller.SetInput(12, live ? F(root, "SuspensionVelocityRL") : 0f);
					controller.SetInput(13, live ? F(root, "SuspensionVelocityRR") : 0f);
					controller.SetInput(14, live ? F(root, "SuspensionVelocityFL") : 0f);
					controller.SetInput(15, live ? F(root, "SuspensionVelocityFR") : 0f);
					controller.SetInput(16, live ? F(root, "LocalVelocityX") : 0f);
					controller.SetInput(17, live ? F(root, "LocalVelocityY") : 0f);
					controller.SetInput(18, live ? F(root, "LocalVelocityZ") : 0f);
				}
				catch (SocketException)
				{
					// receive timeout while no telemetry -> keep listening
				}
				catch (ObjectDisposedException)
				{
					// The socket was closed by Exit, so the loop ends.
					break;
				}
				catch (Exception)
				{
					// ignore malformed packets
				}
			}
		}

		/// <summary>
		/// Looks for the game folder in three steps: the running process, then the launcher's
		/// install path under three names, then the default Steam folder. It then overwrites the
		/// config with fixed settings and the current port.
		/// </summary>
		public void PatchGame()
		{
			try
			{
				string installPath = null;
				// detect the running process first
				foreach (var proc in Process.GetProcessesByName(PROCESS_NAME))
				{
					// MainModule can throw for a process that cannot be inspected, so the next
					// match is tried.
					try { installPath = Path.GetDirectoryName(proc.MainModule.FileName); break; } catch { }
				}
				if (string.IsNullOrEmpty(installPath)) // fallback: launcher install path by display names
				{
					foreach (var name in new[] { "Project Fox", "FlatOut4", "Flatout" })
					{
						try { installPath = dispatcher.GetInstallPath(name); } catch { }
						// Stops only at an existing folder; otherwise the last name's result is
						// checked again below.
						if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath)) break;
					}
				}
				if (string.IsNullOrEmpty(installPath) || !Directory.Exists(installPath))
					installPath = @"C:\Program Files (x86)\Steam\steamapps\common\Project Fox";

				if (!Directory.Exists(installPath))
				{
					dispatcher.DialogShow("Could not find the FlatOut 4 VR install (steamapps/common/Project Fox).",
						DIALOG_TYPE.INFO);
					return;
				}

				string cfgPath = Path.Combine(installPath, "Data", "flatout_telemetry.cfg");
				string[] lines =
				{
					"enabled = true",
					"ip = 127.0.0.1",
					"port = " + dispatcher.GetConfigObject<Config>().Port,
					"rate = 60",
					"send_position = true",
					"send_orientation = true",
					"send_velocity = true",
					"send_acceleration = true",
					"send_engine_rpm = true",
					"send_gear = true",
					"send_suspension = true",
					"send_impact = true"
				};
				// Overwrites any existing file; a missing Data folder throws and is reported by
				// the catch.
				File.WriteAllLines(cfgPath, lines);
				dispatcher.ShowNotification(NotificationType.Good, cfgPath + " verified/enabled!");
			}
			catch (Exception ex)
			{
				dispatcher.DialogShow("Could not write flatout_telemetry.cfg: " + ex.Message, DIALOG_TYPE.INFO);
			}
		}

		public Dictionary<string, ParameterInfo[]> GetFeatures()
		{
			return null;
		}

		public Type GetConfigBody()
		{
			return typeof(Config);
		}

		Stream GetStream(string resourceName)
		{
			var assembly = GetType().Assembly;
			return assembly.GetManifestResourceStream(assembly.GetName().Name + ".Resources." + resourceName);
		}

		string ReadText(string resourceName)
		{
			using var s = GetStream(resourceName);
			using var reader = new StreamReader(s);
			return reader.ReadToEnd();
		}
	}
}
