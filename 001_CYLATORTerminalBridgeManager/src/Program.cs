namespace CYLATOR.TerminalBridge.Manager;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its dialogs, the clipboard and COM.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
