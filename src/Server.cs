using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NatoNews.Server
{
	/// <summary>
	/// Listens for newsreaders and runs a Connection on a thread of its own for each.
	/// </summary>
	public class Server
	{
		/// <summary>
		/// Arguments: [port (119)] [database connection string] [-debug].
		/// </summary>
		public static void Main(string[] args)
		{
			List<string> arguments = new List<string>(args);
			StreamedSocket.Debug = arguments.Remove("-debug");
			if (arguments.Count > 1)
				DB.ConnectionString = arguments[1];

			TcpListener listener = new TcpListener(IPAddress.Any, arguments.Count > 0 ? int.Parse(arguments[0]) : 119);
			listener.Start();
			while (true)
				new Thread(new Connection(new StreamedSocket(listener.AcceptSocket())).Process).Start();
		}
	}
}
