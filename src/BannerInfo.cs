/*
 * Plain public data holder for one banner's fields, with no logic or validation.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CrossPromotion
{
	public class BannerInfo
	{
		public enum Position : int
		{
			/// <summary>
			/// NONE equals 0, so a new BannerInfo's position defaults to NONE.
			/// </summary>
			NONE,
			SHOP,
			POPUP_QUIT,
		}

		public Position	position;
		public int	promo_id;
		public int	app_id;
		public string	banner_img_url;
		public string	app_name;
	}
};
