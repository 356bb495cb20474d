/*
 * Keeps one static dump writer that records per-frame input payloads and timestamped messages as
 * text. InitInputDumpFile must run first; until then, every dump, log and flush call returns
 * without output. Calling it again closes the previous writer before opening a new file.
 */
using System;
using System.Linq;
using thrts3NetworkDLL.Network;

namespace thrts3NetworkDLL.Debug
{
	internal class DumpInput
	{
		private static readonly DumpInput instance = new DumpInput ();
		public static DumpInput Instance
		{
			get { return instance; }
		}

		private static DebugDumpStreamWriter _ds;

		private static string _inputDumpFileName;
		public static string FileName {
			get { return _inputDumpFileName; }
			set
			{ }
		}

		private DumpInput () { _inputDumpFileName = string.Empty; }

		public static void InitInputDumpFile ( int uID, int pID, int mID )
		{
			var name = String.Empty;

			// Puts mID before uID, each as four hex digits; e.g. mID 1 and uID 255 give
			// InputDump_0001_00FF.log.
			name += "_" + mID.ToString ( "X4" );
			name += "_" + uID.ToString ( "X4" );

			_inputDumpFileName = "InputDump" + name + ".log";
			if ( _ds != null )
			{
				_ds.Close ();
				_ds = null;
			}
			_ds = new DebugDumpStreamWriter ( _inputDumpFileName );
		}

		public static void DumpInputParam ( InputParameter param )
		{
			if ( _ds == null )
			{
				return;
			}
			// Any exception while dumping is caught and dropped, so a failed dump does not reach
			// the caller.
			try
			{
				// The header frame is the shared DefaultFrameNum, and payloads are listed by
				// ascending PlayerId.
				_ds.WriteLine ( "gameFrame:\t" + InputPayload.DefaultFrameNum.ToString () );
				_ds.WriteLine ( "inputs:" );

				foreach (
					var p in
						param.Inputs.OrderBy ( x => x.PlayerId ) )
				{
					_ds.WriteLine ( "\tPlayer:\t" + p.PlayerId.ToString ( "D2" ) +
						" [ " + p.UserId.ToString ( "x4" ) + " ]" );
					_ds.WriteLine ( "\tFrameNum:\t " + p.FrameNum.ToString ( "D2" ) );
					int i = 0;

					// 16進表記に直してログ出力する
					foreach ( var b in p.Serialize () )
					{
						// Each serialized byte becomes two hex digits, with a space after every 4
						// bytes and a line break after every 64.
						_ds.Write ( b.ToString ( "X2" ) );
						if ( i % 4 == 3 )			_ds.Write ( " " );
						if ( i % 64 == 63 )			_ds.WriteLine ();
						i++;
					}
					_ds.WriteLine ();
				}
			}
            catch( Exception )
            {
            }
		}

		public static void WriteLog ( string str )
		{
			if ( _ds == null )
			{
				return;
			}
			_ds.WriteLine ( "[ " + DateTime.Now.ToString ( "HH:mm:ss:fff" ) + " ] " + str );
		}

		public static void Flush()
		{
			if ( _ds == null )
			{
				return;
			}
			_ds.Flush ();
		}

		/// <summary>
		/// Leaves _ds set; the closed writer has no file name, so later writes through it are
		/// ignored until InitInputDumpFile replaces it.
		/// </summary>
		public static void Close() {
			if ( _ds != null )
			{
				_ds.Close ();
			}
		}
	}

}
