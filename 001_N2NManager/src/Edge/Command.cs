/*
 * Sends text commands to a node's UDP management port and turns the replies into typed objects or
 * single values. Each public method takes a fresh tag from IncrementTag and builds a line of the
 * form "type tag:1:password command". SendMsg sends that line and gathers datagrams until the end
 * or error packet carrying the same tag arrives. The method then parses the replies again, drops
 * those with another tag, and maps the remaining row fields by position. A one-slot semaphore
 * makes commands on one instance run one after another, and the token given at construction can
 * abort a pending wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace N2NManager.Edge
{
    /// <summary>
    /// Command client
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Remote management port, taken from the constructor argument, whose default is 5644.
        /// </summary>
        private int _port;
        /// <summary>
        /// Taken from the source passed to the constructor. SendMsg checks it between datagrams and
        /// hands it to Task.WaitAny, so cancelling that source stops a pending wait with
        /// OperationCanceledException.
        /// </summary>
        private CancellationToken token;
        /// <summary>
        /// Connected UDP socket shared by every command. Because it is connected, SendMsg can call
        /// the two-argument SendAsync without naming an endpoint.
        /// </summary>
        private UdpClient client = null;
        /// <summary>
        /// Set only by the address constructor; the hostname constructor leaves it null.
        /// </summary>
        private IPAddress _address = null;
        /// <summary>
        /// Set only by the hostname constructor; the address constructor leaves it null.
        /// </summary>
        private string _hostname = null;
        /// <summary>
        /// Last tag handed out. It starts at 0, so the first request carries tag 1.
        /// </summary>
        private int _tagID = 0;
        /// <summary>
        /// Lock object that makes the increment and wrap of _tagID one step, so two concurrent
        /// callers get different values.
        /// </summary>
        private object _tagLock = new object();
        /// <summary>
        /// One slot, awaited asynchronously, so callers that queue for the socket do not hold a
        /// thread while they wait.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Connect fixes the default remote endpoint that SendMsg's SendAsync relies on. The
        /// instance is ready to send as soon as construction returns.
        /// </summary>
        public Command(IPAddress ipAddress, CancellationTokenSource source, int port = 5644)
        {
            _address = ipAddress;
            _port = port;
            token = source.Token;

            client = new UdpClient();
            client.Connect(_address, _port);
        }

        /// <summary>
        /// The UdpClient(string, int) constructor resolves the name itself, and an unresolvable
        /// name throws SocketException before any field but the port and token is used.
        /// </summary>
        public Command(string hostname, CancellationTokenSource source, int port = 5644)
        {
            _hostname = hostname;
            _port = port;
            token = source.Token;

            client = new UdpClient(hostname, port);
            client.Connect(_hostname, _port);
        }

        /// <summary>
        /// Closes the shared socket. Any later command on this instance fails, and a receive still
        /// pending in SendMsg faults, which surfaces when its Result is read.
        /// </summary>
        public void Disconnect()
        {
            client.Close();
        }

        /// <summary>
        /// Returns every datagram received during one exchange, raw and in arrival order, including
        /// replies that carry other tags. When the loop ends by break, the last entry is the
        /// matching end or error packet. If the token is already cancelled at the first loop check,
        /// nothing is read and the list is empty.
        /// </summary>
        private async Task<List<string>> SendMsg(string msg)
        {
            // One command at a time on this instance: the replies of one are not read by another.
            await _sendLock.WaitAsync();
            // The finally block releases the semaphore even when sending, receiving, parsing or
            // cancellation throws; without it the next command would wait forever.
            try
            {
                // Send datagram
                Byte[] sendBytes = Encoding.ASCII.GetBytes(msg);
                // ASCII encoding turns any non-ASCII character of the password or command into '?'
                // before it is sent.
                await client.SendAsync(sendBytes, sendBytes.GetLength(0));

                // Receive datagram
                List<string> rcvMsgs = new List<string>();

                // The token is checked only between datagrams. Without cancellation, this waits
                // indefinitely for the matching end or error packet.
                while (!token.IsCancellationRequested)
                {
                    // A new receive is started on each pass, and each pass reads exactly one
                    // datagram.
                    var udpClientTask = client.ReceiveAsync();
                    // This blocks the calling thread until the datagram arrives. A cancelled token
                    // makes WaitAny throw OperationCanceledException.
                    Task.WaitAny(new[] { udpClientTask }, token);
                    // Covers a cancellation that lands just after the datagram arrived, so the
                    // datagram is dropped and the call aborts instead.
                    token.ThrowIfCancellationRequested();

                    // If the receive faulted, for example because Disconnect closed the socket,
                    // reading Result throws AggregateException here.
                    string rcvData = Encoding.ASCII.GetString(udpClientTask.Result.Buffer);

                    // The newline is trimmed before the brace because it follows the closing
                    // brace. For example, {"a":"7","b":"end"} plus a newline yields the items
                    // "a":"7" and "b":"end", still quoted. A value that contains a comma would
                    // split into two items and shift every later position.
                    string[] parseData = rcvData.TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                    parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                    // The raw text is kept rather than the parsed array, so each command method
                    // parses it again.
                    rcvMsgs.Add(rcvData);

                    // Ends at the end or error packet carrying this message's tag
                    if (parseData[0].Split(new char[] { ':' }, 2)[1] == msg.Split(' ')[1].Split(':')[0]
                        && (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString()
                            || parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                        )
                    {
                        // The loop ends only on the end or error packet whose tag matches this
                        // message: an edge answers a refused request with the error packet alone. For
                        // "r 7:1:n2n help", the tag compared is "7", taken as text from before the
                        // first ':' of the second word. A begin or row packet does not end the wait.
                        break;
                    }
                }

                // Reached after the break, or without a read when the token was cancelled before
                // the loop began.
                return rcvMsgs;
            }
            finally
            {
                // Frees the slot for the next queued command only after all replies of this
                // exchange are read.
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Worked sequence: 998 gives 999, then 999 becomes 1000, which is above 999, so 0 is
        /// returned, and then 1. Tags therefore cycle through 0 to 999.
        /// </summary>
        private int IncrementTag()
        {
            lock (_tagLock)
            {
                _tagID++;
                if (_tagID > 999) { _tagID = 0; }
                return _tagID;
            }
        }

        /// <summary>
        /// Help command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On error returns an empty list</returns>
        public async Task<List<EHelpMsg>> Help(string password = "n2n")
        {
            // The tag is taken before SendMsg waits on the send lock, so queued calls hold their
            // tags in call order.
            int localTag = IncrementTag();
            // With tag 12 and password "pw" this sends "r 12:1:pw help". The first word is the
            // name of the MessageType value.
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} help", MessageType.r, localTag, password));

            List<EHelpMsg> messages = new List<EHelpMsg>();

            // The loop skips other tags, keeps rows, logs an error packet and stops at the end
            // packet. Since SendMsg stops at the first matching end or error, that packet is
            // normally the last entry anyway.
            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                // Same positional parse as in SendMsg, so field order in the reply decides which
                // property each value fills.
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    // The int.Parse in the test above throws FormatException on a non-numeric tag,
                    // so such a datagram ends the whole command with an exception instead of being
                    // skipped.
                    continue;
                }

                // Any type other than begin, end or error counts as a data row; the begin packet
                // matches no branch and is ignored.
                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Position 2 becomes Cmd and position 3 becomes Help. Enum.Parse is
                    // case-sensitive and throws ArgumentException for a type name that PacketType
                    // does not define.
                    messages.Add(new EHelpMsg
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        Cmd = parseData[2].Split(new char[] { ':' }, 2)[1],
                        Help = parseData[3].Split(new char[] { ':' }, 2)[1]
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    // The error packet is written to the console behind a fixed label, not thrown,
                    // and the method still returns what it has collected.
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    // Ends the loop at this tag's end packet; any entries after it are not
                    // examined.
                    break;
                }
            }

            // Empty when the node answered with an error packet only, or sent no rows.
            return messages;
        }

        /// <summary>
        /// Edges command
        /// (does not support detailed modes (1/2) - values are ignored)
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On error returns an empty list</returns>
        public async Task<List<Edge>> GetEdges(string password = "n2n")
        {
            // Same tag, send and filter steps as Help, with the command word "edges".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} edges", MessageType.r, localTag, password));

            List<Edge> messages = new List<Edge>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Positions 2 to 11 fill the properties in order. Purgeable and Local are true
                    // only for the exact text "1", and anything else, including "0", gives false.
                    // The three times are Unix seconds turned into UTC DateTime values of Kind
                    // Utc, so 90 gives ninety seconds past the epoch. long.Parse throws on a
                    // non-numeric time, which aborts the whole call.
                    messages.Add(new Edge
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        Mode = parseData[2].Split(new char[] { ':' }, 2)[1],
                        IP4Address = parseData[3].Split(new char[] { ':' }, 2)[1],
                        Purgeable = parseData[4].Split(new char[] { ':' }, 2)[1] == "1",
                        Local = parseData[5].Split(new char[] { ':' }, 2)[1] == "1",
                        MACAddress = parseData[6].Split(new char[] { ':' }, 2)[1],
                        SockAddress = parseData[7].Split(new char[] { ':' }, 2)[1],
                        Description = parseData[8].Split(new char[] { ':' }, 2)[1],
                        LastP2P = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[9].Split(new char[] { ':' }, 2)[1])).UtcDateTime,
                        LastSentQuery = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[10].Split(new char[] { ':' }, 2)[1])).UtcDateTime,
                        LastSeen = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[11].Split(new char[] { ':' }, 2)[1])).UtcDateTime
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }

        /// <summary>
        /// Communities command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>Empty string on falure</returns>
        public async Task<string> Communities(string password = "n2n")
        {
            // Same request pattern as Help, with the command word "communities".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} communities", MessageType.r, localTag, password));

            string communityName = "";

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Each row overwrites the previous one, so with several rows only the name
                    // from the last row is returned.
                    communityName = parseData[2].Split(new char[] { ':' }, 2)[1];
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            // Stays the empty string when no row with this tag arrived.
            return communityName;
        }
        /// <summary>
        /// Supernode command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On error returns an empty list (supernode never connects)</returns>
        public async Task<List<Supernode>> Supernodes(string password = "n2n")
        {
            // Same request pattern as Help, with the command word "supernodes".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} supernodes", MessageType.r, localTag, password));

            List<Supernode> messages = new List<Supernode>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Positions 2 to 9 fill the properties in order, and flags are true only for
                    // "1". LastSeen and Uptime use DateTimeOffset.DateTime, which gives Kind
                    // Unspecified holding the UTC clock value, unlike GetEdges. Uptime is
                    // converted as a point in time, so 3600 gives one hour past the epoch.
                    messages.Add(new Supernode
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        Version = parseData[2].Split(new char[] { ':' }, 2)[1],
                        Purgeable = parseData[3].Split(new char[] { ':' }, 2)[1] == "1",
                        Current = parseData[4].Split(new char[] { ':' }, 2)[1] == "1",
                        Macaddr = parseData[5].Split(new char[] { ':' }, 2)[1],
                        Sockaddr = parseData[6].Split(new char[] { ':' }, 2)[1],
                        Selection = parseData[7].Split(new char[] { ':' }, 2)[1],
                        LastSeen = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[8].Split(new char[] { ':' }, 2)[1])).DateTime,
                        Uptime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[9].Split(new char[] { ':' }, 2)[1])).DateTime
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }
        /// <summary>
        /// Timestamps command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>Empty list on failure</returns>
        public async Task<List<ETimestampsMsg>> Timestamps(string password = "n2n")
        {
            // Same request pattern as Help, with the command word "timestamps".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} timestamps", MessageType.r, localTag, password));

            List<ETimestampsMsg> messages = new List<ETimestampsMsg>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Positions 2, 3 and 4 are Unix seconds. They are converted with DateTime, so
                    // each result has Kind Unspecified and holds the UTC clock value.
                    messages.Add(new ETimestampsMsg
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        StartTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[2].Split(new char[] { ':' }, 2)[1])).DateTime,
                        LastSuper = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[3].Split(new char[] { ':' }, 2)[1])).DateTime,
                        LastP2P = DateTimeOffset.FromUnixTimeSeconds(long.Parse(parseData[4].Split(new char[] { ':' }, 2)[1])).DateTime
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }
        /// <summary>
        /// Packetstats command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>Empty list on failure</returns>
        public async Task<List<EPacketstatsMsg>> Packetstats(string password = "n2n")
        {
            // Same request pattern as Help, with the command word "packetstats".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} packetstats", MessageType.r, localTag, password));

            List<EPacketstatsMsg> messages = new List<EPacketstatsMsg>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Position 2 stays text, while positions 3 and 4 go through int.Parse. A count
                    // above Int32.MaxValue throws OverflowException and aborts the call.
                    messages.Add(new EPacketstatsMsg
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        PacketType = parseData[2].Split(new char[] { ':' }, 2)[1],
                        TxPkt = int.Parse(parseData[3].Split(new char[] { ':' }, 2)[1]),
                        RxPkt = int.Parse(parseData[4].Split(new char[] { ':' }, 2)[1]),
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }
        /// <summary>
        /// Help.events command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On error returns an empty list</returns>
        public async Task<List<EHelpEventsMsg>> HelpEvents(string password = "n2n")
        {
            // Same request pattern as Help, with the command word "help.events".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} help.events", MessageType.r, localTag, password));

            List<EHelpEventsMsg> messages = new List<EHelpEventsMsg>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Positions 2 to 5 map in order to Topic, HelpTag, Sockaddr and Help.
                    messages.Add(new EHelpEventsMsg
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        Topic = parseData[2].Split(new char[] { ':' }, 2)[1],
                        HelpTag = parseData[3].Split(new char[] { ':' }, 2)[1],
                        Sockaddr = parseData[4].Split(new char[] { ':' }, 2)[1],
                        Help = parseData[5].Split(new char[] { ':' }, 2)[1],
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }

        /// <summary>
        /// Stop command
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On failure returns false</returns>
        public async Task<bool> Stop(string password = "n2n")
        {
            // Same pattern as the read commands, except that the first word is the name of
            // MessageType.w.
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} stop", MessageType.w, localTag, password));

            bool status = false;

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Once any row of this tag carries "0" at position 2, the result stays true,
                    // and other values never reset it.
                    if (parseData[2].Split(new char[] { ':' }, 2)[1] == "0")
                    {
                        status = true;
                    }
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            // False when no row with "0" arrived, including when only an error packet came back.
            return status;
        }
        /// <summary>
        /// Undocumented!
        /// IsRunning command checks whether a Supernode instance is running. (Source: https://groups.google.com/forum/#!topic/n2n-users/j2BkQtpq0J0)
        /// </summary>
        /// <param name="password"></param>
        /// <returns>On failure returns false</returns>
        public async Task<bool> IsRunning(string password = "n2n")
        {
            int localTag = IncrementTag();
            // Sends the "stop" command word under MessageType.r, unlike Stop, which uses
            // MessageType.w.
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} stop", MessageType.r, localTag, password));

            bool status = false;

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Each row overwrites the result: "1" gives true and any other text gives
                    // false, so the last row of this tag decides.
                    status = (parseData[2].Split(new char[] { ':' }, 2)[1] == "1");
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return status;
        }
               
        /// <summary>
        /// VERBOSE : This command sets the log verbosity. Source: https://github.com/ntop/n2n/blob/dev/doc/management/manage-v2.3.md#verbose
        /// </summary>
        /// <param name="password"></param>
        /// <param name="level">log verbosity level</param>
        /// <returns></returns>
        public async Task SetVerbose(int level, string password = "n2n")
        {
            // With tag 5, password "pw" and level 3 this sends "w 5:1:pw verbose 3".
            int localTag = IncrementTag();
            // The reply is awaited but not inspected. Errors from the node are neither logged nor
            // returned, and the call only completes once this tag's end or error packet arrives.
            await SendMsg(String.Format("{0} {1}:1:{2} verbose {3}", MessageType.w, localTag, password, level));
        }
        /// <summary>
        /// VERBOSE : This command gets the log verbosity. Source: https://github.com/ntop/n2n/blob/dev/doc/management/manage-v2.3.md#verbose
        /// </summary>
        /// <param name="password"></param>
        /// <returns>log verbosity level (on failure returns 0)</returns>
        public async Task<int> GetVerbose(string password = "n2n")
        {
            // Same request pattern as Help, with the bare command word "verbose".
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} verbose", MessageType.r, localTag, password));

            int level = 0;

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // The last row wins. int.Parse throws on non-numeric text, and the result
                    // stays 0 when no row arrives.
                    level = int.Parse(parseData[2].Split(new char[] { ':' }, 2)[1]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return level;
        }

        /// <summary>
        /// POST.TEST : This command is to test the functionality of the POST API. Source: https://github.com/ntop/n2n/blob/dev/doc/management/manage-v2.2.md#posttest
        /// </summary>
        /// <param name="msgType">post.test variants</param>
        /// <param name="password"></param>
        /// <returns>Empty list at failure</returns>
        public async Task<List<EPostTestMsg>> CmdPostTest(MessageType msgType, string password = "n2n")
        {
            // The caller's msgType, not a fixed value, supplies the first word of the request.
            int localTag = IncrementTag();
            List<string> rcvMsgs = await SendMsg(String.Format("{0} {1}:1:{2} post.test", msgType, localTag, password));

            List<EPostTestMsg> messages = new List<EPostTestMsg>();

            for (int i = 0; i < rcvMsgs.Count; i++)
            {
                string[] parseData = rcvMsgs[i].TrimStart('{').TrimEnd('\n').TrimEnd('}').Split(',');
                parseData = parseData.Select(x => x.Replace("\"", string.Empty)).ToArray();

                // discard responses not from me
                if (int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]) != localTag)
                {
                    continue;
                }

                if (parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.begin.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.end.ToString()
                    && parseData[1].Split(new char[] { ':' }, 2)[1] != PacketType.error.ToString())
                {
                    // Only position 2 is read; any later fields of the row are ignored.
                    messages.Add(new EPostTestMsg
                    {
                        Tag = int.Parse(parseData[0].Split(new char[] { ':' }, 2)[1]),
                        Type = (PacketType)System.Enum.Parse(typeof(PacketType), parseData[1].Split(new char[] { ':' }, 2)[1]),
                        Sending = parseData[2].Split(new char[] { ':' }, 2)[1],
                    });
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.error.ToString())
                {
                    Console.WriteLine("\nGREŠKA: " + rcvMsgs[i]);
                }
                else if (parseData[1].Split(new char[] { ':' }, 2)[1] == PacketType.end.ToString())
                {
                    break;
                }
            }

            return messages;
        }
    }

    /// <summary>
    /// One row of the edges reply. GetEdges sets every property, so the defaults below only show on
    /// instances built elsewhere.
    /// </summary>
    public class Edge
    {
        /// <summary>
        /// Parsed from the second field, so for objects made by GetEdges it is never begin, end or
        /// error.
        /// </summary>
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        public string Mode { get; set; } = "";
        /// <summary>
        /// Virtual IP address for TUNTAP interface
        /// </summary>
        public string IP4Address { get; set; } = "";
        /// <summary>
        /// PERM or PURGE
        /// </summary>
        public bool Purgeable { get; set; } = false;
        /// <summary>
        /// YES or NO
        /// </summary>
        public bool Local { get; set; } = false;
        /// <summary>
        /// Text after the first colon of position 6, with its own colons kept intact.
        /// </summary>
        public string MACAddress { get; set; } = "";
        /// <summary>
        /// Real IP address of Edge<-->Supernode socket (Public IP and port of device Edge. Physical address of NAT in realtion to communication between deviceEdge and supernode).
        /// </summary>
        public string SockAddress { get; set; } = "";
        /// <summary>
        /// (Name of DeviceEdge from "-E option, Parameter in P2P community, last packet of query.)
        /// </summary>
        public string Description { get; set; } = "";
        /// <summary>
        /// Built from Unix seconds with Kind Utc, as are the two times below.
        /// </summary>
        public DateTime LastP2P { get; set; } = DateTime.MinValue;
        public DateTime LastSentQuery { get; set; } = DateTime.MinValue;
        public DateTime LastSeen { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// One row of the help.events reply, filled from positions 2 to 5 by HelpEvents.
    /// </summary>
    public class EHelpEventsMsg
    {
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        public string Topic { get; set; } = "";
        public string HelpTag { get; set; } = "";
        public string Sockaddr { get; set; } = "";
        public string Help { get; set; } = "";
    }

    /// <summary>
    /// One row of the help reply: the command name and its help text.
    /// </summary>
    public class EHelpMsg
    {
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        public string Cmd { get; set; } = "";
        public string Help { get; set; } = "";
    }

    /// <summary>
    /// One row of the packetstats reply, where TxPkt and RxPkt come from int.Parse.
    /// </summary>
    public class EPacketstatsMsg
    {
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        /// <summary>
        /// Holds the text of position 2; it is separate from the PacketType enum used by Type.
        /// </summary>
        public string PacketType { get; set; } = "";
        public int TxPkt { get; set; } = 0;
        public int RxPkt { get; set; } = 0;
    }

    /// <summary>
    /// One row of the post.test reply; only position 2 is kept, in Sending.
    /// </summary>
    public class EPostTestMsg
    {
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        public string Sending { get; set; } = "";
    }

    /// <summary>
    /// One row of the timestamps reply. All three times have Kind Unspecified and hold UTC clock
    /// values.
    /// </summary>
    public class ETimestampsMsg
    {
        public PacketType Type { get; set; }
        public int Tag { get; set; } = 0;
        public DateTime StartTime { get; set; } = DateTime.MinValue;
        public DateTime LastSuper { get; set; } = DateTime.MinValue;
        public DateTime LastP2P { get; set; } = DateTime.MinValue;
    }
}
