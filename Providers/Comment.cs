/*
 * One comment as read from a thread, its kind, and the header fields a service extracts from it.
 */
using System;

namespace Ixrodor.Providers {
	[Flags]
	public enum CommentType {
		None = 0,
		Visible = 1,
		Existent = 2,
		Viewable = 4,
		Hidden = 8,
		Deleted = 16,
		/// <summary>
		/// Article.Update ends the thread when a comment with this flag arrives.
		/// </summary>
		Special = 32,
		Relay = 64,
		/// <summary>
		/// Normal is 7. A test such as (Type &amp; Special) != 0 checks one flag, even on a
		/// combined value.
		/// </summary>
		Normal = Visible | Existent | Viewable,
	}

	public delegate void CommentHandler<T>(T sender, Comment comment);

	public class Comment {
		public readonly int Number;
		public readonly DateTime Time;
		public readonly string[] Body;
		public readonly string[] Data;
		public readonly CommentType Type;

		public Comment(int number, DateTime time, string[] body, string[] data, CommentType type) {
			this.Number = number;
			this.Time = time;
			this.Body = body;
			this.Data = data;
			this.Type = type;
		}

		public override string ToString() {
			// Body lines are joined with spaces into one line, and Time is shown in local time.
			return string.Format("{0} {1:yyyy/MM/dd HH:mm:ss} {2}", Number, Time.ToLocalTime(), string.Join(" ", Body));
		}
	}

	public class CommentContents {
		public readonly Comment Comment;
		public readonly string Author;
		public readonly string Trip;
		public readonly string Mail;
		public readonly string Hash;
		public readonly string BeId;
		public readonly DateTime? Time;

		public CommentContents(Comment comment, string author, string trip, string mail, string hash, string beid, DateTime? time) {
			this.Comment = comment;
			this.Author = author;
			this.Trip = trip;
			this.Mail = mail;
			this.Hash = hash;
			this.BeId = beid;
			this.Time = time;
		}

		/// <summary>
		/// Read through the wrapped comment, so Comment must not be null.
		/// </summary>
		public int Number {
			get { return Comment.Number; }
		}
	}

	/// <summary>
	/// The comment numbers from StartNumber to LastNumber, both included.
	/// </summary>
	public struct CommentRange {
		public int StartNumber;
		public int LastNumber;
	}
}
