/*
 * Drives the promotion UI as a game would, each test starting app 1 afresh with StartApp on a
 * 1280x720 screen and running frames so answers and downloads arrive. Host.Opened records every
 * package or link the UI opens, and taps and GoToApp are checked through it. Host.RunFrame(1.1f)
 * lets delayed steps fire, such as the store link that follows a game's URL scheme. Screen sizes
 * are changed mid-test to switch the popup between landscape and portrait before SetInfo rebuilds
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CrossPromotion.Server;
using CrossPromotion.Static;
using CrossPromotion.UI;
using Example;
using Xunit;
using static CrossPromotion.Tests.TestGame;

namespace CrossPromotion.Tests
{
	public class UITests
	{
		[Fact]
		public void ImagesAreFetchedSharedAndFreed()
		{
			StartApp(1, NewPlayer());
			string url = Url + "img/icon76.png?pool";
			string missing = Url + "img/missing.png";
			Dictionary<string, Texture2D> got = new Dictionary<string, Texture2D>();
			UrlImageLoader.it.GetImage(url, (u, tex) => got[u] = tex, false);
			UrlImageLoader.it.GetImage(missing, (u, tex) => got[u] = tex, false);
			Game.RunFrames();
			Texture2D icon = got[url];
			Assert.Equal(76, icon.width);
			Assert.Null(got[missing]);

			Texture2D again = null;
			UrlImageLoader.it.GetImage(url, (u, tex) => again = tex, false);
			// A texture already loaded is handed back at once, with no frames run.
			Assert.Same(icon, again);
			UrlImageLoader.it.ReturnToPool(url);
			Assert.True(icon != null);
			// After two GetImage calls, the first return keeps the texture and the second destroys
			// it, which Unity's == null then reports.
			UrlImageLoader.it.ReturnToPool(url);
			Assert.True(icon == null);
			// A null URL is ignored without throwing.
			UrlImageLoader.it.ReturnToPool(null);
		}

		[Fact]
		public void PopupShowsCellsInBothLayoutsWithHelpAndClose()
		{
			StartApp(1, NewPlayer());
			Call(done => Manager.RequestUserPromo(done, "1", RequestType.Normal, Path.Auto));
			PopupCrossPromotion popup = Game.BuildPopup();
			popup.SetInfo();
			Game.RunFrames();

			// In landscape the event cell comes first, and the second cell sits beside it at x
			// 370.
			CellCrossPromotionInfo[] cells = Game.Cells(popup);
			Assert.Equal(2, cells.Length);
			Assert.IsType<CellCrossPromotionInfoEvent>(cells[0]);
			Assert.Equal("+50", cells[0].m_Txt[2].text);
			Assert.Equal("Try Beta", cells[1].m_Txt[1].text);
			Assert.True(cells[1].m_Img[1].enabled);
			Assert.False(cells[1].m_Txt[0].enabled);
			Assert.True(cells[1].m_Img[0].enabled);
			Assert.Equal(new Vector2(370, 0), cells[1].m_Transform.anchoredPosition);
			Assert.Equal("Help", popup.m_Txt[0].text);

			Screen.width = 720;
			Screen.height = 1280;
			popup.SetInfo();
			// Portrait stacks the cells, so the second moves to y -225 and the popup resizes to
			// 480 by 800.
			Assert.Equal(new Vector2(0, -225), Game.Cells(popup)[1].m_Transform.anchoredPosition);
			Assert.Equal(new Vector2(480, 800), popup.m_Transform.sizeDelta);
			Assert.Equal(new Vector2(146.3f, -281.6f), popup.m_Btn[0].transform.anchoredPosition);

			// Button 0 shows the help panel, button 2 hides it, and button 1 closes the popup
			// through OnClose.
			popup.m_Btn[0].onClick.Invoke();
			Assert.True(popup.m_Btn[2].gameObject.activeSelf);
			popup.m_Btn[2].onClick.Invoke();
			Assert.False(popup.m_Btn[2].gameObject.activeSelf);
			bool closed = false;
			popup.OnClose = () => closed = true;
			popup.m_Btn[1].onClick.Invoke();
			Assert.True(closed);

			// The order names promotion 7, which the statics don't hold: the list gets a null entry.
			StartApp(1, NewPlayer());
			Manager.GetXpromo(1).id = 7;
			Manager.GetXpromoOrderList()[0].xpromo_id_order = "7";
			popup.SetInfo();
			Screen.width = 720;
			Screen.height = 1280;
			popup.SetInfo();
			// The null entry yields no cell in either layout, so only the event cell remains.
			Assert.IsType<CellCrossPromotionInfoEvent>(Assert.Single(Game.Cells(popup)));
			closed = false;
			popup.m_Btn[1].onClick.Invoke();
			Assert.True(closed);
		}

		[Fact]
		public void UnavailableCellShowsDoneAndCoversFollowTheScroll()
		{
			StartApp(1, NewPlayer());
			PopupCrossPromotion popup = Game.BuildPopup();
			popup.SetInfo();
			// Setting google_chk on promotion 1 makes its cell show the done text and hide
			// m_Img[4].
			Manager.GetXpromo(1).google_chk = 1;
			popup.SetInfo();

			CellCrossPromotionInfo done = Game.Cells(popup)[1];
			Assert.Equal(1, done.index);
			Assert.True(done.m_Txt[0].enabled);
			Assert.False(done.m_Img[4].enabled);

			// Halfway along the horizontal scroll both end covers show, and at the far end (1)
			// cover 2 hides.
			popup.m_ScrollRect.onValueChanged.Invoke(new Vector2(0.5f, 0));
			Assert.True(popup.m_Img[2].enabled && popup.m_Img[3].enabled);
			popup.m_ScrollRect.onValueChanged.Invoke(new Vector2(1, 0));
			Assert.False(popup.m_Img[2].enabled);
			// A square 720 by 720 screen uses covers 4 and 5 instead, and at position 0 only cover
			// 4 shows.
			Screen.width = 720;
			Screen.height = 720;
			popup.SetInfo();
			popup.m_ScrollRect.onValueChanged.Invoke(new Vector2(0, 0));
			Assert.True(popup.m_Img[4].enabled);
			Assert.False(popup.m_Img[5].enabled);
		}

		[Fact]
		public void SelectingCellsStartsPromotionsAndOpensTheGameOrLink()
		{
			StartApp(1, NewPlayer());
			PopupCrossPromotion popup = Game.BuildPopup();
			popup.SetInfo();
			Game.RunFrames();

			// Tapping Beta's cell starts user promo 1 at status 1 and opens its URL scheme, then
			// its store link after a 1.1 s frame.
			Game.Tap(Game.Cells(popup)[1].m_Btn[0]);
			Game.RunFrames();
			Host.RunFrame(1.1f);
			Assert.Equal(1, Manager.GetUserPromo(1).status);
			Assert.Equal(new[] { "beta://open", "https://apps.example/beta" }, Host.Opened);

			Host.Opened.Clear();
			// The event cell starts promo 4 as a special offer and opens Gamma in the same two
			// steps.
			Game.Tap(Game.Cells(popup)[0].m_Btn[0]);
			Game.RunFrames();
			Host.RunFrame(1.1f);
			Assert.Equal((int)RequestType.SpOffer, Manager.GetUserPromo(4).type);
			Assert.Equal(new[] { "gamma://open", "https://apps.example/gamma" }, Host.Opened);

			Host.Opened.Clear();
			// With a link_url on the offer, a tap opens only that link, without waiting, and marks
			// promo 4 Expired.
			Manager.GetValidSpecialOffer().link_url = "https://offer.example/1";
			Game.Tap(Game.Cells(popup)[0].m_Btn[0]);
			Game.RunFrames();
			Assert.Equal((int)RequestType.Expired, Manager.GetUserPromo(4).type);
			Assert.Equal(new[] { "https://offer.example/1" }, Host.Opened);

			Host.Opened.Clear();
			// Once the offer is disabled, index 1 is a fresh clone for Gamma rather than the
			// prefab.
			Manager.GetXpromoApp(1).special_offer_enabled = 0;
			popup.SetInfo();
			CellCrossPromotionInfo clone = Game.Cells(popup)[1];
			Assert.NotSame(popup.m_PrefabCell, clone);
			Game.Tap(clone.m_Btn[0]);
			Host.RunFrame(1.1f);
			Assert.Equal(new[] { "gamma://open", "https://apps.example/gamma" }, Host.Opened);
		}

		[Fact]
		public void BadgeShowsTheOfferCountsDownAndDrawsTheIcon()
		{
			StartApp(1, NewPlayer());
			Badge badge = Game.BuildBadge();
			int clicks = 0, ends = 0;
			SpecialOffer offer = Manager.GetValidSpecialOffer();
			badge.SetInfo(() => clicks++, () => ends++, offer);
			Game.RunFrames();
			// With an offer, the badge shows its text, a days-left countdown and label sprite 1.
			// It draws the icon into m_Texture, with a clear pixel at column 1 beside white at
			// column 2.
			Assert.Equal("50 gems for Gamma!", badge.m_Txt[0].text);
			Assert.EndsWith(" days left", badge.m_Txt[1].text);
			Assert.Same(badge.m_LabelSprite[1], badge.m_Img[2].sprite);
			Assert.True(badge.m_Img[4].enabled);
			Assert.Equal(Color.white, badge.m_Texture.GetPixel(2, 180));
			Assert.Equal(Color.white, badge.m_Texture.GetPixel(77, 255));
			Assert.Equal(Color.clear, badge.m_Texture.GetPixel(1, 180));
			badge.m_Btn[0].onClick.Invoke();
			Assert.Equal(1, clicks);

			// An end 30 s ahead switches to a clock countdown starting 00:00:. Moving server time
			// 60 s on and running a frame then calls the end callback once.
			offer.ended = TimeManager.GetUtcNow().AddSeconds(30).ToString("yyyy-MM-dd HH:mm:ss");
			badge.SetInfo(() => clicks++, () => ends++, offer);
			Assert.StartsWith("00:00:", badge.m_Txt[1].text);
			TimeManager.serverTimeStamp += 60;
			Host.RunFrame(1.1f);
			Assert.Equal(1, ends);

			// With no offer the badge falls back to the default text and label sprite 0, and hides
			// the countdown.
			badge.SetInfo(null, null, null);
			Assert.Equal("Free gems!", badge.m_Txt[0].text);
			Assert.Same(badge.m_LabelSprite[0], badge.m_Img[2].sprite);
			Assert.False(badge.m_Txt[1].enabled);
		}

		[Fact]
		public void CellsGiveTheirImagesBackOnDispose()
		{
			StartApp(1, NewPlayer());
			PopupCrossPromotion popup = Game.BuildPopup();
			CellCrossPromotionInfo cell = popup.m_PrefabCell;
			CellCrossPromotionInfoEvent eventCell = popup.m_PrefabCellEvent;
			cell.SetInfo(0, Url + "img/banner.png?cell", Url + "img/reward.png?cell", "info", "+5", "go", CellCrossPromotionInfo.Status.None);
			eventCell.SetInfo(1, Url + "img/banner.png?event", Url + "img/icon76.png?event", Url + "img/reward.png?event", "offer", "+9", "", 2, true);
			Game.RunFrames();

			Assert.Equal("info", cell.m_Txt[1].text);
			Assert.Equal("+9", eventCell.m_Txt[2].text);
			Assert.True(eventCell.m_Img[2].enabled);
			Assert.Same(eventCell.event_labels[2].sprite, eventCell.m_Img[5].sprite);
			Sprite[] sprites = { cell.m_Img[0].sprite, cell.m_Img[4].sprite, eventCell.m_Img[0].sprite, eventCell.m_Img[7].sprite, eventCell.m_Img[8].sprite };
			// Dispose gives each image back to the loader, and with no other holder of these URLs
			// every texture is destroyed.
			cell.Dispose();
			eventCell.Dispose();
			Assert.All(sprites, sprite => Assert.True(sprite.texture == null));
		}

		[Fact]
		public void GoToAppLaunchesAnInstalledGameOrOpensItsStore()
		{
			StartApp(1, NewPlayer());
			// Started in the editor with One Store, app 2's package id takes the .onestore suffix.
			Assert.Equal("com.example.beta.onestore", Manager.GetPackageId(2, true));
			// On Android, GoToApp launches whichever package is installed, and with none installed
			// it opens the Play link. Back in the editor it opens the URL scheme and, only after a
			// 1.1 s frame, the store link.
			Application.platform = RuntimePlatform.Android;
			Host.InstalledPackages.Add("com.example.beta");
			Manager.GoToApp(2);
			Host.InstalledPackages.Clear();
			Host.InstalledPackages.Add("com.example.beta.onestore");
			Manager.GoToApp(2);
			Host.InstalledPackages.Clear();
			Manager.GoToApp(2);
			Application.platform = RuntimePlatform.WindowsEditor;
			Manager.GoToApp(2);
			Assert.DoesNotContain("https://apps.example/beta", Host.Opened);
			Host.RunFrame(1.1f);
			Assert.Equal(new[] { "com.example.beta", "com.example.beta.onestore", "https://play.example/beta", "beta://open", "https://apps.example/beta" }, Host.Opened);

			// Started on Android, the id has no suffix, and a missing game opens the One Store
			// link instead of the Play link.
			StartApp(1, NewPlayer(), platform: RuntimePlatform.Android);
			Assert.Equal("com.example.beta", Manager.GetPackageId(2, true));
			Host.InstalledPackages.Add("com.example.beta");
			Manager.GoToApp(2);
			Host.InstalledPackages.Clear();
			Manager.GoToApp(2);
			Assert.Equal(new[] { "com.example.beta", "https://onestore.example/beta" }, Host.Opened);
		}
	}
}
