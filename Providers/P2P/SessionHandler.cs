/*
 * Declares a void callback type whose only argument is an ISession.
 */
namespace Ixrodor.Providers.P2P
{
   public delegate void SessionHandler( ISession session );
}
