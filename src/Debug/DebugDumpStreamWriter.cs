/*
 * Buffers debug text in a StringBuilder and appends it to a file under a relative "log" directory,
 * and each new file starts with a timestamp line and a blank line. Text builds up until the buffer
 * would reach Capacity or Flush is called. Close flushes and clears the file name, after which
 * Write and Flush do nothing.
 */
using System;
using System.IO;
using System.Text;

namespace thrts3NetworkDLL.Debug
{
	internal class DebugDumpStreamWriter
	{
		private const Int32 Capacity = 65536;

		private readonly System.Text.StringBuilder _log;
		private string _filename;
		public string FileName { get { return _filename; }
			set
			{ }
		}

		private readonly string logDir = "log";

        public DebugDumpStreamWriter( string filename )
        {
			if ( !Directory.Exists ( logDir ) )
			{
				Directory.CreateDirectory ( logDir );
			}

			_filename = logDir + "/" + filename;

			_log = new StringBuilder ( Capacity );

			// The writer is opened without append, so an existing file of the same name is
			// truncated and each instance starts a fresh log.
			var writer = new StreamWriter ( _filename );
			writer.WriteLine ( DateTime.Now.ToString () );
			writer.WriteLine ();
			writer.Close ();
        }
		public void WriteLine ( string str )
		{
			Write ( str );
			Write ( Environment.NewLine );
		}
		public void WriteLine()
		{
			Write ( Environment.NewLine );
		}
		public void Write ( string str )
		{
			if ( _filename == null ) return;

			// Flushes before appending when the total would reach Capacity; e.g. 65530 buffered
			// plus 10 new is 65540, so the old text is written out first.
			if ( _log.Length + str.Length >= Capacity ) Flush ();
			_log.Append ( str );
		}
		public void Flush()
		{
			if ( _filename == null ) return;

			var writer = new StreamWriter ( _filename, true );
			writer.Write ( _log.ToString () );
			writer.Close ();
			_log.Clear ();
		}
		public void Close()
		{
			Flush ();
			_filename = null;
		}
	}
}
