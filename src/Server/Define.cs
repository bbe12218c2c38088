/*
 * Server enumerations; some members carry explicit numbers, so the number, not the position, sets
 * each member's value.
 */
namespace CrossPromotion.Server
{
	public enum UserPromoStatus
	{
		Doing = 1,
		Completed = 2,
	}

	public enum RequestType
	{
		Normal = 0,
		SpOffer = 3,
		Expired = 4,
	}

	public enum UserPromoType
	{
		ClickToDoing = 3,
	}

	public enum Path
	{
		Auto,
		TreasurePopup_Normal,
		TreasurePopup_SpecialOffer,
	}
}
