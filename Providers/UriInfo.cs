/*
 * Splits a board or thread URL into host, board name and thread number with one regular
 * expression, and throws FormatException when nothing matches.
 */
using System;
using System.Text.RegularExpressions;

using Ixrodor.Providers;

namespace Ixrodor.Providers {
	public struct UriInfo {
		static readonly Regex re = new Regex(@"
//
(?<host>[^/]+)
(/.+)*
/(?<board>[^/\.0-9]+)(/(?<thread>[0-9]+))?
", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public readonly string Host;
		public readonly string Board;
		public readonly string Thread;


		UriInfo(string host, string board, string thread) {
			this.Host = host;
			this.Board = board;
			this.Thread = thread;
		}

		public static UriInfo Parse(string uri) {
			var m = re.Match(uri);
			if(!m.Success) {
				throw new FormatException();
			}
			// For "//h/abc/123" this gives host h, board abc and thread 123; Thread is empty when
			// no numeric segment follows the board.
			return new UriInfo(m.Groups["host"].Value, m.Groups["board"].Value, m.Groups["thread"].Value);
		}
	}
}
