/*
 * Each test drives the server through Client, posts articles to the test group through INN, then
 * sends XOVER, XHDR, ARTICLE or GROUP and checks the replies against rows read with Client.Sql.
 * SetCachedSubject puts a subject that INN does not hold into a cached row, so a reply that shows
 * it came from the database and a reply that shows the posted subject came from INN.
 * ScriptedUpstream cases play an upstream server that closes in the middle of an answer. All the
 * tests share one database and one group, so they run one at a time.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace NatoNews.Server.Tests
{
	/// <summary>
	/// The cache jobs: GROUP, XOVER, XHDR and ARTICLE answer from the database and ask INN only for the gaps.
	/// A cached value that INN does not hold shows where an answer came from.
	/// </summary>
	public class CacheTests
	{
		/// <summary>
		/// The row is matched by message-ID alone, and each Post makes a fresh Guid message-ID, so
		/// only this test's article changes; if the summary is not cached yet, nothing is updated.
		/// </summary>
		private static void SetCachedSubject(string MessageID, string Subject)
		{
			Client.Sql("UPDATE ARTICLES SET SUBJECT = $1 WHERE MESSAGEID = $2", Subject, MessageID);
		}

		[Fact]
		public void XOverStoresInnsSummariesAndAsksOnlyForTheGaps()
		{
			using (Client client = Client.Reader())
			{
				string first, middle, last;
				// Post returns the group's high number after posting. Because the tests run one at
				// a time, the three articles are numbered num, num+1 and num+2.
				long num = client.Post("One", out first);
				client.Post("Two", out middle);
				client.Post("Three", out last);

				// Only num+1 is asked for, so only "Two" gets a cached summary before its subject
				// is overwritten.
				Assert.Equal("224 overview information follows", client.Send("XOVER " + (num + 1)));
				Assert.StartsWith((num + 1) + "\tTwo\ttester@natonews.test\t", Assert.Single(client.ReadList()));
				SetCachedSubject(middle, "Cached");

				// With num = 10, articles 10 and 12 are gaps that INN answers with "One" and
				// "Three", and 11 comes from the database as "Cached".
				client.Send("XOVER " + num + "-" + (num + 2));
				List<string> lines = client.ReadList();
				Assert.Equal(3, lines.Count);
				Assert.StartsWith(num + "\tOne\t", lines[0]);
				Assert.StartsWith((num + 1) + "\tCached\t", lines[1]);
				Assert.StartsWith((num + 2) + "\tThree\t", lines[2]);
				// All three rows now have a subject, so the summaries that INN sent for the gaps
				// were stored.
				Assert.Equal(3L, Client.Sql("SELECT COUNT(*) FROM ARTICLES WHERE NUM BETWEEN $1 AND $2 AND SUBJECT IS NOT NULL", num, num + 2));
			}
		}

		[Fact]
		public void XOverAsksAgainForASummaryThatLacksAFieldAndUpdatesTheRow()
		{
			using (Client client = Client.Reader())
			{
				string messageID;
				long num = client.Post("Fetched", out messageID);
				// Fetching by number caches the article's text first, so the row exists without
				// summary fields when XOVER runs.
				client.Send("ARTICLE " + num);
				client.ReadList();

				client.Send("XOVER " + num);
				Assert.StartsWith(num + "\tFetched\t", Assert.Single(client.ReadList()));
				// A single row holds both subject and text, so XOVER updated the existing row
				// instead of adding a second one.
				Assert.Equal(1L, Client.Sql("SELECT COUNT(*) FROM ARTICLES WHERE MESSAGEID = $1 AND SUBJECT = 'Fetched' AND ARTICLETEXT IS NOT NULL", messageID));
			}
		}

		[Fact]
		public void XOverWithBadBoundsGets500AndErrorRow()
		{
			using (Client client = Client.Reader())
			{
				// A range with three parts and a bound that is not a number are both rejected with
				// 500, and each logs the exact argument.
				Assert.Equal("500 command not recognized", client.Send("XOVER 1-2-3"));
				Assert.Equal("Invalid XOVER bounds: 1-2-3", client.LastError());
				Assert.Equal("500 command not recognized", client.Send("XOVER 1-x"));
				Assert.Equal("Invalid XOVER bounds: 1-x", client.LastError());
			}
		}

		[Fact]
		public void XHdrAnswersCachedNumbersFromTheDatabaseAndTheRestFromInn()
		{
			using (Client client = Client.Reader())
			{
				string first, second;
				long num = client.Post("Four", out first);
				client.Post("Five", out second);
				client.Send("XOVER " + num);
				client.ReadList();
				// Only the first article's summary was cached, so only that one gets the marker
				// subject.
				SetCachedSubject(first, "Cached");

				Assert.Equal("221 header follows", client.Send("XHDR Subject " + num + "-" + (num + 1)));
				Assert.Equal(new List<string> { num + " Cached", (num + 1) + " Five" }, client.ReadList());
			}
		}

		[Fact]
		public void XHdrWithUnknownHeaderOrBadBoundsGetsErrorRow()
		{
			using (Client client = Client.Reader())
			{
				// An unknown header name still gets 221 with an empty list, not 500, but it logs
				// an error row.
				Assert.Equal("221 header follows", client.Send("XHDR X-Colour 1-2"));
				Assert.Empty(client.ReadList());
				Assert.Equal("Unexpected XHDR header name: X-Colour", client.LastError());
				// XHDR rejects a single number as its range, while XOVER accepts one.
				Assert.Equal("500 command not recognized", client.Send("XHDR Subject 1"));
				Assert.Equal("Invalid XHDR bounds: 1", client.LastError());
				Assert.Equal("500 command not recognized", client.Send("XHDR Subject a-b"));
				Assert.Equal("Invalid XHDR bounds: a-b", client.LastError());
			}
			// An upstream server that closes in the middle of its answer ends the session.
			int port;
			// The upstream server answers the MODE READER sent at connect with "200 reader",
			// answers GROUP with "211 1 1 1 cut.group", and answers XHDR with the status and one
			// line. It then closes without sending the "." terminator.
			Client.ScriptedUpstream(out port, "200 reader", "211 1 1 1 cut.group", "221 header follows\r\n1 Cut");
			using (Client client = new Client())
			{
				client.Send("AUTHINFO USER 127.0.0.1:" + port + ":");
				client.Send("GROUP cut.group");
				Assert.Equal("221 header follows", client.Send("XHDR Subject 1-1"));
				Assert.Equal("1 Cut", client.ReadLine());
				// A null line means the server closed the connection after relaying the cut-off
				// answer.
				Assert.Null(client.ReadLine());
			}
		}

		[Fact]
		public void ArticleByNumberAddsTheTextToACachedSummaryAndIsThenAnsweredFromCache()
		{
			using (Client client = Client.Reader())
			{
				string messageID;
				long num = client.Post("Six", out messageID);
				client.Send("XOVER " + num);
				client.ReadList();

				// The first reply's wording is INN's own and the second's is the server's, so the
				// second ARTICLE was answered from the cache.
				Assert.Equal("220 " + num + " " + messageID + " article", client.Send("ARTICLE " + num));
				List<string> lines = client.ReadList();
				Assert.Equal("220 " + num + " " + messageID + " article retrieved - head and body follows", client.Send("ARTICLE " + num));
				Assert.Equal(lines, client.ReadList());
				Assert.Equal(1L, Client.Sql("SELECT COUNT(*) FROM ARTICLES WHERE MESSAGEID = $1 AND SUBJECT = 'Six' AND ARTICLETEXT IS NOT NULL", messageID));
			}
		}

		[Fact]
		public void ArticleByMessageIDIsStoredUnderItAndIsThenAnsweredFromCache()
		{
			using (Client client = Client.Reader())
			{
				string messageID;
				client.Post("Seven", out messageID);

				Assert.Equal("220 0 " + messageID + " article", client.Send("ARTICLE " + messageID));
				List<string> lines = client.ReadList();
				Assert.Equal("220 0 " + messageID + " article retrieved - head and body follows", client.Send("ARTICLE " + messageID));
				Assert.Equal(lines, client.ReadList());
				Assert.Equal(0L, Client.Sql("SELECT NUM FROM ARTICLES WHERE MESSAGEID = $1", messageID));
			}
		}

		[Fact]
		public void ArticleThatDoesNotParseOrThatInnLacks()
		{
			using (Client client = Client.Reader())
			{
				// Text that is not a number gets 430 and an error row, while a number beyond the
				// group gets INN's 423 relayed.
				Assert.Equal("430 no such article found", client.Send("ARTICLE 1x"));
				Assert.Equal("Error parsing article number: 1x", client.LastError());
				Assert.StartsWith("423 ", client.Send("ARTICLE 999999999"));
			}
			// An upstream server that closes in the middle of an article ends the session, and
			// nothing is cached.
			int port;
			string messageID = "<" + Guid.NewGuid().ToString("N") + "@natonews.test>";
			// The upstream server sends the 220 status and one header, then closes.
			Client.ScriptedUpstream(out port, "200 reader", "211 1 1 1 cut.group", "220 0 " + messageID + " article\r\nPath: cut");
			using (Client client = new Client())
			{
				client.Send("AUTHINFO USER 127.0.0.1:" + port + ":");
				client.Send("GROUP cut.group");
				Assert.Equal("220 0 " + messageID + " article", client.Send("ARTICLE " + messageID));
				Assert.Equal("Path: cut", client.ReadLine());
				Assert.Null(client.ReadLine());
				// No row exists, so an incomplete article is never stored.
				Assert.Equal(0L, Client.Sql("SELECT COUNT(*) FROM ARTICLES WHERE MESSAGEID = $1", messageID));
			}
		}

		[Fact]
		public void GroupCountsCachedArticlesBelowInnsLowest()
		{
			using (Client client = Client.Reader())
			using (Client inn = new Client(119))
			{
				string messageID;
				client.Post("Eight", out messageID);
				client.Send("ARTICLE " + messageID);
				client.ReadList();

				// This connection goes straight to INN, so innWords holds INN's own count, low and
				// high numbers.
				inn.Send("MODE READER");
				string[] innWords = inn.Send("GROUP " + Client.Group).Split(' ');
				object cached = Client.Sql("SELECT COUNT(*) FROM ARTICLES A JOIN NEWSGROUPS G ON G.ID = A.NEWSGROUPID WHERE G.NAME = $1 AND A.NUM < $2", Client.Group, long.Parse(innWords[2]));
				// With INN at "211 5 20 24" and 3 cached articles numbered below 20, the server
				// answers "211 8 0 24 natonews.test".
				Assert.Equal("211 " + (long.Parse(innWords[1]) + (long)cached) + " 0 " + innWords[3] + " " + Client.Group, client.Send("GROUP " + Client.Group));
				Assert.StartsWith("411 ", client.Send("GROUP natonews.none"));
			}
		}

		[Fact]
		public void CommandsThatNeedAGroupGet412BeforeGroup()
		{
			using (Client client = new Client())
			{
				// The client is authenticated but has not sent GROUP.
				client.Send("AUTHINFO USER " + Client.Upstream);
				Assert.Equal("412 no newsgroup has been selected", client.Send("XOVER 1-2"));
				Assert.Equal("412 no newsgroup has been selected", client.Send("XHDR Subject 1-2"));
				Assert.Equal("412 no newsgroup has been selected", client.Send("ARTICLE 1"));
			}
		}
	}
}
