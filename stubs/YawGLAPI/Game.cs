// Stand-in for GameLink's YawGLAPI: only what the FlatOut 4 plugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace YawGLAPI
{
	/// <summary>A game plugin, exported with [Export(typeof(Game))] and loaded by the host through MEF.</summary>
	public interface Game
	{
		string PROCESS_NAME { get; }
		int STEAM_ID { get; }
		string AUTHOR { get; }
		bool PATCH_AVAILABLE { get; }
		string Description { get; }
		Stream Logo { get; }
		Stream SmallLogo { get; }
		Stream Background { get; }

		List<Profile_Component> DefaultProfile();
		LedEffect DefaultLED();
		/// <summary>Input names; the index of a name is the index given to IProfileManager.SetInput.</summary>
		string[] GetInputData();
		void SetReferences(IProfileManager controller, IMainFormDispatcher dispatcher);
		void Init();
		void Exit();
		void PatchGame();
		Dictionary<string, ParameterInfo[]> GetFeatures();
		/// <summary>Type of the config object the host hands back through GetConfigObject.</summary>
		Type GetConfigBody();
	}
}
