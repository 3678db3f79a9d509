/*
 * Line-based text over a peer's NetworkStream: UTF-8, lines ending in CRLF. The reader takes
 * one byte at a time, so nothing beyond a line is read ahead of the socket's own buffer.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Ixrodor.Providers.P2P {
	internal class NetworkReader {
		readonly NetworkStream stream;

		public NetworkReader(NetworkStream stream) {
			this.stream = stream;
		}

		/// <summary>
		/// The next line without its line break, or null at the end of the stream.
		/// </summary>
		public string ReadLine() {
			var line = new MemoryStream();
			int b;
			while ((b = stream.ReadByte()) >= 0 && b != '\n') line.WriteByte((byte)b);
			if (b < 0 && line.Length == 0) return null;
			string text = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
			return text.EndsWith("\r") ? text.Substring(0, text.Length - 1) : text;
		}
	}

	internal class NetworkWriter {
		readonly StreamWriter writer;

		public NetworkWriter(NetworkStream stream) {
			writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" };
		}

		public void WriteLine(object value) {
			writer.WriteLine(value);
		}

		public void WriteLine() {
			writer.WriteLine();
		}

		public void Flush() {
			writer.Flush();
		}
	}
}
