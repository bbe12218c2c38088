/*
 * Plain records for the cross-promotion setup: apps, display frequency, banners, error messages,
 * special offers, UI text, promotions and their order. Only SpecialOffer and Xpromo carry logic.
 * It is a date-window and version check that decides whether an entry may be shown on the running
 * platform.
 */
using System;
using UnityEngine;

namespace CrossPromotion.Static
{
	public class App
	{
		public int id;
		public string name;
		public string default_msg;
		public string req_url;
		public string google_url;
		public string apple_url;
		public string onestore_url;
		public string exec_url;
		public string packageId;
		public string onestore_packageId;
		public string cash_img_url;
		public string heart_img_url;
		public int special_offer_enabled;
		public int enabled;
	}
	
	public class AppFrequency
	{
		public int id;
		public int app_id;
		public int target_app_id;
		public int value;
		public string version;
		public int version_compare;
		public string banner_1;
		public string banner_2;
	}
	
	public class Banner
	{
		public int id;
		public int promo_id;
		public int position;
		public string url;
		public int sp_offer_id;
	}
	
	public class ErrorMsgs
	{
		public enum Type
		{
			NONE = 0,
			PASS = 1,
			SHOWPOPUP_RETRY = 2,
			SHOWPOPUP_CONFIRM = 3,
			GOTO_TITLE = 4,
			EXIT_GAME = 5,
			MIN_CLIENT_UPDATE = 6,
			BLACK_LIST_USER = 7
		}
		public int code;
		public string msg;
		/// <summary>
		/// Stored as an int rather than as the Type enum, so a cast is needed to compare it with
		/// Type values.
		/// </summary>
		public int type;
	}
	
	public class SpecialOffer
	{
		public int id;
		public int src_app_id;
		public int dest_app_id;
		public int related_xpromo_id;
		public int condition_type;
		public int condition_value;
		public int type;
		public string reward_item_ids;
		public string reward_key;
		public string started;
		public string ended;
		public int timer;
		public string speech_bubble;
		public int badge_label;



		public string banner_url;
		public string reward_icon;
		public string app_icon;
		public string banner_text;
		public string link_url;
		public string google_c_ver;
		public int google_chk;
		public string ios_c_ver;
		public int ios_chk;
		
		/// <summary>
		/// On iPhone this returns false without reading any field. On other platforms it needs now
		/// to fall within started to ended, with both ends included. It also needs the Google
		/// version check result to equal google_chk. Example: now equal to ended still passes the
		/// date test.
		/// </summary>
		public bool IsAvailable(DateTime now)
		{
			DateTime st , ed;
			int chk = 0;
			string cVer = "0.0.0"; 
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return false;
			}
			else
			{
				chk = google_chk;
				cVer = google_c_ver;
			}
			
			// DateTime.Parse throws on a null or unparsable string, so both dates must be set
			// before this is called.
			st = DateTime.Parse(started);
			ed = DateTime.Parse(ended);
			
			if (now < st || ed < now){
				return false;
			}
			
			// The offer is shown only if CompareVersion on the platform's version string returns
			// exactly the stored check value.
			return CrossPromotion.Manager.CompareVersion(cVer) == chk;
		}
	}
	
	public class UiText
	{
		public string id;
		public string text;
	}
	
	public class Xpromo
	{
		public int id;
		public string name;
		public string desc;
		public int src_app_id;
		public int dest_app_id;
		public string src_description_2;
		public string dest_description_2;
		public int expire_time;
		public int expire_day;
		public string reward_key;
		public string reward_value;
		public string rqre_key;
		public int rqre_value;
		public int enabled;
		public string reward_icon;
		public string banner_url;
		public string banner_text;
		public string banner_btn;
		public string started;
		public string ended;
		public string google_c_ver;
		public int google_chk;
		public string ios_c_ver;
		public int ios_chk;
		
		/// <summary>
		/// Same rule as SpecialOffer.IsAvailable: false on iPhone, otherwise the inclusive date
		/// window and the Google version check.
		/// </summary>
		public bool IsAvailable(DateTime now)
		{
			DateTime st , ed;
			int chk = 0;
			string cVer = "0.0.0"; 
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				return false;
			}
			else
			{
				chk = google_chk;
				cVer = google_c_ver;
			}
			
			st = DateTime.Parse(started);
			ed = DateTime.Parse(ended);
			
			if (now < st || ed < now)
				return false;
			
			return CrossPromotion.Manager.CompareVersion(cVer) == chk;
		}
		
		/// <summary>
		/// Differs from IsAvailable only on iPhone, where it checks ios_c_ver against ios_chk
		/// instead of returning false.
		/// </summary>
		public bool IsAvailableWithIOS(DateTime now)
		{
			DateTime st , ed;
			int chk = 0;
			string cVer = "0.0.0"; 
			if(Application.platform == RuntimePlatform.IPhonePlayer)
			{
				chk = ios_chk;
				cVer = ios_c_ver;
			}
			else
			{
				chk = google_chk;
				cVer = google_c_ver;
			}
			
			st = DateTime.Parse(started);
			ed = DateTime.Parse(ended);
			
			// Both ends of the window count as available.
			if (now < st || ed < now)
				return false;
			
			return CrossPromotion.Manager.CompareVersion(cVer) == chk;
		}
	}
	
	public class XpromoOrder
	{
		public int src_app_id;
		public int dest_app_id;
		public string xpromo_id_order;
		public int order;
	}
}
