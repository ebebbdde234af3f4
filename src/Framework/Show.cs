using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NeuroTrac.Localization;

namespace NeuroTrac.Framework
{
    /// <summary>Opens the windows of view models, and message boxes and file dialogs.</summary>
    public static class Show
    {
        private static readonly Dictionary<WindowViewModel, Window> windows = new Dictionary<WindowViewModel, Window>();

        /// <summary>
        /// Shows the view of the view model (X.ViewModels.FooViewModel: X.Views.FooView) modally. A
        /// named button calls the view model's method of its name, less a trailing '_'; another
        /// named element is handed to the view model's property of its name.
        /// </summary>
        public static void Window(WindowViewModel viewModel)
        {
            var type = viewModel.GetType();
            var window = (Window)Activator.CreateInstance(type.Assembly.GetType(type.FullName.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View")));
            window.DataContext = viewModel;
            window.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            Connect(window, viewModel);
            window.Loaded += (s, e) => viewModel.Activate();
            window.Closing += (s, e) => e.Cancel = !viewModel.CanClose();
            window.Closed += (s, e) =>
            {
                windows.Remove(viewModel);
                viewModel.Deactivate();
            };
            windows[viewModel] = window;
            window.ShowDialog();
        }

        public static T Window<T>(WindowViewModel<T> viewModel)
        {
            Window((WindowViewModel)viewModel);
            return viewModel.Result;
        }

        public static void Close(WindowViewModel viewModel)
        {
            if (windows.TryGetValue(viewModel, out Window window))
                window.Close();
        }

        private static void Connect(DependencyObject element, WindowViewModel viewModel)
        {
            if (element is FrameworkElement named && named.Name.Length > 0)
            {
                var method = viewModel.GetType().GetMethod(named.Name.TrimEnd('_'), Type.EmptyTypes);
                var property = viewModel.GetType().GetProperty(named.Name);
                if (named is Button button && method != null)
                {
                    // A command rather than Click: a cancel button then runs only the method, not
                    // also the window's own cancel.
                    var action = (Action)Delegate.CreateDelegate(typeof(Action), viewModel, method);
                    var command = new RoutedCommand();
                    button.CommandBindings.Add(new CommandBinding(command, (s, e) => action()));
                    button.Command = command;
                }
                else if (property != null && property.CanWrite && property.PropertyType.IsInstanceOfType(named))
                {
                    property.SetValue(viewModel, named);
                }
            }
            foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                Connect(child, viewModel);
        }

        public static void Notice(string key, params object[] args)
        {
            Message(key, args, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void Warning(string key, params object[] args)
        {
            Message(key, args, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Error(string key, params object[] args)
        {
            Message(key, args, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static bool Confirmation(string key, params object[] args)
        {
            return Message(key, args, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>The text of the key (else the key itself), formatted only when args are given.</summary>
        private static MessageBoxResult Message(string key, object[] args, MessageBoxButton buttons, MessageBoxImage image)
        {
            var text = Translate.String(key) ?? key;
            return MessageBox.Show(args.Length > 0 ? string.Format(text, args) : text, FrameworkApplication.Title, buttons, image);
        }

        /// <summary>The chosen path, or null when cancelled.</summary>
        public static string SaveFileDialog(string defaultName, string defaultExt, string filter)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = defaultName, DefaultExt = defaultExt, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>The chosen path, or null when cancelled.</summary>
        public static string OpenFileDialog(string initialDirectory, string filter)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { InitialDirectory = initialDirectory, Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
