/*
 * Logs an exception message together with a file's path, size and contents, cut into
 * 1000-character chunks. LogOneFileData asks GetDiagnosticsforFile for a header string and a lazy
 * chunk sequence. It logs the header once, then each chunk with a running id. When the file is
 * missing or could not be read, the sequence is null and "no data" is logged instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Valbera.Utils
{
	public static class Diagnostics
	{
		public static void LogOneFileData(Exception e, string path, Action<string> log)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("[SectionGroupException]");
			builder.Append("[Exception: " + e.Message + "]");
			// Item1 is the header text; Item2 stays null unless the file was read.
			var _dataForReport = GetDiagnosticsforFile(path);
			builder.Append(_dataForReport.Item1);
			log(builder.ToString());
			var _num = 0;
			if (_dataForReport.Item2 == null)
			{
				log("no data");
				return;
			}
			// ToList runs the deferred Split here. Ids count up from 0, with a 50 ms pause after
			// each log call, so a 2500-character file logs three chunks over about 150 ms. An
			// empty file gives no chunks and no "no data" line.
			_dataForReport.Item2.ToList().ForEach(c =>
			{
				log($"[msg_id={_num++}] {c}");
				Thread.Sleep(50);
			});
		}

		public static Tuple<string, IEnumerable<string>> GetDiagnosticsforFile(string filePath)
		{
			StringBuilder builder = new StringBuilder();
			IEnumerable<string> _splitedFileContent = null;
			try
			{
				if (!File.Exists(filePath))
				{
					return new Tuple<string, IEnumerable<string>>(
						builder.Append($"{filePath} not exists").ToString(), _splitedFileContent);
				}
				builder.Append($"File: {filePath} |");
				builder.Append($"FileLength: {new FileInfo(filePath).Length} |");
				// The text is read eagerly, so read errors land in the catch and leave the
				// sequence null; only the chunking is deferred.
				_splitedFileContent = Split(File.ReadAllText(filePath), 1000);
			}
			catch
			{
				builder.Append($"Problem loading file {filePath}");
			}
			return new Tuple<string, IEnumerable<string>>(builder.ToString(), _splitedFileContent);
		}

		private static IEnumerable<string> Split(string str, double chunkSize)
		{
			// The chunk count is the length divided by chunkSize, rounded up: 2500 characters with
			// 1000 give 3 chunks of 1000, 1000 and 500.
			return Enumerable.Range(0, (int)Math.Ceiling(str.Length / chunkSize))
				.Select(i => new string(str.Skip(i * (int)chunkSize)
					.Take((int)chunkSize).ToArray()));
		}
	}
}
