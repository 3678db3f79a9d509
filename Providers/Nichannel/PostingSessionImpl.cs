/*
 * Builds one form post to a board's posting script and carries form state between attempts. The
 * constructor splits the author at '#', fills the form dictionary and fixes the posting and
 * referer URLs. PostMessageImpl URL-encodes the form in the session encoding and POSTs it with the
 * context's cookies. It then reads the reply and copies each name/value input it finds back into
 * either this session's form or the context's extra fields. Those extra fields are appended on a
 * later post through the same context, so retries should reuse one HttpPostingContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers.Nichannel
{
	internal class PostingSessionImpl : PostingSession
	{
		private readonly ArticleDesc articleDesc;
		private readonly string author;
		private readonly string trip;
		private readonly string mail;
		private readonly string[] body;
		/// <summary>
		/// Form fields sent in the POST body; a reply input whose name matches a key here
		/// overwrites that value.
		/// </summary>
		private readonly Dictionary<string, string> formdata = new Dictionary<string, string>();
		public readonly string PostingUrl;
		public readonly string RefererUrl;
		public readonly string UserAgent = "Monazilla/1.00";
		/// <summary>
		/// Used to encode the request body, to URL-encode each value and to decode the reply; a
		/// change after construction takes effect on the next post.
		/// </summary>
		public string EncodingName = "shift_jis";

		internal PostingSessionImpl(ArticleDesc adesc, string postingUrl, string refererUrl, string bbsName, string bbsKey, string author, string mailto, string[] msg)
		{
			this.articleDesc = adesc;
			PostingUrl = postingUrl;
			RefererUrl = refererUrl;

			// With a '#', the text before it becomes Author and Trip is null; without one, Trip is
			// empty. Either way an empty author becomes null, so "#abc" gives a null Author.
			int tripPos = author.IndexOf('#');
			if (tripPos < 0)
			{
				this.author = author;
				this.trip = string.Empty;
			}
			else
			{
				this.author = author.Substring(0, tripPos);
				this.trip = null;
			}

			if (String.IsNullOrEmpty(this.author))
			{
				this.author = null;
			}

			mail = mailto;
			body = msg;

			this.formdata["bbs"] = bbsName;
			this.formdata["key"] = bbsKey;
			// The time field is ten minutes before now in Unix seconds: at 1,000,600 seconds after
			// the epoch it sends "1000000".
			TimeSpan timestamp = Chronos.UtcNow - TimeSpan.FromMinutes(10.0d) - UnixEpoch;
			this.formdata["time"] = ((long)timestamp.TotalSeconds).ToString();

			this.formdata["submit"] = "書き込む";

			// FROM gets the author exactly as passed, '#' part included, not the split Author.
			this.formdata["FROM"] = author;
			this.formdata["mail"] = mailto;
			this.formdata["MESSAGE"] = string.Join("\r\n", body);
		}

		public override ArticleDesc ArticleDesc
		{
			get { return this.articleDesc; }
		}

		public override string Author
		{
			get { return author; }
		}

		public override string Trip
		{
			get { return trip; }
		}

		public override string Mail
		{
			get { return mail; }
		}

		public override string[] Body
		{
			get { return body; }
		}

		public string this[string key]
		{
			get { return formdata[key]; }
			set { formdata[key] = value; }
		}

		/// <summary>
		/// Keeps the value under the new name; bef must exist and must differ from aft, because the
		/// removal runs after the copy and would otherwise delete the field.
		/// </summary>
		public void ChangeFieldName(string bef, string aft)
		{
			formdata[aft] = formdata[bef];
			formdata.Remove(bef);
		}

		/// <summary>
		/// The context must be an HttpPostingContext. Errors while sending or from GetResponse
		/// reach the caller; only failures while reading or scanning the reply are written to the
		/// console and turn into a null result.
		/// </summary>
		protected override string PostMessageImpl(PostingContext _context, TimeSpan timeout, IWebProxy proxy)
		{
			HttpPostingContext context = _context as HttpPostingContext;

			byte[] data = Encoding.GetEncoding(EncodingName).GetBytes(GetQueryString(context));

			HttpWebRequest request = CreateRequest(data, context, timeout, proxy);
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();

			try
			{
				var responseStream = response.GetResponseStream();
				var sr = new System.IO.StreamReader(responseStream, Encoding.GetEncoding(EncodingName));
				string content = sr.ReadToEnd();

				// Reply inputs are folded in before returning, so a following post on the same
				// context carries them.
				UpdateFromHtml(content, context);

				return content;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				return null;
			}
			finally
			{
				// Closed on every path, including after the catch returns null.
				response.Close();
			}
		}

		static readonly Regex reInupt = new Regex(@"<input (?<attr>[^>]+)>", RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);
		static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1);
		/// <summary>
		/// Leading order of fields in the body; a name missing from formdata, such as one moved by
		/// ChangeFieldName, is skipped.
		/// </summary>
		static readonly string[] FieldOrder = new string[] { "submit", "FROM", "mail", "MESSAGE", "bbs", "key", "time" };

		private string GetQueryString(HttpPostingContext context)
		{
			StringBuilder buf = new StringBuilder();

			// Distinct keeps the first occurrence, so FieldOrder names lead and other keys follow
			// in dictionary order: with one extra key "x" the body reads submit, FROM, mail,
			// MESSAGE, bbs, key, time, x.
			foreach(string name in FieldOrder.Concat(formdata.Keys).Distinct())
			{
				if(formdata.ContainsKey(name))
				{
					AppendFormDataField(buf, name, formdata[name]);
				}
			}

			// Context fields come last and never override a form field of the same name.
			foreach(var pair in context.Fields)
			{
				if(!formdata.ContainsKey(pair.Key))
				{
					AppendFormDataField(buf, pair.Key, pair.Value);
				}
			}

			return buf.ToString();
		}

		private void AppendFormDataField(StringBuilder buf, string name, string value)
		{
			if(buf.Length > 0)
			{
				buf.Append('&');
			}

			buf.AppendFormat("{0}={1}", name, HttpUtility.UrlEncode(value, Encoding.GetEncoding(EncodingName)));
		}

		private void UpdateFormData(string name, string data)
		{
			formdata[name] = data;
		}

		/// <summary>
		/// Attributes are split on single spaces, so a pair only counts when it holds no space, and
		/// inputs lacking a name or a value are skipped. Quotes are trimmed and entities decoded:
		/// value="a&amp;amp;b" stores "a&amp;b".
		/// </summary>
		private void UpdateFromHtml(string html, HttpPostingContext context)
		{
			foreach (Match match in reInupt.Matches(html))
			{
				if (!match.Groups["attr"].Success)
					continue;

				var dict = new Dictionary<string, string>();
				string attr = match.Groups["attr"].Value.Trim();
				foreach (string pair in attr.Split(' '))
				{
					int pos = pair.IndexOf('=');
					if (pos < 0)
						continue;

					string name = pair.Substring(0, pos);
					string value = pair.Substring(pos + 1);
					dict[name.ToLower()] = value;
				}

				if (!dict.ContainsKey("name") || !dict.ContainsKey("value"))
					continue;

				string sname = dict["name"].Trim('"');
				string svalue = dict["value"].Trim('"');
				svalue = HttpUtility.HtmlDecode(svalue);

				// Known form names are updated in place; any other name goes to context.Fields and
				// is sent from there on the next post.
				if (formdata.ContainsKey(sname))
				{
					formdata[sname] = svalue;
				}
				else
				{
					context.Fields[sname] = svalue;
				}
			}
		}

		/// <summary>
		/// Writes the whole body before returning, so ContentLength must equal data.Length.
		/// </summary>
		private HttpWebRequest CreateRequest(byte[] data, HttpPostingContext context, TimeSpan timeout, IWebProxy proxy)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PostingUrl);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.ContentLength = data.Length;
			request.UserAgent = UserAgent;
			request.Referer = RefererUrl;
			request.KeepAlive = false;
			// The same limit covers connecting and each stream read or write.
			request.Timeout = (int)timeout.TotalMilliseconds;
			request.ReadWriteTimeout = request.Timeout;
			// Redirects are not followed, so the reply read is the posting script's own response.
			request.AllowAutoRedirect = false;
			// Sharing the context's cookie container keeps cookies set by one reply for the next
			// post.
			request.CookieContainer = context.Cookies;
			if (proxy != null)
			{
				request.Proxy = proxy;
			}

			using (var stream = request.GetRequestStream())
			{
				stream.Write(data, 0, data.Length);
				stream.Flush();
				stream.Close();
			}

			return request;
		}
	}
}
