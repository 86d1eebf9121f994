/*
 * Drives MainViewModel against real files in a temporary folder. The private Bgw_DoWork handler is
 * called directly through reflection, without a BackgroundWorker, and runs over small MDF 4 files
 * built by WriteMdf. The sort test then walks the output file's data group chain itself to confirm
 * that each channel group ends up in its own data group with its records in order.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RENDANOR.MDF.Sorter.ViewModels;
using Vector.Mdf4LibDotNet;
using Xunit;

namespace RENDANOR.MDF.Sorter.Tests
{
  public class MainViewModelTests
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder path.
    /// </summary>
    private string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    [Fact]
    public void KeepsTheSelectedFolderAndSortsOnlyAnExistingOne()
    {
      Directory.CreateDirectory(_folder);
      // The folder is set on one instance and read from a new one, so the test shows that
      // SelectedFolder outlives a single view model.
      new MainViewModel { SelectedFolder = _folder };
      var viewModel = new MainViewModel();
      Assert.Equal(_folder, viewModel.SelectedFolder);
      Assert.True(viewModel.CanExecuteSort());
      viewModel.SelectedFolder = Path.Combine(_folder, "missing");
      Assert.False(viewModel.CanExecuteSort());
    }

    [Fact]
    public void SortsEveryMdfFileBelowTheFolder()
    {
      var unsorted = Path.Combine(_folder, "sub", "unsorted.mf4");
      // Records interleave IDs 1 and 2; ID 1 is followed by two data bytes and ID 2 by three, so
      // sorting should give 10,11,12,13 and 20,21,22,23,24,25.
      WriteMdf(unsorted, 2, 1, 10, 11, 2, 20, 21, 22, 1, 12, 13, 2, 23, 24, 25);
      // A data group with a single channel group needs no sorting, so this file yields the
      // already-sorted message.
      WriteMdf(Path.Combine(_folder, "sorted.mf4"), 1, 1, 10, 11, 1, 12, 13);
      // This file has the .mf4 extension but is shorter than an MDF header, so it is counted and
      // then reported invalid.
      File.WriteAllText(Path.Combine(_folder, "text.mf4"), "no MDF");

      var viewModel = Run(false);

      Assert.Equal(3, viewModel.TotalFiles);
      Assert.Equal(3, viewModel.Progress);
      Assert.Contains("unsorted.mf4 sorted successfully", viewModel.LogText);
      Assert.Contains("File sorted.mf4 is already sorted", viewModel.LogText);
      Assert.Contains("text.mf4 has invalid format", viewModel.LogText);
      var sortedFileName = Path.Combine(_folder, "sub", "unsorted_sorted.mf4");
      var bytes = File.ReadAllBytes(sortedFileName);
      // Reads the index-th 8-byte link of a block; links start after the 24-byte header of id,
      // length and link count.
      Func<long, int, long> link = (block, index) => BitConverter.ToInt64(bytes, (int)block + 24 + 8 * index);
      var records = new List<string>();
      // Offset 64 is the HD block, and its first link is the first data group.
      for (var group = link(64, 0); group != 0; group = link(group, 0))
      {
        // Each channel group must have no next link, so every data group holds exactly one channel
        // group.
        Assert.Equal(0, link(link(group, 1), 0));
        var block = link(group, 2);
        // Link 2 of a data group is its DT block; its bytes after the header are the records, now
        // without their one-byte IDs.
        records.Add(string.Join(",", bytes.Skip((int)block + 24).Take((int)BitConverter.ToInt64(bytes, (int)block + 8) - 24)));
      }
      Assert.Equal(new[] { "10,11,12,13", "20,21,22,23,24,25" }, records);
      var mdfLib = new MDFLib();
      Assert.True(mdfLib.OpenLib());
      // Sorting the output again finds one channel group per data group and reports that nothing
      // needs sorting.
      Assert.Equal(ErrorCode.errSortingNotNecessary, mdfLib.SortMdf(sortedFileName, sortedFileName + "2"));
    }

    [Fact]
    public void CancelStopsSortingBeforeTheFirstFile()
    {
      var fileName = Path.Combine(_folder, "unsorted.mf4");
      WriteMdf(fileName, 2, 1, 10, 11, 2, 20, 21, 22);

      var viewModel = Run(true);

      Assert.Contains("Canceled sorting files.", viewModel.LogText);
      // Because Cancel ran first, the input stays the only file and no sorted copy is written.
      Assert.Single(Directory.GetFiles(_folder));
    }

    /// <summary>
    /// Runs the work handler synchronously on the test thread with a null sender, so every result
    /// is in place when it returns.
    /// </summary>
    private MainViewModel Run(bool cancel)
    {
      var viewModel = new MainViewModel { SelectedFolder = _folder };
      if (cancel)
      {
        viewModel.Cancel();
      }
      typeof(MainViewModel).GetMethod("Bgw_DoWork", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(viewModel, new object[] { null, new DoWorkEventArgs(null) });
      return viewModel;
    }

    private static void WriteMdf(string fileName, int groups, params byte[] records)
    {
      // The 64-byte identification block holds 16 bytes of ASCII text followed by zeros, so the HD
      // block starts at offset 64.
      var file = new List<byte>(Encoding.ASCII.GetBytes("MDF     4.10    ").Concat(new byte[48]));
      Action<string, long[], byte[]> block = (id, links, data) =>
      {
        file.AddRange(Encoding.ASCII.GetBytes("##" + id + "\0\0\0\0"));
        file.AddRange(BitConverter.GetBytes(24L + 8 * links.Length + data.Length));
        file.AddRange(BitConverter.GetBytes((long)links.Length));
        file.AddRange(links.SelectMany(link => BitConverter.GetBytes(link)).Concat(data));
      };
      // HD is 32 bytes long, so its link 96 points to the DG written next.
      block("HD", new long[] { 96 }, new byte[0]);
      // The DG is 64 bytes long, so the channel groups start at 160, each taking 104 bytes, and
      // the DT follows them; data byte 1 sets one-byte record IDs.
      block("DG", new long[] { 0, 160, 160 + 104 * groups, 0 }, new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 });
      for (var group = 1; group <= groups; group++)
      {
        var data = new byte[32];
        // Byte 0 is the record ID and byte 24 the number of data bytes per record: 2 for group 1
        // and 3 for group 2.
        data[0] = (byte)group;
        data[24] = (byte)(group + 1);
        // The first channel group links to the next one at 264 (160 + 104), and the last one ends
        // the chain with 0.
        block("CG", new long[] { group < groups ? 264 : 0, 0, 0, 0, 0, 0 }, data);
      }
      block("DT", new long[0], records);
      Directory.CreateDirectory(Path.GetDirectoryName(fileName));
      File.WriteAllBytes(fileName, file.ToArray());
    }
  }
}
