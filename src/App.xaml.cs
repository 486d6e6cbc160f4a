/*
 * Starts the application by capping the frame rate at 30, copying the host's startup parameters
 * into the resource dictionary and showing MainPage. When no debugger is attached, unhandled
 * exceptions are marked handled, and their message and stack trace are passed to the hosting page
 * as a thrown JavaScript error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Windows.Browser;

namespace SuperTowerDefense
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            
            System.Windows.Interop.SilverlightHost host = Application.Current.Host;
            System.Windows.Interop.Settings settings = host.Settings;
            settings.MaxFrameRate = 30;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            foreach (var parameter in e.InitParams)
            {
                // Resources.Add throws if the key is already in the dictionary.
                this.Resources.Add(parameter.Key, parameter.Value);
            }
            this.RootVisual = new MainPage();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                // The report runs later on the UI thread through the dispatcher, after this
                // handler has returned.
                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
           try
           {
            string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
            // Backslashes are doubled first so that the "\n" sequences added afterwards are not
            // doubled again. Double quotes become single quotes because the text is placed inside
            // a double-quoted script string. Example: a"b, CRLF, c becomes a'b\nc.
            errorMsg = errorMsg.Replace("\\", "\\\\").Replace('"', '\'').Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
            
            // The empty catch ignores any failure that happens while reporting.
            HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
           }
           catch (Exception)
           {
           }

        }
    }
}
