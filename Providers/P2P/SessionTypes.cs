/*
 * Declares the shared P2P types: handshake phases, error codes, delegate signatures for finished
 * connections and directives, and ISession, the read-only session view that
 * PeerManager.GetSessions returns.
 */
using System;
using System.Net;
using Ixrodor.Providers;

namespace Ixrodor.Providers.P2P {
	public enum PacketDirection {
		Outgoing, Incoming,
	}
	public enum HandshakePhase {
		ExchangeProtocolVersion,
		EstablishSession,
		ExchangeProgramVersion,
		ExchangePeerId,
		Engage,
	}
	public enum ErrorCode : byte {
		FULL_CONNECTED = 0,
		REJECT_MAJOR = 1,
		REJECT_MINOR = 2,
	}
	public enum Directives {
		BoostFrequentcy = 0,
	}
	public delegate void ConnectionHandler(System.Net.Sockets.TcpClient connection, Version protocol, Version program, Guid peerId);
	/// <summary>
	/// Return true to mark the command handled, so PeerManager skips its unknown-command count and
	/// log.
	/// </summary>
	public delegate bool DirectiveHandler(ISession session, string command, string[] args);

	public interface ISession {
		long SessionId { get; }
		bool Passive { get; }
		Version ProtocolVersion { get; }
		Version ProgramVersion { get; }
		Guid PeerId { get; }
		IPEndPoint RemoteEndPoint { get; }
	}
}
