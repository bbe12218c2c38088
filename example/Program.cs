// The game's part: builds, with blank art, the objects that a Unity prefab would hold and runs one Manager job per typed command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using CrossPromotion;
using CrossPromotion.Server;
using CrossPromotion.Static;
using CrossPromotion.UI;

namespace Example
{
	/// <summary>
	/// Wires the Manager to a local server, builds the popup and badge, and then runs one command
	/// for each line read from standard input, printing what the Manager and the UI report.
	/// </summary>
	public static class Game
	{
		/// <summary>
		/// Printed whenever a command throws Mistake, that is, when it is unknown or an argument is
		/// missing or does not parse.
		/// </summary>
		private const string COMMANDS = "session | install | stage N | play N | complete | confirm PROMO | start PROMO | types USERPROMO.. | cancel USERPROMO.. | banner shop|quit [APP] | list | offer | avail PROMO | contents PROMO | text KEY | goto APP | popup | select N | drag N D | help | close | scroll X Y | badge | badgebtn | wait N | promos";

		/// <summary>
		/// Built once in Main after the first frames have run; every UI command works on these two
		/// objects.
		/// </summary>
		public static PopupCrossPromotion Popup;
		public static Badge Badge;

		/// <summary>
		/// Takes the server URL, platform id and app id in that order, followed by optional
		/// key=value options.
		/// </summary>
		public static void Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: Example SERVER_URL PLATFORM_ID APP_ID [version=1.0.0] [platform=WindowsEditor|Android|IPhonePlayer] [market=GOOGLE|ONE_STORE] [installed=PKG,PKG] [screen=WxH] [prefs=FILE]");
				return;
			}
			// Each option is split at its first '=' only, so "prefs=a=b" gives prefs the value
			// "a=b"; an argument without '=' fails on pair[1], and a repeated key fails in
			// ToDictionary, either of which ends the program before Init.
			Dictionary<string, string> options = args.Skip(3).Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
			string option(string key, string defaultValue) => options.TryGetValue(key, out string value) ? value : defaultValue;

			Application.platform = Enum.Parse<RuntimePlatform>(option("platform", "WindowsEditor"));
			// The comma list drops empty entries, so the default "" adds no package.
			Host.InstalledPackages.UnionWith(option("installed", "").Split(',', StringSplitOptions.RemoveEmptyEntries));
			// "720x1280" gives width 720 and height 1280, which makes BuildPopup give the cells
			// vertical buttons.
			string[] screen = option("screen", "1280x720").Split('x');
			Screen.width = int.Parse(screen[0]);
			Screen.height = int.Parse(screen[1]);
			// Init is given DEPLOY.DEV, so this is the address that Request.Co_Request posts to.
			Request.ServerUrls[DEPLOY.DEV] = args[0];
			Host.PrefsFile = option("prefs", null);

			// int.Parse throws when the app id is not a number.
			Manager.Init(isSuccess => Console.WriteLine("init: " + isSuccess), DEPLOY.DEV, args[1], int.Parse(args[2]), option("version", "1.0.0"),
				"example-device", Enum.Parse<ANDROID_MARKET>(option("market", "GOOGLE")), req =>
				{
					Console.WriteLine("request failed: " + req.api + " " + req.error.code + " " + req.error.msg);
					// Returning true makes Co_Request also call the failed request's own callback
					// with false; returning false would leave that callback uncalled.
					return true;
				});
			Manager.AddListener_ShowCompletePopup(ids => Console.WriteLine("complete popup: promos [" + string.Join(",", ids) + "]"));
			Manager.AddListener_SessionCallback(isExist => Console.WriteLine("session: complete promo exists " + isExist));
			// Drains any requests and downloads already under way before the popup and badge are
			// built.
			RunFrames();

			Popup = BuildPopup();
			Badge = BuildBadge();

			string line;
			// ReadLine gives null at the end of input, which ends the program.
			while ((line = Console.ReadLine()) != null)
			{
				// The '#' check runs on the untrimmed line, so "  #x" is not skipped; it runs as
				// the command "#x", which is unknown and prints the command list.
				if (line.Trim().Length == 0 || line.StartsWith("#"))
					continue;
				Console.WriteLine("> " + line);
				// Only Mistake is caught; any other exception from the Manager or the UI ends the
				// program.
				try
				{
					// Runs of spaces are dropped, so the first token is always the command word.
					Run(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
				}
				catch (Mistake)
				{
					Console.WriteLine("commands: " + COMMANDS);
				}
				// Lets the requests a command started finish before the next line is read, so each
				// answer prints under the command that caused it.
				RunFrames();
			}
		}

		/// <summary>Runs frames until no request or image download is out.</summary>
		public static void RunFrames()
		{
			// The request component is looked up by object name on every call, so RunFrames can
			// work only once that object exists.
			Request request = GameObject.Find("XPromoServerRequestManager").GetComponent<Request>();
			// The loop always runs at least one frame, even when nothing is waiting.
			do
			{
				Host.RunFrame();
				Thread.Sleep(2);
			} while (request.IsWaitingForServerResponse() || Host.Waiting);
		}

		private static void Run(string[] cmd)
		{
			// A missing argument throws Mistake, which makes Main print the command list.
			string word(int i) => i < cmd.Length ? cmd[i] : throw new Mistake();
			// A non-numeric argument also throws Mistake: "stage x" prints the command list
			// instead of sending an event.
			int arg(int i) => int.TryParse(word(i), out int value) ? value : throw new Mistake();
			// Parsed with the invariant culture, so "1.5" is read and "1,5" throws Mistake.
			float number(int i) => float.TryParse(word(i), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : throw new Mistake();
			switch (cmd[0])
			{
			case "session": Manager.StartSession(); break;
			case "install": Console.WriteLine("install: " + Manager.SendInstallEvent()); break;
			case "stage": Console.WriteLine("stage clear: " + Manager.SendStageClearEvent(arg(1))); break;
			case "play": Console.WriteLine("stage play: " + Manager.SendStagePlayEvent(arg(1))); break;
			case "complete": Console.WriteLine("complete sent: " + Manager.SendToServerCompleteXPromo()); break;
			case "confirm":
				// The typed number is looked up with GetUserPromo, and a number the player has no
				// entry for prints a message instead of confirming.
				UserPromo confirmed = Manager.GetUserPromo(arg(1));
				if (confirmed == null)
					Console.WriteLine("confirm: the player has no promotion " + arg(1));
				else
					Manager.SendXPromoRewardConfirmDone(confirmed);
				break;
			// The promotion id is sent as text, with the Normal request type and Path.Auto.
			case "start": Manager.RequestUserPromo(Done("start"), arg(1).ToString(), RequestType.Normal, CrossPromotion.Server.Path.Auto); break;
			// With no ids after the word, an empty array is sent instead of throwing Mistake.
			case "types": Manager.UpdateUserPromoTypes(Done("types"), cmd.Skip(1).ToArray()); break;
			case "cancel": Manager.RequestCancelUserPromos(Done("cancel"), cmd.Skip(1).ToArray()); break;
			case "banner":
				// Any word other than "shop" selects POPUP_QUIT; APP defaults to -1, and a
				// non-numeric APP throws Mistake.
				BannerInfo banner = Manager.GetXPromotionBannerInfo(word(1) == "shop" ? BannerInfo.Position.SHOP : BannerInfo.Position.POPUP_QUIT, cmd.Length > 2 ? arg(2) : -1);
				Console.WriteLine(banner == null ? "banner: none" : "banner: app " + banner.app_id + " " + banner.app_name + " promo " + banner.promo_id + " " + banner.banner_img_url);
				break;
			case "list":
				SpecialOffer offer = Manager.GetValidSpecialOffer();
				// When there is a valid special offer its related promotion id is passed,
				// otherwise 0.
				foreach (Xpromo xpromo in Manager.GetValidCrossPromotionInfoList(offer != null ? offer.related_xpromo_id : 0))
					Console.WriteLine("promotion " + xpromo.id + ": app " + xpromo.src_app_id + " -> " + xpromo.dest_app_id + " " + xpromo.rqre_key + " " + xpromo.banner_text);
				foreach (XpromoOrder order in Manager.GetXpromoOrderList())
					Console.WriteLine("order " + order.order + ": app " + order.dest_app_id + " promos " + order.xpromo_id_order);
				break;
			case "offer":
				SpecialOffer valid = Manager.GetValidSpecialOffer();
				Console.WriteLine("special offer enabled: " + Manager.IsSpecialOfferEnabled() + ", valid: " + (valid == null ? "none" : valid.id + " for promo " + valid.related_xpromo_id + " (" + valid.speech_bubble + ")"));
				// Only run when an offer is valid, because the related promotion id is read from
				// it.
				if (valid != null)
					Console.WriteLine("static: " + (Manager.GetSpecialOfferStatic(valid.related_xpromo_id) != null) + ", player's: " + (Manager.GetUserSpecialOfferPromo(valid.related_xpromo_id) != null));
				break;
			case "avail":
				Xpromo promo = Manager.GetXpromo(arg(1));
				// For an unknown promotion only the availability is printed, since the apps and
				// the version are read from the promotion itself.
				Console.WriteLine("available: " + Manager.IsAvailableXPromotion(arg(1)) + (promo == null ? "" : ", same apps: [" + string.Join(",", Manager.FindXpromDataSameWith(promo.src_app_id, promo.dest_app_id).Select(x => x.id)) + "], version against " + promo.google_c_ver + ": " + Manager.CompareVersion(promo.google_c_ver)));
				break;
			case "contents": Console.WriteLine("contents: " + Manager.GetXPromoContents(arg(1).ToString())); break;
			case "text": Console.WriteLine("text: " + Manager.GetUIText(word(1))); break;
			case "goto":
				// Prints the package id for both markets before opening the app.
				Console.WriteLine("package: " + Manager.GetPackageId(arg(1)) + ", other market: " + Manager.GetPackageId(arg(1), true));
				Manager.GoToApp(arg(1));
				break;
			case "popup":
				Popup.SetInfo();
				// Runs frames between SetInfo and printing so that requests and downloads started
				// by SetInfo have finished when the popup is printed.
				RunFrames();
				PrintPopup();
				break;
			// Cell throws Mistake when no shown cell has that index.
			case "select": Tap(Cell(arg(1)).m_Btn[0]); break;
			case "drag":
				// The cast holds because BuildPopup builds both cell prefabs with scrollable
				// buttons.
				ScrollableButton dragged = (ScrollableButton)Cell(arg(1)).m_Btn[0];
				Vector3 start = dragged.transform.position;
				// Moves only along the button's axis: a horizontal button at x=100 with "drag 2
				// -50" is dropped at x=50.
				Vector3 moved = dragged.horizontal ? new Vector3(start.x + number(2), start.y, start.z) : new Vector3(start.x, start.y + number(2), start.z);
				dragged.OnPointerDown(new PointerEventData());
				dragged.transform.position = moved;
				// The drop names the dragged button as pointerDrag, and the position is then put
				// back so the next command finds the cell where it was.
				dragged.OnDrop(new PointerEventData { pointerDrag = dragged.gameObject });
				dragged.transform.position = start;
				break;
			// Buttons follow BuildPopup's order: 0 is help, 1 is close and 2 is helpClose, whose
			// active state shows whether the help bubble is open.
			case "help": Popup.m_Btn[0].onClick.Invoke(); Console.WriteLine("help bubble: " + Popup.m_Btn[2].gameObject.activeSelf); break;
			case "close": Popup.m_Btn[1].onClick.Invoke(); break;
			case "scroll":
				// Calls the scroll listener directly, which BuildPopup wired to
				// OnScrollEventForCover; the images from index 2 on are the four covers.
				Popup.m_ScrollRect.onValueChanged.Invoke(new Vector2(number(1), number(2)));
				Console.WriteLine("covers: " + Shown(Popup.m_Img.Skip(2)));
				break;
			case "badge":
				// The current special offer is passed as is and may be null.
				Badge.SetInfo(() => Console.WriteLine("badge clicked"), () => Console.WriteLine("badge timer ended"), Manager.GetValidSpecialOffer());
				RunFrames();
				PrintBadge();
				break;
			case "badgebtn": Badge.m_Btn[0].onClick.Invoke(); break;
			case "wait":
				// Runs ten frames of 0.1 seconds per second asked, each followed by 100 ms of
				// sleep: "wait 3" runs 30 frames, about three seconds of both game and real time.
				for (int i = 0; i < arg(1) * 10; ++i)
				{
					Host.RunFrame(0.1f);
					Thread.Sleep(100);
				}
				PrintBadge();
				break;
			case "promos":
				// Probes user promotion ids 1 to 999 one by one, so an entry with any other id is
				// not listed.
				for (int id = 1; id < 1000; ++id)
				{
					UserPromo user = Manager.GetUserPromo(id);
					if (user != null)
						Console.WriteLine("user promo " + user.id + ": promo " + user.promo_id + " status " + user.status + " type " + user.type + " val " + user.val + " expired " + user.expired);
				}
				break;
			default: throw new Mistake();
			}
		}

		/// <summary>A typed command that is unknown or lacks an argument.</summary>
		private sealed class Mistake : Exception { }

		private static CellCrossPromotionInfo Cell(int index)
		{
			// FirstOrDefault gives null when no shown cell has the index, and ?? turns that into
			// Mistake.
			return Cells(Popup).FirstOrDefault(cell => cell.index == index) ?? throw new Mistake();
		}

		private static Request.Callback Done(string name)
		{
			// Prints the request name with its result, for example "start: True".
			return isSuccess => Console.WriteLine(name + ": " + isSuccess);
		}

		/// <summary>The popup's shown cells, by index.</summary>
		public static CellCrossPromotionInfo[] Cells(PopupCrossPromotion popup)
		{
			// Children that lack the cell component or are inactive are skipped, and the rest are
			// sorted by index.
			return popup.m_Rt[0].Cast<RectTransform>().Select(t => t.GetComponent<CellCrossPromotionInfo>()).Where(cell => cell != null && cell.gameObject.activeSelf).OrderBy(cell => cell.index).ToArray();
		}

		/// <summary>Presses a button and clicks it, as a tap does.</summary>
		public static void Tap(Button button)
		{
			// Sends the press and then the click, the two events a real tap produces.
			button.OnPointerDown(new PointerEventData());
			button.OnPointerClick(new PointerEventData());
		}

		private static string Shown(IEnumerable<Graphic> graphics)
		{
			// Only enabled graphics are listed; a text named TXT_info holding two lines prints as
			// TXT_info="first\nsecond" with the newline escaped, and a null text prints as empty
			// quotes.
			return string.Join(" ", graphics.Where(g => g.enabled).Select(g => g is Text ? g.name + "=\"" + ((Text)g).text?.Replace("\n", "\\n") + "\"" : g.name));
		}

		private static void PrintPopup()
		{
			Console.WriteLine("popup: " + Shown(Popup.m_Txt) + " " + Shown(Popup.m_Img) + " size " + Popup.m_Transform.sizeDelta);
			foreach (CellCrossPromotionInfo cell in Cells(Popup))
			{
				// An enabled IMG_doing means "doing", otherwise an enabled TXT_confirm_label means
				// "done", otherwise "new"; the event cell has no TXT_confirm_label, so it is never
				// reported as done.
				string status = cell.m_Img.Any(image => image.enabled && image.name == "IMG_doing") ? "doing" : cell.m_Txt.Any(text => text.enabled && text.name == "TXT_confirm_label") ? "done" : "new";
				Console.WriteLine("cell " + cell.index + (cell is CellCrossPromotionInfoEvent ? " (special offer)" : "") + " " + status + " at " + cell.m_Transform.anchoredPosition + ": " + Shown(cell.m_Txt) + " " + Shown(cell.m_Img));
			}
		}

		private static void PrintBadge()
		{
			// Prints the index of the IMG_text sprite within m_LabelSprite, or -1 when it is none
			// of them; this works because every BlankSprite call makes a separate sprite.
			Console.WriteLine("badge: " + Shown(Badge.m_Txt) + " " + Shown(Badge.m_Img) + " label " + Array.IndexOf(Badge.m_LabelSprite, Badge.m_Img[2].sprite));
		}

		/// <summary>A UIMono on a new, inactive object, with one child object per button, image and text; activate it once its fields are set.</summary>
		public static T Build<T>(string name, Transform parent, string[] buttons, string[] images, string[] texts, bool scrollable = false) where T : UIMono, new()
		{
			GameObject go = new GameObject(name);
			go.SetActive(false);
			go.transform.SetParent(parent);
			T ui = go.AddComponent<T>();
			// Children are named with BTN_, IMG_ and TXT_ prefixes, and the order of each name
			// list sets the array indices used elsewhere, such as m_Btn[0].
			ui.m_Btn = buttons.Select(child => scrollable ? Child<ScrollableButton>(go, "BTN_" + child) : Child<Button>(go, "BTN_" + child)).ToArray();
			ui.m_Img = images.Select(child => Child<Image>(go, "IMG_" + child)).ToArray();
			ui.m_Txt = texts.Select(child => Child<Text>(go, "TXT_" + child)).ToArray();
			// Empty arrays instead of null, for the fields this builder does not fill.
			ui.m_If = new InputField[0];
			ui.m_Rt = new RectTransform[0];
			return ui;
		}

		private static T Child<T>(GameObject parent, string name) where T : Component, new()
		{
			GameObject go = new GameObject(name);
			go.transform.SetParent(parent.transform);
			return go.AddComponent<T>();
		}

		private static Sprite BlankSprite()
		{
			// A 4x4 texture with its pivot at the corner; every call returns a new sprite, so
			// sprites can be told apart by reference.
			return Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
		}

		public static PopupCrossPromotion BuildPopup()
		{
			// With no parent, the popup is a root object.
			PopupCrossPromotion popup = Build<PopupCrossPromotion>("PopupCrossPromotion", null, new[] { "help", "close", "helpClose" },
				new[] { "wood_pattern_1", "wood_pattern_2", "Cover_R", "Cover_L", "Cover_T", "Cover_B" }, new[] { "help_label", "label_top", "label_bottom" });
			GameObject container = new GameObject("container");
			container.transform.SetParent(popup.gameObject.transform);
			// Replaces the empty m_Rt from Build; the cell prefabs and the shown cells live under
			// this container.
			popup.m_Rt = new[] { container.transform };
			popup.m_ScrollRect = Child<ScrollRect>(popup.gameObject, "SR_brown_bg");
			popup.m_ScrollRect.onValueChanged.AddListener(popup.OnScrollEventForCover);
			// Every image except wood_pattern_1 starts disabled, which covers the second pattern
			// and the four covers.
			foreach (Image hidden in popup.m_Img.Skip(1))
				hidden.enabled = false;

			popup.m_PrefabCell = Build<CellCrossPromotionInfo>("CellCrossPromotionInfo", popup.m_Rt[0], new[] { "collider" },
				new[] { "banner", "doing", "bg", "confirm", "reward_icon" }, new[] { "confirm_label", "info", "reward_label" }, true);
			// The event cell is built twice as wide as the normal cell.
			popup.m_PrefabCell.gameObject.transform.sizeDelta = new Vector2(185, 225);
			popup.m_PrefabCellEvent = Build<CellCrossPromotionInfoEvent>("CellCrossPromotionInfoEvent", popup.m_Rt[0], new[] { "collider" },
				new[] { "banner", "bg", "doing", "text_bg", "confirm", "Event", "TimeBack", "game_icon", "reward_icon" }, new[] { "info", "event_label", "reward_label" }, true);
			popup.m_PrefabCellEvent.gameObject.transform.sizeDelta = new Vector2(370, 225);
			foreach (ScrollableButton button in new[] { popup.m_PrefabCell.m_Btn[0], popup.m_PrefabCellEvent.m_Btn[0] })
			{
				// A portrait or square screen gives vertical buttons: the default 1280x720 gives
				// horizontal ones.
				button.vertical = Screen.width <= Screen.height;
				button.horizontal = !button.vertical;
			}
			CellCrossPromotionInfoEvent cellEvent = popup.m_PrefabCellEvent;
			// One label image for each LabelStatus value below MAX, each with its own blank
			// sprite.
			cellEvent.event_labels = Enumerable.Range(0, (int)CellCrossPromotionInfoEvent.LabelStatus.MAX).Select(i => Child<Image>(cellEvent.gameObject, "IMG_label_" + i)).ToArray();
			foreach (Image label in cellEvent.event_labels)
				label.sprite = BlankSprite();
			// The prefabs stay inactive in the hierarchy until the popup itself is activated at
			// the end, and only then does Awake run for each of them.
			popup.m_PrefabCell.gameObject.SetActive(true);
			cellEvent.gameObject.SetActive(true);
			// OnClose is set before activation, so it is in place before the popup can first be
			// used.
			popup.OnClose = () => Console.WriteLine("popup closed");
			popup.gameObject.SetActive(true);
			return popup;
		}

		public static Badge BuildBadge()
		{
			Badge badge = Build<Badge>("Badge", null, new[] { "collider" }, new[] { "Bg", "box_front", "text", "speechbubble", "gameIcon", "time_bg" }, new[] { "speech", "time" });
			// One separate sprite per LabelStatus value below MAX, so PrintBadge can report which
			// label is shown by its index.
			badge.m_LabelSprite = Enumerable.Range(0, (int)Badge.LabelStatus.MAX).Select(i => BlankSprite()).ToArray();
			badge.m_Texture = new Texture2D(128, 256);
			badge.gameObject.SetActive(true);
			return badge;
		}
	}
}
