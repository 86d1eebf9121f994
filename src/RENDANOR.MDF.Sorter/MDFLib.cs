/*
 * Wraps one Mdf4Lib: OpenLib gives it a new LogSink; SortMdf forwards both file paths to Sort.
 */
using Vector.Mdf4LibDotNet;

namespace RENDANOR.MDF.Sorter
{
  public class MDFLib
  {
    private Mdf4Lib _lib = new Mdf4Lib();

    public bool OpenLib()
    {
      return _lib.Open(new LogSink());
    }

    public ErrorCode SortMdf(string fileName, string sortedFileName)
    {
      return _lib.Sort(fileName, sortedFileName);
    }
  }
}
