/*
 * Checks how GameLinkYaw keeps the manager's yaw output and offset in range. Yaw is kept within
 * [-150, 210) while moving, and within [-180, 180) when forced, when a reset is pending or once
 * settled. Wrap sets the previous yaw output, runs KeepInRange and reads the result back.
 */
using System.Threading;
using GameLink;
using Xunit;

namespace FlatOut4Plugin.Tests
{
	public class YawTests
	{
		[Fact]
		public void PacketKeepsYawOutputAndOffsetInRange()
		{
			using var rig = new Rig();
			rig.Game.Init();
			rig.Manager.yawOffset = 30f;

			rig.Send(new { OutputActive = 1, Paused = 0, FrameValid = 1, YawDegrees = 400f });

			// 400 wraps by one turn to 40, and the offset moves by the same -360, from 30 to -330.
			Assert.Equal(40f, rig.Manager.prevOutputArray[0], 1e-3f);
			Assert.Equal(-330f, rig.Manager.yawOffset, 1e-3f);
		}

		[Fact]
		public void WindowIsShiftedWhileMovingAndTightWhenSettledResetOrForced()
		{
			var manager = new ProfileManager(new string[19]);
			var link = new GameLinkYaw(manager);
			float Wrap(float yaw, float input, bool tight = false)
			{
				manager.prevOutputArray[0] = yaw;
				link.KeepInRange(input, tight);
				return manager.prevOutputArray[0];
			}

			// moving: [-150..210)
			Assert.Equal(200f, Wrap(200f, 1f));
			Assert.Equal(-150f, Wrap(210f, 2f));
			Assert.Equal(200f, Wrap(-160f, 3f));
			// forced: [-180..180)
			Assert.Equal(-180f, Wrap(180f, float.NaN, true));
			// -540 is two turns below the window and comes back to -180.
			Assert.Equal(-180f, Wrap(-540f, float.NaN, true));
			// reset pending
			manager.resetyawFlag = true;
			Assert.Equal(-160f, Wrap(200f, 4f));
			manager.resetyawFlag = false;
			// settled: input and desired output held for 100 ms
			Assert.Equal(200f, Wrap(200f, 5f));
			Thread.Sleep(150);
			Assert.Equal(-160f, Wrap(200f, 5f));
		}

		[Fact]
		public void OffsetKeepsZeroAndWrapsMinus360AndShapeMismatchIsNoOp()
		{
			var manager = new ProfileManager(new string[19]);
			var link = new GameLinkYaw(manager);
			link.KeepInRange(float.NaN, true);
			Assert.Equal(0f, manager.yawOffset);
			manager.yawOffset = -360f;
			link.KeepInRange(float.NaN, true);
			Assert.Equal(0f, manager.yawOffset);

			// A manager of another type, or null, must be ignored without throwing.
			new GameLinkYaw(new object()).KeepInRange(1f, true);
			new GameLinkYaw(null).KeepInRange(1f, true);
		}
	}
}
