using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using CrossPromotion.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossPromotion.Tests
{
	/// <summary>One server stand-in for every test, and an app started afresh as a game starts it.</summary>
	public static class TestGame
	{
		public static readonly XPromoServer.Server Server = XPromoServer.Server.Start(0, System.IO.Path.Combine(AppContext.BaseDirectory, "data.json"));
		public static readonly List<int[]> Completed = new List<int[]>();
		public static readonly List<bool> Sessions = new List<bool>();
		public static readonly List<Request.RequestData> Errors = new List<Request.RequestData>();
		public static bool? InitResult;
		public static bool CheckErrorAnswer = true;

		public static string Url { get { return "http://localhost:" + Server.Port + "/"; } }

		public static string NewPlayer()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>A new process of app appId (on Android from One Store): no Manager yet, the phone's state reset, PlayerPrefs kept only with keepPrefs.</summary>
		public static void StartApp(int appId, string platformId, bool keepPrefs = false, string url = null, RuntimePlatform platform = RuntimePlatform.WindowsEditor)
		{
			GameObject oldRequest = GameObject.Find("XPromoServerRequestManager");
			if (oldRequest != null)
				UnityEngine.Object.Destroy(oldRequest);
			typeof(Manager).GetField("singleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			if (!keepPrefs)
				PlayerPrefs.DeleteAll();
			Application.platform = platform;
			Screen.width = 1280;
			Screen.height = 720;
			Host.InstalledPackages.Clear();
			Host.Opened.Clear();
			Request.ServerUrls[DEPLOY.DEV] = url ?? Url;
			Completed.Clear();
			Sessions.Clear();
			Errors.Clear();
			InitResult = null;
			CheckErrorAnswer = true;
			Manager.Init(isSuccess => InitResult = isSuccess, DEPLOY.DEV, platformId, appId, "1.0.0", "test-device", ANDROID_MARKET.ONE_STORE, req =>
			{
				Errors.Add(req);
				return CheckErrorAnswer;
			});
			Manager.AddListener_ShowCompletePopup(ids => Completed.Add(ids));
			Manager.AddListener_SessionCallback(isExist => Sessions.Add(isExist));
			Example.Game.RunFrames();
		}

		/// <summary>Makes a request through Manager and runs frames until it is answered; gives the callback's result.</summary>
		public static bool? Call(Action<Request.Callback> call)
		{
			bool? result = null;
			call(isSuccess => result = isSuccess);
			Example.Game.RunFrames();
			return result;
		}
	}
}
