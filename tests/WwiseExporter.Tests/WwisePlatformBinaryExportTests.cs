using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Stingray.WwiseExporter;
using Xunit;

namespace Stingray.WwiseExporter.Tests
{
	public class WwisePlatformBinaryExportTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly string _bank;

	//--------------------------------------------------------------------------
		public WwisePlatformBinaryExportTests()
		{
			Directory.CreateDirectory(_dir);
			_bank = Path.Combine(_dir, "combined.bank");
		}

	//--------------------------------------------------------------------------
		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

	//--------------------------------------------------------------------------
		/// Writes a source bank of the given bytes and returns its path.
		private string Source(string platform, params byte[] data)
		{
			var path = Path.Combine(_dir, platform + ".bnk");
			File.WriteAllBytes(path, data);
			return(path);
		}

	//--------------------------------------------------------------------------
		private static byte[] Section(string platform, params byte[] data)
		{
			var name = new byte[32];
			Encoding.ASCII.GetBytes(platform, 0, platform.Length, name, 0);
			return(name.Concat(BitConverter.GetBytes((ulong)data.Length)).Concat(data).ToArray());
		}

	//--------------------------------------------------------------------------
		private static byte[] Combined(uint version, params byte[][] sections)
		{
			return(sections.Aggregate(BitConverter.GetBytes(version).AsEnumerable(), (all, section) => all.Concat(section)).ToArray());
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void ExportAppendsReplacesAndRebuilds()
		{
			WwisePlatformBinaryExport.Export("win32", Source("win32", 1, 2, 3), _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3)), File.ReadAllBytes(_bank));

			WwisePlatformBinaryExport.Export("ps4", Source("ps4", 4, 5), _bank);
			WwisePlatformBinaryExport.Export("ios", Source("ios", 6), _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3), Section("ps4", 4, 5), Section("ios", 6)), File.ReadAllBytes(_bank));

			WwisePlatformBinaryExport.Export("ios", Source("ios", 7, 8, 9, 10), _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3), Section("ps4", 4, 5), Section("ios", 7, 8, 9, 10)), File.ReadAllBytes(_bank));

			WwisePlatformBinaryExport.Export("win32", Source("win32", 11), _bank);
			Assert.Equal(Combined(1, Section("ps4", 4, 5), Section("ios", 7, 8, 9, 10), Section("win32", 11)), File.ReadAllBytes(_bank));
			Assert.False(File.Exists(_bank + ".temp"));
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void ExportDropsFilesItCannotRead()
		{
			File.WriteAllBytes(_bank, Combined(2, Section("ps4", 4, 5)));
			WwisePlatformBinaryExport.Export("win32", Source("win32", 1, 2), _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2)), File.ReadAllBytes(_bank));

			File.WriteAllBytes(_bank, Combined(1, Section("ps4", 4, 5), Section("switch", 6)));
			WwisePlatformBinaryExport.Export("win32", Source("win32", 1, 2), _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2)), File.ReadAllBytes(_bank));

			File.WriteAllBytes(_bank, Combined(1, Section("ps4", 4, 5)));
			WwisePlatformBinaryExport.Export(new string('a', 33), Source("long", 1, 2), _bank);
			Assert.Equal(Combined(1, Section("ps4", 4, 5)), File.ReadAllBytes(_bank));
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void RemoveExportKeepsTheOtherSections()
		{
			File.WriteAllBytes(_bank, Combined(1, Section("win32", 1, 2, 3), Section("ps4", 4, 5), Section("ios", 6)));

			WwisePlatformBinaryExport.RemoveExport("ps4", _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3), Section("ios", 6)), File.ReadAllBytes(_bank));

			WwisePlatformBinaryExport.RemoveExport("android", _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3), Section("ios", 6)), File.ReadAllBytes(_bank));

			WwisePlatformBinaryExport.RemoveExport("ios", _bank);
			Assert.Equal(Combined(1, Section("win32", 1, 2, 3)), File.ReadAllBytes(_bank));
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void RemoveExportDeletesFilesItCannotUse()
		{
			File.WriteAllBytes(_bank, Combined(1, Section("win32", 1)));
			WwisePlatformBinaryExport.RemoveExport("win32", _bank);
			Assert.False(File.Exists(_bank));

			File.WriteAllBytes(_bank, Combined(2, Section("win32", 1), Section("ps4", 2)));
			WwisePlatformBinaryExport.RemoveExport("win32", _bank);
			Assert.False(File.Exists(_bank));

			File.WriteAllBytes(_bank, Combined(1, Section("win32", 1), Section("switch", 2)));
			WwisePlatformBinaryExport.RemoveExport("win32", _bank);
			Assert.False(File.Exists(_bank));
		}

	//--------------------------------------------------------------------------
		[Fact]
		public async Task RemoveExportOnAFolderReturns()
		{
			var remove = Task.Run(() => WwisePlatformBinaryExport.RemoveExport("win32", _dir));
			Assert.Same(remove, await Task.WhenAny(remove, Task.Delay(5000)));
			Assert.True(Directory.Exists(_dir));
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void TryOpenFileWaitsForTheHolder()
		{
			using (var held = new FileStream(_bank, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
			{
				Assert.Null(WwiseFileUtils.TryOpenFile(_bank, 200));
			}

			using (var fs = WwiseFileUtils.TryOpenFile(_bank, 200))
			{
				Assert.NotNull(fs);
			}
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void SecureDeleteRemovesTheFile()
		{
			File.WriteAllBytes(_bank, new byte[] { 1 });
			WwisePlatformBinaryExport.SecureDelete(_bank);
			Assert.False(File.Exists(_bank));
		}
	}
}
