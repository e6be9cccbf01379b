/*
 * Rewrites a text file in place so that it keeps its text but loses any byte order mark. Main
 * takes the path from the first argument. ClearByteOrderMark reads the whole file with encoding
 * detection, truncates it, and writes the text back. GetEncodingWithoutByteOrderMark maps the
 * detected encoding, by code page, to one that writes no preamble.
 */
using System;
using System.IO;
using System.Text;

namespace GarvaNia.ClearByteOrderMark {
	class Program {
		static void Main(string[] args) {
			string fileName;
			if (args.Length > 0 && args[0].Length > 0) {
				fileName = args[0];
			} else {
				fileName = null;
			}
			if (fileName == null) {
				Console.Error.WriteLine("Usage: GarvaNia.ClearByteOrderMark.exe FILE");
				Environment.ExitCode = 1;
				return;
			}
			ClearByteOrderMark(fileName);
		}

		private static void ClearByteOrderMark(string fileName) {
			using (FileStream fileStream = File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read)) {
				using (StreamReader streamReader = new StreamReader(fileStream)) {
					string text = streamReader.ReadToEnd();
					// CurrentEncoding is read only after ReadToEnd, because the mark is detected
					// while reading.
					Encoding encoding = streamReader.CurrentEncoding;
					Encoding encodingWithoutByteOrderMark = GetEncodingWithoutByteOrderMark(encoding);
					fileStream.Seek(0, SeekOrigin.Begin);
					// The output is shorter by the mark, so the file is truncated first: a 10-byte
					// UTF-8 file with a 3-byte mark gets 7 bytes written, and without truncation 3
					// old bytes would remain.
					fileStream.SetLength(0);
					using (StreamWriter streamWriter = new StreamWriter(fileStream, encodingWithoutByteOrderMark)) {
						streamWriter.Write(text);
						streamWriter.Flush();
						streamWriter.Close();
					}
					streamReader.Close();
				}
				fileStream.Close();
			}
		}

		private static Encoding GetEncodingWithoutByteOrderMark(Encoding encoding) {
			if (encoding.CodePage == Encoding.ASCII.CodePage) {
				return new ASCIIEncoding();
			} else if (encoding.CodePage == Encoding.Unicode.CodePage) {
				return new UnicodeEncoding(false, false);
			} else if (encoding.CodePage == Encoding.BigEndianUnicode.CodePage) {
				return new UnicodeEncoding(true, false);
			} else if (encoding.CodePage == Encoding.UTF7.CodePage) {
				return new UTF7Encoding();
			} else if (encoding.CodePage == Encoding.UTF32.CodePage) {
				return new UTF32Encoding(false, false);
			} else if (encoding.CodePage == _bigEndianUTF32.CodePage) { // There was no normal major property for this
                return new UTF32Encoding(true, false);
			} else {
				return new UTF8Encoding(false);
			}
		}

		private static readonly Encoding _bigEndianUTF32 = new UTF32Encoding(true, true);
	}
}
