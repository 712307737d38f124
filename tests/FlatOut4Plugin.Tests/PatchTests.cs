/*
 * Tests the plugin's game patch and the resources it carries. Each test uses a Rig: a patch needs
 * an install folder with a Data subfolder to write the telemetry config and report success, and
 * otherwise it ends in an info dialog.
 */
using System;
using System.IO;
using Xunit;

namespace FlatOut4Plugin.Tests
{
	public class PatchTests
	{
		[Fact]
		public void PatchWritesTelemetryConfigAndNotifies()
		{
			string dir = Directory.CreateTempSubdirectory().FullName;
			try
			{
				// The Data folder must exist first; the second test shows that without it the
				// config cannot be written.
				Directory.CreateDirectory(Path.Combine(dir, "Data"));
				using var rig = new Rig(dir);

				rig.Game.PatchGame();

				string cfg = Path.Combine(dir, "Data", "flatout_telemetry.cfg");
				Assert.Contains("port = " + rig.Port, File.ReadAllLines(cfg));
				Assert.Contains("notification Good: " + cfg, rig.Out.ToString());
			}
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void PatchShowsDialogWithoutFolderOrOnFailedWrite()
		{
			using (var rig = new Rig())
			{
				rig.Game.PatchGame();
				Assert.StartsWith("dialog INFO: Could not find", rig.Out.ToString());
			}

			string dir = Directory.CreateTempSubdirectory().FullName;
			try
			{
				using var rig = new Rig(dir);
				rig.Game.PatchGame();
				// Here the folder exists but has no Data subfolder, so the write fails.
				Assert.StartsWith("dialog INFO: Could not write flatout_telemetry.cfg", rig.Out.ToString());
			}
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void DefaultProfileLedAndArtComeFromResources()
		{
			using var rig = new Rig();

			var profile = rig.Game.DefaultProfile();
			Assert.Equal(5, profile.Count);
			Assert.Equal(7, profile[0].Input);
			Assert.Equal(3, rig.Game.DefaultLED().Colors.Length);
			foreach (var art in new[] { rig.Game.Logo, rig.Game.SmallLogo, rig.Game.Background })
			{
				var head = new byte[4];
				// ReadExactly throws if a stream holds fewer than four bytes, and each stream must
				// start with the PNG signature.
				art.ReadExactly(head);
				Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, head);
			}
		}
	}
}
