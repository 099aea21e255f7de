/*
 * Runs the ExtendReplacer program's entry point with given arguments, capturing what it prints,
 * and checks both that output and the target file's contents afterwards. Each test gets its own
 * fresh temporary folder for its target and definition files. The shared Definitions, Original and
 * Replaced strings give one worked case for a forward run and its reverse. The last test calls the
 * public class directly instead of the entry point.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The program writes to the one shared console, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtendReplacer.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so the constructor and Dispose give every test an
	/// empty folder and delete it recursively afterwards.
	/// </summary>
	public class ExtendReplacerTests : IDisposable
	{
		private const string Header = "Text File Extend Replacer Version 1.0 Build 0";
		private const string Usage = "ExtendReplacer 置換対象ファイル 定義ファイル [-desc] [-r:sjis] [-r:utf8] [-d:sjis] [-d:utf8]";

		// A comment, an empty line, a line with no tab, a third field, a chain (abc -> X -> Y)
		// and the TAB and LF markers.
		private const string Definitions =
			"# ghi\tignored\n" +
			"\n" +
			"no tab here\n" +
			"abc\tX\tthird field\n" +
			"X\tY\n" +
			"def\tD\\\\TAB\\\\E\\\\LF\\\\\n";
		private const string Original = "abc def\n# ghi\n";
		/// <summary>
		/// Worked forward trace: abc becomes X, then the later pair turns that X into Y, and def
		/// becomes D, tab, E, newline. The comment, blank and tab-less lines yield no pair, so "#
		/// ghi" in the text stays unchanged.
		/// </summary>
		private const string Replaced = "Y D\tE\n\n# ghi\n";

		private readonly string InnerFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ExtendReplacerTests()
		{
			Directory.CreateDirectory(InnerFolder);
		}

		public void Dispose()
		{
			Directory.Delete(InnerFolder, true);
		}

		private string PathOf(string name)
		{
			return Path.Combine(InnerFolder, name);
		}

		private string WriteFile(string name, string text)
		{
			File.WriteAllText(PathOf(name), text);
			return PathOf(name);
		}

		/// <summary>
		/// Console.Out is restored in finally so that a throwing run cannot leave later tests
		/// writing into this StringWriter.
		/// </summary>
		private static string Run(params string[] args)
		{
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				// The args array is wrapped in object[] so that it reaches the entry point as its
				// one string[] parameter rather than being spread out as separate arguments.
				typeof(ExtendReplacer).Assembly.EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString();
		}

		[Fact]
		public void FewerThanTwoArgumentsPrintHeaderAndUsageOnly()
		{
			string target = WriteFile("target.txt", Original);

			// Checks both the zero-argument and the one-argument case.
			foreach(string[] args in new string[][] { new string[0], new string[] { target } })
			{
				string output = Run(args);
				Assert.StartsWith(Header, output);
				Assert.Contains(Usage, output);
				Assert.DoesNotContain("Done.", output);
			}
			Assert.Equal(Original, File.ReadAllText(target));
		}

		[Fact]
		public void ForwardRunAppliesPairsInFileOrder()
		{
			string target = WriteFile("target.txt", Original);
			string define = WriteFile("define.tsv", Definitions);

			string output = Run(target, define);

			Assert.Contains("Done.", output);
			Assert.Equal(Replaced, File.ReadAllText(target));
		}

		[Fact]
		public void DescUndoesForwardRun()
		{
			// Starting from the forward result, Replaced, and expecting Original back shows that
			// -desc turns D, tab, E, newline back into def, Y into X and X into abc.
			string target = WriteFile("target.txt", Replaced);
			string define = WriteFile("define.tsv", Definitions);

			string output = Run(target, define, "-desc");

			Assert.Contains("Done.", output);
			Assert.Equal(Original, File.ReadAllText(target));
		}

		[Fact]
		public void MissingFilesAreReportedAndNothingIsWritten()
		{
			string target = WriteFile("target.txt", Original);
			string define = WriteFile("define.tsv", Definitions);

			Assert.Contains("置換対象ファイルが存在しません。", Run(PathOf("none.txt"), define));
			// A missing target must not be created by the run.
			Assert.False(File.Exists(PathOf("none.txt")));

			string output = Run(target, PathOf("none.tsv"));
			Assert.Contains("定義ファイルが存在しません。", output);
			Assert.DoesNotContain("Done.", output);
			Assert.Equal(Original, File.ReadAllText(target));
		}

		[Fact]
		public void FailureWhileReplacingPrintsTheMessage()
		{
			string target = WriteFile("target.txt", Original);
			string define = WriteFile("define.tsv", Definitions);

			string output;
			string message;
			// The exclusive FileShare.None handle makes the program's own open of the target fail.
			using(new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				// Opening the locked file here captures the exact IOException message that the
				// program is expected to print.
				message = Assert.ThrowsAny<IOException>(() => new StreamReader(target).Dispose()).Message;
				output = Run(target, define);
			}

			Assert.Contains(message, output);
			Assert.DoesNotContain("Done.", output);
			Assert.Equal(Original, File.ReadAllText(target));
		}

		[Fact]
		public void Utf8OptionsInAnyCaseRewriteTargetAsUtf8()
		{
			string target = WriteFile("target.txt", "置換前のテキスト\n");
			string define = WriteFile("define.tsv", "置換前\t置換後\n");

			string output = Run(target, define, "-R:UTF8", "-D:utf8");

			Assert.Contains("Done.", output);
			// The rewritten UTF-8 file is expected to start with the UTF-8 byte order mark.
			Assert.Equal(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("置換後のテキスト\n")), File.ReadAllBytes(target));
		}

		[Fact]
		public void SjisOptionsRewriteTargetAsShiftJis()
		{
			// Taken from the provider itself, so that only the program registers it.
			Encoding shiftJis = CodePagesEncodingProvider.Instance.GetEncoding(932);
			File.WriteAllBytes(PathOf("target.txt"), shiftJis.GetBytes("置換前のテキスト\n"));
			File.WriteAllBytes(PathOf("define.tsv"), shiftJis.GetBytes("置換前\t置換後\n"));

			string output = Run(PathOf("target.txt"), PathOf("define.tsv"), "-r:sjis", "-D:SJIS");

			Assert.Contains("Done.", output);
			// Unlike UTF-8, no preamble is expected before the Shift-JIS bytes.
			Assert.Equal(shiftJis.GetBytes("置換後のテキスト\n"), File.ReadAllBytes(PathOf("target.txt")));
		}

		[Fact]
		public void PublicClassReplacesFileDirectly()
		{
			string target = WriteFile("target.txt", Original);
			string define = WriteFile("define.tsv", Definitions);

			ExtendReplacer extendReplacer = new ExtendReplacer(target, define);
			extendReplacer.Replace();

			// A successful Replace leaves ErrorMessage as the empty string.
			Assert.Equal(string.Empty, extendReplacer.ErrorMessage);
			Assert.Equal(Replaced, File.ReadAllText(target));
		}
	}
}
