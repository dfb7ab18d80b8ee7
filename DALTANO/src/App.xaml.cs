/*
 * Shows a message box for unhandled exceptions coming from the UI dispatcher, the AppDomain and
 * unobserved tasks, instead of letting the program fail without notice. The constructor only hooks
 * Startup and Exit. The three exception handlers are attached in the Startup handler. Exit
 * currently does nothing.
 */
using Stylet;
using System;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace DALTANO
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public App()
        {
            this.Startup += new StartupEventHandler(App_Startup);
            this.Exit += App_Exit;
        }

        /// <summary>
        /// The handlers are attached only once Startup fires, so exceptions thrown before that,
        /// including any in the constructor, reach none of them.
        /// </summary>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            //程序线程间异常
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            //程序线程内未捕获异常，界面线程异常(需要用TaskScheduler.UnobservedTaskException强制触发异常)
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
        }
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                // Setting Handled before showing the box keeps the dispatcher from shutting the
                // application down. If showing the message throws, the catch falls back to a fixed
                // fatal-error box.
                e.Handled = true;
                MessageBox.Show("捕获未处理异常:" + e.Exception.Message);
            }
            catch (Exception)
            {
                MessageBox.Show("程序发生致命错误，将终止，请联系运营商！");

            }
        }
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            // When IsTerminating is true the runtime ends the process after this handler returns,
            // so a fatal notice is put in front of the message.
            if (e.IsTerminating)
            {
                sb.Append("程序发生致命错误，将终止，请联系运营商！\n");
            }
            sb.Append("捕获未处理异常：");
            // ExceptionObject need not be an Exception; in that case StringBuilder.Append(object)
            // adds its ToString text instead of a Message.
            if (e.ExceptionObject is Exception)
            {
                sb.Append(((Exception)e.ExceptionObject).Message);
            }
            else sb.Append(e.ExceptionObject);
            MessageBox.Show(sb.ToString());
        }
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show("捕获线程内未处理异常：" + e.Exception.Message);
            // SetObserved stops the runtime from escalating this task exception under its
            // unobserved-exception policy.
            e.SetObserved();
        }


    }
}
