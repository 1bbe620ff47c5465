namespace OpenPop.Pop3
{
    /// <summary>
    /// The authentication method to use when logging into a POP3 connection.
    /// </summary>
    public enum AuthenticationMethod
    {
        /// <summary>
        /// Authenticates the session with the POP3 service using the clear text USER/PASS authentication method.
        /// </summary>
        UsernameAndPassword,

        /// <summary>
        /// Authenticates the session with the POP3 service using the APOP authentication method.
        /// </summary>
        Apop,

        /// <summary>
        /// Chooses the authentication method by checking what the server supports.
        /// </summary>
        Auto,

        /// <summary>
        /// Authenticates the session with the POP3 service using the CRAM-MD5 authentication method.
        /// </summary>
        CramMd5
    }
}
