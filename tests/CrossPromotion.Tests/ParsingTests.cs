/*
 * Checks three pieces without a server round trip. It covers how a Batch turns request arguments
 * into JSON, how Model merges user promo sets from raw text or parsed JSON, and how
 * ScrollableButton tells a tap from a drag by the distance between press and drop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using CrossPromotion.Server;
using CrossPromotion.SimpleJSON;
using CrossPromotion.UI;
using Xunit;

namespace CrossPromotion.Tests
{
	public class ParsingTests
	{
		[Fact]
		public void BatchEncodesArgsAndLeavesNullsOut()
		{
			Dictionary<Request.Parameter, object> args = new Dictionary<Request.Parameter, object>()
			{
				{ Request.Parameter.app_id, 3 },
				{ Request.Parameter.c_v, null },
				{ Request.Parameter.platform_id, "p\"1" },
			};
			// Values are written as strings (3 becomes "3"), the null c_v entry is dropped, the
			// quote is escaped, and args comes before api.
			Assert.Equal("{\"args\":{\"app_id\":\"3\",\"platform_id\":\"p\\\"1\"},\"api\":\"requestStatics\"}", new Batch("requestStatics", args).EncodeToJSONClass().ToString());
		}

		[Fact]
		public void ModelMergesByKeyAndKeepsTheLowestStatusPerPromo()
		{
			Model model = new Model();
			Assert.True(model.ParseServerResponse(Request.API.requestAllUserPromos, "{\"user_promo_set\":{\"1\":{\"id\":\"1\",\"promo_id\":7,\"status\":1},\"2\":{\"id\":\"2\",\"promo_id\":7,\"status\":2}}}"));
			// The second parse replaces key "1" rather than adding it, so the set keeps two
			// entries. With statuses now 3 and 2, the lookup for promo 7 points at entry "2".
			Assert.True(model.Parse(JSON.Parse("{\"user_promo_set\":{\"1\":{\"id\":\"1\",\"promo_id\":7,\"status\":3}}}") as JSONClass));

			Assert.Equal(2, model.userPromoSet.Count);
			Assert.Equal(3, model.userPromoSet["1"].status);
			Assert.Equal("2", model.userPromoSetByXPromoID[7].id);
			// An empty byte answer is a failed parse.
			Assert.False(model.ParseServerResponse(Request.API.requestAllUserPromos, new byte[0]));
		}

		[Fact]
		public void ScrollableButtonClicksOncePerPressAndOnShortDrops()
		{
			ScrollableButton button = new GameObject("button").AddComponent<ScrollableButton>();
			button.horizontal = true;
			int clicks = 0;
			button.onClick.AddListener(() => clicks++);
			PointerEventData drag = new PointerEventData() { pointerDrag = button.gameObject };

			button.OnPointerDown(drag);
			button.OnPointerClick(drag);
			button.OnDrop(drag);
			Assert.Equal(1, clicks);

			// Press at x 0 and drop at x 30 is a short move, so the drop itself counts as a click.
			button.OnPointerDown(drag);
			button.transform.position = new Vector3(30, 0, 0);
			button.OnDrop(drag);
			Assert.Equal(2, clicks);

			// Press at 30 and drop at 90 is a 60-unit move, so it is a drag, and the click that
			// follows is ignored too.
			button.OnPointerDown(drag);
			button.transform.position = new Vector3(90, 0, 0);
			button.OnDrop(drag);
			button.OnPointerClick(drag);
			Assert.Equal(2, clicks);

			button.vertical = true;
			button.transform.position = new Vector3(0, 100, 0);
			button.OnPointerDown(drag);
			button.transform.position = new Vector3(100, 200, 0);
			button.OnDrop(drag);
			Assert.Equal(2, clicks);
		}
	}
}
