// Stand-in of the host (not GameLink): the profile manager a plugin feeds.
using System;
using YawGLAPI;

namespace GameLink
{
	/// <summary>
	/// Keeps the latest inputs. Has the fields a plugin's yaw link reflects on; the yaw input
	/// stands in for the yaw output, so a plugin's wrap of it can be seen.
	/// </summary>
	public class ProfileManager : IProfileManager
	{
		public float[] prevOutputArray = new float[3];
		public float[] prevDesiredOutputArray = new float[3];
		public float yawOffset;
		public bool resetyawFlag;
		public float[] outputArray = new float[3];

		public readonly float[] Inputs;
		public readonly int YawInput;

		/// <summary>Raised with the inputs when the last input of a packet is set.</summary>
		public event Action<float[]> PacketDone;

		public ProfileManager(string[] inputNames)
		{
			Inputs = new float[inputNames.Length];
			YawInput = Array.IndexOf(inputNames, "Yaw");
		}

		public void SetInput(int index, float value)
		{
			Inputs[index] = value;
			if (index == YawInput)
			{
				lock (outputArray)
				{
					prevDesiredOutputArray[0] = value;
					prevOutputArray[0] = value;
				}
			}
			if (index == Inputs.Length - 1)
				PacketDone?.Invoke(Inputs);
		}
	}

	/// <summary>The host's settings, found by a plugin's yaw link in the profile manager's namespace.</summary>
	public class Settings
	{
		public static Settings Instance { get; } = new Settings();
		public bool EnabledYawLimit { get; set; }
		public int MaxYawVelocity { get; set; } = 180;
	}
}
