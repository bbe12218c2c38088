// Plain stand-in for the cross-promotion (game) server: the console entry point.
using System;
using System.IO;
using System.Threading;

namespace XPromoServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
			using Server server = Server.Start(port, Path.Combine(AppContext.BaseDirectory, "data.json"));
			Console.WriteLine($"XPromoServer listening on http://localhost:{server.Port}/");
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
