/*
 * Turns one DAT-format line into a Comment, and later splits a stored Comment back into name,
 * trip, ID, BE and time. ParseCommentLine splits the line on "<>", turns the fourth field into
 * plain text lines, classifies the post through CheckCommentType and takes the write time from the
 * third field. It keeps the raw name, mail, attribute and fifth fields (empty on a four-field line) as
 * Comment data.
 * ExtractCommectContents re-reads those stored fields with the name and attribute regexes, so the
 * order of Comment data is a contract between the two.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers
{
	public static partial class NichannelUtil
	{
		static readonly string[] FIELD_SEPARATOR = new string[] { "<>" };
		static readonly string[] LINE_SEPARATOR_OLD = new string[] { "<br>" };
		static readonly string[] LINE_SEPARATOR_NEW = new string[] { " <br> " };
		static readonly Regex reHref = new Regex(@"<a href=[^>]+>(?<text>[^<]+)</a>", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Optional bracketed attribute, then the name up to the first '&lt;', then an optional ◆
		/// trip between &lt;/b&gt; and &lt;b&gt;; every part is optional, so even an empty field
		/// matches.
		/// </summary>
		static readonly Regex reName = new Regex(@"^( </b>(?<attr>\[[^\]]+\])<b> )?(?<name>[^<]*)(</b>\s*(?<trip>◆[^ <]+)\s*<b>)?", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Date with a two- or four-digit year, an optional weekday in parentheses, a time with
		/// optional seconds and fraction, then optional ID and BE tokens.
		/// </summary>
		static readonly Regex reAttr = new Regex(@"(?<date>(\d{2})?\d{2}/\d{2}/\d{2})(\(.\))? (?<time>\d{2}:\d{2}(:\d{2}(\.\d+)?)?)( ID:(?<hash>[^ <]+))?( BE:(?<beid>[^ <]+))?", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

		private static void ParseNameField(string field, out string name, out string trip)
		{
			Match match = reName.Match(field);
			if(!match.Success)
			{
				name = field;
				trip = null;
			}
			else
			{
				name = HttpUtility.HtmlDecode(match.Groups["name"].Value);
				trip = HtmlDecodeForCapturedText(match.Groups["trip"]);
			}

			// After a match trip is never null, because a missing group decodes to an empty
			// string, so the trailing space is dropped then as well: "Name </b>◆abc <b>" gives
			// "Name" and "◆abc".
			if(trip != null && name.EndsWith(" "))
			{
				name = name.Substring(0, name.Length - 1);
			}
		}

		private static void ParseAttributeField(string field, out DateTime? time, out string hash, out string beid)
		{
			Match match = reAttr.Match(field);
			if(!match.Success)
			{
				time = null;
				hash = null;
				beid = null;
			}
			else
			{
				string dateString = match.Groups["date"].Value + " " + match.Groups["time"].Value;
				// A two-digit year puts '/' at index 2 and gets "20" prepended, so the four-digit
				// format applies.
				if(dateString[2] == '/')
				{
					dateString = "20" + dateString;
				}
				// Times without seconds, or with more than three fraction digits, fail the format
				// and leave time null. Board times are read as UTC+9, so 12:00:00 becomes 03:00:00
				// UTC.
				try
				{
					time = DateTime.ParseExact(dateString, "yyyy/MM/dd HH:mm:ss.FFF", CultureInfo.InvariantCulture);
					time = DateTime.SpecifyKind(time.Value.AddHours(-9.0d), DateTimeKind.Utc);
				}
				catch(FormatException)
				{
					time = null;
				}
				hash = HtmlDecodeForCapturedText(match.Groups["hash"]);
				beid = HtmlDecodeForCapturedText(match.Groups["beid"]);
			}
		}

		/// <summary>
		/// 現行DAT形式の行をコメントに変換。
		/// </summary>
		public static Comment ParseCommentLine(
			DateTime responseUtcTime,
			int number,
			string entry,
			bool incremental,
			bool shitaraba)
		{
			string[] parts = entry.Split(FIELD_SEPARATOR, StringSplitOptions.None);
			if(parts.Length < 4)
			{
				throw new FormatException("Too few number of fields: " + entry);
			}

			string body = parts[3];

			// If every "<br>" sits inside " <br> ", the counts match and the spaced form is split,
			// which keeps the padding out of the text; any bare "<br>" switches to the plain
			// split. A body with neither gives one line.
			int countNew = CountSubstring(body, LINE_SEPARATOR_NEW[0]);
			int countOld = CountSubstring(body, LINE_SEPARATOR_OLD[0]);

			string[] bodyLines;
			if(countOld == countNew)
			{
				bodyLines = body.Split(LINE_SEPARATOR_NEW, StringSplitOptions.None);
			}
			else
			{
				bodyLines = body.Split(LINE_SEPARATOR_OLD, StringSplitOptions.None);
			}

			string firstLine = bodyLines[0];
			// Only the outer padding is trimmed: the first line's leading space and the last
			// line's trailing space.
			if(firstLine.StartsWith(" "))
			{
				bodyLines[0] = firstLine.Substring(1);
			}

			string lastLine = bodyLines[bodyLines.Length - 1];
			if(lastLine.EndsWith(" "))
			{
				bodyLines[bodyLines.Length - 1] = lastLine.Substring(0, lastLine.Length - 1);
			}

			for(int i = 0; i < bodyLines.Length; i++)
			{
				string tmp = bodyLines[i];
				// Links become their text before decoding, so a decoded '<' is never read as a
				// tag: an anchor wrapping "&gt;&gt;5" ends as ">>5".
				tmp = reHref.Replace(tmp, "$1");
				tmp = HttpUtility.HtmlDecode(tmp);
				bodyLines[i] = tmp;
			}

			CommentType type = NichannelUtil.CheckCommentType(number, parts[0], parts[1], parts[2], shitaraba);
			// Visible is set on every parsed line; Existent is set only when the line was not read
			// incrementally.
			type |= CommentType.Visible;
			if(!incremental)
				type |= CommentType.Existent;

			DateTime? writeUTCTime;
			string hash, beid;
			ParseAttributeField(parts[2], out writeUTCTime, out hash, out beid);
			// An unparseable attribute field falls back to the response time.
			if(!writeUTCTime.HasValue)
			{
				writeUTCTime = responseUtcTime;
			}

			return new Comment(
				number,
				writeUTCTime.Value,
				bodyLines.ToArray(),
				new[] { parts[0], parts[1], parts[2], parts.Length > 4 ? parts[4] : string.Empty },
				type
			);
		}

		/// <summary>
		/// Counts non-overlapping hits: " &lt;br&gt; " in "a &lt;br&gt; b &lt;br&gt; c" gives 2.
		/// </summary>
		private static int CountSubstring(string s, string pattern)
		{
			int count = 0;
			int start = 0;

			while((start = s.IndexOf(pattern, start)) >= 0)
			{
				count++;
				start += pattern.Length;
			}

			return count;
		}

		public static CommentContents ExtractCommectContents(Comment comment)
		{
			// Null when the comment lacks the name, mail and attribute fields.
			if(comment.Data == null || comment.Data.Length < 3)
			{
				return null;
			}

			string name, trip;
			ParseNameField(comment.Data[0], out name, out trip);

			string hash, beid;
			DateTime? time;
			ParseAttributeField(comment.Data[2], out time, out hash, out beid);

			return new CommentContents(comment,
				name, trip, comment.Data[1], hash, beid, time
			);
		}

		/// <summary>
		/// Returns empty, not null, for a group that took no part, so callers see null only when
		/// the whole regex failed.
		/// </summary>
		private static string HtmlDecodeForCapturedText(Group g)
		{
			if(!g.Success)
			{
				return string.Empty;
			}

			return HttpUtility.HtmlDecode(g.Value);
		}

		/// <summary>
		/// コメントの種類を返す
		/// </summary>
		public static CommentType CheckCommentType(
			int number,
			string name,
			string mail,
			string attr,
			bool shitaraba)
		{
			// Compares the whole attribute field exactly. Thread-limit markers are hidden specials
			// and deletion markers are hidden deleted posts; on shitaraba, post 1000 also gets
			// Special whether or not it is deleted.
			switch(attr)
			{
				case "Over 1000 Thread":
				case "Over 5000 Thread":
					return CommentType.Hidden | CommentType.Special;

				case "あぼーん":
				case "＜削除＞":
					if(shitaraba && number == 1000)
					{
						return CommentType.Deleted | CommentType.Hidden | CommentType.Special;
					}
					else
					{
						return CommentType.Deleted | CommentType.Hidden;
					}

				default:
					break;
			}

			if(shitaraba && number == 1000)
			{
				return CommentType.Viewable | CommentType.Special;
			}

			return CommentType.Viewable;
		}
	}
}
