/*
 * Builds an SJSON parse error that pinpoints a byte index: the constructor records where each line
 * starts, finds the line holding the index, and keeps nearby lines as context text, which Message
 * joins after the file name, line and error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stingray.Json
{
	public class ParseException : Exception
	{
		public override string Message
		{
			get { return string.Format("SJSON Parse Error at line {0} in {1}: {2}\n\n{3}", _line_number, _file_name, _error, string.Join("", _context)); }
		}

		public string FileName
		{
			set { _file_name = value; }
		}

		public ParseException(byte[] sjson, int index, string error)
		{
			_file_name = "(memory)";
			_error = error;
			_context = new List<string>();

			List<int> lines = new List<int>{0};
			for (int ii = 0; ii < sjson.Length; ++ii)
			{
				// lines.Count is the 1-based line of index, e.g. 1 in the first line; if index is
				// never reached it stays 0.
				if (ii == index) _line_number = lines.Count;
				if (sjson[ii] == '\n') lines.Add(ii + 1);
			}
			lines.Add(sjson.Length);

			for (int ii = _line_number - 2; ii <= _line_number + 2; ++ii)
			{
				// Skips rows outside the file; each kept row spans lines[ii] to lines[ii + 1],
				// newline included.
				if (ii < 0 || ii+1 >= lines.Count()) continue;
				int end = lines[ii + 1];
				int start = lines[ii];
				byte[] buffer = new byte[end - start];
				Array.Copy(sjson, start, buffer, 0, end - start);
				_context.Add(Encoding.UTF8.GetString(buffer));
			}
		}

		private string _file_name;
		private readonly string _error;
		private readonly int _line_number;
		private readonly List<string> _context;
	}
}
