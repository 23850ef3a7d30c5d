using System;
using System.Collections.Generic;
using Stingray.Json;
using System.IO;
using System.Threading;

namespace Stingray.WwiseExporter
{
	public class WwiseUtils
	{
		/// <summary>
		/// Any exception is retried, not only a locked file, every 50 ms for about sleep_time ms.
		/// Returns null if no attempt succeeded.
		/// </summary>
		public static Dictionary<string, object> TryJsonLoad(string path, int sleep_time = 15000)
		{
			Dictionary<string, object> dict = null;
			int sleep_count = 0;

			while (sleep_count < sleep_time)
			{
				try
				{ // Attempt to Read Json File
					dict = SJSON.LoadGeneric(path);
				}
				catch (System.Exception)
				{ // Deals with the case where the file is in use
					Thread.Sleep(50);
					sleep_count = sleep_count + 50;
					continue;
				}

				break;
			}

			return(dict);

		} // End of method TryJsonLoad

		/// <summary>
		/// Returns false if every attempt threw, or if the save reported CouldNotAccess. That
		/// second result is not retried.
		/// </summary>
		public static bool TryJsonSave(Dictionary<string, object> dict, string path, int sleep_time = 15000)
		{
			bool saved = false;
			int sleep_count = 0;

			while (sleep_count < sleep_time)
			{
				try
				{ // Attempt to Save Json File
					saved = !SJSON.Save(dict, path).CouldNotAccess;
				}
				catch
				{ // Deals with the case where the file is in use
					Thread.Sleep(50);
					sleep_count = sleep_count + 50;
					continue;
				}

				break;
			}

			return(saved);
		} // End of method TryJsonSave

	} // End of WwiseUtils
} // End of namespace
