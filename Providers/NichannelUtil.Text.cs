/*
 * Finds reply anchors such as ">>12" or "&gt;&gt;5-7" in post text and turns them into comment
 * number ranges.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers
{
	public static partial class NichannelUtil
	{
		static readonly Regex rePointer = new Regex(@"(?<n0>[0-9]+)(-(?<n1>[0-9]+))?", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
		/// <summary>
		/// Built from rePointer's pattern, so it takes "&gt;&gt;" or its escaped form followed by
		/// comma-separated numbers or ranges.
		/// </summary>
		static readonly Regex reAnchor =
			new Regex(
				@"((&gt;&gt;|>>)(?<exp>" + rePointer + @"(," + rePointer + @")*))+",
				RegexOptions.Compiled | RegexOptions.ExplicitCapture);

		public static MatchCollection MatchAnchors(string text)
		{
			return reAnchor.Matches(text);
		}

		public static MatchCollection MatchPointings(string text)
		{
			return rePointer.Matches(text);
		}

		/// <summary>
		/// Lazy: numbers are parsed during enumeration, and a value beyond int range throws at that
		/// point. "&gt;&gt;12" yields 12–12 and "&gt;&gt;5-7" yields 5–7; every number or range of
		/// an anchor is yielded, so "&gt;&gt;1,3-4&gt;&gt;6" yields 1–1, 3–4 and 6–6.
		/// </summary>
		public static IEnumerable<CommentRange> MatchAnchorRange(string text)
		{
			foreach(Match anchor in reAnchor.Matches(text))
			foreach(Capture exp in anchor.Groups["exp"].Captures)
			foreach(Match m in rePointer.Matches(exp.Value))
			{
				int n0 = int.Parse(m.Groups["n0"].Value);
				CommentRange range;
				if(!m.Groups["n1"].Success)
				{
					range.StartNumber = n0;
					range.LastNumber = n0;
				}
				else
				{
					int n1 = int.Parse(m.Groups["n1"].Value);
					range.StartNumber = n0;
					range.LastNumber = n1;
				}

				yield return range;
			}
		}
	}
}
