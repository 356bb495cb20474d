/*
 * Holds the client's identity, its serial, nick and auth state, together with the crypto helpers
 * used to build server requests. The constructor loads an RSA key from embedded XML and reads the
 * assembly version. Requests are made from packString_D2 fields (a two-digit byte length, then the
 * text), SHA-256 hashes and random bytes in Base64, and RSA blocks. RsaDecrypt_b64 reverses
 * RsaEncrypt_b64 block by block.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace thrts3NetworkDLL.Telvovia {
	public class Core {
		/// <summary>
		/// Created once, when Core is first used. If the key resource is missing,
		/// GetManifestResourceStream gives null and the StreamReader throws, so the first access to
		/// Instance fails with a TypeInitializationException.
		/// </summary>
		static readonly Core instance = new Core();
		public static Core Instance { get { return instance; } }

		/// <summary>
		/// Only the ChangeTo methods move this state, and a new instance starts in None.
		/// </summary>
		enum State { None, Authed, AuthFailed, ConnectFailure }

		const string keyResource = "thrts3NetworkDLL.Telvovia.rsaKey.xml";
		/// <summary>
		/// For a 2048-bit key, PKCS#1 v1.5 can carry at most 256 − 11 = 245 bytes in one block.
		/// </summary>
		const int MAX_DATA_LENGTH = 245;
		/// <summary>
		/// Four groups of four uppercase letters or digits joined by hyphens, 19 characters in all;
		/// lowercase letters do not match.
		/// </summary>
		static readonly Regex serialPattern = new Regex( "^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$" );
		static readonly Encoding utf8Encoding = Encoding.UTF8;

		readonly string rsaKeyXml;
		readonly Version version;
		State state = State.None;
		string serial = null;
		string nick = string.Empty;

		private Core() {
			var asm = typeof( Core ).Assembly;
			using ( var reader = new StreamReader( asm.GetManifestResourceStream( keyResource ) ) ) {
				rsaKeyXml = reader.ReadToEnd();
			}
			version = asm.GetName().Version;
		}

		/// <summary> The library's version as one number: major, minor and build in two digits each.
		/// </summary>
		public int VersionKey {
			// Version 1.2.3 gives 10203. A minor or build number above 99 runs into the next
			// field.
			get { return version.Major * 10000 + version.Minor * 100 + version.Build; }
		}

		public string GetPackedVersionInfo() {
			// ToString(3) gives "major.minor.build", so 1.2.3 packs to "051.2.3".
			return packString_D2( version.ToString( 3 ) );
		}

		public static string packString_D2( string str, int bytes = -1 ) {
			var arr = utf8Encoding.GetBytes( str );
			// The prefix counts UTF-8 bytes, not characters: "héllo" is 6 bytes and packs to
			// "06héllo". A positive bytes argument cuts the byte array, which can split a
			// multi-byte character. Above 99 bytes the prefix becomes three digits.
			int len = ( bytes > 0 && arr.Length > bytes ) ? bytes : arr.Length;
			return len.ToString( "D2" ) + utf8Encoding.GetString( arr, 0, len );
		}

		public static long GetUinxTime( DateTime time ) {
			// A DateTime of unspecified kind is treated as local time. The cast drops fractions of
			// a second toward zero.
			return (long)( time.ToUniversalTime() - new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc ) ).TotalSeconds;
		}

		public string GetRand_b64( int length ) {
			var buf = new byte[length];
			using ( var rng = RandomNumberGenerator.Create() ) {
				rng.GetBytes( buf );
			}
			// Base64 of n bytes is 4·ceil(n/3) characters; 32 random bytes give 44.
			return Convert.ToBase64String( buf );
		}

		public string ComputeHash_b64( byte[] data ) {
			using ( var sha = SHA256.Create() ) {
				// SHA-256 is 32 bytes, so the result is always 44 Base64 characters.
				return Convert.ToBase64String( sha.ComputeHash( data ) );
			}
		}

		/// <summary> Hash of a serial; null when the text is not a serial.
		/// </summary>
		public string GetHash_b64( string serial ) {
			if ( serial == null || ! serialPattern.IsMatch( serial ) ) {
				return null;
			}
			return ComputeHash_b64( utf8Encoding.GetBytes( serial ) );
		}

		public string GetHash_b64() {
			return GetHash_b64( serial );
		}

		public void SetSerial( string str ) { serial = str; }
		public bool HasSerial() { return ! string.IsNullOrEmpty( serial ); }
		public void SetNick( string str ) { nick = str; }
		public string GetNick() { return nick; }

		public void ChangeToAuthedState() { state = State.Authed; }
		public void ChangeToAuthFailedState() { state = State.AuthFailed; }
		public void ChangeToConnectFailureState() { state = State.ConnectFailure; }
		public bool IsAuthed() { return state == State.Authed; }
		/// <summary>
		/// AuthFailed counts as a connection that worked, because the server answered; None and
		/// ConnectFailure give false.
		/// </summary>
		public bool IsConnectSuccessed() { return state == State.Authed || state == State.AuthFailed; }

		/// <summary> RSA-2048 (PKCS#1 v1.5) of the data in blocks of MAX_DATA_LENGTH bytes, joined and Base64-encoded.
		/// </summary>
		public string RsaEncrypt_b64( byte[] data ) {
			using ( var rsa = CreateRsa() ) {
				var blocks = new MemoryStream();
				int pos = 0;
				// The do-while encrypts one block even for empty data. 500 bytes are split 245 +
				// 245 + 10, giving 3 × 256 = 768 cipher bytes and 1024 Base64 characters.
				do {
					int len = Math.Min( MAX_DATA_LENGTH, data.Length - pos );
					var block = new byte[len];
					Array.Copy( data, pos, block, 0, len );
					var crypt = rsa.Encrypt( block, RSAEncryptionPadding.Pkcs1 );
					blocks.Write( crypt, 0, crypt.Length );
					pos += len;
				} while ( pos < data.Length );
				return Convert.ToBase64String( blocks.ToArray() );
			}
		}

		public byte[] RsaDecrypt_b64( string str ) {
			using ( var rsa = CreateRsa() ) {
				var crypt = Convert.FromBase64String( str );
				int size = rsa.KeySize / 8;
				var plain = new MemoryStream();
				// Each block must be exactly KeySize/8 bytes. A decoded length that is not a
				// multiple of that makes Array.Copy throw on the last block.
				for ( int pos = 0; pos < crypt.Length; pos += size ) {
					var block = new byte[size];
					Array.Copy( crypt, pos, block, 0, size );
					var data = rsa.Decrypt( block, RSAEncryptionPadding.Pkcs1 );
					plain.Write( data, 0, data.Length );
				}
				return plain.ToArray();
			}
		}

		/// <summary>
		/// Builds a new RSA object from the stored XML on every call; the callers' using blocks
		/// dispose it.
		/// </summary>
		RSA CreateRsa() {
			var rsa = RSA.Create();
			rsa.FromXmlString( rsaKeyXml );
			return rsa;
		}
	}
}
