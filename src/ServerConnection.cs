/*
 * Exchanges commands and events with a game server over TCP. Each packet carries a 32-bit id with
 * flag bits, a total byte size, a word count and a list of length-prefixed, null-terminated ASCII
 * words. Login or TryFetch opens the socket and starts a background thread running
 * commandReceiver. That thread reads every packet, puts replies into one shared list and
 * server-initiated packets into another, and acknowledges the latter. Command methods write
 * through sendPacket under sendLock, then poll the reply list by sequence id for up to five
 * seconds. Queued events and log lines reach subscribers only when the owner calls DispatchEvents,
 * so handlers run on that caller's thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using System.IO;

public sealed class ServerConnection
{
	/// <summary>
	/// Handler fields stay null until subscribed and are changed only by the Subscribe and
	/// Unsubscribe methods; DispatchEvents checks each for null before invoking it.
	/// </summary>
	private ProfileHandler playerKilled;
	private DataHandler dataReceived;
	private NoticeHandler noticeReceived;
	private RowHandler rowReceived;
	private ScoreHandler scoreChanged;
	private ScoreHandler rankChanged;
	private ChannelHandler channelMessage;
	private PositionHandler levelLoaded;
	private NameHandler nameReceived;
	private CountHandler countChanged;
	private CodeHandler codeReceived;
	private ListHandler listReceived;
	private ValuesHandler valuesReceived;
	/// <summary>
	/// Log subscribers; whether this is non-null also decides if printdlog keeps messages at all.
	/// </summary>
	private LogHandler onlog;

	/// <summary>
	/// Null while disconnected; set by connectSocket and cleared by Disconnect.
	/// </summary>
	private Socket localSocket;
	/// <summary>
	/// Next request sequence number, reset to 0 on each connect; only its low 30 bits are compared
	/// when matching replies.
	/// </summary>
	private uint idPool;
	/// <summary>
	/// Background reader started by Login or TryFetch.
	/// </summary>
	private Thread thread;
	private string remoteEndPoint;
	private string rconPassword;
	private bool events;

	/// <summary>
	/// Replies waiting to be claimed by receive; the receiver thread adds to it and callers remove
	/// from it, both while holding a lock on the list.
	/// </summary>
	private List<Packet> responses_recv = new List<Packet>();
	/// <summary>
	/// Server-initiated packets waiting for DispatchEvents.
	/// </summary>
	private List<Packet> events_recvd = new List<Packet>();
	/// <summary>
	/// Timestamped log lines waiting for DispatchEvents.
	/// </summary>
	private List<KeyValuePair<DateTime, string>> log = new List<KeyValuePair<DateTime, string>>();
	/// <summary>
	/// Keeps socket writes and socket shutdown from interleaving between caller threads and the
	/// receiver thread.
	/// </summary>
	private object sendLock = new object();

	public ServerConnection()
	{
	}

	/// <summary>
	/// Adds the handler without a lock. A new combined delegate is built from the value last read
	/// and installed only if the field still holds that value. If another thread changed it in
	/// between, CompareExchange returns the newer value and the loop retries on it, so concurrent
	/// subscriptions are not lost. Every Subscribe and Unsubscribe method here follows this same
	/// loop for its own field.
	/// </summary>
	public void SubscribePlayerKilled(ProfileHandler handler)
	{
		ProfileHandler current = this.playerKilled;
		ProfileHandler expected;
		do
		{
			expected = current;
			ProfileHandler updated = (ProfileHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ProfileHandler>(ref this.playerKilled, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	/// <summary>
	/// Delegate.Remove drops the last occurrence of the handler. Removing one that was never added
	/// leaves the field unchanged. Removing the only one sets the field to null, which dispatch
	/// treats as having no subscriber.
	/// </summary>
	public void UnsubscribePlayerKilled(ProfileHandler handler)
	{
		ProfileHandler current = this.playerKilled;
		ProfileHandler expected;
		do
		{
			expected = current;
			ProfileHandler updated = (ProfileHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ProfileHandler>(ref this.playerKilled, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeDataReceived(DataHandler handler)
	{
		DataHandler current = this.dataReceived;
		DataHandler expected;
		do
		{
			expected = current;
			DataHandler updated = (DataHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<DataHandler>(ref this.dataReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeDataReceived(DataHandler handler)
	{
		DataHandler current = this.dataReceived;
		DataHandler expected;
		do
		{
			expected = current;
			DataHandler updated = (DataHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<DataHandler>(ref this.dataReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeNoticeReceived(NoticeHandler handler)
	{
		NoticeHandler current = this.noticeReceived;
		NoticeHandler expected;
		do
		{
			expected = current;
			NoticeHandler updated = (NoticeHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<NoticeHandler>(ref this.noticeReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeNoticeReceived(NoticeHandler handler)
	{
		NoticeHandler current = this.noticeReceived;
		NoticeHandler expected;
		do
		{
			expected = current;
			NoticeHandler updated = (NoticeHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<NoticeHandler>(ref this.noticeReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeRowReceived(RowHandler handler)
	{
		RowHandler current = this.rowReceived;
		RowHandler expected;
		do
		{
			expected = current;
			RowHandler updated = (RowHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<RowHandler>(ref this.rowReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeRowReceived(RowHandler handler)
	{
		RowHandler current = this.rowReceived;
		RowHandler expected;
		do
		{
			expected = current;
			RowHandler updated = (RowHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<RowHandler>(ref this.rowReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeScoreChanged(ScoreHandler handler)
	{
		ScoreHandler current = this.scoreChanged;
		ScoreHandler expected;
		do
		{
			expected = current;
			ScoreHandler updated = (ScoreHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ScoreHandler>(ref this.scoreChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeScoreChanged(ScoreHandler handler)
	{
		ScoreHandler current = this.scoreChanged;
		ScoreHandler expected;
		do
		{
			expected = current;
			ScoreHandler updated = (ScoreHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ScoreHandler>(ref this.scoreChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeRankChanged(ScoreHandler handler)
	{
		ScoreHandler current = this.rankChanged;
		ScoreHandler expected;
		do
		{
			expected = current;
			ScoreHandler updated = (ScoreHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ScoreHandler>(ref this.rankChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeRankChanged(ScoreHandler handler)
	{
		ScoreHandler current = this.rankChanged;
		ScoreHandler expected;
		do
		{
			expected = current;
			ScoreHandler updated = (ScoreHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ScoreHandler>(ref this.rankChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeChannelMessage(ChannelHandler handler)
	{
		ChannelHandler current = this.channelMessage;
		ChannelHandler expected;
		do
		{
			expected = current;
			ChannelHandler updated = (ChannelHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ChannelHandler>(ref this.channelMessage, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeChannelMessage(ChannelHandler handler)
	{
		ChannelHandler current = this.channelMessage;
		ChannelHandler expected;
		do
		{
			expected = current;
			ChannelHandler updated = (ChannelHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ChannelHandler>(ref this.channelMessage, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeLevelLoaded(PositionHandler handler)
	{
		PositionHandler current = this.levelLoaded;
		PositionHandler expected;
		do
		{
			expected = current;
			PositionHandler updated = (PositionHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<PositionHandler>(ref this.levelLoaded, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeLevelLoaded(PositionHandler handler)
	{
		PositionHandler current = this.levelLoaded;
		PositionHandler expected;
		do
		{
			expected = current;
			PositionHandler updated = (PositionHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<PositionHandler>(ref this.levelLoaded, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeNameReceived(NameHandler handler)
	{
		NameHandler current = this.nameReceived;
		NameHandler expected;
		do
		{
			expected = current;
			NameHandler updated = (NameHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<NameHandler>(ref this.nameReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeNameReceived(NameHandler handler)
	{
		NameHandler current = this.nameReceived;
		NameHandler expected;
		do
		{
			expected = current;
			NameHandler updated = (NameHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<NameHandler>(ref this.nameReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeCountChanged(CountHandler handler)
	{
		CountHandler current = this.countChanged;
		CountHandler expected;
		do
		{
			expected = current;
			CountHandler updated = (CountHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<CountHandler>(ref this.countChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeCountChanged(CountHandler handler)
	{
		CountHandler current = this.countChanged;
		CountHandler expected;
		do
		{
			expected = current;
			CountHandler updated = (CountHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<CountHandler>(ref this.countChanged, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeCodeReceived(CodeHandler handler)
	{
		CodeHandler current = this.codeReceived;
		CodeHandler expected;
		do
		{
			expected = current;
			CodeHandler updated = (CodeHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<CodeHandler>(ref this.codeReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeCodeReceived(CodeHandler handler)
	{
		CodeHandler current = this.codeReceived;
		CodeHandler expected;
		do
		{
			expected = current;
			CodeHandler updated = (CodeHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<CodeHandler>(ref this.codeReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeListReceived(ListHandler handler)
	{
		ListHandler current = this.listReceived;
		ListHandler expected;
		do
		{
			expected = current;
			ListHandler updated = (ListHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ListHandler>(ref this.listReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeListReceived(ListHandler handler)
	{
		ListHandler current = this.listReceived;
		ListHandler expected;
		do
		{
			expected = current;
			ListHandler updated = (ListHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ListHandler>(ref this.listReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void SubscribeValuesReceived(ValuesHandler handler)
	{
		ValuesHandler current = this.valuesReceived;
		ValuesHandler expected;
		do
		{
			expected = current;
			ValuesHandler updated = (ValuesHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<ValuesHandler>(ref this.valuesReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeValuesReceived(ValuesHandler handler)
	{
		ValuesHandler current = this.valuesReceived;
		ValuesHandler expected;
		do
		{
			expected = current;
			ValuesHandler updated = (ValuesHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<ValuesHandler>(ref this.valuesReceived, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	/// <summary>
	/// Subscribing here also turns on log capture, since printdlog queues messages only while this
	/// field is non-null; messages written before the first subscription are not kept.
	/// </summary>
	public void SubscribeLogWritten(LogHandler handler)
	{
		LogHandler current = this.onlog;
		LogHandler expected;
		do
		{
			expected = current;
			LogHandler updated = (LogHandler)Delegate.Combine(expected, handler);
			current = Interlocked.CompareExchange<LogHandler>(ref this.onlog, updated, expected);
		}
		while ((object)current != (object)expected);
	}
	public void UnsubscribeLogWritten(LogHandler handler)
	{
		LogHandler current = this.onlog;
		LogHandler expected;
		do
		{
			expected = current;
			LogHandler updated = (LogHandler)Delegate.Remove(expected, handler);
			current = Interlocked.CompareExchange<LogHandler>(ref this.onlog, updated, expected);
		}
		while ((object)current != (object)expected);
	}

	/// <summary>
	/// Runs Disconnect when the object is collected and discards any exception, since an exception
	/// escaping a finalizer would end the process.
	/// </summary>
	~ServerConnection()
	{
		try { Disconnect(); } catch(Exception) {}
	}
	
	private bool connectSocket(string address)
	{
		// Closes any previous connection first, so the object holds at most one socket and one
		// receiver thread.
		if (localSocket != null) Disconnect();
		if (address == string.Empty) return false;
		// Default port used when the address carries no port suffix.
		int port = 48888;
		// Splits at the first colon, so "host:1234" gives host "host" and port 1234; a non-numeric
		// suffix makes int.Parse throw out of this method.
		if (address.Contains(":"))
		{
			port = int.Parse(address.Substring(address.IndexOf(':') + 1));
			address = address.Substring(0, address.IndexOf(':'));
		}
		// A DNS failure throws from here, whereas a refused connection below returns false.
		IPAddress[] addresses = Dns.GetHostAddresses(address);
		localSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		try { localSocket.Connect(addresses, port); }
		catch(Exception) { localSocket = null; return false; }
		// Sequence ids restart at zero on each new connection, so the first request is sent with
		// id 0x80000000.
		idPool = 0;
		return true;
	}

	/// <summary>
	/// An empty password returns false without touching the network; a failed connection throws
	/// ClientException.
	/// </summary>
	public bool Login(string address, string password, bool ev)
	{
		if (password == string.Empty) return false;
		if (!connectSocket(address)) throw new ClientException("[WaRCon] Cannot connect to " + address);
		// Any failure after connecting disconnects and surfaces as ClientException; other
		// exception types are rewrapped with their message only.
		try
		{
			#region Login
			// Challenge step: a login.hashed with no argument must be answered with OK and the
			// salt as hex text in words[1]. Both exchanges call receiveCommand directly because
			// the receiver thread is not running yet; if it were, it would take these replies
			// first.
			sendNoWait(new string[] {"login.hashed"});
			Packet r = receiveCommand();
			if (!r.ok()) throw new ClientException("[WaRCon] Invalid initial response: " + (r.words.Length > 0? r.words[0] : "(empty response)"));
			// The hash is computed over the salt bytes followed by the password bytes, then sent
			// as uppercase hex.
			string encpwd = getPasswordHash(r.words[1], password);
			sendNoWait(new string[] {"login.hashed", encpwd});
			r = receiveCommand();
			if (!r.ok()) throw new ClientException("[WaRCon] Invalid password");
			#endregion
			
			#region Login finished, continue
			// Connection details are kept only after authentication has succeeded.
			remoteEndPoint = address;
			rconPassword = password;
			events = ev;
			uint evid = 0;
			if (ev)
			{
				// Sent before the receiver thread starts, but its reply is waited for only
				// afterwards, because receive polls the list that the thread fills.
				evid = sendNoWait(new string[] {"admin.eventsEnabled", "true"});
			}
			thread = new Thread(commandReceiver);
			thread.Start();
			if (ev) receive(evid);
			#endregion
		}
		catch(ClientException e) { Disconnect(); throw e; }
		catch(Exception e) { Disconnect(); throw new ClientException(e.Message); }
		
		return true;
	}
	/// <summary>
	/// Can be called repeatedly: the socket shutdown runs only while connected, and the thread step
	/// runs only while a thread is stored.
	/// </summary>
	public void Disconnect()
	{
		if (IsConnected())
		{
			// Holds sendLock so the socket is not shut down partway through a write in sendPacket.
			lock (sendLock)
			{
				localSocket.Disconnect(false);
				printdlog("[WaRCon]  Disconnected");
			}
		}
		if (thread != null)
		{
			thread.Abort();
			thread = null;
		}
		// With localSocket null, IsConnected is false, so later command calls return early.
		localSocket = null;
	}
	/// <summary>
	/// Socket.Connected reflects the state as of the last socket operation, so a dropped peer may
	/// show as connected until a send or receive fails.
	/// </summary>
	public bool IsConnected()
	{
		return localSocket != null && localSocket.Connected;
	}

	/// <summary>
	/// Splits on single spaces, so "a  b" becomes {"a", "", "b"} and no word can contain a space;
	/// SendAndReceive takes such words directly.
	/// </summary>
	public string[] SendCommand(string commandstr)
	{
		return this.SendAndReceive(commandstr.Split(' '));
	}
	/// <summary>
	/// Returns all reply words, including the leading status word. Returns null when not connected
	/// or when no matching reply arrives within five seconds.
	/// </summary>
	public string[] SendAndReceive(string[] words)
	{
		if (!this.IsConnected()) return null;		
		uint id = sendNoWait(words);
		Packet r = receive(id);
		if (r == null) return null;
		return r.words;
	}
	/// <summary>
	/// Sends every command before waiting for any reply, and replies may return in any order
	/// because receive matches each by its own id. A slot stays null when its reply is missing.
	/// After one timeout receive has already disconnected, so every later slot is null too.
	/// </summary>
	public string[][] SendBatch(string[][] commands)
	{
		string[][] response = new string[commands.Length][];
		if (!this.IsConnected()) return response;
		uint[] ids = new uint[commands.Length];
		for (int i = 0 ; i < commands.Length ; i++)
		{
			ids[i] = sendNoWait(commands[i]);
		}
		for (int i = 0 ; i < commands.Length ; i++)
		{
			Packet r = receive(ids[i]);
			if (r != null) response[i] = r.words;
		}
		return response;
    }
    /// <summary>
    /// Same send-all-then-collect scheme as SendBatch, but each slot is true only when that reply's
    /// first word is OK. When not connected, the result is an all-false array of the same length.
    /// </summary>
    public bool[] SendBatchFlags(string[][] commands)
    {
        bool[] response = new bool[commands.Length];
        if (!this.IsConnected()) return response;
        uint[] ids = new uint[commands.Length];
        for (int i = 0; i < commands.Length; i++)
        {
            ids[i] = sendNoWait(commands[i]);
        }
        for (int i = 0; i < commands.Length; i++)
        {
            response[i] = receiveBool(ids[i]);
        }
        return response;
    }
    /// <summary>
    /// Messages shorter than 125 characters go out in one packet, so lengths 120 to 124 are not
    /// split. Longer ones are cut into 120-character pieces, each sent and confirmed in turn; 300
    /// characters give pieces 0-119, 120-239 and 240-299. The &amp;= does not short-circuit, so
    /// every piece is sent even after a failure, and the result is true only if all were confirmed.
    /// </summary>
    public bool SendMessage(string message)
    {
        if (message == string.Empty) return false;
        int msgcount = 120;
        int msgpos;
        if (message.Length < 125)
            return this.receiveBool(this.sendNoWait(new string[] { "admin.say", message, "all" }));
        else
        {
            bool chatsuccess = true;
            for (msgpos = 0; msgpos < message.Length; msgpos += msgcount)
                chatsuccess &= this.receiveBool(this.sendNoWait(new string[] { "admin.say", message.Substring(msgpos, Math.Min(message.Length - msgpos, msgcount)), "all" }));
            return chatsuccess;
        }
	}
	/// <summary>
	/// Same chunking as SendMessage, with the team id as the fourth word of every piece.
	/// </summary>
	public bool SendTeamMessage(string message, string teamid)
	{
		if (message == string.Empty) return false;
		int msgcount = 120;
		int msgpos;
		if (message.Length < 125)
			return this.receiveBool(this.sendNoWait(new string[]{"admin.say", message, "team", teamid}));
		else
		{
			bool chatsuccess = true;
			for (msgpos = 0; msgpos < message.Length; msgpos+=msgcount)
				chatsuccess &= this.receiveBool(this.sendNoWait(new string[]{ "admin.say", message.Substring(msgpos, Math.Min(message.Length - msgpos, msgcount)),"team", teamid}));
			return chatsuccess;
		}
	}
	/// <summary>
	/// Same chunking, with the command word taken from StringLookup and the value repeated as the
	/// third word of every piece.
	/// </summary>
	public bool SendNumber(string message, int value)
	{
		if (message == string.Empty) return false;
		int msgcount = 120;
		int msgpos;
		if (message.Length < 125)
			return this.receiveBool(this.sendNoWait(new string[] { StringLookup.Get(-294990925), message, value.ToString(), "all" }));
		else
		{
			bool chatsuccess = true;
			for (msgpos = 0; msgpos < message.Length; msgpos += msgcount)
				chatsuccess &= this.receiveBool(this.sendNoWait(new string[] { StringLookup.Get(-294990925), message.Substring(msgpos, Math.Min(message.Length - msgpos, msgcount)), value.ToString(), "all" }));
			return chatsuccess;
		}
	}
	/// <summary>
	/// Same as SendNumber, with a team id appended to every piece.
	/// </summary>
	public bool SendNamedValue(string message, string teamid, int value)
	{
		if (message == string.Empty) return false;
		int msgcount = 120;
		int msgpos;
		if (message.Length < 125)
			return this.receiveBool(this.sendNoWait(new string[] { StringLookup.Get(-294990925), message, value.ToString(), "team", teamid }));
		else
		{
			bool chatsuccess = true;
			for (msgpos = 0; msgpos < message.Length; msgpos += msgcount)
				chatsuccess &= this.receiveBool(this.sendNoWait(new string[] { StringLookup.Get(-294990925), message.Substring(msgpos, Math.Min(message.Length - msgpos, msgcount)), value.ToString(), "team", teamid }));
			return chatsuccess;
		}
	}
	
	/// <summary>
	/// Single-word command whose name comes from StringLookup; true only when the reply starts with
	/// OK.
	/// </summary>
	public bool Refresh()
	{
		if (!this.IsConnected()) return false;		
		uint id = sendNoWait(new string[] { StringLookup.Get(-294990944) });
		return this.receiveBool(id);
	}
	
	public bool Reset()
	{
		if (!this.IsConnected()) return false;		
		uint id = sendNoWait(new string[] { StringLookup.Get(-294990881) });
		return this.receiveBool(id);
	}
	
	/// <summary>
	/// The index is sent as decimal text; the result follows the reply's OK status.
	/// </summary>
	public bool SelectSlot(int index)
	{
		if (!this.IsConnected()) return false;		
		uint id = sendNoWait(new string[] { StringLookup.Get(-294990854), index.ToString() });
		return this.receiveBool(id);
	}
	
	/// <summary>
	/// The mode is sent as decimal text; the result follows the reply's OK status.
	/// </summary>
	public bool SetMode(int mode)
	{
		if (!this.IsConnected()) return false;
		uint id = sendNoWait(new string[] { StringLookup.Get(-294988912), mode.ToString() });
		return this.receiveBool(id);
	}
	/// <summary>
	/// Null covers not connected, a timeout and a non-OK reply alike; otherwise ParseMapList
	/// decodes the reply words.
	/// </summary>
	public FileEntry[] GetMapList()
	{
		if (!this.IsConnected()) return null;
		uint id = sendNoWait(new string[] { "mapList.list" });
		Packet r = receive(id);
		if (r != null && r.ok())
			return ParseMapList(r.words);
        else return null;
    }
    /// <summary>
    /// Returns (-1, -1) unless an OK reply with at least two further words arrives; words[1]
    /// becomes the key and words[2] the value. A non-numeric word makes int.Parse throw to the
    /// caller.
    /// </summary>
    public KeyValuePair<int, int> GetMaxPlayers()
    {
        int currentLimit = -1;
        int maxLimit = -1;
        if (this.IsConnected())
        {
            uint id = sendNoWait(new string[] { "vars.maxPlayers" });
            Packet r = receive(id);
            if (r != null && r.ok() && r.words.Length > 2)
            {
                currentLimit = int.Parse(r.words[1]);
                maxLimit = int.Parse(r.words[2]);
            }
        }
        return new KeyValuePair<int,int>(currentLimit,maxLimit);
    }
    public bool MovePlayer(string name, int teamId, int squadId, bool forceKill)
    {
        if (!this.IsConnected()) return false;
        // bool.ToString gives "True" or "False", so it is lower-cased to send "true" or "false".
        uint id = sendNoWait(new string[] { "admin.movePlayer", name, teamId.ToString(), squadId.ToString(), forceKill.ToString().ToLower() });
        return this.receiveBool(id);
    }

    public bool SetName(string name)
    {
        if (!this.IsConnected()) return false;
        uint id = sendNoWait(new string[] { StringLookup.Get(-294991065), name });
        return this.receiveBool(id);
    }
    public bool SetTag(string source, string target)
    {
        if (!this.IsConnected()) return false;
        uint id = sendNoWait(new string[] { StringLookup.Get(-294991010), source, target });
        return this.receiveBool(id);
    }

    /// <summary>
    /// Has no connection check of its own: when disconnected, sendPacket returns 0 and receive
    /// returns null, so the result is an empty list. More than two words are required so that the
    /// field count and the first field name exist.
    /// </summary>
    public List<ResultRow> GetRecords()
    {
        uint id = sendNoWait(new string[] { "admin.listPlayers", "all" });
        Packet r = receive(id);
        if (r != null  && r.ok() && r.words.Length > 2)
            return ParseRecords( r.words,0);
        else return new List<ResultRow>();
    }

    /// <summary>
    /// Decodes a table laid out from words[start]: a leading word, the field count N, N field
    /// names, the row count, then each row's N values in turn.
    /// </summary>
    public List<ResultRow> ParseRecords(string[] words, int start)
    {
        List<ResultRow> r = new List<ResultRow>();
        int NumberOfWords = int.Parse(words[start + 1]);
        int NumberOfPlayers = int.Parse(words[start + 2 + NumberOfWords]);
        int PlayerNameOffset = -1;
        int GUIDOffset = -1;
        int teamIDOffset = -1;
        int squadIDOffset = -1;
        int kill = -1;
        int death = -1;
        int score = -1;
        int rank = -1;
        int ip = -1;
        // Records the column index of each known field name. Unknown names are ignored, and a
        // field absent from the header leaves the matching ResultRow member at its default.
        for ( int n = 0; n < NumberOfWords;n++)
        {
            string option = words[start + 2 + n];
            if (option == "player.name")
                PlayerNameOffset = n;
            if (option == "player.guid")
                GUIDOffset = n;
            if (option == "player.teamId")
                teamIDOffset = n;
            if (option == "player.squadId")
                squadIDOffset = n;
            if (option == "player.kills")
                kill = n;
            if (option == "player.deaths")
                death = n;
            if (option == "player.score")
                score = n;
            if (option == "player.rank")
                rank = n;
            if (option == "player.ip")
                ip = n;
        }
        for (int i = 0; i < NumberOfPlayers; i++)
        {
            ResultRow curr = new ResultRow();
            r.Add(curr);
            for (int n = 0; n < NumberOfWords; n++)
            {
                // Row i starts right after the row count, at start + 3 + N + i*N, written here as
                // start + (i + 1) * N + 3. With start 0 and words OK, 2, player.name,
                // player.teamId, 1, Bob, 1, row 0's name is at index 5 and its team at index 6.
                string val = words[start + (i + 1) * NumberOfWords + 3 + n];
                if (n == PlayerNameOffset)
                    curr.playerName=val;
                if (n == GUIDOffset)
                    curr.GUID=val;
                if (n == teamIDOffset)
                    curr.teamID=int.Parse(val);
                if (n == squadIDOffset)
                    curr.squadID=int.Parse(val);
                if (n == kill)
                    curr.kill=int.Parse(val);
                if (n == death)
                    curr.death=int.Parse(val);
                if (n == score)
                    curr.score=int.Parse(val);
                if (n == rank)
                    curr.rank=int.Parse(val);
                // Any numeric column whose text does not parse as int throws out of this method,
                // discarding the rows built so far.
                if (n == ip)
                    curr.ip = int.Parse(val);
            }
        }
        return r;
    }

	/// <summary>
	/// words[1] is the entry count and words[2] the number of words per entry. Only the first three
	/// words of each entry are read; the stride skips any others. With OK, 2, 3, mapA, modeA, 2,
	/// mapB, modeB, 1, the second entry starts at 1*3+3 = 6.
	/// </summary>
	public FileEntry[] ParseMapList(string[] words)
	{
		FileEntry[] md = new FileEntry[int.Parse(words[1])];
		int seps = int.Parse(words[2]);
		for (int i = 0 ; i < md.Length ; i++)
		{
			md[i] = new FileEntry();
			md[i].MapName = words[i * seps + 3];
			md[i].GameMode = words[i * seps + 4];
			md[i].Rounds = int.Parse(words[i * seps + 5]);
		}
		return md;
	}

	/// <summary>
	/// Reads reply fields by fixed position after the status word. The team score count decides how
	/// many score words follow, so every later field shifts with it; with two teams the scores sit
	/// at 9 and 10 and currentMapRounds at 11.
	/// </summary>
	public ServerInfo ReadServerInfo()
	{
		ServerInfo s = new ServerInfo();
		string[] words = SendCommand("serverInfo");
		if (words != null && words.Length > 1)
		{
			// A missing or unparsable field stops the filling there. Fields read so far are kept,
			// and the partly filled object is still returned, with only a log line to show it.
			try
			{
				int i = 1;
				s.serverName = words[i++];
				s.currentPlayers = int.Parse(words[i++]);
				s.maxPlayers = int.Parse(words[i++]);
                s.gameMode = words[i++];
				s.currentRound = words[i++];
				s.roundsPlayed = int.Parse(words[i++]);
				s.TotalRounds = int.Parse(words[i++]);
				int scoreCount = int.Parse(words[i++]);
				s.teamScores = new int[scoreCount];
				for (int j = 0 ; j < scoreCount ; j++)
				{
					// Scores are parsed as floats with the invariant culture, so "." is the
					// decimal separator whatever the locale, then truncated toward zero: "123.9"
					// becomes 123.
					s.teamScores[j] = (int)float.Parse(words[i++],CultureInfo.InvariantCulture.NumberFormat);
				}
				s.currentMapRounds = int.Parse(words[i++]);
                s.currentMap = words[i++];
                s.ranked = bool.Parse(words[i++]);
                s.punkBuster = bool.Parse(words[i++]);
                s.hasGamePassword = bool.Parse(words[i++]);
                s.serverUptime = int.Parse(words[i++]);
                s.roundTime = int.Parse(words[i++]);
                s.ip_port = words[i++];
                s.vers = words[i++];
                s.joinQueueEnabled = bool.Parse(words[i++]);
                s.region = words[i++];
                s.closestPingSite = words[i++];
                s.country = words[i++];
                s.owner = int.Parse(words[i++]);
                s.owner_id = words[i++];
			}
			catch(Exception) {  printdlog("[WaRcon]  modInfo"); }
		}
		return s;
	}

	/// <summary>
	/// Queues instead of invoking, so the receiver thread never runs subscriber code; subscribers
	/// see the lines only when DispatchEvents runs.
	/// </summary>
	private void printdlog(string message)
	{
		if (onlog != null)
		{
			lock (log)
			{
				log.Add(new KeyValuePair<DateTime,string>(DateTime.Now, message));
			}
		}
	}

	/// <summary>
	/// The only place where handlers run, on the calling thread, so the owner must call it
	/// regularly. Log lines are delivered first, then events in arrival order.
	/// </summary>
	public void DispatchEvents()
	{
		// Log handlers run while the log lock is held, so a slow log handler also holds up
		// printdlog on other threads.
		lock(log)
		{
			if (onlog != null)
				foreach(KeyValuePair<DateTime, string> m in log)
					onlog(m.Key, m.Value);
			log.Clear();
		}
		// Copies and clears the shared queue under the lock, then dispatches outside it, so the
		// receiver thread can keep adding events while handlers run.
		List<Packet> res = new List<Packet>();
		lock(events_recvd)
		{
			res.AddRange(events_recvd);
			events_recvd.Clear();
		}
		foreach(Packet r in res)
		{
			// Empty packets carry no name and are skipped.
			if (r.words.Length < 1) continue;
			// A parse error or handler exception for one event is logged, and the loop moves on to
			// the next event.
			try
			{
				string name = r.words[0];
				// The event name is compared with StringLookup values in order; a name that
				// matches none of them is dropped silently.
				if (name == StringLookup.Get(-294992845))
				{
					if (noticeReceived != null) noticeReceived(r.words[1]);
				}
				else if (name == StringLookup.Get(-294992852))
				{
					if (dataReceived != null) dataReceived(r.words[1], r.words[2]);
				}
				else if (name == StringLookup.Get(-294992832))
				{
					// This event's table starts at words[1], one word later than in a plain reply,
					// and only its first row is passed on.
					if (rowReceived != null) rowReceived(ParseRecords(r.words, 1)[0]);
				}
				else if (name == StringLookup.Get(-294992779))
				{
					if (countChanged != null) countChanged(r.words[1], int.Parse(r.words[2]));
				}
				else if (name == StringLookup.Get(-294992786))
				{
					if (playerKilled != null) playerKilled(r.words[1], r.words[2], r.words[3], bool.Parse(r.words[4]));
				}
				else if (name == StringLookup.Get(-294992510))
				{
					if (channelMessage != null) channelMessage(r.words[1], r.words[2]);
				}
				else if (name == StringLookup.Get(-294992458))
				{
					if (rankChanged != null) rankChanged(r.words[1], int.Parse(r.words[2]), int.Parse(r.words[3]));
				}
				else if (name == StringLookup.Get(-294992467))
				{
					if (scoreChanged != null) scoreChanged(r.words[1], int.Parse(r.words[2]), int.Parse(r.words[3]));
				}
				else if (name == StringLookup.Get(-294992437))
				{
					if (nameReceived != null) nameReceived(r.words[1]);
				}
				else if (name == StringLookup.Get(-294992410))
				{
					if (levelLoaded != null) levelLoaded(r.words[1], r.words[2], int.Parse(r.words[3]), int.Parse(r.words[4]));
				}
				else if (name == StringLookup.Get(-294992611))
				{
					if (codeReceived != null) codeReceived(int.Parse(r.words[1]));
				}
				else if (name == StringLookup.Get(-294992582))
				{
					// Here the table starts at words[0], with the event name in the place of the
					// status word.
					if (listReceived != null) listReceived(ParseRecords(r.words, 0));
				}
				else if (name == StringLookup.Get(-294992550))
				{
					if (valuesReceived != null)
					{
						// values takes words[2] through the second-to-last word, and last takes
						// the final word. With six words, values holds indices 2, 3 and 4 and last
						// is index 5.
						int[] values = new int[r.words.Length - 3];
						for (int k = 0; k < r.words.Length - 3; k++)
						{
							values[k] = (int)float.Parse(r.words[k + 2], CultureInfo.InvariantCulture.NumberFormat);
						}
						int last = (int)float.Parse(r.words[r.words.Length - 1], CultureInfo.InvariantCulture.NumberFormat);
						valuesReceived(values, last);
					}
				}
			}
			catch(Exception e) { printdlog("[WaRcon]  Unsupported event " + r.ToString() + "] " + e.Message); }
		}
	}

	/// <summary>
	/// False covers a timeout, a disconnect and any reply whose first word is not OK.
	/// </summary>
	private bool receiveBool(uint id)
	{
		Packet r = receive(id);
		return r != null && r.ok();
	}
	/// <summary>
	/// Polls the shared reply list every 20 ms for up to five seconds, blocking the caller
	/// meanwhile. Only the low 30 bits are compared, because requests carry bit 31 and replies bit
	/// 30: request 0x80000005 matches reply 0x40000005. The match is removed, so each reply is
	/// returned once.
	/// </summary>
	private Packet receive(uint id)
	{
		if (!IsConnected()) return null;
		DateTime start = DateTime.Now;
		while (  (DateTime.Now - start).TotalSeconds < 5 )
		{
			lock(responses_recv)
			{
				for (int i = responses_recv.Count - 1 ; i >= 0 ; i--)
				{
					Packet t = responses_recv[i];
					if ( (t.id & 0x3FFFFFFF) == (id & 0x3FFFFFFF) )
					{
						responses_recv.RemoveAt(i);
						return t;
					}
				}
			}
			Thread.Sleep(20);
		}
		// On timeout the whole connection is dropped, so every later call returns null, false or
		// defaults until a new connection is made.
		printdlog("[WaRCon]  Timeout receiving response packet: " + (id & 0x3FFFFFFF) + StringLookup.Get(-294986474));
		Disconnect();
		return null;
	}

	/// <summary>
	/// Converts the hex salt to bytes two characters at a time ("0A1B" gives 0x0A, 0x1B; a trailing
	/// odd character is ignored) and appends the password in the system default encoding. The
	/// result is the 16-byte MD5 digest written as 32 uppercase hex characters.
	/// </summary>
	private string getPasswordHash(string saltstr, string passstr)
	{
		MD5 hasher = new MD5CryptoServiceProvider();
		MemoryStream ms = new MemoryStream();

		for (int j = 0 ; j < saltstr.Length-1 ; j += 2)
		{
			ms.WriteByte(Convert.ToByte(saltstr.Substring(j,2),16));
		}
		byte[] bcar = Encoding.Default.GetBytes(passstr);
		ms.Write(bcar, 0, bcar.Length);
		
		byte[] hash = hasher.ComputeHash(ms.ToArray());
		string hsh = string.Empty;
		for (int i = 0 ; i < hash.Length ; i++)
		{
			hsh += hash[i].ToString("X2");
		}
		return hsh.ToUpper();
	}
	/// <summary>
	/// Little-endian, so 27 is written as 1B 00 00 00.
	/// </summary>
	private void packInt(MemoryStream ms, uint v)
	{
		ms.WriteByte((byte)(v & 0xFF));
		ms.WriteByte((byte)((v >> 8) & 0xFF));
		ms.WriteByte((byte)((v >> 16) & 0xFF));
		ms.WriteByte((byte)((v >> 24) & 0xFF));
	}
	/// <summary>
	/// Reverses packInt, reading four bytes low byte first.
	/// </summary>
	private uint unpackInt(MemoryStream ms)
	{
		return (uint)(ms.ReadByte() + ( ms.ReadByte() << 8 ) + ( ms.ReadByte() << 16 ) + ( ms.ReadByte() << 24 ));
	}
	/// <summary>
	/// Marks the packet as a request by setting bit 31 and consumes the next sequence number. The
	/// returned id is what receive later matches against.
	/// </summary>
	private uint sendNoWait(string[] words)
	{
		return sendPacket( (idPool++) | 0x80000000, words);
	}
	/// <summary>
	/// Turns an incoming id into a reply id by clearing bit 31 and setting bit 30, so event id 7 is
	/// acknowledged with 0x40000007.
	/// </summary>
	private uint sendResponse(uint id, string[] words)
	{
		id &= 0x7FFFFFFF;
		id |= 0x40000000;
		return sendPacket(id, words);
	}
	private uint sendPacket(uint id, string[] words)
	{
		// Returns 0 without sending when the socket is closed; a later receive then returns null
		// at once.
		if (!this.IsConnected()) return 0;
		// The whole packet is built and written under sendLock, so caller commands and the
		// receiver thread's acknowledgements never interleave on the wire.
		lock (sendLock)
		{
			// Content size..
			uint size = 12;
			// Size counts the 12-byte header plus, per word, a 4-byte length, the characters and a
			// null terminator: {"serverInfo"} gives 12 + 4 + 10 + 1 = 27.
			foreach (string word in words) size += (uint)(word.Length + 4 + 1);
			// Create buffer
			MemoryStream ms = new MemoryStream();
			packInt(ms, id);
			packInt(ms, size);
			packInt(ms, (uint)words.Length);
			// Compose content
			foreach (string word in words)
			{
				packInt(ms, (uint)word.Length);
				byte[] b = Encoding.ASCII.GetBytes(word);
				ms.Write(b,0,b.Length);
				ms.WriteByte(0);
			}
			// Finally.. SEND!!!
			try { localSocket.Send(ms.ToArray()); }
			catch (Exception e)
			{
				// A failed send is only logged and the id still returned, so the caller's receive
				// waits the full five seconds and then disconnects.
				printdlog("[WaRCon]  Packet send failed: " + e.Message);
				return id;
			}
			// The text line is built only when someone listens to the log.
			if (onlog != null)
			{
				string line = string.Empty;
				foreach (string word in words) line += word + ";";
				printdlog("[WaRCon]  SRV[" + (id & 0x3FFFFFFF) + "] " + line);
			}
		}
		return id;
	}
	/// <summary>
	/// Reads exactly one packet, blocking until it arrives. Returns null on a short read, socket
	/// error or inconsistent length, which the receiver loop treats as the end of the connection.
	/// </summary>
	private Packet receiveCommand()
	{
		byte[] tmpbuf = new byte[16];
		// Receive header
		SocketError sockErr;
		int rec = 0;
		do
		{
			// Receive may return fewer bytes than asked, so it loops until the 12 header bytes are
			// in; a return of 0 means the peer closed.
			int n = localSocket.Receive(tmpbuf, rec, 12 - rec, SocketFlags.None, out sockErr);
			if (n <= 0) break;
			rec += n;
		}
		while (rec < 12 && sockErr == SocketError.Success);
		if (sockErr != SocketError.Success) printdlog("[WaRCon]  Packet receiving error: " + sockErr.ToString());
		// Check
		if (rec < 12)
		{
			printdlog("[WaRCon]  Packet header receiving failed: " + rec + " bytes received");
			return null;
		}
		MemoryStream ms = new MemoryStream(tmpbuf, 0, rec);
		uint id = unpackInt(ms);
		uint size = unpackInt(ms);
		uint wordCount = unpackInt(ms);
		// Each word takes at least its length field and terminator
		if (size < 12 || wordCount > (size - 12) / 5)
		{
			printdlog("[WaRCon]  Packet header invalid: size " + size + ", " + wordCount + " words");
			return null;
		}
		// Receive body
		long recc = 12;
		MemoryStream body = new MemoryStream();
		byte[] chunk = new byte[4096];
		// Reads the remaining size - 12 bytes in pieces of at most 4096.
		while (recc < size && sockErr == SocketError.Success)
		{
			int n = localSocket.Receive(chunk, 0, (int)Math.Min(chunk.Length, size - recc), SocketFlags.None, out sockErr);
			if (n <= 0) break;
			body.Write(chunk, 0, n);
			recc += n;
		}
		// Check
		if (sockErr != SocketError.Success || recc < size)
		{
			printdlog("[WaRCon]  Packet body receiving failed: Received " + (size-12) + " bytes, " + sockErr.ToString());
			return null;
		}
		// Unpack and process
		ms = body;
		ms.Position = 0;
		Packet r = new Packet();
		r.id = id;
		// Bit 30 marks a reply. Any other packet, including a server-initiated event, is queued
		// and acknowledged by commandReceiver.
		r.isResponse = (id & 0x40000000) != 0;
		r.words = new string[wordCount];
		for (int i = 0 ; i < wordCount ; i++)
		{
			uint wordSize = unpackInt(ms);
			// Rejects a length that would run past the received body; the terminator byte after
			// each word is skipped without being checked.
			if (wordSize > ms.Length - ms.Position)
			{
				printdlog("[WaRCon]  Packet word size invalid: " + wordSize);
				return null;
			}
			byte[] buf = new byte[wordSize];
			ms.Read(buf,0,(int)wordSize);
			ms.ReadByte();
			r.words[i] = Encoding.ASCII.GetString(buf);
		}
		if (onlog != null)
		{
			string line = string.Empty;
			foreach (string word in r.words) line += word + ";";
			printdlog("[WaRCon]  CLI[" + (id & 0x3FFFFFFF) + "] " + line);
		}
		return r;
	}
	/// <summary>
	/// Runs on the background thread for the life of the connection. It is the only reader of the
	/// socket after login, so every reply reaches callers through responses_recv and every event
	/// through events_recvd.
	/// </summary>
	private void commandReceiver()
    {
		while (IsConnected())
		{
			Packet w;
			try { w = receiveCommand(); }
			catch(SocketException) { printdlog("[WaRCon]  Connection closed"); break; }
			if (w == null) break;
			if (w.isResponse)
			{
                lock (responses_recv) responses_recv.Add(w);
			}
			else
			{
                // Each event is queued first and then acknowledged with an OK reply carrying its
                // id.
                lock (events_recvd) events_recvd.Add(w);
                // ACK to receipt
                sendResponse(w.id, new string[] { "OK" });
            }
		}
		// After this shutdown IsConnected can report false, so pending and later receive calls
		// return null.
		lock (sendLock)
		{
			localSocket.Disconnect(false);
			printdlog("[WaRCon]  Disconnected");
		}
	}

	/// <summary>
	/// Opens a connection without logging in, reads the player table and the server info, then
	/// disconnects. Returns false when the connection cannot be opened or a later step throws.
	/// players stays null when the player-list reply is missing or not OK.
	/// </summary>
	public bool TryFetch(string address, out List<ResultRow> players, out ServerInfo info)
	{
		players = null;
		info = null;
		if (!connectSocket(address)) return false;
		try
		{
			remoteEndPoint = address;
			rconPassword = string.Empty;
			thread = new Thread(commandReceiver);
			thread.Start();
			// The command word comes from StringLookup, and the reply table is decoded from
			// words[0] as in GetRecords.
			Packet r = receive(sendNoWait(new string[] { StringLookup.Get(-294991977), "all" }));
			if (r != null && r.ok())
				players = ParseRecords(r.words, 0);
			info = ReadServerInfo();
			Disconnect();
		}
		catch (Exception)
		{
			printdlog(StringLookup.Get(-294991995));
			return false;
		}
		return true;
	}

    /// <summary>
    /// One player-table row as filled by ParseRecords; strings start empty and numbers at zero, so
    /// absent columns read as those defaults.
    /// </summary>
    public sealed class ResultRow
    {
        public string playerName = string.Empty;
        public string GUID = string.Empty;
        public int teamID;
        public int squadID;
        public int kill;
        public int death;
        public int score;
        public int rank;
        public int ip;
    }

    /// <summary>
    /// Filled by position in ReadServerInfo; after a parse failure only the fields before it are
    /// set.
    /// </summary>
    public sealed class ServerInfo
    {
        public string serverName;
        public int currentPlayers;
        public int maxPlayers;
        public string gameMode;
        public string currentRound;
        public int roundsPlayed;
        public int TotalRounds;
        public int[] teamScores;
        public int currentMapRounds;
        public string currentMap;
        public bool ranked;
        public bool punkBuster;
        public bool hasGamePassword;
        public int serverUptime;
        public int roundTime;
        public string ip_port;
        public string vers;
        public bool joinQueueEnabled;
        public string region;
        public string closestPingSite;
        public string country;
        public bool extraFlag;
        public int owner;
        public string owner_id;

        /// <summary>
        /// Appends the first two team scores as "a:b" only when at least two are present; the other
        /// separators come from StringLookup and ";".
        /// </summary>
        public override string ToString()
        {
            string output = this.serverName + StringLookup.Get(-294991121) +
                currentPlayers + StringLookup.Get(-294987623) + maxPlayers + StringLookup.Get(-294991121) +
                currentRound + ";" + gameMode + ";" + roundsPlayed + StringLookup.Get(-294987623) + TotalRounds;
            if (this.teamScores != null && this.teamScores.Length > 1)
            {
                output += ";" + this.teamScores[0] + ":" + this.teamScores[1];
            }
            return output;
        }
	}

	/// <summary>
	/// One map-list entry produced by ParseMapList.
	/// </summary>
	public sealed class FileEntry
	{
		public string MapName;
        public string GameMode;
        public int Rounds;
	}

	/// <summary>
	/// Thrown by Login for connection and authentication failures.
	/// </summary>
	public sealed class ClientException : Exception
	{
		public ClientException(string s) : base(s) { }
	}

	/// <summary>
	/// One decoded packet; id keeps every flag bit as received.
	/// </summary>
	private sealed class Packet
	{
		public bool isResponse;
		public uint id;
		public string[] words;

		/// <summary>
		/// An empty word list counts as not OK.
		/// </summary>
		public bool ok()
		{
			return words.Length > 0 && words[0] == "OK";
		}
		/// <summary>
		/// Joins the words with ";" for log messages.
		/// </summary>
		public override string ToString()
		{
			string r = string.Empty;
			foreach (string s in words) r += (r == string.Empty? s : ";" + s);
			return r;
		}
	}

	/// <summary>
	/// Callback signatures for the handler fields above; DispatchEvents passes them event words,
	/// parsing the numeric ones first.
	/// </summary>
	public delegate void NoticeHandler(string name);
	public delegate void ChannelHandler(string source, string text);
	public delegate void RowHandler(ResultRow row);
	public delegate void DataHandler(string name, string value);
	public delegate void VoidHandler();
	public delegate void NameHandler(string name);
	public delegate void ScoreHandler(string name, int first, int second);
	public delegate void ProfileHandler(string first, string second, string third, bool flag);
	public delegate void PositionHandler(string first, string second, int third, int fourth);
	public delegate void CountHandler(string name, int count);
	public delegate void CodeHandler(int code);
	public delegate void ListHandler(List<ResultRow> rows);
	public delegate void ValuesHandler(int[] values, int last);
	public delegate void LogHandler(DateTime t, string s);
}
