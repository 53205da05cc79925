/*
 * Sets up the application and its shared state. Construction carries forward saved user settings.
 * Startup creates the static Controller, fills its search attributes in name order from the
 * MissionDialogue type, opens any .dstar files passed on the command line, and then switches the
 * process to software rendering. Unhandled exceptions on the UI dispatcher are shown in a
 * stack-trace dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Base.Windows;
using DialogueStar.Dialogs;
using System.Collections.ObjectModel;
using System.Windows.Interop;

namespace DialogueStar
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Upgrade copies user settings saved by an earlier version of the application into the
            // current settings.
            DialogueStar.Properties.Settings.Default.Upgrade();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Shows the exception with its stack trace and a contact label. The dialog is modal,
            // so the UI waits until it is closed.
            ExceptionStackTraceDlg ExceptDlg = new ExceptionStackTraceDlg(e.Exception, "Studio Tools", "*tools@studio.example");
            ExceptDlg.ShowDialog();
        }

        /// <summary>
        /// Static, so any other code can reach the single controller through App.Controller once
        /// startup has run.
        /// </summary>
        public static Controller Controller;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Controller = new Controller();

            // Populate the search window
            List<SearchAttribute> attributes = SearchAttribute.CreateFromType(typeof(MissionDialogue));
            // The sorted dictionary orders attributes by AttributeName. Two attributes with the
            // same name would make Add throw an ArgumentException.
            SortedDictionary<string, SearchAttribute> sortedAttributes = new SortedDictionary<string, SearchAttribute>();
            foreach (SearchAttribute s in attributes)
            {
                sortedAttributes.Add(s.AttributeName, s);
            }
            Controller.SearchAttributes = new ObservableCollection<SearchAttribute>();
            foreach (SearchAttribute s in sortedAttributes.Values)
            {
                Controller.SearchAttributes.Add(s);
            }


            // Check to see if we have any startup files ( open with ) 
            if (e.Args.Length > 0)
            {
                foreach (String param in e.Args)
                {
                    // Paths that do not exist are skipped without notice. The extension test is
                    // exact and case-sensitive, so "a.dstar" opens but "a.DSTAR" does not.
                    // Matching files open in argument order.
                    if (File.Exists(param) && Path.GetExtension(param) == @".dstar")
                    {
                        Controller.OpenDialogue(param);
                    }
                }
            }
            // This is process-wide and applies to every window.
            System.Windows.Media.RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }
    }
}
