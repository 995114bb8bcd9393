/*
 * Starts Drabedex as a command-line licence tool or as the WPF app. Paths are set up from the
 * arguments first. The switches are then checked in a fixed order, and only the first one present
 * runs, blocking on its async licence call, logging the outcome and returning an exit code. With
 * no switch, App is created and its Run result becomes the exit code.
 */
using System;
using System.Windows;
using System.Linq;
using Drabedex.Core;
using Drabedex.Ui;
using Mint.Client;

namespace Drabedex
{
    /// <summary>Entry point. The switches --activate KEY, --licence, --deactivate and --check-update
    /// do their licence work, write the outcome to the log and exit; without them the app starts.</summary>
    public static class Program
    {
        /// <summary>
        /// WPF needs the main thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Runs before any switch, so every branch, including its Log.Write, works with the
            // paths set from the arguments.
            Paths.Init(args);

            int i = Array.IndexOf(args, "--activate");
            // --activate needs a key after it. If it is the last argument, this branch is skipped
            // and the later checks run.
            if (i >= 0 && i + 1 < args.Length)
            {
                var done = Licensing.Client.ActivateAsync(args[i + 1]).GetAwaiter().GetResult();
                Log.Write("Activate: " + (done.Success ? "ok" : done.Error) + " - " + done.Message);
                return done.Success ? 0 : 1;
            }

            if (args.Contains("--licence"))
            {
                var status = Licensing.Status;
                Log.Write($"Licence: {Licensing.ShortLabel(status)} | read-only: {Licensing.ReadOnly} | {status.Message}");
                // Exits 0 only for a full licence and 2 otherwise, so scripts can tell this from a
                // failed call.
                return Licensing.Full ? 0 : 2;
            }

            if (args.Contains("--deactivate"))
            {
                // Releases this PC's activation so the key can be used on another one.
                bool done = Licensing.Client.DeactivateAsync().GetAwaiter().GetResult();
                Log.Write("Deactivate: " + (done ? "ok" : "the licence server could not be reached"));
                return done ? 0 : 1;
            }

            if (args.Contains("--check-update"))
            {
                try
                {
                    var check = Licensing.Client.CheckForUpdateAsync().GetAwaiter().GetResult();
                    var update = check.Update;
                    Log.Write(update != null ? "Update check: " + update.Version + " is available."
                                             : "Update check: " + Licensing.Version + " is the latest.");
                    // Exit codes are 10 when an update exists, 0 when current, and 1 when the
                    // check throws.
                    return update != null ? 10 : 0;
                }
                catch (Exception e) { Log.Write("Update check: " + e.Message); return 1; }
            }

            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
    }
}
