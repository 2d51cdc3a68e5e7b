/*
 * Entry point: a session-local named mutex makes any second launch exit at once, and a
 * case-insensitive --background argument starts the window hidden in the tray.
 */
namespace PCGCAgent;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        using var mutex = new Mutex(true, @"Local\PCGCAgent.Singleton", out var createdNew);
        if (!createdNew)
        {
            return;
        }

        var startHidden = Array.Exists(args, arg => string.Equals(arg, "--background", StringComparison.OrdinalIgnoreCase));

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm(startHidden));
    }
}
