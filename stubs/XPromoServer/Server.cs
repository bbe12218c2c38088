// Plain stand-in for the cross-promotion (game) server: answers the API from data.json and keeps user promotions in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace XPromoServer
{
	public class Server : IDisposable
	{
		static readonly string[] Tables = { "app", "xpromo", "app_frequency", "banner", "ui_text", "xpromo_order", "special_offer" };
		static readonly string[] UserPromoApis = { "requestAllUserPromos", "requestUserPromos", "requestCompleteUserPromos",
			"requestCancelUserPromos", "requestUpdateUserPromoVals", "requestUpdateUserPromoTypes" };
		static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

		readonly HttpListener listener = new HttpListener();
		readonly JsonObject data;
		readonly string imgDir;
		readonly Dictionary<string, Dictionary<string, JsonObject>> promos = new Dictionary<string, Dictionary<string, JsonObject>>();
		int lastId;

		public int Port { get; }

		Server(int port, string dataFile)
		{
			Port = port;
			data = JsonNode.Parse(File.ReadAllText(dataFile).Replace("{host}", $"http://localhost:{port}")).AsObject();
			imgDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "img");
			listener.Prefixes.Add($"http://localhost:{port}/");
			listener.Start();
			Task.Run(Loop);
		}

		public static Server Start(int port, string dataFile)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			return new Server(port, dataFile);
		}

		public void Dispose()
		{
			listener.Close();
		}

		async Task Loop()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = await listener.GetContextAsync(); }
				catch (Exception) { return; }
				_ = Task.Run(() => Handle(ctx));
			}
		}

		void Handle(HttpListenerContext ctx)
		{
			HttpListenerResponse res = ctx.Response;
			try
			{
				if (ctx.Request.HttpMethod == "GET")
					ServeImage(ctx.Request.Url.AbsolutePath, res);
				else
					ServeApi(new StreamReader(ctx.Request.InputStream).ReadToEnd(), res);
			}
			finally
			{
				res.Close();
			}
		}

		void ServeImage(string path, HttpListenerResponse res)
		{
			Console.WriteLine($"GET {path}");
			string file = Path.Combine(imgDir, Path.GetFileName(path));
			if (!path.StartsWith("/img/") || !File.Exists(file))
			{
				res.StatusCode = 404;
				return;
			}
			res.ContentType = "image/png";
			Write(res, File.ReadAllBytes(file));
		}

		void ServeApi(string body, HttpListenerResponse res)
		{
			JsonObject req = null;
			try { req = JsonNode.Parse(body) as JsonObject; }
			catch (JsonException) { }
			string api = req?["api"]?.ToString() ?? "";
			JsonObject args = req?["args"] as JsonObject ?? new JsonObject();
			string Arg(string name) => args[name]?.ToString() ?? "";

			Console.WriteLine($"{api} {Arg("platform_id")}");
			JsonObject answer;
			lock (promos)
				answer = Answer(api, Arg);
			res.ContentType = "application/json";
			Write(res, Encoding.UTF8.GetBytes(answer.ToJsonString(Plain)));
		}

		static void Write(HttpListenerResponse res, byte[] bytes)
		{
			res.ContentLength64 = bytes.Length;
			res.OutputStream.Write(bytes);
		}

		JsonObject Answer(string api, Func<string, string> arg)
		{
			if (api == "")
				return Error("400", "no api in the request", "", api);
			if (api == "requestStatics")
				return Ok(Statics(arg("static_versions")));
			if (!UserPromoApis.Contains(api))
				return Error("404", "unknown api", api, api);
			string platformId = arg("platform_id");
			if (platformId == "")
				return Error("400", "no platform_id", "", api);
			if (!promos.TryGetValue(platformId, out Dictionary<string, JsonObject> mine))
				promos[platformId] = mine = new Dictionary<string, JsonObject>();

			if (api == "requestUserPromos")
			{
				string[] xpromoIds = Split(arg("xpromo_ids")), types = Split(arg("types"));
				JsonNode[] rows = xpromoIds.Select(id => data["xpromo"].AsArray().FirstOrDefault(row => row["id"].ToString() == id)).ToArray();
				int unknown = Array.IndexOf(rows, null);
				if (unknown >= 0)
					return Error("404", "unknown xpromo id", xpromoIds[unknown], api);
				DateTime now = Now();
				for (int i = 0; i < rows.Length; i++)
				{
					int expireDay = (int)rows[i]["expire_day"];
					string id = (++lastId).ToString();
					mine[id] = new JsonObject
					{
						["id"] = id, ["platform_id"] = platformId, ["promo_id"] = (int)rows[i]["id"], ["val"] = "0",
						["type"] = int.Parse(types[i]), ["status"] = 1, ["dest_app_result"] = "",
						["expired"] = expireDay > 0 ? Stamp(now.AddDays(expireDay)) : "", ["created"] = Stamp(now), ["modified"] = Stamp(now)
					};
				}
			}
			else if (api != "requestAllUserPromos")
			{
				string[] ids = Split(arg("user_promo_ids"));
				string[] values = Split(arg(api == "requestUpdateUserPromoVals" ? "vals" : "types"));
				for (int i = 0; i < ids.Length; i++)
				{
					if (!mine.TryGetValue(ids[i], out JsonObject promo))
						continue;
					if (api == "requestCompleteUserPromos")
						promo["status"] = 2;
					else if (api == "requestCancelUserPromos")
						promo["status"] = 3;
					else if (api == "requestUpdateUserPromoVals")
						promo["val"] = values[i];
					else
						promo["type"] = int.Parse(values[i]);
					promo["modified"] = Stamp(Now());
				}
			}

			JsonObject set = new JsonObject();
			foreach (KeyValuePair<string, JsonObject> pair in mine)
				set[pair.Key] = pair.Value.DeepClone();
			return Ok(new JsonObject { ["xpromo_set"] = new JsonObject { ["user_promo_set"] = set } });
		}

		JsonObject Statics(string sentVersions)
		{
			Dictionary<string, string> sent = new Dictionary<string, string>();
			foreach (string pair in Split(sentVersions))
			{
				string[] parts = pair.Split(':', 2);
				sent[parts[0]] = parts.Length > 1 ? parts[1] : "";
			}
			JsonObject result = new JsonObject();
			JsonObject versions = new JsonObject();
			foreach (string table in Tables)
			{
				string version = data["versions"][table].ToString();
				if (sent.TryGetValue(table, out string had) && had == version)
					continue;
				result[table] = data[table].DeepClone();
				versions[table] = version;
			}
			if (versions.Count > 0)
				result["static_versions"] = versions;
			return result;
		}

		static JsonObject Ok(JsonObject answerData)
		{
			return new JsonObject { ["_stm"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["data"] = answerData };
		}

		static JsonObject Error(string code, string msg, string errorData, string api)
		{
			return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["msg"] = msg, ["data"] = errorData, ["api"] = api } };
		}

		static string[] Split(string list)
		{
			return list == "" ? new string[0] : list.Split(',');
		}

		// The server's clock is UTC+8.
		static DateTime Now()
		{
			return DateTime.UtcNow.AddHours(8);
		}

		static string Stamp(DateTime time)
		{
			return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
