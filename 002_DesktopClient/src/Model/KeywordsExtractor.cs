/*
 * Turns a search-engine result URL into its decoded search words plus the engine's icon, or null
 * when unrecognized. Extract matches the URL prefix and host against Engines, reads that engine's
 * query parameter, and substitutes the engine name when IsEncrypted rejects the words.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace DesktopClient.Model
{
	public class KeywordsExtractor
	{
		public class SearchEngine
		{
			public string Url { get; set; }
			public string Query { get; set; }
			public string Icon { get; set; }

			public SearchEngine(string url, string query, string icon)
			{
				Url = url;
				Query = query;
				Icon = icon;
			}
		}

		/// <summary>
		/// Order matters: Extract takes the first entry whose Url occurs in the host, so a
		/// "go.mail" host resolves to "mail".
		/// </summary>
		public static List<SearchEngine> Engines = new List<SearchEngine>
		{
			new SearchEngine("google", "q", "google.png"),
			new SearchEngine("bing", "q", "bing.png"),
			new SearchEngine("yahoo", "q", "yahoo.png"),
			new SearchEngine("yandex", "text", "yandex.png"),
			new SearchEngine("mail", "q", "mail.png"),
			new SearchEngine("go.mail", "q", "mail.png"),
			new SearchEngine("rambler", "query", "mail.png")
		};

		public static TextWithIcon? Extract(string s)
		{
			if (s == null)
				return null;

			if (!Engines.Any(a => s.StartsWith("http://" + a.Url) || s.StartsWith("http://www." + a.Url)))
				return null;

			var domain = Regex.Match(s, @"http://([\w.-]+)").Groups[1].Value;
			if (domain.Length == 0)
				return null;

			var engine = Engines.FirstOrDefault(a => domain.Contains(a.Url));

			if (engine == null)
				return null;

			var keywords = Regex.Match(s, engine.Query + "=([^&]+)").Groups[1].Value;

			if (keywords.Length == 0)
				return null;

			if (IsEncrypted(HttpUtility.UrlDecode(keywords)))
				keywords = engine.Url;

			return TextWithIcon.Get(HttpUtility.UrlDecode(keywords), "/Media/Images/Search/" + engine.Icon);
		}

		/// <summary>
		/// True for decoded values over 50 characters with no space.
		/// </summary>
		private static bool IsEncrypted(string value)
		{
			return value.IndexOf(' ') == -1 && value.Length > 50;
		}
	}
}
