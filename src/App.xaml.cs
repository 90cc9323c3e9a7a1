/*
 * Starts the application in one of three modes, chosen from the command-line arguments: an editor
 * window opened on a source path, a console run whose result becomes the process exit code, or an
 * empty editor window. Every window loaded in the process gets a DWM attribute set on its native
 * handle. In console mode a console is attached or created before any output is written.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GScriptStudio
{
    public partial class App : System.Windows.Application
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int attribute,
            ref int attributeValue,
            int attributeSize);

        protected override void OnStartup(StartupEventArgs e)
        {
            // This is registered before any window is created so that the class handler reaches
            // MainWindow and every later window on Loaded.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(ApplyDarkTitleBar));

            base.OnStartup(e);

            // The editor-path check comes first, so any arguments it accepts open the GUI instead
            // of the console runner.
            if (CommandLineRunner.TryGetEditorSourcePath(e.Args, out var sourcePath))
            {
                MainWindow = new MainWindow(sourcePath);
                MainWindow.Show();
                return;
            }

            if (e.Args.Length > 0)
            {
                // This must come before Run, because Run receives Console.Out and Console.Error,
                // which are only redirected to the console here.
                CommandLineConsole.AttachToParentOrAllocate();
                var exitCode = CommandLineRunner.Run(e.Args, Console.Out, Console.Error);
                // No window is shown; the application ends with Run's return value as its exit
                // code.
                Shutdown(exitCode);
                return;
            }

            MainWindow = new MainWindow(null);
            MainWindow.Show();
        }

        private static void ApplyDarkTitleBar(object sender, RoutedEventArgs e)
        {
            if (!(sender is Window window))
            {
                return;
            }

            var handle = new WindowInteropHelper(window).Handle;
            // A zero handle means there is no native window yet, so there is nothing to set.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var useDarkMode = 1;
            // The return value is ignored, so if the call fails the title bar is simply left as it
            // was.
            DwmSetWindowAttribute(handle, 20, ref useDarkMode, sizeof(int));
        }
    }

    internal static class CommandLineConsole
    {
        private const int AttachParentProcess = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        public static void AttachToParentOrAllocate()
        {
            try
            {
                // A new console is allocated only when attaching to the launching process's
                // console fails.
                if (!AttachConsole(AttachParentProcess))
                {
                    AllocConsole();
                }

                // The standard streams are reopened with AutoFlush UTF-8 writers so output appears
                // immediately. Any exception is swallowed, which leaves the previous writers in
                // place.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), Encoding.UTF8) { AutoFlush = true });
                Console.SetError(new StreamWriter(Console.OpenStandardError(), Encoding.UTF8) { AutoFlush = true });
            }
            catch
            {
            }
        }
        
    }
}
