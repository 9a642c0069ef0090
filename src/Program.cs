/*
 * Command-line entry point that runs one step of a transactional setup action. Install or
 * uninstall edits the MSBuild files and writes the recorded changes to a state file; a later
 * commit or rollback run reads that file, finalises or reverts the changes, and deletes it.
 * Progress is logged through Trace to a fixed file in the temp folder. The exit code is 0 on
 * success, 1 for bad arguments or any exception, and 2 when install finds its inputs missing.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PostSharp.Installer
{
    static class Program
    {
        /// <summary>
        /// Main sets both fields from the arguments. MSBuildInstaller reads the targets path when
        /// constructed, so they must be assigned before any State is created or loaded.
        /// </summary>
        private static string installationBasePath;
        private static string postsharpTargetsFile;

        public static string InstallationBasePath
        {
            get { return installationBasePath; }
        }

        public static string PostSharpTargetsFile
        {
            get { return postsharpTargetsFile; }
        }

        private static void Usage()
        {
            Console.Error.WriteLine("Invalid command line: {0}.", Environment.CommandLine);
            Trace.TraceInformation("PostSharp.Installer.exe install|uninstall|commit|rollback  <stateFile> <installationBasePath> <targetsPath>");
        }

        static int Main(string[] args)
        {
            string logFilePath = Path.Combine(Path.GetTempPath(), "PostSharp 2.0 Setup Custom Actions.log");
            Console.WriteLine("Logging into file {0}.", logFilePath);
            // The listener stays attached for the whole run; the finally block flushes it so
            // entries reach the file on every exit path.
            Trace.Listeners.Add(new TextWriterTraceListener(logFilePath));

            try
            {
                Trace.TraceInformation("= = = = = = = = = = = = = = = = = = = = = = = = = = = ");
                Trace.TraceInformation(DateTime.Now.ToLongDateString());
                Trace.TraceInformation(String.Format("Started at {0} with arguments: {{{1}}}.", args.Length, Environment.CommandLine));

                for (int i = 0; i < args.Length; i++)
                {
                    Trace.TraceInformation("{0}: {1}", i, args[i]);
                }

                // Exactly four arguments are expected: action, state file, installation base path
                // and targets path.
                if (args.Length != 4)
                {
                    Trace.TraceError("Got {0} arguments, expected 4.", args.Length);
                    Usage();
                    return 1;
                }

                // Read parameters.
                string action = args[0].ToLowerInvariant();
                // Doubled backslashes are collapsed before environment variables are expanded and
                // the path is made absolute, so C:\\Temp\\s.xml becomes C:\Temp\s.xml.
                string stateFileName = Path.GetFullPath(Environment.ExpandEnvironmentVariables(args[1].Replace("\\\\", "\\")));
                // Trailing backslashes, double quotes and spaces are trimmed first, so an argument
                // such as C:\Dir\" ends up as C:\Dir.
                installationBasePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(args[2].TrimEnd('\\', '"', ' ')));
                postsharpTargetsFile = Path.GetFullPath(Environment.ExpandEnvironmentVariables(args[3]));

                switch (action)
                {
                    // Only install checks that its inputs exist; the other actions go straight to
                    // the state file.
                    case "install":
                        if (!Directory.Exists(InstallationBasePath))
                        {
                            Trace.TraceError("Installation directory does not exist: {0}.", InstallationBasePath);
                            return 2;
                        }

                        if (!File.Exists(PostSharpTargetsFile))
                        {
                            Trace.TraceError("Targets file does not exist: {0}.", postsharpTargetsFile);
                            return 2;
                        }

                        {
                            State state = State.CreateNew();
                            // State is saved even if Install throws, so rollback can undo the
                            // files that were already changed.
                            try
                            {
                                state.MSBuildInstaller.Install();
                            }
                            finally
                            {
                                state.Save(stateFileName);
                            }
                        }
                        break;


                    // Uninstall saves its recorded changes the same way, so commit or rollback can
                    // follow it as well.
                    case "uninstall":
                        {
                            State state = State.CreateNew();
                            try
                            {
                                state.MSBuildInstaller.Uninstall();
                            }
                            finally
                            {
                                state.Save(stateFileName);
                            }
                        }
                        break;

                    // Rollback and commit load the state saved by an earlier install or uninstall.
                    // Load throws if the file is missing, and the catch below turns that into exit
                    // code 1. The state file is deleted only after the operation completes.
                    case "rollback":
                        {
                            State state = State.Load(stateFileName);
                            state.MSBuildInstaller.Rollback();
                            State.Delete(stateFileName);
                        }
                        break;

                    case "commit":
                        {
                            State state = State.Load(stateFileName);
                            state.MSBuildInstaller.Commit();
                            State.Delete(stateFileName);
                        }
                        break;

                    default:
                        Trace.TraceError("Invalid action: {{{0}}}.", action);
                        Usage();
                        return 1;
                }

                return 0;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                Trace.Flush();
            }
        }
    }
}
