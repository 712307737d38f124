using System;
using System.Reflection;
using System.Diagnostics;

namespace FlatOut4Plugin
{
	/// <summary>
	/// Link from a game plugin into YawGLAPI's yaw pipeline.
	///
	/// Keeps the profile manager's previous yaw output inside a 360-degree
	/// window and keeps the raw yaw offset inside (-360..0].
	///
	/// Reflection only over existing members; degrades to a no-op if the
	/// YawGLAPI ProfileManager shape changes. Needs YawGLAPI ProfileManager
	/// members (prevOutputArray, prevDesiredOutputArray, yawOffset,
	/// resetyawFlag, outputArray).
	/// </summary>
	internal sealed class GameLinkYaw
	{
		const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		readonly object profileManager;
		readonly FieldInfo totalField;
		readonly FieldInfo desiredField;
		readonly FieldInfo offsetField;
		readonly FieldInfo resetField;
		readonly FieldInfo gateField;
		readonly object stillLock = new object();
		readonly Stopwatch desiredChanged = Stopwatch.StartNew();
		readonly Stopwatch inputChanged = Stopwatch.StartNew();
		float lastDesired = float.NaN;
		float lastInput = float.NaN;

		public GameLinkYaw(object profileManager)
		{
			this.profileManager = profileManager;
			try
			{
				var t = profileManager?.GetType();
				if (t == null) return;
				totalField = t.GetField("prevOutputArray", Inst);
				desiredField = t.GetField("prevDesiredOutputArray", Inst);
				offsetField = t.GetField("yawOffset", Inst);
				resetField = t.GetField("resetyawFlag", Inst);
				gateField = t.GetField("outputArray", Inst);

				// yaw limit and max yaw velocity, read from the assembly's Settings
				var settingsT = t.Assembly.GetType(t.Namespace + ".Settings");
				settings = settingsT?.GetProperty("Instance",
					BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
				limitProp = settingsT?.GetProperty("EnabledYawLimit", Inst);
				capProp = settingsT?.GetProperty("MaxYawVelocity", Inst);
			}
			catch { /* no-op */ }
		}

		/// <summary>
		/// The properties after this are only valid when SettingsFound is true, because they use
		/// limitProp and capProp without null checks.
		/// </summary>
		public bool SettingsFound =>
			settings != null && limitProp?.PropertyType == typeof(bool)
			&& (capProp?.PropertyType == typeof(int) || capProp?.PropertyType == typeof(float));

		public bool TotalFound =>
			totalField?.FieldType == typeof(float[])
			&& desiredField?.FieldType == typeof(float[])
			&& offsetField?.FieldType == typeof(float)
			&& resetField?.FieldType == typeof(bool)
			&& gateField?.FieldType == typeof(float[]);

		readonly object settings;
		readonly PropertyInfo limitProp;
		readonly PropertyInfo capProp;

		public bool LimitOn => (bool)limitProp.GetValue(settings);

		/// <summary>The max-yaw-velocity setting of the profile manager's assembly.</summary>
		public float MaxYawVelocity => Convert.ToSingle(capProp.GetValue(settings));

		/// <summary>
		/// Wraps the previous yaw output into a 360-degree window. When tight,
		/// when desired output and input have been stable for 100 ms, or when a
		/// yaw reset is pending, the window is [-180..180), otherwise [-150..210).
		/// </summary>
		public void KeepInRange(float input = float.NaN, bool tight = false)
		{
			try
			{
				// Every field must exist with the expected type, otherwise the call does nothing
				// instead of throwing from the feed thread.
				if (!TotalFound) return;
				// Locking on the profile manager's outputArray is meant to serialize these writes
				// with its own use of that array.
				var gate = gateField.GetValue(profileManager);
				if (gate == null) return;
				lock (gate)
				{
					var total = (float[])totalField.GetValue(profileManager);
					var desired = (float[])desiredField.GetValue(profileManager);
					if (total == null || total.Length == 0 || desired == null || desired.Length == 0) return;

					bool settled;
					lock (stillLock)
					{
						// Stopwatches restart whenever the desired output or the input changes, so
						// "settled" means both held for 100 ms.
						if (desired[0] != lastDesired) { lastDesired = desired[0]; desiredChanged.Restart(); }
						// NaN input means "no new input", so resets and Exit calls do not restart
						// the input timer.
						if (!float.IsNaN(input) && input != lastInput) { lastInput = input; inputChanged.Restart(); }
						settled = desiredChanged.ElapsedMilliseconds >= 100
						       && inputChanged.ElapsedMilliseconds >= 100;
					}
					// The shifted window [-150..210) applies during motion, likely to avoid
					// flipping at ±180 while turning. When settled, reset or forced tight, it goes
					// back to [-180..180).
					var lower = tight || settled || (bool)resetField.GetValue(profileManager) ? -180f : -150f;
					var upper = lower + 360f;

					var yaw = total[0];
					if (float.IsFinite(yaw))
					{
						// Wraps by whole turns. yaw -400 with lower -180 becomes -400 +
						// 360·ceil(220/360) = -40. yaw 400 becomes 400 - 360·floor(580/360) = 40.
						if (yaw < lower) total[0] = yaw + 360f * (float)Math.Ceiling((lower - yaw) / 360f);
						else if (yaw >= upper) total[0] = yaw - 360f * (float)Math.Floor((yaw - lower) / 360f);
					}

					// keep the upstream yaw offset bounded within (-360..0]
					var offset = (float)offsetField.GetValue(profileManager);
					// Subtracts whole turns into (-360..0]. An offset of 30 becomes 30 - 360·1 =
					// -330, and -360 becomes -360 + 360 = 0.
					if (float.IsFinite(offset) && (offset > 0f || offset <= -360f))
						offsetField.SetValue(profileManager, offset - 360f * (float)Math.Ceiling(offset / 360f));
				}
			}
			catch { /* no-op */ }
		}
	}
}
