// Stand-in for System.Data.OleDb, whose provider calls work on Windows only: just the classes and
// members that DB.cs calls, each handing on to Npgsql, so the cache runs on PostgreSQL.
using System.Text;
using Npgsql;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal NpgsqlConnection _Connection;

		public OleDbConnection(string ConnectionString)
		{
			_Connection = new NpgsqlConnection(ConnectionString);
		}

		public void Open()
		{
			_Connection.Open();
		}

		public void Close()
		{
			_Connection.Close();
		}
	}

	public class OleDbCommand
	{
		internal NpgsqlCommand _Command;

		public OleDbCommand(string CommandText, OleDbConnection Connection)
		{
			// OLE DB's "?" placeholders become Npgsql's positional $1, $2, ...
			StringBuilder text = new StringBuilder();
			int count = 0;
			foreach (char c in CommandText)
				text.Append(c == '?' ? "$" + ++count : c.ToString());
			_Command = new NpgsqlCommand(text.ToString(), Connection._Connection);
			Parameters = new OleDbParameterCollection(_Command.Parameters);
		}

		public OleDbParameterCollection Parameters { get; }

		public int ExecuteNonQuery()
		{
			return _Command.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			return _Command.ExecuteScalar();
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(_Command.ExecuteReader());
		}
	}

	public class OleDbParameterCollection
	{
		private NpgsqlParameterCollection _Parameters;

		internal OleDbParameterCollection(NpgsqlParameterCollection Parameters)
		{
			_Parameters = Parameters;
		}

		/// <summary>
		/// Adds a positional parameter: as in OLE DB, the name does not bind it.
		/// </summary>
		public void AddWithValue(string ParameterName, object Value)
		{
			_Parameters.Add(new NpgsqlParameter { Value = Value });
		}
	}

	public class OleDbDataReader
	{
		private NpgsqlDataReader _Reader;

		internal OleDbDataReader(NpgsqlDataReader Reader)
		{
			_Reader = Reader;
		}

		public object this[int Ordinal]
		{
			get { return _Reader[Ordinal]; }
		}

		public bool Read()
		{
			return _Reader.Read();
		}

		public void Close()
		{
			_Reader.Close();
		}
	}

	public class OleDbDataAdapter
	{
		private OleDbCommand _SelectCommand;

		public OleDbDataAdapter(OleDbCommand SelectCommand)
		{
			_SelectCommand = SelectCommand;
		}

		public int Fill(DataTable Table)
		{
			return new NpgsqlDataAdapter(_SelectCommand._Command).Fill(Table);
		}
	}
}
