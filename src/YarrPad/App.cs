using System;
using System.Windows;

namespace Yarr.YarrPad
{
    // The start: a main window holding a ConsoleControl, and the debugger attached to its
    // evaluations, which opens a DbgConsole each time it breaks.
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            App app = new App();
            // Runtime.Debugger is per thread, so it is set on the thread that runs the window.
            Runtime.Debugger = new Debugger(new Action<IDebugger, StackFrame>(OpenDebugger));
            Window window = new Window();
            window.Title = "YarrPad";
            window.Content = new ConsoleControl();
            app.Run(window);
        }

        private static void OpenDebugger(IDebugger debugger, StackFrame frame)
        {
            DbgConsole dbgConsole = new DbgConsole();
            dbgConsole.InitDebugger(debugger, frame);
            // ShowDialog blocks until the dialog closes, so the evaluation stays paused inside
            // Debugger.Enter until then.
            dbgConsole.ShowDialog();
        }
    }
}
