/*
 * Adapts the library's ILogSink interface onto an NLog logger named "rendanor.mdf.sorter",
 * translating sink levels into NLog levels.
 */
using NLog;
using Vector.Mdf4LibDotNet;

namespace RENDANOR.MDF.Sorter 
{
  public class LogSink : ILogSink
  {
    private Logger logger = LogManager.GetLogger("rendanor.mdf.sorter");
    public string GetIdentifier()
    {
      return "NlogLogger";
    }
    public void OnLogEntry(LogSinkLevel level, string msg)
    {
      // Fatal is folded into Error, and any level other than these four is written as Debug.
      if ((level == LogSinkLevel.level_error) ||
          (level == LogSinkLevel.level_fatal))
      {
        logger.Error(msg);
      }
      else if (level == LogSinkLevel.level_warning)
      {
        logger.Warn(msg);
      }
      else if (level == LogSinkLevel.level_info)
      {
        logger.Info(msg);
      }
      else
      {
        logger.Debug(msg);
      }
    }

    public void Dispose()
    {
    }
  }
}
