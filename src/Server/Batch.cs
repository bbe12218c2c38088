using UnityEngine;

using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;

using System.Collections.Generic;

using CrossPromotion.SimpleJSON;

namespace CrossPromotion.Server
{
	public class Batch
	{
		public string api;
		public string args;
		
		private Dictionary<Request.Parameter, object> argDic;
		
		public Batch(string inApi, Dictionary<Request.Parameter, object> dic)
		{
			api = inApi;
			argDic = dic;
		}
		
		/// <summary>
		/// Produces {"args":{...},"api":api}. Keys are lowercased Request.Parameter names, values come
		/// from ToString, and null values are left out.
		/// </summary>
		public JSONClass EncodeToJSONClass()
		{
			JSONClass root = new JSONClass();
			JSONClass param = new JSONClass();
			foreach(Request.Parameter key in argDic.Keys)
			{
				if(argDic[key] != null)
					param.Add(key.ToString().ToLower(), argDic[key].ToString());
			}
			
			root.Add("args", param);
			root.Add("api", api);
			
			return root;
		}	
	}
}
