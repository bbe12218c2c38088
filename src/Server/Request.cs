/*
 * Sends each API call to the server as one JSON POST from a coroutine and hands the answer to
 * Manager. RequestAPI starts Co_Request, which builds the body from a Batch of the API name and
 * parameters, adds the device id, and counts the request as waiting until its reply arrives;
 * IsWaitingForServerResponse reads that count. An answer that parses to an object without an
 * "error" key goes to Manager.ParseServerResponse, whose result reaches the callback. Anything
 * else becomes an Error shown to Manager's CheckErrorListener. Initialize must run before the
 * first request, because Co_Request uses the manager and device id it stores.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using CrossPromotion.SimpleJSON;

namespace CrossPromotion.Server
{
	public class Request : MonoBehaviour
	{
		public delegate void Callback(bool isSuccess);

		public enum API
		{
			requestStatics,
			requestAllUserPromos,
			requestUserPromos,
			requestUpdateUserPromoTypes,
			requestCancelUserPromos,
			requestCompleteUserPromos,
			requestUpdateUserPromoVals,
		}

		public enum Parameter
		{
			static_versions,
			app_id,
			c_v,
			platform_id,
			xpromo_ids,
			app_ids,
			types,
			paths,
			user_promo_ids,
			vals,
		}

		/// <summary>What the CheckError listener is shown of a failed request.</summary>
		public class RequestData
		{
			public API api;
			public Dictionary<Parameter, object> parameters;
			public Error error;
		}

		/// <summary>The server address of each DEPLOY; the game may change them before Manager.Init.</summary>
		public static Dictionary<DEPLOY, string> ServerUrls = new Dictionary<DEPLOY, string>()
		{
			{ DEPLOY.DEV, "http://localhost:8080/" },
			{ DEPLOY.LIVE, "http://localhost:8080/" },
		};

		private Manager _manager;
		private string _deviceId;
		/// <summary>
		/// Goes up by one per request sent and down by one per reply, so several requests can be
		/// out at once and the count reaches zero only when all have answered.
		/// </summary>
		private int _waitingCount;

		public void Initialize(Manager manager, string deviceId)
		{
			_manager = manager;
			_deviceId = deviceId;
		}

		public bool IsWaitingForServerResponse()
		{
			return _waitingCount > 0;
		}

		public void RequestAPI(Callback callback, API api, Dictionary<Parameter, object> parameters)
		{
			StartCoroutine(Co_Request(callback, new RequestData() { api = api, parameters = parameters }));
		}

		private IEnumerator Co_Request(Callback callback, RequestData req)
		{
			JSONClass body = new Batch(req.api.ToString(), req.parameters).EncodeToJSONClass();
			body.Add("device_id", _deviceId);
			Dictionary<string, string> headers = new Dictionary<string, string>() { { "Content-Type", "application/json" } };

			_waitingCount++;
			// The address is looked up by Manager.Deploy at send time, so a change to ServerUrls
			// made later applies only to requests sent afterwards.
			WWW www = new WWW(ServerUrls[Manager.Deploy], Encoding.UTF8.GetBytes(body.ToString()), headers);
			yield return www;
			_waitingCount--;

			JSONClass answer = null;
			if (www.error == null)
			{
				try
				{
					// A FormatException from the parser leaves answer null; a text that parses to
					// an array or a bare word also leaves it null, because the as cast fails.
					answer = JSON.Parse(www.text) as JSONClass;
				}
				catch (System.FormatException)
				{
				}
			}

			if (answer != null && !answer.ContainsKey("error"))
			{
				bool isSuccess = _manager.ParseServerResponse(answer);
				if (callback != null)
					callback(isSuccess);
				yield break;
			}

			// msg starts as the transport error, or "no answer" when the transfer worked but gave
			// no object; when an answer exists, its error object is then decoded into the same
			// Error.
			req.error = new Error() { msg = www.error ?? "no answer", api = req.api.ToString() };
			if (answer != null)
				Util.DecodeTo<Error>(answer["error"].AsObject, ref req.error);

			Debug.LogError("[XPromo] " + req.api + " failed: " + req.error.code + " " + req.error.msg);
			// The listener always runs first; the request's own callback gets false only when the
			// listener returns true, so returning false leaves that callback uncalled.
			if (_manager.CheckErrorListener(req) && callback != null)
				callback(false);
		}
	}
}
