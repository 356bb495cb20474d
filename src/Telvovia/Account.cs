/*
 * Client for an account web service, built on the shared Core singleton. Each operation builds a
 * payload string from a random base64 prefix, usually a hash, a length-prefixed nickname and
 * Core's packed version info. It RSA-encrypts the payload to base64 through Core and POSTs it with
 * WebClient under Basic credentials. Results switch Core between authed, auth-failed and
 * connect-failure states, store its serial and nick, and update the cached AccountInfo element.
 * SetName, GetAccountInfo, SetAccountNote and SetAccountSituation stop early unless Core holds a
 * serial, which ActivateAccount and RequestNewSerial can store.
 */
using System;
using System.Xml.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

namespace thrts3NetworkDLL.Telvovia {
	public class Account {
		static public readonly Account instance;
		public static Account Instance  { get { return instance; } }

		/// <summary>
		/// Runs once before Account is first used. The instance is built before utf8Encoding is
		/// assigned; that order works because the private constructor never uses the encoding.
		/// </summary>
		static Account() {
			instance = new Account();
			utf8Encoding = Encoding.UTF8;
		}

		const string baseUrl = "http://accounts.example/php/account/";
		const int MAX_DATA_LENGTH = 245;
		/// <summary>
		/// Captured from Core.Instance when the singleton is constructed and used by every request
		/// for hashing, random prefixes, encryption and state changes.
		/// </summary>
		Core core = Core.Instance;

		/// <summary>
		/// timeoutError and unknownError both begin with errorHeader, so GetAccountInfo's
		/// StartsWith check treats its own failure texts like server errors.
		/// </summary>
		const string errorHeader = "ERROR : ";
		const string timeoutError = "ERROR : TimeOut";
		const string unknownError = "ERROR : Unknown";

		/// <summary>
		/// These default to "anonymous" and an empty password and are sent as Basic credentials on
		/// every request.
		/// </summary>
		string username { get; set; }
		string password { get; set; }
		public XElement AccountInfo { get; private set; }
		public string Error { get; private set; }

		private Account() {
			username = "anonymous";
			password = string.Empty;
			// Placeholder account shown before any server data arrives; GetAccountInfo sets this
			// to null at its start and replaces it with the parsed response.
			AccountInfo = new XElement("account",
				new XElement("name", "名無しの司令官"),
				new XElement("id", 1),
				new XElement("num_match", 0),
				new XElement("num_win", 0),
				new XElement("rank", "外来人"),
				new XElement("rate", -1),
				new XElement("note", string.Empty)
				);
			// A null default proxy makes the WebClient requests connect directly rather than
			// through a system proxy.
			System.Net.WebRequest.DefaultWebProxy = null;
		}

		static Encoding utf8Encoding;

		/// <summary>
		/// Prefixes the UTF-8 byte count as at least two digits, optionally capped at bytes.
		/// Example: "abc" gives "03abc", and a 40-byte name with bytes = 32 gives "32" plus text
		/// decoded from the first 32 bytes.
		/// </summary>
		private string packString_D2( string str, int bytes = -1 ) {
			var arr = utf8Encoding.GetBytes( str );
			int len = ( bytes > 0 && arr.Length > bytes ) ? bytes : arr.Length;
			return len.ToString( "D2" ) + utf8Encoding.GetString( arr, 0, len );
		}

		/// <summary>
		/// Three-digit variant that also steps len back while the byte at len is a UTF-8
		/// continuation byte, so the cut never lands inside a character. Example: "名" is bytes E5
		/// 90 8D; with bytes = 2, len drops from 2 to 0 and the result is "000".
		/// </summary>
		private string packString_D3( string str, int bytes = -1 ) {
			var arr = utf8Encoding.GetBytes( str );
			int len = ( bytes > 0 && arr.Length > bytes ) ? bytes : arr.Length;
			while ( len < arr.Length && ( arr[len] & 0xC0 ) == 0x80 ) { len--; }
			return len.ToString( "D3" ) + utf8Encoding.GetString( arr , 0 , len );
		}



		/// <summary> Activate serial with account
		/// </summary>
		public bool ActivateAccount(string name, string serial) {
			if (name == null || serial == null) {
				return false;
			}
			// A null hash ends the call before anything is sent.
			string hashedSerial = core.GetHash_b64( serial );
			if(hashedSerial == null) {
				return false;
			}
			// Payload order: random prefix, hashed serial, packed name, version info, then
			// VersionKey / 1000 as at least two digits (12345 gives "12").
			string crypt = core.GetRand_b64(32);
			crypt += hashedSerial; 
			crypt += packString_D2(name);
			crypt += core.GetPackedVersionInfo();
			crypt += (core.VersionKey / 1000).ToString( "D2" );

			string data = string.Empty;
			// If encryption throws, data stays empty and the empty body is still uploaded.
			try {		var buf = Encoding.UTF8.GetBytes(crypt);
				data = core.RsaEncrypt_b64( buf );
			}catch	{
			}

			WebClient wc = new WebClient();
			string resText = string.Empty;
			string url = @"http://accounts.example/php/account/activate_account.php";
			bool flag = false;

			try {
				wc.Credentials = new CredentialCache {
					{ new Uri(url), "Basic", new NetworkCredential(username, password) },
				};
				wc.Headers.Add( "user-agent", "DalteNiaMyUseragent/activateAccount" );

				var res = wc.UploadData( url, Encoding.UTF8.GetBytes( data ) );
				resText = Encoding.UTF8.GetString(res);

				// Success means "Success" or "success" appears anywhere in the response; only then
				// are serial and nick stored in Core.
				flag = Regex.Match(resText, "(S|s)uccess").Success;
				if ( flag ) {
					core.SetSerial( serial );
					core.SetNick( name );
					core.ChangeToAuthedState();
				} else {
					core.ChangeToAuthFailedState();
					this.Error = resText;
				}
			} catch {
				Core.Instance.ChangeToConnectFailureState();
			} finally {
				wc.Dispose();
			}
			return flag;
		}

		/// <summary> Rename the account.
		/// </summary>
		/// <returns>The current nick.</returns>
		/// <param name="str">New name.</param>
		public string SetName(string str) {
			// The 32-byte limit is checked before any network use; on rejection the current nick
			// is returned unchanged.
			if (Encoding.UTF8.GetBytes(str).Length > 32 ) {
				this.Error = "Arg. too long";
				return core.GetNick();
			}
			string url = @"http://accounts.example/php/account/rename_account.php";
			if ( ! core.HasSerial() ) {
				this.Error = "Serial invalid.";
				return core.GetNick();
			}
			string crypt = core.GetRand_b64(32);
			crypt += core.GetHash_b64();
			// The request carries the current nick followed by the new name, each packed and
			// capped at 32 bytes.
			crypt += packString_D2( core.GetNick(), 32 );
			crypt += core.GetPackedVersionInfo();
			crypt += packString_D2( str, 32 );

			string data = string.Empty;
			try {
				var buf = Encoding.UTF8.GetBytes(crypt);
				data = core.RsaEncrypt_b64(buf);
			}catch{
			}

			WebClient wc = new WebClient();
			string resText = string.Empty;
			try {
				wc.Credentials = new CredentialCache {
					{ new Uri(url), "Basic", new NetworkCredential(username, password) },
				};
				wc.Headers.Add("user-agent", "DalteNiaMyUseragent/renameAccount");

				var res = wc.UploadData( url, Encoding.UTF8.GetBytes(data) );
				resText = Encoding.UTF8.GetString(res);


				// Only on success are the cached name element and Core's nick changed, so the
				// returned nick shows whether the rename took effect.
				if ( Regex.Match( resText , "(S|s)uccess").Success ) {
					this.AccountInfo?.Element("name").SetValue(str);
					core.SetNick(str);
				} else {
					this.Error = resText;
				}
			} catch {
				Core.Instance.ChangeToConnectFailureState();
			} finally {
				wc.Dispose();
			}
			return core.GetNick();
		}

		/// <summary> Request a new serial to associate with a username.
		/// </summary>
		/// <returns>The response text.</returns>
		public string RequestNewSerial( string app_info = null ) {
			string addr = "http://accounts.example/php/account/issue_serial.php";
			// Payload is random prefix, packed nick, version info and the current UTC Unix time as
			// 16 hex digits (1 would give "0000000000000001").
			string crypt = core.GetRand_b64( 33 );
			crypt += Core.packString_D2( core.GetNick(), 32 );
			crypt += core.GetPackedVersionInfo();
			crypt += Core.GetUinxTime( DateTime.UtcNow ).ToString( "x16" );

			string data = string.Empty;
			try {
				var buf = Encoding.UTF8.GetBytes(crypt);
				data = core.RsaEncrypt_b64(buf);
			} catch {
			}

			WebClient wc = new WebClient();
			string resText = string.Empty;
			try {
				wc.Credentials = new CredentialCache {
					{ new Uri(addr), "Basic", new NetworkCredential(username, password) },
				};
				wc.Headers.Add("user-agent", "DalteNiaMyUseragent/applySerial");

				var res = wc.UploadData( addr, Encoding.UTF8.GetBytes( data ) );
				resText = Encoding.UTF8.GetString(res);
				// The response is decrypted through Core and stored as the serial only if it is
				// four hyphen-separated groups of four uppercase letters or digits, such as
				// "AB12-CD34-EF56-GH78". The method returns the raw response text, not the serial.
				string cand = Encoding.UTF8.GetString( core.RsaDecrypt_b64( resText ) );
				if ( Regex.Match( cand , "^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$" ).Length > 0) {
					Core.Instance.SetSerial(cand);
				}
			} catch {
				Core.Instance.ChangeToConnectFailureState();
			} finally {
				wc.Dispose();
			}
			return resText;
		}

		/// <summary> Authorized.
		/// </summary>
		public bool AuthAccount( string append_info = null ) {
			// Returns true without contacting the server.
			return true;
		}

		class ClientConnection {
			public bool flag;
			public WebClient wc;
			public string url;
			public string crypt;
			public string resText;
			public Account account;
		}

		public XElement GetAccountInfo() {
			string url = "http://accounts.example/php/account/get_account_info.php";

			if ( ! core.HasSerial() ) {
				Core.Instance.ChangeToAuthFailedState();
				return null;
			}

			string crypt = core.GetRand_b64( 32 );
			crypt += core.GetHash_b64();
			crypt += packString_D2( core.GetNick(), 32 );
			crypt += core.GetPackedVersionInfo();

			string data = string.Empty;
			try {
				var buf = Encoding.UTF8.GetBytes( crypt );
				data = core.RsaEncrypt_b64( buf );
			} catch {
			}

			WebClient wc = new WebClient();
			string resText = string.Empty;

			bool flag = true;
			// Clearing this first means any failed fetch leaves AccountInfo null, so
			// GetAccountNote then returns null.
			AccountInfo = null;
			try {
				bool timeout = false;
				// The worker does the upload. It sets flag false when the reply starts with
				// errorHeader; on an exception it fills resText with error details and raises
				// timeout to stop the polling loop.
				Thread th = new Thread( () => {
					try {
						CredentialCache cc = new CredentialCache();
						cc.Add(
							new Uri(url), "Basic", new NetworkCredential(username, password));


						wc.Credentials = cc;
						wc.Headers.Add("user-agent", "DalteNiaMyUseragent/getAccountInfo");

						var res = wc.UploadData(url, Encoding.UTF8.GetBytes(data));
						resText = Encoding.UTF8.GetString(res);
						flag = ! resText.StartsWith( errorHeader );
					} catch ( Exception e ) {
						resText = unknownError + Environment.NewLine + e.Message + ";" + Environment.NewLine +
							e.Source + ";" + Environment.NewLine +
							e.StackTrace + ";" + Environment.NewLine +
							e.TargetSite + ";" + Environment.NewLine +
							e.ToString();
						timeout = true;
					}
				});
				th.Start();
				DateTime startAt = DateTime.Now;
				// Polls every millisecond. After 4000 ms, or once the worker signals failure,
				// resText is replaced by timeoutError and the worker is aborted.
				while ( th.IsAlive | timeout ) {
					Thread.Sleep( 1 );
					var period = DateTime.Now - startAt;
					if ( period.TotalMilliseconds > 4000 | timeout ) {
						timeout = true;
						resText = timeoutError + Environment.NewLine;
						th.Abort();
						break;
					}
				}
				// The state is set from flag before the timeout check. flag starts true, so a
				// failed worker first sets authed, which the thrown exception then turns into
				// connect failure.
				if ( flag ) {
					Core.Instance.ChangeToAuthedState();
				} else {
					Core.Instance.ChangeToAuthFailedState();
				}
				if ( timeout ) { throw new Exception( "Timeout" ); }
			} catch ( Exception e ) { 
				Core.Instance.ChangeToConnectFailureState();
				// Exception details are appended, so on the timeout path resText still starts with
				// errorHeader and the method returns null below.
				resText += e.Message + ";" + Environment.NewLine +
					e.Source + ";" + Environment.NewLine +
					e.StackTrace + ";" + Environment.NewLine +
					e.TargetSite + ";" + Environment.NewLine +
					e.ToString();
			} finally {
				wc.Dispose();
			}
			if ( resText.StartsWith( errorHeader ) ) {
				return null;
			}
			try {
				// If the body is not valid XML, the raw text is written to accountInfo.txt in the
				// working directory and the exception is rethrown.
				AccountInfo = XElement.Parse( resText );
			} catch ( Exception e ) {
				File.WriteAllText( "accountInfo.txt", resText );
				throw e;
			}
			return AccountInfo;
		}

		public bool SetAccountNote( string note = null ) {
			string url = "http://accounts.example/php/account/set_account_note.php";

			if ( ! core.HasSerial() ) {
				Core.Instance.ChangeToAuthFailedState();
				return false;
			}

			string crypt = core.GetRand_b64( 32 );
			crypt += core.GetHash_b64();
			crypt += packString_D2( core.GetNick(), 32 );
			crypt += core.GetPackedVersionInfo();

			string data = string.Empty;
			try {
				var buf = Encoding.UTF8.GetBytes(crypt);
				data = core.RsaEncrypt_b64(buf);
				// The note goes in a second encrypted block after "|", with a three-digit byte
				// prefix and a cut at 240 bytes on a character boundary. A null note sends only
				// the first block.
				if( note != null ) {
					var buf2 = Encoding.UTF8.GetBytes( packString_D3( note, 240 ) );
					data += "|" + core.RsaEncrypt_b64( buf2 );
				}
			} catch ( Exception e ) {
				// An encryption failure returns false before any request is made.
				return false;
			}

			WebClient wc = new WebClient();
			string resText = string.Empty;
			bool flag = false;


			try {
				bool timeout = false;

				Thread th = new Thread( () => {
					try {
						CredentialCache credential = new CredentialCache();
						credential.Add(
							new Uri(url), "Basic", new NetworkCredential(username, password));

						wc.Credentials = credential;
						wc.Headers.Add("user-agent", "DalteNiaMyUseragent/setAccountNote");

						var res = wc.UploadData(url, Encoding.UTF8.GetBytes(data));
						resText = Encoding.UTF8.GetString(res);

						flag = Regex.Match(resText, "(S|s)uccess").Success;
					} catch {
						timeout = true;
					}
				});
				th.Start();
				DateTime startAt = DateTime.Now;
				while ( th.IsAlive | timeout ) {
					Thread.Sleep( 1 );
					var period = DateTime.Now - startAt;
					// Same polling scheme as GetAccountInfo but with a 10-second limit; a timeout
					// or worker exception ends with connect-failure state and false.
					if ( period.TotalMilliseconds > 10000 | timeout ) {
						timeout = true;
						th.Abort();
						break;
					}
				}
				if ( timeout ) { throw new Exception( "Timeout" ); }
			} catch {
				Core.Instance.ChangeToConnectFailureState();
				flag = false;
			} finally {
				wc.Dispose();
			}
			if ( flag ) {
				// On success the cached note is updated. Passing a null note to SetElementValue
				// removes the element, so GetAccountNote then returns null.
				AccountInfo?.SetElementValue( "note", note );
			}
			return flag;
		}

		public bool SetAccountSituation( string situation ) {
			string url = "http://accounts.example/php/account/set_account_situation.php";

			// Unlike SetAccountNote, a missing serial returns false without changing Core's state.
			if ( ! core.HasSerial() ) {
				return false;
			}
			if ( ( situation == null || situation.Length < 1 ) ) {
				return false;
			}
			string crypt = core.GetRand_b64( 32 );
			crypt += core.GetHash_b64();
			crypt += packString_D2( core.GetNick(), 32 );
			crypt += core.GetPackedVersionInfo();

			string data = string.Empty;
			try {
				var buf = Encoding.UTF8.GetBytes(crypt);
				data = core.RsaEncrypt_b64(buf);
				if ( situation != null ) {
					// The situation text is packed and sent exactly as a note is in
					// SetAccountNote; the cached AccountInfo is not changed here.
					var buf2 = Encoding.UTF8.GetBytes( packString_D3( situation, 240 ) );
					data += "|" + core.RsaEncrypt_b64( buf2 );
				}
			} catch ( Exception e ) {
				return false;
			}
				
			WebClient wc = new WebClient();
			string resText = string.Empty;
			bool flag = false;
			try {
				bool timeout = false;
				Thread th = new Thread( () => {
					try {
						CredentialCache credential = new CredentialCache();
						credential.Add(
							new Uri(url), "Basic", new NetworkCredential(username, password));

						wc.Credentials = credential;
						wc.Headers.Add("user-agent", "DalteNiaMyUseragent/setAccountSituation");

						var res = wc.UploadData(url, Encoding.UTF8.GetBytes(data));
						resText = Encoding.UTF8.GetString(res);

						flag = Regex.Match(resText, "(S|s)uccess").Success;
					} catch {
						timeout = true;
					}
				});
				th.Start();
				DateTime startAt = DateTime.Now;
				// Polls with the same 10-second limit and failure handling as SetAccountNote.
				while ( th.IsAlive | timeout ) {
					Thread.Sleep( 1 );
					var period = DateTime.Now - startAt;
					if ( period.TotalMilliseconds > 10000 | timeout ) {
						timeout = true;
						th.Abort();
						break;
					}
				}
				if ( timeout ) { throw new Exception( "Timeout" ); }
			} catch {
				Core.Instance.ChangeToConnectFailureState();
				flag = false;
			} finally {
				wc.Dispose();
			}
			return flag;
		}

		public string GetAccountNote() {
			// The default placeholder's note holds an empty string, so it is not IsEmpty and this
			// method returns "" rather than null.
			if (AccountInfo == null || AccountInfo.IsEmpty) {
				return null;
			}
			var note = AccountInfo.Element("note");
			if( note == null || note.IsEmpty ) {
				return null;
			}
			return note.Value;
		}

	}

}//namespace
