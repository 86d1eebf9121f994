// Stands in for DevExpress MVVM and DXMessageBox: only what RENDANOR MDF Sorter calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using DevExpress.Mvvm.DataAnnotations;

namespace DevExpress.Mvvm.DataAnnotations
{
  [AttributeUsage(AttributeTargets.Method)]
  public class CommandAttribute : Attribute
  {
    public string CanExecuteMethodName { get; set; }
  }
}

namespace DevExpress.Mvvm
{
  public interface IFolderBrowserDialogService
  {
    string StartPath { get; set; }
    string ResultPath { get; }
    bool ShowDialog();
  }

  public abstract class ViewModelBase : DynamicObject, INotifyPropertyChanged
  {
    private Dictionary<string, object> _values = new Dictionary<string, object>();

    public event PropertyChangedEventHandler PropertyChanged;

    protected T GetProperty<T>(Expression<Func<T>> expression)
    {
      object value;
      return _values.TryGetValue(NameOf(expression), out value) ? (T)value : default(T);
    }

    protected void SetProperty<T>(Expression<Func<T>> expression, T value)
    {
      if (!Equals(GetProperty(expression), value))
      {
        _values[NameOf(expression)] = value;
        RaisePropertyChanged(expression);
      }
    }

    protected void RaisePropertyChanged<T>(Expression<Func<T>> expression)
    {
      RaisePropertyChanged(NameOf(expression));
    }

    protected void RaisePropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
      var name = binder.Name;
      var method = name.EndsWith("Command") ? GetType().GetMethod(name.Substring(0, name.Length - 7)) : null;
      var attribute = method?.GetCustomAttribute<CommandAttribute>();
      if (attribute != null && !_values.ContainsKey(name))
      {
        // Only parameterless methods can become commands here, and the command parameter is
        // ignored; DevExpress also generates commands for methods that take one parameter.
        _values[name] = new Command(
          (Action)Delegate.CreateDelegate(typeof(Action), this, method),
          attribute.CanExecuteMethodName == null ? null : (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), this, attribute.CanExecuteMethodName));
      }
      return _values.TryGetValue(name, out result);
    }

    private static string NameOf<T>(Expression<Func<T>> expression)
    {
      return ((MemberExpression)expression.Body).Member.Name;
    }

    private class Command : ICommand
    {
      private Action _execute;
      private Func<bool> _canExecute;

      public Command(Action execute, Func<bool> canExecute)
      {
        _execute = execute;
        _canExecute = canExecute;
      }

      public event EventHandler CanExecuteChanged
      {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
      }

      public bool CanExecute(object parameter)
      {
        return _canExecute == null || _canExecute();
      }

      public void Execute(object parameter)
      {
        _execute();
      }
    }
  }
}

namespace DevExpress.Mvvm.UI
{
  public class FolderBrowserDialogService : IFolderBrowserDialogService
  {
    public string StartPath { get; set; }
    public string ResultPath { get; private set; }

    public bool ShowDialog()
    {
      using (var dialog = new FolderBrowserDialog { SelectedPath = StartPath })
      {
        if (dialog.ShowDialog() != DialogResult.OK)
        {
          return false;
        }
        ResultPath = dialog.SelectedPath;
        return true;
      }
    }
  }
}

namespace DevExpress.Xpf.Core
{
  public static class DXMessageBox
  {
    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
    {
      // This stub shows the standard WPF MessageBox, while DevExpress's DXMessageBox shows its own
      // themed window.
      return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon);
    }
  }
}
