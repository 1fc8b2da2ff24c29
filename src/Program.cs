/*
 * Lets only one copy run per login session: a named mutex detects an existing copy, which triggers
 * a warning and an early exit; otherwise the form runs, hidden when given --background.
 */
namespace IxreTra
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // The Local\ prefix scopes the name to the current login session, and isNew is false
            // when another copy already holds it.
            var mutex = new Mutex(true, @"Local\IxreTra", out var isNew);
            try
            {
                if (!isNew)
                {
                    MessageBox.Show("IxreTra is already running. Open it from the system tray.");
                    return;
                }

                ApplicationConfiguration.Initialize();
                Application.Run(new LinkForm(background: args.Contains("--background")));
            }
            finally
            {
                mutex?.Dispose();
            }
        }
    }
}
