/*
 * Sends a game client's match-lifecycle requests to an HTTP match server: registering a room,
 * player counts, keepalive, lock, start, bombs, map, result, closing, plus replay and error-log
 * uploads. Each request method builds a fixed-order plain-text record from Core values (a random
 * base64 prefix, the packed nick, the user hash, the packed version info) plus its own fields. It
 * RSA-encrypts that record to base64, appends any extra payload after "|", and posts the UTF-8
 * bytes with Basic credentials and a per-endpoint user-agent. All callers go through the one
 * lazily built instance, so MatchID, gameType and the collected player UIDs are shared state.
 * RegisterMatch, LockMatch and StartMatch can replace MatchID from a numeric server reply through
 * JoinMatch, and every later request carries that MatchID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;

namespace thrts3NetworkDLL.Telvovia
{
    /// <summary>
    /// Process-wide singleton. Nothing here locks, so concurrent callers share and overwrite
    /// MatchID, gameType and the UID set.
    /// </summary>
    public class Match
    {
        #region API url

        private const string baseUrl = @"http://matchserver.example/php/match/";

        #endregion

        #region 内部定数

        /// <summary>
        /// Zero means no room is registered. Reset restores it, Keepalive and CloseMatch refuse to
        /// send while it holds, and JoinMatch rejects it because it only accepts IDs of 1 or more.
        /// </summary>
        private const int InvalidMatchId = 0;

        #endregion

        #region public

        /// <summary>
        /// Per-player record that StartMatch serialises after sorting by PlayerNo. UserID is
        /// replaced by a small sequential ID for COM players and for IDs under 1000000.
        /// </summary>
        public struct Player
        {
            public int UserID;
            public int PlayerNo;
            public int TeamNo;
            public string Faction;
            public bool IsCom;
            public Player(int userId, int playerNo, int teamNo, string faction, bool isCom = false)
            {
                UserID = userId;
                PlayerNo = playerNo;
                TeamNo = teamNo;
                // A null faction becomes "None", so StartMatch never passes null to
                // Core.packString_D2 for players built with this constructor.
                Faction = faction ?? "None";
                IsCom = isCom;
            }
        }

        #endregion

        #region enum

        /// <summary>
        /// 対戦方式
        /// </summary>
        public enum GameType
        {
            /// <summary>
            /// Each value is sent as its ordinal in lower-case hex with format "x1". Values 0 to 5
            /// give one digit, and AUTOMATCH_TEST (15) gives "f".
            /// </summary>
            IP_CONNECT = 0,
            AUTOMATCH_TEAM = 1,
            AUTOMATCH_1V1 = 2,
            AUTOMATCH_2V2 = 3,
            AUTOMATCH_3V3 = 4,
            AUTOMATCH_4V4 = 5,
            AUTOMATCH_TEST = 15
        }

        #endregion // enum

        #region フィールド

        /// <summary>
        /// Taken from Core.Instance once, when the singleton is built. Every request reads the
        /// nick, the hash, the random prefix and RSA encryption from it.
        /// </summary>
        private readonly Core _core = Core.Instance;
        /// <summary>
        /// Encrypted selection UIDs from AddPlayer. Being a set, a UID added twice is stored once,
        /// and ReportMatch appends each stored UID once.
        /// </summary>
        private readonly HashSet<string> _playerUids = new HashSet<string>();
        private static Encoding utf8Encoding;

        #endregion

        #region プロパティ

        public string username { get; set; }
        public string password { get; set; }
        public int MatchID { get; set; }
        public GameType gameType { get; set; }

        #endregion

        #region シングルトン

        /// <summary>
        /// Built by the static constructor, so the private constructor, including its proxy change,
        /// runs the first time Match is touched.
        /// </summary>
        private static readonly Match instance;
        public static Match Instance
        {
            get { return instance; }
        }

        static Match()
        {
            instance = new Match();
            utf8Encoding = Encoding.UTF8;
        }

        private Match()
        {
            username = "anonymous";
            password = string.Empty;
            gameType = GameType.IP_CONNECT;
            // Setting WebRequest.DefaultWebProxy is process-wide, so from here on every WebClient
            // in the process connects without the default proxy, not just the ones in this class.
            WebRequest.DefaultWebProxy = null;
        }
        #endregion // シングルトン

        #region メソッド

        /// <summary>
        /// リセット
        /// </summary>
        public void Reset()
        {
            // Unlike ClearUids, this also forgets the room and the game type, so Keepalive and
            // CloseMatch refuse to send until JoinMatch sets a new ID.
            _playerUids.Clear();
            MatchID = InvalidMatchId;
            gameType = GameType.IP_CONNECT;
        }

        /// <summary>
        /// 保持しているUIDの数を返す
        /// </summary>
        public int GetPlayerUidCount()
        {
            // Empty strings added through AddPlayer are stored but not counted. For example, after
            // adding "u1", "" and "u1", the count is 1.
            return _playerUids.Where(a => a.Length > 0).Count();
        }

        /// <summary>
        /// API通信を行い、代替ホストを取得する
        /// </summary>
        /// <returns>レスポンス文字列</returns>
        public string RequestAlternativeHost()
        {
            // When Core reports no successful connection, this returns null without any HTTP
            // traffic. GetLoungeXml and CheckReachable have no such guard.
            if (!_core.IsConnectSuccessed()) return null;
            string request = _core.GetRand_b64(33);

            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            string targetString = string.Empty;
            try {
                // If encryption throws, targetString stays empty and an empty body is still
                // posted.
                targetString = _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(request));
            } catch { }


            // The using block disposes the WebClient after every call. The credential cache is
            // keyed to the exact endpoint URI, so the Basic credentials belong to that one URL.
            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}start_exchanger.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"Thrts3MyUseragent/startExchanger");
                    var responseData = web.UploadData($@"{baseUrl}start_exchanger.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch (Exception)
                {
                    // Failure is reported as null, whereas GetLoungeXml and the other
                    // string-returning calls leave an empty string on failure.
                    result = null;
                }

                return result;
            }
        }

        /// <summary>
        /// API通信を行い、エラーログを送信する
        /// </summary>
        /// <returns>API通信に成功したか</returns>
        public bool uploadErr(string path)
        {
            if (!_core.IsConnectSuccessed()) return false;
            bool result = false;

            try
            {
                using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    byte[] bytes = new byte[f.Length];
                    // A single Read call into a buffer sized to the stream length. The array is
                    // passed on whatever count Read returns.
                    f.Read(bytes, 0, bytes.Length);

                    result = uploadErr(MatchID + "_" + Path.GetFileName(path), bytes);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
        /// <summary>
        /// The record adds the MatchID as 8 lower-case hex digits, the name packed with argument
        /// 99, and Core's base64 hash of the data. The raw file bytes follow "|" in plain base64,
        /// outside the encryption.
        /// </summary>
        public bool uploadErr(string errName, byte[] data)
        {
            if (!_core.IsConnectSuccessed()) return false;
            if (data == null) return false;

            string request = _core.GetRand_b64(33);

            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            request += Core.packString_D2(errName, 99);
            // Lets the server compare the hash inside the encrypted record with the plain base64
            // data after the separator.
            request += _core.ComputeHash_b64(data);

            string targetString = string.Empty;
            try
            {
                targetString = _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(request)) + "|" + Convert.ToBase64String(data);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}upload_err.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/uploadErr");
                    var responseData = web.UploadData($@"{baseUrl}upload_err.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch (Exception)
                {
                    return false;
                }

                // Success means UploadData returned without throwing. The response body is read
                // but its content is not checked.
                return true;
            }
        }

        /// <summary>
        /// リプレイを送信する
        /// </summary>
        /// <returns>セット成功</returns>
        public bool UploadReplay(byte[] data)
        {
            // Same layout as the error upload but without a name or hash field: the encrypted
            // header, "|", then the replay bytes in plain base64.
            if (!_core.IsConnectSuccessed()) return false;
            if (data == null) return false;

            string request = _core.GetRand_b64(33);

            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            string targetString = string.Empty;
            try
            {
                targetString = _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(request)) + "|" + Convert.ToBase64String(data);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}upload_replay.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/uploadReplay");
                    var responseData = web.UploadData($@"{baseUrl}upload_replay.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// ロビーデータXMLを取得する
        /// </summary>
        public string GetLoungeXml()
        {
            // Anonymous lobby listing. It sends only the common header and returns the server's
            // text as is, or an empty string on any failure.
            string request = _core.GetRand_b64(33);

            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}fetch_lounges.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/fetchLounges");
                    var responseData = web.UploadData($@"{baseUrl}fetch_lounges.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// サーバーから疎通確認を行う。
        /// </summary>
        /// <remarks>
        /// 自身が確認対象のリストに入っていなければ、その場で対象リストに入れて次回から疎通確認に含める
        /// </remarks>
        /// <returns>疎通確認結果</returns>
        public bool CheckReachable(int port)
        {
            // The port is appended as five decimal digits (8080 becomes "08080") after the common
            // header. The server is expected to probe that port.
            string request = _core.GetRand_b64(33);

            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            request += port.ToString("D5");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                bool result = false;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}check_reachable.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/checkReachable");
                    var responseData = web.UploadData($@"{baseUrl}check_reachable.php", Encoding.UTF8.GetBytes(targetString));
                    // The pattern is unanchored, so any response containing "success" or "Success"
                    // yields true. A network or server error leaves result false.
                    result = (new Regex(@"(S|s)uccess").Match(Encoding.UTF8.GetString(responseData)).Success);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 部屋を登録する
        /// </summary>
        /// <returns>登録成功フラグ</returns>
        public bool RegisterMatch(int port, int key, string roomName, string mission, string pass = null, int observerMax = 0, bool isCoopMode = false, bool isForBeginner = false)
        {
            // Field order after the common header: the local IPv4 list, the port (D5), the key
            // (x8), the room name, the password marker, the mission, the observer limit (D2), coop
            // and beginner flags as "1" or "0", the UTC time (x16), and the game type (x1).
            if (!_core.IsConnectSuccessed()) return false;
            string request = _core.GetRand_b64(33);

            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            string targetString = string.Empty;
            // Each non-empty local address is followed by a comma, so the joined list always ends
            // with a comma, or is empty when there are none. It is then packed with argument 99.
            foreach (string ip in Thrts3Networking.Instance.GetLocalIPv4())
            {
                if (ip.Length > 0)
                {
                    targetString += ip + ",";
                }
            }
            request += Core.packString_D2(targetString, 99);

            request += port.ToString("D5");
            // Negative keys are formatted as two's-complement hex, so -1 becomes "ffffffff".
            request += key.ToString("x8");
            request += Core.packString_D2((string.IsNullOrEmpty(roomName) ? "testRoom" : roomName), 99);
            // Only whether a password was given reaches the server, as the fixed marker "***"
            // versus an empty field. The password text itself is never sent.
            request += Core.packString_D2((string.IsNullOrEmpty(pass) ? string.Empty : "***"), 99);
            request += Core.packString_D2((string.IsNullOrEmpty(mission) ? "testMission" : mission), 99);
            // D2 pads to two digits, so 5 becomes "05", and 100 or more widens the field to three
            // characters.
            request += observerMax.ToString("D2");
            request += isCoopMode ? "1" : "0";
            request += isForBeginner ? "1" : "0";
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");
            request += ((int)gameType).ToString("x1");

            // Reuses the IP-list variable for the encrypted body. The reset matters because an
            // encryption failure would otherwise post the IP list as the body.
            targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                bool isSuccess = false;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}submit_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/submitMatch");
                    var responseData = web.UploadData($@"{baseUrl}submit_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                    // Succeeds only if the whole reply is decimal digits, with an optional final
                    // newline that `$` tolerates. For example, "42" takes this branch, but "OK" or
                    // "ERROR..." leave isSuccess false.
                    if (new Regex("^[0-9]+$").Match(result).Length > 0)
                    {
                        // Replacing each digit run with itself ($&) leaves the text unchanged, so
                        // this parses the whole reply. A number beyond int range throws
                        // OverflowException, which the catch turns into false.
                        int resMatchID = int.Parse(Regex.Replace(result, "[0-9]+", "$&"));
                        // A new ID is adopted through JoinMatch, which also starts its log file. A
                        // reply equal to the current MatchID counts as success without re-joining.
                        if (resMatchID != MatchID)
                        {
                            isSuccess = JoinMatch(resMatchID);
                        }
                        else
                        {
                            isSuccess = true;
                        }
                    }
                }
                catch
                {
                }

                return isSuccess;
            }
        }

        /// <summary>
        /// ロビーのプレイヤー人数を更新する
        /// </summary>
        /// <param name="players">選択しているプレイヤー人数</param>
        /// <param name="observers">観戦者人数</param>
        public string SetInroomPlayerCount(int players, int observers = 0)
        {
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            // Counts are sent as single hex digits without padding: 10 becomes "a", but 17 becomes
            // "11" and widens the record.
            request += players.ToString("x1");
            request += observers.ToString("x1");
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");
            request += ((int)gameType).ToString("x1");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }

            // Returns the raw server text on success and an empty string when the request throws.
            // Only the connection check produces an "ERROR:" text here.
            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}set_inroom_count.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/inroomCount");
                    var responseData = web.UploadData($@"{baseUrl}set_inroom_count.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 部屋のタイムアウトを延長させないと各プレイヤーの準備がキャンセルされる。
        /// 長時間に渡る作戦会議など、ゲーム開始前に延々と誰かが準備完了を押してくれなさそうなときに使う
        /// </summary>
        public string Keepalive()
        {
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            // Unlike SetInroomPlayerCount, TransSelect and TransWait, this refuses to send while
            // MatchID is 0. It therefore needs RegisterMatch or JoinMatch to have run first.
            if (MatchID == InvalidMatchId) return $@"ERROR: Match not registered.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }

            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}keepalive_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/keepaliveMatch");
                    var responseData = web.UploadData($@"{baseUrl}keepalive_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// GO_SELECTのメッセージを受け取る。
        /// </summary>
        /// <param name="arg">未使用</param>
        public string TransSelect(object arg = null)
        {
            // Ignores its argument. The record is the common header framed by MatchID (x8), the
            // UTC time (x16) and the game type (x1), identical to TransWait apart from the
            // endpoint and user-agent.
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");
            request += ((int)gameType).ToString("x1");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }

            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}go_select.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/transSelect");
                    var responseData = web.UploadData($@"{baseUrl}go_select.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// GO_WAITのメッセージを受け取る。
        /// </summary>
        /// <param name="arg">未使用</param>
        public string TransWait(object arg = null)
        {
            // Same record and error handling as TransSelect. Only the target endpoint and
            // user-agent differ.
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");
            request += ((int)gameType).ToString("x1");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }

            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}go_wait.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/transWait");
                    var responseData = web.UploadData($@"{baseUrl}go_wait.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 部屋を閉じる
        /// </summary>
        public string CloseMatch()
        {
            // The room check comes before the connection check here, the reverse of Keepalive, so
            // an unregistered room reports that error even while disconnected.
            if (MatchID == InvalidMatchId) return $@"ERROR: Match not registered.{Environment.NewLine}";
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            // Upper-case hex, unlike the "x8" used elsewhere. For example, MatchID 255 is sent as
            // "000000FF" rather than "000000ff".
            request += MatchID.ToString("X8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}remove_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/removeMatch");
                    var responseData = web.UploadData($@"{baseUrl}remove_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 対戦部屋に入る
        /// </summary>
        /// <param name="matchID">対戦ID</param>
        /// <returns>対戦ID切り替え成功フラグ</returns>
        public bool JoinMatch(int matchID)
        {
            // Rejects 0 and negatives, so it can never select InvalidMatchId. On rejection,
            // MatchID and the log file stay as they were.
            if (matchID < 1)
            {
                return false;
            }
            MatchID = matchID;
            // Runs only after MatchID is updated, so the log file is initialised for the new ID.
            Thrts3Networking.Instance.InitLogFile(MatchID);
            return true;
        }

        /// <summary>
        /// 全員揃ったので、対戦をロックする
        /// </summary>
        public string LockMatch()
        {
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                targetString = _core.RsaEncrypt_b64(requestByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}lock_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/lockMatch");
                    var responseData = web.UploadData($@"{baseUrl}lock_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                    // A purely numeric reply, possibly with a trailing newline, is treated as a
                    // match ID and adopted through JoinMatch if it differs. Whatever JoinMatch
                    // returns, the raw reply is passed back to the caller.
                    if (new Regex("^[0-9]+$").Match(result).Length > 0)
                    {
                        int resMatchID = int.Parse(Regex.Replace(result, "[0-9]+", "$&"));
                        if (resMatchID != MatchID)
                        {
                            JoinMatch(resMatchID);
                        }
                    }
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 対戦を開始する
        /// </summary>
        /// <param name="players">各プレイヤーの情報（不要なら null）</param>
        public string StartMatch(IEnumerable<Player> players = null)
        {
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            var playersStr = string.Empty;
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            // With players, the header gets their count (D2) and a second encrypted block is
            // built. Without players, "00" is sent and the second block is the encryption of an
            // empty string.
            if (players != null)
            {
                // The sequence is enumerated twice, once by Count and once by OrderBy, so a lazily
                // generated sequence must give the same items both times.
                var playersCount = players.Count();
                request += playersCount.ToString("D2");
                var demoUserId = 1;
                foreach (var player in players.OrderBy(a => a.PlayerNo))
                {
                    var uid = player.UserID;
                    // COM players and any ID below 1000000 get numbers 1, 2, 3 in PlayerNo order.
                    // For example, PlayerNo 1 with ID 1234567, PlayerNo 2 as COM and PlayerNo 3
                    // with ID 5 are sent as 1234567, 1 and 2.
                    if (player.IsCom || uid < 1000000)
                    {
                        uid = demoUserId++;
                    }
                    playersStr += uid.ToString("x8");
                    playersStr += player.TeamNo.ToString("D2");
                    playersStr += player.PlayerNo.ToString("D2");
                    // Each player block is the ID (x8), the team (D2), the player number (D2) and
                    // the faction packed with argument 99, concatenated without a separator.
                    playersStr += Core.packString_D2(player.Faction, 99);
                }
            }
            else
            {
                request += "00";
            }
            request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                var playersByte = Encoding.UTF8.GetBytes(playersStr);
                targetString = _core.RsaEncrypt_b64(requestByte);
                // The header and the player list are encrypted separately and joined by "|". If
                // either encryption throws, the body is whatever was built before the failure,
                // possibly empty.
                targetString += "|" + _core.RsaEncrypt_b64(playersByte);
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}start_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/startMatch");
                    var responseData = web.UploadData($@"{baseUrl}start_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                    if (new Regex("^[0-9]+$").Match(result).Length > 0)
                    {
                        int resMatchID = int.Parse(Regex.Replace(result, "[0-9]+", "$&"));
                        if (resMatchID != MatchID)
                        {
                            JoinMatch(resMatchID);
                        }
                    }
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 必須プレイヤーの爆弾情報を設定する。
        /// </summary>
        /// <param name="playerBombs">
        /// プレイヤーID:([ユーザーID, 爆弾列])の爆弾情報を入れた辞書
        /// ユーザーIDが負数の時はCOMプレイヤーと見做す
        /// </param>
        /// <returns>DBスタートのレスポンス</returns>
        /// <exception cref="ArgumentException">爆弾情報表が null</exception>
        public string SetBombs(Dictionary<int, Tuple<int, string[]>> playerBombs)
        {
            // The connection check comes first, so a null dictionary returns the "ERROR:" text
            // while disconnected and throws ArgumentException only when connected.
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            var playersStr = string.Empty;
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            if (playerBombs != null)
            {
                // The count comes from LINQ's Count over the pairs and is equal to the
                // dictionary's entry count. Entries are then serialised in ascending player-number
                // key order.
                request += playerBombs.Count().ToString("D2");
                var demoUserId = 1;
                foreach (var playerBomb in playerBombs.OrderBy(a => a.Key))
                {
                    // A null entry or a null bomb list stops the method with an error string
                    // before any request is sent.
                    if (playerBomb.Value == null || playerBomb.Value.Item2 == null)
                    {
                        return "ERROR : bombs is null";
                    }
                    var uid = playerBomb.Value.Item1;
                    // IDs below 1000000, which include the negative IDs marking COM players, are
                    // renumbered 1, 2, 3 in key order, as in StartMatch.
                    if (uid < 1000000)
                    {
                        uid = demoUserId++;
                    }
                    playersStr += uid.ToString("x8");

                    // Each player's block is its ID (x8) followed by every bomb name packed with
                    // argument 99, so an empty array contributes the ID alone.
                    foreach (var bombKind in playerBomb.Value.Item2)
                    {
                        if (bombKind == null)
                        {
                            return "ERROR : bomb is null";
                        }
                        playersStr += Core.packString_D2(bombKind, 99);
                    }
                }
                // The timestamp is appended after the count, not after the bomb data, because the
                // bomb data travels in the second encrypted block.
                request += Core.GetUinxTime(DateTime.UtcNow).ToString("x16");

                string targetString = string.Empty;
                try
                {
                    var requestByte = Encoding.UTF8.GetBytes(request);
                    var playersByte = Encoding.UTF8.GetBytes(playersStr);
                    targetString = _core.RsaEncrypt_b64(requestByte);
                    targetString += "|" + _core.RsaEncrypt_b64(playersByte);
                }
                catch { }


                using (var web = new WebClient())
                {
                    string result = string.Empty;
                    try
                    {
                        web.Credentials = new CredentialCache
                        {
                            {
                                new Uri($@"{baseUrl}set_bombs.php"),
                                "Basic",
                                new NetworkCredential{ UserName = username, Password = password }
                            }
                        };
                        web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/setBombs");
                        var responseData = web.UploadData($@"{baseUrl}set_bombs.php", Encoding.UTF8.GetBytes(targetString));
                        result = Encoding.UTF8.GetString(responseData);
                    }
                    catch
                    {
                    }

                    return result;
                }
            }
            // Reached only when playerBombs is null, since every non-null path returns inside the
            // branch.
            throw new ArgumentException();
        }

        /// <summary>
        /// 対戦終了を報告する。
        /// </summary>
        /// <param name="winner">勝利側のチーム番号。</param>
        public string ReportMatch(int? winner)
        {
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";
            string request = _core.GetRand_b64(33);
            request += MatchID.ToString("x8");
            request += Core.packString_D2(_core.GetNick(), 32);
            request += _core.GetHash_b64();
            request += Core.Instance.GetPackedVersionInfo();
            // A value is sent as D2, so 1 becomes "01" and -1 becomes "-01". Null sends "00", the
            // same text as winner 0.
            if (winner.HasValue)
            {
                request += (winner ?? -1).ToString("D2");
            }
            else
            {
                request += "00";
            }

            // The stored non-empty UIDs are appended in set order, each preceded by "|". For
            // example, UIDs "a" and "b" give "|a|b".
            var playersStr = _playerUids.Where(a => a.Length > 0).Aggregate(string.Empty, (current, pUid) => current + ("|" + pUid));

            string targetString = string.Empty;
            try
            {
                var requestByte = Encoding.UTF8.GetBytes(request);
                // The UIDs follow the encrypted header unencrypted. They are already RSA output
                // from ComputeUid.
                targetString = _core.RsaEncrypt_b64(requestByte) + playersStr;
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}report_match.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/reportMatch");
                    var responseData = web.UploadData($@"{baseUrl}report_match.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// マップ名を記録する。SPの場合はシナリオ名、MPの場合はデフォルトシナリオ名＋サブシナリオ名を入れる。
        /// </summary>
        /// <param name="kind">マードマップシナリオタイトル（シナリオとサブシナリオを繋げたもの）</param>
        /// <param name="name">シナリオ名</param>
        public string SetMap(string kind, string name)
        {
            // Null arguments are rejected before the connection check, and this method's error
            // text has no trailing newline.
            if (kind == null || name == null) { return "ERROR : argument is null"; }
            if (!_core.IsConnectSuccessed()) return $@"ERROR: connect failed.{Environment.NewLine}";

            string request = _core.GetRand_b64(33);
            // In this record the hash comes before the nick and the MatchID after the version
            // info, unlike every other request here.
            request += _core.GetHash_b64();
            request += Core.packString_D2(_core.GetNick(), 32);
            request += Core.Instance.GetPackedVersionInfo();

            request += MatchID.ToString("x8");
            request += Core.packString_D2(kind, 99);
            request += Core.packString_D2(name, 99);

            string targetString = string.Empty;
            try
            {
                targetString = _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(request));
            }
            catch { }


            using (var web = new WebClient())
            {
                string result = string.Empty;
                try
                {
                    web.Credentials = new CredentialCache
                    {
                        {
                            new Uri($@"{baseUrl}set_map.php"),
                            "Basic",
                            new NetworkCredential{ UserName = username, Password = password }
                        }
                    };
                    web.Headers.Add("user-agent", $@"DalteNiaMyUseragent/setMap");
                    var responseData = web.UploadData($@"{baseUrl}set_map.php", Encoding.UTF8.GetBytes(targetString));
                    result = Encoding.UTF8.GetString(responseData);
                }
                catch
                {
                }

                return result;
            }
        }

        /// <summary>
        /// 対戦者uidの記録を初期化する
        /// </summary>
        public bool ClearUids()
        {
            // Clears only the UIDs and leaves MatchID and gameType in place. Always returns true.
            _playerUids.Clear();
            return true;
        }

        /// <summary>
        /// 文明とチーム番号に応じたUIDを計算する
        /// </summary>
        /// <param name="nick">対戦者ニックネーム</param>
        /// <param name="hash">ユーザーハッシュ</param>
        /// <param name="civ">文明</param>
        /// <param name="team">チーム番号</param>
        public string ComputeUid(string nick, string hash, string civ, int team)
        {
            // Neither overload makes an HTTP call. The random prefix means the same inputs give a
            // different ciphertext on each call. A null nick, hash or civ throws from this method,
            // because nothing here catches.
            string selectString = _core.GetRand_b64(33);
            // The length prefix counts UTF-8 bytes, not characters. For example, "abc" becomes
            // "03abc", while three kana become "09" followed by the kana.
            selectString += Encoding.UTF8.GetBytes(nick).Length.ToString("D2") + nick;
            selectString += hash;
            // D1 only sets a minimum width, so team 10 writes "10" and widens the record.
            selectString += team.ToString("D1");
            selectString += Encoding.UTF8.GetBytes(civ).Length.ToString("D2") + civ;

            return _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(selectString));
        }

        /// <summary>
        /// 文明とチーム番号に応じたUIDを計算する（ロビー作成時）
        /// </summary>
        /// <param name="civ">文明</param>
        /// <param name="team">チーム番号</param>
        public string ComputeUid(string civ, int team)
        {
            // Lobby-creation variant. It fills the nick and hash with fixed constants and builds
            // the same layout as the other overload. The seven-kana nick is 21 UTF-8 bytes, so its
            // prefix is "21".
            const string tempNick = "名無しの飲兵衛";
            const string tempHash = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

            string selectString = _core.GetRand_b64(33);
            selectString += Encoding.UTF8.GetBytes(tempNick).Length.ToString("D2") + tempNick;
            selectString += tempHash;
            selectString += team.ToString("D1");
            selectString += Encoding.UTF8.GetBytes(civ).Length.ToString("D2") + civ;

            return _core.RsaEncrypt_b64(Encoding.UTF8.GetBytes(selectString));
        }

        /// <summary>
        /// 選択UID（プレイヤーリストのUID）を追加する
        /// </summary>
        /// <param name="uid">選択UID</param>
        public void AddPlayer(string uid)
        {
            // Duplicates are ignored by the set. GetPlayerUidCount and ReportMatch skip empty
            // strings.
            _playerUids.Add(uid);
        }
        #endregion
    }
}
