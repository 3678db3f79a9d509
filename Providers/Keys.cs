/*
 * Identities of boards and threads. A key names a board or thread under its service's domain and
 * stays the same whatever host serves it; a desc adds the host that serves it now.
 */
using System;

namespace Ixrodor.Providers {
	public struct BoardKey : IEquatable<BoardKey> {
		public readonly string Domain;
		public readonly string Name;

		public BoardKey(string domain, string name) {
			this.Domain = domain;
			this.Name = name;
		}

		public bool Equals(BoardKey other) {
			return Domain == other.Domain && Name == other.Name;
		}
		public override bool Equals(object obj) {
			return obj is BoardKey && Equals((BoardKey)obj);
		}
		public override int GetHashCode() {
			// Null parts hash like empty strings, but Equals still tells null from "", so such
			// keys only share a hash.
			return (Domain ?? "").GetHashCode() ^ (Name ?? "").GetHashCode();
		}
		public static bool operator ==(BoardKey a, BoardKey b) {
			return a.Equals(b);
		}
		public static bool operator !=(BoardKey a, BoardKey b) {
			return !a.Equals(b);
		}
		public override string ToString() {
			// Always uses http and the key's domain, never the host that serves the board now.
			return string.Format("http://{0}/{1}", Domain, Name);
		}
	}

	public struct ArticleKey : IEquatable<ArticleKey> {
		public static readonly ArticleKey Invalid = new ArticleKey("invalid", "invalid", "0");

		public readonly string Domain;
		public readonly string Board;
		public readonly string Name;

		/// <summary>
		/// A subject.txt file name such as "123.dat" names the thread "123".
		/// </summary>
		public ArticleKey(string domain, string board, string name) {
			this.Domain = domain;
			this.Board = board;
			// Only a ".dat" suffix is cut, so "123.dat" and "123" give equal keys. The name must
			// not be null.
			this.Name = name.EndsWith(".dat") ? name.Substring(0, name.Length - 4) : name;
		}

		public BoardKey BoardKey {
			get { return new BoardKey(Domain, Board); }
		}

		public Uri PermanentUrl {
			// Parses ToString, so Domain, Board and Name must form a valid absolute URI or this
			// throws.
			get { return new Uri(ToString()); }
		}

		public override string ToString() {
			return string.Format("http://{0}/{1}/{2}", Domain, Board, Name);
		}

		public static ArticleKey Parse(string text) {
			var url = new Uri(text);
			string[] paths = url.AbsolutePath.Trim('/').Split('/');
			if (paths.Length < 2) throw new FormatException("not an article key: " + text);
			return new ArticleKey(url.Host, string.Join("/", paths, 0, paths.Length - 1), paths[paths.Length - 1]);
		}

		public bool Equals(ArticleKey other) {
			return Domain == other.Domain && Board == other.Board && Name == other.Name;
		}
		public override bool Equals(object obj) {
			return obj is ArticleKey && Equals((ArticleKey)obj);
		}
		public override int GetHashCode() {
			// Hashes the URL text, which is built from the same three parts that Equals compares,
			// so equal keys hash alike.
			return ToString().GetHashCode();
		}
		public static bool operator ==(ArticleKey a, ArticleKey b) {
			return a.Equals(b);
		}
		public static bool operator !=(ArticleKey a, ArticleKey b) {
			return !a.Equals(b);
		}
	}

	public struct BoardDesc {
		public readonly BoardKey Key;
		public readonly string Host;
		public readonly string Name;

		public BoardDesc(BoardKey key, string host, string name) {
			this.Key = key;
			this.Host = host;
			this.Name = name;
		}

		public Uri WebEntityUrl {
			// Built from the serving host, not the key's domain, and ends in a slash.
			get { return new Uri(string.Format("http://{0}/{1}/", Host, Name)); }
		}
	}

	public struct ArticleDesc {
		public readonly ArticleKey Key;
		public readonly string Host;
		public readonly string Board;
		public readonly string Name;

		public ArticleDesc(ArticleKey key, string host, string board, string name) {
			this.Key = key;
			this.Host = host;
			this.Board = board;
			this.Name = name;
		}

		public Uri WebEntityUrl {
			// Uses the serving host and the desc's own board and name, and ends in a slash.
			get { return new Uri(string.Format("http://{0}/{1}/{2}/", Host, Board, Name)); }
		}
	}

	/// <summary>
	/// One entry of a board menu. Entries compare by value, so a menu that lists a board twice
	/// keeps it once after Distinct.
	/// </summary>
	public struct BoardInfo {
		public readonly Service Service;
		public readonly BoardDesc Desc;
		public readonly string Name;
		public readonly string Group;

		public BoardInfo(Service service, BoardDesc desc, string name, string group) {
			this.Service = service;
			this.Desc = desc;
			this.Name = name;
			this.Group = group;
		}

		public BoardKey Key {
			get { return Desc.Key; }
		}
	}
}
