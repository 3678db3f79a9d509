/*
 * The start: lists the board menus, lists a board's threads, or follows threads, printing each
 * comment while an overlay window runs, optionally sharing comments with other copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Ixrodor.Gfx;
using Ixrodor.Overlay;
using Ixrodor.Providers;
using Ixrodor.Providers.P2P;
using Ixrodor.Visualite;

namespace Ixrodor {
	public static class Program {
		const string UsageLine = "usage: Ixrodor.exe boards | threads <board URL> | watch <thread or board URL> [--title T | --keywords K1,K2] [--listen PORT] [--connect PORT]";

		[STAThread]
		public static int Main(string[] args) {
			try {
				// A missing first argument becomes null here and falls to default, which reports
				// "missing command".
				switch (args.Length > 0 ? args[0] : null) {
				case "boards":
					return ListBoards();
				case "threads":
					BoardDesc bdesc;
					// The thread part of the URL is thrown away here, so a thread URL lists the
					// threads of its board.
					return ListThreads(new Board(ParseUrl(args, out bdesc, out _), bdesc));
				case "watch":
					return Watch(args);
				default:
					return Fail(args.Length == 0 ? "missing command" : "unknown command: " + args[0]);
				}
			} catch (ArgumentException ex) {
				// Argument errors from ParseUrl, Option, PortOption and Watch end here with the
				// usage line and exit code 2; other exceptions are not caught in Main.
				return Fail(ex.Message);
			}
		}

		static int Fail(string message) {
			Console.Error.WriteLine(message);
			Console.Error.WriteLine(UsageLine);
			// Exit code 2 marks a usage error; every command that completes returns 0.
			return 2;
		}

		static int ListBoards() {
			foreach (Provider provider in Provider.All) {
				// A provider whose menu is null adds no lines and does not stop the listing.
				BoardInfo[] menu = provider.CreateBoardMenu() ?? new BoardInfo[0];
				foreach (BoardInfo board in menu) {
					// Four tab-separated columns: the provider, the group, the board name and the
					// board URL built from the serving host.
					Console.WriteLine("{0}\t{1}\t{2}\t{3}", provider, board.Group, board.Name, board.Desc.WebEntityUrl);
				}
			}
			return 0;
		}

		static int ListThreads(Board board) {
			// A null listing enumerates as empty, so nothing is printed and the exit code is still
			// 0.
			foreach (ArticleInfo info in board.CreateSnapshot().Menu) {
				Console.WriteLine("{0}\t{1}\t{2}", info.Title, info.CommentCount, info.Desc.WebEntityUrl);
			}
			return 0;
		}

		static Service ParseUrl(string[] args, out BoardDesc bdesc, out ArticleDesc? adesc) {
			// args[0] is the command, so the URL must be the second argument.
			if (args.Length < 2) throw new ArgumentException("missing URL");
			BoardDesc? parsed;
			Service service = Service.ParseUrl(args[1], out parsed, out adesc);
			// Both the service and the board part must be recognized; the thread part may be null,
			// meaning the URL names only a board.
			if (service == null || parsed == null) throw new ArgumentException("unknown URL: " + args[1]);
			bdesc = parsed.Value;
			return service;
		}

		static string Option(string[] args, string name) {
			// The first occurrence of the exact flag wins, and the next argument is its value; for
			// example {"watch", url, "--title", "Foo"} gives "Foo". A flag given as the last
			// argument throws.
			int i = Array.IndexOf(args, name);
			if (i < 0) return null;
			if (i + 1 >= args.Length) throw new ArgumentException("missing value of " + name);
			return args[i + 1];
		}

		static int PortOption(string[] args, string name) {
			string text = Option(args, name);
			int port;
			// 0 means the option is absent, which Watch reads as no listening or no connecting.
			if (text == null) return 0;
			// Only 1 to 65535 pass; "0", "-5", "70000" or text that is not a number throw.
			if (!int.TryParse(text, out port) || port <= 0 || port > IPEndPoint.MaxPort) throw new ArgumentException("bad port: " + text);
			return port;
		}

		static int Watch(string[] args) {
			BoardDesc bdesc;
			ArticleDesc? adesc;
			Service service = ParseUrl(args, out bdesc, out adesc);
			var board = new Board(service, bdesc);
			string title = Option(args, "--title");
			string keywords = Option(args, "--keywords");
			int listen = PortOption(args, "--listen");
			int connect = PortOption(args, "--connect");

			// The listing is read once and copied to an array, so the search and the sort below
			// work on the same entries.
			ArticleInfo[] menu = board.CreateSnapshot().Menu.ToArray();
			Article first;
			if (adesc != null) {
				// A thread found in the listing is opened through its entry, which carries the
				// listed title; otherwise it is opened from the URL alone.
				ArticleInfo listed = menu.FirstOrDefault(info => info.Key == adesc.Value.Key);
				first = listed != null ? listed.GetArticle() : service.GetArticle(adesc.Value);
			} else {
				// Picks the thread with the most comments that is still below the limit. For
				// example, with a limit of 1000 and counts 1000, 640 and 12, the thread with 640
				// is chosen, because Article.Update ends a thread once it reaches the limit.
				ArticleInfo active = menu.Where(info => info.CommentCount < service.CommentCountLimit)
					.OrderByDescending(info => info.CommentCount).FirstOrDefault();
				if (active == null) throw new ArgumentException("no thread on the board: " + args[1]);
				first = active.GetArticle();
			}

			// --title wins over --keywords, which wins over a thread URL, then a plain board URL.
			// Keywords are split on commas without trimming, so "a, b" gives "a" and " b".
			ThreadManager manager = title != null ? ThreadManager.CreateForArticleSeries(board, title)
				: keywords != null ? ThreadManager.CreateForArticleSeries(board, keywords.Split(','))
				: adesc != null ? ThreadManager.CreateForArticle(board)
				: ThreadManager.CreateForBoard(board);
			// Comments read from the server print with no prefix; comments relayed by peers print
			// with "relay ".
			manager.OnReceiveComment += (article, comment) => PrintComment(service, comment, "");

			PeerManager peers = null;
			if (listen > 0 || connect > 0) {
				// Each run gets a new peer identity. The listen port is 0 when only --connect was
				// given.
				peers = new PeerManager(Guid.NewGuid(), service, board.Key, listen);
				peers.OnReceiveComment += (source, key, comment) => PrintComment(service, comment, "relay ");
				peers.OnReceiveDirective += (session, command, directiveArgs) => TakeDirective(manager, command, directiveArgs);
				// The whole current set of followed thread keys is subscribed again each time a
				// session is established or the manager joins a thread, so a new peer or a newly
				// followed thread is covered.
				Action subscribe = () => peers.Subscribe(manager.GetMonitoringArticles().Select(a => a.Key).ToArray());
				peers.OnDidEstablishSession += session => subscribe();
				manager.OnJoinArticle += article => subscribe();
				if (listen > 0) peers.StartToListen();
				peers.StartToCollaborate();
				if (connect > 0) peers.ConnectPeer(connect);
			}
			manager.Start(first);

			// Console input is read on its own thread because Application.Run below holds this STA
			// thread. As a background thread it does not keep the process alive after Watch
			// returns.
			var input = new Thread(() => ReadCommands(manager, peers)) { IsBackground = true };
			input.Start();

			var motherlet = new Visualet();
			using (var form = new LayeredForm(motherlet)) {
				var animator = new OverlayAnimator(form, new Device(), motherlet) { FrameRate = 30 };
				using (var tracker = new OverlayTracker(form)) {
					form.Text = first.ToString();
					// Blocks until the form closes; after that the tracker, the animator and the
					// form are disposed in that order, before the manager and the peers shut down.
					Application.Run(form);
				}
				animator.Dispose();
			}
			manager.Dispose();
			if (peers != null) {
				// Peers are asked to shut down and are waited for before they are disposed.
				peers.ShutdownAsync();
				peers.WaitForShutdown();
				peers.Dispose();
			}
			return 0;
		}

		static void PrintComment(Service service, Comment comment, string prefix) {
			// When no contents are extracted, the author prints as an empty field.
			CommentContents contents = service.ExtractCommectContents(comment);
			Console.WriteLine("{0}{1} {2} {3:yyyy/MM/dd HH:mm:ss}", prefix, comment.Number,
				contents != null ? contents.Author : null, comment.Time.ToLocalTime());
			foreach (string line in comment.Body) {
				Console.WriteLine("  " + line);
			}
		}

		internal static bool TakeDirective(ThreadManager manager, string command, string[] args) {
			// Only BOOST is handled; any other directive returns false. args[0] is a number of
			// seconds in invariant culture, so "1.5" sets Duration to 1.5 seconds whatever the
			// machine's decimal separator; a missing or bad value throws.
			if (command != "BOOST") return false;
			manager.Duration = TimeSpan.FromSeconds(double.Parse(args[0], CultureInfo.InvariantCulture));
			return true;
		}

		static void ReadCommands(ThreadManager manager, PeerManager peers) {
			// One posting context is shared by every post made from this loop.
			var context = new HttpPostingContext();
			string line;
			// The loop runs until console input ends. "/retrieve" and "/status" are commands; any
			// other non-empty line is posted as a comment.
			while ((line = Console.ReadLine()) != null) {
				try {
					if (line == "/retrieve") {
						manager.Retrieve(null);
					} else if (line == "/status") {
						var dict = new Dictionary<string, string>();
						// The manager and the peers write their entries into the same dictionary.
						manager.ReportStatus(dict);
						if (peers != null) peers.ReportStatus(dict);
						foreach (var pair in dict) Console.WriteLine("{0} = {1}", pair.Key, pair.Value);
					} else if (line.Length > 0) {
						// Name and mail are empty, and the whole line becomes the single body
						// line.
						PostingSession session = manager.CreatePostingContext("", "", new[] { line });
						// The post waits up to 10 seconds and goes through the system's default
						// proxy.
						Console.WriteLine(session.PostMessage(context, TimeSpan.FromSeconds(10), WebRequest.DefaultWebProxy));
					}
				} catch (Exception ex) {
					// A failure is printed, and the loop goes on with the next line.
					Console.WriteLine("failed: {0}", ex.Message);
				}
			}
		}
	}
}
