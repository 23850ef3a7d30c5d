using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Stingray.WwiseExporter
{
	/// <summary>
	/// Combined file layout is a 4-byte version, then one section per platform: a 32-byte
	/// zero-padded ASCII name, an 8-byte size, then that many data bytes. A 1000-byte bank
	/// therefore takes 1040 bytes.
	/// </summary>
	public class WwisePlatformBinaryExport
	{
	//--------------------------------------------------------------------------
		private struct ExportItem
		{
			public string platform;
			public ulong  data_size;
			/// <summary>
			/// Offset of the section's name field, so copying from here keeps a section's header
			/// together with its data.
			/// </summary>
			public long header_offset;
		};

	//--------------------------------------------------------------------------
		private const uint latest_version = 1;

	//--------------------------------------------------------------------------
		private const int header_platform_length = 32;
		/// <summary>
		/// Size of the version field that opens the file. Section offsets count from the file
		/// start, so header_offset minus this is the byte length of all sections before it.
		/// </summary>
		private const int file_header_length = 4;

	//--------------------------------------------------------------------------
		private static bool WriteBankHeader(BinaryWriter writer, string platform, long data_length)
		{
			// Names longer than 32 bytes don't fit. A name of exactly 32 is written with no
			// terminating zero.
			if (platform.Length > header_platform_length) return(false);

			var encoding = new System.Text.ASCIIEncoding();

			byte[] platform_name = new byte[header_platform_length];

			// Unused bytes of the fresh array stay zero, which the reader strips with Trim('\0').
			encoding.GetBytes(platform, 0, platform.Length, platform_name, 0);

			writer.Write(platform_name, 0, WwisePlatformBinaryExport.header_platform_length);
			// Written as 8 bytes to match the ReadBytes(8) in find_platform_export_items.
			writer.Write((ulong)data_length);

			return(true);
		}

	//--------------------------------------------------------------------------
		private static void CopySourceToDest(FileStream fs_in, BinaryWriter bw_out, int bytes_to_read)
		{
			var bytes_left = (int)(fs_in.Length - fs_in.Position);

			if (bytes_to_read > bytes_left)
			{
				bytes_to_read = bytes_left;
			}

			var buffer_size = 1 << 16; // 64kb
			var buffer = new byte[buffer_size];

			// Read may return fewer bytes than asked, so the loop runs until the count is used up.
			while (bytes_to_read > 0)
			{
				var bytes_read = fs_in.Read(buffer, 0, Math.Min(bytes_to_read, buffer_size));
				bytes_to_read -= bytes_read;
				bw_out.Write(buffer, 0, bytes_read);
			}
		}

	//--------------------------------------------------------------------------
		private static bool find_platform_export_items(FileStream fs_out, BinaryReader br_out, string platform, List<ExportItem> items)
		{
			var acceptable_platforms = new HashSet<string>() { "win32", "ios", "android", "ps4", "xb1" };

			// Expects the stream just past the version field. Walks the headers by seeking over
			// each data block and lists sections in file order. A size that runs past the end
			// simply ends the walk.
			while (fs_out.Position < fs_out.Length)
			{
				var item = new ExportItem();

				item.header_offset = fs_out.Position;

				item.platform = new string(br_out.ReadChars(WwisePlatformBinaryExport.header_platform_length)).Trim('\0');

				// Any name outside the set above marks the whole file as one this code can't read.
				if (!acceptable_platforms.Contains(item.platform))
				{
					// Not a valid export file (or one we can deal with, bail out).
					return(false);
				}

				item.data_size = System.BitConverter.ToUInt64(br_out.ReadBytes(8), 0);
				items.Add(item);

				fs_out.Seek((long)item.data_size, SeekOrigin.Current);
			}

			return(true);
		}

	//--------------------------------------------------------------------------
		private static uint read_header_version(BinaryReader br_out)
		{
			return(br_out.ReadUInt32());
		}

	//--------------------------------------------------------------------------
		private static void CloseAndDelete(BinaryReader reader, string path)
		{
			// Closing the reader also releases the FileShare.None handle, which must happen before
			// the delete.
			reader.Close();
			System.IO.File.Delete(path);
			Console.WriteLine("Info: Deleted stale export: {0}", path);
		}

	//--------------------------------------------------------------------------
		public static void RemoveExport(string platform, string path)
		{
			// NOTE: There is no recourse here if we fail to open the output file
			// as the exporter will have continued to have the handle open
			// for writing. Whilst we know the handle was acquired (from the above
			// call) the resulting file is invalid so we need to delete it anyway.

			using (var fs_out = WwiseFileUtils.TryOpenFile(path))
			{
				// Removes one platform's section and keeps the rest. The whole file is deleted on
				// a version mismatch, unreadable sections, or when this platform is the only
				// section. If the platform is absent, the file is left as is.
				if (fs_out == null) return;

				try
				{
					using (var br_out = new BinaryReader(fs_out, new System.Text.ASCIIEncoding()))
					{
						var header_version = read_header_version(br_out);

						if (header_version != WwisePlatformBinaryExport.latest_version)
						{
							// Format change, simply delete the file.
							// NOTE: We no longer will export this platform, so clean up.
							Console.WriteLine("Info: Header version missmatch in {0}", path);
							CloseAndDelete(br_out, path);
							return;
						}

						var items = new List<ExportItem>();

						var exports_found = find_platform_export_items(fs_out, br_out, platform, items);

						if (!exports_found)
						{
							Console.WriteLine("Info: Couldn't find platform {0} for {1}", platform, path);
							CloseAndDelete(br_out, path);
							return;
						}

						if (items.Count == 1 && items[0].platform == platform)
						{
							Console.WriteLine("Info: Platform {0} only platform in {1}", platform, path);
							CloseAndDelete(br_out, path);
							return;
						}

						// Look to see if we have the platform to be exported in our list.
						var found_index = items.FindIndex(item => item.platform == platform);

						if (found_index == -1) return;

						// Create a temporary file to write the new bank and copy over from
						// the original until we hit the platform export to be deleted.
						var temp_file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetTempFileName());

						using (FileStream fs_temp = new FileStream(temp_file, FileMode.Create, FileAccess.ReadWrite))
						{
							using (var bw_temp = new BinaryWriter(fs_temp, new System.Text.ASCIIEncoding()))
							{
								// Must be (obviously) written first.
								bw_temp.Write(latest_version);

							// Copy over everything upto and including the version (first 4 bytes).
							// Copy over everything after the platform we wish to remove
							// (so everything that precedes, in time, then everything thereafter).
								if (found_index != 0)
								{
									// Sections before the removed one run from byte 4 up to its
									// header_offset. For example, an offset of 1044 copies 1040
									// bytes.
									fs_out.Position = WwisePlatformBinaryExport.file_header_length; // Skip header.

									var export_item = items[found_index];
									CopySourceToDest(fs_out, bw_temp, (int)export_item.header_offset - file_header_length);
								}

								// Copying from the next section's header to the end drops the
								// removed section in a single step.
								if (found_index != items.Count - 1)
								{
									var export_item = items[found_index + 1];

									fs_out.Position = export_item.header_offset;
									CopySourceToDest(fs_out, bw_temp, (int)(fs_out.Length - export_item.header_offset));
								}
							}
						}

						// Close both files before we work on them.
						br_out.Close();
						// Both handles must be closed before the delete and move, since the file
						// was opened with FileShare.None.
						fs_out.Close();

						System.IO.File.Delete(path);
						// Move fails if the target exists, so the old file is deleted first.
						System.IO.File.Move(temp_file, path);
						System.IO.File.Delete(temp_file);

						System.Console.WriteLine("Info: Clearing {0} platform data from {1}", platform, path);
					}
				}
				catch (Exception)
				{
					// Failures here are only logged; the caller is not told.
					System.Console.WriteLine("Error: Unable to remove {0} platform export from {1}. Ensure target is writable.", platform, path);
				}
			}
		}

	//--------------------------------------------------------------------------

	// The file system sucks, we cannot rely on File.Delete() to act synchronously so
	// we need to spin locking until the OS deleted the file as if we try and move something
	// over it we will fail. Bad user experience (setting, building data, sometimes random error).

		public static void SecureDelete(string path)
		{
			System.IO.File.Delete(path);

			int sleep_count = 0;

			// Polls every 100 ms. After more than 100 polls (about 10 seconds) it gives up with an
			// IOException.
			while (File.Exists(path)) {
				Thread.Sleep(100);
				sleep_count++;

				if (sleep_count > 100) throw new System.IO.IOException(String.Format("File.Delete() doesn't seem to work for {0}", path));
			}

		}
	//--------------------------------------------------------------------------
		public static void Export(string platform, string source_path, string dest_path)
		{
			// Attempt to open the file - this needs to be shared for data export as the buildserver
			// will hand multiple run-time (and thus export) instances to a single build. This is bad
			// but necessary to manage memory usage. In future we will be able to re-look at this.

			FileStream fs_out = null;
			// Writes source_path as platform's section in dest_path. It appends the section when
			// absent and truncates and rewrites it when it's the last one. Otherwise it rebuilds
			// the file with the other sections first and this one last. Errors end in a message
			// box rather than propagating.
			int sleep_count = 0;
			int sleep_time = 15000; // ms

			// Try opening file any x ms for y seconds.
			while (sleep_count < sleep_time)
			{
				try
				{ // Attempt to acquire exclusive write lock
					// Same retry rule as TryOpenFile: any non-IO failure returns at once.
					fs_out = new FileStream(dest_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				}
				catch (IOException)
				{
					Thread.Sleep(50);
					sleep_count = sleep_count + 50;
					continue;
				}
				catch
				{
					System.Console.WriteLine("Error: Failed to open destination file {0}.", dest_path );
					return;
				}

				break;
			}

			if (fs_out == null)
			{
				System.Console.WriteLine("Error: Failed to open destination file {0}.", dest_path );
				return;
			}

			try
			{
				using (var source_file = new FileStream(source_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
				using (var br_out   = new System.IO.BinaryReader(fs_out, new System.Text.ASCIIEncoding()))
				using (var bw_out   = new System.IO.BinaryWriter(fs_out, new System.Text.ASCIIEncoding()))
				{
					// An empty file, including one just created by OpenOrCreate, gets only the
					// version. The walk then finds no sections and the bank is appended.
					if (fs_out.Length == 0)
					{ // New file
						bw_out.Write(WwisePlatformBinaryExport.latest_version);
					}
					else // Existing file
					{ // Check header version
						var header_version = br_out.ReadUInt32();

						if (header_version != WwisePlatformBinaryExport.latest_version)
						{
							// Format change, simply delete the file.
							fs_out.SetLength(0);
							// SetLength(0) also pulls the position back to 0, so the version lands
							// at the start.
							bw_out.Write(WwisePlatformBinaryExport.latest_version);
						}							
					}
					
					// Ok find all of our platform exports and save them off.
					var items = new List<ExportItem>();
					// Reader and writer share fs_out's position, so after the walk the stream sits
					// at the end, where an append writes.
					var exports_found = find_platform_export_items(fs_out, br_out, platform, items);

					/////////////////////////////////////////////////////////////////
					// Override or append platform export.
					if (!exports_found)
					{
						// If our exports are invalid (someone has replaced the file) simply delete the file
						fs_out.SetLength(0);
						// Discards every existing section; only this platform remains.
						bw_out.Write(WwisePlatformBinaryExport.latest_version);

						// Write bank header - just as if we were creating a new file.

						if (!WriteBankHeader(bw_out, platform, source_file.Length))
						{
							System.Console.WriteLine("Error: Failed to write bank header for platform {0}.", platform);
							return;
						}

						// copy original bank file to resulting stingray_bank.
						CopySourceToDest(source_file, bw_out, (int)source_file.Length);
					}
					else
					{
						var found_index = items.FindIndex(item => item.platform == platform);

						// A last (or absent) section is at the tail, so truncating at its header
						// and appending replaces it without copying the other sections.
						if (found_index == -1 || found_index == items.Count - 1)
						{
							// Just append (or there is no existing export in which case we just append).
							// NOTE: If we are appending we need to blow away the rest of the file, as otherwise it will
							// confuse the reader in run-time. Setting the file length to 0 won't actually overwrite
							// the existing data.

							if (found_index != -1)
							{
								var export_item = items[found_index];
								// For example, with sections at 4 and 1044, replacing the second
								// sets the length to 1044 and writes the new header and data from
								// there.
								fs_out.SetLength(export_item.header_offset);
								fs_out.Position = fs_out.Length;
							}

							// Write bank header - just as if we were creating a new file.
							if (!WriteBankHeader(bw_out, platform, source_file.Length))
							{
								System.Console.WriteLine("Error: Failed to write bank header for platform {0}.", platform);
								return;
							}

							// copy original bank file to resulting stingray_bank.
							CopySourceToDest(source_file, bw_out, (int)source_file.Length);
						}
						else
						{
							// Try to support the writing of export that already exist in the file.
							// The idea with this is that we write a new stingray bank file that is constructed
							// once this version incriments we can safely check the version in the header and
							// always ensure we get rid of the old data whilst maintaining multi platform exports.

							// The new file is saved off as a temp file.
							var temp_file = dest_path + ".temp";

							// Keeping the temp file beside dest_path keeps the later move on the
							// same volume.
							if (File.Exists(temp_file))
							{ // Delete and spin until OS completes the operator.
								SecureDelete(temp_file);
							}

							try
							{
								// Create a temporary file to write the new bank and copy over from 
								// the original until we hit the platform export to be deleted.
								using (FileStream fs_temp = new FileStream(temp_file, FileMode.Create, FileAccess.ReadWrite))
								{
									using (var bw_temp = new BinaryWriter(fs_temp, new System.Text.ASCIIEncoding()))
									{
										// Must be (obviously) written first.
										bw_temp.Write(latest_version);

										// Copy over everything upto and including the version (first 4 bytes).
										// Copy over everything after the platform we wish to remove
										// (so everything that proceeds, in time, then everything thereafter).
										if (found_index != 0) {
											// Sections before and after the replaced one are
											// copied unchanged and the new section goes last, so
											// this platform moves to the end of the file.
											fs_out.Position = WwisePlatformBinaryExport.file_header_length; // Skip header.

											var export_item = items[found_index];
											CopySourceToDest(fs_out, bw_temp, (int)export_item.header_offset - file_header_length);
										}

										// found_index isn't the last index on this branch, so
										// found_index + 1 exists.
										var next_export_item = items[found_index + 1];
										fs_out.Position = next_export_item.header_offset;
										CopySourceToDest(fs_out, bw_temp, (int)(fs_out.Length - next_export_item.header_offset));


										// Write bank header and copy original file in.
										if (!WriteBankHeader(bw_temp, platform, source_file.Length)) {
											string error = String.Format("Error: Failed to write bank header for platform {0}.", platform);
											throw new IOException(error);
										}

										// Copy original bank file to resulting stingray_bank.
										CopySourceToDest(source_file, bw_temp, (int)source_file.Length);
									}
								}

								// Close before we work on it.
								bw_out.Close();
								// Every handle on dest_path must be released here so SecureDelete
								// and Move below can act on it.
								br_out.Close();
								fs_out.Close();

								// NOTE: On windows File.Delete() and Move() run asynchromously and require us to wait
								// until the OS has deleted (or moved it). This creates a better user experiece whilst exporting and building.

							}
							catch (Exception e)
							{ // Delete and rethrow, this handles the case that we failed
							  // before the Close() which would otherwise lock this file.
								string error = String.Format("Error: Unable to create temporary Stingray Bank file {0}.\n", temp_file);
								error = error + e.GetType().ToString() + ", " + e.Message;
								System.Windows.Forms.MessageBox.Show(error, "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
								throw;
							}

							// On successful export of a new file we delete the old and move the temporary over.
							SecureDelete(dest_path);

							try
							{
								System.IO.File.Move(temp_file, dest_path);
							}
							catch (Exception e)
							{
								string error = String.Format("Error: Unable to move {0} to {1}.\n", temp_file, dest_path);
								error = error + e.GetType().ToString() + ", " + e.Message;
								System.Windows.Forms.MessageBox.Show(error, "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
							}

							// A temp file still present means the move didn't happen. The
							// IOException reaches the outer handler's message box.
							if (System.IO.File.Exists(temp_file))
							{
								throw new IOException(String.Format("Failed deleting file: {0}.", temp_file));
							}

						}
					}

				} // using - dispose of binary writer and reader, close output file
			} // try
			catch (Exception e)
			{
				// A source that fails to open leaves fs_out outside the using blocks, so it is closed here.
				fs_out.Close();
				string error = String.Format("Error: Unable to export Stingray Bank to {0}. Ensure target is writable.\n", dest_path);
				error = error + e.GetType().ToString() + ", " + e.Message;
				System.Windows.Forms.MessageBox.Show(error, "Export error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
