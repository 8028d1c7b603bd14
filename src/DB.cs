using System.Data;
using System.Data.OleDb;

namespace NatoNews.Server
{
	/// <summary>
	/// The cache database of a connection: servers, newsgroups, articles and the error log.
	/// </summary>
	public class DB
	{
		/// <summary>
		/// The database connection string; Server.Main takes it from its second argument.
		/// </summary>
		public static string ConnectionString = "Host=localhost;Username=natonews;Password=natonews;Database=natonews";

		private string _Client;
		private OleDbConnection _Connection;

		public DB(string Client)
		{
			_Client = Client;
		}

		public void Open()
		{
			_Connection = new OleDbConnection(ConnectionString);
			_Connection.Open();
		}

		public void Close()
		{
			_Connection.Close();
		}

		private OleDbCommand Command(string Sql, params object[] Values)
		{
			OleDbCommand command = new OleDbCommand(Sql, _Connection);
			foreach (object value in Values)
				command.Parameters.AddWithValue("?", value);
			return command;
		}

		private DataTable Fill(string Sql, params object[] Values)
		{
			DataTable dataTable = new DataTable();
			new OleDbDataAdapter(Command(Sql, Values)).Fill(dataTable);
			return dataTable;
		}

		private Article ReadArticle(OleDbCommand Query)
		{
			OleDbDataReader dataReader = Query.ExecuteReader();
			try
			{
				if (!dataReader.Read())
					return null;
				return new Article((long)dataReader[0], (string)dataReader[1], dataReader[2] as string);
			}
			finally
			{
				dataReader.Close();
			}
		}

		public void InsertError(string Text)
		{
			Command("INSERT INTO ERRORS (CLIENT, ERRORTIME, ERRORTEXT) VALUES (?, CURRENT_TIMESTAMP, ?)", _Client, Text).ExecuteNonQuery();
		}

		/// <summary>
		/// Returns the ID of a server, inserting it the first time only.
		/// </summary>
		public long InsertServer(string Host, int Port)
		{
			Command("INSERT INTO SERVERS (HOST, PORT) VALUES (?, ?) ON CONFLICT DO NOTHING", Host, Port).ExecuteNonQuery();
			return (long)Command("SELECT ID FROM SERVERS WHERE HOST = ? AND PORT = ?", Host, Port).ExecuteScalar();
		}

		/// <summary>
		/// Returns the ID of a server's newsgroup, inserting it the first time only.
		/// </summary>
		public long InsertNewsgroup(long ServerID, string Name)
		{
			Command("INSERT INTO NEWSGROUPS (SERVERID, NAME) VALUES (?, ?) ON CONFLICT DO NOTHING", ServerID, Name).ExecuteNonQuery();
			return (long)Command("SELECT ID FROM NEWSGROUPS WHERE SERVERID = ? AND NAME = ?", ServerID, Name).ExecuteScalar();
		}

		/// <summary>
		/// One row: the count and the lowest number of the group's cached articles numbered below MaxArticleNum.
		/// </summary>
		public OleDbDataReader GetMinimumArticleNum(long NewsgroupID, long MaxArticleNum)
		{
			return Command("SELECT CAST(COUNT(*) AS INTEGER), MIN(NUM) FROM ARTICLES WHERE NEWSGROUPID = ? AND NUM < ?", NewsgroupID, MaxArticleNum).ExecuteReader();
		}

		/// <summary>
		/// ID, NUM and the column Field of the group's articles numbered LowNum to HighNum.
		/// </summary>
		public DataTable GetArticleHeaders(long NewsgroupID, long LowNum, long HighNum, string Field)
		{
			return Fill("SELECT ID, NUM, " + Field + " FROM ARTICLES WHERE NEWSGROUPID = ? AND NUM BETWEEN ? AND ? ORDER BY NUM", NewsgroupID, LowNum, HighNum);
		}

		public DataTable GetArticleSummaries(long NewsgroupID, long LowNum, long HighNum)
		{
			return Fill("SELECT ID, NUM, SUBJECT, ARTICLEFROM, ARTICLEDATE, MESSAGEID, REFS, BYTES, LINES, XREF FROM ARTICLES WHERE NEWSGROUPID = ? AND NUM BETWEEN ? AND ? ORDER BY NUM", NewsgroupID, LowNum, HighNum);
		}

		public void InsertArticleSummary(long ServerID, long NewsgroupID, long Num, string MessageID, string Subject, string From, string Date, string References, long Bytes, long Lines, string Xref)
		{
			Command("INSERT INTO ARTICLES (SERVERID, NEWSGROUPID, NUM, MESSAGEID, SUBJECT, ARTICLEFROM, ARTICLEDATE, REFS, BYTES, LINES, XREF) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
				ServerID, NewsgroupID, Num, MessageID, Subject, From, Date, References, Bytes, Lines, Xref).ExecuteNonQuery();
		}

		public void UpdateArticleSummary(long ArticleID, string Subject, string From, string Date, string References, long Bytes, long Lines, string Xref)
		{
			Command("UPDATE ARTICLES SET SUBJECT = ?, ARTICLEFROM = ?, ARTICLEDATE = ?, REFS = ?, BYTES = ?, LINES = ?, XREF = ? WHERE ID = ?",
				Subject, From, Date, References, Bytes, Lines, Xref, ArticleID).ExecuteNonQuery();
		}

		/// <summary>
		/// The cached article of a server with that message-ID, or null; its Text is null where only the summary is cached.
		/// </summary>
		public Article GetArticleText(long ServerID, string MessageID)
		{
			return ReadArticle(Command("SELECT ID, MESSAGEID, ARTICLETEXT FROM ARTICLES WHERE SERVERID = ? AND MESSAGEID = ?", ServerID, MessageID));
		}

		/// <summary>
		/// The cached article of a group with that number, or null; its Text is null where only the summary is cached.
		/// </summary>
		public Article GetArticleText(long NewsgroupID, long Num)
		{
			return ReadArticle(Command("SELECT ID, MESSAGEID, ARTICLETEXT FROM ARTICLES WHERE NEWSGROUPID = ? AND NUM = ?", NewsgroupID, Num));
		}

		public void InsertArticleText(long ServerID, string MessageID, string Text, long NewsgroupID, long Num)
		{
			Command("INSERT INTO ARTICLES (SERVERID, MESSAGEID, ARTICLETEXT, NEWSGROUPID, NUM) VALUES (?, ?, ?, ?, ?)", ServerID, MessageID, Text, NewsgroupID, Num).ExecuteNonQuery();
		}

		public void UpdateArticleText(long ArticleID, string Text)
		{
			Command("UPDATE ARTICLES SET ARTICLETEXT = ? WHERE ID = ?", Text, ArticleID).ExecuteNonQuery();
		}
	}
}
