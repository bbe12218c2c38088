/*
 * Runs a cross-promotion feature through one static Manager instance: Init creates the instance
 * and a persistent Server.Request component, loads the locally remembered list of already-shown
 * completions, then requests static data and, if that succeeds, the user's promotion records
 * before reporting through OnInit. The static data in statics (apps, promotions, orders,
 * frequencies, banners, special offers, UI text) and the user records in model drive the getters,
 * the weighted banner choice and the special offer checks. Game events (install, stage clear,
 * stage play) move matching in-progress records into per-type buckets, which StartSession or
 * SendToServerCompleteXPromo submit as completions. Server requests carry comma-joined parallel
 * lists built in shared StringBuilders, and most static members dereference the instance without a
 * null check, so Init must run first.
 */
using System.Collections.Generic;
using System.Text;
using System;
using UnityEngine;
using UnityEngine.UI;
using CrossPromotion;
using CrossPromotion.SimpleJSON;
using CrossPromotion.Server;
using CrossPromotion.Static;
using System.Linq;

namespace CrossPromotion
{
	/// <summary>
	/// All state lives on the single instance kept in the static field; the public statics forward
	/// to it, so only one configuration is active at a time and a second Init reconfigures the same
	/// instance.
	/// </summary>
	public class Manager
	{
		#region Singleton
		private static Manager singleton;
		#endregion

		/// <summary>
		/// True only after Init has run and both the statics request and the following user-promo
		/// request reported success; false before Init or after either step failed.
		/// </summary>
		public static bool IsInitialized()
		{
			if (singleton == null)
				return false;

			return singleton.isInitDone;
		}

		#region Delegates
		/// <summary>
		/// Stored as CheckErrorListener; when the caller passes none, Init installs a default that
		/// accepts every request.
		/// </summary>
		public delegate bool CheckError(Server.Request.RequestData req);
		public delegate void InitCallback(bool isSuccess);
		public delegate void SessionCallback(bool isExistCompletePromo);
		public delegate void ShowCompletePopup(int[] successPromoIds);
		
		#endregion

		#region Callbacks
		/// <summary>
		/// Replaces any earlier listener rather than adding one, and does nothing before Init has
		/// created the instance; the callback receives the promo ids of newly seen completions from
		/// StartSession or SendToServerCompleteXPromo.
		/// </summary>
		public static void AddListener_ShowCompletePopup(ShowCompletePopup callback)
		{
			if (null == singleton)
				return;

			singleton.OnShowCompletePopup = callback;
		}

		/// <summary>
		/// Same single-listener replacement; the callback gets false when StartSession submitted
		/// completions, otherwise whether any completion not yet shown exists.
		/// </summary>
		public static void AddListener_SessionCallback(SessionCallback callback)
		{
			if (null == singleton)
				return;

			singleton.OnSessionCallback = callback;
		}
		#endregion

		/// <summary>
		/// Throws if read before Init, since the instance is not null-checked here.
		/// </summary>
		public static DEPLOY Deploy
		{
			get
			{
				return singleton._deploy;
			}
		}

		/// <summary>
		/// Set only when Init runs on Android; on other platforms it keeps its default value, so
		/// the market switches below use whichever case that default matches.
		/// </summary>
		public static ANDROID_MARKET Market
		{
			get
			{
				return singleton._market;
			}
		}

		private const string JOIN_DELEMITER = "x";
		private const char SEPARATOR_CHAR = 'x';
		private const bool XPROMO_BANNER_ENABLE = true;
		private const string URL_POSTFIX = ".json";

		#region Inner Vals
		/// <summary>
		/// One bucket per event type of user promos whose requirement was met in this app, keyed by
		/// user promo id; ApplyXPromoValue fills them, UpdateUserPromoSetByType swaps in fresh
		/// records and SendToServerCompleteXPromo reads them.
		/// </summary>
		public Dictionary<Type, Dictionary<string, UserPromo>> userPromoSetByType;
		public CheckError CheckErrorListener;

		private Server.Request _serverRequest;

		/// <summary>
		/// Called at the end of each Init chain with the overall result; it is invoked without a
		/// null check.
		/// </summary>
		public InitCallback OnInit;
		public ShowCompletePopup OnShowCompletePopup;
		public SessionCallback OnSessionCallback;
		#endregion

		#region UserPromoRequestType 0: install, 1: start, 2: return 3: special offer,  9: success, -1: cancel by user, in GUI
		/// <summary>
		/// Status codes as this class compares them: 1 is requested and in progress, 2 completed, 3
		/// cancelled; the banner selection ignores any other value.
		/// </summary>
		private const int USER_PROMO_REQUEST_SUCCESS_STATUS = 1;
		private const int USER_PROMO_COMPLETE_SUCCESS_STATUS = 2;
		private const int USER_PROMO_CANCEL_STATUS = 3;
		#endregion

		/// <summary>
		/// model holds the user's promotion records and statics the server-defined data; Init
		/// replaces both with fresh objects each time it runs.
		/// </summary>
		public Model model;
		public Statics statics;
		/// <summary>
		/// Returns the store URL for the configured Android market, or null when the app is unknown
		/// or the market has no case here.
		/// </summary>
		private static string GetMarketUrl(int inAppId)
		{
			if (!singleton.statics.app.ContainsKey(inAppId))
				return null;
			switch (Market) {
				case ANDROID_MARKET.GOOGLE:
				return singleton.statics.app[inAppId].google_url;
				case ANDROID_MARKET.ONE_STORE:
				return singleton.statics.app[inAppId].onestore_url;
				default:
					break;
			}
			return null;
		}

		/// <summary>
		/// With inIsAnotherMarket set, returns the package id of the other of the two markets, e.g.
		/// on GOOGLE it gives onestore_packageId; GoToApp uses this to try a copy installed from
		/// the other store.
		/// </summary>
		public static string GetPackageId(int inAppId, bool inIsAnotherMarket = false)
		{
			if (!singleton.statics.app.ContainsKey(inAppId))
				return null;
			switch (Market) {
				case ANDROID_MARKET.GOOGLE:
					return inIsAnotherMarket ? singleton.statics.app[inAppId].onestore_packageId : singleton.statics.app[inAppId].packageId;
				case ANDROID_MARKET.ONE_STORE:
					return inIsAnotherMarket ? singleton.statics.app[inAppId].packageId : singleton.statics.app[inAppId].onestore_packageId;
			}
			return null;
		}		
		
		private string _platformId;
		private int _appId;
		private string _clientVersion;
		private DEPLOY _deploy;
		private ANDROID_MARKET _market;
		private bool isInitDone;

		/// <summary>
		/// Prepares only the three event buckets and initial identity fields; Init overwrites
		/// _appId and _platformId.
		/// </summary>
		public Manager()
		{
			userPromoSetByType = new Dictionary<Type, Dictionary<string, UserPromo>>()
			{
				{ Type.INSTALL, new Dictionary<string, UserPromo>() },
				{ Type.STAGE_CLEAR, new Dictionary<string, UserPromo>() },
				{ Type.STAGE_PLAY, new Dictionary<string, UserPromo>() }
			};
			_platformId = null;
			_appId = 6;
			isInitDone = false;
		}

		#region
		/// <summary>
		/// Can be called again: the instance and its request component are reused, while model and
		/// statics are replaced and _currentStage resets to 0. The request component is initialized
		/// before any API call and the shown list is loaded before any completion check reads it;
		/// statics are requested with the locally saved versions, and OnGetStaticDone chains the
		/// user-promo request.
		/// </summary>
		public static void Init(InitCallback onInit, DEPLOY deploy, string platformId, int appId, 
			string clientVersion, string deviceId, ANDROID_MARKET aos_market, 
			CheckError check_error_listener = null)
		{
			// The fourth argument evaluates to 1000*60*60*24*7 = 604,800,000.
			UrlImageLoader.it.Init(null, null, null, 1000d * 60 * 60 * 24 * 7, 150, 350);

			if (singleton == null) singleton = new Manager();
			
			singleton.OnInit = onInit;
			singleton._deploy = deploy;
			singleton._appId = appId;
			singleton._platformId = platformId;

			if (UnityEngine.Application.platform == RuntimePlatform.Android)
				singleton._market = aos_market;
			
			singleton.model = new Model();
			singleton.statics = new Statics();
			singleton._clientVersion = clientVersion;
			
			singleton._currentStage = 0;
			
			// A caller-supplied error check is kept as given; otherwise a delegate returning true
			// for every request is installed, so CheckErrorListener is never null after Init.
			if (null != check_error_listener)
			{
				singleton.CheckErrorListener = check_error_listener;
			}
			else
			{
				singleton.CheckErrorListener = delegate(Server.Request.RequestData req ) {
					return true;
				};
			}

			// request manager
			if (null == singleton._serverRequest)
				singleton._serverRequest = new GameObject("XPromoServerRequestManager").AddComponent<Server.Request>();

			// Keeps the request object alive across scene loads, so later requests and pending
			// callbacks still have their component.
			GameObject.DontDestroyOnLoad(singleton._serverRequest);

			singleton._serverRequest.Initialize(singleton, deviceId);
			
			// load ShowedPromoList
			singleton.LoadShowedPromoList();

			// check statics version
			singleton.GetStatics(
				singleton.OnGetStaticDone,
				singleton.statics.GetLocalSavedVersions()
			);
		}

		/// <summary>
		/// On a failed statics request OnInit is called at once with false; on success the user
		/// promo records are fetched and OnInit reports that second result, which also becomes
		/// isInitDone.
		/// </summary>
		private void OnGetStaticDone(bool isSuccess)
		{
			if(false == isSuccess)
			{
				isInitDone = isSuccess;
				OnInit(isSuccess);
			}
			else
			{
				singleton.GetAllUserPromo(
					delegate(bool isDone)
					{
						isInitDone = isDone;
						OnInit(isDone);
					}
				);
			}
		}

		/// <summary>
		/// Sends the saved static_versions string together with the app id and client version; the
		/// supplied callback decides what follows.
		/// </summary>
		private void GetStatics(Server.Request.Callback inCallback, string static_versions)
		{
			_serverRequest.RequestAPI(
				inCallback,
				Request.API.requestStatics,
				new Dictionary<Server.Request.Parameter, object>()
				{
					{ Server.Request.Parameter.static_versions, static_versions }, 
					{ Server.Request.Parameter.app_id, singleton._appId },
					{ Server.Request.Parameter.c_v, singleton._clientVersion }
				}
			);
		}
		#endregion
		
		#region Getter

		private const int XPROMO_DONE = 1;
		private const int STAGE_CLEAR = 2;
		/// <summary>
		/// Maps destination app id to requirement key to the ids of promotions from this app that
		/// were available when built; GenerateXpromoBannerTargetDic builds it once and does not
		/// rebuild it, even after another Init.
		/// </summary>
		private Dictionary<int, Dictionary<string, List<int>>> _xpromoTargetDic;
		/// <summary>
		/// Last stage passed to SendStageClearEvent; StartSession replays it and stage-clear
		/// special offer conditions compare against it.
		/// </summary>
		private int _currentStage;
		/// <summary>
		/// Keeps only orders whose source is this app and sorts them by ascending order value;
		/// List.Sort is not stable, so entries with equal order may come back in any sequence.
		/// </summary>
		public static List<XpromoOrder> GetXpromoOrderList()
		{
			List <XpromoOrder> orders = new List<XpromoOrder>();
			
			for (int i = 0; i < singleton.statics.xpromo_order.Count; ++i)
			{
				if (singleton._appId != singleton.statics.xpromo_order[i].src_app_id)
					continue;
				
				orders.Add(singleton.statics.xpromo_order[i]);
			}
			
			orders.Sort(delegate (XpromoOrder x, XpromoOrder y) {
				if (x.order < y.order) return -1;
				else if (x.order == y.order) return 0;
				else return 1;
			});
			
			return orders;
		}

		/// <summary>
		/// Falls back to the key itself when no text exists, so a non-null key always yields a
		/// string and placeholder substitution still runs on it.
		/// </summary>
		public static string GetUIText(string key)
		{
			if (!singleton.statics.ui_text.ContainsKey(key))
				return key;

			return singleton.statics.ui_text[key].text;
		}

		/// <summary>
		/// Looks up by promotion id, not by user promo id; null when the user has no record for
		/// that promotion.
		/// </summary>
		public static UserPromo GetUserPromo(int promoId)
		{
			if (!singleton.model.userPromoSetByXPromoID.ContainsKey(promoId))
				return null;

			return singleton.model.userPromoSetByXPromoID[promoId];
		}

		/// <summary>
		/// Returns the first special offer tied to the promotion only when the user's record is
		/// typed SpOffer or Expired; unlike GetSpecialOfferStatic it ignores the offer's
		/// availability window.
		/// </summary>
		public static SpecialOffer GetUserSpecialOfferPromo(int promoId)
		{
			UserPromo user = GetUserPromo(promoId);
			if (user == null) return null;
			if (user.type != (int)RequestType.SpOffer && user.type != (int)RequestType.Expired) return null;
			for (int i = 0; i < singleton.statics.special_offer.Count; ++i)
			{
				if (singleton.statics.special_offer[i].related_xpromo_id == promoId)
					return singleton.statics.special_offer[i];
			}
			return null;
		}

        public static Xpromo GetXpromo(int promoId)
		{
			if (!singleton.statics.xpromo.ContainsKey(promoId))
				return null;
			return singleton.statics.xpromo[promoId];
		}

		public static App GetXpromoApp(int appId)
		{
			if (!singleton.statics.app.ContainsKey(appId))
				return null;
			
			return singleton.statics.app[appId];
		}

		/// <summary>
		/// Returns the first special offer tied to the promotion that is available at the current
		/// UTC time, regardless of the user's records.
		/// </summary>
		public static SpecialOffer GetSpecialOfferStatic(int promoId)
		{
			for (int i = 0; i < singleton.statics.special_offer.Count; ++i)
			{
				if (singleton.statics.special_offer[i].related_xpromo_id == promoId &&
				   singleton.statics.special_offer[i].IsAvailable(TimeManager.GetUtcNow()))
					return singleton.statics.special_offer[i];
			}
			return null;
		}

		/// <summary>
		/// Collects promotions for the exact source and destination pair that are available now; an
		/// empty array when none match.
		/// </summary>
		public static Xpromo[] FindXpromDataSameWith(int src_app_id, int dest_app_id)
		{
			List<Xpromo> list = new List<Xpromo>();

			DateTime curDate = TimeManager.GetUtcNow();
			
			foreach (Xpromo xpro in singleton.statics.xpromo.Values)
			{
				if (xpro.src_app_id != src_app_id)
					continue;

				if (xpro.dest_app_id != dest_app_id)
					continue;
				
				/* check date */
				if (!xpro.IsAvailable(curDate))
					continue;
				
				list.Add(xpro);
			}
			
			Xpromo[] array = list.ToArray();
			
			list.Clear();
			list = null;
			
			return array;
		}
		#endregion
		
		#region Api
		/// <summary>
		/// Returns silently before Init. User promo records are refreshed first and the
		/// continuation ignores the success flag; install and stage-clear events are then replayed
		/// with the stored stage, so requirements already met are moved into the buckets against
		/// the fresh records.
		/// </summary>
		public static void StartSession()
		{
			if (null == singleton)
				return;
			
			singleton.GetAllUserPromo(
				delegate(bool isSuccess)
				{
					SendInstallEvent();
					SendStageClearEvent(singleton._currentStage);
					
					// When completions were submitted, their popup comes from that request's
					// callback and the session reports false; otherwise completed records not yet
					// shown are reported here. CheckExistCompleteXPromotion marks what it returns
					// as shown, so each completion is announced once.
					if (SendToServerCompleteXPromo())
					{
						if (singleton.OnSessionCallback != null)
							singleton.OnSessionCallback(false);
					}
					else
					{
						UserPromo[] successes = singleton.CheckExistCompleteXPromotion();
						List<int> ids = new List<int>();
						for (int i = 0; i < successes.Length; ++i)
						{
							ids.Add(successes[i].promo_id);
						}

						if(null != singleton.OnSessionCallback)
							singleton.OnSessionCallback(ids.Count > 0);

						if(null != singleton.OnShowCompletePopup)
							singleton.OnShowCompletePopup(ids.ToArray());
						
						ids.Clear();
						ids = null;
					}
				});
		}
		public static void EndSession()
		{
			
		}
		/// <summary>
		/// Returns the first special offer, in statics order, that passes every check below, or
		/// null when special offers are disabled for this app or platform.
		/// </summary>
		public static SpecialOffer GetValidSpecialOffer()
		{
			if (!IsSpecialOfferEnabled())
				return null;

			DateTime curDate = TimeManager.GetUtcNow();
			
			for (int i = 0; i < singleton.statics.special_offer.Count; ++i)
			{
				SpecialOffer spOffer = singleton.statics.special_offer[i];
				if (spOffer.src_app_id != singleton._appId)
					continue;

				//check date
				if (!spOffer.IsAvailable(curDate))
					continue;

               // check xpromo
                if (spOffer.related_xpromo_id > 0 && !IsAvailableXPromotion(spOffer.related_xpromo_id))
					continue;

                // check condition
                if (XPROMO_DONE == spOffer.condition_type) // onePromotionSuccess
				{
					// For XPROMO_DONE the condition value is a promotion id, and the user's record
					// for that promotion must be completed (status 2).
					int condition = spOffer.condition_value;
					if (!singleton.model.userPromoSetByXPromoID.ContainsKey(condition))
						continue;
					if (singleton.model.userPromoSetByXPromoID[condition].status != USER_PROMO_COMPLETE_SUCCESS_STATUS)
						continue;
				}
				else if (STAGE_CLEAR == spOffer.condition_type) // stage Clear
				{
					// For STAGE_CLEAR the offer unlocks once the stored stage reaches
					// condition_value, e.g. a value of 20 needs _currentStage of at least 20;
					// other condition types add no requirement.
					if (singleton._currentStage < spOffer.condition_value)
						continue;
				}
                UserPromo user = GetUserPromo(spOffer.related_xpromo_id);
                // 999 is the value SendXPromoRewardConfirmDone writes when a reward is confirmed,
                // so offers whose related reward was already confirmed are skipped.
                if (user != null && Util.IntValue(user.val) == 999) continue;

                return spOffer;
			}
			return null;
		}

		/// <summary>
		/// Always false on iPhone; elsewhere requires this app's static entry with
		/// special_offer_enabled equal to 1.
		/// </summary>
		public static bool IsSpecialOfferEnabled()
		{
			if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
				return false;

			if (!singleton.statics.app.ContainsKey(singleton._appId))
				return false;

			return singleton.statics.app[singleton._appId].special_offer_enabled == 1;
		}

		/// <summary>
		/// Walks this app's orders: for each destination with a nonzero weight a SHOP banner is
		/// drawn, and if its promo id appears in the comma-separated xpromo_id_order the real
		/// promotion is listed, e.g. order "5,7" with a drawn banner for promo 7 adds promotion 7.
		/// Otherwise an id-0 entry from GetEmptyPromotion is listed, and all of those go after the
		/// real ones. Destinations equal to the special offer promotion's destination app are left
		/// out.
		/// </summary>
		public static Xpromo[] GetValidCrossPromotionInfoList(int spOfferXPromoId)
		{
			List<Xpromo> validXPromoList = new List<Xpromo>();
			
			List<XpromoOrder> orderList = GetXpromoOrderList();
			
			List<Xpromo> emptyXpromoList = new List<Xpromo>();
			Xpromo spOffer_Xpromo = GetXpromo(spOfferXPromoId);
			
			for(int i = 0; i < orderList.Count; ++i)
			{
				// GetFrequency returns 0 for destinations with no matching weight entry, and those
				// are skipped before any banner is drawn.
				if (GetFrequency(orderList[i].dest_app_id) == 0) continue;
				BannerInfo info = GetXPromotionBannerInfo(BannerInfo.Position.SHOP, orderList[i].dest_app_id);
				if (info != null)
				{
					bool found = false;
                    if (false == Util.IsNullOrEmpty(orderList[i].xpromo_id_order))
                    {
                        string[] ids = orderList[i].xpromo_id_order.Split(',');
                        for (int j = 0; j < ids.Length; j++)
                        {
                            if (info.promo_id == Util.IntValue(ids[j]))
                            {
                                // Skipping here leaves found false, and the same condition then
                                // blocks the id-0 entry, so that destination contributes nothing.
                                if (spOffer_Xpromo != null && info.app_id == spOffer_Xpromo.dest_app_id) continue;
                                validXPromoList.Add(GetXpromo(info.promo_id));
                                found = true;
                                break;
                            }
                        }
                    }
                    if (false == found)
                    {
                        if (spOffer_Xpromo == null || info.app_id != spOffer_Xpromo.dest_app_id)
                        {
                            Xpromo emptyXpromo = GetEmptyPromotion(info.app_id);
                            if (emptyXpromo != null)
                            {
                                emptyXpromoList.Add(emptyXpromo);
                            }
                            else
                            {
                                Debug.LogError("bannerInfo.app_id " + info.app_id);
                            }
                        }
                    }
				}
			}
			
			validXPromoList.AddRange(emptyXpromoList);
			return validXPromoList.ToArray(); 
		}

		/// <summary>
		/// Returns the weight of the first frequency entry for this app whose version rule matches
		/// and whose target is the given app, or 0 when none does.
		/// </summary>
		private static int GetFrequency(int targetAppId)
		{
            foreach (AppFrequency freq in singleton.statics.app_frequency.Values)
            {
                if (freq.app_id != singleton._appId)
					continue;
				// An entry applies only when CompareVersion of the client against the entry's
				// version equals the entry's version_compare value (-1, 0 or 1).
				if (CompareVersion(freq.version) != freq.version_compare)
					continue;
				
				if (freq.target_app_id == targetAppId)
					return freq.value;
			}
			
			return 0;
		}

		/// <summary>
		/// Chooses a destination app and a promotion for a banner slot. With targetAppId -1 the
		/// destination is drawn by weight among this app's eligible frequency entries; with a
		/// specific target, that target must itself have a nonzero eligible weight. It then takes
		/// the user's in-progress promotion for that destination or a random available one, and
		/// resolves an image URL; null means no destination qualified.
		/// </summary>
		public static BannerInfo GetXPromotionBannerInfo(BannerInfo.Position position, int targetAppId = -1)
		{
			int totalFrequency = 0;
			int dedicatedAppIdFrequency = 0;

            // First pass sums the weights of entries whose version rule matches and whose target
            // app has a store link for the running platform: apple_url on iPhone, the market URL
            // elsewhere.
            foreach (AppFrequency freq in singleton.statics.app_frequency.Values)
            {
                if (freq.app_id != singleton._appId)
					continue;
				if (CompareVersion(freq.version) != freq.version_compare)
					continue;
				
				App xpromoApp = GetXpromoApp(freq.target_app_id);
				if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer) {
					if (Util.IsNullOrEmpty(xpromoApp.apple_url))
						continue;
				}else{
					if (Util.IsNullOrEmpty(GetMarketUrl(xpromoApp.id)))
						continue;
				}
					
				totalFrequency += freq.value;
				if (freq.target_app_id == targetAppId)
					dedicatedAppIdFrequency = freq.value;
			}
			
			// A requested target without eligible weight yields null rather than falling back to
			// another app.
			if (targetAppId != -1 && dedicatedAppIdFrequency == 0)
			{
				return null;
			}

            // Cumulative draw: with weights 3 and 5 the total is 8, indices 0 to 2 pick the first
            // target and 3 to 7 the second. The second pass applies the same filters in the same
            // order so the running sum lines up with the total; when every weight is 0 the sum
            // stays 0, idx < 0 never holds and no target is picked.
            int idx = UnityEngine.Random.Range(0, totalFrequency);
			int frequency = 0;
			
			if (targetAppId == -1)
			{
                foreach (AppFrequency freq in singleton.statics.app_frequency.Values)
                {
                    if (freq.app_id != singleton._appId)
						continue;
					if (CompareVersion(freq.version) != freq.version_compare)
						continue;
					
					
					App xpromoApp = GetXpromoApp(freq.target_app_id);
					if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer) {
						if (Util.IsNullOrEmpty (xpromoApp.apple_url))
							continue;
					} else {
						if (Util.IsNullOrEmpty (GetMarketUrl (xpromoApp.id)))
							continue;
					}
						
					frequency += freq.value;
					if (idx < frequency)
					{
						targetAppId = freq.target_app_id;
						break;
					}
				}
			}
			
			// Still -1 only when the weighted pass chose nothing.
			if (targetAppId == -1) return null;
			
			if (!singleton.statics.app.ContainsKey(targetAppId))
				return null;
			
			BannerInfo bannerInfo = new BannerInfo();
			
			bannerInfo.position = position;
			bannerInfo.app_id = targetAppId;
			bannerInfo.app_name = singleton.statics.app[targetAppId].name;
			
			// Without loaded user records the banner carries only the slot, app id and name;
			// promo_id and banner_img_url keep their defaults.
			if (singleton.model == null || singleton.model.userPromoSet == null)
			{
				return bannerInfo;
			}
			
			int promoId = -1;
			
			// Builds the destination and key lookup used for the random pick below, on the first
			// call only.
			singleton.GenerateXpromoBannerTargetDic();
			
			bool isExpireSet = false;
			
			DateTime curDate = TimeManager.GetUtcNow();
			
			// Tries the first three RequiredKey values in enum order. For each key the user's
			// records for available promotions from this app to the target are scanned: a
			// completed record sends the search to the next key, an in-progress one is taken at
			// once, and cancelled, expired or other statuses are ignored; with no record taken, a
			// random available promotion for that key is picked.
			for (int enumVal = 0; enumVal < 3; ++enumVal)
			{
				string keyString = ((RequiredKey)enumVal).ToString();
				
				bool foundUserPromo = false;
				int requestCompleteCount = 0;
				
                foreach (UserPromo user in singleton.model.userPromoSet.Values)
                {
                    int xpromoId = user.promo_id;

					if (!singleton.statics.xpromo.ContainsKey (xpromoId)) {
						continue;
					}

					if (singleton.statics.xpromo [xpromoId].src_app_id != singleton._appId) {
						continue;
					}

					if (singleton.statics.xpromo [xpromoId].dest_app_id != targetAppId) {
						continue;
					}

					if (singleton.statics.xpromo [xpromoId].rqre_key != keyString) {
						continue;
					}
					
					if (!singleton.statics.xpromo [xpromoId].IsAvailable (curDate)) {
						continue;
					}

					// Expiry is checked only for promotions with a positive expire_day, and
					// CheckExpired treats an unparsable date as expired.
					isExpireSet = singleton.statics.xpromo [xpromoId].expire_day > 0;
					if (isExpireSet && singleton.CheckExpired(user.expired)) {
						continue;
					}
					
					if (user.status == USER_PROMO_COMPLETE_SUCCESS_STATUS) {
						requestCompleteCount += 1;
					} else if (user.status == USER_PROMO_CANCEL_STATUS) {
						continue;
					} else if (user.status == USER_PROMO_REQUEST_SUCCESS_STATUS) {
						foundUserPromo = true;
						promoId = user.promo_id;
						break;
					} else {
						continue;
					}
				}

				// Any completed record for this key moves the search on to the next key; this
				// check comes before the in-progress match is accepted.
				if (requestCompleteCount > 0) {
					continue;
				}
				if (foundUserPromo) {
					break;
				}
				// Picks uniformly among the ids listed for this destination and key; if the key
				// has no list, the next key is tried.
				if (singleton._xpromoTargetDic.ContainsKey(targetAppId) &&
				   singleton._xpromoTargetDic[targetAppId].ContainsKey(keyString))
				{
					promoId = singleton._xpromoTargetDic[targetAppId][keyString][UnityEngine.Random.Range(0, singleton._xpromoTargetDic[targetAppId][keyString].Count)];
					break;
				}
			}
			
			string banner_img_url = string.Empty;
			
			//광고 배너가 별도로 있는 경우
			if(UnityEngine.Application.platform == RuntimePlatform.Android || UnityEngine.Application.platform == RuntimePlatform.WindowsEditor)
			{
                // On Android and in the Windows editor, a dedicated banner for this promotion and
                // slot that belongs to no special offer is used first.
                foreach (Banner banner in singleton.statics.banner.Values)
                {
                    if (banner.promo_id != promoId)
						continue;
					if (banner.position != (int)position)
						continue;
					if (banner.sp_offer_id != 0)
						continue;
					
					banner_img_url = banner.url;
					break;
				}
			}

            // When the currently valid special offer is tied to the chosen promotion, its banner
            // for this slot replaces the one above; with several such banners the last one in
            // iteration order wins.
            SpecialOffer validSpecialOffer = GetValidSpecialOffer();

            if (validSpecialOffer != null && validSpecialOffer.related_xpromo_id == promoId)
            {
                foreach (Banner banner in singleton.statics.banner.Values)
                {
                    if (banner.sp_offer_id == validSpecialOffer.id)
                    {
                        if ((int)position == banner.position)
                        {
                            banner_img_url = banner.url;
                        }
                    }
                }
            }

            //공용 PC 배너
            if (Util.IsNullOrEmpty(banner_img_url))
			{
                // Fallback image comes from the frequency entry for this app and target: banner_1
                // for SHOP, banner_2 for POPUP_QUIT, nothing for other slots; this loop applies no
                // version filter and keeps the last match.
                foreach (AppFrequency freq in singleton.statics.app_frequency.Values)
                {
                    if (freq.app_id == singleton._appId && freq.target_app_id == targetAppId)
					{
						if(position == BannerInfo.Position.SHOP)
						{
							banner_img_url = freq.banner_1;
						}
						else if(position == BannerInfo.Position.POPUP_QUIT)
						{
							banner_img_url = freq.banner_2;
						}
						
						
					}
				}
			}
			bannerInfo.promo_id = promoId;
			bannerInfo.banner_img_url = banner_img_url;
			
			return bannerInfo;
		}
		
		/// <summary>
		/// Returns at once after the first build; otherwise groups every promotion from this app
		/// that is available now by destination app and requirement key.
		/// </summary>
		private void GenerateXpromoBannerTargetDic()
		{
			if (_xpromoTargetDic != null) return;
			
			_xpromoTargetDic = new Dictionary<int, Dictionary<string, List<int>>>();
			
			DateTime curDate = TimeManager.GetUtcNow();

            foreach (Xpromo xpro in statics.xpromo.Values)
            {
                //check date
                if (!xpro.IsAvailable(curDate))
					continue;
				
				if (xpro.src_app_id != _appId) continue;
				
				if (!_xpromoTargetDic.ContainsKey(xpro.dest_app_id)) {
					_xpromoTargetDic.Add(xpro.dest_app_id, new Dictionary<string, List<int>>());
				}
				
				if (!_xpromoTargetDic[xpro.dest_app_id].ContainsKey(xpro.rqre_key)) {
					_xpromoTargetDic[xpro.dest_app_id].Add(xpro.rqre_key, new List<int>());
				}
				
				_xpromoTargetDic[xpro.dest_app_id][xpro.rqre_key].Add(xpro.id);
			}
		}
		
		/// <summary>
		/// Null or empty dates count as not expired and unparsable ones as expired; a parsed date
		/// is compared with TimeManager's UTC time plus eight hours, and an exact match counts as
		/// not expired.
		/// </summary>
		private bool CheckExpired(string dateStringLocal)
		{
			if (Util.IsNullOrEmpty (dateStringLocal))
				return false;
			
			DateTime curDate = TimeManager.GetUtcNow().AddHours(8);
			
			DateTime expDate;
			if (false == DateTime.TryParse (dateStringLocal, out expDate))
				return true;

			return (expDate - curDate).TotalSeconds < 0;
		}
		
		/// <summary>
		/// A promotion from this app can be offered only if it exists, is in its availability
		/// window and is not completed by the user; install promotions then pass. One with
		/// expire_day 0 also needs the user's install promotion for the same destination completed.
		/// Any other needs every promotion for that destination without a positive expire_day
		/// completed, and passes when there are none.
		/// </summary>
		public static bool IsAvailableXPromotion(int xpromoId)
		{
			Xpromo xpromo = GetXpromo(xpromoId);
			if (xpromo == null) return false;
			
			if (xpromo.src_app_id != singleton._appId)
				return false;
			
			if (!xpromo.IsAvailable(TimeManager.GetUtcNow()))
				return false;
			
			UserPromo userPromo = GetUserPromo(xpromoId);
			if (userPromo != null && userPromo.status == USER_PROMO_COMPLETE_SUCCESS_STATUS)
				return false;
			
			if (xpromo.rqre_key == RequiredKey.install.ToString())
				return true;
			
			if (xpromo.expire_day == 0)
			{
				//누적형
				Xpromo installPromo = GetInstallPromotion(xpromo.dest_app_id);
				if (installPromo != null)
				{
					userPromo = GetUserPromo(installPromo.id);
					if (userPromo != null && userPromo.status == USER_PROMO_COMPLETE_SUCCESS_STATUS)
						return true;
				}
				return false;
			}
			
			Xpromo[] xpromos = GetNonDailyPromotion(xpromo.dest_app_id);
			for (int i = 0; i < xpromos.Length; ++i)
			{
				userPromo = GetUserPromo(xpromos[i].id);
				if (userPromo == null || userPromo.status != USER_PROMO_COMPLETE_SUCCESS_STATUS)
				{
					return false;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Copies the descriptive and reward fields of the first promotion from this app to the
		/// target into a new Xpromo with id 0 and default start and end dates, so a destination
		/// without a matching banner promotion can still be listed; null when no promotion links
		/// the two apps.
		/// </summary>
		private static Xpromo GetEmptyPromotion(int targetAppId, int position = 1)
		{
			Xpromo xpromoData = new Xpromo();
			xpromoData.started = xpromoData.ended = new DateTime().ToString();
			
			foreach (Xpromo xpro in singleton.statics.xpromo.Values)
			{
				if (xpro.src_app_id == singleton._appId && xpro.dest_app_id == targetAppId)
				{
					xpromoData.id = 0;
					xpromoData.name = xpro.name;
					xpromoData.desc = xpro.desc;
					xpromoData.src_app_id = xpro.src_app_id;
					xpromoData.dest_app_id = xpro.dest_app_id;
					xpromoData.src_description_2 = xpro.src_description_2;
					xpromoData.dest_description_2 = xpro.dest_description_2;
					xpromoData.expire_time = xpro.expire_time;
					xpromoData.expire_day = xpro.expire_day;
					xpromoData.reward_key = xpro.reward_key;
					xpromoData.reward_value = xpro.reward_value;
					xpromoData.rqre_key = xpro.rqre_key;
					xpromoData.rqre_value = xpro.rqre_value;
					xpromoData.enabled = xpro.enabled;
					xpromoData.reward_icon = xpro.reward_icon;
					xpromoData.banner_url = xpro.banner_url;
					xpromoData.banner_text = xpro.banner_text;
					xpromoData.banner_btn = xpro.banner_btn;
					return xpromoData;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Prefers an install promotion the user already has a record for; otherwise falls back to
		/// any install promotion in statics for this app and destination, and returns null when
		/// neither exists.
		/// </summary>
		private static Xpromo GetInstallPromotion(int appId)
		{
            foreach (UserPromo user in singleton.model.userPromoSet.Values)
            {
                Xpromo xpromo = GetXpromo(user.promo_id);
				if (xpromo == null) continue;
				
				if (xpromo.dest_app_id != appId) continue;
				if (xpromo.src_app_id != singleton._appId) continue;
				
				if (xpromo.rqre_key == RequiredKey.install.ToString())
					return xpromo;
			}
			
			//NoUserPromo-NoInstall Case
            foreach (Xpromo xpromo in singleton.statics.xpromo.Values)
            {
                if (xpromo.dest_app_id != appId) continue;
				if (xpromo.src_app_id != singleton._appId) continue;
				
				if (xpromo.rqre_key == RequiredKey.install.ToString())
					return xpromo;
			}
			
			return null;
		}
		
		/// <summary>
		/// Returns promotions from this app to the given destination whose expire_day is not
		/// positive.
		/// </summary>
		private static Xpromo[] GetNonDailyPromotion(int appId)
		{
			List<Xpromo> nonDaily = new List<Xpromo>();
			
			foreach (Xpromo xpromo in singleton.statics.xpromo.Values)
			{
				if (xpromo == null) continue;
				
				if (xpromo.dest_app_id != appId) continue;
				if (xpromo.src_app_id != singleton._appId) continue;
				
				if (xpromo.expire_day > 0)
					continue;
				
				nonDaily.Add(xpromo);
			}
			
			var nonDailyArray = nonDaily.ToArray();
			
			nonDaily.Clear();
			nonDaily = null;
			
			return nonDailyArray;
		}
		#endregion
		
		#region Send/Set Promotion Value Info
		/// <summary>
		/// Moves in-progress install-requirement records that target this app into the INSTALL
		/// bucket and returns whether any bucket holds entries.
		/// </summary>
		public static bool SendInstallEvent()
		{
			return singleton.ApplyXPromoValue(Type.INSTALL, 1);
		}
		
		/// <summary>
		/// The stage is stored before it is applied, so special offer conditions and StartSession
		/// see it even when no promotion qualifies.
		/// </summary>
		public static bool SendStageClearEvent(int currentStage)
		{
			singleton._currentStage = currentStage;
			return singleton.ApplyXPromoValue(Type.STAGE_CLEAR, currentStage);
		}
		
		/// <summary>
		/// playCnt is added to each qualifying record's stored value, not assigned, and each call
		/// pushes the changed values to the server.
		/// </summary>
		public static bool SendStagePlayEvent(int playCnt)
		{
			// 새 판 시작
			return singleton.ApplyXPromoValue(Type.STAGE_PLAY, playCnt);
		}
		
		/// <summary>
		/// Considers only in-progress records (status 1) whose promotion exists, is available and
		/// has this app as its destination; each is added to a bucket at most once, keyed by user
		/// promo id. The result covers all three buckets, including entries added by earlier calls,
		/// and is false when no user records are loaded.
		/// </summary>
		private bool ApplyXPromoValue(Type type, int value)
		{
			if (model == null || model.userPromoSet == null)
			{
				return false;
			}
			
			DateTime curDate = TimeManager.GetUtcNow();

            foreach (UserPromo userPromo in model.userPromoSet.Values)
            {
                int promoId = userPromo.promo_id;
				if (userPromo.status != USER_PROMO_REQUEST_SUCCESS_STATUS)
					continue;
				
				if (!statics.xpromo.ContainsKey(promoId))
					continue;
				
				if (!statics.xpromo[promoId].IsAvailable(curDate))
					continue;
				
				if (statics.xpromo[promoId].dest_app_id != _appId)
					continue;
				
				switch (type)
				{
				case Type.INSTALL:
					if (statics.xpromo[promoId].rqre_key != RequiredKey.install.ToString())
						continue;
					
					if (userPromoSetByType[Type.INSTALL].ContainsKey(userPromo.id))
						continue;
					
					userPromoSetByType[Type.INSTALL].Add(userPromo.id, userPromo);
					break;
				case Type.STAGE_CLEAR:
					if (statics.xpromo[promoId].rqre_key != RequiredKey.goal_stage.ToString())
						continue;
					// A goal-stage record qualifies when the reported stage reaches rqre_value,
					// e.g. stage 12 meets a requirement of 10.
					if (value < statics.xpromo[promoId].rqre_value)
						continue;

					if (userPromoSetByType[Type.STAGE_CLEAR].ContainsKey(userPromo.id))
						continue;
					
					userPromoSetByType[Type.STAGE_CLEAR].Add(userPromo.id, userPromo);
					break;
				case Type.STAGE_PLAY:
					if (statics.xpromo[promoId].rqre_key != RequiredKey.play_count.ToString())
						continue;
					
					// The count rises before the threshold check, so a stored value of 4, playCnt
					// 1 and rqre_value 5 reach 5 and the record is added in this same call.
					IncreasePlayCount(userPromo, value);
					if (GetPlayCount(userPromo.id) < statics.xpromo[promoId].rqre_value)
						continue;

					if (userPromoSetByType[Type.STAGE_PLAY].ContainsKey(userPromo.id))
						continue;
					userPromoSetByType[Type.STAGE_PLAY].Add(userPromo.id, userPromo);
					break;
				}
			}
			
			return userPromoSetByType[Type.INSTALL].Count > 0 || userPromoSetByType[Type.STAGE_CLEAR].Count > 0
				|| userPromoSetByType[Type.STAGE_PLAY].Count > 0;
		}

		private int GetPlayCount(string userPromoID)
		{
			if (!model.userPromoSet.ContainsKey(userPromoID))
				return 0;
			
			return Util.IntValue(model.userPromoSet[userPromoID].val);
		}
		
		/// <summary>
		/// Skips records not in progress or missing from the model; otherwise adds promoValue to
		/// the numeric value, flags it changed and immediately sends all changed values without a
		/// callback.
		/// </summary>
		private void IncreasePlayCount(UserPromo userPromo, int promoValue)
		{
			if (userPromo.status != USER_PROMO_REQUEST_SUCCESS_STATUS || !model.userPromoSet.ContainsKey(userPromo.id))
				return;
			
			model.userPromoSet[userPromo.id].val = (Util.IntValue(model.userPromoSet[userPromo.id].val) + promoValue).ToString();
			model.userPromoSet[userPromo.id].valueChanged = true;

			UpdateUserPromoVals(null);
		}
		
		/// <summary>
		/// Swaps the bucket entry with the same user promo id for the given object, so buckets hold
		/// the record from the latest response; the bucket is chosen by the promotion's requirement
		/// key, which must exist in statics. The loop breaks right after changing the dictionary,
		/// so enumeration does not continue over the modified collection.
		/// </summary>
		private static void UpdateUserPromoSetByType(UserPromo inUserPromo)
		{
			if (inUserPromo == null)
				return;
			
			switch (singleton.statics.xpromo[inUserPromo.promo_id].rqre_key)
			{
			case "install":
                {
                    foreach (UserPromo user in singleton.userPromoSetByType[Type.INSTALL].Values)
                    {
                        if (user.id != inUserPromo.id)
                            continue;

                        if (singleton.userPromoSetByType[Type.INSTALL].ContainsKey(user.id.ToString()))
                        {
                            singleton.userPromoSetByType[Type.INSTALL].Remove(user.id.ToString());
                            singleton.userPromoSetByType[Type.INSTALL].Add(inUserPromo.id.ToString(), inUserPromo);
                            break;
                        }
                    }
                }
                break;
			case "goal_stage":
                {
                    foreach (UserPromo user in singleton.userPromoSetByType[Type.STAGE_CLEAR].Values)
                    {
                        if (user.id != inUserPromo.id)
                            continue;

                        if (singleton.userPromoSetByType[Type.STAGE_CLEAR].ContainsKey(user.id.ToString()))
                        {
                            singleton.userPromoSetByType[Type.STAGE_CLEAR].Remove(user.id.ToString());
                            singleton.userPromoSetByType[Type.STAGE_CLEAR].Add(inUserPromo.id.ToString(), inUserPromo);
                            break;
                        }
                    }
                }
                break;
			case "play_count":
                {
                    foreach (UserPromo user in singleton.userPromoSetByType[Type.STAGE_PLAY].Values)
                    {
                        if (user.id != inUserPromo.id)
                            continue;

                        if (singleton.userPromoSetByType[Type.STAGE_PLAY].ContainsKey(user.id.ToString()))
                        {
                            singleton.userPromoSetByType[Type.STAGE_PLAY].Remove(user.id.ToString());
                            singleton.userPromoSetByType[Type.STAGE_PLAY].Add(inUserPromo.id.ToString(), inUserPromo);
                            break;
                        }
                    }
                }
                break;
			default:
				break;
			}
		}
		
		/// <summary>
		/// Returns false when the buckets are empty or hold only completed records; otherwise
		/// submits the remaining ids whose promotion targets this app as completed and returns true
		/// once the request is issued. Whatever the success flag, the callback refreshes the
		/// buckets with newly completed, unshown records and passes their promo ids to
		/// OnShowCompletePopup.
		/// </summary>
		public static bool SendToServerCompleteXPromo()
		{
			if(singleton.userPromoSetByType[Type.INSTALL].Count == 0
				&& singleton.userPromoSetByType[Type.STAGE_CLEAR].Count == 0
				&& singleton.userPromoSetByType[Type.STAGE_PLAY].Count == 0)
			{
				return false;
			}

			var set = new List<string>();
            foreach (UserPromo user in singleton.userPromoSetByType[Type.INSTALL].Values)
            {
                if (user.status == USER_PROMO_COMPLETE_SUCCESS_STATUS)
					continue;
				
				// GetXpromo gives null for promotions missing from statics; ApplyXPromoValue only
				// adds records whose promotion exists there.
				if (GetXpromo(user.promo_id).dest_app_id == singleton._appId)
					set.Add(user.id);
			}
            foreach (UserPromo user in singleton.userPromoSetByType[Type.STAGE_CLEAR].Values)
            {
                if (user.status == USER_PROMO_COMPLETE_SUCCESS_STATUS)
					continue;
				
				if (GetXpromo(user.promo_id).dest_app_id == singleton._appId)
					set.Add(user.id);
			}
			//auto play xpromo
            foreach (UserPromo user in singleton.userPromoSetByType[Type.STAGE_PLAY].Values)
            {
                if (user.status == USER_PROMO_COMPLETE_SUCCESS_STATUS)
					continue;
				
				if (GetXpromo(user.promo_id).dest_app_id == singleton._appId)
					set.Add(user.id);
			}
			
			if (set.Count == 0) return false;
			
			singleton.RequestCompleteUserPromos(delegate (bool isSuccess)
			{
				UserPromo[] successes = singleton.CheckExistCompleteXPromotion();
				List<int> ids = new List<int>();
				for (int i = 0; i < successes.Length; ++i)
				{
					UpdateUserPromoSetByType(successes[i]);
					ids.Add(successes[i].promo_id);
				}

				if (singleton.OnShowCompletePopup != null)
					singleton.OnShowCompletePopup(ids.ToArray());
				ids.Clear();
				ids = null;
			}, set.ToArray());
			return true;
		}
		
		/// <summary>
		/// Wraps a single record for the array overload.
		/// </summary>
		public static void SendXPromoRewardConfirmDone(UserPromo userPromo)
		{
			SendXPromoRewardConfirmDone(new UserPromo[] {userPromo});
		}
		
		/// <summary>
		/// Sets each record's value to 999, which the offer and completion checks read as reward
		/// confirmed, then sends all changed values. Records already at 999 are skipped, as are
		/// those whose known promotion does not start from this app; a record whose promotion is
		/// missing from statics is still marked, and every record must exist in the model.
		/// </summary>
		public static void SendXPromoRewardConfirmDone(UserPromo[] xpupList)
		{
			for (int i = 0; i < xpupList.Length; ++i) {
				if (singleton.model.userPromoSet.ContainsKey(xpupList[i].id) && Util.IntValue(singleton.model.userPromoSet[xpupList[i].id].val) == 999) continue;
				if (singleton.statics.xpromo.ContainsKey(xpupList[i].promo_id))
				{
					if (singleton.statics.xpromo [xpupList[i].promo_id].src_app_id != singleton._appId) {
                        continue;
					}
				}
                singleton.model.userPromoSet[xpupList[i].id].val = "999";
                singleton.model.userPromoSet[xpupList[i].id].valueChanged = true;
			}
			
			singleton.UpdateUserPromoVals(null);
		}

		/// <summary>
		/// Builds display text from this app's side: when this app is the destination the
		/// description is dest_description_2 and the other app is the source, otherwise
		/// src_description_2 and the destination. The reward name key is XP_REWARD_NAME_ plus an
		/// uppercased app name and reward key, using the other app's name when this app is the
		/// destination and this app's name otherwise; the promotion id must be numeric and present
		/// in statics.
		/// </summary>
		public static string GetXPromoContents(string promoId)
		{
			bool isDestApp = singleton.statics.xpromo[Util.IntValue(promoId)].dest_app_id == singleton._appId;
			
			string targetAppId = isDestApp ? singleton.statics.xpromo[Util.IntValue(promoId)].src_app_id.ToString() : singleton.statics.xpromo[Util.IntValue(promoId)].dest_app_id.ToString();
			string targetAppName = singleton.statics.app[Util.IntValue(targetAppId)].name;
			string rewardTextKey = string.Format("XP_REWARD_NAME_{0}_{1}", targetAppName.ToUpper(), singleton.statics.xpromo[Util.IntValue(promoId)].reward_key.ToUpper());
			
			if (!isDestApp) {
				rewardTextKey = string.Format("XP_REWARD_NAME_{0}_{1}", singleton.statics.app[singleton._appId].name.ToUpper(), singleton.statics.xpromo[Util.IntValue(promoId)].reward_key.ToUpper());
			}
			
			int rewardValue = Util.IntValue(singleton.statics.xpromo[Util.IntValue(promoId)].reward_value);
			
			string description = isDestApp ? singleton.statics.xpromo[Util.IntValue(promoId)].dest_description_2 : singleton.statics.xpromo[Util.IntValue(promoId)].src_description_2;
			
			description = GetUIText(description);
			
			// A special offer on the user's record replaces the reward key, and its
			// reward_item_ids can replace the reward value: "a:b:50" gives 50 from the third
			// field, while fewer than three fields keep the promotion's value.
			SpecialOffer spOffer = GetUserSpecialOfferPromo(Util.IntValue(promoId));
			if (spOffer != null)
			{
				rewardTextKey = string.Format("XP_REWARD_NAME_{0}_{1}", targetAppName.ToUpper(), spOffer.reward_key.ToUpper());
				if (!isDestApp) {
					rewardTextKey = string.Format("XP_REWARD_NAME_{0}_{1}", singleton.statics.app[singleton._appId].name.ToUpper(), spOffer.reward_key.ToUpper());
				}
				if (Util.IsNullOrEmpty(spOffer.reward_item_ids) == false)
				{
					string[] reward_item_ids = spOffer.reward_item_ids.Split(new char[] {':'});
					if (reward_item_ids != null && reward_item_ids.Length > 2)
						rewardValue = Util.IntValue(reward_item_ids[2]);
				}
			}
			
			string appName = "XP_APPNAME_" + targetAppName.ToUpper();
			appName = GetUIText(appName);
			rewardTextKey = GetUIText(rewardTextKey);

			// Placeholders are filled after all lookups, and the two-character sequence
			// backslash-n is removed rather than turned into a line break.
			description = description.Replace("[xp_app_name]", appName);
			description = description.Replace("[xp_reward_name]", rewardTextKey);
			description = description.Replace("[xp_reward_value]", rewardValue.ToString());
			description = description.Replace("[xp_rqre_value]", singleton.statics.xpromo[Util.IntValue(promoId)].rqre_value.ToString());
			description = description.Replace("\\n", string.Empty);
			return description;
		}
		#endregion
		
		/// <summary>
		/// Unknown apps are ignored. On Android the installed app is launched if found, then a copy
		/// from the other market, and otherwise the market URL is opened; nothing happens when that
		/// URL is empty or there is no current activity. Other platforms hand the link to a
		/// coroutine run on the request component.
		/// </summary>
		public static void GoToApp(int appID)
		{
			if (!singleton.statics.app.ContainsKey(appID))
				return;
			
			if (UnityEngine.Application.platform == RuntimePlatform.Android) {
				if (Util.IsNullOrEmpty (GetMarketUrl (appID)))
					return;
				string packageId = GetPackageId(appID);
				
				AndroidJavaClass UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
				AndroidJavaObject currentActivity = UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
				
				if (currentActivity == null) {
					return;
				}
				
				AndroidJavaObject packageManager = currentActivity.Call<AndroidJavaObject>("getPackageManager");
				
				AndroidJavaObject intent = null;
				
				// A failing lookup is only logged; intent stays null, which leads to the fallbacks
				// below.
				try {
					intent = packageManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", packageId);
				}catch(System.Exception e){
					UnityEngine.Debug.Log("[exception]" + e.Message);
				}
				
				if (intent != null){ // There is this app.
					currentActivity.Call("startActivity", intent);
				}else{//InStall 안됨.
					if (!ExecAnotherMarketApp (appID))
						Application.OpenURL(GetMarketUrl (appID));
				}
			} else
				singleton._serverRequest.StartCoroutine(singleton.OpenURL_IOS(appID));
		}

		/// <summary>
		/// Same launch attempt as GoToApp but with the other market's package id; true only when an
		/// activity was started.
		/// </summary>
		private static bool ExecAnotherMarketApp(int appID)
		{
			string packageId = GetPackageId(appID, true);
			
			AndroidJavaClass UnityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			AndroidJavaObject currentActivity = UnityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
			
			if (currentActivity == null) {
				return false;
			}
			
			AndroidJavaObject packageManager = currentActivity.Call<AndroidJavaObject>("getPackageManager");
			
			AndroidJavaObject intent = null;
			
			try {
				intent = packageManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", packageId);
			}catch(System.Exception e){
				UnityEngine.Debug.Log("[exception]" + e.Message);
			}
			
			if (intent != null){ // There is this app.
				currentActivity.Call("startActivity", intent);
				return true;
			}
			return false;
		}
		
		#region Private
		/// <summary>
		/// True when any in-progress record belongs to a promotion with the install requirement.
		/// </summary>
		private bool IsExistProgressingInstallXPromotion()
		{
			if (model == null || model.userPromoSet == null)
				return false;
			
            foreach (UserPromo userPromo in model.userPromoSet.Values)
            {
                if (userPromo.status != USER_PROMO_REQUEST_SUCCESS_STATUS)
					continue;
				
				int promoId = userPromo.promo_id;
				if (!statics.xpromo.ContainsKey(promoId))
					continue;
				
				if (statics.xpromo[promoId].rqre_key != RequiredKey.install.ToString())
					continue;
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns -1, 0 or 1 as the client version is below, equal to or above targetVersion,
		/// comparing three dot-separated parts numerically: client 1.2.10 against 1.2.9 gives 1
		/// because 10 &gt; 9. A null target yields 1 and an empty client version 0; both strings
		/// need at least three parts or the indexing throws.
		/// </summary>
		public static int CompareVersion(string targetVersion)
		{
			string currVersion = singleton._clientVersion;
			if (targetVersion == null) return 1;
			if (Util.IsNullOrEmpty(currVersion)) return 0;
			
			var currs = currVersion.Split('.');
			
			float c0 = Util.FloatValue(currs[0]);
			float c1 = Util.FloatValue(currs[1]);
			float c2 = Util.FloatValue(currs[2]);
			
			var targets = targetVersion.Split('.');
			
			float t0 = Util.FloatValue(targets[0]);
			float t1 = Util.FloatValue(targets[1]);
			float t2 = Util.FloatValue(targets[2]);
			
			if (c0 < t0)
			{
				return -1;
			}
			else if (c0 > t0)
			{
				return 1;
			}
			else
			{
				if (c1 < t1)
				{
					return -1;
				}
				else if (c1 > t1)
				{
					return 1;
				}
				else
				{
					if (c2 < t2)
					{
						return -1;
					}
					else if (c2 > t2)
					{
						return 1;
					}
				}
			}
			
			return 0;
		}
		
		/// <summary>
		/// Opens the app's exec_url, waits one second, then opens apple_url only if under five
		/// seconds of real time have passed, so a long gap after the first URL leaves the store
		/// link unopened.
		/// </summary>
		private System.Collections.IEnumerator OpenURL_IOS(int appID)
		{
			string exUrl = statics.app [appID].exec_url;
			
			float start = Time.realtimeSinceStartup;
			Application.OpenURL (exUrl);
			yield return new WaitForSeconds(1.0f);
			
			if (Time.realtimeSinceStartup - start < 5.0f)
				Application.OpenURL (statics.app [appID].apple_url);
		}
		#endregion
		
		#region Request, Response
		public bool IsWaitingForServerResponse()
		{
			return _serverRequest.IsWaitingForServerResponse();
		}
		
		private const string KEY_DATA = "data";
		private const string KEY_STM = "_stm";
		private const string KEY_XPROMO_SET = "xpromo_set";
		
		/// <summary>
		/// The _stm value updates TimeManager's server timestamp, then data is parsed into statics
		/// and its xpromo_set, when present, into the model. Returns false only for a null body or
		/// a failed model parse; a body without data counts as success.
		/// </summary>
		public bool ParseServerResponse(JSONClass jc)
		{
			if (null == jc)
			{
				return false;
			}

			if(jc.ContainsKey(KEY_STM))
			{
				TimeManager.serverTimeStamp = jc[KEY_STM].AsDouble;
			}

			if(false == jc.ContainsKey(KEY_DATA))
				return true;

			statics.Parse(jc[KEY_DATA] as JSONClass, true);
			if (jc[KEY_DATA].ContainsKey(KEY_XPROMO_SET))
				return model.Parse(jc[KEY_DATA][KEY_XPROMO_SET] as JSONClass);

			return true;
		}
		
		/// <summary>
		/// Lists ids of goal-stage promotions available now that share the given install
		/// promotion's source and destination apps; the install promotion must be in statics.
		/// </summary>
		private string[] GetGoalStagePromotionWith(int installPromoId)
		{
			List<string> list = new List<string>();
			
			DateTime curDate = TimeManager.GetUtcNow();
			
			string BY_GOAL_STAGE_KEY = RequiredKey.goal_stage.ToString();
			
			int src_app_id = statics.xpromo[installPromoId].src_app_id;
			int dest_app_id = statics.xpromo[installPromoId].dest_app_id;
			
			foreach (Xpromo xpro in statics.xpromo.Values)
			{
				if (xpro.rqre_key != BY_GOAL_STAGE_KEY)
					continue;
				
				if (xpro.src_app_id != src_app_id)
					continue;
				
				if (xpro.dest_app_id != dest_app_id)
					continue;
				
				//check date
				if (!xpro.IsAvailable(curDate))
					continue;
				
				list.Add(xpro.id.ToString());
			}
			
			return list.ToArray();
		}
		
		/// <summary>
		/// Calls back false at once for an unknown promotion. For an install promotion the matching
		/// goal-stage promotions are requested together with it, each typed SpOffer when an
		/// available special offer references it and Normal otherwise.
		/// </summary>
		public static void RequestUserPromo(Server.Request.Callback inCallback,
			string xpromo_id, RequestType type, Server.Path path)
		{
			Xpromo xpromoData = GetXpromo(Util.IntValue(xpromo_id));
			if (xpromoData == null) {
				inCallback (false);
				return;
			}
			UnityEngine.Debug.Log(xpromoData.rqre_key);
			//install type xpromotion
			string[] relatedIds = xpromoData.rqre_key == RequiredKey.install.ToString() ? singleton.GetGoalStagePromotionWith(Util.IntValue(xpromo_id)) : null;
			
			List<string> xpromoid_list = new List<string>();
			List<RequestType> rq_type_list = new List<RequestType>();

			if (relatedIds != null && relatedIds.Length != 0)
			{
				xpromoid_list.AddRange(relatedIds);
				for (var i = 0; i < xpromoid_list.Count; i++)
				{
					SpecialOffer spOffer = GetSpecialOfferStatic(Util.IntValue(xpromoid_list[i]));
					if (spOffer == null)
						rq_type_list.Add(RequestType.Normal);
                    else
                        rq_type_list.Add(RequestType.SpOffer);
                }
			}

			// The requested promotion always goes last with the caller's type and path while the
			// related ones get Path.Auto: install promotion 10 with goal-stage promotions 11 and
			// 12 gives ids 11,12,10 and paths Auto,Auto,path.
			xpromoid_list.Add (xpromo_id);
			rq_type_list.Add(type);
			
			var paths = new Server.Path[rq_type_list.Count];
			
			for (var i = 0; i < paths.Length; ++i)
			{
				paths[i] = Server.Path.Auto;
			}
			
			paths[paths.Length - 1] = path;
			
			RequestUserPromos(
				inCallback,
				xpromoid_list.ToArray(),
				rq_type_list.ToArray(),
				paths
			);
		}
		
		/// <summary>
		/// Shared builders reused by the request methods; each method clears the ones it uses and
		/// converts them to strings before calling RequestAPI, so a later request does not change
		/// one already built.
		/// </summary>
		private StringBuilder sb_user_promo_ids = new StringBuilder();
		private StringBuilder sb_xpromo_ids = new StringBuilder();
		private StringBuilder sb_app_ids = new StringBuilder();
		private StringBuilder sb_vals = new StringBuilder();
		private StringBuilder sb_rq_types = new StringBuilder();
		private StringBuilder sb_rq_paths = new StringBuilder();

        /// <summary>
        /// Sends parallel comma-joined lists of promotion ids, each promotion's source app, numeric
        /// request types and numeric paths, where element i of each list describes the same
        /// promotion. types and paths must be at least as long as xpromo_ids, and every id must
        /// exist in statics.
        /// </summary>
        public static void RequestUserPromos(Server.Request.Callback inCallback,
			string[] xpromo_ids, RequestType[] types, Server.Path[] paths)
		{
			singleton.sb_xpromo_ids.Length = 0;
			singleton.sb_app_ids.Length = 0;
			singleton.sb_rq_types.Length = 0;
			singleton.sb_rq_paths.Length = 0;
			
			bool isFirst = true;

			for (var i = 0; i < xpromo_ids.Length; ++i)
			{
				if (isFirst) {
					isFirst = false;
				} else {
					singleton.sb_xpromo_ids.Append(",");
					singleton.sb_app_ids.Append(",");
					singleton.sb_rq_types.Append(",");
					singleton.sb_rq_paths.Append(",");
				}
				
				Xpromo xpromo = GetXpromo (Util.IntValue(xpromo_ids[i]));

				singleton.sb_xpromo_ids.Append(xpromo_ids[i]);
				singleton.sb_app_ids.Append(xpromo.src_app_id);
				singleton.sb_rq_types.Append((int)types[i]);
				singleton.sb_rq_paths.Append((int)paths[i]);
			}
			
			singleton._serverRequest.RequestAPI (
				inCallback,
				Request.API.requestUserPromos,
				new Dictionary<Server.Request.Parameter, object> () {
					{ Server.Request.Parameter.platform_id, singleton._platformId },
					{ Server.Request.Parameter.xpromo_ids, singleton.sb_xpromo_ids.ToString() },
					{ Server.Request.Parameter.app_ids, singleton.sb_app_ids.ToString() },
					{ Server.Request.Parameter.types, singleton.sb_rq_types.ToString() },
					{ Server.Request.Parameter.paths, singleton.sb_rq_paths.ToString() },
					{ Server.Request.Parameter.app_id, singleton._appId },
					{ Server.Request.Parameter.c_v, singleton._clientVersion }
				}
			);
		}

		/// <summary>
		/// Asks for the given user records to be typed Expired; ids not in the model are skipped,
		/// each entry carries this app's id, and the request is still sent when none remain.
		/// </summary>
		public static void UpdateUserPromoTypes(Server.Request.Callback inCallback, string[] user_xpromo_ids)
		{
			singleton.sb_xpromo_ids.Length = 0;
			singleton.sb_app_ids.Length = 0;
			singleton.sb_rq_types.Length = 0;
			singleton.sb_user_promo_ids.Length = 0;
			
			bool isFirst = true;

			for (int i = 0; i < user_xpromo_ids.Length; ++i)
			{
				if (!singleton.model.userPromoSet.ContainsKey (user_xpromo_ids[i]))
					continue;

				if (isFirst) {
					isFirst = false;
				} else {
					singleton.sb_xpromo_ids.Append(",");
					singleton.sb_app_ids.Append(",");
					singleton.sb_rq_types.Append(",");
					singleton.sb_user_promo_ids.Append(",");
				}
				
				singleton.sb_app_ids.Append(singleton._appId);
				singleton.sb_rq_types.Append((int)RequestType.Expired);
				singleton.sb_xpromo_ids.Append(singleton.model.userPromoSet [user_xpromo_ids[i]].promo_id);
				singleton.sb_user_promo_ids.Append(user_xpromo_ids[i]);
			}

			singleton._serverRequest.RequestAPI (
				inCallback,
				Request.API.requestUpdateUserPromoTypes,
				new Dictionary<Server.Request.Parameter, object> () {
					{ Server.Request.Parameter.platform_id, singleton._platformId },
					{ Server.Request.Parameter.user_promo_ids, singleton.sb_user_promo_ids.ToString() },
					{ Server.Request.Parameter.xpromo_ids, singleton.sb_xpromo_ids.ToString() },
					{ Server.Request.Parameter.app_ids, singleton.sb_app_ids.ToString() },
					{ Server.Request.Parameter.types, singleton.sb_rq_types.ToString() },
					{ Server.Request.Parameter.app_id, singleton._appId },
					{ Server.Request.Parameter.c_v, singleton._clientVersion }
				}
			);
		}

		/// <summary>
		/// Cancels the given user records through the shared status-change request.
		/// </summary>
		public static void RequestCancelUserPromos (Server.Request.Callback inCallback, string[] user_promo_ids)
		{
			singleton.RequestChangeUserPromosStatus (
				inCallback,
				Server.Request.API.requestCancelUserPromos,
				user_promo_ids
			);
		}
		
		/// <summary>
		/// Builds user promo, promotion and app id lists for the known records, skipping unknown
		/// ids; for completions the app id is the promotion's destination, for any other call its
		/// source.
		/// </summary>
		private void RequestChangeUserPromosStatus(Server.Request.Callback inCallback,
			Server.Request.API api, string[] user_promo_ids)
		{
			sb_user_promo_ids.Length = 0;
			sb_xpromo_ids.Length = 0;
			sb_app_ids.Length = 0;
			
			bool isFirst = true;
			int promo_id = 0;
			
			for (int i = 0; i < user_promo_ids.Length; ++i)
			{
				if(false == model.userPromoSet.ContainsKey(user_promo_ids[i]))
					continue;

				if (isFirst) {
					isFirst = false;
				} else {
					sb_user_promo_ids.Append(",");
					sb_xpromo_ids.Append(",");
					sb_app_ids.Append(",");
				}
				
				promo_id = model.userPromoSet [user_promo_ids [i]].promo_id;
				
				sb_user_promo_ids.Append(user_promo_ids[i]);
				sb_xpromo_ids.Append(promo_id);
				
				if (api == Server.Request.API.requestCompleteUserPromos)
				{
					sb_app_ids.Append(statics.xpromo[promo_id].dest_app_id);
				}
				else
				{
					sb_app_ids.Append(statics.xpromo[promo_id].src_app_id);
				}
			}

			this._serverRequest.RequestAPI (
				inCallback,
				api,
				new Dictionary<Server.Request.Parameter, object> () {
					{ Server.Request.Parameter.platform_id, this._platformId },
					{ Server.Request.Parameter.user_promo_ids, sb_user_promo_ids.ToString() },
					{ Server.Request.Parameter.xpromo_ids, sb_xpromo_ids.ToString() },
					{ Server.Request.Parameter.app_ids, sb_app_ids.ToString() },
					{ Server.Request.Parameter.app_id, singleton._appId },
					{ Server.Request.Parameter.c_v, singleton._clientVersion }
				}
			);
		}
		
		/// <summary>
		/// Returns completed records that are not expired, not marked 999, whose promotion exists,
		/// passes IsAvailableWithIOS now and involves this app, and that were not shown before.
		/// Each returned record is recorded and saved as shown, so a later call does not return it
		/// again.
		/// </summary>
		private UserPromo[] CheckExistCompleteXPromotion()
		{
			if (model == null || model.userPromoSet == null)
				return new UserPromo[0];

			List<UserPromo> successes = new List<UserPromo>();
			
			DateTime curDate = TimeManager.GetUtcNow();
			
			foreach (UserPromo userPromo in model.userPromoSet.Values)
			{
				if (userPromo.status != USER_PROMO_COMPLETE_SUCCESS_STATUS)
					continue;

				if (CheckExpired(userPromo.expired))
					continue;

				if (model.userPromoSet.ContainsKey(userPromo.id) && Util.IntValue(model.userPromoSet[userPromo.id].val) == 999)
					continue;
				int promoId = userPromo.promo_id;
				if (!statics.xpromo.ContainsKey(promoId))
					continue;
				
				if (!statics.xpromo[promoId].IsAvailableWithIOS(curDate))
					continue;
				
				if (statics.xpromo[promoId].src_app_id != _appId
				   && statics.xpromo[promoId].dest_app_id != _appId)
				{
					UnityEngine.Debug.LogError("statics not src_app_id " + userPromo.id + " " + promoId);
					continue;
				}
				
				if (_showedPromoIds.Contains(userPromo.id))
					continue;
				
				successes.Add(userPromo);
				RegistShowedPromo(userPromo.id);
			}
			
			return successes.ToArray();
		}
		
		/// <summary>
		/// Fetches every user promotion record for this platform id and app; the callback only
		/// receives the success flag.
		/// </summary>
		private void GetAllUserPromo(Server.Request.Callback inCallback)
		{
			_serverRequest.RequestAPI(
				inCallback,
				Request.API.requestAllUserPromos,
				new Dictionary<Server.Request.Parameter, object>()
				{
					{ Server.Request.Parameter.platform_id, _platformId }, 
					{ Server.Request.Parameter.app_id, singleton._appId },
					{ Server.Request.Parameter.c_v, singleton._clientVersion }
				}
			);
		}
		
		/// <summary>
		/// Sends every record flagged valueChanged whose promotion exists, each paired with its
		/// promotion's destination app and current value. With nothing to send no request goes out
		/// and the callback, if given, gets true at once.
		/// </summary>
		private void UpdateUserPromoVals(Server.Request.Callback inCallback)
		{
			sb_user_promo_ids.Length = 0;
			sb_xpromo_ids.Length = 0;
			sb_app_ids.Length = 0;
			sb_vals.Length = 0;
			
			bool isFirst = true;
			
			foreach (UserPromo userPromo in model.userPromoSet.Values)
			{
				if (!userPromo.valueChanged)
					continue;
				
				if (!statics.xpromo.ContainsKey(userPromo.promo_id))
					continue;

				if (isFirst) {
					isFirst = false;
				} else {
					this.sb_user_promo_ids.Append(",");
					this.sb_xpromo_ids.Append(",");
					this.sb_app_ids.Append(",");
					this.sb_vals.Append(",");
				}
				
				sb_user_promo_ids.Append(userPromo.id);
				sb_xpromo_ids.Append(userPromo.promo_id);
				sb_app_ids.Append(statics.xpromo[userPromo.promo_id].dest_app_id);
				sb_vals.Append(userPromo.val);
			}

			if (sb_user_promo_ids.Length == 0)
			{
				if (inCallback != null)
					inCallback(true);
			}
			else
			{
				_serverRequest.RequestAPI(
					inCallback,
					Request.API.requestUpdateUserPromoVals,
					new Dictionary<Server.Request.Parameter, object>()
					{
						{ Server.Request.Parameter.platform_id, _platformId }, 
						{ Server.Request.Parameter.user_promo_ids, sb_user_promo_ids.ToString() }, 
						{ Server.Request.Parameter.xpromo_ids, sb_xpromo_ids.ToString() }, 
						{ Server.Request.Parameter.app_ids, sb_app_ids.ToString() }, 
						{ Server.Request.Parameter.vals, sb_vals.ToString() }, 
						{ Server.Request.Parameter.app_id, singleton._appId },
						{ Server.Request.Parameter.c_v, singleton._clientVersion }
					}
				);
			}
		}
		
		/// <summary>
		/// Completion goes through the shared builder, which reports each promotion's destination
		/// app.
		/// </summary>
		private void RequestCompleteUserPromos(Server.Request.Callback inCallback, string[] user_promo_ids)
		{
			RequestChangeUserPromosStatus(inCallback, Request.API.requestCompleteUserPromos, user_promo_ids);
		}
		#endregion
		#region SuccessPromoReward

		/// <summary>
		/// PlayerPrefs key holding the user promo ids already reported as completed, stored as a
		/// bracketed comma-joined list; the list stays null until LoadShowedPromoList runs.
		/// </summary>
		private const string KEY_ShowedPromoList = "ShowedPromoList";
		private List<string> _showedPromoIds = null;
		// user_promo_ids
		
		private void LoadShowedPromoList()
		{
			// Loads once per instance; an empty or unreadable stored value is deleted and the list
			// starts empty.
			if (_showedPromoIds != null)
				return;
			
			_showedPromoIds = new List<string>();
			
			JSONArray ja = JSONClass.Parse(PlayerPrefs.GetString(KEY_ShowedPromoList)) as JSONArray;
			if (null == ja || 0 == ja.Count)
			{
				PlayerPrefs.DeleteKey(KEY_ShowedPromoList);
			}
			else
			{
				for (int i = 0; i < ja.Count; ++i)
				{
					_showedPromoIds.Add(ja[i]);
				}
			}
		}
		
		private StringBuilder _promoSB = new StringBuilder();
		/// <summary>
		/// Appends the id and rewrites the whole list to PlayerPrefs, e.g. ids a and b are saved as
		/// [a,b]; no duplicate check happens here, as CheckExistCompleteXPromotion filters shown
		/// ids before calling.
		/// </summary>
		private void RegistShowedPromo(string usrPromoId)
		{
			_showedPromoIds.Add(usrPromoId);

			_promoSB.Length = 0;
			for(int i=0; i<_showedPromoIds.Count; ++i)
			{
				if(0 < i)
					_promoSB.Append(",");
				_promoSB.Append(_showedPromoIds[i]);
			}
			
			PlayerPrefs.SetString(KEY_ShowedPromoList, "["+_promoSB.ToString()+"]");
		}
		#endregion
	}
}
