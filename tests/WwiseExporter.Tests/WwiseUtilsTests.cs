using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stingray.Json;
using Stingray.WwiseExporter;
using Xunit;

namespace Stingray.WwiseExporter.Tests
{
	public class WwiseUtilsTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

	//--------------------------------------------------------------------------
		public WwiseUtilsTests()
		{
			Directory.CreateDirectory(_dir);
		}

	//--------------------------------------------------------------------------
		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

	//--------------------------------------------------------------------------
		private string Write(string name, string text)
		{
			var path = Path.Combine(_dir, name);
			File.WriteAllText(path, text);
			return(path);
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void TryJsonLoadReadsSjson()
		{
			var path = Write("settings.sjson",
				"// sound settings\n" +
				"name = \"a \\\"q\\\"\\n\\u0041\"\n" +
				"\"quoted key\": -2.5, /* block\n comment */ count = 3\n" +
				"nested = { on = true off: false, none = null }\n" +
				"list = [1, \"two\" [] {}]\n");

			var expected = new Dictionary<string, object> {
				{ "name", "a \"q\"\nA" },
				{ "quoted key", -2.5 },
				{ "count", 3.0 },
				{ "nested", new Dictionary<string, object> { { "on", true }, { "off", false }, { "none", null } } },
				{ "list", new List<object> { 1.0, "two", new List<object>(), new Dictionary<string, object>() } },
			};
			Assert.Equivalent(expected, WwiseUtils.TryJsonLoad(path), true);
			Assert.Equivalent(expected, WwiseUtils.TryJsonLoad(Write("plain.json", "{\"name\": \"a \\\"q\\\"\\nA\", \"quoted key\": -25e-1, \"count\": 3, \"nested\": {\"on\": true, \"off\": false, \"none\": null}, \"list\": [1, \"two\", [], {}]}")), true);
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void TryJsonSaveThenLoadGivesEqualDictionary()
		{
			var path = Path.Combine(_dir, "saved.sjson");
			var dict = new Dictionary<string, object> {
				{ "text", "tab\t \"quote\" back\\slash \u0001 é" },
				{ "key with space", 0.1 },
				{ "big", 1.7976931348623157E+308 },
				{ "tiny", -4.94065645841247E-324 },
				{ "flags", new List<object> { true, false, null, new List<object> { "x" } } },
				{ "inner", new Dictionary<string, object> { { "deeper", new Dictionary<string, object> { { "n", 42.0 } } } } },
			};

			Assert.True(WwiseUtils.TryJsonSave(dict, path));
			Assert.Equivalent(dict, WwiseUtils.TryJsonLoad(path), true);
		}

	//--------------------------------------------------------------------------
		[Theory]
		[InlineData("a = 1\nb = 2\nc = \n", "Missing value")]
		[InlineData("a = 1\nb = 2\nc = 3 ! d = 4\n", "Expected a key")]
		[InlineData("a = 1\nb = 2\nc = \"open\n", "Unterminated string")]
		[InlineData("a = 1\nb = 2\nc = [1, 2\n", "Unterminated array")]
		[InlineData("a = 1\nb = 2\nc = {d = 1\n", "Unterminated object")]
		[InlineData("a = 1\nb = 2\n/* c = 3\n", "Unterminated comment")]
		[InlineData("a = 1\nb = 2\nc 3\n", "Expected = or :")]
		public void LoadGenericReportsLineAndPath(string text, string error)
		{
			var path = Write("bad.sjson", text);

			var e = Assert.Throws<ParseException>(() => SJSON.LoadGeneric(path));
			Assert.Contains(String.Format("line 3 in {0}: {1}", path, error), e.Message);
		}

	//--------------------------------------------------------------------------
		[Fact]
		public void FailuresReturnWithoutAResult()
		{
			var watch = Stopwatch.StartNew();
			Assert.False(WwiseUtils.TryJsonSave(new Dictionary<string, object>(), _dir));
			Assert.True(watch.ElapsedMilliseconds < 1000);

			Assert.Null(WwiseUtils.TryJsonLoad(Write("bad.sjson", "a = "), 200));
		}
	}
}
