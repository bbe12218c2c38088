/*
 * Plain holder for one error reply: code, message, data and API name.
 */
namespace CrossPromotion.Server
{
	public class Error
	{
		public string code;
		public string msg;
		public string data;
		public string api;
	}
}
