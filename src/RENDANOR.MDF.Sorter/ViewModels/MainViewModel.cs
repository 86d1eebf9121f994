/*
 * Sorts every .mf4 file under a chosen folder in the background for the main window. The folder is
 * stored in user settings. RaiseSort starts a BackgroundWorker whose DoWork runs Sort. Sort writes
 * a "_sorted" copy beside each source file and reports one progress step per file. Progress,
 * FileName and LogText are bound properties that update during the run. On completion a message
 * box is shown and progress and file name are reset. Cancel sets a flag that Sort checks between
 * files.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using Vector.Mdf4LibDotNet;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Core;
using System.Windows;
using RENDANOR.MDF.Sorter.Properties;

namespace RENDANOR.MDF.Sorter.ViewModels
{
  public class MainViewModel : ViewModelBase
  {
    private string _fileName;
    private BackgroundWorker _bgw;

    /// <summary>
    /// Backed by user settings and saved on each change, so the folder survives restarts; assigning
    /// the current value skips both the save and the notification.
    /// </summary>
    public string SelectedFolder
    {
      get
      {
        return Settings.Default.LastSelectedFolder;
      }
      set
      {
        if (Settings.Default.LastSelectedFolder != value)
        {
          Settings.Default.LastSelectedFolder = value;
          Settings.Default.Save();
          RaisePropertyChanged(() => SelectedFolder);
        }
      }
    }

    public string FileName
    {
      get
      {
        return _fileName;
      }
      set
      {
        if( _fileName != value)
        {
          _fileName = value;
          RaisePropertyChanged("FileName");
        }
      }
    }

    /// <summary>
    /// Starts at 1 and becomes the file count once Sort finds files; it is not reset when a run
    /// completes.
    /// </summary>
    public int TotalFiles
    {
      get { return GetProperty(() => TotalFiles); }
      set { SetProperty(() => TotalFiles, value); }
    }
    public int Progress
    {
      get { return GetProperty(() => Progress); }
      set { SetProperty(() => Progress, value); }
    }
    public string Title
    {
      get
      {
        var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        return "RENDANOR MDF Sorter v" + version;
      }
    }
    
    /// <summary>
    /// Grows with every LogMessage call and is never cleared, so it holds the log of all runs in
    /// this session.
    /// </summary>
    public string LogText
    {
      get { return GetProperty(() => LogText); }
      private set { SetProperty(() => LogText, value); }
    }

    LogSink _logSink = new LogSink();

    public MainViewModel()
    {
      this.TotalFiles = 1;
      // When RunWorkerAsync is called from the UI thread, ProgressChanged and RunWorkerCompleted
      // are raised back on that thread, while DoWork runs on a pool thread.
      _bgw = new BackgroundWorker();
      _bgw.WorkerReportsProgress = true;
      _bgw.WorkerSupportsCancellation = true;
      _bgw.DoWork += Bgw_DoWork;
      _bgw.ProgressChanged += Bgw_ProgressChanged;
      _bgw.RunWorkerCompleted += Bgw_RunWorkerCompleted;
    }

    [Command]
    public void OpenBrowseDialog()
    {
      IFolderBrowserDialogService folderBrowsingDialog = new FolderBrowserDialogService();
      folderBrowsingDialog.StartPath = this.SelectedFolder; 
      if (folderBrowsingDialog.ShowDialog())
      {
        this.SelectedFolder = folderBrowsingDialog.ResultPath;
      }
    }

    [Command(CanExecuteMethodName = "CanExecuteSort")]
    public void RaiseSort()
    {
      _bgw.RunWorkerAsync();
    }
    public bool CanExecuteSort()
    {
      return Directory.Exists(this.SelectedFolder);
    }

    [Command(CanExecuteMethodName = "CanExecuteCancel")]
    public void Cancel()
    {
      // This only sets CancellationPending; the file being sorted finishes before Sort notices the
      // flag.
      _bgw.CancelAsync();
    }
    public bool CanExecuteCancel()
    {
      return _bgw.IsBusy;
    }

    private string[] GetMDFFiles(string folderName)
    {
      // The search is recursive, and the pattern also matches "_sorted.mf4" outputs from earlier
      // runs, so those are sorted again as inputs.
      return Directory.GetFiles(folderName, "*.mf4", SearchOption.AllDirectories);
    }

    private void Bgw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Cancellation is tested first; an exception thrown by Sort, such as a failed library open,
      // arrives in e.Error and is shown here instead of reaching the application's handler.
      if (e.Cancelled) //e.cancel is not set to true if error occurs
      {
        DXMessageBox.Show("Sorting cancelled!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
      }
      else if (e.Error == null)
      {
        DXMessageBox.Show("Files sorted!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
      }
      else
      {
        DXMessageBox.Show(e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      this.Progress = 0;
      this.FileName = "";
    }

    private void Bgw_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // The reported percentage is ignored; each report adds one, so after 5 files Progress is 5.
      this.Progress++;
    }

    private void Bgw_DoWork(object sender, DoWorkEventArgs e)
    {
      Sort(ref e);
    }

    /// <summary>
    /// Runs on the worker thread, so the FileName, TotalFiles and LogText assignments below are
    /// made from that thread.
    /// </summary>
    private void Sort(ref DoWorkEventArgs e)
    {
      LogMessage(LogSinkLevel.level_info, "Start sorting Files of Direcotry: " + this.SelectedFolder + " .");
      string[] files = GetMDFFiles(this.SelectedFolder);
      // An empty folder returns without a closing log line, and the completion handler still shows
      // "Files sorted!" because neither Cancelled nor Error is set.
      if (files.Length == 0)
      {
        return;
      }

      this.TotalFiles = files.Length;
      MDFLib mdfLib = new MDFLib();
      if (!mdfLib.OpenLib())
      {
        throw new Exception("Failed to open RENDANOR.MDF lib. Please make sure that all binaries are correctly installed.");
      }
      foreach (string filename in files)
      {
        if (_bgw.CancellationPending)
        {
          // Setting Cancel makes RunWorkerCompleted report Cancelled; the break also skips this
          // file's progress step.
          e.Cancel = true;
          LogMessage(LogSinkLevel.level_info, "Canceled sorting files.");          
          break;          
        }

        this.FileName = Path.GetFileName(filename);

        // For example, C:\data\run.mf4 maps to C:\data\run_sorted.mf4.
        string sortedFileName = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + "_sorted" + Path.GetExtension(filename));
        if (File.Exists(sortedFileName))
        {
          // A stale output is removed first so every run writes a fresh copy.
          File.Delete(sortedFileName);
        }

        var ret = mdfLib.SortMdf(filename, sortedFileName);

        // Each result is only logged; no status stops the loop or raises an exception.
        switch (ret)
        {
          case ErrorCode.errSortingNotNecessary:
            LogMessage(LogSinkLevel.level_warning, $"File {this.FileName} is already sorted");
            break;
          case ErrorCode.errOK:
            LogMessage(LogSinkLevel.level_info, $"File {this.FileName} sorted successfully");
            break;
          case ErrorCode.errInvalidMDFStructure:
            LogMessage(LogSinkLevel.level_error, $"File {this.FileName} has invalid format");
            break;
          default:
            LogMessage(LogSinkLevel.level_warning, $"Unexpected Result while converting {this.FileName} {ret}");
            break;
        }

        // One step per processed file, whatever the result.
        _bgw.ReportProgress(1);
      }
      LogMessage(LogSinkLevel.level_info, "______________________________________________________________________");
    }

    /// <summary>
    /// Writes one line to LogText and the same message to the NLog sink. Each line holds a
    /// millisecond timestamp, the level label right-aligned in seven characters (INFO becomes "
    /// INFO") and the message. Fatal and unknown levels are labelled ERROR.
    /// </summary>
    private void LogMessage(LogSinkLevel level, string message)
    {
      string txt = "";
      switch (level)
      {
        case LogSinkLevel.level_info:
          txt = "INFO";
          break;
        case LogSinkLevel.level_warning:
          txt = "WARN";
          break;            
        case LogSinkLevel.level_error:
        case LogSinkLevel.level_fatal:
        default:
          txt = "ERROR";
          break;
      }
      this.LogText = this.LogText + $"{DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss.fff")} | {txt.PadLeft(7)} | {message}\n";
      _logSink.OnLogEntry(level, message);
    }
  }
}
