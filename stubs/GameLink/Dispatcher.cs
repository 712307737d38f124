// Stand-in of the host (not GameLink): the services a plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using YawGLAPI;

namespace GameLink
{
	public class Dispatcher : IMainFormDispatcher
	{
		static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
		readonly string configJson;
		readonly string installPath;
		readonly TextWriter output;

		/// <param name="configJson">The plugin's config object as JSON, or null for its defaults.</param>
		/// <param name="installPath">What GetInstallPath answers for every name, or null.</param>
		public Dispatcher(string configJson, string installPath, TextWriter output)
		{
			this.configJson = configJson;
			this.installPath = installPath;
			this.output = output;
		}

		public T GetConfigObject<T>()
		{
			// CreateInstance runs the config's parameterless constructor, which holds its defaults.
			return configJson == null ? Activator.CreateInstance<T>() : JsonSerializer.Deserialize<T>(configJson, Json);
		}

		public List<Profile_Component> JsonToComponents(string json)
		{
			using var doc = JsonDocument.Parse(json);
			return doc.RootElement.GetProperty("Components").Deserialize<List<Profile_Component>>(Json);
		}

		public LedEffect JsonToLED(string json)
		{
			using var doc = JsonDocument.Parse(json);
			return doc.RootElement.GetProperty("LED").Deserialize<LedEffect>(Json);
		}

		public string GetInstallPath(string name) => installPath;

		public void DialogShow(string text, DIALOG_TYPE type) => output.WriteLine("dialog " + type + ": " + text);

		public void ShowNotification(NotificationType type, string text) => output.WriteLine("notification " + type + ": " + text);
	}
}
