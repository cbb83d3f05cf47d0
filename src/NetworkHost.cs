/*
 * Runs the multiplayer lobby on top of NetworkSession: it hosts a session and registers it with a
 * master server over HTTP, downloads the server list, probes each listed host with small
 * unconnected packets to fill a ping-sorted HostSlots list, and joins one host. The network
 * callbacks (HandleUnconnected, HandlePacket, OnDelivered) only stamp times and append to NodeList
 * queues under locks. FlushMessages later drains those queues and does the real work. Probe
 * replies echo the byte Epoch, so answers from an older scan round cannot overwrite pings of the
 * current one. Once joined, probe round trips feed a ping history; SendDelayUpdate derives an
 * input delay from it and sends it with the random state, after which both sides end as Synced.
 * ResetChat must run first, because it creates the HostInfo objects, reads the server URLs and
 * starts NAT port-mapping discovery.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using OPS.Obfuscator.Attribute;
using Open.Nat;
using UnityEngine;
using UnityEngine.Networking;

public class NetworkHost : NetworkSession {
    /// <summary>
    /// Members are compared by order, not only for equality. CollectPeerHosts needs at least
    /// Joined. HandleConnectionLost treats anything up to Idle as already closed, and anything up
    /// to Joined on a host as still hosting. The probe paths check for Synced.
    /// </summary>
    [DoNotRename]
    public enum EStatus {
        Unset = -1,
        Idle = 0,
        Hosting = 1,
        Connecting = 2,
        Disconnected = 3,
        Failed = 4,
        Joined = 5,
        Synced = 6,
        Unknown = 7,
    }

    /// <summary>
    /// Shared lobby state. ResetNetwork sets Unset and StartHosting sets Hosting.
    /// HostConnectRoutine sets Connecting, then Joined or Idle. Receiving a Delay message, or its
    /// confirmed delivery, sets Synced.
    /// </summary>
    public static EStatus Status;

    /// <summary>
    /// Only members below 8 fit in a PacketHeader, whose constructor checks the three type bits;
    /// the larger members are plain numbers. Several members share a value: Probe and None are 0,
    /// and Command, Marker and Three are all 3. A comparison with one of them therefore also
    /// matches the others.
    /// </summary>
    public enum MessageType {
        Probe = 0,
        Delay = 1,
        Chat = 2,
        Command = 3,
        Heartbeat = 4,
        Marker = 3,
        Limit = 13,
        MaxBits = 8191,
        MidRange = 4096,
        RefreshSeconds = 240,
        RetrySeconds = 60,
        PollSeconds = 60,
        MaxSessions = 300,
        MaxEntries = 200,
        BufferSize = 128,
        ShortTimeout = 48,
        ByteBits = 8,
        MaxPayload = 1024,
        None = 0,
        One = 1,
        Two = 2,
        Three = 3,
    }

    /// <summary>
    /// PresetFirst and PresetSecond equal the preset numbers 40 + blocked that SendPresetChat and
    /// HandleReceived show when chat blocking is toggled. Off, Pending and Ready share their values
    /// with Default, Primary and Secondary.
    /// </summary>
    public enum ChatPresetKind {
        Off = 0,
        Pending = 1,
        Ready = 2,
        Active2 = 16,
        Blocked = 128,
        Default = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 3,
        Quaternary = 4,
        Quinary = 5,
        Senary = 6,
        Septenary = 7,
        PresetFirst = 40,
        PresetSecond = 41,
        PresetThird = 42,
    }

    /// <summary>
    /// With Boosted, RecordPingSample widens EstimatedPing further: it scales it, adds an offset
    /// and clamps the result in frames. Standard keeps the plain estimate.
    /// </summary>
    public enum PingPolicyMode {
        Standard = 0,
        Boosted = 1,
    }

    /// <summary>
    /// Two-byte header at the front of every connected packet: the low three bits hold the
    /// MessageType and the upper thirteen bits hold a counter. Example: Delay (1) with counter 5
    /// packs as 5 &lt;&lt; 3 | 1 = 41, and a Probe reply with counter 1 packs as 8.
    /// </summary>
    public struct PacketHeader {
        public ushort Value;

        public NetworkHost.MessageType MessageType {
            get {
                // Keeps only the three type bits, so the result is 0 to 7.
                return (NetworkHost.MessageType)(this.Value & (int)TypeMask.Mask);
            }
            set {
                // Clears the old type bits but keeps the counter bits, then ORs in the new type. A
                // value above 7 loses its high bits here.
                this.Value &= (int)TypeMask.CountMask;
                this.Value |= (ushort)((int)value & (int)TypeMask.Mask);
            }
        }

        public int Attempt {
            get {
                // The counter ranges from 0 to 8191.
                return ((int)this.Value & (int)TypeMask.CountMask) >> (int)CountShift.Shift;
            }
            set {
                this.Value &= (int)TypeMask.Mask;
                // Shifts before masking, so counters above 8191 wrap: 8193 is stored as 1.
                // MessageSequence can therefore grow past the field without disturbing the type
                // bits.
                this.Value |= (ushort)((ushort)(value << (int)CountShift.Shift) & (int)TypeMask.CountMask);
            }
        }

        public static int GetHeaderSize() {
            return 2;
        }

        /// <summary>
        /// An attempt of -1 takes the next value of the shared MessageSequence counter and advances
        /// it, so headers built this way get successive counters. An explicit attempt is stored as
        /// given.
        /// </summary>
        public PacketHeader(NetworkHost.MessageType type, int attempt = -1) {
            CAssert.Check((int)type < 8, "");
            this.Value = 0;
            this.MessageType = type;
            if (attempt == -1) {
                this.Attempt = NetworkHost.MessageSequence++;
            }
            else {
                this.Attempt = attempt;
            }
        }

        /// <summary>
        /// Wraps a raw received value without checks, as HandlePacket and HandleReceived use it.
        /// </summary>
        public PacketHeader(ushort value = 0) {
            this.Value = value;
        }

        public static ushort ToUShort(NetworkHost.PacketHeader header) {
            return header.Value;
        }

        public enum CountShift {
            None = 0,
            Shift = 3,
        }

        public enum TypeMask {
            Mask = 7,
            /// <summary>
            /// 65528 is 0xFFF8, the complement of the three type bits within sixteen bits.
            /// </summary>
            CountMask = 65528,
        }
    }

    /// <summary>
    /// Describes how numbered fields pack into one 32-bit word. SetField appends each field right
    /// after the previous one, so fields must be set in index order and their widths must add up to
    /// at most 32.
    /// </summary>
    public class BitLayout {
        public byte[] Masks;

        public byte[] Shifts;

        public int[] ShiftedMasks;

        public int BitOffset;

        public static int ComputeMask(int width, int shift) {
            // Example: width 3 at shift 2 gives 7 << 2 = 28, which covers bits 2 to 4.
            return (1 << width) - 1 << shift;
        }

        public BitLayout(int count) {
            this.Masks = new byte[count];
            this.Shifts = new byte[count];
            this.ShiftedMasks = new int[count];
            this.BitOffset = 0;
        }

        public void SetField(int index, int width) {
            // The unshifted maximum, stored as a byte; PackedFlags.Set checks values against it.
            this.Masks[index] = (byte)((1 << width) - 1);
            this.Shifts[index] = (byte)this.BitOffset;
            this.ShiftedMasks[index] = NetworkHost.BitLayout.ComputeMask(width, (int)this.Shifts[index]);
            // Advances the running offset so the next field starts where this one ends.
            this.BitOffset += width;
        }
    }

    /// <summary>
    /// Thin wrapper around a uint whose fields are read and written through a BitLayout.
    /// </summary>
    public struct PackedFlags {
        public uint Bits;

        public static uint ToUInt(NetworkHost.PackedFlags flags) {
            return flags.Bits;
        }

        public static implicit operator int(NetworkHost.PackedFlags flags) {
            return (int)flags.Bits;
        }

        public static NetworkHost.PackedFlags FromUInt(uint bits) {
            return new NetworkHost.PackedFlags(bits);
        }

        public PackedFlags(uint bits = 0U) {
            this.Bits = bits;
        }

        public void Set(NetworkHost.BitLayout layout, int index, int value) {
            CAssert.Check(value <= (int)layout.Masks[index], "");
            // Clears the field's bits first so an old value leaves no stray ones. It then ORs in
            // the shifted value, masked so it cannot spill into the next field.
            this.Bits &= (uint)~layout.ShiftedMasks[index];
            this.Bits |= (uint)(value << (int)layout.Shifts[index] & layout.ShiftedMasks[index]);
        }

        public int GetField(NetworkHost.BitLayout layout, int index) {
            // Masks out the field and shifts it down to bit 0.
            return (int)(((long)(ulong)this.Bits & (long)layout.ShiftedMasks[index]) >> (int)layout.Shifts[index]);
        }
    }

    /// <summary>
    /// Statistics of a host or of the local player. Ten small fields are packed into Flags through
    /// one shared layout; Elo, game count, grade and reputation are kept as separate numbers.
    /// LocalStats goes out with host registration, and PeerEntry.Stats is filled from the server
    /// list.
    /// </summary>
    public class HostStats {
        public enum HostStat {
            Kind = 0,
            Tier = 1,
            Region = 2,
            Status = 3,
            Elo2 = 4,
            Ping = 5,
            Flag = 6,
            Reputation2 = 7,
            NbGame2 = 8,
            Extra = 9,
            Count = 10,
        }

        /// <summary>
        /// Widths in HostStat order, 28 bits in all: Kind 0-1, Tier 2-4, Region 5-6, Status 7-8,
        /// Elo2 9-17, Ping 18-20, Flag 21, Reputation2 22-23, NbGame2 24-26, Extra 27.
        /// </summary>
        private static int[] FieldWidths = new int[] {
        2,
        3,
        2,
        2,
        9,
        3,
        1,
        2,
        3,
        1
    };

        /// <summary>
        /// Built once, by the first instance created with the flags constructor, and shared by
        /// every instance.
        /// </summary>
        private static NetworkHost.BitLayout Layout;

        public NetworkHost.PackedFlags Flags;

        public ushort NbGame;

        public ushort Elo;

        public sbyte Grade;

        public sbyte Reputation;

        public HostStats(uint flags = 0U) {
            // Lazy set-up of the shared layout. The assertion keeps FieldWidths and the HostStat
            // enum the same length.
            if (NetworkHost.HostStats.Layout == null) {
                NetworkHost.HostStats.Layout = new NetworkHost.BitLayout((int)HostStat.Count);
                CAssert.Check(NetworkHost.HostStats.FieldWidths.Length == (int)HostStat.Count, "");
                for (int i = 0; i < NetworkHost.HostStats.FieldWidths.Length; i++) {
                    NetworkHost.HostStats.Layout.SetField(i, NetworkHost.HostStats.FieldWidths[i]);
                }
            }
            this.Flags = NetworkHost.PackedFlags.FromUInt(flags);
        }

        public void Set(NetworkHost.HostStats.HostStat stat, int value) {
            this.Flags.Set(NetworkHost.HostStats.Layout, (int)stat, value);
        }

        public int GetStat(NetworkHost.HostStats.HostStat stat) {
            return this.Flags.GetField(NetworkHost.HostStats.Layout, (int)stat);
        }

        /// <summary>
        /// Copy constructor. It skips the layout set-up, which an earlier flags-constructed
        /// instance must already have done for other to exist. Flags is a struct, so the bits are
        /// copied, not shared.
        /// </summary>
        public HostStats(NetworkHost.HostStats other) {
            this.Flags = other.Flags;
            this.NbGame = other.NbGame;
            this.Elo = other.Elo;
            this.Grade = other.Grade;
            this.Reputation = other.Reputation;
        }
    }

    /// <summary>
    /// Description a host sends in answer to a probe, which the prober reads back into its
    /// HostSlot. WriteTo and ReadFrom must keep the same field order: player count, capacity,
    /// build, mod name.
    /// </summary>
    public class HostInfo {
        public int Capacity;

        public int CurrentPlayers;

        public uint GameBuild;

        public bool IsFull;

        public string ModName;

        /// <summary>
        /// Leaves Capacity and CurrentPlayers as they were. GameBuild 0 makes IsValid false, and
        /// "-1" marks no mod.
        /// </summary>
        public virtual void Clear() {
            this.GameBuild = 0;
            this.IsFull = false;
            this.ModName = "-1";
        }

        public bool IsValid() {
            return this.GameBuild != 0U;
        }

        public virtual void WriteTo(MessageWriter writer) {
            // The +1 counts the host itself alongside its connected peers. The build written is
            // the running game's build, not this object's GameBuild.
            writer.PutByte((byte)(NetworkBase.ConnectionCount + 1));
            writer.PutByte((byte)NetworkBase.MaxPeers);
            writer.PutUInt(GameSystem.m_GameBuild);
            writer.PutString(this.ModName);
        }

        public virtual void ReadFrom(global::NetworkMessage message) {
            this.CurrentPlayers = message.ReadByte();
            this.Capacity = message.ReadByte();
            this.GameBuild = message.ReadUInt();
            this.ModName = message.ReadString();
            // A capacity of 0 is never full. With 3 of 3 players the host counts as full, and
            // UpdatePeerFlags excludes it.
            this.IsFull = (this.Capacity > 0 && this.CurrentPlayers >= this.Capacity);
        }
    }

    /// <summary>
    /// One row of the browse list: either a host that answered a probe or a placeholder from
    /// AddHostSlot. PeerIndex points back into PeerEntries, or is -1 for a host reached by a direct
    /// address.
    /// </summary>
    public class HostSlot {
        public string Address;

        public string SessionName;

        public int Ping;

        public int PeerIndex;

        public NetworkHost.HostInfo Info;

        public void Reset() {
            // Clears the existing Info object instead of creating one, so ResetChat must have
            // assigned Info before any slot is reset.
            this.Address = (this.SessionName = string.Empty);
            this.Ping = 0;
            this.PeerIndex = -1;
            this.Info.Clear();
        }
    }

    /// <summary>
    /// One host parsed from the server list. SlotIndex links to its HostSlots row and is -1 while
    /// unanswered. RequestTime holds when the latest probe left and is 0 when no answer is awaited.
    /// UpdatePeerFlags recomputes IsExcluded and IsHidden.
    /// </summary>
    public class PeerEntry {
        public string Endpoint;

        public string Name;

        public string TagLine;

        public string Score;

        public ushort Port;

        public ushort OpponentElo;

        public short MaxPing;

        public int SlotIndex;

        public bool IsExcluded;

        public bool IsHidden;

        public double RequestTime;

        public uint LastSeen;

        public NetworkHost.HostStats Stats = new NetworkHost.HostStats(0U);

        /// <summary>
        /// An endpoint of "0" marks an entry that is counted in SelfEntryCount, is never probed and
        /// gets no port appended.
        /// </summary>
        public bool IsSelf() {
            return this.Endpoint == "0";
        }
    }

    /// <summary>
    /// One of the three live connections. A null Address marks the slot free; OnPeerAdded fills it
    /// and OnPeerRemoved clears it.
    /// </summary>
    public class PeerSlot {
        public string Address;

        public string Name;

        public object Connection;

        public bool IsConnected() {
            return this.Address != null;
        }
    }

    /// <summary>
    /// Interface name and one of its up unicast addresses, as collected by CountNetworkInterfaces.
    /// </summary>
    public class NetworkInterfaceInfo {
        public string InterfaceName;

        public string Address;
    }

    public delegate void StatusCallback(bool success, object state = null);

    /// <summary>
    /// Found only means that discovery has finished: DiscoverNatDevice sets it even when no device
    /// was found or the search threw.
    /// </summary>
    private enum NatState {
        Idle = 0,
        Searching = 1,
        Found = 2,
    }

    public delegate void PortCallback(int count);

    /// <summary>
    /// Sorts ints from largest to smallest: Compare(10, 30) returns 20, so 30 comes first.
    /// RecordPingSample uses it to put the slowest pings first.
    /// </summary>
    public class DescendingComparer : IComparer {
        public int Compare(object x, object y) {
            int first = (int)x;
            return (int)y - first;
        }
    }

    public delegate void ConnectCallback(bool success, object connection, object state = null);

    /// <summary>
    /// Local record of a sent Delay message, passed as the delivery payload. OnDelivered copies it
    /// and sets ReceivedTime to the delivery time, so GetLatency is the time from sending to
    /// delivery.
    /// </summary>
    public class NetworkMessage : ListNode {
        public NetworkHost.MessageType Type;

        public double CreatedTime;

        public double ReceivedTime;

        public object Payload;

        public NetworkMessage(NetworkHost.MessageType type) {
            this.Type = type;
            this.CreatedTime = GameUtils.TimeMillis();
        }

        public NetworkMessage(NetworkHost.NetworkMessage other) {
            this.Type = other.Type;
            this.CreatedTime = other.CreatedTime;
            this.ReceivedTime = other.ReceivedTime;
            this.Payload = other.Payload;
        }

        public double GetLatency() {
            return this.ReceivedTime - this.CreatedTime;
        }
    }

    public static bool IsHosting;

    public static bool IsChatBlocked;

    public static bool IsOtherChatBlocked;

    public static bool UseIPv6;

    public static bool HostLimitWarned;

    public static bool ShowValidOnly;

    public static bool IsPingUpdating;

    public static bool HasPendingChat;

    public static bool IsLocalOnly;

    public static bool IsChatTyping;

    public static bool ChatItemReady;

    /// <summary>
    /// Input delay in frames. SendDelayUpdate sets it on the sender, and a received Delay message
    /// sets it on the peer.
    /// </summary>
    public static int Delay;

    /// <summary>
    /// Master-server session id: 0 means none. ParseSessionId turns a parsed 0 into -1 when asked
    /// to keep it non-zero.
    /// </summary>
    public static int SessionId;

    /// <summary>
    /// Client id returned in hex by the master server. It stays 0 until a registration reply
    /// carries a positive one.
    /// </summary>
    public static int ServerClientId;

    public static int NbNewPlayerGames;

    public static int OpponentDifficulty;

    public static int OpponentEnergy;

    /// <summary>
    /// Highest ping a joining player may have, sent as "mp". StartHosting keeps it at least two
    /// frames' time.
    /// </summary>
    public static int MaxPingLimit;

    /// <summary>
    /// Number of HostSlots rows in use; rows past it hold stale data.
    /// </summary>
    public static int HostSlotCount;

    /// <summary>
    /// Count of listed hosts that are not excluded. UpdatePeerFlags keeps it up to date step by
    /// step instead of recounting.
    /// </summary>
    public static int ValidHostCount;

    public static int LastChatLength;

    /// <summary>
    /// Number of parsed PeerEntries, or -1 when the last list request failed.
    /// </summary>
    public static int PeerCount;

    public static int MaxDelay;

    public static int SelfEntryCount;

    public static int PushThroughFailures;

    /// <summary>
    /// Probe round number, echoed back in each host's reply. It is a byte, so it wraps from 255 to
    /// 0.
    /// </summary>
    public static byte Epoch;

    public static string SessionName;

    public static string ScoreText;

    public static string ServerListUrl;

    public static string SessionUrl;

    public static string QueryUrl;

    public static string ChatLogUrl;

    public static string ClientKey;

    public static string PendingMessage;

    public static ModFile ChatLogFile;

    /// <summary>
    /// Throttle time shared by host registration, session update and reputation update. A request
    /// from any of them postpones the next unforced request of the others.
    /// </summary>
    public static double LastRequestTime;

    public static double HostingStartTime;

    public static double LastScanTime;

    public static ScriptContext ValidHostDisplay;

    public static ScriptContext HostCountDisplay;

    public static IniFile.CEntry HostEntry;

    public static NetworkHost.PingPolicyMode PingPolicy;

    public static GameSystem.CIniEntry ChatInput;

    public static NetworkHost.ChatPresetKind ChatPreset = NetworkHost.ChatPresetKind.Off;

    /// <summary>
    /// Unlisted hosts are not registered with the master server.
    /// </summary>
    public static bool IsListed = true;

    /// <summary>
    /// Sent as "oid"; ResetNetwork sets it back to 0.
    /// </summary>
    public static int OwnerId = 0;

    public static int DefaultPort = 4321;

    /// <summary>
    /// The port NetworkSession.Start actually bound, which can differ from DefaultPort. It is sent
    /// to the master server and mapped on the router.
    /// </summary>
    public static int ActivePort = 4321;

    /// <summary>
    /// Port currently mapped on the router, or -1 when none is.
    /// </summary>
    public static int MappedPort = -1;

    /// <summary>
    /// Counter for headers built with attempt -1.
    /// </summary>
    public static int MessageSequence = 0;

    /// <summary>
    /// Number of history lines in use. AddChatLine does nothing while it is 0 or below, and caps it
    /// at 15.
    /// </summary>
    public static int ChatLineCount = 0;

    /// <summary>
    /// -1 while probing the server list. During a direct connection it equals Epoch, so replies are
    /// accepted even without a matching PeerEntry.
    /// </summary>
    public static int ActiveEpoch = -1;

    /// <summary>
    /// -1 until EnsureNetworkInterfaces has counted the interfaces.
    /// </summary>
    public static int InterfaceCount = -1;

    /// <summary>
    /// Push-through ports are drawn from MinPushPort to MaxPushPort, both inclusive.
    /// </summary>
    public static int MinPushPort = 55000;

    public static int MaxPushPort = 56000;

    /// <summary>
    /// 0 until GetPushThroughPort picks one; no push-through pings go out while it is 0.
    /// </summary>
    public static int PushThroughPort = 0;

    public static uint ClientCode = 0U;

    public static double LastRefreshTime = 0.0;

    /// <summary>
    /// Starts far in the past, so the first unforced keep-alive passes the interval check.
    /// </summary>
    public static double LastPushThroughTime = -100.0;

    /// <summary>
    /// Minimum GameTime gap between unforced push-through pings. ResetChat reads it from
    /// PushThroughKA.
    /// </summary>
    public static float KeepAliveInterval = 9f;

    public static NetworkHost.HostStats LocalStats = new NetworkHost.HostStats(0U);

    /// <summary>
    /// Preallocated. Slots and entries are reset in place or swapped rather than replaced, and the
    /// array lengths (150 and 300) cap the browse list.
    /// </summary>
    public static NetworkHost.HostSlot[] HostSlots = ArrayExtensions.NewArray<NetworkHost.HostSlot>(150, true);

    public static NetworkHost.PeerEntry[] PeerEntries = ArrayExtensions.NewArray<NetworkHost.PeerEntry>(300, true);

    /// <summary>
    /// Unconnected packets queued by HandleUnconnected, waiting for FlushMessages.
    /// </summary>
    public static NodeList IncomingQueue = new NodeList();

    /// <summary>
    /// Connected packets queued by HandlePacket; FlushMessages hands them to HandleReceived.
    /// </summary>
    public static NodeList OutgoingQueue = new NodeList();

    public static NetworkHost.PeerSlot[] PeerSlots = ArrayExtensions.NewArray<NetworkHost.PeerSlot>(3, true);

    /// <summary>
    /// Index 0 holds the line being typed, indices 1 to 15 the history with the newest at 1, and
    /// index 16 the other side's typing text.
    /// </summary>
    public static string[] ChatLines = new string[18];

    /// <summary>
    /// Number format for each QueryParameter format value, picked by AppendQueryParam; "X" writes
    /// hex.
    /// </summary>
    private static string[] NumberFormats = new string[] {
        "X",
        "0",
        "0"
    };

    /// <summary>
    /// Parallel to ChatLines indices 0 to 15.
    /// </summary>
    public static bool[] ChatLineIsSystem = new bool[16];

    public static double[] ChatLineTimes = new double[16];

    /// <summary>
    /// Keys for the values a hosting registration reply lists, in reply order. The first token is
    /// the client id, stored as PublicId.
    /// </summary>
    private static string[] HostStatKeys = new string[] {
        "PublicId",
        "NbRunningGame",
        "NbWaitingGame",
        "NbTotalGame",
        "AvrWait",
        "MinWait",
        "MaxWait",
        "NbNewPlayerGame",
        "ClubLevel",
        "JuniorLevel",
        "ProLevel",
        "MasterLevel",
        "PointDiffDiv",
        "WinningExpDiv",
        "ConvergSpeed",
        "ReturnDifficulty",
        "CounterBalance",
        "NbConnectedPlayers"
    };

    /// <summary>
    /// Parallel to the first eight HostStatKeys. A value of 0 to 2 marks a wait time and indexes
    /// WaitStatKeys, and -1 marks a plain value. The final -2 stops HostRegistrationRoutine's index
    /// from advancing, so every later key is stored as a plain value.
    /// </summary>
    private static int[] HostStatWaitIndex = new int[] {
        -1,
        -1,
        -1,
        -1,
        0,
        1,
        2,
        -2
    };

    private static string[] WaitStatKeys = new string[] {
        "AvrWait",
        "MinWait",
        "MaxWait"
    };

    /// <summary>
    /// Reused by RetryHostsRoutine for its one-second pauses.
    /// </summary>
    private static WaitForSeconds OneSecondWait = new WaitForSeconds(1f);

    /// <summary>
    /// Newest sample at index 0. ResetPeerState fills the array with -1, and RecordPingSample
    /// counts samples up to the first -1.
    /// </summary>
    public static int[] PingSamples = new int[PingSampleCapacity];

    /// <summary>
    /// Scratch copy, sorted slowest first.
    /// </summary>
    public static int[] SortedPingSamples = new int[PingSampleCapacity];

    private static NetworkHost.DescendingComparer PingComparer = new NetworkHost.DescendingComparer();

    /// <summary>
    /// Shared writers. HostMessage is locked because the unconnected and packet handlers both use
    /// it.
    /// </summary>
    public static MessageWriter OutgoingMessage = new MessageWriter(0);

    public static MessageWriter HostMessage = new MessageWriter(0);

    private const int PingSampleCapacity = 200;

    public static NetworkHost.NetworkInterfaceInfo[] NetworkInterfaces;

    /// <summary>
    /// The caller's callback and state, kept until the listing request started by StartHosting
    /// returns.
    /// </summary>
    private static NetworkHost.StatusCallback HostingCallback;

    private static object HostingCallbackState;

    public static NetworkHost.HostInfo LocalHostInfo;

    private const int NatTimeoutSeconds = 5;

    /// <summary>
    /// Router found by DiscoverNatDevice, or null.
    /// </summary>
    private static NatDevice NatRouter;

    private static NetworkHost.NatState NatDiscoveryState;

    /// <summary>
    /// Mapping kept open while a session runs; ReleasePortMapping gives it back.
    /// </summary>
    private static Mapping ActiveMapping;

    /// <summary>
    /// Request most recently completed through WebHelper.Get. SetLastRequest stores it, and callers
    /// read it right after the yield.
    /// </summary>
    private static UnityWebRequest LastRequest;

    /// <summary>
    /// One coroutine of each kind runs at a time; starting a new one stops the old one.
    /// </summary>
    private static Coroutine ServerListCoroutine;

    private static Coroutine HostJoinCoroutine;

    private static Coroutine HostConnectCoroutine;

    /// <summary>
    /// Latest probe round trip in milliseconds; AveragePing and EstimatedPing are derived from the
    /// history by RecordPingSample.
    /// </summary>
    private static int LastPing;

    private static int AveragePing;

    private static int EstimatedPing;

    /// <summary>
    /// -1 until RefreshPingDisplay takes the next summed loss figure as the baseline, so loss is
    /// counted from the latest ResetPeerState.
    /// </summary>
    private static long ByteBaseline;

    private static MenuItem ChatTypingItem;

    /// <summary>
    /// Delay messages whose delivery was confirmed, filled by OnDelivered.
    /// </summary>
    private static NodeList DeliveredQueue = new NodeList();

    /// <summary>
    /// Sets up the whole lobby, not only the chat, and returns false without doing anything in a
    /// modded trial. It clears the chat lines and reads the keep-alive interval and the four server
    /// URLs. It gives every HostSlot and LocalHostInfo a HostInfo from the overridable
    /// CreateHostInfo, then starts NAT discovery without waiting for it.
    /// </summary>
    public bool ResetChat() {
        bool result = true;
        if (GameSystem.m_Modded && GameSystem.m_Trial) {
            return false;
        }
        for (int i = 0; i < NetworkHost.ChatLines.Length; i++) {
            NetworkHost.ChatLines[i] = string.Empty;
        }
        // Tracked entry into which SetChatTyping mirrors the typed line.
        NetworkHost.ChatInput = GameSystem.CreateTrackedEntry("NW_Intern", "Chat00", 0f);
        NetworkHost.ChatInput.SetString(string.Empty);
        GameUtils.IniConfig.SetValue("NW_Intern", "ChatOtherTyping", string.Empty);
        NetworkHost.KeepAliveInterval = GameUtils.IniConfig.GetFloat("Network", "PushThroughKA", 9f);
        NetworkHost.ServerListUrl = NetworkHost.GetServerUrl("ServerListUrl");
        NetworkHost.QueryUrl = NetworkHost.GetServerUrl("QueryUrl");
        NetworkHost.SessionUrl = NetworkHost.GetServerUrl("SessionUrl");
        NetworkHost.ChatLogUrl = NetworkHost.GetServerUrl("ChatLogUrl");
        this.Initialize();
        for (int j = 0; j < NetworkHost.HostSlots.Length; j++) {
            NetworkHost.HostSlots[j].Info = this.CreateHostInfo();
        }
        NetworkHost.LocalHostInfo = this.CreateHostInfo();
        // An async void call, so ResetChat returns while discovery is still running.
        NetworkHost.DiscoverNatDevice();
        return result;
    }

    /// <summary>
    /// Overridable factory for every HostInfo the class holds, so a subclass can supply one with
    /// more fields.
    /// </summary>
    public virtual NetworkHost.HostInfo CreateHostInfo() {
        return new NetworkHost.HostInfo();
    }

    // A master-server URL setting ([Network] section) is written without "http://", because "//" starts an ini
    // comment. An empty setting leaves the URL unset.
    private static string GetServerUrl(string key) {
        string url = GameUtils.IniConfig.GetString("Network", key, "");
        return (url.Length > 0) ? ("http://" + url) : null;
    }

    /// <summary>
    /// Requests the closing update before clearing SessionId, because RequestSessionUpdate returns
    /// at once when the id is 0. Returns whether a session was open.
    /// </summary>
    public static bool TryEndSession() {
        if (NetworkHost.SessionId != 0) {
            NetworkHost.RequestSessionUpdate(false, true);
            NetworkHost.SessionId = 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Ends the session report, optionally closes the socket and router mapping, then resets the
    /// base state. Status becomes Unset last; MapPort checks for Unset to drop a mapping created
    /// after the reset.
    /// </summary>
    public static void ResetNetwork(bool closeSession = true) {
        NetworkHost.TryEndSession();
        NetworkHost.OwnerId = 0;
        if (closeSession) {
            NetworkHost.CloseSession();
        }
        NetworkSession.ResetNetwork();
        NetworkHost.Status = NetworkHost.EStatus.Unset;
    }

    /// <summary>
    /// Exact string comparison against the collected addresses. EnsureNetworkInterfaces must have
    /// run first, since NetworkInterfaces is null until then.
    /// </summary>
    public static bool IsLocalAddress(string address) {
        for (int i = 0; i < NetworkHost.NetworkInterfaces.Length; i++) {
            if (NetworkHost.NetworkInterfaces[i].Address == address) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs in two passes: count the addresses, size the array, then fill it. Later calls return
    /// the cached count.
    /// </summary>
    public static int EnsureNetworkInterfaces() {
        if (NetworkHost.InterfaceCount < 0) {
            Debug.Log("=====> Network init <=====\n");
            NetworkHost.InterfaceCount = NetworkHost.CountNetworkInterfaces(NetworkInterfaceType.Ethernet, null);
            NetworkHost.NetworkInterfaces = ArrayExtensions.NewArray<NetworkHost.NetworkInterfaceInfo>(NetworkHost.InterfaceCount, true);
            NetworkHost.CountNetworkInterfaces(NetworkInterfaceType.Ethernet, NetworkHost.NetworkInterfaces);
        }
        return NetworkHost.InterfaceCount;
    }

    /// <summary>
    /// Counts every IPv4 or IPv6 unicast address of every interface that is up, so an interface
    /// with two addresses gives two entries. With infos it also fills those entries in the same
    /// order.
    /// </summary>
    private static int CountNetworkInterfaces(NetworkInterfaceType type, NetworkHost.NetworkInterfaceInfo[] infos = null) {
        int count = 0;
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces()) {
            if (networkInterface.OperationalStatus == OperationalStatus.Up) {
                foreach (UnicastIPAddressInformation unicastIPAddressInformation in networkInterface.GetIPProperties().UnicastAddresses) {
                    if (unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork || unicastIPAddressInformation.Address.AddressFamily == AddressFamily.InterNetworkV6) {
                        if (infos != null) {
                            NetworkHost.NetworkInterfaceInfo info = infos[count];
                            info.InterfaceName = networkInterface.Name;
                            info.Address = unicastIPAddressInformation.Address.ToString();
                            Debug.LogFormat("\tService Provider {0}: {1} - {2} - {3}", new object[] {
                            count,
                            info.InterfaceName,
                            unicastIPAddressInformation.Address.AddressFamily,
                            info.Address
                        });
                        }
                        count++;
                    }
                }
            }
        }
        CAssert.Check(infos == null || count == infos.Length, "");
        return count;
    }

    /// <summary>
    /// Handles packets from addresses with no connection, and returns false for addresses
    /// NetworkBase already knows. The first byte is a send option used as the packet kind.
    /// Afterwards every packet is rewound and queued for FlushMessages, which reads the kind again;
    /// result stays true.
    /// </summary>
    public override bool HandleUnconnected(global::NetworkMessage message) {
        if (NetworkBase.HasAddress(message.Address)) {
            return false;
        }
        bool result = true;
        int position = message.GetPosition();
        switch ((NetworkBase.SendOption)message.ReadByte()) {
        // A probe from ConnectToHost. The answer is a Reliable-kind packet that echoes the probe's
        // epoch byte and carries the session name, then a flag, then the HostInfo when there is
        // one.
        case NetworkBase.SendOption.Default:
        case NetworkBase.SendOption.Unreliable:
            lock (NetworkHost.HostMessage) {
                WriterExtensions.Start(NetworkHost.HostMessage, NetworkBase.SendOption.Reliable);
                NetworkHost.HostMessage.PutByte(message.ReadByte());
                NetworkHost.HostMessage.PutString(NetworkHost.SessionName);
                NetworkHost.HostMessage.PutBool(NetworkHost.LocalHostInfo != null);
                if (NetworkHost.LocalHostInfo != null) {
                    NetworkHost.LocalHostInfo.WriteTo(NetworkHost.HostMessage);
                }
                NetworkHost.HostMessage.SendToAddress(message.Address, true);
            }
            break;
        // A request to contact another address: sends that address an empty Ordered-kind packet.
        // If that side is still waiting for an answer from this host, it probes this host again.
        case NetworkBase.SendOption.Sequenced:
            lock (NetworkHost.HostMessage) {
                WriterExtensions.Start(NetworkHost.HostMessage, NetworkBase.SendOption.Ordered);
                string address = message.ReadString();
                NetworkHost.HostMessage.SendToAddress(address, true);
            }
            break;
        default:
            // Other kinds, including probe answers, get their arrival time here on receipt, not
            // when the queue is drained. This keeps the wait for FlushMessages out of the ping.
            message.ReceivedTime = GameUtils.TimeMillis();
            break;
        }
        if (result) {
            // Rewinds past the kind byte read here, so ProcessIncomingMessage can read the packet
            // from the start.
            message.SetPosition(position);
            lock (NetworkHost.IncomingQueue) {
                NetworkHost.IncomingQueue.Add(message);
            }
        }
        return result;
    }

    /// <summary>
    /// Handles one queued unconnected packet if its kind's bit is set in optionMask. Otherwise it
    /// rewinds the packet and leaves it for a later pass. Handled packets are freed, so each packet
    /// is freed by the one pass that accepts it.
    /// </summary>
    public static void ProcessIncomingMessage(global::NetworkMessage message, int optionMask) {
        if (!message.HasReader()) {
            return;
        }
        int position = message.GetPosition();
        NetworkBase.SendOption option = (NetworkBase.SendOption)message.ReadByte();
        if ((optionMask & 1 << (int)option) == 0) {
            message.SetPosition(position);
            return;
        }
        switch (option) {
        case NetworkBase.SendOption.Default:
            // A Connection setting of -2 stops the host-query time from being recorded.
            if (GameUtils.IniConfig != null && GameUtils.IniConfig.GetInt("NW_Intern", "Connection", 0, true) != -2) {
                GameUtils.IniConfig.SetValue("NW_Intern", "HostQueryTime", GameUtils.TotalSeconds);
            }
            break;
        case NetworkBase.SendOption.Reliable: {
            int peerIndex = -1;
            // Probe answer: the epoch echoed back from ConnectToHost.
            byte epoch = message.ReadByte();
            bool resort = false;
            // During a direct connection, replies are accepted as they are. Otherwise the sender
            // must match a PeerEntry.
            bool isDirect = epoch == NetworkHost.ActiveEpoch;
            if (!isDirect) {
                // Matches first by the full address. If that fails and the address contains '.',
                // it matches by the address without its port, so a reply from another port still
                // finds its entry. With no match the packet is dropped.
                for (int pass = 0; pass < 2; pass++) {
                    string address = (pass == 0) ? message.Address : NetworkHost.StripPort(message.Address);
                    int i = 0;
                    for (; i < NetworkHost.PeerEntries.Length; i++) {
                        NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[i];
                        string entryAddress = (pass == 0 || entry.Endpoint == null) ? entry.Endpoint : NetworkHost.StripPort(entry.Endpoint);
                        if (entryAddress == address) {
                            peerIndex = i;
                            break;
                        }
                    }
                    if (i < NetworkHost.PeerEntries.Length || !NetworkHost.IsDomainName(message.Address)) {
                        break;
                    }
                }
                if (peerIndex < 0) {
                    break;
                }
            }
            NetworkHost.PeerEntry peer = (peerIndex < 0) ? null : NetworkHost.PeerEntries[peerIndex];
            int slotIndex = 0;
            // Looks for an existing row with this address; reaching HostSlotCount means the host
            // is new.
            while (slotIndex < NetworkHost.HostSlotCount && !(message.Address == NetworkHost.HostSlots[slotIndex].Address)) {
                slotIndex++;
            }
            // Clamped so the lookup stays inside the array when the list is full.
            NetworkHost.HostSlot slot = NetworkHost.HostSlots[Mathf.Min(slotIndex, NetworkHost.HostSlots.Length - 1)];
            if (NetworkHost.HostSlotCount >= NetworkHost.HostSlots.Length) {
                if (!NetworkHost.HostLimitWarned) {
                    Debug.LogWarningFormat("Warning: too many hosts (Max = {0})\n", new object[] {
                    NetworkHost.HostSlots.Length
                });
                    NetworkHost.HostLimitWarned = true;
                }
            }
            else if (slotIndex == NetworkHost.HostSlotCount) {
                slot.Reset();
                slot.Address = message.Address;
                slot.PeerIndex = peerIndex;
                if (peer != null) {
                    peer.SlotIndex = NetworkHost.HostSlotCount;
                    resort = true;
                }
                slot.SessionName = message.ReadString();
                if (message.ReadBool()) {
                    slot.Info.ReadFrom(message);
                }
                NetworkHost.HostSlotCount++;
                if (isDirect) {
                    if (NetworkHost.HostEntry != null) {
                        MenuManager.WriteNumberedKey(slot.SessionName, NetworkHost.HostEntry, NetworkHost.HostSlotCount - 1);
                    }
                    NetworkHost.HostCountDisplay.SetNumber((double)NetworkHost.HostSlotCount, -1);
                }
            }
            else {
                // A repeated answer re-sorts only when the row belongs to the matching entry.
                if (peer != null && slotIndex == peer.SlotIndex) {
                    resort = true;
                }
                CAssert.Check(peerIndex < 0 || slotIndex == peer.SlotIndex, "");
            }
            // Ping is taken only while an answer is awaited and the reply carries the current
            // Epoch. RequestTime is then cleared, so a duplicate reply cannot overwrite the ping.
            // Example: a probe sent at 1000.0 ms and received at 1042.6 ms gives (int)43.1 = 43.
            if (peer != null && peer.RequestTime > 0.0 && NetworkHost.Epoch == epoch) {
                slot.Ping = (int)(message.ReceivedTime - peer.RequestTime + 0.5);
                peer.RequestTime = 0.0;
            }
            // Re-sorts by the new ping and refreshes the entry's flags and ValidHostCount.
            if (resort) {
                NetworkHost.SortHostSlots(slotIndex, peerIndex, false);
            }
            break;
        }
        // A host asks to be probed again. If its entry still awaits an answer, the timer restarts
        // and a new probe goes out with the current Epoch; otherwise nothing is sent.
        case NetworkBase.SendOption.Ordered: {
            for (int pass = 0; pass < 2; pass++) {
                string address = (pass == 0) ? message.Address : NetworkHost.StripPort(message.Address);
                int i = 0;
                for (; i < NetworkHost.PeerEntries.Length; i++) {
                    NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[i];
                    if (entry.Endpoint != null) {
                        string entryAddress = (pass == 0) ? entry.Endpoint : NetworkHost.StripPort(entry.Endpoint);
                        if (entryAddress == address) {
                            if (entry.RequestTime > 0.0) {
                                entry.RequestTime = GameUtils.TimeMillis();
                                WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkBase.SendOption.Default);
                                NetworkHost.OutgoingMessage.PutByte(NetworkHost.Epoch);
                                NetworkHost.OutgoingMessage.SendToAddress(message.Address, true);
                            }
                            break;
                        }
                    }
                }
                if (i < NetworkHost.PeerEntries.Length || !NetworkHost.IsDomainName(message.Address)) {
                    break;
                }
            }
            break;
        }
        }
        message.Free();
    }

    /// <summary>
    /// Only checks for a dot, so dotted IPv4 addresses count as well.
    /// </summary>
    public static bool IsDomainName(string address) {
        return address.Contains(".");
    }

    /// <summary>
    /// Keeps the text before the first ':'.
    /// </summary>
    public static string StripPort(string address) {
        return GameUtils.SplitOn(address, ':')[0];
    }

    /// <summary>
    /// Overridable hook for confirmed deliveries. A delivered Delay message marks the sending side
    /// as Synced.
    /// </summary>
    public virtual void HandleSyncMessage(NetworkHost.NetworkMessage message) {
        NetworkHost.MessageType type = message.Type;
        if (type == NetworkHost.MessageType.Delay) {
            NetworkHost.MarkSynced(message);
        }
    }

    /// <summary>
    /// Peeks at the header without consuming it. Before sync, a Probe gets its arrival time
    /// stamped. A Probe with counter 0 is a request: it is answered at once with counter 1 and
    /// dropped. An answer (counter 1 or more) is queued for HandleReceived, which records the ping.
    /// Everything else is queued unchanged; the method returns false only for dropped requests.
    /// </summary>
    public override bool HandlePacket(global::NetworkMessage message) {
        NetworkHost.PacketHeader header = new NetworkHost.PacketHeader(message.PeekUShort());
        if (header.MessageType == NetworkHost.MessageType.Probe && NetworkHost.Status != NetworkHost.EStatus.Synced) {
            message.ReceivedTime = GameUtils.TimeMillis();
            if (header.Attempt < 1) {
                lock (NetworkHost.HostMessage) {
                    WriterExtensions.Start(NetworkHost.HostMessage, NetworkHost.MessageType.Probe, header.Attempt + 1);
                    NetworkHost.HostMessage.Send(LiteNetLib.DeliveryMethod.Unreliable, null, true);
                }
                return false;
            }
        }
        lock (NetworkHost.OutgoingQueue) {
            NetworkHost.OutgoingQueue.Add(message);
        }
        return true;
    }

    public virtual void HandleReceived(global::NetworkMessage message) {
        // Reads the header, consuming the bytes HandlePacket only peeked at.
        NetworkHost.PacketHeader header = new NetworkHost.PacketHeader(message.ReadUShort());
        switch (header.MessageType) {
        // Reads the sender's delay in frames, then its random-number state, in the order
        // SendDelayUpdate writes them, so both sides continue from the same state.
        case NetworkHost.MessageType.Delay:
            NetworkHost.Delay = message.ReadByte();
            GameSystem.m_Random.ReadState(message);
            NetworkHost.Status = NetworkHost.EStatus.Synced;
            break;
        case NetworkHost.MessageType.Command: {
            // The sub-command byte written by the senders. 0 (from AddChatLine) is a chat line and
            // 2 (from SetChatTyping) the other side's typing text. 3 (from SendPresetChat) is a
            // block toggle, and anything else, such as 1, is followed by a preset number byte.
            NetworkHost.MessageType command = (NetworkHost.MessageType)message.ReadByte();
            switch (command) {
            case NetworkHost.MessageType.Probe:
                NetworkHost.AddChatLine(message.ReadString(), 1, true, false, false);
                break;
            case NetworkHost.MessageType.Chat: {
                string text = message.ReadString();
                // Shown with ">>" in front, or cleared when the other side has deleted its text.
                NetworkHost.ChatLines[16] = ((text.Length > 0) ? (">>" + text) : string.Empty);
                GameUtils.IniConfig.SetValue("NW_Intern", "ChatOtherTyping", NetworkHost.ChatLines[16]);
                break;
            }
            case NetworkHost.MessageType.Command:
                // Toggles the other side's blocked flag. Unless local chat is blocked, it shows
                // preset 40 or 41 as a received line without sending anything back.
                NetworkHost.BlockOtherChat(!NetworkHost.IsOtherChatBlocked);
                if (!NetworkHost.IsChatBlocked) {
                    NetworkHost.SendPresetChat(40 + GameUtils.ToInt(NetworkHost.IsOtherChatBlocked), true);
                }
                break;
            default:
                NetworkHost.SendPresetChat(message.ReadByte(), true);
                break;
            }
            break;
        }
        case NetworkHost.MessageType.Probe:
            // Only an answer to this side's own request (counter 1) counts. The ping is the time
            // from the request, stored in LastRefreshTime by RefreshPingDisplay, to arrival,
            // rounded to whole milliseconds.
            if (NetworkHost.Status != NetworkHost.EStatus.Synced && header.Attempt == 1) {
                NetworkHost.RecordPingSample((int)(message.ReceivedTime - NetworkHost.LastRefreshTime + 0.5));
            }
            break;
        }
        message.Free();
    }

    /// <summary>
    /// Main-thread pump. It polls the session, then drains the queues in a fixed order: unconnected
    /// packets in two passes (every kind except value 3, then value 3 alone), then delivery
    /// confirmations, then connected packets. Each queue is walked from GetLast back through
    /// Previous under its lock and then cleared.
    /// </summary>
    public void FlushMessages(bool triggerUpdate = true) {
        NetworkSession.PollNetwork();
        lock (NetworkHost.IncomingQueue) {
            global::NetworkMessage incoming = NetworkHost.IncomingQueue.GetLast() as global::NetworkMessage;
            while (incoming != null) {
                NetworkHost.ProcessIncomingMessage(incoming, -1 - 8);
                incoming = (incoming.Previous as global::NetworkMessage);
            }
            incoming = (NetworkHost.IncomingQueue.GetLast() as global::NetworkMessage);
            while (incoming != null) {
                NetworkHost.ProcessIncomingMessage(incoming, 8);
                incoming = (incoming.Previous as global::NetworkMessage);
            }
            NetworkHost.IncomingQueue.Clear();
        }
        lock (NetworkHost.DeliveredQueue) {
            NetworkHost.NetworkMessage delivered = NetworkHost.DeliveredQueue.GetLast() as NetworkHost.NetworkMessage;
            while (delivered != null) {
                this.HandleSyncMessage(delivered);
                delivered = (delivered.Previous as NetworkHost.NetworkMessage);
            }
            NetworkHost.DeliveredQueue.Clear();
        }
        lock (NetworkHost.OutgoingQueue) {
            global::NetworkMessage received = NetworkHost.OutgoingQueue.GetLast() as global::NetworkMessage;
            while (received != null) {
                this.HandleReceived(received);
                received = (received.Previous as global::NetworkMessage);
            }
            NetworkHost.OutgoingQueue.Clear();
        }
        // Hands the newest chat line to the keyboard row once per flush.
        if (NetworkHost.HasPendingChat) {
            NetworkHost.HasPendingChat = false;
            if (NetworkHost.PendingMessage.Length > 0) {
                MenuManager.SetKeyboardRow("NW_Intern", NetworkHost.PendingMessage, null, true, NetworkHost.ChatLineCount + 1);
            }
        }
        if (triggerUpdate) {
            NetworkSession.TriggerNetworkUpdate();
        }
    }

    /// <summary>
    /// Completes StartHosting. A failed listing sets Failed, and the stored caller callback gets
    /// the result together with its state.
    /// </summary>
    private static void OnHostRegistered(bool success, object state) {
        if (!success) {
            NetworkHost.Status = NetworkHost.EStatus.Failed;
        }
        if (NetworkHost.HostingCallback != null) {
            NetworkHost.HostingCallback(success, NetworkHost.HostingCallbackState);
        }
    }

    /// <summary>
    /// Runs only once, because NatDiscoveryState is never set back to Idle.
    /// </summary>
    private static async void DiscoverNatDevice() {
        if (NetworkHost.NatDiscoveryState != NetworkHost.NatState.Idle) {
            return;
        }
        NetworkHost.NatDiscoveryState = NetworkHost.NatState.Searching;
        try {
            NatDiscoverer natDiscoverer = new NatDiscoverer();
            // Cancels the search after NatTimeoutSeconds (5 s).
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(NetworkHost.NatTimeoutSeconds * 1000);
            NetworkHost.NatRouter = await natDiscoverer.DiscoverDeviceAsync(PortMapper.Pmp | PortMapper.Upnp, cancellationTokenSource);
        }
        catch (Exception ex) {
            Debug.LogErrorFormat("DiscoverDeviceAsync failed ! (Error => {0})\n", new object[] {
            ex
        });
        }
        // Set even after an exception, so MapPort's wait loop ends either way.
        NetworkHost.NatDiscoveryState = NetworkHost.NatState.Found;
        if (NetworkHost.NatRouter != null) {
            Debug.LogFormat("\tSelected NatDevice = {0} ; IP = {1}", new object[] {
            NetworkHost.NatRouter.ToString(),
            NetworkHost.NatRouter.GetIPAddress()
        });
            // Maps the default port first, then removes leftover mappings of this game.
            NetworkHost.MapPort(NetworkHost.DefaultPort);
            NetworkHost.RemoveStaleMappings(true, null);
        }
        else {
            Debug.LogFormat("\tNo NAT Device found", new object[0]);
        }
    }

    /// <summary>
    /// Logs each mapping whose text contains filter, ignoring case; with no filter it logs every
    /// mapping. With removeStale it deletes each mapping whose description holds the game name,
    /// except one that maps a port to itself on a local address. A private address not on this
    /// machine is logged as a warning before the mapping is deleted.
    /// </summary>
    private static async void RemoveStaleMappings(bool removeStale = true, string filter = null) {
        Mapping[] mappings = (await NetworkHost.NatRouter.GetAllMappingsAsync()).ToArray();
        if (filter != null) {
            filter = filter.ToLowerInvariant();
        }
        for (int i = 0; i < mappings.Length; i++) {
            Mapping mapping = mappings[i];
            string text = mapping.ToString();
            if (filter == null || text.ToLowerInvariant().Contains(filter)) {
                Debug.LogFormat("\tMapping = {0}", new object[]
                {
                text
                });
            }
            if (!removeStale || !mapping.Description.Contains(GameSystem.m_GameNameNoVersion) || (mapping.PrivatePort == mapping.PublicPort && NetworkHost.IsLocalAddress(mapping.PrivateIP.ToString()))) {
                continue;
            }
            if (!NetworkHost.IsLocalAddress(mapping.PrivateIP.ToString())) {
                Debug.LogWarningFormat("Warning: there's already a UPnP rule which uses an IP not belonging to this PC : {0}\n", new object[]
                {
                mapping
                });
            }
            await NetworkHost.NatRouter.DeletePortMapAsync(mapping);
        }
    }

    /// <summary>
    /// With no argument, releases ActiveMapping and clears the field. It blocks for at most one
    /// second waiting on the router and resets MappedPort in every case.
    /// </summary>
    private static void ReleasePortMapping(Mapping mapping = null) {
        if (mapping == null) {
            mapping = NetworkHost.ActiveMapping;
            NetworkHost.ActiveMapping = null;
        }
        if (mapping != null) {
            Task task = NetworkHost.NatRouter.ReleaseMapping(mapping);
            if (task != null) {
                task.Wait(1000);
            }
        }
        NetworkHost.MappedPort = -1;
    }

    /// <summary>
    /// Async, and callers do not await it. It waits in 100 ms steps while discovery runs. It does
    /// nothing without a router or when the port is already mapped; otherwise it replaces the
    /// previous mapping with a UDP mapping from the port to itself.
    /// </summary>
    private static async void MapPort(int port) {
        while (NetworkHost.NatDiscoveryState == NetworkHost.NatState.Searching) {
            await Task.Delay(100);
        }
        if (NetworkHost.NatRouter != null && port != NetworkHost.MappedPort) {
            NetworkHost.ReleasePortMapping(null);
            // Set before the await, so a second call for the same port made meanwhile returns
            // early.
            NetworkHost.MappedPort = port;
            Mapping mapping = new Mapping(Protocol.Udp, port, port, 0, GameSystem.m_GameNameNoVersion + string.Format(" (Port {0})", port));
            await NetworkHost.NatRouter.CreatePortMapAsync(mapping);
            Debug.LogWarning("Routing Done !!!\n");
            // If a reset happened during the await (Status Unset), the new mapping is released at
            // once instead of kept.
            if (NetworkHost.Status == NetworkHost.EStatus.Unset) {
                NetworkHost.ReleasePortMapping(mapping);
            }
            else {
                NetworkHost.ActiveMapping = mapping;
            }
            // Log only: with removeStale false it just lists this game's mappings.
            NetworkHost.RemoveStaleMappings(false, GameSystem.m_GameNameNoVersion);
        }
    }

    /// <summary>
    /// Opens the socket, marks this side as hosting and reports through callback. For a listed
    /// host, the callback waits for the master-server registration and arrives through
    /// OnHostRegistered. Otherwise it is called at once with whether the socket started.
    /// </summary>
    public static bool StartHosting(string name, bool unlisted, bool localOnly, int maxPing, NetworkHost.StatusCallback callback, object state) {
        if (NetworkHost.LocalHostInfo != null) {
            NetworkHost.LocalHostInfo.GameBuild = GameSystem.m_GameBuild;
            NetworkHost.LocalHostInfo.ModName = GameUtils.IniConfig.GetString("Intern", "Mod", "-1");
        }
        NetworkHost.SessionName = name ?? "Contoso Lobby";
        Debug.LogFormat("\tGoing to Open Port: {0}", new object[] {
        NetworkHost.DefaultPort
    });
        bool started = NetworkSession.Start(NetworkHost.DefaultPort, out NetworkHost.ActivePort);
        bool callbackPending = false;
        if (started) {
            // DefaultPort was already mapped after NAT discovery, so only a different bound port
            // needs its own mapping.
            if (NetworkHost.ActivePort != NetworkHost.DefaultPort) {
                NetworkHost.MapPort(NetworkHost.ActivePort);
            }
            Debug.LogFormat("\tHosting session started on port {0} (with OverRide IP = {1})\n", new object[] {
            NetworkHost.ActivePort,
            GameUtils.IniConfig.GetString("Network", "OverrideIp", "")
        });
            GameUtils.IniConfig.SetValue("NW_Intern", "Other", "...");
            NetworkHost.Status = NetworkHost.EStatus.Hosting;
            NetworkHost.IsHosting = true;
            NetworkHost.IsListed = !unlisted;
            NetworkHost.IsLocalOnly = localOnly;
            NetworkHost.ServerClientId = 0;
            NetworkHost.OpponentDifficulty = 0;
            // At least two frames' time: with 16 ms frames and maxPing 20 the limit becomes 32.
            NetworkHost.MaxPingLimit = Mathf.Max((int)(GameSystem.m_TimeByFrame * 2f), maxPing);
            NetworkHost.ScoreText = "...";
            NetworkHost.OpponentEnergy = 0;
            GameSystem.ResetMenuTimer();
            NetworkHost.HostingStartTime = GameUtils.TotalSeconds;
            if (NetworkHost.IsListed) {
                NetworkHost.HostingCallback = callback;
                NetworkHost.HostingCallbackState = state;
                NetworkHost.SendHostRegistration(true, new NetworkHost.StatusCallback(NetworkHost.OnHostRegistered), null);
                callbackPending = true;
            }
        }
        if (!callbackPending && callback != null) {
            callback(started, state);
        }
        return started;
    }

    public static void ConnectionTest(ScriptContext result, FormulaEvaluator.EntryNode entry, string host, int port, string query) {
        GameUtils.StartRoutine(NetworkHost.ConnectionTestRoutine(result, entry, host, port, query, 0));
    }

    /// <summary>
    /// Every 0.2 s sends a forced keep-alive to the first push-through server only.
    /// ConnectionTestRoutine stops it when the test reply arrives.
    /// </summary>
    public static IEnumerator PushThroughRoutine() {
        WaitForSeconds wait = new WaitForSeconds(0.2f);
        for (; ; ) {
            yield return wait;
            NetworkHost.SendPushThroughPings(true, false);
        }
    }

    /// <summary>
    /// Asks the master server whether this port can be reached from outside; the port argument is
    /// replaced by ActivePort. With a push-through port, it first waits up to 10 GameTime units for
    /// a client id and adds the port and id to the query. It then waits up to 6 s for NAT
    /// discovery. A failed request reports -1.
    /// </summary>
    public static IEnumerator ConnectionTestRoutine(ScriptContext result, FormulaEvaluator.EntryNode entry, string host, int port, string query, int pushPort = 0) {
        Coroutine pushRoutine = null;
        port = NetworkHost.ActivePort;
        if (pushPort != 0) {
            double start = GameUtils.GameTime;
            while (NetworkHost.ServerClientId == 0 && GameUtils.GameTime - start < 10.0) {
                yield return null;
            }
            if (NetworkHost.ServerClientId == 0) {
                Debug.LogWarning("Warning: ConnectionTest timed out before the Host started\n");
            }
            query += string.Format("&fp={0:X}&id={1:X}", pushPort, NetworkHost.ServerClientId);
            pushRoutine = GameUtils.StartRoutine(NetworkHost.PushThroughRoutine());
        }
        // query is a format string: {0} takes the host and {1} the port.
        query = string.Format(query, host, port);
        long now = GameUtils.TimeMillis();
        while (NetworkHost.NatDiscoveryState == NetworkHost.NatState.Searching && GameUtils.TimeMillis() - now < 6000L) {
            yield return null;
        }
        string url;
        // A direct test sent after a push-through port was chosen carries that port minus one.
        if (pushPort == 0 && NetworkHost.PushThroughPort != 0) {
            url = query + string.Format("&fp={0:X}", NetworkHost.PushThroughPort - 1);
        }
        else {
            url = query;
        }
        yield return WebHelper.Get(url, new WebHelper.RequestCallback(NetworkHost.SetLastRequest), null, false);
        if (pushRoutine != null) {
            GameUtils.StopRoutine(pushRoutine);
        }
        string text = GameUtils.GetDownloadText(NetworkHost.LastRequest);
        if (WebHelper.HasError(NetworkHost.LastRequest) || string.IsNullOrEmpty(text)) {
            result.SetNumber(-1.0, -1);
        }
        else {
            int ping = GameUtils.ParseIntFast(text, 0);
            GameUtils.IniConfig.SetValue("NW_Intern", "MgPing", (double)ping);
            // A reply of -3 turns the connection test off and reports 2.
            if (ping == -3) {
                GameUtils.IniConfig.SetValue("Network", "ConnectionTest", -1.0);
                result.SetNumber(2.0, -1);
            }
            else if (ping >= 0 || pushPort > 0) {
                // Reports 1 when reachable and 0 otherwise. entry is set only when the host is
                // reachable through push-through.
                result.SetNumber((double)GameUtils.ToInt(ping >= 0), -1);
                if (entry != null) {
                    entry.Entry.SetBool(ping >= 0 && pushPort != 0, -1);
                }
            }
            else {
                // Any other negative direct reply retries through push-through. The nested run
                // passes a non-zero push port, which takes the branch above for any reply other
                // than -3, so the retry happens once.
                pushPort = NetworkHost.GetPushThroughPort();
                NetworkHost.SendPushThroughPings(true, true);
                yield return NetworkHost.ConnectionTestRoutine(result, entry, host, port, query, pushPort);
            }
        }
    }

    /// <summary>
    /// Picks one random port once and keeps it. Random.Range with int bounds excludes the upper
    /// bound, so the +1 lets 56000 be drawn.
    /// </summary>
    public static int GetPushThroughPort() {
        if (NetworkHost.PushThroughPort == 0) {
            NetworkHost.PushThroughPort = UnityEngine.Random.Range(NetworkHost.MinPushPort, NetworkHost.MaxPushPort + 1);
            Debug.LogFormat("\tServer Push-Through Port = {0} (={0:X})", new object[] {
            NetworkHost.PushThroughPort
        });
        }
        return NetworkHost.PushThroughPort;
    }

    /// <summary>
    /// Sends at most one round per KeepAliveInterval unless forced, and nothing until a
    /// push-through port exists. Each packet is Unsequenced-kind and carries the client id. It goes
    /// to the port on the configured host name, the IPv4 server and the IPv6 server; with
    /// allServers false, only the host name is used.
    /// </summary>
    public static int SendPushThroughPings(bool force = false, bool allServers = true) {
        if (NetworkHost.PushThroughPort != 0 && (GameUtils.GameTime - NetworkHost.LastPushThroughTime > NetworkHost.KeepAliveInterval || force)) {
            for (int i = 0; i < (allServers ? 3 : 1); i++) {
                // The IPv6 target is skipped once three sends in a row have failed; only a
                // successful IPv6 send resets the count.
                if (i != 2 || NetworkHost.PushThroughFailures < 3) {
                    WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkBase.SendOption.Unsequenced);
                    NetworkHost.OutgoingMessage.PutInt(NetworkHost.ServerClientId);
                    string ipAddress;
                    switch (i) {
                    case 1:
                        ipAddress = GameUtils.IniConfig.GetString("Network", "PushThroughIPv4", "127.0.0.1");
                        break;
                    case 2:
                        ipAddress = GameUtils.IniConfig.GetString("Network", "PushThroughIPv6", "::1");
                        break;
                    default:
                        ipAddress = GameUtils.IniConfig.GetString("Network", "PushThroughHost", "localhost");
                        break;
                    }
                    bool sent = NetworkHost.OutgoingMessage.SendToAddress(ipAddress + ":" + NetworkHost.PushThroughPort, true);
                    if (i == 2) {
                        if (sent) {
                            NetworkHost.PushThroughFailures = 0;
                        }
                        else {
                            NetworkHost.PushThroughFailures++;
                        }
                    }
                }
            }
            NetworkHost.LastPushThroughTime = GameUtils.GameTime;
        }
        return NetworkHost.PushThroughPort;
    }

    /// <summary>
    /// Does nothing before joining or with no peers, and while a probe is unanswered it waits 3000
    /// ms before sending another. It publishes the last ping, the average, the estimate and the
    /// loss percentage into the action's parameters, then sends a new Probe request with counter 0.
    /// </summary>
    public static void RefreshPingDisplay(MenuItem.ActionEntry action) {
        if (NetworkHost.IsPingUpdating && GameUtils.TimeMillis() < NetworkHost.LastRefreshTime + 3000.0) {
            return;
        }
        if (NetworkBase.ConnectionCount <= 0 || NetworkHost.Status != NetworkHost.EStatus.Joined) {
            return;
        }
        NetworkHost.IsPingUpdating = true;
        NetworkHost.LastRefreshTime = GameUtils.TimeMillis();
        action.Parameters.SetNumber((double)NetworkHost.LastPing, -1);
        long lost = 0L;
        long total = 0L;
        for (int i = 0; i < NetworkHost.PeerSlots.Length; i++) {
            long peerTotal;
            long peerLost;
            if (NetworkHost.PeerSlots[i].IsConnected() && NetworkSession.GetStatistics(NetworkHost.PeerSlots[i].Connection, out peerTotal, out peerLost)) {
                total += peerTotal;
                lost += peerLost;
            }
        }
        // Loss summed over the connected peers is taken relative to the first reading since
        // ResetPeerState.
        if (NetworkHost.ByteBaseline == -1L) {
            NetworkHost.ByteBaseline = lost;
        }
        lost -= NetworkHost.ByteBaseline;
        // Example: 5 lost against 200 total gives 2.5; no traffic gives 0.
        float lossPercent = (total != 0L) ? ((float)lost * 100f / (float)total) : 0f;
        for (int j = 0; j < action.Parameters.NodeCount; j++) {
            FormulaEvaluator.EntryNode node = action.Parameters.NodeAt(j).Value as FormulaEvaluator.EntryNode;
            if (node != null) {
                // Parameter 0 receives AveragePing, parameter 2 the loss percentage, and every
                // other parameter the estimate.
                node.Entry.SetNumber((double)((j == 2) ? lossPercent : ((j == 0) ? NetworkHost.AveragePing : NetworkHost.EstimatedPing)), -1);
            }
        }
        WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Probe, 0);
        NetworkHost.OutgoingMessage.Send(LiteNetLib.DeliveryMethod.Unreliable, null, true);
    }

    /// <summary>
    /// Pushes a round trip into the history and recomputes AveragePing and EstimatedPing. The
    /// estimate takes half of a high-end sample and rounds it up to whole frames. It adds a frame
    /// margin when the slowest samples stand far from the rest, then converts the result back to
    /// milliseconds.
    /// </summary>
    public static void RecordPingSample(int ping) {
        NetworkHost.IsPingUpdating = false;
        NetworkHost.LastPing = ping;
        // Shifts the history one place, dropping the oldest sample.
        Array.Copy(NetworkHost.PingSamples, 0, NetworkHost.PingSamples, 1, NetworkHost.PingSamples.Length - 1);
        NetworkHost.PingSamples[0] = NetworkHost.LastPing;
        int count = NetworkHost.AveragePing = 0;
        for (; count < NetworkHost.PingSamples.Length; count++) {
            if (NetworkHost.PingSamples[count] < 0) {
                break;
            }
            NetworkHost.AveragePing += NetworkHost.PingSamples[count];
            NetworkHost.SortedPingSamples[count] = NetworkHost.PingSamples[count];
        }
        if (count == 0) {
            return;
        }
        int total = NetworkHost.AveragePing;
        // Rounded average: samples 61, 50 and 40 sum to 151, and (151 + 2) / 3 = 51.
        NetworkHost.AveragePing = (NetworkHost.AveragePing + (count + 1 >> 1)) / count;
        Array.Sort(NetworkHost.SortedPingSamples, 0, count, NetworkHost.PingComparer);
        int gapIndex = -1;
        // Only the slowest 40 % are scanned for a gap, meaning the last index where a sample is
        // below half of the one before it. With fewer than five samples nothing is scanned.
        int scanLimit = count * 4 / 10;
        for (int i = 1; i < scanLimit; i++) {
            if (NetworkHost.SortedPingSamples[i] < NetworkHost.SortedPingSamples[i - 1] / 2) {
                gapIndex = i;
            }
        }
        // The chosen rank shrinks from about 7 % of the samples toward 3 %. 10 samples give a
        // ratio of 0.066 and index 1, 100 give 0.03 and index 3, and 200 give index 6. With a gap,
        // the index moves down at least to the gap, past the spike.
        float ratio = Mathf.Max(0f, (400 - count * 4) * 0.0001f) + 0.03f;
        int index = Mathf.RoundToInt((float)count * ratio);
        if (gapIndex != -1) {
            index = Mathf.Max(index, gapIndex);
        }
        // Half the round trip, rounded up to frames: with 20 ms frames, a 90 ms sample gives (45 +
        // 19) / 20 = 3.2, rounded to 3.
        NetworkHost.EstimatedPing = Mathf.RoundToInt(((float)NetworkHost.SortedPingSamples[index] * 0.5f + GameSystem.m_TimeByFrame - 1f) / GameSystem.m_TimeByFrame);
        if (gapIndex != -1) {
            // Adds frames in proportion to how deep the gap lies: a gap at index 2 with a limit of
            // 4 adds (4 + 2) / 4 = 1.
            NetworkHost.EstimatedPing += (gapIndex * 2 + scanLimit / 2) / scanLimit;
        }
        // Back to milliseconds: 3 frames at 20 ms give 60.
        NetworkHost.EstimatedPing = Mathf.RoundToInt((float)NetworkHost.EstimatedPing * GameSystem.m_TimeByFrame);
        // Boosted: scales by 1.25, adds 50 ms and converts to frames. Above 12 frames it caps at
        // the larger of 12 and the unboosted frames plus 2. It caps at 15 frames when the summed
        // history is under 4000 ms, then converts back. Example at 20 ms: 60 becomes 125, then 6
        // frames, then 120 ms.
        if (NetworkHost.PingPolicy == NetworkHost.PingPolicyMode.Boosted) {
            int frames = Mathf.RoundToInt((float)NetworkHost.EstimatedPing / GameSystem.m_TimeByFrame);
            NetworkHost.EstimatedPing = (int)((float)NetworkHost.EstimatedPing * 1.25f + 50f);
            NetworkHost.EstimatedPing = Mathf.RoundToInt((float)NetworkHost.EstimatedPing / GameSystem.m_TimeByFrame);
            if (NetworkHost.EstimatedPing > 12) {
                NetworkHost.EstimatedPing = Mathf.Min(Mathf.Max(12, frames + 2), NetworkHost.EstimatedPing);
            }
            if (total < 4000) {
                NetworkHost.EstimatedPing = Mathf.Min(15, NetworkHost.EstimatedPing);
            }
            NetworkHost.EstimatedPing = Mathf.RoundToInt((float)NetworkHost.EstimatedPing * GameSystem.m_TimeByFrame);
        }
    }

    /// <summary>
    /// Once joined, adds each connected peer's address to NetworkBase.Peers, creating the list if
    /// needed.
    /// </summary>
    public static void CollectPeerHosts() {
        if (NetworkHost.Status < NetworkHost.EStatus.Joined) {
            return;
        }
        if (NetworkBase.Peers == null) {
            NetworkBase.Peers = new NodeList();
        }
        for (int i = 0; i < NetworkHost.PeerSlots.Length; i++) {
            if (NetworkHost.PeerSlots[i].IsConnected()) {
                NetworkBase.Peers.Add(new NetworkBase.AddressNode(NetworkHost.PeerSlots[i].Address));
            }
        }
    }

    /// <summary>
    /// A negative delay means EstimatedPing is used; any other delay is raised to at least half the
    /// estimate plus one. Example: an estimate of 60 and a delay of 10 give max(10, 31) = 31 ms,
    /// which rounds to 2 frames at 20 ms frames. A non-zero MaxDelay caps the frame count.
    /// </summary>
    public static void SendDelayUpdate(int delay) {
        delay = ((delay < 0) ? NetworkHost.EstimatedPing : Mathf.Max(delay, (NetworkHost.EstimatedPing + 1) / 2 + 1));
        NetworkHost.Delay = Mathf.RoundToInt((float)delay / GameSystem.m_TimeByFrame);
        if (NetworkHost.MaxDelay != 0 && NetworkHost.Delay > NetworkHost.MaxDelay) {
            NetworkHost.Delay = NetworkHost.MaxDelay;
        }
        // Sent reliably with a NetworkMessage payload, so OnDelivered reports the delivery and
        // HandleSyncMessage marks this side Synced; the peer becomes Synced on receipt.
        WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Delay, -1);
        NetworkHost.OutgoingMessage.PutByte((byte)NetworkHost.Delay);
        // The random state must follow the delay byte, in the order HandleReceived reads them.
        GameSystem.m_Random.WriteStateTo(NetworkHost.OutgoingMessage);
        NetworkHost.OutgoingMessage.SendWithDelivery(LiteNetLib.DeliveryMethod.ReliableUnordered, new NetworkHost.NetworkMessage(NetworkHost.MessageType.Delay), null, false);
    }

    public static void MarkSynced(NetworkHost.NetworkMessage message) {
        NetworkHost.Status = NetworkHost.EStatus.Synced;
    }

    /// <summary>
    /// Example: 3725 seconds give "1:02:05".
    /// </summary>
    private static string FormatDuration(int seconds) {
        return string.Format("{0}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
    }

    /// <summary>
    /// The first parameter opens the query with '?' and later ones use '&amp;'. Text parameters are
    /// URL-escaped. Numbers use the NumberFormats entry at the format's value, so an "X" format
    /// writes 255 as FF.
    /// </summary>
    public static string AppendQueryParam(string url, QueryParameter setting, bool isFirst) {
        url += ((!isFirst) ? '&' : '?').ToString();
        string value = (setting.Format == QueryValueFormat.Kind02) ? GameUtils.EscapeUrl(setting.Text) : setting.Number.ToString(NetworkHost.NumberFormats[(int)setting.Format]);
        return url + string.Format("{0}={1}", setting.Name, value);
    }

    /// <summary>
    /// While hosting, keeps the push-through port alive at the rate-limited pace. A side that is
    /// not a listed host only refreshes an open session and returns without calling callback. A
    /// listed host starts the registration routine.
    /// </summary>
    public static void SendHostRegistration(bool force = false, NetworkHost.StatusCallback callback = null, QueryParameter[] extraParams = null) {
        if (NetworkHost.Status == NetworkHost.EStatus.Hosting) {
            NetworkHost.SendPushThroughPings(false, true);
        }
        if (!NetworkHost.IsHosting || !NetworkHost.IsListed) {
            if (NetworkHost.SessionId != 0) {
                NetworkHost.RequestSessionUpdate(true, force);
            }
            return;
        }
        GameUtils.StartRoutine(NetworkHost.HostRegistrationRoutine(force, callback, extraParams));
    }

    /// <summary>
    /// Reports this side to the master server and reads back the client id and host statistics. The
    /// state "s" is 1 while connecting or in a game, 0 while hosting and -1 otherwise; with -1 and
    /// no client id there is nothing to report. Unforced calls are limited to one per 240 s in a
    /// game and one per 60 s otherwise, measured from LastRequestTime. Skipped calls report
    /// success.
    /// </summary>
    private static IEnumerator HostRegistrationRoutine(bool force = false, NetworkHost.StatusCallback callback = null, QueryParameter[] extraParams = null) {
        int state = (NetworkHost.Status == NetworkHost.EStatus.Synced || NetworkHost.Status == NetworkHost.EStatus.Connecting || NetworkHost.Status == NetworkHost.EStatus.Joined) ? 1 : ((NetworkHost.Status == NetworkHost.EStatus.Hosting) ? 0 : -1);
        if (state == -1 && NetworkHost.ServerClientId <= 0) {
            if (callback != null) {
                callback(true, null);
            }
            yield break;
        }
        float interval = (float)((state == 1) ? 240 : 60);
        if (!force && GameUtils.TotalSeconds < NetworkHost.LastRequestTime + (double)interval) {
            if (callback != null) {
                callback(true, null);
            }
            yield break;
        }
        NetworkHost.LastRequestTime = GameUtils.TotalSeconds;
        string overrideIp = (GameUtils.IniConfig != null) ? GameUtils.IniConfig.GetString("Network", "OverrideIp", "") : string.Empty;
        string tagLine = (GameUtils.IniConfig != null) ? GameUtils.IniConfig.GetString("Network", "TagLine", "") : string.Empty;
        // "-1" in either setting means unset.
        if (overrideIp.Equals("-1")) {
            overrideIp = "";
        }
        if (tagLine.Equals("-1")) {
            tagLine = "";
        }
        QueryParameter[] parameters = new QueryParameter[]
        {
            new QueryParameter
            {
                Name = "id",
                Number = NetworkHost.ServerClientId,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "oid",
                Number = NetworkHost.OwnerId,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "s",
                Number = state,
                Format = QueryValueFormat.Kind01
            },
            new QueryParameter
            {
                Name = "p",
                Number = NetworkHost.ActivePort,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "n",
                Text = NetworkHost.SessionName,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "g",
                Number = NetworkHost.LocalStats.Flags,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "mp",
                Number = NetworkHost.MaxPingLimit,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "sid",
                Number = NetworkHost.SessionId,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "kc",
                Text = NetworkHost.ClientKey,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "emc",
                Number = (int)NetworkHost.ClientCode,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "elo",
                Number = NetworkHost.LocalStats.Elo,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "nbg",
                Number = NetworkHost.LocalStats.NbGame,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "gur",
                Number = NetworkHost.LocalStats.Grade,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "ip",
                Text = overrideIp,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "tl",
                Text = tagLine,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "sc",
                Text = NetworkHost.ScoreText,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "oe",
                Number = NetworkHost.OpponentEnergy,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "oi",
                Text = NetworkSession.GetPeerAddress(),
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "od",
                Number = NetworkHost.OpponentDifficulty,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "nd",
                Number = NetworkHost.NbNewPlayerGames,
                Format = QueryValueFormat.Kind00
            }
        };
        // Built-in parameters come first, then any extra ones; everything after the very first is
        // joined with '&'.
        string url = NetworkHost.ServerListUrl;
        for (int pass = 0; pass < 2; pass++) {
            if (pass == 0 || extraParams != null) {
                QueryParameter[] list = (pass == 0) ? parameters : extraParams;
                for (int i = 0; i < list.Length; i++) {
                    url = NetworkHost.AppendQueryParam(url, list[i], i + pass == 0);
                }
            }
        }
        UnityWebRequest request = UnityWebRequest.Get(url);
        yield return WebHelper.Send(request);
        string response = request.downloadHandler.text;
        if (WebHelper.HasError(request) || string.IsNullOrEmpty(response)) {
            if (callback != null) {
                callback(false, null);
            }
            yield break;
        }
        // The reply must contain a line starting "MG-on"; its first token is the client id in hex.
        if (response.Contains("\nMG-on")) {
            int position = 0;
            string token = GameUtils.ReadToken(response, ref position, true, false);
            uint clientId;
            if (GameUtils.TryParseHexUInt(token, out clientId, false)) {
                NetworkHost.ServerClientId = (int)clientId;
            }
            // When hosting, it rereads from the start, so the client id becomes PublicId, followed
            // by each stat in HostStatKeys order.
            if (state == 0) {
                int waitIndex = 0;
                position = 0;
                // waitIndex follows k through the first seven keys and then stops at the -2 entry,
                // so only AvrWait, MinWait and MaxWait are wait times. A 0 there becomes 15, 10 or
                // 20 minutes and is stored as seconds in text form, e.g. 900 as "0:15:00".
                for (int k = 0; k < NetworkHost.HostStatKeys.Length; k++) {
                    token = GameUtils.ReadToken(response, ref position, true, false);
                    uint value;
                    GameUtils.TryParseHexUInt(token, out value, false);
                    if (NetworkHost.HostStatWaitIndex[waitIndex] >= 0) {
                        if (value == 0U) {
                            switch (NetworkHost.HostStatWaitIndex[k]) {
                            case 0:
                                value = 15U;
                                break;
                            case 1:
                                value = 10U;
                                break;
                            case 2:
                                value = 20U;
                                break;
                            }
                            value *= 60U;
                        }
                        GameUtils.IniConfig.SetValue("NW_Intern", NetworkHost.WaitStatKeys[NetworkHost.HostStatWaitIndex[k]], NetworkHost.FormatDuration((int)value));
                    }
                    else {
                        GameUtils.IniConfig.SetValue("NW_Intern", NetworkHost.HostStatKeys[k], value);
                    }
                    if (NetworkHost.HostStatWaitIndex[waitIndex] >= -1) {
                        waitIndex++;
                    }
                }
            }
            // With an open session, the next line carries the session id and the opponent's
            // reputation; a missing reputation is stored as -1000.
            if (NetworkHost.SessionId != 0) {
                position = GameUtils.NextLineStart(response, position);
                token = GameUtils.ReadToken(response, ref position, true, false);
                NetworkHost.ParseSessionId(token, true);
                token = GameUtils.ReadToken(response, ref position, true, false);
                GameUtils.IniConfig.SetValue("NW_Intern", "OppReputation", (token.Length > 0) ? ((double)GameUtils.ParseIntFast(token, 0)) : -1000.0);
            }
        }
        // Negative ids are treated as none; the callback reports success only for a positive id.
        if (NetworkHost.ServerClientId <= 0) {
            NetworkHost.ServerClientId = 0;
        }
        if (callback != null) {
            callback(NetworkHost.ServerClientId > 0, null);
        }
    }

    private static void SetLastRequest(UnityWebRequest request) {
        NetworkHost.LastRequest = request;
    }

    /// <summary>
    /// Replaces any list download already running.
    /// </summary>
    public static void StartServerList(ScriptContext display, bool validOnly, NetworkHost.PortCallback callback) {
        NetworkHost.StopServerList();
        NetworkHost.ServerListCoroutine = GameUtils.StartRoutine(NetworkHost.ServerListRoutine(display, validOnly, callback));
    }

    /// <summary>
    /// Downloads the server list into PeerEntries. Each line describes one host with hex fields in
    /// a fixed order, up to a line starting "* " or 300 entries. The "* " line then carries 16
    /// totals, stored under NW_Intern. A failed request or a missing marker sets PeerCount to -1.
    /// The callback gets the number of entries that are not self entries.
    /// </summary>
    public static IEnumerator ServerListRoutine(ScriptContext display, bool validOnly, NetworkHost.PortCallback callback) {
        NetworkHost.SelfEntryCount = 0;
        NetworkHost.PeerCount = (NetworkHost.ValidHostCount = 0);
        NetworkHost.ShowValidOnly = validOnly;
        NetworkHost.ValidHostDisplay = display;
        if (NetworkHost.ValidHostDisplay != null) {
            NetworkHost.ValidHostDisplay.SetNumber(0.0, -1);
        }
        QueryParameter[] parameters = new QueryParameter[]
        {
            new QueryParameter
            {
                Name = "ip",
                Text = GameUtils.IniConfig.GetString("Network", "OverrideIp", ""),
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "p",
                Number = NetworkHost.ActivePort,
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "kc",
                Text = NetworkHost.ClientKey,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "emc",
                Number = (int)NetworkHost.ClientCode,
                Format = QueryValueFormat.Kind00
            }
        };
        yield return WebHelper.Get(NetworkHost.QueryUrl, new WebHelper.RequestCallback(NetworkHost.SetLastRequest), parameters, false);
        string text = GameUtils.GetDownloadText(NetworkHost.LastRequest);
        if (WebHelper.HasError(NetworkHost.LastRequest) || text == null || !text.Contains("\nMG-on")) {
            NetworkHost.PeerCount = -1;
        }
        else {
            NetworkHost.ValidHostCount = 0;
            int next = 0;
            int position = 0;
            while (next >= 0) {
                position = next;
                next = GameUtils.NextLineStart(text, position);
                if (string.Compare(text, position, "* ", 0, 2) == 0 || NetworkHost.PeerCount >= NetworkHost.PeerEntries.Length) {
                    break;
                }
                NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[NetworkHost.PeerCount];
                NetworkHost.PeerCount++;
                entry.Endpoint = GameUtils.ReadToken(text, ref position, true, false);
                // The port is hex in the list but appended as decimal: the token "10E1" gives port
                // 4321.
                GameUtils.TryParseHexUShort(GameUtils.ReadToken(text, ref position, true, false), out entry.Port, false);
                entry.Name = GameUtils.ReadToken(text, ref position, true, false);
                GameUtils.TryParseHexUInt(GameUtils.ReadToken(text, ref position, true, false), out entry.Stats.Flags.Bits, false);
                GameUtils.TryParseHexShort(GameUtils.ReadToken(text, ref position, true, false), out entry.MaxPing, false);
                GameUtils.TryParseHexUShort(GameUtils.ReadToken(text, ref position, true, false), out entry.Stats.Elo, false);
                GameUtils.TryParseHexUShort(GameUtils.ReadToken(text, ref position, true, false), out entry.Stats.NbGame, false);
                entry.TagLine = GameUtils.ReadToken(text, ref position, true, false);
                // Backslashes become slashes, and bullets are colored yellow with rich text.
                entry.Score = GameUtils.ReadToken(text, ref position, true, false).Replace('\\', '/').Replace("•", "<color=yellow>•</color>");
                GameUtils.TryParseHexUShort(GameUtils.ReadToken(text, ref position, true, false), out entry.OpponentElo, false);
                GameUtils.TryParseHexSByte(GameUtils.ReadToken(text, ref position, true, false), out entry.Stats.Grade, false);
                GameUtils.TryParseHexSByte(GameUtils.ReadToken(text, ref position, true, false), out entry.Stats.Reputation, false);
                entry.LastSeen = 0U;
                GameUtils.TryParseHexUInt(GameUtils.ReadToken(text, ref position, true, false), out entry.LastSeen, false);
                entry.SlotIndex = -1;
                // Starts hidden and excluded. With no row yet, UpdatePeerFlags keeps the entry
                // excluded, so ValidHostCount stays 0 until hosts answer probes.
                entry.IsHidden = (entry.IsExcluded = true);
                if (entry.IsSelf()) {
                    NetworkHost.SelfEntryCount++;
                }
                else {
                    // Any address without exactly three dots is wrapped in brackets before the
                    // port is added: "2001:db8::5" becomes "[2001:db8::5]:4321".
                    if (GameUtils.CountChar(entry.Endpoint, '.', 0, -1) != 3) {
                        entry.Endpoint = "[" + entry.Endpoint + "]";
                    }
                    entry.Endpoint = entry.Endpoint + ":" + entry.Port.ToString();
                    NetworkHost.UpdatePeerFlags(entry);
                }
            }
            string[] keys = new string[]
            {
            "NbRunningGame",
            "MaxRunningGame",
            "LatestRequest",
            "TotalRequest",
            "NbNewPlayerGame",
            "ClubLevel",
            "JuniorLevel",
            "ProLevel",
            "MasterLevel",
            "PointDiffDiv",
            "WinningExpDiv",
            "ConvergSpeed",
            "ReturnDifficulty",
            "MaxRunningGameMonth",
            "CounterBalance",
            "NbConnectedPlayers"
            };
            // Skips the "*" token.
            GameUtils.ReadToken(text, ref position, true, false);
            for (int i = 0; i < keys.Length; i++) {
                uint value;
                GameUtils.TryParseHexUInt(GameUtils.ReadToken(text, ref position, true, false), out value, false);
                GameUtils.IniConfig.SetValue("NW_Intern", keys[i], value);
            }
            if (NetworkHost.ValidHostDisplay != null) {
                NetworkHost.ValidHostDisplay.SetNumber((double)(NetworkHost.ShowValidOnly ? NetworkHost.ValidHostCount : NetworkHost.PeerCount), -1);
            }
            if (callback != null) {
                callback(NetworkHost.PeerCount - NetworkHost.SelfEntryCount);
            }
        }
        NetworkHost.ServerListCoroutine = null;
    }

    /// <summary>
    /// Clamps PeerCount to the entry count and stops a running download; the assertion allows -1
    /// for a failed list.
    /// </summary>
    public static void StopServerList() {
        CAssert.Check(NetworkHost.PeerCount == -1 || (uint)NetworkHost.PeerCount < NetworkHost.PeerEntries.Length, "");
        NetworkHost.PeerCount = Mathf.Min(NetworkHost.PeerCount, NetworkHost.PeerEntries.Length);
        if (NetworkHost.ServerListCoroutine != null) {
            GameUtils.StopRoutine(NetworkHost.ServerListCoroutine);
            NetworkHost.ServerListCoroutine = null;
        }
    }

    public static void StartHostJoin(ScriptContext display, int index, bool validOnly) {
        if (NetworkHost.HostJoinCoroutine != null) {
            GameUtils.StopRoutine(NetworkHost.HostJoinCoroutine);
            NetworkHost.HostJoinCoroutine = null;
        }
        NetworkHost.HostJoinCoroutine = GameUtils.StartRoutine(NetworkHost.HostJoinRoutine(display, index, validOnly));
    }

    /// <summary>
    /// Probes hosts from the list once the download has finished and 0.03 s have passed since the
    /// last scan. An index of -1 probes every entry: flags are reset, rows cleared and the port
    /// bound. An index of 0 or more probes only the entry GetHostIndex maps it to. Each round takes
    /// a new Epoch with ActiveEpoch -1, so replies must match PeerEntries, and a retry routine
    /// follows.
    /// </summary>
    public static IEnumerator HostJoinRoutine(ScriptContext display, int index, bool validOnly) {
        while (NetworkHost.ServerListCoroutine != null || GameUtils.TotalSeconds < NetworkHost.LastScanTime + 0.03) {
            yield return null;
        }
        int last;
        if (index < 0) {
            NetworkHost.ShowValidOnly = validOnly;
            NetworkHost.ValidHostDisplay = display;
            if (NetworkHost.PeerCount <= 0) {
                yield break;
            }
            for (int i = 0; i < NetworkHost.PeerCount; i++) {
                NetworkHost.PeerEntries[i].SlotIndex = -1;
                NetworkHost.UpdatePeerFlags(NetworkHost.PeerEntries[i]);
            }
            if (NetworkHost.ValidHostDisplay != null) {
                NetworkHost.ValidHostDisplay.SetNumber((double)(NetworkHost.ShowValidOnly ? NetworkHost.ValidHostCount : NetworkHost.PeerCount), -1);
            }
            NetworkHost.HostSlotCount = 0;
            NetworkHost.LastScanTime = GameUtils.TotalSeconds;
            index = 0;
            last = NetworkHost.PeerCount - 1;
            NetworkHost.BindHostPort();
        }
        else {
            index = (last = NetworkHost.GetHostIndex(index, validOnly));
        }
        NetworkHost.UseIPv6 = true;
        NetworkHost.Epoch += 1;
        NetworkHost.ActiveEpoch = -1;
        int first = index;
        while (index <= last) {
            NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[index];
            if (!NetworkHost.ShowValidOnly || !NetworkHost.PeerEntries[index].IsHidden) {
                // Null endpoints, self entries and already connected addresses get a placeholder
                // row instead of a probe.
                if (entry.Endpoint != null && !entry.IsSelf() && !NetworkBase.HasAddress(entry.Endpoint)) {
                    NetworkHost.ConnectToHost(entry.Endpoint, -1, index, false, null, null);
                }
                else {
                    NetworkHost.AddHostSlot(index);
                }
            }
            index++;
        }
        GameUtils.StartRoutine(NetworkHost.RetryHostsRoutine(first, last));
    }

    /// <summary>
    /// Up to three rounds, one second apart, re-probe entries that still have no row. A new scan,
    /// which changes Epoch elsewhere, ends the routine.
    /// </summary>
    public static IEnumerator RetryHostsRoutine(int start, int end) {
        int epoch = NetworkHost.Epoch;
        for (int attempt = 0; attempt < 3; attempt++) {
            yield return NetworkHost.OneSecondWait;
            if (NetworkHost.Epoch != epoch) {
                yield break;
            }
            bool pending = false;
            for (int pass = 0; pass < 2; pass++) {
                for (int i = start; i <= end; i++) {
                    NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[i];
                    if (!NetworkHost.ShowValidOnly || !NetworkHost.PeerEntries[i].IsHidden) {
                        if (NetworkHost.PeerEntries[i].SlotIndex < 0) {
                            if (pass == 1) {
                                NetworkHost.ConnectToHost(entry.Endpoint, -1, i, false, null, null);
                            }
                            else {
                                pending = true;
                            }
                        }
                    }
                }
                if (!pending) {
                    break;
                }
                // Advances the shared Epoch, and this routine's copy with it, so late replies to
                // the earlier round no longer set pings.
                if (pass == 0) {
                    epoch = NetworkHost.Epoch = (byte)(NetworkHost.Epoch + 1);
                }
            }
        }
    }

    /// <summary>
    /// Maps a displayed row to a PeerEntries index. With validOnly, rows first count non-excluded
    /// answered rows in ping order, then non-excluded entries without a row. Otherwise rows are the
    /// answered hosts, then the unanswered entries, then the last selfCount rows, where
    /// placeholders sort. Example: 5 rows with 1 self entry and 3 unanswered entries map rows 0-3
    /// to slots 0-3, rows 4-6 to the unanswered entries and row 7 to slot 4. Rows out of range give
    /// 0.
    /// </summary>
    public static int GetHostIndex(int index, bool validOnly) {
        if (validOnly) {
            for (int i = 0; i < NetworkHost.HostSlotCount; i++) {
                CAssert.Check(NetworkHost.HostSlots[i].PeerIndex != -1, "");
                int peerIndex = NetworkHost.HostSlots[i].PeerIndex;
                CAssert.Check(NetworkHost.PeerEntries[peerIndex].SlotIndex != -1, "");
                if (!NetworkHost.PeerEntries[peerIndex].IsExcluded) {
                    if (index == 0) {
                        return peerIndex;
                    }
                    index--;
                }
            }
            for (int i = 0; i < NetworkHost.PeerCount; i++) {
                if (NetworkHost.PeerEntries[i].SlotIndex == -1 && !NetworkHost.PeerEntries[i].IsExcluded) {
                    if (index == 0) {
                        return i;
                    }
                    index--;
                }
            }
            CAssert.Check(false, "");
            return 0;
        }
        int selfCount = Mathf.Min(NetworkHost.SelfEntryCount, NetworkHost.HostSlotCount);
        CAssert.Check(selfCount <= NetworkHost.HostSlotCount, "");
        if (index < NetworkHost.HostSlotCount - selfCount) {
            CAssert.Check(NetworkHost.HostSlots[index].PeerIndex != -1, "");
            index = NetworkHost.HostSlots[index].PeerIndex;
            return index;
        }
        index -= NetworkHost.HostSlotCount - selfCount;
        for (int j = 0; j < NetworkHost.PeerCount; j++) {
            if (NetworkHost.PeerEntries[j].SlotIndex == -1) {
                if (index == 0) {
                    return j;
                }
                index--;
            }
        }
        if (index < selfCount) {
            int offset = NetworkHost.HostSlotCount - selfCount;
            CAssert.Check(NetworkHost.HostSlots[index + offset].PeerIndex != -1, "");
            index = NetworkHost.HostSlots[index + offset].PeerIndex;
            return index;
        }
        return 0;
    }

    /// <summary>
    /// MapPort does nothing when ActivePort is already mapped.
    /// </summary>
    public static void BindHostPort() {
        NetworkSession.Start(NetworkHost.DefaultPort, out NetworkHost.ActivePort);
        NetworkHost.MapPort(NetworkHost.ActivePort);
    }

    /// <summary>
    /// Sends one probe: a Default-kind packet with the current Epoch, answered by the host's
    /// HandleUnconnected. A direct call starts a new Epoch and sets ActiveEpoch to it, so replies
    /// need no PeerEntry; it also remembers where to show names and the count. A list probe stamps
    /// the entry's RequestTime instead, so peerIndex must be valid there.
    /// </summary>
    public static void ConnectToHost(string address, int port = -1, int peerIndex = -1, bool direct = true, ScriptContext countDisplay = null, IniFile.CEntry entry = null) {
        if (direct) {
            NetworkHost.Epoch += 1;
            NetworkHost.ActiveEpoch = NetworkHost.Epoch;
            NetworkHost.HostCountDisplay = countDisplay;
            NetworkHost.HostEntry = entry;
        }
        else {
            NetworkHost.PeerEntries[peerIndex].RequestTime = GameUtils.TimeMillis();
        }
        // Without a PeerEntry the browse list restarts. UseIPv6 is chosen from the address form:
        // an explicit port, exactly one ':' (host:port), or "]:".
        if (peerIndex < 0) {
            NetworkHost.HostSlotCount = 0;
            if (GameUtils.CharAt(address, 0) == ':') {
                // ":4321" becomes "0:4321".
                address = "0" + address;
            }
            NetworkHost.UseIPv6 = (port >= 0 || GameUtils.CountChar(address, ':', 0, -1) == 1 || address.Contains("]:"));
            NetworkHost.BindHostPort();
        }
        WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkBase.SendOption.Default);
        NetworkHost.OutgoingMessage.PutByte(NetworkHost.Epoch);
        NetworkHost.OutgoingMessage.SendToAddress(address, true);
    }

    /// <summary>
    /// Row for an entry that is not probed. Its Ping of 99999 sorts it behind answered hosts, and
    /// its flags are left as they are.
    /// </summary>
    public static void AddHostSlot(int peerIndex) {
        if (NetworkHost.HostSlotCount < NetworkHost.HostSlots.Length) {
            NetworkHost.HostSlot slot = NetworkHost.HostSlots[NetworkHost.HostSlotCount];
            slot.Reset();
            slot.Ping = 99999;
            slot.PeerIndex = peerIndex;
            NetworkHost.PeerEntries[peerIndex].SlotIndex = NetworkHost.HostSlotCount;
            NetworkHost.HostSlotCount++;
            NetworkHost.SortHostSlots(NetworkHost.HostSlotCount - 1, peerIndex, true);
        }
    }

    /// <summary>
    /// Moves one row up or down, one swap at a time, until its Ping is in order with both
    /// neighbors, updating each moved entry's SlotIndex. Example: with pings 20, 80, 30, 40 and the
    /// 80 row moving, two swaps give 20, 30, 40, 80.
    /// </summary>
    public static void SortHostSlots(int slotIndex, int peerIndex, bool skipUpdate = false) {
        if (!skipUpdate) {
            NetworkHost.UpdatePeerFlags(NetworkHost.PeerEntries[peerIndex]);
        }
        while (slotIndex >= 0 && slotIndex < NetworkHost.HostSlotCount) {
            int other;
            if (slotIndex < NetworkHost.HostSlotCount - 1 && NetworkHost.HostSlots[slotIndex].Ping > NetworkHost.HostSlots[slotIndex + 1].Ping) {
                other = slotIndex + 1;
            }
            else {
                if (slotIndex <= 0 || NetworkHost.HostSlots[slotIndex].Ping >= NetworkHost.HostSlots[slotIndex - 1].Ping) {
                    break;
                }
                other = slotIndex - 1;
            }
            GameUtils.Swap<NetworkHost.HostSlot>(ref NetworkHost.HostSlots[slotIndex], ref NetworkHost.HostSlots[other]);
            if (NetworkHost.HostSlots[slotIndex].PeerIndex != -1) {
                NetworkHost.PeerEntries[NetworkHost.HostSlots[slotIndex].PeerIndex].SlotIndex = slotIndex;
            }
            if (NetworkHost.HostSlots[other].PeerIndex != -1) {
                NetworkHost.PeerEntries[NetworkHost.HostSlots[other].PeerIndex].SlotIndex = other;
            }
            slotIndex = other;
        }
    }

    /// <summary>
    /// Recomputes IsExcluded and IsHidden, then adjusts ValidHostCount by the change: a newly
    /// excluded entry subtracts 1 and a newly valid one adds 1. An entry is excluded when it has no
    /// row, is full, or has a ping above its MaxPing. It is also hidden for another game build, or
    /// for Kind 2 in a trial. A placeholder's ping of 99999 exceeds any short MaxPing, so
    /// placeholders are excluded.
    /// </summary>
    public static void UpdatePeerFlags(NetworkHost.PeerEntry entry) {
        bool wasExcluded = entry.IsExcluded;
        entry.IsHidden = (entry.IsExcluded = false);
        if (entry.SlotIndex != -1) {
            NetworkHost.HostSlot slot = NetworkHost.HostSlots[entry.SlotIndex];
            if (slot.Info.IsFull) {
                entry.IsExcluded = true;
            }
            if ((int)slot.Ping > (int)entry.MaxPing) {
                entry.IsExcluded = true;
            }
            if (slot.Info.GameBuild != GameSystem.m_GameBuild) {
                entry.IsHidden = (entry.IsExcluded = true);
            }
        }
        else {
            entry.IsExcluded = true;
        }
        if (GameSystem.m_Trial && entry.Stats.GetStat(NetworkHost.HostStats.HostStat.Kind) == 2) {
            entry.IsHidden = (entry.IsExcluded = true);
        }
        NetworkHost.ValidHostCount += GameUtils.ToInt(wasExcluded) - GameUtils.ToInt(entry.IsExcluded);
        if (NetworkHost.ShowValidOnly && NetworkHost.ValidHostDisplay != null) {
            NetworkHost.ValidHostDisplay.SetNumber((double)NetworkHost.ValidHostCount, -1);
        }
    }

    /// <summary>
    /// Copies the chosen row's host into an ini section, with -1 marking missing values. Self
    /// entries get SvMaxPing -1. Unanswered hosts get SvPing and SvMod -1, and an empty tag line is
    /// stored as "-1".
    /// </summary>
    public static void SaveHostInfo(int index, string sectionName, bool validOnly) {
        if (index == -1) {
            return;
        }
        index = NetworkHost.GetHostIndex(index, validOnly);
        NetworkHost.PeerEntry entry = NetworkHost.PeerEntries[index];
        IniFile.CSection csection = GameUtils.IniConfig.GetOrigSection(sectionName, false, false);
        if (entry.IsSelf()) {
            csection.SetValue("SvMaxPing", -1.0, GameUtils.IniConfig);
            csection.SetValue("SvScore", entry.Score, GameUtils.IniConfig);
            csection.SetValue("SvOpponentElo", (double)entry.OpponentElo, GameUtils.IniConfig);
        }
        else {
            if (entry.SlotIndex != -1) {
                NetworkHost.HostSlot slot = NetworkHost.HostSlots[entry.SlotIndex];
                NetworkHost.HostInfo info = slot.Info;
                csection.SetValue("SvGameBuild", (double)info.GameBuild, GameUtils.IniConfig);
                csection.SetValue("SvFull", info.IsFull, GameUtils.IniConfig);
                csection.SetValue("SvMod", info.ModName, GameUtils.IniConfig);
                csection.SetValue("SvPing", (double)Mathf.Max((int)slot.Ping, 0), GameUtils.IniConfig);
            }
            else {
                csection.SetValue("SvGameBuild", (double)GameSystem.m_GameBuild, GameUtils.IniConfig);
                csection.SetValue("SvFull", 0.0, GameUtils.IniConfig);
                csection.SetValue("SvMod", -1.0, GameUtils.IniConfig);
                csection.SetValue("SvPing", -1.0, GameUtils.IniConfig);
            }
            csection.SetValue("SvName", entry.Name, GameUtils.IniConfig);
            csection.SetValue("SvMaxPing", (double)entry.MaxPing, GameUtils.IniConfig);
        }
        csection.SetValue("SvTagLine", (entry.TagLine.Length > 0) ? entry.TagLine : "-1", GameUtils.IniConfig);
    }

    public static void ShowHostInfo(MenuItem.ActionEntry action) {
        int slotIndex = action.Parameters.GetInt(0);
        string sectionName = action.Parameters.GetString(1);
        // The unsigned cast also rejects negative indices.
        if ((uint)slotIndex >= NetworkHost.HostSlotCount || !NetworkHost.HostSlots[slotIndex].Info.IsValid()) {
            GameUtils.IniConfig.SetValue(sectionName, "GameBuild", -1.0);
            return;
        }
        NetworkHost.HostInfo info = NetworkHost.HostSlots[slotIndex].Info;
        GameUtils.IniConfig.SetValue(sectionName, "SessionName", NetworkHost.HostSlots[slotIndex].SessionName);
        GameUtils.IniConfig.SetValue(sectionName, "GameBuild", info.GameBuild);
        GameUtils.IniConfig.SetValue(sectionName, "Full", info.IsFull);
    }

    /// <summary>
    /// Ignored when the list is empty; otherwise replaces a running attempt.
    /// </summary>
    public static void StartHostConnect(int index, NetworkHost.ConnectCallback callback = null, object state = null) {
        if (NetworkHost.HostSlotCount > 0) {
            if (NetworkHost.HostConnectCoroutine != null) {
                GameUtils.StopRoutine(NetworkHost.HostConnectCoroutine);
            }
            NetworkHost.HostConnectCoroutine = GameUtils.StartRoutine(NetworkHost.HostConnectRoutine(index, callback, state));
        }
    }

    /// <summary>
    /// Stops hosting and tries to connect to the chosen row, clamped to the list. After one frame
    /// it resets the ping statistics. It then polls every frame until the connection fails (status
    /// Idle, callback false) or becomes Joined (callback true). A null connection means an attempt
    /// is already running, and the callback is not called.
    /// </summary>
    public static IEnumerator HostConnectRoutine(int index, NetworkHost.ConnectCallback callback, object state) {
        NetworkHost.IsHosting = false;
        index = Mathf.Clamp(index, 0, NetworkHost.HostSlotCount - 1);
        string address = NetworkHost.HostSlots[index].Address;
        GameUtils.IniConfig.SetValue("NW_Intern", "Other", "...");
        NetworkHost.Status = NetworkHost.EStatus.Connecting;
        yield return null;
        NetworkHost.ResetPeerState();
        // A closed session stopped the socket: it runs again on this game's port.
        NetworkHost.BindHostPort();
        object connection = NetworkSession.Connect(address);
        if (connection != null) {
            Debug.LogFormat("\tTrying to connect to host '{0}'\n", new object[] {
            NetworkHost.HostSlots[index].SessionName
        });
            int outcome;
            for (; ; ) {
                outcome = -1;
                switch (NetworkSession.GetConnectionStatus(connection)) {
                case NetworkBase.ConnectionStatus.Disconnected:
                    Debug.LogFormat("Error: connection to host '{0}' failed\n", new object[] {
                    NetworkHost.HostSlots[index].SessionName
                });
                    NetworkHost.Status = NetworkHost.EStatus.Idle;
                    outcome = 0;
                    break;
                case NetworkBase.ConnectionStatus.Connected:
                    // Joined once the session has taken the peer in (its connect event comes with the next poll):
                    // until then there is no peer to send to and a message to the host is lost.
                    if (NetworkSession.ServerPeer != connection) {
                        break;
                    }
                    NetworkHost.Status = NetworkHost.EStatus.Joined;
                    outcome = 1;
                    break;
                }
                if (outcome >= 0) {
                    break;
                }
                yield return null;
            }
            if (callback != null) {
                callback(outcome > 0, connection, state);
            }
        }
        else {
            Debug.LogWarningFormat("\tAlreadying trying to connect to host '{0}'\n", new object[] {
            NetworkHost.HostSlots[index].SessionName
        });
        }
        NetworkHost.HostConnectCoroutine = null;
    }

    /// <summary>
    /// Empties the ping history, since -1 ends RecordPingSample's count, and asks for a new loss
    /// baseline.
    /// </summary>
    public static void ResetPeerState() {
        NetworkHost.IsPingUpdating = false;
        NetworkHost.EstimatedPing = 0;
        NetworkHost.AveragePing = 0;
        NetworkHost.LastPing = 0;
        ArrayExtensions.Fill<int>(NetworkHost.PingSamples, -1, -1);
        NetworkHost.ByteBaseline = -1L;
    }

    /// <summary>
    /// Closes the chat log and the router mapping before the socket. The order matters: Status is
    /// already Idle when the forced registration starts, so it reports state -1. IsHosting is
    /// cleared only afterwards, because SendHostRegistration returns early when it is false.
    /// </summary>
    public static void CloseSession() {
        NetworkHost.CloseChatLog();
        NetworkHost.ReleasePortMapping(null);
        NetworkSession.CloseSession();
        NetworkBase.ConnectionCount = 0;
        NetworkHost.Status = NetworkHost.EStatus.Idle;
        if (NetworkHost.IsHosting) {
            NetworkHost.SendHostRegistration(true, null, null);
            NetworkHost.IsHosting = false;
        }
    }

    /// <summary>
    /// Ignored when the session is closed or already Disconnected. A host whose status was up to
    /// Joined goes back to Hosting and lists itself again. A synced host, or a client, becomes
    /// Disconnected.
    /// </summary>
    public static void HandleConnectionLost() {
        Debug.LogFormat("ConnectionLost: Hosting = {0} ; Current Status = {1} ; NbPeer = {2}", new object[] {
        NetworkHost.IsHosting,
        NetworkHost.Status,
        NetworkBase.ConnectionCount
    });
        if (NetworkHost.Status <= NetworkHost.EStatus.Idle || NetworkHost.Status == NetworkHost.EStatus.Disconnected) {
            return;
        }
        NetworkHost.ChatLines[0] = string.Empty;
        if (NetworkHost.Status <= NetworkHost.EStatus.Joined && NetworkHost.IsHosting) {
            NetworkHost.Status = NetworkHost.EStatus.Hosting;
            NetworkHost.OpponentDifficulty = 0;
            NetworkHost.SendHostRegistration(true, null, null);
        }
        else {
            NetworkHost.Status = NetworkHost.EStatus.Disconnected;
        }
        NetworkHost.CloseChatLog();
    }

    /// <summary>
    /// Active updates are limited to one per 240 s since LastRequestTime unless forced. A closing
    /// update is sent whenever a session is open.
    /// </summary>
    public static void RequestSessionUpdate(bool active = true, bool force = false) {
        if (NetworkHost.SessionId == 0 || (active && !force && GameUtils.TotalSeconds < NetworkHost.LastRequestTime + 240.0)) {
            return;
        }
        GameUtils.StartRoutine(NetworkHost.SessionUpdateRoutine(active, force));
    }

    /// <summary>
    /// A closing request is counted in WebHelper.PendingRequests while it is in flight. An active
    /// update keeps a parsed 0 as -1, while a closing one may set the id to 0. The id is saved
    /// unless this is a forced close.
    /// </summary>
    private static IEnumerator SessionUpdateRoutine(bool active = true, bool force = false) {
        NetworkHost.LastRequestTime = GameUtils.TotalSeconds;
        CAssert.Check(NetworkHost.SessionUrl != null, "");
        string url = string.Format("{0}?sid={1:X}&kc={2}&emc={3:X}&cs={4:D}", new object[] {
        NetworkHost.SessionUrl,
        NetworkHost.SessionId,
        NetworkHost.ClientKey,
        NetworkHost.ClientCode,
        !active
    });
        UnityWebRequest request = UnityWebRequest.Get(url);
        if (!active) {
            WebHelper.PendingRequests++;
        }
        yield return WebHelper.Send(request);
        if (!active) {
            WebHelper.PendingRequests--;
        }
        string text = request.downloadHandler.text;
        if (WebHelper.HasError(request) || string.IsNullOrEmpty(text)) {
            yield break;
        }
        if (text.IndexOf("\nMG-on") >= 0) {
            int position = 0;
            NetworkHost.ParseSessionId(GameUtils.ReadToken(text, ref position, true, false), active);
            if (GameUtils.IniConfig != null && (active || !force)) {
                GameUtils.IniConfig.SetValue("NW_Intern", "SessionId", NetworkHost.SessionId);
            }
        }
    }

    /// <summary>
    /// Also publishes how long hosting has lasted, e.g. 125 s as "0:02:05".
    /// </summary>
    public static NetworkHost.EStatus GetStatus() {
        if (NetworkHost.IsHosting) {
            GameUtils.IniConfig.SetValue("NW_Intern", "WaitedTime", NetworkHost.FormatDuration((int)(GameUtils.TotalSeconds - NetworkHost.HostingStartTime)));
        }
        return NetworkHost.Status;
    }

    public static void StartReputationUpdate(ScriptContext result, int reputation, int games = -1, bool lost = false) {
        GameUtils.StartRoutine(NetworkHost.ReputationUpdateRoutine(result, reputation, games, lost));
    }

    /// <summary>
    /// Packs the reputation into two bits with games / 30, capped at 63, above them, then XORs with
    /// 199. Example: reputation 1 and 95 games give 1 + (3 &lt;&lt; 2) = 13, and 13 ^ 199 = 202. A
    /// games value of -1 counts as 0. On success the session id is parsed from the reply.
    /// </summary>
    public static IEnumerator ReputationUpdateRoutine(ScriptContext result, int reputation, int games, bool lost) {
        NetworkHost.LastRequestTime = GameUtils.TotalSeconds;
        ushort code = (ushort)((reputation & 3) + (Mathf.Min(games / 30, 63) << 2) ^ 199);
        string url = string.Format("{0}?sid={1:X}&kc={2}&emc={3:X}&cs={4:D}&p={5:X}&o={6:X}&l={7:D}", new object[] {
        NetworkHost.SessionUrl,
        NetworkHost.SessionId,
        NetworkHost.ClientKey,
        NetworkHost.ClientCode,
        false,
        code,
        NetworkHost.OpponentDifficulty ^ 324508639,
        lost
    });
        yield return WebHelper.Get(url, new WebHelper.RequestCallback(NetworkHost.SetLastRequest), null, false);
        string text = GameUtils.GetDownloadText(NetworkHost.LastRequest);
        if (WebHelper.HasError(NetworkHost.LastRequest) || string.IsNullOrEmpty(text) || !text.Contains("\nMG-on")) {
            result.SetBool(false, -1);
        }
        else {
            result.SetBool(true, -1);
            NetworkHost.ParseSessionId(text, true);
        }
    }

    /// <summary>
    /// ParseIntFast is called with 0 as its default.
    /// </summary>
    public static void ParseSessionId(string text, bool keepNonZero = true) {
        NetworkHost.SessionId = GameUtils.ParseIntFast(text, 0);
        if (NetworkHost.SessionId == 0 && keepNonZero) {
            NetworkHost.SessionId = -1;
        }
    }

    /// <summary>
    /// Shows a preset chat line and, when it is local, sends its number. Preset -1 toggles local
    /// blocking and sends the new state as sub-command 3. It then shows preset 40 or 41 without
    /// sending a preset. Text keys are one above the number: preset 5 reads "PresetChat06". Without
    /// localized text nothing is shown and false is returned.
    /// </summary>
    public static bool SendPresetChat(int preset, bool received = false) {
        bool toggledBlock = false;
        if (preset == -1) {
            NetworkHost.BlockChat(!NetworkHost.IsChatBlocked);
            WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Command, -1);
            NetworkHost.OutgoingMessage.PutByte(3);
            NetworkHost.OutgoingMessage.PutBool(NetworkHost.IsChatBlocked);
            NetworkHost.OutgoingMessage.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, null, false);
            preset = 40 + GameUtils.ToInt(NetworkHost.IsChatBlocked);
            toggledBlock = true;
        }
        string text = MenuManager.GetLocalizedText("PresetChat" + (preset + 1).ToString("D2"), false, false);
        if (text != null) {
            NetworkHost.AddChatLine(text, GameUtils.ToInt(received), true, false, true);
            if (!received && !toggledBlock) {
                WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Command, -1);
                NetworkHost.OutgoingMessage.PutByte(1);
                NetworkHost.OutgoingMessage.PutByte((byte)preset);
                NetworkHost.OutgoingMessage.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, null, false);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adds a line to the chat history; a null text takes the typed line and clears it afterwards.
    /// origin 0 marks the local player's line, flagged in ChatLineIsSystem. Above 0 is a received
    /// line that plays a sound, and below 0 a line with no time stamp and no "&gt; ". Unless
    /// skipped, the line goes to the chat-log URL, and with LogChat also to a daily text file. With
    /// send, sub-command 0 goes to the peer; without it, the peer's typing text is cleared.
    /// </summary>
    public static void AddChatLine(string text = null, int origin = 0, bool withTime = true, bool send = true, bool skipUpload = false) {
        bool fromInput = text == null;
        if (NetworkHost.ChatLineCount <= 0) {
            return;
        }
        NetworkHost.HasPendingChat = true;
        if (fromInput) {
            text = NetworkHost.ChatLines[0];
        }
        NetworkHost.ChatLineCount = Mathf.Min(NetworkHost.ChatLineCount, 15);
        Array.Copy(NetworkHost.ChatLines, 1, NetworkHost.ChatLines, 2, NetworkHost.ChatLineCount - 1);
        Array.Copy(NetworkHost.ChatLineTimes, 1, NetworkHost.ChatLineTimes, 2, NetworkHost.ChatLineCount - 1);
        Array.Copy(NetworkHost.ChatLineIsSystem, 1, NetworkHost.ChatLineIsSystem, 2, NetworkHost.ChatLineCount - 1);
        NetworkHost.ChatLineTimes[1] = ((origin >= 0) ? GameUtils.GameTime : 0.0);
        // Publishes the times of the three newest lines.
        for (int i = 0; i < 3; i++) {
            string field = "Chat0" + (i + 1) + "t";
            GameUtils.IniConfig.SetValue("NW_Intern", MenuManager.PassThroughKey(field), NetworkHost.ChatLineTimes[i + 1]);
        }
        DateTime now = DateTime.Now;
        NetworkHost.ChatLines[1] = string.Empty;
        if (withTime) {
            NetworkHost.ChatLines[1] += string.Format("[{0:D2}:{1:D2}:{2:D2}] ", now.Hour, now.Minute, now.Second);
        }
        NetworkHost.ChatLineIsSystem[1] = false;
        if (origin == 0) {
            NetworkHost.ChatLineIsSystem[1] = true;
        }
        else if (origin > 0) {
            GameSystem.PlaySound(SoundId.Level00, false, 0, 0, 0, 1f, -1, null);
        }
        if (origin >= 0) {
            NetworkHost.ChatLines[1] += "> ";
        }
        string peerAddress = NetworkSession.GetPeerAddress();
        if (NetworkHost.ChatLogUrl != null && !skipUpload) {
            QueryParameter[] parameters = new QueryParameter[]
            {
            new QueryParameter
            {
                Name = "c",
                Text = GameSystem.m_UserCode,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "t",
                Number = (int)(GameUtils.GameTime / 1000.0),
                Format = QueryValueFormat.Kind00
            },
            new QueryParameter
            {
                Name = "l",
                Text = text,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "o",
                Text = peerAddress,
                Format = QueryValueFormat.Kind02
            },
            new QueryParameter
            {
                Name = "r",
                Number = origin,
                Format = QueryValueFormat.Kind01
            }
            };
            WebHelper.Get(NetworkHost.ChatLogUrl, null, parameters, false);
        }
        if (origin >= 0 && GameUtils.IniConfig.GetBool("Network", "LogChat", true)) {
            string line = string.Empty;
            // The file is opened for appending, or created, once per session, and each opening
            // writes a header with the session name.
            if (NetworkHost.ChatLogFile == null) {
                line = string.Format("{0:D}-{1:D2}-{2:D2}.txt", now.Year, now.Month, now.Day);
                string fileName = GameSystem.GetProfilePath(line, "ChatLog");
                NetworkHost.ChatLogFile = ModFile.OpenTextFile(fileName, FileAccess.Write);
                if (NetworkHost.ChatLogFile == null) {
                    NetworkHost.ChatLogFile = ModFile.CreateTextWriter(fileName, true);
                }
                else {
                    NetworkHost.ChatLogFile.Seek(0L, SeekOrigin.End);
                }
                if (NetworkHost.ChatLogFile != null) {
                    line = string.Format("=======================================\r\n=== {0} ===\r\n", NetworkHost.SessionName);
                    NetworkHost.ChatLogFile.WriteStringValue(line);
                }
                else {
                    Debug.LogFormat("Warning: couldn't create/open Chat Log '{0}'!\n", new object[] {
                    fileName
                });
                }
            }
            if (NetworkHost.ChatLogFile != null) {
                // ">>>>" marks local lines and "<<" received ones.
                line = string.Format("[{0:D2}:{1:D2}:{2:D2}] {3} ", new object[] {
                now.Hour,
                now.Minute,
                now.Second,
                (origin != 0) ? "<<" : ">>>>"
            });
                NetworkHost.ChatLogFile.WriteStringValue(line + text + "\r\n");
            }
        }
        NetworkHost.ChatLines[1] += text;
        // FlushMessages picks this up for the keyboard row.
        NetworkHost.PendingMessage = NetworkHost.ChatLines[1];
        if (send) {
            WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Command, -1);
            NetworkHost.OutgoingMessage.PutByte(0);
            NetworkHost.OutgoingMessage.PutString(text);
            NetworkHost.OutgoingMessage.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, null, false);
        }
        else {
            NetworkHost.ChatLines[16] = string.Empty;
        }
        if (fromInput) {
            NetworkHost.ChatLines[0] = string.Empty;
        }
    }

    /// <summary>
    /// Reopens text editing on the chat item with the typed text, once SetChatTyping has found the
    /// item.
    /// </summary>
    public static void CommitChatInput() {
        if (NetworkHost.ChatItemReady) {
            NetworkHost.ChatTypingItem.Actions[0].Parameters.SetString(NetworkHost.ChatLines[0], -1, false);
            MenuManager.BeginTextEdit(NetworkHost.ChatTypingItem, NetworkHost.ChatTypingItem.Actions[0]);
            MenuManager.EditClosing = true;
        }
    }

    /// <summary>
    /// Called repeatedly while the chat field is open. On entering typing it finds and checks the
    /// HudChat item on first use; on leaving it resets editing. While typing, the edit text becomes
    /// the input line. A finished edit, or a trailing newline, sends a non-empty line and restarts
    /// editing.
    /// </summary>
    public static void SetChatTyping(bool typing) {
        if (typing ^ NetworkHost.IsChatTyping) {
            if (typing) {
                if (NetworkHost.ChatTypingItem == null) {
                    CMenu cmenu = MenuManager.FindMenu("HudChat");
                    if (cmenu != null) {
                        NetworkHost.ChatTypingItem = cmenu.FindItem("ChatTyping", false, false);
                        if (NetworkHost.ChatTypingItem == null) {
                            Debug.LogWarningFormat("Warning: Can't find item 'ChatTyping' in menu 'HudChat'\n", new object[0]);
                        }
                        else if (NetworkHost.ChatTypingItem.ActionCount == 0 || NetworkHost.ChatTypingItem.Actions[0].Kind != MenuItem.ActionKind.EditCfg) {
                            Debug.LogWarningFormat("Warning: 1st action of Item 'ChatTyping' in Menu 'HudChat' isn't EditCfg\n", new object[0]);
                        }
                        else {
                            NetworkHost.ChatItemReady = true;
                        }
                    }
                    else {
                        Debug.LogWarningFormat("Warning: Can't find menu 'HudChat'\n", new object[0]);
                    }
                    NetworkHost.ChatLines[0] = string.Empty;
                }
                NetworkHost.CommitChatInput();
            }
            else {
                MenuManager.ResetEditState();
            }
            NetworkHost.IsChatTyping = typing;
        }
        if (!typing) {
            return;
        }
        NetworkHost.ChatLines[0] = MenuManager.EditText;
        if (MenuManager.EditFinished || GameUtils.CharAt(NetworkHost.ChatLines[0], NetworkHost.ChatLines[0].Length - 1) == '\n') {
            if (NetworkHost.ChatLines[0].Length > 0) {
                NetworkHost.AddChatLine(null, 0, true, true, false);
            }
            NetworkHost.ChatLines[0] = string.Empty;
            MenuManager.ResetEditState();
            NetworkHost.CommitChatInput();
        }
        if (NetworkSession.Manager != null) {
            // The typed text goes to the peer as sub-command 2 only when its length has changed.
            if (NetworkHost.LastChatLength != NetworkHost.ChatLines[0].Length) {
                WriterExtensions.Start(NetworkHost.OutgoingMessage, NetworkHost.MessageType.Command, -1);
                NetworkHost.OutgoingMessage.PutByte(2);
                NetworkHost.OutgoingMessage.PutString(NetworkHost.ChatLines[0]);
                NetworkHost.OutgoingMessage.Send(LiteNetLib.DeliveryMethod.ReliableOrdered, null, false);
            }
            NetworkHost.ChatInput.SetString(NetworkHost.ChatLines[0]);
        }
        NetworkHost.LastChatLength = NetworkHost.ChatLines[0].Length;
    }

    private static void CloseChatLog() {
        if (NetworkHost.ChatLogFile != null) {
            NetworkHost.ChatLogFile.WriteStringValue("\r\n");
            ModFile.Close(ref NetworkHost.ChatLogFile);
        }
    }

    public static void BlockChat(bool blocked) {
        NetworkHost.IsChatBlocked = blocked;
        GameUtils.IniConfig.SetValue("NW_Intern", "ChatBlocked", NetworkHost.IsChatBlocked);
    }

    public static void BlockOtherChat(bool blocked) {
        NetworkHost.IsOtherChatBlocked = blocked;
        GameUtils.IniConfig.SetValue("NW_Intern", "OtherBlockedChat", NetworkHost.IsOtherChatBlocked);
    }

    /// <summary>
    /// The first peer resets the ping statistics. Each peer takes the first free slot; a fourth
    /// peer is only logged, not counted.
    /// </summary>
    public override void OnPeerAdded(string address, object connection) {
        if (NetworkBase.ConnectionCount == 0) {
            NetworkHost.ResetPeerState();
        }
        for (int i = 0; i < NetworkHost.PeerSlots.Length; i++) {
            NetworkHost.PeerSlot slot = NetworkHost.PeerSlots[i];
            if (!slot.IsConnected()) {
                slot.Address = address;
                slot.Connection = connection;
                NetworkBase.ConnectionCount++;
                return;
            }
        }
        Debug.LogError("Bugged: Peer's list is already Full ?!?\n");
    }

    /// <summary>
    /// Matched by the connection object, not by the address.
    /// </summary>
    public override void OnPeerRemoved(string address, object connection) {
        for (int i = 0; i < NetworkHost.PeerSlots.Length; i++) {
            NetworkHost.PeerSlot slot = NetworkHost.PeerSlots[i];
            if (slot.Connection == connection) {
                slot.Address = null;
                slot.Connection = null;
                NetworkBase.ConnectionCount--;
                if (NetworkBase.ConnectionCount < 0) {
                    Debug.LogErrorFormat("Bugged: m_NbPeer < 0 !!\n", new object[0]);
                }
                return;
            }
        }
        Debug.LogErrorFormat("Bugged: unknown Peer just disconnected ?!? ({0})\n", new object[] {
        address
    });
    }

    /// <summary>
    /// The payload must be a NetworkHost.NetworkMessage, as SendDelayUpdate passes. A copy carrying
    /// the delivery time and the connection is queued for FlushMessages.
    /// </summary>
    public override void OnDelivered(object connection, object payload) {
        NetworkHost.NetworkMessage sent = payload as NetworkHost.NetworkMessage;
        NetworkHost.MessageType type = sent.Type;
        lock (NetworkHost.DeliveredQueue) {
            NetworkHost.NetworkMessage delivered = new NetworkHost.NetworkMessage(sent) {
                ReceivedTime = GameUtils.TimeMillis(),
                Payload = connection
            };
            NetworkHost.DeliveredQueue.Add(delivered);
        }
    }
}
