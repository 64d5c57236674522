using System;

namespace DCProxyLib
{
    /// <summary>
    /// Definition of DC proxy object flags
    /// </summary>
    [Flags]
    public enum ProxyObjectFlags
    {
        /// <summary>
        /// No flags
        /// </summary>
        None = 0,


        /// <summary>
        /// Ie: A Client, Server or Script Host
        /// </summary>
        IsClient       = 1 << 1,

        /// <summary>
        /// Ie: An outbound connection to the real hub
        /// </summary>
        IsHub          = 1 << 0,


        /// <summary>
        /// Automatic search for local files using /TTHS, SID/TTH translation for local TTH only
        /// </summary>
        UsingTTH       = 1 << 16,

        /// <summary>
        /// Gzip between us and the remote peer (only if it's enabled)
        /// </summary>
        UsingCompression        = 1 << 17,

        /// <summary>
        /// Tiger-DHE between us and the remote peer
        /// </summary>
        UsingCrypto    = 1 << 18,



    }
}
