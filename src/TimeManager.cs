using System;

namespace CrossPromotion
{
	public static class TimeManager
	{
		private static double _serverTimeStamp;
		private static DateTime _receivedAt;

		/// <summary>Seconds since 1970 (UTC) by the server's clock, as the last answer gave it.</summary>
		public static double serverTimeStamp
		{
			get { return _serverTimeStamp; }
			set
			{
				_serverTimeStamp = value;
				_receivedAt = DateTime.UtcNow;
			}
		}

		public static DateTime GetUtcNow()
		{
			if (_serverTimeStamp <= 0)
				return DateTime.UtcNow;

			return DateTime.UnixEpoch.AddSeconds(_serverTimeStamp) + (DateTime.UtcNow - _receivedAt);
		}
	}
}
