// Stand-in for the outside WPF controls' exception dialog: shows an exception's message and stack
// trace and where to report it.
using System;
using System.Windows;
using System.Windows.Controls;

namespace LORVIVIO.Base.Windows
{
    /// <summary>
    /// A window that shows an unhandled exception and where to report it.
    /// </summary>
    public class ExceptionStackTraceDlg : Window
    {
        #region Constructor(s)
        public ExceptionStackTraceDlg(Exception exception, String product, String email)
        {
            Title = product + " - Unhandled Exception";
            Width = 600;
            Height = 400;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            DockPanel panel = new DockPanel();
            panel.Margin = new Thickness(8);
            TextBlock report = new TextBlock();
            report.Text = String.Format("An unexpected error occurred. Please report it to {0}.", email);
            report.Margin = new Thickness(0, 0, 0, 8);
            DockPanel.SetDock(report, Dock.Top);
            panel.Children.Add(report);

            TextBox details = new TextBox();
            details.IsReadOnly = true;
            details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            details.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            details.Text = exception.Message + Environment.NewLine + Environment.NewLine + exception.StackTrace;
            panel.Children.Add(details);
            Content = panel;
        }
        #endregion // Constructor(s)
    } // ExceptionStackTraceDlg
} // LORVIVIO.Base.Windows {Namespace}
