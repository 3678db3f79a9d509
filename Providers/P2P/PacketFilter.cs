/*
 * Declares a void callback type taking a session, an integer transaction id, a command string and
 * an array of lines.
 */
namespace Ixrodor.Providers.P2P
{
	public delegate void PacketFilter( ISession session,
                                      int transactionId,
                                      string command,
                                      string[] lines );
}
