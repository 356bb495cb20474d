/*
 * Delegate signatures for network events: client add and remove, connect, disconnect, quit, init
 * data exchange, resume timeout and client timeouts. GetNetworkInitData returns bytes and
 * OnNetworkInitRequest returns a bool, while the rest return nothing.
 */
using System.Collections.Generic;

namespace thrts3NetworkDLL
{
	public delegate byte[] GetNetworkInitData();

	public delegate void OnAddClient( int id, string ipAddr );

	public delegate void OnConnectNetwork();

	public delegate void OnDisconnectNetwork();

	public delegate void OnNetworkInit( byte[] data );

	public delegate bool OnNetworkInitRequest( int senderId, byte[] data );

	public delegate void OnQuitNetwork();

	public delegate void OnRemoveClient( int id );

	public delegate void OnResumeTimeout();

	public delegate void OnTimeoutClients( List <int> ids );
}
