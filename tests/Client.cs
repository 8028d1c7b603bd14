using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Xunit;

// The tests share one server, one INN group and one database: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NatoNews.Server.Tests
{
	/// <summary>
	/// A newsreader's connection to the server that Server.Main runs on a free port, with the INN
	/// that .ci/run starts on this machine as its upstream server.
	/// </summary>
	public class Client : IDisposable
	{
		public const string Group = "natonews.test";
		public const string Upstream = "127.0.0.1:119:";
		private static readonly int _ServerPort = StartServer();
		private TcpClient _Socket;
		private StreamReader _Reader;
		private StreamWriter _Writer;
		public string Greeting;

		private static int StartServer()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			new Thread(() => Server.Main(new string[] { port.ToString() })) { IsBackground = true }.Start();
			return port;
		}

		public Client() : this(_ServerPort)
		{
		}

		public Client(int Port)
		{
			for (int tries = 0; _Socket == null; tries++)
			{
				try
				{
					_Socket = new TcpClient("127.0.0.1", Port);
				}
				catch (SocketException) when (tries < 50)
				{
					Thread.Sleep(100);
				}
			}
			// A server that hangs fails the test instead of stalling it.
			_Socket.ReceiveTimeout = 10000;
			_Reader = new StreamReader(_Socket.GetStream());
			_Writer = new StreamWriter(_Socket.GetStream()) { NewLine = "\r\n", AutoFlush = true };
			Greeting = ReadLine();
		}

		/// <summary>
		/// A client that has named INN as its server and selected the test group.
		/// </summary>
		public static Client Reader()
		{
			Client client = new Client();
			Assert.Equal("281 authentication accepted", client.Send("AUTHINFO USER " + Upstream));
			Assert.StartsWith("211 ", client.Send("GROUP " + Group));
			return client;
		}

		public string ReadLine()
		{
			return _Reader.ReadLine();
		}

		public void Write(string Line)
		{
			_Writer.WriteLine(Line);
		}

		public string Send(string Line)
		{
			Write(Line);
			return ReadLine();
		}

		public List<string> ReadList()
		{
			List<string> lines = new List<string>();
			for (string line = ReadLine(); line != "."; line = ReadLine())
				lines.Add(line);
			return lines;
		}

		/// <summary>
		/// Posts an article to the test group through the server; returns its number.
		/// </summary>
		public long Post(string Subject, out string MessageID)
		{
			MessageID = "<" + Guid.NewGuid().ToString("N") + "@natonews.test>";
			Assert.StartsWith("340 ", Send("POST"));
			_Writer.WriteLine("From: tester@natonews.test\r\nNewsgroups: " + Group + "\r\nSubject: " + Subject + "\r\nMessage-ID: " + MessageID + "\r\n\r\nBody of " + Subject);
			Assert.StartsWith("240 ", Send("."));
			return long.Parse(Send("GROUP " + Group).Split(' ')[3]);
		}

		/// <summary>
		/// The newest row of the error table. The server answers before it writes the row, so the
		/// reply to one more command is waited for first.
		/// </summary>
		public string LastError()
		{
			Send("MODE READER");
			return (string)Sql("SELECT ERRORTEXT FROM ERRORS ORDER BY ID DESC LIMIT 1");
		}

		/// <summary>
		/// Plays an upstream server on a free port for one connection: greets, answers each line it
		/// reads with the next of Replies, stops sending, then reads to the end. The task gives the
		/// lines read.
		/// </summary>
		public static Task<List<string>> ScriptedUpstream(out int Port, params string[] Replies)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			return Task.Run(() =>
			{
				using (TcpClient socket = listener.AcceptTcpClient())
				{
					listener.Stop();
					StreamReader reader = new StreamReader(socket.GetStream());
					StreamWriter writer = new StreamWriter(socket.GetStream()) { NewLine = "\r\n", AutoFlush = true };
					writer.WriteLine("200 upstream");
					List<string> lines = new List<string>();
					foreach (string reply in Replies)
					{
						lines.Add(reader.ReadLine());
						writer.WriteLine(reply);
					}
					socket.Client.Shutdown(SocketShutdown.Send);
					for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
						lines.Add(line);
					return lines;
				}
			});
		}

		public static object Sql(string Query, params object[] Values)
		{
			using (NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString))
			{
				connection.Open();
				NpgsqlCommand command = new NpgsqlCommand(Query, connection);
				foreach (object value in Values)
					command.Parameters.Add(new NpgsqlParameter { Value = value });
				return command.ExecuteScalar();
			}
		}

		public void Dispose()
		{
			_Socket.Close();
		}
	}
}
