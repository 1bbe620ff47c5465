namespace OpenPop.Pop3
{
    /// <summary>
    /// Describes the state that the POP3 client can be in as described in RFC 1939
    /// </summary>
    enum ConnectionState
    {
        /// <summary>
        /// Not connected to any POP3 server
        /// </summary>
        Disconnected,
        
        /// <summary>
        /// The connection is being established, and need to be authorized
        /// </summary>
        Authorization,

        /// <summary>
        /// Logged in on the POP3 server
        /// </summary>
        Transaction
    }
}
