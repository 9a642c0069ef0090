/*
 * These integration tests run the installer executable through mono for each action: install,
 * uninstall, commit and rollback. They then inspect the MSBuild targets files, backups, state file
 * and log it leaves under a per-instance temporary root. The constructor seeds that root with an
 * installation folder and a minimal targets file, and Dispose deletes the tree. Run redirects
 * ProgramFiles, and optionally ProgramFiles(x86), into the root so the real machine is untouched.
 * Target, StatePath, StateList and Imports map between on-disk paths, the paths recorded in state,
 * and the imports in the XML. The commit and rollback tests need an install run against the same
 * state file first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PostSharp.Installer.Tests
{
    /// <summary>
    /// Runs the built executable under mono as the installer does, with ProgramFiles pointing at a
    /// temporary folder, and reads the files and the state it leaves.
    /// </summary>
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// Elements in the targets files live in this namespace, so Imports and Project must both
        /// use it or element lookups find nothing.
        /// </summary>
        private static readonly XNamespace msbuild = "http://schemas.microsoft.com/developer/msbuild/2003";
        /// <summary>
        /// Order matters because state lists are compared in sequence against
        /// versions.Select(StatePath).
        /// </summary>
        private static readonly string[] versions = { "v2.0", "v3.5", "v4.0" };
        private const string fileName = "Custom.After.Microsoft.Common.targets";

        /// <summary>
        /// A new GUID per instance keeps each test's files apart and lets Dispose remove everything
        /// recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string programFiles, programFilesX86, installation, targets, stateFile;

        public InstallerTests()
        {
            programFiles = Path.Combine(root, "pf");
            programFilesX86 = Path.Combine(root, "pf86");
            installation = Path.Combine(root, "app");
            targets = Path.Combine(installation, "my.targets");
            stateFile = Path.Combine(root, "state.xml");
            // Both must exist before install, because the missing-folder test shows install
            // returns 2 without touching anything otherwise.
            Directory.CreateDirectory(installation);
            File.WriteAllText(targets, "<Project />");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private int Run(bool x86, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PostSharp.Installer.exe");
            // Each argument is quoted so paths with spaces stay single arguments, and a trailing
            // backslash-quote is passed through as the first test needs.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Mono's IO mapping lets the backslash paths the program builds, as in StatePath,
            // resolve on the real file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Temp is redirected into root, which is where the first test reads the custom-actions
            // log.
            info.EnvironmentVariables["TMPDIR"] = root;
            info.EnvironmentVariables["ProgramFiles"] = programFiles;
            // The variable is cleared so a value inherited from the test runner cannot add a
            // second root unless x86 is requested.
            info.EnvironmentVariables.Remove("ProgramFiles(x86)");
            if (x86)
                info.EnvironmentVariables["ProgramFiles(x86)"] = programFilesX86;
            using (Process process = Process.Start(info))
            {
                // Output is drained before WaitForExit so a filled pipe cannot block the child
                // process.
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// This shorthand passes the usual four arguments: action, state file, installation folder
        /// and targets file.
        /// </summary>
        private int Run(string action)
        {
            return Run(false, action, stateFile, installation, targets);
        }

        /// <summary>
        /// For example, Target("v4.0") gives
        /// root/pf/MSBuild/v4.0/Custom.After.Microsoft.Common.targets.
        /// </summary>
        private string Target(string version, string programFilesRoot = null)
        {
            return Path.Combine(programFilesRoot ?? programFiles, "MSBuild", version, fileName);
        }

        /// <summary>The path as the program builds it and writes it into the state file.</summary>
        private string StatePath(string version)
        {
            // Backslashes are joined by hand here rather than with Path.Combine, so this matches
            // the recorded string exactly, e.g.
            // ".../pf\MSBuild\v2.0\Custom.After.Microsoft.Common.targets".
            return programFiles + "\\MSBuild\\" + version + "\\" + fileName;
        }

        private string[] StateList(string list)
        {
            // Each string element's text is read from the named list under MSBuildInstaller, and
            // this throws if the state file or list is absent.
            return XDocument.Load(stateFile).Root.Element("MSBuildInstaller").Element(list).Elements("string").Select(e => e.Value).ToArray();
        }

        private string[] Imports(string file)
        {
            // This returns the Project attribute of each top-level Import, or an empty array when
            // there is none.
            return XDocument.Load(file).Root.Elements(msbuild + "Import").Select(e => (string)e.Attribute("Project")).ToArray();
        }

        private void Write(string version, string content)
        {
            // The version folder is created first so a file can be seeded before the installer
            // runs.
            Directory.CreateDirectory(Path.GetDirectoryName(Target(version)));
            File.WriteAllText(Target(version), content);
        }

        private string Project(string inner)
        {
            return "<Project xmlns=\"" + msbuild.NamespaceName + "\">" + inner + "</Project>";
        }

        private string ImportElement()
        {
            // It uses the same path the installer receives, so a seeded file counts as already
            // importing.
            return "<Import Project=\"" + targets + "\" />";
        }

        [Fact]
        public void InstallCreatesEachTargetsFileWithTheImportAndRecordsThem()
        {
            // The installer may leave a trailing backslash and quote on the installation path.
            Assert.Equal(0, Run(false, "install", stateFile, installation + "\\\"", targets));

            foreach (string version in versions)
            {
                XElement import = XDocument.Load(Target(version)).Root.Element(msbuild + "Import");
                Assert.Equal(targets, (string)import.Attribute("Project"));
                // The condition is compared verbatim, including its leading space.
                Assert.Equal(" '$(DontImportPostSharp)' == '' AND Exists('" + targets + "')", (string)import.Attribute("Condition"));
            }
            // No targets file existed, so all three are recorded as created and none as modified.
            Assert.Equal(versions.Select(StatePath), StateList("CreatedFiles"));
            Assert.Empty(StateList("ModifiedFiles"));
            // The log lands in root because TMPDIR was redirected there.
            Assert.Contains("Saving state", File.ReadAllText(Path.Combine(root, "PostSharp 2.0 Setup Custom Actions.log")));
        }

        [Fact]
        public void InstallAppendsToAnExistingFileWithBackupAndLeavesAnExistingImportAlone()
        {
            string original = Project("<PropertyGroup><Foo>1</Foo></PropertyGroup>");
            string alreadyImporting = Project(ImportElement());
            // v2.0 lacks the import and should be appended with a backup, v3.5 already imports and
            // should stay byte-identical, and v4.0 is missing and should be created.
            Write("v2.0", original);
            Write("v3.5", alreadyImporting);

            Assert.Equal(0, Run("install"));

            XElement project = XDocument.Load(Target("v2.0")).Root;
            Assert.Equal("1", (string)project.Element(msbuild + "PropertyGroup").Element(msbuild + "Foo"));
            Assert.Equal(new[] { targets }, Imports(Target("v2.0")));
            // The backup holds the original text exactly, not a reserialised copy.
            Assert.Equal(original, File.ReadAllText(Target("v2.0") + ".bak"));
            Assert.Equal(alreadyImporting, File.ReadAllText(Target("v3.5")));
            Assert.False(File.Exists(Target("v3.5") + ".bak"));
            Assert.Equal(new[] { StatePath("v2.0") }, StateList("ModifiedFiles"));
            Assert.Equal(new[] { StatePath("v4.0") }, StateList("CreatedFiles"));
        }

        [Fact]
        public void InstallWithProgramFilesX86CoversBothRoots()
        {
            Assert.Equal(0, Run(true, "install", stateFile, installation, targets));

            foreach (string version in versions)
            {
                Assert.Equal(new[] { targets }, Imports(Target(version)));
                Assert.Equal(new[] { targets }, Imports(Target(version, programFilesX86)));
            }
            // Three versions under each of two roots gives six created files.
            Assert.Equal(6, StateList("CreatedFiles").Length);
        }

        [Fact]
        public void UninstallRemovesTheImportFromExistingFilesWithBackup()
        {
            string importing = Project("<PropertyGroup />" + ImportElement());
            // An Import of a different project must survive uninstall unchanged.
            string other = Project("<Import Project=\"other.targets\" />");
            Write("v2.0", importing);
            Write("v3.5", other);

            Assert.Equal(0, Run("uninstall"));

            Assert.Empty(Imports(Target("v2.0")));
            Assert.NotNull(XDocument.Load(Target("v2.0")).Root.Element(msbuild + "PropertyGroup"));
            Assert.Equal(importing, File.ReadAllText(Target("v2.0") + ".bak"));
            Assert.Equal(other, File.ReadAllText(Target("v3.5")));
            Assert.False(File.Exists(Target("v3.5") + ".bak"));
            // Uninstall does not create targets files that were absent.
            Assert.False(File.Exists(Target("v4.0")));
            Assert.Equal(new[] { StatePath("v2.0") }, StateList("ModifiedFiles"));
        }

        [Fact]
        public void CommitDeletesBackupsAndStateAndKeepsTheChange()
        {
            Write("v2.0", Project(""));
            Assert.Equal(0, Run("install"));

            // Commit works from the state file written by the preceding install.
            Assert.Equal(0, Run("commit"));

            Assert.False(File.Exists(Target("v2.0") + ".bak"));
            Assert.False(File.Exists(stateFile));
            foreach (string version in versions)
                Assert.Equal(new[] { targets }, Imports(Target(version)));
        }

        [Fact]
        public void RollbackRestoresBackupsDeletesCreatedFilesAndState()
        {
            string original = Project("<PropertyGroup />");
            Write("v2.0", original);
            Assert.Equal(0, Run("install"));

            // Rollback uses the install's state to restore v2.0 from its backup and delete v3.5
            // and v4.0.
            Assert.Equal(0, Run("rollback"));

            Assert.Equal(original, File.ReadAllText(Target("v2.0")));
            Assert.False(File.Exists(Target("v2.0") + ".bak"));
            Assert.False(File.Exists(Target("v3.5")));
            Assert.False(File.Exists(Target("v4.0")));
            Assert.False(File.Exists(stateFile));
        }

        [Fact]
        public void WrongArgumentCountAndUnknownActionReturn1()
        {
            // Three arguments and an unknown action both return 1, and neither creates anything
            // under ProgramFiles.
            Assert.Equal(1, Run(false, "install", stateFile, installation));
            Assert.Equal(1, Run("repair"));
            Assert.False(Directory.Exists(programFiles));
        }

        [Fact]
        public void InstallWithMissingInstallationFolderOrTargetsFileReturns2AndTouchesNothing()
        {
            // Validation fails with 2 before any targets or state file is written.
            Assert.Equal(2, Run(false, "install", stateFile, Path.Combine(root, "missing"), targets));
            Assert.Equal(2, Run(false, "install", stateFile, installation, Path.Combine(root, "missing.targets")));
            Assert.False(Directory.Exists(programFiles));
            Assert.False(File.Exists(stateFile));
        }

        [Fact]
        public void RollbackWithoutStateFileReturns1()
        {
            // No install ran first, so the state file rollback needs does not exist.
            Assert.Equal(1, Run("rollback"));
        }
    }
}
