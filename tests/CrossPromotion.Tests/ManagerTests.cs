/*
 * xUnit facts that drive Manager through the TestGame helpers: each test calls StartApp, often
 * calls Game.RunFrames before reading results, and asserts on Manager's getters and on what
 * TestGame records in InitResult, Errors, Sessions and Completed. Some tests pass one player
 * string to several StartApp calls, some with keepPrefs: true, to check what carries from one
 * start to the next. Others swap server URLs, Application.platform or Console.Error to reach
 * failure paths.
 */
using System.Linq;
using UnityEngine;
using CrossPromotion.Server;
using CrossPromotion.Static;
using Example;
using Xunit;
using static CrossPromotion.Tests.TestGame;

namespace CrossPromotion.Tests
{
	public class ManagerTests
	{
		[Fact]
		public void InitLoadsStaticsAndPromosOrFailsWithoutServer()
		{
			StartApp(1, NewPlayer());
			Assert.True(InitResult);
			Assert.True(Manager.IsInitialized());
			Assert.Equal("Alpha", Manager.GetXpromoApp(1).name);

			// Port 1 on localhost is expected to refuse the connection, so init fails and Single()
			// requires exactly one recorded error, from requestStatics.
			StartApp(1, NewPlayer(), url: "http://localhost:1/");
			Assert.False(InitResult);
			Assert.False(Manager.IsInitialized());
			Assert.Equal(Request.API.requestStatics, Errors.Single().api);
		}

		[Fact]
		public void StaticsAreKeptAndNotSentAgain()
		{
			string player = NewPlayer();
			StartApp(1, player);
			Assert.Equal("app:1,xpromo:1,app_frequency:1,banner:1,ui_text:1,xpromo_order:1,special_offer:1", new Statics().GetLocalSavedVersions());

			// Overwriting the stored ui_text table before a keepPrefs start, then reading "kept",
			// shows the local copy is used when the server sends no newer table.
			PlayerPrefs.SetString("XPromoStatic_ui_text", "[{\"id\":\"DAYS_LEFT\",\"text\":\"kept\"}]");
			StartApp(1, player, keepPrefs: true);
			Assert.Equal("kept", Manager.GetUIText("DAYS_LEFT"));
			Assert.Equal("Alpha", Manager.GetXpromoApp(1).name);
		}

		[Fact]
		public void InstallPromotionCompletesInTheOtherAppAndRewardsOnce()
		{
			string player = NewPlayer();
			StartApp(1, player);
			Assert.True(Call(done => Manager.RequestUserPromo(done, "1", RequestType.Normal, Path.TreasurePopup_Normal)));
			Assert.Equal(1, Manager.GetUserPromo(1).status);
			Assert.Equal(1, Manager.GetUserPromo(2).status);

			// Starting app 2 for the same player and running the session reports promotion 1 as
			// completed and gives it status 2, the status the server sets on completion.
			StartApp(2, player);
			Manager.StartSession();
			Game.RunFrames();
			Assert.Equal(new[] { false }, Sessions);
			Assert.Equal(new[] { 1 }, Completed.Single());
			Assert.Equal(2, Manager.GetUserPromo(1).status);

			StartApp(1, player);
			// A null session listener must still let the session run and report promotion 1.
			Manager.AddListener_SessionCallback(null);
			Manager.StartSession();
			Game.RunFrames();
			Assert.Equal(new[] { 1 }, Completed.Single());

			StartApp(1, player);
			Manager.StartSession();
			Game.RunFrames();
			Assert.Equal(new[] { true }, Sessions);
			Assert.Equal(new[] { 1 }, Completed.Single());

			// Only with kept prefs does the earlier report carry over, and the completion is then
			// recorded with no ids.
			StartApp(1, player, keepPrefs: true);
			Manager.StartSession();
			Game.RunFrames();
			Assert.Empty(Completed.Single());

			// After confirming the reward, a start without kept prefs still reads val "999" and
			// reports nothing, so the confirmation is held on the server, not only locally.
			Manager.SendXPromoRewardConfirmDone(Manager.GetUserPromo(1));
			Game.RunFrames();
			StartApp(1, player);
			Manager.StartSession();
			Game.RunFrames();
			Assert.Equal("999", Manager.GetUserPromo(1).val);
			Assert.Empty(Completed.Single());
		}

		[Fact]
		public void StageClearAndPlayCountCompleteTheirPromotions()
		{
			string player = NewPlayer();
			StartApp(1, player);
			Call(done => Manager.RequestUserPromos(done, new[] { "2", "3" }, new[] { RequestType.Normal, RequestType.Normal }, new[] { Path.Auto, Path.Auto }));

			StartApp(2, player);
			// In app 2, a clear of stage 4 and two plays do not yet complete anything; after a
			// restart the play count reads back as val "2".
			Assert.False(Manager.SendStageClearEvent(4));
			Assert.False(Manager.SendStagePlayEvent(2));
			Game.RunFrames();
			StartApp(2, player);
			Assert.Equal("2", Manager.GetUserPromo(3).val);

			// One more play and a clear of stage 5 both return true; the completion is only sent
			// by SendToServerCompleteXPromo, and a second call finds nothing left and returns
			// false.
			Assert.True(Manager.SendStagePlayEvent(1));
			Assert.True(Manager.SendStageClearEvent(5));
			Game.RunFrames();
			Assert.True(Manager.SendToServerCompleteXPromo());
			Game.RunFrames();
			Assert.Equal(new[] { 2, 3 }, Completed.Single().OrderBy(id => id));
			Assert.Equal(2, Manager.GetUserPromo(2).status);
			Assert.Equal(2, Manager.GetUserPromo(3).status);
			Assert.False(Manager.SendToServerCompleteXPromo());
		}

		[Fact]
		public void SpecialOfferPromotionChangesTypeAndIsCancelled()
		{
			StartApp(1, NewPlayer());
			Assert.Null(Manager.GetUserSpecialOfferPromo(4));
			Call(done => Manager.RequestUserPromo(done, "4", RequestType.SpOffer, Path.TreasurePopup_SpecialOffer));
			UserPromo offer = Manager.GetUserPromo(4);
			Assert.Equal((int)RequestType.SpOffer, offer.type);
			Assert.Equal(1, Manager.GetUserSpecialOfferPromo(4).id);
			Assert.Equal(0, Manager.GetUserPromo(5).type);

			// The unknown id is included on purpose: the server skips ids it does not hold, so the
			// call still succeeds and the real promotion becomes Expired.
			Assert.True(Call(done => Manager.UpdateUserPromoTypes(done, new[] { offer.id, "unknown" })));
			Assert.Equal((int)RequestType.Expired, Manager.GetUserPromo(4).type);
			Assert.True(Call(done => Manager.RequestCancelUserPromos(done, new[] { offer.id })));
			// Status 3 is what the server sets on cancel.
			Assert.Equal(3, Manager.GetUserPromo(4).status);
		}

		[Fact]
		public void BannersComeFromTheirSlotTheOfferOrTheFrequency()
		{
			StartApp(1, NewPlayer());
			BannerInfo shop = Manager.GetXPromotionBannerInfo(BannerInfo.Position.SHOP, 2);
			Assert.Equal(1, shop.promo_id);
			Assert.EndsWith("?banner1", shop.banner_img_url);
			Assert.EndsWith("?banner2", Manager.GetXPromotionBannerInfo(BannerInfo.Position.POPUP_QUIT, 2).banner_img_url);
			Assert.EndsWith("?banner3", Manager.GetXPromotionBannerInfo(BannerInfo.Position.SHOP, 3).banner_img_url);
			// App 3 has no POPUP_QUIT banner matching the asserted pattern, so the URL read here
			// ends in "?freq2_2".
			Assert.EndsWith("?freq2_2", Manager.GetXPromotionBannerInfo(BannerInfo.Position.POPUP_QUIT, 3).banner_img_url);
			// With no app given, the banner may point to either app 2 or app 3, so only membership
			// is asserted.
			Assert.Contains(Manager.GetXPromotionBannerInfo(BannerInfo.Position.SHOP).app_id, new[] { 2, 3 });
			Assert.Null(Manager.GetXPromotionBannerInfo(BannerInfo.Position.SHOP, 1));
		}

		[Fact]
		public void PromotionListLeavesTheSpecialOffersAppOut()
		{
			StartApp(1, NewPlayer());
			Assert.Equal(new[] { 2, 3 }, Manager.GetXpromoOrderList().Select(order => order.dest_app_id));
			Assert.Equal(new[] { 1, 4 }, Manager.GetValidCrossPromotionInfoList(0).Select(xpromo => xpromo.id));
			// Passing 4 instead of 0 drops xpromo 4 from the list.
			Assert.Equal(new[] { 1 }, Manager.GetValidCrossPromotionInfoList(4).Select(xpromo => xpromo.id));
		}

		[Fact]
		public void SpecialOfferIsValidOnlyWhereEnabledAndUnrewarded()
		{
			StartApp(1, NewPlayer());
			Assert.True(Manager.IsSpecialOfferEnabled());
			Assert.Equal(1, Manager.GetValidSpecialOffer().id);
			Assert.NotNull(Manager.GetSpecialOfferStatic(4));
			SpecialOffer offer = Manager.GetValidSpecialOffer();
			// Manager hands out its own instance, so editing its condition here changes what
			// GetValidSpecialOffer checks; Assert.Same confirms the same object comes back once
			// stage 4 is cleared.
			offer.condition_type = 2;
			offer.condition_value = 3;
			Assert.Null(Manager.GetValidSpecialOffer());
			Manager.SendStageClearEvent(4);
			Assert.Same(offer, Manager.GetValidSpecialOffer());

			// Application.platform is static and set here without being restored inside this test.
			Application.platform = RuntimePlatform.IPhonePlayer;
			Assert.Null(Manager.GetValidSpecialOffer());
			StartApp(3, NewPlayer());
			Assert.False(Manager.IsSpecialOfferEnabled());
		}

		[Fact]
		public void AvailabilityFollowsTheInstallPromotionAndVersions()
		{
			string player = NewPlayer();
			StartApp(1, player);
			Assert.True(Manager.IsAvailableXPromotion(1));
			Assert.False(Manager.IsAvailableXPromotion(2));
			Assert.False(Manager.IsAvailableXPromotion(6));
			Assert.Equal(new[] { 1, 2, 3 }, Manager.FindXpromDataSameWith(1, 2).Select(xpromo => xpromo.id).OrderBy(id => id));
			Assert.Equal(-1, Manager.CompareVersion("1.0.10"));
			// The two results differ in sign, so "1.0.10" and "0.9.9" fall on opposite sides of
			// the version they are compared against.
			Assert.Equal(1, Manager.CompareVersion("0.9.9"));

			Call(done => Manager.RequestUserPromo(done, "1", RequestType.Normal, Path.Auto));
			StartApp(2, player);
			Manager.AddListener_ShowCompletePopup(null);
			System.IO.TextWriter stderr = System.Console.Error;
			System.IO.StringWriter log = new System.IO.StringWriter();
			System.Console.SetError(log);
			Manager.StartSession();
			Game.RunFrames();
			System.Console.SetError(stderr);
			Assert.DoesNotContain("NullReferenceException", log.ToString());
			StartApp(1, player);
			// Once promotion 1 is completed, availability moves from xpromo 1 to xpromo 2.
			Assert.False(Manager.IsAvailableXPromotion(1));
			Assert.True(Manager.IsAvailableXPromotion(2));
		}

		[Fact]
		public void TextsFillTheirPlaceholders()
		{
			StartApp(1, NewPlayer());
			Assert.Equal("days left", Manager.GetUIText("DAYS_LEFT"));
			// An unknown key comes back as the key itself.
			Assert.Equal("NO_SUCH_KEY", Manager.GetUIText("NO_SUCH_KEY"));
			Assert.Equal("Clear stage 5 in Beta to get 10 Alpha gems", Manager.GetXPromoContents("2"));
			StartApp(2, NewPlayer());
			// The same xpromo text reads differently when started as app 2, so the placeholders
			// depend on the current app.
			Assert.Equal("Clear stage 5 for 10 Alpha gems in Alpha", Manager.GetXPromoContents("2"));
		}

		[Fact]
		public void FailedRequestGoesToTheCheckErrorListener()
		{
			StartApp(1, NewPlayer());
			// The URL is broken after StartApp so init succeeds and only the later request fails.
			Request.ServerUrls[DEPLOY.DEV] = "http://localhost:1/";
			Request request = GameObject.Find("XPromoServerRequestManager").GetComponent<Request>();
			bool? result = null;
			Manager.RequestUserPromo(isSuccess => result = isSuccess, "1", RequestType.Normal, Path.Auto);
			Assert.True(request.IsWaitingForServerResponse());
			Game.RunFrames();
			Assert.False(request.IsWaitingForServerResponse());
			Assert.False(result);
			Assert.Equal(Request.API.requestUserPromos, Errors.Single().api);
			Assert.Contains("1", Errors.Single().parameters[Request.Parameter.xpromo_ids].ToString().Split(','));
			Assert.NotNull(Errors.Single().error.msg);

			// With CheckErrorAnswer false, the failed request never calls its callback, so result
			// stays null.
			CheckErrorAnswer = false;
			result = null;
			Manager.RequestUserPromo(isSuccess => result = isSuccess, "1", RequestType.Normal, Path.Auto);
			Game.RunFrames();
			Assert.Null(result);
		}
	}
}
