// Stands in for Vector's MDF4 Lib: sorts MDF 4 files whose data groups each keep their records in one DT block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Vector.Mdf4LibDotNet
{
  public enum ErrorCode
  {
    errOK,
    errSortingNotNecessary,
    errInvalidMDFStructure
  }

  public enum LogSinkLevel
  {
    level_info,
    level_warning,
    level_error,
    level_fatal
  }

  public interface ILogSink : IDisposable
  {
    string GetIdentifier();
    void OnLogEntry(LogSinkLevel level, string msg);
  }

  public class Mdf4Lib
  {
    private ILogSink _logSink;
    private byte[] _file;

    public bool Open(ILogSink logSink)
    {
      _logSink = logSink;
      return logSink != null;
    }

    public ErrorCode Sort(string fileName, string sortedFileName)
    {
      _file = File.ReadAllBytes(fileName);
      try
      {
        if (_file.Length < 64 || Encoding.ASCII.GetString(_file, 0, 10) != "MDF     4.")
        {
          throw new InvalidDataException("it is no MDF 4 file");
        }
        var copy = _file.ToList();
        var linkToGroup = Block(64, "HD") + 24;
        for (var group = Link(64, 0); group != 0; group = Link(group, 0))
        {
          var channelGroups = new Dictionary<ulong, long>();
          for (var channelGroup = Link(Block(group, "DG"), 1); channelGroup != 0; channelGroup = Link(channelGroup, 0))
          {
            if ((Read(Data(Block(channelGroup, "CG")) + 16, 2) & 1) != 0)
            {
              // This stub reports any file with a VLSD channel group as invalid, although MDF 4
              // defines VLSD channel groups for variable-length signal data.
              throw new InvalidDataException("VLSD channel groups are not supported");
            }
            channelGroups[Read(Data(channelGroup), 8)] = channelGroup;
          }
          if (channelGroups.Count < 2)
          {
            linkToGroup = group + 24;
            continue;
          }
          var records = channelGroups.Values.ToDictionary(channelGroup => channelGroup, channelGroup => new List<byte>());
          var idSize = (int)Read(Data(group), 1);
          var block = Link(group, 2);
          if (block != 0)
          {
            // This stub accepts only a single DT block here, so a data group whose records sit in
            // a DL list or a compressed DZ block fails the check and is reported invalid, although
            // MDF 4 allows both.
            var end = Block(block, "DT") + (long)Read(block + 8, 8);
            for (var position = Data(block); position < end;)
            {
              long channelGroup;
              if (idSize == 0 || !channelGroups.TryGetValue(Read(position, idSize), out channelGroup))
              {
                throw new InvalidDataException("record at " + position + " has no channel group");
              }
              var size = (long)Read(Data(channelGroup) + 24, 4) + (long)Read(Data(channelGroup) + 28, 4);
              position += idSize;
              if (position + size > end)
              {
                throw new InvalidDataException("record at " + position + " runs past its block");
              }
              records[channelGroup].AddRange(new ArraySegment<byte>(_file, (int)position, (int)size));
              position += size;
            }
          }
          foreach (var channelGroup in records.Keys)
          {
            var newGroup = Append(copy, "DG", new[] { 0, channelGroup, Append(copy, "DT", new long[0], records[channelGroup].ToArray()), Link(group, 3) }, new byte[8]);
            Write(copy, linkToGroup, newGroup);
            Write(copy, channelGroup + 24, 0);
            linkToGroup = newGroup + 24;
          }
          Write(copy, linkToGroup, Link(group, 0));
        }
        if (copy.Count == _file.Length)
        {
          return ErrorCode.errSortingNotNecessary;
        }
        File.WriteAllBytes(sortedFileName, copy.ToArray());
        return ErrorCode.errOK;
      }
      catch (InvalidDataException exception)
      {
        _logSink.OnLogEntry(LogSinkLevel.level_error, fileName + " is invalid: " + exception.Message);
        return ErrorCode.errInvalidMDFStructure;
      }
    }

    private ulong Read(long position, int size)
    {
      if (position < 0 || position + size > _file.Length)
      {
        throw new InvalidDataException("a block runs past the end of the file");
      }
      ulong value = 0;
      for (var i = size - 1; i >= 0; i--)
      {
        value = value << 8 | _file[position + i];
      }
      return value;
    }

    private long Link(long block, int index)
    {
      return (long)Read(block + 24 + 8 * index, 8);
    }

    private long Data(long block)
    {
      return block + 24 + 8 * (long)Read(block + 16, 8);
    }

    private long Block(long offset, string id)
    {
      Read(offset + (long)Read(offset + 8, 8) - 1, 1);
      if (offset % 8 != 0 || Encoding.ASCII.GetString(_file, (int)offset, 4) != "##" + id)
      {
        throw new InvalidDataException("link " + offset + " does not lead to a " + id + " block");
      }
      return offset;
    }

    private static long Append(List<byte> copy, string id, long[] links, byte[] data)
    {
      while (copy.Count % 8 != 0)
      {
        copy.Add(0);
      }
      long offset = copy.Count;
      copy.AddRange(Encoding.ASCII.GetBytes("##" + id + "\0\0\0\0"));
      copy.AddRange(BitConverter.GetBytes(24L + 8 * links.Length + data.Length));
      copy.AddRange(BitConverter.GetBytes((long)links.Length));
      copy.AddRange(links.SelectMany(link => BitConverter.GetBytes(link)));
      copy.AddRange(data);
      return offset;
    }

    private static void Write(List<byte> copy, long position, long value)
    {
      for (var i = 0; i < 8; i++)
      {
        copy[(int)position + i] = (byte)(value >> 8 * i);
      }
    }
  }
}
