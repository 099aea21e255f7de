/*
 * A console tool that rewrites a text file in place using search and replace pairs read from a
 * tab-separated definition file. Main parses the two required paths and any options into static
 * fields and confirms both files exist. It then builds an ExtendReplacer, sets its encodings, and
 * calls Replace. Replace applies every pair to the whole text and overwrites the file. Failures
 * inside Replace are not thrown but left in ErrorMessage, which Main checks to choose between that
 * text and "Done.".
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Specialized;

namespace ExtendReplacer
{
	class Program
	{
		private static string InnerReplaceFilePath = string.Empty;
		private static string InnerDefineFilePath = string.Empty;
		private static bool  InnerIsRevers = false;
		private static Encoding InnerReplaceFileEncoding = Encoding.Default;
		private static Encoding InnerDefineFileEncoding = Encoding.Default;

		//  アプリケーションのメイン エントリ ポイントです。
		[STAThread]
		static void Main(string[] args)
		{
			// Registers the code-page provider so that GetEncoding(932), used by the sjis options,
			// can resolve; without it that call throws on runtimes that ship only the core
			// encodings.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
			WriteHeader();

			if(args.Length < 2) 
			{
				WriteInformation();
				return;
			}

			GetParameters(args, 
				out InnerReplaceFilePath, 
				out InnerDefineFilePath, 
				out InnerIsRevers,
				out InnerReplaceFileEncoding,
				out InnerDefineFileEncoding);
			
			if(ErrorCheck())return;

			ExtendReplacer extendReplacer = new ExtendReplacer(InnerReplaceFilePath, InnerDefineFilePath, InnerIsRevers);
			extendReplacer.ReplaceFileEncoding = InnerReplaceFileEncoding;
			extendReplacer.DefineFileEncoding = InnerDefineFileEncoding;

			extendReplacer.Replace();

			if(extendReplacer.ErrorMessage.Length > 0) 
			{
				Console.WriteLine("");
				Console.WriteLine(extendReplacer.ErrorMessage);
			}
			else 
			{
				Console.WriteLine("");
				Console.WriteLine("Done.");
			}

			Console.WriteLine("");
		}
		
		private static void GetParameters(string[] args, 
			out string replaceFilePath,
			out string defineFilePath,
			out bool isRevers,
			out Encoding replaceFileEncoding,
			out Encoding defineFileEncoding)
		{
			replaceFilePath = string.Empty;
			defineFilePath = string.Empty;
			isRevers = false;

			replaceFileEncoding = Encoding.Default;
			defineFileEncoding = Encoding.Default;

			// The first two arguments are always taken as the paths, with surrounding double
			// quotes trimmed, so options must come after them.
			if(args.Length >= 2)
			{
				replaceFilePath = args[0].Trim('"');
				defineFilePath = args[1].Trim('"');
			}

			// Every argument, the paths included, is scanned with trimmed, case-insensitive
			// matching; unknown ones are ignored, and when options conflict, as with -r:sjis
			// followed by -r:utf8, the later one wins.
			foreach(string arg in args)
			{
				if(string.Compare(arg.Trim(), "-desc", true) == 0)
				{
					isRevers = true;
				}

				if(string.Compare(arg.Trim(),"-r:sjis", true) == 0)
				{
					replaceFileEncoding = Encoding.GetEncoding(932);	// Shift JIS
				}

				if(string.Compare(arg.Trim(),"-r:utf8", true) == 0)
				{
					replaceFileEncoding = Encoding.UTF8;				// UTF-8
				}

				if(string.Compare(arg.Trim(),"-d:sjis", true) == 0)
				{
					defineFileEncoding = Encoding.GetEncoding(932);		// Shift JIS
				}

				if(string.Compare(arg.Trim(),"-d:utf8", true) == 0)
				{
					defineFileEncoding = Encoding.UTF8;					// UTF-8
				}
			}
		}
		
		/// <summary>
		/// Returns true after printing one message when a file is missing; the target file is
		/// checked before the definition file.
		/// </summary>
		private static bool ErrorCheck()
		{
			if(File.Exists(InnerReplaceFilePath) == false)
			{
				Console.WriteLine("");
				Console.WriteLine("置換対象ファイルが存在しません。");
				Console.WriteLine("");
				return true;
			}

			if(File.Exists(InnerDefineFilePath) == false)
			{
				Console.WriteLine("");
				Console.WriteLine("定義ファイルが存在しません。");
				Console.WriteLine("");
				return true;
			}

			return false;
		}
		
		private static void WriteHeader()
		{
			Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

			Console.Write("Text File Extend Replacer Version ");
			Console.Write(assemblyVersion.Major.ToString());
			Console.Write(".");
			Console.Write(assemblyVersion.Minor.ToString());
			Console.Write(" Build ");
			Console.Write(assemblyVersion.Build.ToString());
			Console.WriteLine();
			Console.WriteLine("Copyright 2004 (C) Sample Tools Group.");
		}

		private static void WriteInformation()
		{
			Console.WriteLine();
			Console.WriteLine("指定されたファイルを定義ファイルに従って置換します");
			Console.WriteLine();
			Console.WriteLine("ExtendReplacer 置換対象ファイル 定義ファイル [-desc] [-r:sjis] [-r:utf8] [-d:sjis] [-d:utf8]");
			Console.WriteLine();
			Console.WriteLine("  置換対象ファイル 置換処理を実行するファイルパス");
			Console.WriteLine("  定義ファイル     置換処理を行う情報を定義したファイル");
			Console.WriteLine("  -desc            逆置換処理オプション");

			Console.WriteLine("  -r:sjis          置換対象ファイルをShiftJISで読み書きします。");
			Console.WriteLine("  -r:utf8          置換対象ファイルをUTF-8 で読み書きします。");

			Console.WriteLine("  -d:sjis          置換定義ファイルをShiftJISで開きます。");
			Console.WriteLine("  -d:utf8          置換定義ファイルをUTF-8 で開きます。");

			Console.WriteLine();
		}
	}

	public class ExtendReplacer
	{
		private string InnerReplaceFilePath = string.Empty;
		private string InnerDefineFilePath = string.Empty;
		private bool   InnerIsRevers = false;
		private string InnerErrorMessage = string.Empty;
		private Encoding InnerReplaceFileEncoding = Encoding.Default;
		private Encoding InnerDefineFileEncoding = Encoding.Default;

		public ExtendReplacer(string replaceFilePath, string defineFilePath)
		{
			InnerReplaceFilePath = replaceFilePath;
			InnerDefineFilePath = defineFilePath;
		}

		public ExtendReplacer(string replaceFilePath, string defineFilePath, bool isRevers)
		{
			InnerReplaceFilePath = replaceFilePath;
			InnerDefineFilePath = defineFilePath;
			InnerIsRevers = isRevers;
		}

		public string ErrorMessage
		{
			get { return InnerErrorMessage; }
		}

		public Encoding ReplaceFileEncoding
		{
			get { return InnerReplaceFileEncoding; }
			set { InnerReplaceFileEncoding = value; }
		}

		public Encoding DefineFileEncoding
		{
			get { return InnerDefineFileEncoding; }
			set { InnerDefineFileEncoding = value; }
		}

		public void Replace()
		{
			// Missing files make Replace return with ErrorMessage still empty, so callers need
			// their own existence check, as Main does.
			if(File.Exists(InnerReplaceFilePath) == false || File.Exists(InnerDefineFilePath) == false) return;

			try
			{
				StringBuilder workBuilder = new StringBuilder();
				StringCollection searchStrings;
				StringCollection replaceStrings;
				GetReplaceDefineCollection(out searchStrings, out replaceStrings);

				// The whole file is read into memory, and the reader is released before the same
				// path is reopened for writing below.
				using(StreamReader reader = new StreamReader(InnerReplaceFilePath, InnerReplaceFileEncoding))
				{
					workBuilder.Append(reader.ReadToEnd());
					reader.Close();

					// Each pair runs over the whole text, so later pairs see earlier results.
					// Under -desc the pairs arrive already swapped, and walking them backwards
					// unwinds a chain. With definition lines a→b and b→c, forward turns "a" into
					// "c". Reverse holds b→a and c→b and applies c→b first, so "c" becomes "b" and
					// then "a".
					if(InnerIsRevers == false)
					{
						for(int index = 0; index < searchStrings.Count; index++)
						{
							workBuilder.Replace(searchStrings[index], replaceStrings[index]);
						}
					}
					else
					{
						for(int index = searchStrings.Count - 1; index >= 0; index--)
						{
							workBuilder.Replace(searchStrings[index], replaceStrings[index]);
						}
					}
				}

				// Passing false for append truncates the target, which is rewritten in the same
				// encoding it was read with.
				using(StreamWriter writer = new StreamWriter(InnerReplaceFilePath, false, InnerReplaceFileEncoding))
				{
					writer.Write(workBuilder.ToString());
					writer.Flush();
					writer.Close();
				}
			}
			catch(Exception exception)
			{
				// Any exception is stored as the message instead of propagating. This includes the
				// one StringBuilder.Replace throws for an empty search string.
				InnerErrorMessage = exception.Message;
			}
		}

		private void GetReplaceDefineCollection(out StringCollection searchStrings, out StringCollection replaceStrings)
		{
			searchStrings = new StringCollection();
			replaceStrings = new StringCollection();

			if(File.Exists(InnerDefineFilePath) == true)
			{
				using(StreamReader reader = new StreamReader(InnerDefineFilePath, InnerDefineFileEncoding))
				{
					string line = reader.ReadLine();
					while(line != null)
					{
						// Blank lines and lines starting with '#' are skipped, as are lines
						// without a tab; columns after the second are ignored.
						if(line.Length > 0 && line[0] != '#') 
						{
							string[] columns = line.Split('\t');
							if(columns.Length >= 2)
							{
								// Reverse mode makes the second column the search text. In both
								// columns the tokens \\TAB\\, \\CR\\ and \\LF\\ become a tab,
								// carriage return and line feed, which a tab-split line could not
								// otherwise hold.
								if(InnerIsRevers == false)
								{
									searchStrings.Add(columns[0].Replace("\\\\TAB\\\\", "\t").Replace("\\\\CR\\\\", "\r").Replace("\\\\LF\\\\", "\n"));
									replaceStrings.Add(columns[1].Replace("\\\\TAB\\\\", "\t").Replace("\\\\CR\\\\", "\r").Replace("\\\\LF\\\\", "\n"));
								}
								else
								{
									searchStrings.Add(columns[1].Replace("\\\\TAB\\\\", "\t").Replace("\\\\CR\\\\", "\r").Replace("\\\\LF\\\\", "\n"));
									replaceStrings.Add(columns[0].Replace("\\\\TAB\\\\", "\t").Replace("\\\\CR\\\\", "\r").Replace("\\\\LF\\\\", "\n"));
								}
							}
						}

						line = reader.ReadLine();
					}

					reader.Close();
				}
			}
		}
	}
}
