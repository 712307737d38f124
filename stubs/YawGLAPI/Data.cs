// Stand-in for GameLink's YawGLAPI: only what the FlatOut 4 plugin uses.
using System;

namespace YawGLAPI
{
	/// <summary>One line of a motion profile: an input mapped onto an output axis.</summary>
	public class Profile_Component
	{
		/// <summary>Index into the plugin's GetInputData.</summary>
		public int Input { get; set; }
		/// <summary>Output axis: 0 yaw, 1 pitch, 2 roll.</summary>
		public int Output { get; set; }
		public float Multiplier { get; set; } = 1f;
		public float Offset { get; set; }
		public bool Inverse { get; set; }
		/// <summary>Largest output in degrees, or -1 for none.</summary>
		public float Limit { get; set; } = -1f;
		public float Smoothing { get; set; }
	}

	/// <summary>An LED effect driven by one input.</summary>
	public class LedEffect
	{
		public int EffectID { get; set; }
		public int InputID { get; set; }
		public float Multiplier { get; set; } = 1f;
		public string[] Colors { get; set; }
	}

	/// <summary>Describes a config field to the host's settings form.</summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class InfoAttribute : Attribute
	{
		public string Description { get; set; }
	}
}
