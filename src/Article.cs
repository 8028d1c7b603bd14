namespace NatoNews.Server
{
	/// <summary>
	/// Used to represent articles retrieved from cache.
	/// </summary>
	public class Article
	{
		public long ArticleID;
		public string MessageID;
		/// <summary>
		/// Null when only the summary row is cached; Connection.Article then fetches and stores the
		/// text.
		/// </summary>
		public string Text;

		public Article(long ArticleID, string MessageID, string Text)
		{
			this.ArticleID = ArticleID;
			this.MessageID = MessageID;
			this.Text = Text;
		}
	}
}
