/*
 * Acts as a caching proxy between one downstream NNTP client and an upstream news server that the
 * client names at login. Process reads client commands line by line and dispatches them. AUTHINFO
 * USER must open the upstream socket and set _ServerID before most commands are accepted, and
 * GROUP must set _NewsgroupID before XHDR, XOVER and ARTICLE. Those three commands serve what the
 * DB already holds, fetch the missing parts from upstream and relay them, and XOVER and ARTICLE
 * write what they fetch back into the DB.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace NatoNews.Server
{
	/// <summary>
	/// A process thread for an NNTP connection.
	/// </summary>
	public class Connection
	{
		/// <summary>
		/// Client-side socket; _Up is created in Process but only connected by AuthInfoUser, so
		/// commands that write to it rely on the _ServerID gate in Process.
		/// </summary>
		private StreamedSocket _Down;
		private StreamedSocket _Up;
		private DB _DB;
		/// <summary>
		/// Stays -1 until AuthInfoUser connects upstream and registers the server; any negative
		/// value makes Process refuse commands other than QUIT and AUTHINFO with 480.
		/// </summary>
		private long _ServerID;
		/// <summary>
		/// Stays -1 until a GROUP gets a 211 reply; while negative, Process answers XHDR, XOVER and
		/// ARTICLE with 412.
		/// </summary>
		private long _NewsgroupID;

		public Connection(StreamedSocket Client)
		{
			_Down = Client;
			_ServerID = -1;
			_NewsgroupID = -1;
		}

		/// <summary>
		/// Processes an NNTP connection.
		/// </summary>
		public void Process()
		{
			String strLine;

			try
			{
				// Determine client host name for logging purposes.
				IPAddress ipClientAddress = _Down.Address;
				string strClient;
				try
				{
					// If the reverse lookup fails for any reason, the dotted address is used as
					// the client name instead.
					strClient = Dns.GetHostByAddress(ipClientAddress).HostName;
				}
				catch
				{
					strClient = ipClientAddress.ToString();
				}

				// Create a DB connection.
				_DB = new DB(strClient);
				_DB.Open();

				// Send a greeting.
				_Down.WriteLine("200 welcome");

				// Create socket to interface to upstream NNTP server.
				_Up = new StreamedSocket();

				// The session ends on end of stream, on an empty line or after QUIT.
				while (true)
				{
					strLine = _Down.ReadLine();
					if (strLine == null || strLine == String.Empty)
						break;

					// Keywords are matched on an upper-cased copy, but arguments are cut from the
					// original line so passwords, group names and message IDs keep their case.
					strLine = strLine.Trim();
					string strLineUpper = strLine.ToUpper();

					if (strLineUpper == "QUIT")
					{
						Quit();
						break;
					}

					// please see http://www.ietf.org/rfc/rfc2980.txt
					// for a full list of RFC2980 commands
					else if (strLineUpper.StartsWith("AUTHINFO USER "))
					{
						// expected format: AUTHINFO USER host:port:user
						// port and user name (for log in) are optional
						AuthInfoUser(strLine.Substring(14, strLine.Length - 14).Trim());
					}
					else if (strLineUpper.StartsWith("AUTHINFO PASS"))
					{
						// 13 is the length of "AUTHINFO PASS" without a trailing space; the Trim
						// drops the separator, so "AUTHINFO PASS" with no argument passes an empty
						// password.
						AuthInfoPass(strLine.Substring(13, strLine.Length - 13).Trim());
					}
					else if (_ServerID < 0)
					{
						// authentication must take place BEFORE any further command is sent
						_Down.WriteLine("480 transfer permission denied");
					}
					else if (strLineUpper == "MODE READER")
					{
						_Down.WriteLine("200 hello, you can post");
					}
					else if (strLineUpper == "LIST")
					{
						List();
					}
					else if (strLineUpper.StartsWith("NEWGROUPS "))
					{
						NewGroups(strLine.Substring(10, strLine.Length - 10).Trim());
					}
					else if (strLineUpper.StartsWith("GROUP "))
					{
						Group(strLine.Substring(6, strLine.Length - 6).Trim());
					}
					else if (strLineUpper == "POST")
					{
						Post();
					}
					else if (_NewsgroupID < 0)
					{
						// selecting a newsgroup is required before following commands
						_Down.WriteLine("412 no newsgroup has been selected");
					}
					else if (strLineUpper.StartsWith("XHDR "))
					{
						XHdr(strLine.Substring(5, strLine.Length - 5).Trim());
					}
					else if (strLineUpper.StartsWith("XOVER "))
					{
						XOver(strLine.Substring(6, strLine.Length - 6).Trim());
					}
					else if (strLineUpper.StartsWith("ARTICLE "))
					{
						Article(strLine.Substring(8, strLine.Length - 8).Trim());
					}
					else
					{
						_Down.WriteLine("500 command not recognised");
						_DB.InsertError("Command not recognised: " + strLine);
					}
				}
			}
			catch (IOException)
			{
				// For now we let these exceptions slide.
			}
			catch (Exception exc)
			{
				// IOException ends the session silently; any other exception is logged through the
				// DB before the cleanup below.
				_DB.InsertError(exc.ToString());
			}
			catch
			{
			}
			finally
			{
				// Each resource is closed in its own try so that a failure closing one does not
				// skip the others.
				if (_DB != null)
				{
					try
					{
						_DB.Close();
					}
					catch
					{
					}
				}
				if (_Down != null)
				{
					try
					{
						_Down.Close();
					}
					catch
					{ 
					}
				}
				if (_Up != null)
				{
					try
					{
						_Up.Close();
					}
					catch
					{ 
					}
				}
			}
		}

		/// <summary>
		/// Processes a QUIT command from the client.
		/// </summary>
		private void Quit()
		{
			// Send closing message to client.
			_Down.WriteLine("205 closing connection - goodbye!");
		}

		/// <summary>
		/// Processes the AUTHINFO USER authentication command from a client.
		/// </summary>
		/// <exception cref="Exception">
		/// Thrown when there was a communication error with the client.
		/// </exception>
		private void AuthInfoUser(string Parameters)
		{
			// Exactly three colon-separated parts are required, e.g. "host:119:bob"; "host" or
			// "host:119" is rejected, while "host::" connects on port 119 with no upstream login.
			string[] Subparameters = Parameters.Split(':');
			string Host = Subparameters[0];
			if (Subparameters.Length != 3 || Host == String.Empty)
			{
				_Down.WriteLine("381 more authentication information required");
				_DB.InsertError("Invalid user string: " + Parameters);
				return;
			}

			int Port;
			try
			{
				Port = int.Parse(Subparameters[1]);
			}
			catch
			{
				// Any unparsable port, including an empty one, falls back to the standard NNTP
				// port 119.
				Port = 119;
			}
			if (!_Up.Open(Host, Port))
			{
				_Down.WriteLine("381 more authentication information required");
				_DB.InsertError("Host not found: " + Host);
				return;
			}

			// The upstream greeting and the reply to MODE READER are read and discarded without
			// checking their status codes.
			_Up.ReadLine();
			_Up.WriteLine("MODE READER");
			_Up.ReadLine();
			// _ServerID is set as soon as the connection is open, so later commands pass the gate
			// even if upstream login later fails.
			_ServerID = _DB.InsertServer(Host, Port);

			string User = Subparameters[2];
			if (User == String.Empty)
			{
				_Down.WriteLine("281 authentication accepted");
				return;
			}

			_Up.WriteLine("AUTHINFO USER {0}", User);
			// The upstream reply is relayed verbatim, so the client sees whether upstream wants a
			// password (381) or has already accepted the login.
			_Down.WriteLine(_Up.ReadLine());
		}

		/// <summary>
		/// Processes the AUTHINFO PASS authentication command from a client.
		/// </summary>
		/// <exception cref="Exception">
		/// When communication with the client has a problem.
		/// </exception>
		private void AuthInfoPass(string Parameters)
		{
			// A password is only meaningful after AUTHINFO USER has connected upstream.
			if (_ServerID < 0)
				_Down.WriteLine("502 no permission");
			else
			{
				_Up.WriteLine("AUTHINFO PASS " + Parameters);
				_Down.WriteLine(_Up.ReadLine());
			}
		}

		private void List()
		{
			_Up.WriteLine("LIST");
			String strLine = _Up.ReadLine();
			_Down.WriteLine(strLine);
			// Only a 215 reply has a multi-line body; the for loop writes each upstream line after
			// reading it, so the terminating "." is relayed too before the loop stops.
			if (strLine.StartsWith("215"))
				for (strLine = String.Empty; strLine != "."; _Down.WriteLine(strLine))
					if ((strLine = _Up.ReadLine()) == null)
						throw new EndOfStreamException();
		}

		private void NewGroups(string Parameters)
		{
			_Up.WriteLine("NEWGROUPS " + Parameters);
			String strLine = _Up.ReadLine();
			_Down.WriteLine(strLine);
			// Same relay pattern as List, keyed on the 231 status that NEWGROUPS returns.
			if (strLine.StartsWith("231"))
				for (strLine = String.Empty; strLine != "."; _Down.WriteLine(strLine))
					if ((strLine = _Up.ReadLine()) == null)
						throw new EndOfStreamException();
		}

		private void Group(string Parameters)
		{
			_Up.WriteLine("GROUP " + Parameters);
			string line = _Up.ReadLine();
			// A 211 reply is split on spaces; words[1] to words[4] are taken as count, first
			// number, last number and group name.
			string[] words = line.Split(' ');
			if (words[0] == "211")
			{
				// The group is registered on every successful GROUP, and _NewsgroupID is set
				// before the DB lookup below.
				_NewsgroupID = _DB.InsertNewsgroup(_ServerID, Parameters);
				long maxArticleNum = long.Parse(words[2]);
				System.Data.OleDb.OleDbDataReader DataReader = _DB.GetMinimumArticleNum(_NewsgroupID, maxArticleNum);
				try
				{
					if (DataReader.Read())
					{
						// The first column must be an int and the second a long. A positive count
						// rewrites the reply, e.g. upstream "211 10 100 109 g" with a row (5, 90)
						// becomes "211 15 90 109 g".
						int newItemCount = (int)DataReader[0];
						if (newItemCount <= 0)
							_Down.WriteLine(line);
						else
							_Down.WriteLine("211 {0} {1} {2} {3}", long.Parse(words[1]) + newItemCount, (long)DataReader[1], words[3], words[4]);
					}
					else
						_Down.WriteLine(line);
				}
				finally
				{
					// The reader is closed even if parsing or writing throws.
					DataReader.Close();
				}
			}
			else
				_Down.WriteLine(line);
		}

		private void Post()
		{
			_Up.WriteLine("POST");
			string line = _Up.ReadLine();
			_Down.WriteLine(line);
			// Client lines are forwarded only after upstream answers 340; the lone "." is
			// forwarded as well, then upstream's final status is relayed.
			if (line.StartsWith("340"))
			{
				while (line != ".")
				{
					line = _Down.ReadLine();
					if (line == null)
						throw new EndOfStreamException();
					_Up.WriteLine(line);
				}
				_Down.WriteLine(_Up.ReadLine());
			}
		}

		/// <summary>
		/// Processes an XHDR NNTP command from the client.
		/// </summary>
		/// <param name="Parameters">Command parameters.</param>
		private void XHdr(string Parameters)
		{
			// Expects exactly "header low-high", for example "Subject 1-10".
			string[] words = Parameters.Split(' ');
			if (words.Length != 2)
			{
				_Down.WriteLine("500 command not recognized");
				_DB.InsertError("Unexpected XHDR parameters: " + Parameters);
				return;
			}

			string field;
			// Client header names are mapped to the column names passed to GetArticleHeaders;
			// unknown names give null.
			switch(words[0].ToUpper())
			{
				case "SUBJECT":
				case "BYTES":
				case "LINES":
				case "XREF":
					field = words[0].ToUpper();
					break;
				case "FROM":
					field = "ARTICLEFROM";
					break;
				case "DATE":
					field = "ARTICLEDATE";
					break;
				case "MESSAGE-ID":
					field = "MESSAGEID";
					break;
				case "REFERENCES":
					field = "REFS";
					break;
				default:
					field = null;
					break;
			}

			// An unknown header yields an empty 221 list rather than an error, and is logged.
			if (field == null)
			{
				_Down.WriteLine("221 header follows");
				_Down.WriteLine(".");
				_DB.InsertError("Unexpected XHDR header name: " + words[0]);
				return;
			}

			string[] bounds = words[1].Split('-');
			if (bounds.Length != 2)
			{
				_Down.WriteLine("500 command not recognized");
				_DB.InsertError("Invalid XHDR bounds: " + words[1]);
				return;
			}
			long lowNum;
			long highNum;
			try
			{
				lowNum = long.Parse(bounds[0]);
				highNum = long.Parse(bounds[1]);
			}
			catch
			{
				_Down.WriteLine("500 command not recognized");
				_DB.InsertError("Invalid XHDR bounds: " + words[1]);
				return;
			}

			// prevNum is the last number answered. Each row read as number (column 1) and value
			// (column 2) opens a gap from prevNum+1 to number-1, which is fetched from upstream
			// before the row is sent. Example: range 1-10 with rows 3 and 4 sends upstream 1-2,
			// rows 3 and 4, then upstream 5-10.
			long prevNum = lowNum - 1;
			_Down.WriteLine("221 header follows");
			string line;
			DataTable dataTable = _DB.GetArticleHeaders(_NewsgroupID, lowNum, highNum, field);
			int rowCount = dataTable.Rows.Count;
			long num;
			for (int rowIndex = 0; rowIndex <= rowCount; rowIndex++)
			{
				// The extra pass uses highNum+1 so the gap after the last row is fetched; rows
				// with a null value are skipped and fall inside the next gap.
				if (rowIndex == rowCount)
					num = highNum + 1;
				else if (dataTable.Rows[rowIndex][2] is System.DBNull)
					continue;
				else
					num = (long)dataTable.Rows[rowIndex][1];

				if (num != prevNum + 1)
				{
					// The header name goes upstream as the client typed it, not the mapped column
					// name.
					_Up.WriteLine("XHDR {0} {1}-{2}", words[0], prevNum + 1, num - 1);
					line = _Up.ReadLine();
					// If upstream does not answer 221, that gap is left out of the reply.
					if (line.StartsWith("221"))
						while (true)
						{
							line = _Up.ReadLine();
							if (line == null)
								throw new EndOfStreamException();
							if (line == ".")
								break;
							_Down.WriteLine(line);
						}
				}

				if (rowIndex == rowCount)
				{
					_Down.WriteLine(".");
					break;
				}

				_Down.WriteLine(dataTable.Rows[rowIndex][1] + " " + dataTable.Rows[rowIndex][2]);
				prevNum = num;
			}
		}

		/// <summary>
		/// Processes an XOVER NNTP command from a client.
		/// </summary>
		/// <param name="Parameters">Command parameters.</param>
		private void XOver(string Parameters)
		{
			// Accepts "n" or "n-m"; a single number becomes the range n-n, and "n-" fails to parse
			// and gets 500.
			string[] bounds = Parameters.Split('-');
			if (bounds.Length > 2)
			{
				_Down.WriteLine("500 command not recognized");
				_DB.InsertError("Invalid XOVER bounds: " + Parameters);
				return;
			}
			long lowNum;
			long highNum;
			try
			{
				lowNum = long.Parse(bounds[0]);
				if (bounds.Length == 2)
					highNum = long.Parse(bounds[1]);
				else
					highNum = lowNum;
			}
			catch
			{
				_Down.WriteLine("500 command not recognized");
				_DB.InsertError("Invalid XOVER bounds: " + Parameters);
				return;
			}

			long prevNum = lowNum - 1;
			_Down.WriteLine("224 overview information follows");
			string line;
			DataTable dataTable = _DB.GetArticleSummaries(_NewsgroupID, lowNum, highNum);
			int rowCount = dataTable.Rows.Count;
			long num;
			for (int rowIndex = 0; rowIndex <= rowCount; rowIndex++)
			{
				DataRow row = null;
				if (rowIndex == rowCount)
					num = highNum + 1;
				else
				{
					row = dataTable.Rows[rowIndex];
					// A row is served from the DB only if columns 2 to 6 and 9 are non-null;
					// otherwise its number falls into the next upstream gap.
					if (
						row[2] is System.DBNull ||
						row[3] is System.DBNull ||
						row[4] is System.DBNull ||
						row[5] is System.DBNull ||
						row[6] is System.DBNull ||
						row[9] is System.DBNull)
						continue;

					num = (long)row[1];
				}

				if (num != prevNum + 1)
				{
					// Same gap-filling as XHdr, except each relayed overview line is also written
					// to the DB.
					_Up.WriteLine("XOVER {0}-{1}", prevNum + 1, num - 1);
					line = _Up.ReadLine();
					if (line.StartsWith("224"))
						while (true)
						{
							line = _Up.ReadLine();
							if (line == ".")
								break;
							_Down.WriteLine(line);
							string[] words = line.Split('\t');
							// Only lines with exactly nine tab-separated fields are stored; others
							// are relayed but logged.
							if (words.Length != 9)
								_DB.InsertError("Unexpected XOVER summary format: " + line);
							else
							{
								long articleNum;
								try
								{
									articleNum = long.Parse(words[0]);
								}
								catch (FormatException)
								{
									_DB.InsertError("Unexpected XOVER summary format: " + line);
									continue;
								}

								long bytes;
								try
								{
									bytes = long.Parse(words[6]);
								}
								catch (FormatException)
								{
									// Unparsable byte and line counts are stored as -1 rather than
									// dropping the line.
									bytes = -1;
								}

								long lines;
								try
								{
									lines = long.Parse(words[7]);
								}
								catch (FormatException)
								{
									lines = -1;
								}

								// A cached row with the same number (one of those skipped above as
								// incomplete) is updated by its column 0 key; otherwise a new
								// summary is inserted.
								DataRow[] existingSummary = dataTable.Select("NUM = " + articleNum);
								if (existingSummary.Length > 0)
									_DB.UpdateArticleSummary((long)existingSummary[0][0], words[1], words[2], words[3], words[5], bytes, lines, words[8]);
								else
									_DB.InsertArticleSummary(_ServerID, _NewsgroupID, articleNum, words[4], words[1], words[2], words[3], words[5], bytes, lines, words[8]);
							}
						}
				}

				if (rowIndex == rowCount)
				{
					_Down.WriteLine(".");
					break;
				}

				// Columns 1 to 9 are joined with tabs to rebuild the overview line.
				_Down.WriteLine(row[1] + "\t" + row[2] + "\t" + row[3] + "\t" + row[4] + "\t" + row[5] + "\t" + row[6] + "\t" + row[7] + "\t" + row[8] + "\t" + row[9]);
				prevNum = num;
			}
		}

		/// <summary>
		/// Processes an ARTICLE NNTP command from a client.
		/// </summary>
		/// <param name="Parameters">Command parameters.</param>
		private void Article(string Parameters)
		{
			Article article;
			long articleNum;
			string line;
			// An argument wrapped in angle brackets is looked up by message ID for the server;
			// anything else must parse as an article number within the group, and articleNum is 0
			// on the message-ID path.
			if (Parameters[0] == '<' && Parameters[Parameters.Length - 1] == '>')
			{
				articleNum = 0;
				article = _DB.GetArticleText(_ServerID, Parameters);
			}
			else
			{
				try
				{
					articleNum = long.Parse(Parameters);
				}
				catch
				{
					_Down.WriteLine("430 no such article found");
					_DB.InsertError("Error parsing article number: " + Parameters);
					return;
				}
				article = _DB.GetArticleText(_NewsgroupID, articleNum);
			}

			// A null article means nothing is stored; a null Text means a row exists without a
			// body, so the text is fetched and then updated rather than inserted.
			if (article == null || article.Text == null)
			{
				_Up.WriteLine("ARTICLE " + Parameters);
				line = _Up.ReadLine();
				// Any 22x status is treated as success; other replies are relayed and nothing is
				// stored.
				if (!line.StartsWith("22"))
				{
					_Down.WriteLine(line);
					return;
				}

				string[] words = line.Split(' ');
				if (words.Length < 3)
				{
					_Down.WriteLine("430 no such article found");
					_DB.InsertError("Error parsing message-id from article response: " + line);
					return;
				}

				// The third word of a 22x reply is taken as the message ID.
				string messageID = words[2];

				_Down.WriteLine(line);
				StringWriter text = new StringWriter();
				// Each upstream line, including the final ".", is relayed and buffered; the status
				// line is relayed but not buffered, so stored text can be replayed after a fresh
				// status line.
				for (; line != "."; _Down.WriteLine(line), text.WriteLine(line))
					if ((line = _Up.ReadLine()) == null)
						throw new EndOfStreamException();

				if (article == null)
					_DB.InsertArticleText(_ServerID, messageID, text.ToString(), _NewsgroupID, articleNum);
				else
					_DB.UpdateArticleText(article.ArticleID, text.ToString());
			}
			else
			{
				// The stored text already ends with the "." line, so no terminator is added here.
				_Down.WriteLine("220 {0} {1} article retrieved - head and body follows", articleNum, article.MessageID);
				_Down.WriteLines(article.Text);
			}
		}
	}
}
