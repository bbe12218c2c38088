// Plain stand-in for the phone's Android bridge: an activity, its package manager and launch intents, driven by Host.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject
	{
		readonly string kind, package;

		internal AndroidJavaObject(string kind, string package = null)
		{
			this.kind = kind;
			this.package = package;
		}

		public void Call(string methodName, params object[] args) { Call<object>(methodName, args); }

		public T Call<T>(string methodName, params object[] args)
		{
			if (kind == "activity" && methodName == "getPackageManager")
				return (T)(object)new AndroidJavaObject("packageManager");
			if (kind == "packageManager" && methodName == "getLaunchIntentForPackage")
				return (T)(object)(Host.InstalledPackages.Contains((string)args[0]) ? new AndroidJavaObject("intent", (string)args[0]) : null);
			// Launches nothing in this stub; it only prints the package and adds it to
			// Host.Opened, where Android starts the app.
			if (kind == "activity" && methodName == "startActivity")
			{
				string p = ((AndroidJavaObject)args[0]).package;
				Console.WriteLine("startActivity: " + p);
				Host.Opened.Add(p);
				return default;
			}
			throw new Exception("AndroidJavaObject stand-in: no method " + methodName + " on " + kind);
		}

		public T GetStatic<T>(string fieldName)
		{
			if (kind == "com.unity3d.player.UnityPlayer" && fieldName == "currentActivity")
				return (T)(object)new AndroidJavaObject("activity");
			throw new Exception("AndroidJavaObject stand-in: no static field " + fieldName + " on " + kind);
		}
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) : base(className) { }
	}
}
