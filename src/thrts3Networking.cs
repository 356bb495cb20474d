/*
 * Wraps one TCP client, plus an optional listening server, into a single process-wide object that
 * exchanges per-frame game inputs. Callers queue outgoing inputs in _param and push them with
 * Send. Recv runs Packer.Update, rebuilds _receivedParam from the received byte arrays, executes
 * and strips the internal commands, then advances the shared frame counter. Start must succeed
 * before Send or Recv do anything; Stop and Reset drop the connection and every callback. Internal
 * commands carry a join handshake: a client that the host has accepted sends InitRequest, the host
 * answers with Init (delay and frame offset), and the client replies BeInitialized, which raises
 * OnAddClient. Optional log files record traffic and receive waits.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using libNetTrans.ConnectLayer;
using libNetTrans.PackingLayer;
using System.Net;
using System.Net.Sockets;

using thrts3NetworkDLL.Network;
using thrts3NetworkDLL.Telvovia;
using thrts3NetworkDLL.Debug;

using debugAction = System.Action<string>;
using System.Xml.Linq;

namespace thrts3NetworkDLL{
	public class Thrts3Networking{
		/// <summary>
		/// Host name the client connects to when this process also runs the listening server;
		/// GetLocalIPv4 also appends it.
		/// </summary>
		private const string LocalhostStr = "localhost";

		/// <summary>
		/// Every Delay assignment is divided by this; with 1 the value is stored unchanged, so
		/// setting Delay to 3 keeps 3.
		/// </summary>
		public const int UpdateInterval = 1;

		/// <summary>
		/// Created eagerly and the constructor is private, so Instance is the only object;
		/// CollectSpentTime.End reaches it through Instance.
		/// </summary>
		private static Thrts3Networking _instance = new Thrts3Networking();



		/// <summary>
		/// Non-null only after Start took the listening-server path (no host, non-zero port); Stop,
		/// StopIfHost and Reset drop it.
		/// </summary>
		private TransTcpServer _transServer = null;
		/// <summary>
		/// Null means not connected: most members then return false, null, 0 or an empty collection
		/// instead of touching the network.
		/// </summary>
		private Packer _netPacker = null;
		/// <summary>
		/// Becomes true once an Init command addressed to this uid has been handled;
		/// CreateBeInitializedCommand sends nothing until then.
		/// </summary>
		private bool _isInitialised = false;
		private bool _isReady = false;
		private string _errStr = string.Empty;

		/**
		 *  Log setting
		 * */
		public bool IsEnableBenchmark = false;
		public bool LogGamenetwork = false;
		public bool LogReceiveWait = false;

		/// <summary>
		/// Copy of LogGamenetwork taken in InitLogFile, so changing the public flag later has no
		/// effect until InitLogFile runs again.
		/// </summary>
		private bool _isLoggingGamenetwork = false;

		/// <summary>
		/// Copy of LogReceiveWait, latched the same way in InitLogFile.
		/// </summary>
		private bool _isLoggingReceiveWait = false;

		/// <summary>
		/// Frame number saved when a timeout is reported; OnResumeTimeoutEvent rewinds
		/// DefaultFrameNum to it.
		/// </summary>
		private int _timeOutFrame = -1;
		/// <summary>
		/// While true, Recv does not advance the payload frame, so no frames pass during a client
		/// timeout.
		/// </summary>
		private bool _isTimeoutWaiting = false;

		/// <summary>
		/// Used to print the gap between consecutive Recv calls in the game network log.
		/// </summary>
		private DateTime _lastUpdate = DateTime.Now;

		// Gameでゲームとしてネットワークを使うときのログ
		private DebugDumpStreamWriter _netLogDump;
		
		public int Port = 0;
		public string Hostname = string.Empty;

		/// <summary>
		/// Passed as Key to both server and client; when it comes from alternative host data it is
		/// XORed with Core.Instance.VersionKey first.
		/// </summary>
		public int ConnectKey = 0;
		public byte[] AuthKey = null;

		/// <summary>
		/// Frame delay, kept at least 1 by the Delay setter. CalcFrame derives _frame from it:
		/// DefaultFrameNum 100 with delay 3 gives _frame 97.
		/// </summary>
		private int _delay = 1;
		private int _frame;
		private int _skipCount;

		/// <summary>
		/// Pending outgoing inputs; cleared only after Packer.SendData reports success, so a failed
		/// send is retried with the next Send.
		/// </summary>
		private readonly InputParameter _param = new InputParameter();
		/// <summary>
		/// Rebuilt from scratch on every Recv, and emptied of internal commands before the caller
		/// reads it.
		/// </summary>
		private readonly InputParameter _receivedParam = new InputParameter();
		private readonly InputParameter _returnParam = new InputParameter();

		// 非ドキュメント!
		public readonly Dictionary<int, int> RealDelayWithUid = new Dictionary<int, int>();
		/// <summary>
		/// Last computation time reported by each uid through NoticeCompTime commands.
		/// </summary>
		public readonly Dictionary<int, int> ComputationTimeWithUid = new Dictionary<int, int>();
		/// <summary>
		/// Filled in place from the Packer each time RoundTripTimeWithUid is read.
		/// </summary>
		private Dictionary<int, int> _rttWithUid = new Dictionary<int, int>();

		/// <summary>
		/// Rolling ten-sample record of compute time and RTT per uid, fed by NoticeCompTime
		/// commands.
		/// </summary>
		public readonly Dictionary<int, BenchMark> BenchMarkWithUid = new Dictionary<int, BenchMark>();

		/// <summary>
		/// These values form the first four bytes of every internal command payload.
		/// ExecInternalCommand checks them with Enum.IsDefined, so a payload starting with any
		/// other int stays in the received inputs for the game. BeReady and Debug have no handler
		/// in the switch, but because they are defined they are still removed from the received
		/// inputs.
		/// </summary>
		public enum GameNetworkCommandType{
			InitRequest		= 267242400,
			Init			= 267242401,
			BeInitialized	= 267242402,
			BeReady			= 267242403,
			ForceSync		= 267242404,

			NoticeCompTime	= 267242410,
			Debug			= 267242415,
		}

		public static Thrts3Networking Instance{
			get{return _instance;}
		}

		public string ErrorStr{ get{ return _errStr;}}
		/// <summary>
		/// Setting false to true zeroes WaitFrameCount and marks "Battle Start" in the wait log;
		/// other assignments only store the value.
		/// </summary>
		public bool IsReady{ 
			get{ 
				return _isReady;
			} 
			set{ 
				if (!_isReady && value)
				{
					WaitFrameCount = 0;
					
					if (_isLoggingReceiveWait){
						WriteLogSeparater("Battle Start");
					}
				}
				_isReady = value;
			}
		}

		/// <summary>
		/// The getter refreshes the shared dictionary by ref before returning it, and the setter
		/// ignores its value.
		/// </summary>
		public Dictionary<int, int> RoundTripTimeWithUid{
			get{ 
				if (_netPacker != null){
					_netPacker.GetClientRtt(ref _rttWithUid);
				}
				return _rttWithUid;
			}
			set{
			}
		}
		
		/// <summary>
		/// Averaged RTT of this process's own uid, or 0 until a NoticeCompTime from that uid has
		/// created an entry.
		/// </summary>
		public	int Rtt{
			get{ 
				return BenchMarkWithUid.ContainsKey (SelfUid) ? BenchMarkWithUid [SelfUid].Rtt : 0;
			}
			private set{
			}
		}
		
		/// <summary>
		/// Averaged compute time of this process's own uid, or 0 when there is no benchmark entry
		/// yet.
		/// </summary>
		public	int ComputeTime{
			get{ 
				return BenchMarkWithUid.ContainsKey (SelfUid) ? BenchMarkWithUid [SelfUid].ComputeTime : 0;
			}
			private set{
			}
		}

		private int Id{ get;set; }
		private int PId{ get;set; }
		/// <summary>
		/// True only when the transporter is a TransTcpClient in Standby; a client that is still
		/// connecting counts as not connected.
		/// </summary>
		public bool IsConnected{
			get{ 
				if (_netPacker == null || _netPacker.Transporter == null)
				{
					return false;
				}
				var client = _netPacker.Transporter as TransTcpClient;
				return client != null && client.State == ClientState.Standby;
			}
			private set{
			}
		}
		
		/// <summary>
		/// Before any Packer exists, the uid comes from the account info "id" element when
		/// authenticated (int.Parse throws on non-numeric text), and is 0 otherwise. Once
		/// connected, the Packer supplies it.
		/// </summary>
		public	int SelfUid{
			get{
				if (_netPacker == null)
				{// そもそも未接続↓
					int uid = 0;
					
					if (Core.Instance.IsAuthed()){
						var info = Account.Instance.AccountInfo?.Element("id");
						uid = (info != null ? int.Parse(info.Value) : 0);
					}
					
					return uid;
				}
				
				return _netPacker.GetSelfClientId();
			}
			private set{
			}
		}

		/// <summary>
		/// Reset sets this to -1; OnConnectEvent sets it for the first connection, and every Init
		/// command overwrites it with the sender.
		/// </summary>
		public int HostUid{ get; private set; }
		public bool IsHost{ get; set; }
		/// <summary>
		/// Counts the Recv calls that waited on the network; it is the numerator of the percentage
		/// in the wait log.
		/// </summary>
		public int WaitFrameCount{ get; private set; }
		public bool WasReceiveWaited { get; private set; }

		/// <summary>
		/// Values below 1 become 1, and a live client receives the same value. For example, Delay =
		/// 0 stores 1 both here and in the TransTcpClient.
		/// </summary>
		public int Delay{
			get{
				return _delay;
			}
			set{
				if (value < 1)
				{
					value = 1;
				}
				
				if (_netPacker != null && _netPacker.Transporter != null && _netPacker.Transporter is TransTcpClient )
				{
					( _netPacker.Transporter as TransTcpClient ).Delay = ( value / UpdateInterval );
				}
				_delay = ( value / UpdateInterval );
			}
		}
	
		/// <summary>
		/// Read only by ExecForceSyncCommand, which sleeps Delay * Fps ms; a delay of 4 sleeps 60
		/// ms.
		/// </summary>
		public	static int Fps = 15;
		
		/// <summary>
		/// Reads the live Packer value when connected and the cached _maxClient otherwise. The
		/// setter updates the cache and forwards it; Reset restores 2.
		/// </summary>
		public int MaxClient{
			get{
				return (_netPacker != null ? 
				        _netPacker.MaxClients : 
				        _maxClient);
			}
			set{
				_maxClient = value;
				if(_netPacker != null){
					_netPacker.SetMaxClients(_maxClient);
				}
			}
		}
		private	int _maxClient = 2;

		/// <summary>
		/// Reset nulls every one of these delegates, so callers must assign them again after each
		/// Stop or Reset.
		/// </summary>
		public GetNetworkInitData GetInitRequestData { get; set; }
		public OnNetworkInitRequest OnInitRequest { get; set; }
		public GetNetworkInitData GetInitData { get; set; }
		public OnNetworkInit OnInit { get; set; }
		public OnAddClient OnAddClient { get; set; }
		public OnRemoveClient OnRemoveClient { get; set; }
		public OnTimeoutClients OnTimeoutClients { get; set; }
		public OnResumeTimeout OnResumeTimeout { get; set; }
		public OnConnectNetwork OnConnect { get; set; }
		public OnDisconnectNetwork OnDisconnect { get; set; }
		public OnQuitNetwork OnQuit { get; set; }

		//! 計算時間を保持するベンチマーク情報
		public class BenchMark {

			public	int Rtt
			{
				// The sum is always divided by ten, however many samples have been set: after a
				// single Set(30, 20), ComputeTime is 3 and Rtt is 2.
				get{ return _rtt.Sum() / MeanNum;}
				private set{}
			}
			
			public	int ComputeTime{
				get{ return _computeTime.Sum() / MeanNum;}
				private set{}
			}

			/// <summary>
			/// Zeroes the samples but leaves _pos, so the next Set continues from the old slot.
			/// </summary>
			public void Clear()
			{
				for (int i = 0; i < MeanNum; i++)
				{
					_computeTime[i] = 0;
					_rtt[i] = 0;
				}
			}

			/// <summary>
			/// _pos is wrapped before writing, so the eleventh sample overwrites slot 0.
			/// </summary>
			public void Set(int computeTime, int rtt){
				if (_pos >= MeanNum){
					_pos = 0;
				}
				
				_computeTime[_pos] = computeTime;
				_rtt[_pos] = rtt;
				_pos ++;
			}

			private const int MeanNum = 10;
			private readonly int[] _computeTime = new int[MeanNum];
			private readonly int[] _rtt = new int[MeanNum];
			private int _pos = 0;
		}

		//! ベンチマーク情報を収集する、簡易的なクラス
		public class CollectSpentTime{
			/// <summary>
			/// With one slot, every End fills the buffer, resets _pos and calls NoticeComputeTime,
			/// so each measured frame is broadcast.
			/// </summary>
			private const int MovingAveCnt = 1;
			private static readonly int[] _updateTime = new int[MovingAveCnt];
			private static int _pos = 0;

			private static DateTime _lastStart = DateTime.Now;
			private static DateTime _networkWaitStart = DateTime.Now;
			private static DateTime _networkWaitEnd = DateTime.Now;
			private static DateTime _lastEnd = DateTime.Now;

			public static int UpdateTime{
				get{
					if (_updateTime == null)
					{
						return 0;
					}
				
					// Average over the slots; with a single slot this is just the last frame's
					// time.
					return (int)_updateTime.Average();
				}
				private set {}
			}

			public static void Start(){
				_lastStart = DateTime.Now;
			}

			/// <summary>
			/// Sets the end time too, so if EndNetworkWait is never called the subtracted wait is
			/// zero.
			/// </summary>
			public static void StartNetworkWait(){
				_networkWaitStart = DateTime.Now;
				_networkWaitEnd = DateTime.Now;
			}
			public static void EndNetworkWait()
			{
				_networkWaitEnd = DateTime.Now;
			}

			/// <summary>
			/// Frame time minus network wait: Start at t, End at t+40 ms with a 25 ms wait stores
			/// 15.
			/// </summary>
			public static void End(){
				_lastEnd = DateTime.Now;
				_updateTime[_pos++] = (int)(( _lastEnd - _lastStart ).TotalMilliseconds - ( _networkWaitEnd - _networkWaitStart ).TotalMilliseconds) ;
				if(_pos >= _updateTime.Length){
					_pos = 0;
					Instance.NoticeComputeTime();
				}
			}
		}

		static Thrts3Networking()
		{
		}

		private Thrts3Networking(){
		}

		/// <summary>
		/// Flushes the Packer and server logs, then closes the game and wait log files and nulls
		/// them, so later log writes are skipped.
		/// </summary>
		public void FlushLog(){
			if (_netPacker != null)
			{
				_netPacker.FlushLog();
			}

			if (_transServer != null)
			{
				_transServer.FlushLog();
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.Close();
				_netLogDump = null;
			}
			DumpInput.Flush();

			if (_isLoggingReceiveWait && waitLogDS != null)
			{
				waitLogDS.Close();
				waitLogDS = null;
			}
		}

		public void CalcFrame()
		{
			// The frame the game may act on lags the payload frame by the delay.
			_frame = InputPayload.DefaultFrameNum - _delay;
		}

		/// <summary>
		/// Clears all connection state and callbacks but does not stop the Packer or server; Stop
		/// and StopIfHost call Stop on them before reaching here.
		/// </summary>
		public void Reset(bool clearMatch = true){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.Close();
				_netLogDump = null;
			}

			if (_isLoggingReceiveWait && waitLogDS != null)
			{
				waitLogDS.Close();
				waitLogDS = null;
			}

			_param.Clear();
			_receivedParam.Clear();

			_rttWithUid.Clear();
			ComputationTimeWithUid.Clear();
			BenchMarkWithUid.Clear();
			_transServer = null;
			_netPacker = null;

			// Goes through the IsReady setter, so the false assignment leaves WaitFrameCount
			// alone.
			IsReady = false;
			_isInitialised = false;
			IsHost = false;
			HostUid = -1;
			Hostname = string.Empty;
			Port = 0;
			ConnectKey = 0;
			AuthKey = null;
			_delay = 1;
			_skipCount = 0;
			// The payload frame is reset first so that CalcFrame derives _frame from the new
			// value.
			InputPayload.Reset();
			CalcFrame();
			_maxClient = 2;
			WaitFrameCount = 0;
			WasReceiveWaited = false;

			OnAddClient = null;
			OnRemoveClient = null;
			OnResumeTimeout = null;
			OnTimeoutClients = null;
			OnConnect = null;
			OnDisconnect = null;
			OnInit = null;
			OnInitRequest = null;
			GetInitRequestData = null;
			GetInitData = null;
			OnQuit = null;
		}

		public void SetAuthKey(byte[] authKey){
			AuthKey = authKey;
		}

		/// <summary>
		/// Reads only the first line of netConfig.txt: "host:port" sets both fields and a bare
		/// number sets only Port. Throws when there is more than one colon or the port is not
		/// numeric. The result tells whether the settings are usable: a host needs a port, a client
		/// needs a host and a port.
		/// </summary>
		public bool ReadConfig(bool isServer = false){
			IsHost = isServer;

			// The StreamReader constructor throws if the file is missing.
			StreamReader reader = new StreamReader("netConfig.txt");

			string t = reader.ReadLine();
			reader.Close();

			if (!string.IsNullOrEmpty(t))
			{
				if (t.Contains(':'))
				{
					var br = t.Split(':');
					if (br.Length != 2)
					{
						throw new Exception();
					}
					Hostname = br[0];
					if(!int.TryParse(br[1], out Port)){ throw new Exception();}
				}
				else
				{
					if(!int.TryParse(t, out Port)){ throw new Exception();}
				}
			}

			return ((IsHost && Port != 0 ) || (!IsHost && Hostname != string.Empty && Port != 0 ));
		}

		public string[] GetLocalIPv4(){
			// Keeps the machine's IPv4 addresses with a non-empty text form, then appends the
			// current Hostname, even when it is empty.
			List<string>  ret = (Dns.GetHostEntry(Dns.GetHostName()).AddressList
			                     .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
			                     .Where(ip => ip.ToString().Length > 0 )).Select(ip => ip.ToString()).ToList();
			ret.Add(Hostname);

			if (Hostname != LocalhostStr)
			{
				ret.Add(LocalhostStr);
			}

			return ret.ToArray();
		}

		/**
		* 通信開始
		*
		* @p ポート番号
		* @host 通信相手ないしは通信開始するホスト名
		* @isHost サーバーフラグ
		*/
		public bool Start(int p = 0, string host = null, bool isHost = false, int timeoutMilliSec = 30000){
			Port = p;
			Hostname = host;

			// A null host always makes this process the host, whatever isHost says.
			IsHost = ( isHost || host == null );
		
			if (!IsHost && Hostname == string.Empty)
			{
				return false;
			}

			var pseudoHostname = string.Empty; //! ホスト名に関係なく、完全外部認証で接続する時のホスト名

			// 再接続用のキー(256バイト)の作成
			var reconKey = new byte[256];
			// A fresh random 256-byte key per Start, handed to the server and to the client.
			RandomNumberGenerator.Create().GetBytes(reconKey);

			if (host == null)
			{
				// 外部認証ではない場合
				if (Port == 0)
				{
					string str = Match.Instance.RequestAlternativeHost();

					if (str != null && string.Empty != str)
					{
						try
						{
							XElement hostData = XElement.Parse(str);
							pseudoHostname = hostData.Element("host").Value;
							Port = int.Parse(hostData.Element("port").Value);
							// The key from the host data is combined with the version key, so both
							// sides must share VersionKey for Key values to match.
							ConnectKey = int.Parse(hostData.Element("key").Value) ^ Core.Instance.VersionKey;
						}
						catch (Exception e)
						{
							_errStr = "parse hostData Failed." + Environment.NewLine + e.StackTrace;
							return false;
						}
					}
					else
					{
						_errStr = "parse hostData Failed.";
						return false;
					}
				}
				else
				{
					try
					{
						_transServer = new TransTcpServer(37564, 8, SelfUid, reconKey, false);
					}
					catch (Exception e)
					{
						_errStr = "Create transServer Failed." + Environment.NewLine + e.StackTrace;
						return false;
					}
					_transServer.ClientTimeout = timeoutMilliSec;
					_transServer.Key = ConnectKey;
					
					try
					{
						// Stop also runs Reset, which clears Port, the keys and the callbacks
						// before returning false.
						if (!_transServer.StartListening(Port))
						{
							Stop();
							return false;
						}
					}
					catch (Exception e)
					{
						_errStr = "Start transServer Failed." + Environment.NewLine + e.StackTrace;
						Stop();
						return false;
					}

					pseudoHostname = LocalhostStr;
				}
			}
			else
			{
				pseudoHostname = Hostname;
			}

			// With no target name or a port outside 1–65535 no client is created, yet the method
			// continues to InitLogFile and returns true.
			if (pseudoHostname != string.Empty && Port > 0 && Port <= 65535)
			{
				// A client refuses to replace an existing transporter unless it is in Stop.
				if (!IsHost && _netPacker != null && _netPacker.Transporter != null)
				{
					var client = _netPacker.Transporter as TransTcpClient;
					if (client != null && client.State != ClientState.Stop)
					{
						_errStr = "クライアントが既に接続中です。 (" + Hostname + ":" + Port + ")";
						return false;
					}
				}
				
				TransTcpClient transClient = new TransTcpClient (pseudoHostname, Port);
				// Transport events go to private handlers that log and then forward to the public
				// delegates.
				transClient.OnAddClient = OnAddClientEvent;
				transClient.OnRemoveClient = OnRemoveClientEvent;
				transClient.OnConnect = OnConnectEvent;
				transClient.OnDisconnect = OnDisconnectEvent;
				transClient.OnTimeoutClients = OnTimeoutEvent;
				transClient.OnResumeTimeout = OnResumeTimeoutEvent;
				transClient.OnQuitServer = OnQuitServerEvent;
				transClient.Delay = _delay;

				int uid = 0;
				if (Core.Instance.IsAuthed()){
					XElement userId = Account.Instance.AccountInfo?.Element("id");
					uid = (userId != null ? int.Parse(userId.Value) : 0);
				}
				// Same uid derivation as SelfUid before connection: the account id when
				// authenticated, else 0.
				transClient.SetId(uid);
				transClient.Key = ConnectKey;
				transClient.AuthData = AuthKey;
				transClient.ReconectionKey = reconKey;
				
				try{
					if (!transClient.Start())
					{
						_errStr = "ホストへの接続に失敗しました";
						// Removes the listening server again when this process was hosting.
						StopIfHost();
						return false;
					}
					// The Packer exists only after the client started, so IsConnected and similar
					// checks stay false on failure.
					_netPacker = new Packer (transClient);
				}catch(Exception e){
					transClient.Stop();
					StopIfHost();

					_errStr = "ホストへの接続に失敗しました" + Environment.NewLine + e.StackTrace;
					return false;
				}
				
				// Records the name actually connected to, which is "localhost" on the server path.
				Hostname = pseudoHostname;
			}

			// The current millisecond (0–999) serves as the match id, so log file names differ
			// between starts only by that value.
			InitLogFile(DateTime.Now.Millisecond);

			return true;
		}

		// 通信ログの初期化。通信設定のOnInitRequestなどに設定するとバトルごとに違うログになる。
		public void InitLogFile(int matchId)
		{
			_isLoggingReceiveWait = LogReceiveWait;
			_isLoggingGamenetwork = LogGamenetwork;

			// 通信待ち時間のロギングを行う場合ログを準備する
			if ( _isLoggingReceiveWait)
			{
				InitWaitLog(matchId);
			}

			// Gameでゲームとして通信を使った時のログを取る場合
			// 実際はマッチ開始のタイミングで設定するのがベスト
			if (_isLoggingGamenetwork)
			{
				if (_netLogDump != null)
				{
					_netLogDump.Close();
				}
				var id = string.Empty;
				id = id + "_" + matchId.ToString ("x4");
				id = id + "_" + SelfUid.ToString ("X4");
				_netLogDump = new DebugDumpStreamWriter (@"thrts3Networking" + id + ".log");
				_netLogDump.WriteLine (System.DateTime.Now.ToString());
				_netLogDump.WriteLine ("Delay : " + Delay);
				_netLogDump.WriteLine ("HestName : " + Hostname);
				_netLogDump.WriteLine ("Port : " + Port);
				_netLogDump.WriteLine ();

				DumpInput.InitInputDumpFile(SelfUid,PId,matchId);
			}
		}

		/// <summary>
		/// Write failures are swallowed so logging never interrupts the game.
		/// </summary>
		public void WriteLogLine(string from, string log){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				try{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [" + from + "] " + log);
				}catch(Exception){
				}
			}
		}

		[Obsolete("This method has been depricated. Please use AddSendParam(InputParameter param).", false)]
		public bool SendData(TransType type, byte[] data){ return _netPacker != null && _netPacker.SendData(type, data); }
		/// <summary>
		/// Inputs are only queued here; nothing goes out until Send.
		/// </summary>
		public bool AddSendParam(InputParameter aParam){ 
			if (_netPacker == null)
			{
				return false;
			}

			_param.AppendInputsByParam(aParam);
			return true;
		}

		public bool AddSendInput(InputPayload aPayload){ return _netPacker != null && _param.AppendInput(aPayload); }

		/// <summary>
		/// A stopped client returns false. Any other non-Standby state returns true without sending
		/// and keeps the queue for a later call.
		/// </summary>
		public bool Send(bool incPayloadFrame = true){ 
			if ( _netPacker == null )
			{
				_errStr = "Not Connected. (netPacker is null)";
				return false;
			}
			
			var transporter = _netPacker.Transporter as TransTcpClient;
			if (transporter == null)
			{
				_errStr = "Not Connected. (transporter is null)";
				return false;
			}
				
			if ( transporter.State == ClientState.Stop )
			{
				return false;
			}

			if (transporter.State != ClientState.Standby)
			{
				return true;
			}

			CalcFrame();

			// ↓ゲームでゲームとして通信を使うときのログデータ
			if(_isLoggingGamenetwork && _param.Inputs.Count == 0){
				InputPayload ip = new CommandInputPayload(null);
				ip.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
				byte[] dt = new byte[2+2+4];
				BitConverter.GetBytes ((int)GameNetworkCommandType.Debug).CopyTo (dt, 0);
				BitConverter.GetBytes ((InputPayload.DefaultFrameNum - _netPacker.GetDelayBufferCount())).CopyTo (dt, 4);
				
				ip.InputData = dt;
				
				_param.AppendInput(ip);
			}
			
			return SendParamInternal();
		}

		[Obsolete("This method has been depricated. Please use InputParameter GetReceivedParam().", false)]
		public List<byte[]> GetReceivedData(){if (_netPacker == null) { return null; } return _netPacker.GetReceivedData(); }
		public InputParameter GetReceivedParam(){if (_netPacker == null) { return null; } return _receivedParam; }

		/// <summary>
		/// Per-frame receive: updates the Packer, detects waits, rebuilds received inputs, runs
		/// internal commands and advances the frame. It returns false on disconnection or a failed
		/// update, and true without doing work while not in Standby.
		/// </summary>
		public bool Recv(bool incPayloadFrame = true, bool isRecvWait = false){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] enter.");
			}

			if ( _netPacker == null )
			{
				_errStr = "Not Connected. (netPacker is null)";
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] ERROR : " + _errStr);
				}
				return false;
			}
			
			var transporter = _netPacker.Transporter as TransTcpClient;
			if (transporter == null)
			{
				_errStr = "Not Connected. (transporter is null)";
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] ERROR : " + _errStr);
				}
				return false;
			}
				
			if ( transporter.State == ClientState.Stop )
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] leave : client was disconnected.");
				}
				return false;
			}

			if (transporter.State != ClientState.Standby)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] leave : client is not connected.");
				}
				return true;
			}

			CalcFrame();

			//! 動作時間調査
			if (IsEnableBenchmark)
			{
				// End then Start measures from one Recv call to the next, which is one game frame.
				CollectSpentTime.End();
				CollectSpentTime.Start();
			}
			DateTime netBeforeDate = DateTime.Now;
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] call netPacker.Update.");
			}

			DateTime updateBefore = DateTime.Now;
			// The Packer update is bracketed so that CollectSpentTime subtracts network time from
			// the frame's compute time.
			CollectSpentTime.StartNetworkWait();
			var ret = (_netPacker != null && _netPacker.Update(isRecvWait));
			CollectSpentTime.EndNetworkWait();

			DateTime updateAfter = DateTime.Now;

			// 失敗時は次のupdateを行わない
			if ( !ret ){
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] leave : network update failed.");
				}
				return false;
			}

			// A frame counts as waited when the update took over 5 ms and fewer than 2 entries
			// remain buffered; for example, 12 ms with a count of 1 sets WasReceiveWaited and
			// increments WaitFrameCount.
			if (_netPacker != null && _netPacker.GetDelayBufferCount() < 2 && ((DateTime.Now - netBeforeDate).TotalMilliseconds > 5))
			{
				var interval = (DateTime.Now - netBeforeDate);
				
				WasReceiveWaited = true;
				WaitFrameCount++;
				if (_isLoggingReceiveWait)
				{
					WriteWaitLog(netBeforeDate,interval);
				}			
			}
			else
			{
				WasReceiveWaited = false;
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] call RecvParamInternal");
			}
			if( !RecvParamInternal() ){ 
				return false; 
			}
		
		
			// 逆算かけて、遅延時間を除去する
			// 計測方法：	データパラメータに入っていた時間と現時時計と照らし合わせて、時間をずらす。 
			// 			データパラメータに入ってるフレームを逆算する。
			if ( _receivedParam.Inputs.Any() ){
				// Uses the earliest TimeBin per user and combines only the seconds and
				// milliseconds components: a gap of 1.250 s gives 250 + 1000 = 1250.
				foreach (var para in _receivedParam.Inputs.GroupBy(a => a.UserId, a => a.TimeBin))
				{
					if (RealDelayWithUid.ContainsKey (para.Key))
					{
						RealDelayWithUid [para.Key] = (netBeforeDate - DateTime.FromBinary(para.Min ())).Milliseconds;
						RealDelayWithUid [para.Key] += (netBeforeDate - DateTime.FromBinary (para.Min ())).Seconds * 1000;
					}
				}
			}

			if (_isLoggingGamenetwork)
			{
				// log

				if (_netLogDump != null)
				{
					try
					{
						_netLogDump.WriteLine ("frame:\t" + _frame + " ( " + InputPayload.DefaultFrameNum + " )");
						_netLogDump.WriteLine (_netPacker.GetQueueCount ());
						_netLogDump.WriteLine ("selfID:\t" + InputPayload.DefaultPlayerId.ToString ("D2") + " [ " + InputPayload.DefaultUserId.ToString ("x4") + " ]");

						var sinceLast = (netBeforeDate - _lastUpdate).TotalMilliseconds;
						_lastUpdate = netBeforeDate;
						_netLogDump.WriteLine ("DateTime:\t" + netBeforeDate.ToString ("HH:mm:ss:fff") + "( " + sinceLast + " )");

						if (IsEnableBenchmark)
						{
							foreach (var kv in BenchMarkWithUid)
							{
								_netLogDump.WriteLine ("RTT[" + kv.Key + "]:\t" + kv.Value.Rtt);
								_netLogDump.WriteLine ("Calc[" + kv.Key + "]:\t" + kv.Value.ComputeTime);
							}
						}
					}
					catch (Exception)
					{
					}
				}

				DumpInput.DumpInputParam(_receivedParam);
			}
			// ↑ここまでゲームでゲームとして通信を使うときのログデータ
				
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] call ExecInternalCommand");
			}
			// Runs after the input dump, so the dump still shows internal commands; afterwards
			// GetReceivedParam holds only game inputs.
			ExecInternalCommand();

			// The frame advances only when the caller asks and no client timeout is pending.
			if(incPayloadFrame && !_isTimeoutWaiting ){
				InputPayload.IncFrame();
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				try{
					// Reading this property refreshes the RTTs from the Packer before they are
					// logged.
					foreach(var kv in RoundTripTimeWithUid)
					{
						int ct = 0;
						if (ComputationTimeWithUid.ContainsKey (kv.Key))
						{
							ct = ComputationTimeWithUid [kv.Key];
						}
						_netLogDump.WriteLine("[ComputeTime and Rtt] : " + kv.Key + " = ( " + ct + " , " + kv.Value + " )");
					}
					var now = DateTime.Now;
					_netLogDump.WriteLine("[Packer.Update()] : " + now.ToString ("HH:mm:ss:fff") + "( " + (updateAfter - updateBefore).TotalMilliseconds + " )");
					_netLogDump.WriteLine("[thrts3Networking.Update()] : " + now.ToString ("HH:mm:ss:fff") + "( " + (now - netBeforeDate).TotalMilliseconds + " )");
				}catch(Exception){
				}
			}

			_lastUpdate = DateTime.Now;

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Recv()] leave : " + ret.ToString());
			}
			return ret;
		}

		/**
		 * netPacker.Updateを呼ぶので、受信ログが出る。送信ログは出ない。
		 * */
		public bool Update(bool incPayloadFrame = true, bool isRecvWait = false){
			// Alias of Recv; as the comment above it notes, only receive logs are produced.
			return Recv(incPayloadFrame, isRecvWait);
		}

		/// <summary>
		/// Stamps queued internal commands with the current frame, then sends. It returns false
		/// only when data is pending and the client is not connected.
		/// </summary>
		private bool SendParamInternal(){
			if (_param.Inputs.Count > 0)
			{
				foreach (var input in _param.Inputs.Where(x => x.PayloadType == InputPayload.InputPayloadType.NetworkInternalCommandInput))
				{
					input.FrameNum = InputPayload.DefaultFrameNum;
				}
				if (!IsConnected)
				{
					return false;
				}
				if (_netPacker.SendData(_param.Serialize()))
				{
					_param.Clear();
				}
			}
			return true;
		}

		/// <summary>
		/// Clears and refills from every non-null byte array the Packer delivered; it always
		/// returns true.
		/// </summary>
		private bool RecvParamInternal(){
			_receivedParam.Clear();

			if (IsConnected)
			{
				var dataList = _netPacker != null ? _netPacker.GetReceivedData() : new List<byte[]>();
				
				foreach (var data in dataList)
				{
					if (data != null)
					{
						_receivedParam.AppendInputsBySerializedParam(data);
					}
				}
				
			}
			return true;
		}

		/**
		*　通信終了
		*/
		public void Stop(){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				try{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [Stop()] stop thrts3Networking.");
				}catch(Exception){
				}
			}

			if (_netPacker != null)
			{
				_netPacker.Stop ();
				_netPacker = null;
			}
			if (_transServer != null)
			{
				_transServer.Stop();
				_transServer = null;
			}
			Reset (false);
		}

		/// <summary>
		/// Does nothing for a client; a host tears down just as Stop does.
		/// </summary>
		public void StopIfHost(){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				try{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [StopIfHost()] stop thrts3Networking.");
				}catch(Exception){
				}
			}

			if (IsHost)
			{
				if (_transServer != null)
				{
					_transServer.Stop();
					_transServer = null;
				}
				if (_netPacker != null)
				{
					_netPacker.Stop();
					_netPacker = null;
				}
				Reset(false);
			}
		}

		/// <summary>
		/// Only the host queues ForceSync; it goes out with the next Send.
		/// </summary>
		public void ForceResync(){
			if (IsHost)
			{
				CreateForceSyncCommand();
			}
		}

		/// <summary>
		/// Called from CollectSpentTime.End; the report is queued only while connected.
		/// </summary>
		public void NoticeComputeTime(){
			if (IsConnected)
			{
				CreateNoticeComputationTimeCommand ();
			}
		}

		/* ---------------------------------------
		 * 								callback
		 * ---------------------------------------
		 * */
		private void OnConnectEvent(TransTcpClient o)
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnConnectEvent()] enter.");
			}
			// Outgoing payloads default to this process's uid once connected.
			InputPayload.DefaultUserId = SelfUid;

			// An empty client list means this connection is the first, so this process takes the
			// host role and pushes max clients, host uid and auth key to the Packer before others
			// join.
			if (!_netPacker.GetClients().Any ())
			{
				// Max clientsはsetServerMaxClientが呼ばれる前に、＞アドレスクラス？のOnConnectが呼ばれる。その前にセット。あるいは一度このセットの方法しないようにする
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnConnectEvent()] SetInitConfig.");
				}
				IsHost = true;
				_netPacker.SetMaxClients (_maxClient);
				_netPacker.SetHost (SelfUid);
				_netPacker.SetAuthKey (AuthKey);
				
				HostUid = o.Id;
			}

			if (OnConnect != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnConnectEvent()] call OnConnect().");
				}
				OnConnect();
			}
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnConnectEvent()] leave.");
			}
		}
		
		private void OnDisconnectEvent(TransTcpClient o)
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnDisconnectEvent()] enter.");
			}

			// The game log is closed here but the field stays set.
			if (_isLoggingGamenetwork && _netLogDump!=null)
			{
				_netLogDump.Close();
			}

			if (OnDisconnect != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnDisconnectEvent()] call OnDisConnect.");
				}
				OnDisconnect();
			}

		// When this process runs the server, a disconnect tears everything down through Stop.
		if(IsHost && _transServer != null){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnDisconnectEvent()] call Stop().");
			}
			Stop();
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnDisconnectEvent()] leave.");
			}
		}

		private void OnAddClientEvent(int id)
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnAddClientEvent()] enter.");
			}

			// ホストが認めたクライアントになった場合
			if (SelfUid == id)
			{
				InputPayload.DefaultPlayerId = id;
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnAddClientEvent()] call CreateRequestInitCommand.");
				}
				CreateRequestInitCommand();
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnAddClientEvent()] leave.");
			}
		}

		private void OnRemoveClientEvent(int id)
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnRemoveClientEvent()] enter.");
			}

			if (OnRemoveClient != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnRemoveClientEvent()] call OnRemoveClient.");
				}
				OnRemoveClient(id);
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnRemoveClientEvent()] leave.");
			}
		}

		private void OnTimeoutEvent(List<int> ids)
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnTimeoutEvent()] enter.");
			}

			// Remembers the frame so resuming can rewind to it.
			_timeOutFrame = InputPayload.DefaultFrameNum;
			_isTimeoutWaiting = true;
			
			if (OnTimeoutClients != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnTimeoutEvent()] call OnTimeoutClients.");
				}
				OnTimeoutClients(ids);
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnTimeoutEvent()] leave.");
			}
		}

		private void OnResumeTimeoutEvent()
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnResumeTimeoutEvent()] enter.");
			}

			// The frame is restored and _frame recalculated before OnResumeTimeout runs; the
			// waiting flag is cleared only after the callback returns.
			InputPayload.DefaultFrameNum = _timeOutFrame;
			CalcFrame();
			
			if (OnResumeTimeout != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnResumeTimeoutEvent()] call OnResumeTimeout.");
				}
				OnResumeTimeout();
			}

			_isTimeoutWaiting = false;

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnResumeTimeoutEvent()] leave.");
			}
		}

		private void OnQuitServerEvent()
		{
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnQuitServerEvent()] enter.");
			}

			if (OnQuit != null)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnQuitServerEvent()] call OnQuit.");
				}
				OnQuit();
			}
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [OnQuitServerEvent()] enter.");
			}
		}
		/* ---------------------------------------
		 * 							callback end
		 * ---------------------------------------
		 * */
		public bool DetachClient(int id){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [DetachClient()] enter.");
			}

			if(HostUid != SelfUid){return false;}
			
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [DetachClient()] force detouch client " + id.ToString ("x4") + ".");
			}
			_netPacker.DetachClient(id);

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [DetachClient()] leave.");
			}

			return true;
		}

		/// <summary>
		/// Applied only on the host, yet the method returns true either way.
		/// </summary>
		public bool SetTimeout(int milliseconds){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [SetTimeout()] enter.");
			}

			if(HostUid == SelfUid){
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [SetTimeout()] change to " + milliseconds + " ms.");
				}

				_netPacker.SetTimeoutMilliSec(milliseconds);
			}
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [SetTimeout()] leave.");
			}
			return true;
		}

		/// <summary>
		/// Returns 0 when not connected; otherwise the Packer's current value.
		/// </summary>
		public int GetTimeout(){
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [GetTimeout()] enter.");
			}

			if (_netPacker == null)
			{
				return 0;
			}
			
			int t = _netPacker.GetTimeoutMilliSec();

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [GetTimeout()] current " + t + " ms.");
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [GetTimeout()] leave.");
			}
			return t;
		}

		/// <summary>
		/// Layout: command id, own uid, data length, data. With no GetInitRequestData delegate the
		/// payload is 12 bytes.
		/// </summary>
		private void CreateRequestInitCommand(){
			var param_data = new byte[0];
			if ( GetInitRequestData != null ){
				param_data = GetInitRequestData();
			}
			int p = 0;
			byte[] d = new byte[4 + 4 + 4 + param_data.Length];
			
			BitConverter.GetBytes((int)GameNetworkCommandType.InitRequest).CopyTo(d, p); p += 4;
			BitConverter.GetBytes(SelfUid).CopyTo(d, p); p += 4;
			
			BitConverter.GetBytes(param_data.Length).CopyTo(d, p); p += 4;
			param_data.CopyTo(d, p); p += param_data.Length;

			var cmd = new CommandInputPayload(null);
			cmd.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
			cmd.InputData = d;

			_param.AppendInput(cmd);
		}

		/// <summary>
		/// Layout: command id, host uid, receiver uid, Delay, frame difference, then the init data
		/// with no length prefix. The difference is this host's _frame minus the request's stamped
		/// frame: 200 and 190 give 10, which the receiver adds to its DefaultFrameNum.
		/// </summary>
		private void CreateInitCommand(CommandInputPayload cmd, int senderId){
			var param_data = new byte[0];
			if ( GetInitData != null ){
				param_data = GetInitData();
			}

			var data = new byte[4 + 4 + 4 + 4 + 4 + param_data.Length];
			int ptr = 0;
			BitConverter.GetBytes((int)GameNetworkCommandType.Init).CopyTo(data, ptr); ptr += 4;
			BitConverter.GetBytes(SelfUid).CopyTo(data, ptr); ptr += 4;
			BitConverter.GetBytes(senderId).CopyTo(data, ptr); ptr += 4;
			BitConverter.GetBytes(Delay).CopyTo(data, ptr); ptr += 4;
			BitConverter.GetBytes(_frame - cmd.FrameNum).CopyTo(data, ptr); ptr += 4;
			
			param_data.CopyTo(data, ptr); ptr += param_data.Length;

			var pl = new CommandInputPayload(null);
			pl.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
			pl.InputData = data;

			_param.AppendInput(pl);
		}

		private void CreateBeInitializedCommand(){
			// Sent only after this side has handled its own Init.
			if ( _isInitialised ){
				var data = new byte[4 + 4];
				int ptr = 0;
				BitConverter.GetBytes((int)GameNetworkCommandType.BeInitialized).CopyTo(data, ptr); ptr += 4;
				BitConverter.GetBytes(SelfUid).CopyTo(data, ptr); ptr += 4;
			
				var cmd = new CommandInputPayload(null);
				cmd.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
				cmd.InputData = data;

				_param.AppendInput(cmd);
			}
		}

		/// <summary>
		/// Eight bytes: command id and host uid, which receivers compare with HostUid.
		/// </summary>
		private void CreateForceSyncCommand(){
			if (IsHost)
			{
				var data = new byte[4 + 4];
				int ptr = 0;
				BitConverter.GetBytes((int)GameNetworkCommandType.ForceSync).CopyTo(data, ptr); ptr += 4;
				BitConverter.GetBytes(SelfUid).CopyTo(data, ptr); ptr += 4;
				
				var cmd = new CommandInputPayload(null);
				cmd.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
				cmd.InputData = data;
				
				_param.AppendInput(cmd);
			}
		}

		/// <summary>
		/// Twelve bytes: command id, own uid and the last measured frame compute time in ms.
		/// </summary>
		private void CreateNoticeComputationTimeCommand(){
			var data = new byte[4 + 4 +4];
			int ptr = 0;
			BitConverter.GetBytes ((int)GameNetworkCommandType.NoticeCompTime).CopyTo (data, ptr);
			ptr += 4;
			BitConverter.GetBytes (SelfUid).CopyTo (data, ptr);
			ptr += 4;
			BitConverter.GetBytes (CollectSpentTime.UpdateTime).CopyTo (data, ptr);
			ptr += 4;
			var cmd = new CommandInputPayload (null);
			cmd.PayloadType = InputPayload.InputPayloadType.NetworkInternalCommandInput;
			cmd.InputData = data;
			_param.AppendInput (cmd);
		}


		/// <summary>
		/// Payloads shorter than 4 bytes or with an undefined leading int stay in the received
		/// inputs. Known ones are collected and removed after the loop, so the collection being
		/// enumerated is not modified mid-loop.
		/// </summary>
		public void ExecInternalCommand(){
			var knownCommand = new InputParameter();

			foreach(var cmdPayload in _receivedParam.Inputs.Where(a => a != null && a.PayloadType == InputPayload.InputPayloadType.NetworkInternalCommandInput)){
				var data = cmdPayload.InputData;
				if(data.Length >= sizeof(int)){
					int p = 0;
					var id = (GameNetworkCommandType)BitConverter.ToInt32(data, p);
					
					if ( Enum.IsDefined(typeof(GameNetworkCommandType), id) )
					{
						knownCommand.AppendInput(cmdPayload);
						var command = cmdPayload as CommandInputPayload;
						p += 4;

						switch(id){
							case GameNetworkCommandType.InitRequest:
								ExecInitRequestCommand(id, command, ref data, ref p);
								break;
							
							case GameNetworkCommandType.Init:
								ExecInitCommand(id, command, ref data, ref p);
								break;
						
							case GameNetworkCommandType.BeInitialized:
								ExecBeInitializedCommand(id, command, ref data, ref p);
								break;
						
							case GameNetworkCommandType.ForceSync:
								ExecForceSyncCommand(id, command, ref data, ref p);
								break;

							case GameNetworkCommandType.NoticeCompTime:
								ExecNoticeComputationTimeCommand(id, command, ref data, ref p);
								break;
						default:
							break;
						}
					}
				}
			}

			foreach(var kCmd in knownCommand.Inputs){
				_receivedParam.RemoveInput(kCmd);
			}
		}

		private bool ExecInitRequestCommand(GameNetworkCommandType cmdType, CommandInputPayload cmd, ref byte[] data, ref int pos){
			if(cmdType != GameNetworkCommandType.InitRequest){
				return false;
			}

			// Only the host answers InitRequest; clients ignore it and report success.
			if(!IsHost){ return true; }
			
			var ret = true;
			
			// Needs at least the sender uid and length fields, and the declared length must fit in
			// the remaining bytes; otherwise the command is dropped.
			if (data.Length - pos < 4 + 4)
			{
				return false;
			}
			var senderUid = BitConverter.ToInt32(data, pos); pos += 4;
			var size = BitConverter.ToInt32(data, pos); pos += 4;
			if (size < 0 || size > data.Length - pos)
			{
				return false;
			}
			var paramData = new byte[size];
			if (size > 0)
			{
				Array.Copy(data, pos, paramData, 0, size);
			}
			
			// The host application may veto the join: a false result detaches the sender instead
			// of sending Init.
			if(OnInitRequest != null){
				ret = OnInitRequest(senderUid, paramData);
			}

			if ( ret ){
				CreateInitCommand(cmd, senderUid);
			}else{
				DetachClient(senderUid);
			}
			return true;
		}
		
		private bool ExecInitCommand(GameNetworkCommandType cmdType, CommandInputPayload cmd, ref byte[] data, ref int pos){
			if(cmdType != GameNetworkCommandType.Init){
				return false;
			}

			if (data.Length - pos < 4 + 4 + 4 + 4)
			{
				return false;
			}

			var origin = BitConverter.ToInt32(data, pos); pos += 4;
			var receiver = BitConverter.ToInt32(data, pos); pos += 4;
			var delay = BitConverter.ToInt32(data, pos); pos += 4;
			var frameDiff = BitConverter.ToInt32(data, pos); pos += 4;

			// Every peer records the sender as host, even for an Init addressed to someone else.
			HostUid = origin;

			if (receiver == SelfUid)
			{
				if (_isLoggingGamenetwork && _netLogDump != null)
				{
					_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [ExecInitCommand()] Init.");
				}

				// The host's own Init leaves its frame and delay alone; a client shifts its frame
				// by the host's difference and adopts its delay.
				if ( SelfUid != origin ){
					if (_isLoggingGamenetwork && _netLogDump != null)
					{
						_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [ExecInitCommand()] Set Frame and delay.");
					}
					InputPayload.DefaultFrameNum += frameDiff;
					Delay = delay;
					CalcFrame();
				}
				
				// Everything after the fixed fields is handed to OnInit as init data.
				var param = new byte[data.Length - pos];
				Array.Copy(data, pos, param, 0, param.Length);
				if(OnInit != null){
					OnInit(param);
				}
				_isInitialised = true;
				CreateBeInitializedCommand();
			}
			
			return true;
		}
		
		private bool ExecBeInitializedCommand(GameNetworkCommandType cmdType, CommandInputPayload cmd, ref byte[] data, ref int pos){
			if(cmdType != GameNetworkCommandType.BeInitialized){
				return false;
			}

			var senderClient = BitConverter.ToInt32(data, pos); pos += 4;
			long clientIp = 0;
			var ip = string.Empty;
			// The address is stored as a long and formatted through IPAddress; when the sender is
			// not in the client list, OnAddClient receives an empty string.
			if (_netPacker.GetClients().TryGetValue(senderClient,out clientIp)){
				ip = new System.Net.IPAddress(clientIp).ToString();
			}
			if(OnAddClient != null){
				OnAddClient(senderClient, ip);
			}
			
			return true;
		}

		private bool ExecForceSyncCommand(GameNetworkCommandType cmdType, CommandInputPayload cmd, ref byte[] data, ref int pos){
			if(cmdType != GameNetworkCommandType.ForceSync){
				return false;
			}
			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [ExecForceSyncCommand()] enter.");
			}

			var origin = BitConverter.ToInt32(data, pos); pos += 4;
			
			// ForceSync is honoured only from the recorded host.
			if(HostUid != origin){ return false; }
			
			// Blocks the calling thread for Delay * Fps ms.
			System.Threading.Thread.Sleep (Delay * Fps);

			if (_isLoggingReceiveWait)
			{
				WriteLogSeparater("Force Resync");
			}

			if (_isLoggingGamenetwork && _netLogDump != null)
			{
				_netLogDump.WriteLine (System.DateTime.Now.ToString ("HH:mm:ss:fff") + " [ExecForceSyncCommand()] leave.");
			}
			return true;
		}

		private bool ExecNoticeComputationTimeCommand(GameNetworkCommandType cmdType, CommandInputPayload cmd, ref byte[] data, ref int pos){
			if (cmdType != GameNetworkCommandType.NoticeCompTime) {
				return false;
			}

			var origin = BitConverter.ToInt32 (data, pos);
			pos += 4;
			var compTime = BitConverter.ToInt32 (data, pos);
			pos += 4;
			//! コンピュータータイムは辞書に上書きする
			if (ComputationTimeWithUid.ContainsKey (origin))
			{
				ComputationTimeWithUid [origin] = compTime;
			}
			else
			{
				ComputationTimeWithUid.Add (origin, compTime);
			}

			//! 念のためRTTデータを確認する。
			int rtt = 0;
			// The RTT comes from the freshly refreshed dictionary, and is 0 when the Packer has
			// none for this uid.
			if (!RoundTripTimeWithUid.TryGetValue (origin, out rtt))
			{
				rtt = 0;
			}
			//! ベンチマークデータも作りなおす。
			if (BenchMarkWithUid.ContainsKey(origin))
			{
				BenchMarkWithUid [origin].Set (compTime, rtt);
			}
			else
			{
				var bm = new BenchMark ();
				bm.Set (compTime,rtt);
				BenchMarkWithUid.Add (origin, bm);
			}
			return true;
		}
		
		/**
		 * 受信待ちログの初期化
		 */
		private DebugDumpStreamWriter waitLogDS; //!< 　受信待ち時間ログ

		public void InitWaitLog(int match_id = 0)
		{
			var id = string.Empty;
			// The match id is written in decimal here: match 7 and uid 4660 give
			// "WaitReceives_7_1234.log".
			id = id + "_" + match_id + "_" + SelfUid.ToString ("X4");
			
			// Any earlier wait log is closed before a new file is opened.
			if (waitLogDS != null){ waitLogDS.Close(); }
			waitLogDS = new DebugDumpStreamWriter (@"WaitReceives" + id + ".log");

			try
			{
				waitLogDS.WriteLine ("Delay : " + Delay);
				waitLogDS.WriteLine ("HestName : " + Hostname);
				waitLogDS.WriteLine ("Port : " + Port);
				waitLogDS.WriteLine ("MatchID : " + match_id);
				waitLogDS.WriteLine ();
			}
			catch(Exception){
			}
			finally{
				if (waitLogDS != null)
				{
					waitLogDS.Flush ();
				}
			}
		}

		/**
		 *  受信待ち時間の記録、開始時間や待機時間を記録する。
		 *  FileIOを多発的に使うのであまり、使わないようにする。　原因不明だが、スレッド間の通信がおそくなるのと、フレームレートが微妙になる。
		 * */
		public void WriteWaitLog(DateTime nowDate, TimeSpan dt)
		{
			if (waitLogDS == null){return;}
			waitLogDS.Write (DateTime.Now.ToString());
			waitLogDS.Write("[ Frame : " + _frame.ToString("D5") + " ]");
			// The percentage is WaitFrameCount * 100 / (_frame + 1): 5 waits at frame 99 print
			// 5.00%.
			waitLogDS.Write (nowDate.ToString ("HH:mm:ss:fff") + "( " + dt.TotalMilliseconds.ToString ("###0.0").PadLeft(6) + " ) , " + ( WaitFrameCount * 100.0 / ( _frame + 1.0) ).ToString ("##0.00").PadLeft(7) + "% frames waited.");
			waitLogDS.WriteLine();
		}

		public void WriteLogSeparater(string str = null){
			if (waitLogDS == null){return;}
			waitLogDS.Write (DateTime.Now.ToString());
			waitLogDS.Write("[ Frame : " + _frame.ToString("D5") + " ]");
			string separator = string.Empty;

			// The title is centred in a 64-character dash line, widened to the title length plus 4
			// when longer. "Battle Start" (12 characters) gets 25 dashes, a space, the title and a
			// space (39 characters), then dashes up to 64.
			var len = 64;
			if (str != null)
			{
				if(len < str.Length){ len = str.Length + 4; }
				for( var r = (len - str.Length - 2) / 2; separator.Length < r ; separator += "-"){}
				separator += " ";
				separator += str;
				separator += " ";
			}

			while(separator.Length < len){
				separator += "-";
			}
			waitLogDS.WriteLine(separator);
		}

		/// <summary>
		/// One numbered line per linked client, for example "Client00 : \t…"; empty when not
		/// connected.
		/// </summary>
		public string GetClientAsString(){
			var text = string.Empty;
			int num = 0;
			var client = _netPacker?.Transporter as TransTcpClient;
			if(client != null){
				foreach(var c in client.GetLinkedClientsToString()){
					text += "Client" + (num++).ToString("D02") + " : \t";
					text += c + Environment.NewLine;
				}
			}

			return text;
		}

		/// <summary>
		/// Maps client id to address as a long; empty when not connected.
		/// </summary>
		public Dictionary<int, long> GetClients()
		{
			if (_netPacker != null)
			{
				return _netPacker.GetClients();
			}

			return new Dictionary<int, long>();
		}

		public HashSet<int> GetClientIDs()
		{
			if (_netPacker != null)
			{
				return _netPacker.GetClientIDs();
			}
			return new HashSet<int>();
		}

		public List<int> GetTimeouteClientIDs()
		{
			if (_netPacker != null)
			{
				return _netPacker.GetTimeoutClientIDs();
			}
			return new List<int>();
		}
		
		/// <summary>
		/// Based on the stored host flag and port, not on a live socket.
		/// </summary>
		public bool IsListeningClients(){
			return (IsHost && Port != 0);
		}

		/// <summary>
		/// Based on the stored settings, not on a live connection.
		/// </summary>
		public bool IsConnToServer(){
			return (!IsHost && Port != 0 && Hostname != string.Empty);
		}

		/// <summary>
		/// Returns the same dictionary instance, so later Recv updates show through it.
		/// </summary>
		public Dictionary<int, int> GetDelayMilliseconds()
		{
			return RealDelayWithUid;
		}

		/// <summary>
		/// Zeroes every uid's samples but keeps the entries.
		/// </summary>
		public void ClearBenchMark()
		{
			foreach ( var bm in BenchMarkWithUid.Values){
				bm.Clear();
			}
		}
	}
}
