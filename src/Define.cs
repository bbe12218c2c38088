/*
 * Enumerations shared by the cross-promotion code: event types, required keys, Android markets and
 * deployments.
 */
namespace CrossPromotion
{
	public enum Type
	{
		INSTALL,
		STAGE_CLEAR,
		STAGE_PLAY,
	}

	public enum RequiredKey
	{
		install,
		goal_stage,
		play_count,
	}

	public enum ANDROID_MARKET
	{
		GOOGLE,
		ONE_STORE,
	}

	public enum DEPLOY
	{
		DEV,
		LIVE,
	}
}
