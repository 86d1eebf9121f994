/*
 * Checks that LogSink writes each entry to RENDANOR.MDF.Sorter.log in the application base
 * directory with a level tag, where level_fatal is tagged ERROR just like level_error.
 */
using System;
using System.IO;
using Vector.Mdf4LibDotNet;
using Xunit;

namespace RENDANOR.MDF.Sorter.Tests
{
  public class LogSinkTests
  {
    [Fact]
    public void WritesEachEntryWithItsLevelIntoTheLogFile()
    {
      // A fresh GUID marker keeps the assertions from matching lines that earlier runs left in the
      // same log file, since the whole file is read.
      var marker = Guid.NewGuid().ToString();
      var logSink = new LogSink();
      logSink.OnLogEntry(LogSinkLevel.level_error, marker + "e");
      logSink.OnLogEntry(LogSinkLevel.level_fatal, marker + "f");
      logSink.OnLogEntry(LogSinkLevel.level_warning, marker + "w");
      logSink.OnLogEntry(LogSinkLevel.level_info, marker + "i");

      var log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENDANOR.MDF.Sorter.log"));
      Assert.Contains("| ERROR | " + marker + "e", log);
      Assert.Contains("| ERROR | " + marker + "f", log);
      Assert.Contains("| WARN | " + marker + "w", log);
      Assert.Contains("| INFO | " + marker + "i", log);
    }
  }
}
