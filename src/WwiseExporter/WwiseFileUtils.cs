using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Stingray.WwiseExporter
{
	/// <summary>
	/// Retries every 50 ms while the file is locked (IOException), up to about sleep_time ms; 15000
	/// gives 300 tries. Logs and returns null if no handle was ever acquired.
	/// </summary>
	public class WwiseFileUtils
	{
		/// Attempt to open a file multiple times only returning when we have a valid handle.
		public static FileStream TryOpenFile(string path, int sleep_time = 15000)
		{
			FileStream fs = null;
			int sleep_count = 0;

			while (sleep_count < sleep_time)
			{
				try
				{ // Attempt to acquire exclusive write lock
					fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException) 
				{
					Thread.Sleep(50);
					sleep_count = sleep_count + 50;
                    continue;
                }
				catch
				{
					Console.WriteLine("Error: Failed to open file {0}.", path);
					return(null);
				}

                break;
            }


            if (fs == null)
            {
				Console.WriteLine("Error: Failed to open file {0}.", path);
			}

			return(fs);
		}
	}
	
}
