/*
 * The tests check the session: the greeting, refusals before AUTHINFO USER, the host:port:user
 * string that names the upstream server and is recorded in SERVERS, and how LIST, NEWGROUPS and
 * POST are relayed. Bad input writes an error row. ScriptedUpstream cases show that either side
 * closing mid-answer or mid-post ends the session on the other side too.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace NatoNews.Server.Tests
{
	/// <summary>
	/// The session and relay jobs: AUTHINFO, MODE READER, LIST, NEWGROUPS, POST, QUIT and the error log.
	/// </summary>
	public class SessionTests
	{
		[Fact]
		public void GreetsRefusesCommandsBeforeAuthinfoUserAndQuits()
		{
			using (Client client = new Client())
			{
				Assert.Equal("200 welcome", client.Greeting);
				// Every command except QUIT and AUTHINFO is refused with 480 until an upstream
				// server has been named.
				Assert.Equal("480 transfer permission denied", client.Send("GROUP " + Client.Group));
				Assert.Equal("205 closing connection - goodbye!", client.Send("QUIT"));
				// After 205 the server closes, so the next read gives null.
				Assert.Null(client.ReadLine());
			}
		}

		[Fact]
		public void AuthinfoUserConnectsUpstreamAndRelaysUserAndPass()
		{
			using (Client client = new Client())
			{
				// PASS before USER gets 502.
				Assert.Equal("502 no permission", client.Send("AUTHINFO PASS secret"));
				// A port that is not a number stands for 119.
				Assert.Equal("281 authentication accepted", client.Send("AUTHINFO USER 127.0.0.1:nntp:"));
				Assert.Equal("200 hello, you can post", client.Send("MODE READER"));
				// Once connected upstream, a second USER or PASS gets 483.
				Assert.StartsWith("483 ", client.Send("AUTHINFO USER 127.0.0.1:119:tester"));
				Assert.StartsWith("483 ", client.Send("AUTHINFO PASS secret"));
				Assert.Equal(1L, Client.Sql("SELECT COUNT(*) FROM SERVERS WHERE HOST = '127.0.0.1' AND PORT = 119"));
			}
		}

		[Fact]
		public void AuthinfoUserWithBadStringOrUnreachableHostGets381AndErrorRow()
		{
			using (Client client = new Client())
			{
				// A string without its colon-separated parts is rejected, and an unreachable port
				// is logged as "Host not found" with only the host.
				Assert.Equal("381 more authentication information required", client.Send("AUTHINFO USER 127.0.0.1"));
				Assert.Equal("Invalid user string: 127.0.0.1", client.LastError());
				Assert.Equal("381 more authentication information required", client.Send("AUTHINFO USER 127.0.0.1:1:"));
				Assert.Equal("Host not found: 127.0.0.1", client.LastError());
			}
		}

		[Fact]
		public void ListAndNewGroupsRelayInnsAnswer()
		{
			using (Client client = Client.Reader())
			{
				Assert.StartsWith("215 ", client.Send("LIST"));
				Assert.Contains(client.ReadList(), line => line.StartsWith(Client.Group + " "));
				Assert.StartsWith("231 ", client.Send("NEWGROUPS 19700101 000000"));
				Assert.Contains(client.ReadList(), line => line.StartsWith(Client.Group + " "));
				// An error reply has no list after it.
				Assert.StartsWith("501 ", client.Send("NEWGROUPS garbage"));
				Assert.StartsWith("215 ", client.Send("LIST"));
			}
			int port;
			// The replies go to MODE READER at connect and then to the first LIST. The client's
			// MODE READER is answered by the server itself, so the second LIST gets "215 list".
			Client.ScriptedUpstream(out port, "200 reader", "480 authentication required", "215 list\r\ncut.group 1 1 y");
			using (Client client = new Client())
			{
				client.Send("AUTHINFO USER 127.0.0.1:" + port + ":");
				Assert.Equal("480 authentication required", client.Send("LIST"));
				Assert.Equal("200 hello, you can post", client.Send("MODE READER"));
				// An upstream server that closes in the middle of a list ends the session.
				Assert.Equal("215 list", client.Send("LIST"));
				Assert.Equal("cut.group 1 1 y", client.ReadLine());
				Assert.Null(client.ReadLine());
			}
		}

		[Fact]
		public async Task PostedArticleCanBeReadBack()
		{
			using (Client client = Client.Reader())
			{
				string messageID;
				long num = client.Post("Posted", out messageID);
				Assert.Equal("220 " + num + " " + messageID + " article", client.Send("ARTICLE " + num));
				List<string> lines = client.ReadList();
				Assert.Contains("Subject: Posted", lines);
				Assert.Equal("Body of Posted", lines[lines.Count - 1]);
			}
			// A client that leaves in the middle of a post ends the session upstream too.
			int port;
			// The script answers MODE READER and POST, then reads whatever the server relays until
			// the server closes.
			Task<List<string>> upstream = Client.ScriptedUpstream(out port, "200 reader", "340 send article");
			using (Client client = new Client())
			{
				client.Send("AUTHINFO USER 127.0.0.1:" + port + ":");
				client.Send("POST");
				client.Write("Subject: Left");
			}
			// The upstream server got the partial line and then saw the close, which ends its read
			// loop; if the server never closes upstream, the 5-second wait fails the test.
			Assert.Equal(new List<string> { "MODE READER", "POST", "Subject: Left" }, await upstream.WaitAsync(TimeSpan.FromSeconds(5)));
		}

		[Fact]
		public void UnknownCommandGets500AndErrorRow()
		{
			using (Client client = Client.Reader())
			{
				Assert.Equal("500 command not recognised", client.Send("FROB 1"));
				// The error row records the whole command line, including its arguments.
				Assert.Equal("Command not recognised: FROB 1", client.LastError());
			}
		}
	}
}
