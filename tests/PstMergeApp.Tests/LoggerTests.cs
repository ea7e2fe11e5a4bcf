/*
 * The log: CLogger appends each entry as a line to a file under Config/Logs beside the program.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PstMergeApp.Logger;
using Xunit;

namespace PstMergeApp.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteLogAppendsDateMemberLineAndText()
        {
            string text = "entry " + Guid.NewGuid();

            CLogger.GetObject().WriteLog(text);

            string logs = Path.Combine(Path.GetDirectoryName(typeof(CLogger).Assembly.Location), "Config", "Logs");
            string line = Directory.GetFiles(logs)
                .SelectMany(ReadWhileOpenElsewhere)
                .Single(l => l.EndsWith(text));
            Assert.Matches(new Regex(@"^\d\d \d\d \d\d \d\d:\d\d:\d\d : " + nameof(WriteLogAppendsDateMemberLineAndText) + @" : \d+ : entry "), line);
        }

        /// <summary>
        /// Other tests may be writing to the same log at the same time.
        /// </summary>
        private static string[] ReadWhileOpenElsewhere(string path)
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Split(Environment.NewLine);
        }
    }
}
