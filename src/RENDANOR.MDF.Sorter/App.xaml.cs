/*
 * Starts the application: it logs the assembly version through an NLog-backed sink, hooks the
 * dispatcher's unhandled-exception event, then creates the main window with a new MainViewModel as
 * its DataContext and shows it. Window closing and any unhandled UI-thread exception are written
 * to the same log. The exception handler marks every such exception as handled, so the process
 * keeps running after the message box.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Vector.Mdf4LibDotNet;
using RENDANOR.MDF.Sorter.ViewModels;
using DevExpress.Xpf.Core;

namespace RENDANOR.MDF.Sorter 
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    LogSink _logSink = new LogSink();
    protected override void OnStartup(StartupEventArgs e)
    {
      var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      _logSink.OnLogEntry(LogSinkLevel.level_info, "Starting RENDANOR.MDF.Sorter V" + version);
      _logSink.OnLogEntry(LogSinkLevel.level_info, "______________________________________________________________________");
      DispatcherUnhandledException += App_DispatcherUnhandledException;

      var viewModel = new MainViewModel();
      var view = new MainWindow();
      view.DataContext = viewModel;
      view.Show();
      view.Closing += View_Closing;
    }

    private void View_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      _logSink.OnLogEntry(LogSinkLevel.level_info, "Closing RENDANOR.MDF.Sorter...");      
      _logSink.OnLogEntry(LogSinkLevel.level_info, "______________________________________________________________________");
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      _logSink.OnLogEntry(LogSinkLevel.level_error, e.Exception.ToString());
      // Matching is by text: any exception whose message contains the enum member's name gets the
      // "already sorted" box, and all others get the generic box.
      if (e.Exception.Message.Contains(ErrorCode.errSortingNotNecessary.ToString()))
      {
        DXMessageBox.Show("MDF-File already sorted!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      else
      {
        DXMessageBox.Show("We are sorry for the inconvenience but an unexpected error happend just right now." + "\n" +
                          "Please send the error log to support for analysis.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      // Without this the unhandled exception would end the application after the box is shown.
      e.Handled = true;
    }
  }
}
