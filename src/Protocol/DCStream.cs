/*
 * Frames a DC protocol socket into commands. DCStream buffers received bytes and cuts the buffer
 * at each '|' terminator, and DCStreamCommand classifies each piece as a command, notice, chat
 * message, action or raw data and can rebuild its wire form. Bytes map one-to-one to chars in both
 * directions. Once a $ADCSND command has been read, the stream stays in binary mode and returns
 * whatever is buffered as data instead of splitting on '|'.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;

namespace DCProxyLib.Protocol
{
    class DCStream
    {
        private Socket socket;
        private string readBuffer;
        private bool isBinary;

        public DCStream(Socket socket)
        {
            this.socket = socket;
            this.readBuffer = "";
            this.isBinary = false;
            this.socket.Blocking = true;
        }

        /// <summary>
        /// Reads at most one 1024-byte chunk, and only when the socket already reports data, so
        /// callers never wait here. A command longer than one chunk needs several calls before its
        /// '|' arrives.
        /// </summary>
        private void InternalRead()
        {
            if (socket.Available > 0)
            {
                int preAvail = socket.Available;
                int preReadBufferLength = readBuffer.Length;

                byte[] inBytes = new byte[1024];
                int inBytesRead = socket.Receive(inBytes);

                for (int i = 0; i < inBytesRead; i++)
                {
                    readBuffer += (char)inBytes[i];
                }

                Debug.Assert(readBuffer.Length == (preReadBufferLength + inBytesRead), "Failed to add the same number of characters to read buffer as were read from stream.");
                Debug.Assert(preAvail <= inBytes.Length || inBytesRead != inBytes.Length || preAvail <= inBytesRead, "Failed to read in all available bytes from stream.");
            }
        }

        public bool Connected
        {
            get
            {
                // A non-blocking zero-byte receive probes the socket. WouldBlock means the socket
                // is open with nothing pending. Any other outcome with nothing available gives
                // false. Blocking mode is restored for later reads.
                SocketError err = SocketError.Success;
                socket.Blocking = false;
                socket.Receive(new byte[0], 0, 0, SocketFlags.None, out err);
                socket.Blocking = true;

                return (socket.Available > 0 || err == SocketError.WouldBlock);
            }
        }

        public int Available
        {
            get
            {
                if (isBinary)
                {
                    if (readBuffer.Length == 0)
                    {
                        InternalRead();
                    }

                    return readBuffer.Length;
                }
                else
                {
                    int eofOffset = readBuffer.IndexOf('|');
                    if (eofOffset == -1)
                    {
                        InternalRead();
                        eofOffset = readBuffer.IndexOf('|');
                    }

                    // Text mode counts through the first '|', so a buffer with no complete command
                    // gives -1 + 1 = 0. For example, the buffer "$Key abc|$Lo" gives 8 + 1 = 9.
                    return (eofOffset + 1);
                }
            }
        }

        /// <summary>
        /// Returns null when nothing complete is buffered, so callers poll. The Available check is
        /// also what pulls data from the socket.
        /// </summary>
        public DCStreamCommand ReadCommand()
        {
            if (Available == 0)
            {
                return null;
            }

            if (isBinary)
            {
                DCStreamCommand ret = new DCStreamCommand(DCStreamCommandType.Data, readBuffer);
                readBuffer = "";
                return ret;
            }
            else
            {
                int eofOffset = readBuffer.IndexOf('|');
                if (eofOffset == -1)
                {
                    return null;
                }

                DCStreamCommand cmd = new DCStreamCommand(readBuffer.Substring(0, eofOffset + 1));
                // Everything after the terminator stays buffered for the next call; after ADCSND,
                // that remainder comes back as Data.
                readBuffer = readBuffer.Substring(eofOffset + 1);

                // Arguments[0] is the command word without its '$', because the parsing
                // constructor strips it.
                if (cmd.Type == DCStreamCommandType.Command &&
                    cmd.Arguments[0] == "ADCSND")
                {
                    isBinary = true;
                }

                return cmd;
            }
        }

        public void WriteCommand(DCStreamCommand command)
        {
            // Each char is cast to its low byte, the reverse of the byte-to-char step in
            // InternalRead.
            string commandString = command.ToRawString();
            byte[] outBytes = new byte[commandString.Length];
            for (int i = 0; i < commandString.Length; i++)
            {
                outBytes[i] = (byte)commandString[i];
            }
            socket.Send(outBytes);
        }

        public string DebugString
        {
            get { return "[" + readBuffer.Length + "/" + socket.Available + "]"; }
        }
    }

    class DCStreamCommand
    {
        private DCStreamCommandType type;
        private string[] arguments;

        /// <summary>
        /// Sorts a framed line by its first characters. "*** " must be tested before a single '*'
        /// so that notices are not parsed as actions. The line must be non-empty, which ReadCommand
        /// ensures because its pieces keep the closing '|'. No unescaping is done here.
        /// </summary>
        public DCStreamCommand(string line)
        {
            if (line[0] == '$')
            {
                Debug.Assert(line[line.Length - 1] == '|');
                type = DCStreamCommandType.Command;
                // Drops the '$' and the '|' and splits on spaces, so "$Key abc|" gives ["Key",
                // "abc"].
                arguments = line.Substring(1, line.Length - 2).Split(' ');
            }
            else if (line.Length > 4 && line.Substring(0, 4) == "*** ")
            {
                Debug.Assert(line[line.Length - 1] == '|');
                type = DCStreamCommandType.Notice;
                arguments = new string[] { line.Substring(4, line.Length - 5) };
            }
            else if (line[0] == '<')
            {
                Debug.Assert(line[line.Length - 1] == '|');
                // Only the first '>' separates nick from text, so "<bob>a>b|" gives ["bob", "a>b"]
                // once the '<' and '|' are trimmed.
                string[] args = line.Split(new char[] { '>' }, 2);
                Debug.Assert(args.Length == 2);
                Debug.Assert(args[0][0] == '<');
                args[0] = args[0].Substring(1, args[0].Length - 1);
                args[1] = args[1].Substring(0, args[1].Length - 1);

                type = DCStreamCommandType.Message;
                arguments = args;
            }
            else if (line[0] == '*')
            {
                Debug.Assert(line.Substring(0, 2) == "* ");
                Debug.Assert(line[line.Length - 1] == '|');
                line = line.Substring(2, line.Length - 3);
                // Splits the nick from the rest at the first space, so "* bob waves hi|" gives
                // ["bob", "waves hi"].
                string[] args = line.Split(new char[] { ' ' }, 2);
                Debug.Assert(args.Length == 2);

                type = DCStreamCommandType.Action;
                arguments = args;
            }
            else
            {
                type = DCStreamCommandType.Data;
                arguments = new string[] { line };
            }
        }

        /// <summary>
        /// Escapes '&amp;', '$' and '|' in every argument of non-Data commands, handling the
        /// ampersand first so the entities it inserts are not escaped again. Data keeps its raw
        /// bytes. The array is stored and edited in place, so an array passed in by the caller is
        /// changed.
        /// </summary>
        public DCStreamCommand(DCStreamCommandType type, params string[] arguments)
        {
            this.type = type;
            this.arguments = arguments;

            if (type != DCStreamCommandType.Data)
            {
                for (int i = 0; i < this.arguments.Length; i++)
                {
                    this.arguments[i] = this.arguments[i].Replace("&", "&amp;").Replace("$", "&#36;").Replace("|", "&#124;");
                }
            }
        }

        public override string ToString()
        {
            switch (type)
            {
                case DCStreamCommandType.Command:
                case DCStreamCommandType.Notice:
                case DCStreamCommandType.Message:
                case DCStreamCommandType.Action:
                    return ToRawString();
                case DCStreamCommandType.Data:
                    return "(" + arguments[0].Length + " bytes of data)";
                default:
                    return "";
            }
        }

        public string ToRawString()
        {
            string line = "";

            switch (type)
            {
                case DCStreamCommandType.Command:
                    line = "$" + String.Join(" ", arguments) + "|";
                    break;

                case DCStreamCommandType.Notice:
                    line = "*** " + arguments[0] + "|";
                    break;

                case DCStreamCommandType.Message:
                    line = "<" + arguments[0] + ">" + String.Join(" ", arguments, 1, arguments.Length - 1) + "|";
                    break;

                case DCStreamCommandType.Action:
                    line = "* " + arguments[0] + " " + String.Join(" ", arguments, 1, arguments.Length - 1) + "|";
                    break;

                case DCStreamCommandType.Data:
                    line = arguments[0];
                    break;
            }

            return line;
        }

        /// <summary>
        /// For the spaced types, the length is computed without building the string. It counts one
        /// char for the leading '$', '&lt;' or '*', arguments.Length chars for the separators plus
        /// the closing '|', and one more for the space after '*'. For example, "$Key abc|" gives 1
        /// + 2 + 3 + 3 = 9.
        /// </summary>
        public int Length
        {
            get
            {
                int length = 0;

                switch (type)
                {
                    case DCStreamCommandType.Command:
                    case DCStreamCommandType.Message:
                    case DCStreamCommandType.Action:
                        if (type == DCStreamCommandType.Action)
                        {
                            length++;
                        }
                        length += 1 + arguments.Length;
                        foreach (string arg in arguments)
                        {
                            length += arg.Length;
                        }
                        break;
                    case DCStreamCommandType.Notice:
                    case DCStreamCommandType.Data:
                        length = ToRawString().Length;
                        break;
                }

                return length;
            }
        }

        public DCStreamCommandType Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Setting Arguments directly skips the escaping done by the typed constructor.
        /// </summary>
        public string[] Arguments
        {
            get { return this.arguments; }
            set { this.arguments = value; }
        }
    }
}
