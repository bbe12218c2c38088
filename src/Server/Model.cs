/*
 * Turns a server reply into cached user promotion records. ParseServerResponse decodes the bytes
 * as UTF-8, parses the JSON and hands the root object to Parse. Parse merges the user_promo_set
 * entries into userPromoSet by key, then rebuilds userPromoSetByXPromoID from every cached record.
 * Records are only added or replaced and never removed, so the cache builds up across calls.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;

using CrossPromotion.SimpleJSON;

namespace CrossPromotion.Server
{
    public class UserPromo
    {
		public string id = null;
		public string platform_id = null;
		public int promo_id = 0;
		public string val = null;
		public int type = 0;
		public int status = 0;
		public string dest_app_result = null;
		public string expired = null;
		public string created = null;
		public string modified = null;

        public bool valueChanged = false;
    }

	public class Model
	{
		public Dictionary<string, UserPromo> userPromoSet = new Dictionary<string, UserPromo>();
		/// <summary>
		/// Rebuilt on each Parse. For each promo_id it keeps the record with the lowest status.
		/// </summary>
		public Dictionary<int, UserPromo> userPromoSetByXPromoID = new Dictionary<int, UserPromo>();

		public bool Parse(JSONClass inJSONClass)
		{
			if(inJSONClass == null)
			{
				// A null root counts as success and leaves both caches unchanged.
				return true;
			}
			
            JSONClass data = null;
            
#region user_promo_set
			if(inJSONClass.ContainsKey("user_promo_set"))
			{
				data = inJSONClass["user_promo_set"].AsObject;
				
				foreach (string key in data.Keys)
				{
                    // The cached record under a key is replaced whole, not updated in place.
                    UserPromo promo = new UserPromo();
                    Util.DecodeTo<UserPromo>(data[key].AsObject, ref promo);

                    if (userPromoSet.ContainsKey(key))
                        userPromoSet[key] = promo;
                    else
                        userPromoSet.Add(key, promo);
				}
			}
#endregion

			userPromoSetByXPromoID.Clear();
			foreach(UserPromo promo in userPromoSet.Values)
			{
				if(userPromoSetByXPromoID.ContainsKey(promo.promo_id))
				{
					// Example: two records with promo_id 5 and status 2 and 1 leave the status-1
					// record. On equal status the record already stored stays.
					if(userPromoSetByXPromoID[promo.promo_id].status > promo.status)
						userPromoSetByXPromoID[promo.promo_id] = promo;
				}
				else
				{
					userPromoSetByXPromoID.Add(promo.promo_id, promo);
				}
			}
			
			return true;
		}

		public bool ParseServerResponse(Request.API api,byte[] jsonByteString)
		{
			if (jsonByteString.Length == 0)
				return false;
	
			string json = null;
			try
			{
				json = Encoding.UTF8.GetString(jsonByteString);
			}
			catch
			{
				return false;
			}
			if (Util.IsNullOrEmpty(json))
				return false;
			return ParseServerResponse(api,json);
		}

		public bool ParseServerResponse(Request.API api , string jsonString)
		{
			if (Util.IsNullOrEmpty(jsonString))
				return false;
			
            // A root that is not a JSON object becomes null through the cast, which Parse reports
            // as success.
            if (!Parse(JSON.Parse(jsonString) as JSONClass))
                return false;
			
            return true;
		}
	}
}
