// Stand-in for GameLink's YawGLAPI: only what the FlatOut 4 plugin uses.
using System.Collections.Generic;

namespace YawGLAPI
{
	public enum DIALOG_TYPE
	{
		INFO
	}

	public enum NotificationType
	{
		Good
	}

	/// <summary>Receives the plugin's inputs.</summary>
	public interface IProfileManager
	{
		void SetInput(int index, float value);
	}

	/// <summary>The host's services for a plugin.</summary>
	public interface IMainFormDispatcher
	{
		List<Profile_Component> JsonToComponents(string json);
		LedEffect JsonToLED(string json);
		/// <summary>The plugin's config object, of the type its GetConfigBody names.</summary>
		T GetConfigObject<T>();
		/// <summary>Install folder of a game by its display name, or null.</summary>
		string GetInstallPath(string name);
		void DialogShow(string text, DIALOG_TYPE type);
		void ShowNotification(NotificationType type, string text);
	}
}
