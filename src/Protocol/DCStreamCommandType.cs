using System;

namespace DCProxyLib.Protocol
{
    /// <summary>
    /// Types of DC stream command
    /// </summary>
    enum DCStreamCommandType
    {
        /// <summary>
        /// A command (starts with a $)
        /// </summary>
        Command,

        /// <summary>
        /// This is a non-delimited message type identified by a leading '<'
        /// </summary>
        Notice,

        /// <summary>
        /// A delimited message (<xxx> this is the data\n)
        /// </summary>
        Message,

        /// <summary>
        /// A delimited action (/me does a thing\n)
        /// </summary>
        Action,

        /// <summary>
        /// An abstract data type
        /// </summary>
        Data,
    }
}
