/*
 * Runs the byte-order-mark clearing program under mono on temporary files. It checks that the
 * program strips the mark from UTF-8, UTF-16 and UTF-32 content in either byte order while keeping
 * the encoded text, and that it leaves unmarked UTF-8 bytes unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GarvaNia.Tests
{
    public class ClearByteOrderMarkTests
    {
        private static byte[] RunOn(byte[] content)
        {
            string fileName = Path.GetTempFileName();
            File.WriteAllBytes(fileName, content);
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarvaNia.ClearByteOrderMark.exe");
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" \"" + fileName + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to its end before waiting, so a child that fills the pipe
                // cannot block; that text becomes the failure message of the next assertion.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
                Assert.Equal(0, process.ExitCode);
            }
            byte[] result = File.ReadAllBytes(fileName);
            File.Delete(fileName);
            return result;
        }

        [Theory]
        [InlineData("utf-8")]
        [InlineData("utf-16")]
        [InlineData("utf-16BE")]
        [InlineData("utf-32")]
        [InlineData("utf-32BE")]
        public void RewritesTheFileWithoutItsByteOrderMark(string encodingName)
        {
            Encoding encoding = Encoding.GetEncoding(encodingName);
            const string text = "Grüße, \u4e16\u754c";
            // The preamble is the encoding's byte order mark, so the expected output is the same
            // encoded text with only those leading bytes gone.
            byte[] withMark = encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();

            Assert.Equal(encoding.GetBytes(text), RunOn(withMark));
        }

        [Fact]
        public void WritesAFileWithoutMarkAsUtf8WithoutOne()
        {
            const string text = "plain \u00e9";
            Assert.Equal(new UTF8Encoding(false).GetBytes(text), RunOn(Encoding.UTF8.GetBytes(text)));
        }
    }
}
