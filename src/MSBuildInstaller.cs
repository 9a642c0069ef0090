/*
 * Adds or removes an MSBuild Import of the PostSharp targets file in each per-framework
 * Custom.After.Microsoft.Common.targets file, and records what it touched so the change can later
 * be committed or undone. Install and Uninstall edit the files. They fill ModifiedFiles with files
 * that got a .bak copy and CreatedFiles with files that did not exist before. Commit then deletes
 * those backups, while Rollback restores them and deletes the created files. The two lists and
 * Operation are public so that State can serialize them between separate runs, while the
 * constructor rebuilds the list of target files each time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace PostSharp.Installer
{
    [Serializable]
    public sealed class MSBuildInstaller
    {
        public List<string> ModifiedFiles = new List<string>();
        public List<string> CreatedFiles = new List<string>();
        /// <summary>
        /// Set to "install" or "uninstall" by the method that ran; in the shown code it is only
        /// written and carried along in the serialized state.
        /// </summary>
        public string Operation;

        private const string msbuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

        /// <summary>
        /// Holds three or six absolute paths built by the constructor; being private, it is not
        /// part of the serialized state.
        /// </summary>
        private readonly List<string> msbuildTargetFiles = new List<string>();
        private readonly string postSharpTargetsFile = Program.PostSharpTargetsFile;
        /// <summary>
        /// Both values are read from Program when the object is constructed, so Program must have
        /// parsed its arguments first. The XPath matches an Import directly under the root whose
        /// Project attribute is exactly this path text.
        /// </summary>
        private readonly string postsharpTargetsXPath = "/msbuild:Project/msbuild:Import[@Project=\"" + Program.PostSharpTargetsFile + "\"]";
        private readonly XmlNamespaceManager namespaceManager;

        public MSBuildInstaller()
        {
            this.namespaceManager = new XmlNamespaceManager(new NameTable());
            this.namespaceManager.AddNamespace("msbuild", msbuildNamespace);

            // Each framework folder yields one path under %ProgramFiles%, plus one under
            // %ProgramFiles(x86)% when that variable is defined: 3 paths on a machine without it,
            // 6 with it.
            foreach (string framework in new string[] { "v2.0", "v3.5", "v4.0" })
            {
                msbuildTargetFiles.Add(Environment.ExpandEnvironmentVariables("%ProgramFiles%\\MSBuild\\" + framework + "\\Custom.After.Microsoft.Common.targets"));

                // ExpandEnvironmentVariables leaves an undefined variable's text unchanged, so an
                // unchanged result means there is no x86 Program Files folder to cover.
                if (Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%") != "%ProgramFiles(x86)%")
                    msbuildTargetFiles.Add(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%\\MSBuild\\" + framework + "\\Custom.After.Microsoft.Common.targets"));
            }
        }

        /// <summary>
        /// Returns true only when the file already existed and was loaded. With create set and no
        /// file, it returns false with an in-memory document holding just an empty Project root in
        /// the MSBuild namespace. Without create, a missing file yields a null document.
        /// </summary>
        private static bool GetXmlDocument(bool create, string msbuildTargetFile, out XmlDocument document)
        {
            if (File.Exists(msbuildTargetFile))
            {
                Trace.TraceInformation("Loading {0}.", msbuildTargetFile);
                document = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the file.
                document.XmlResolver = null;
                document.Load(msbuildTargetFile);
                return true;
            }
            else if (create)
            {
                Trace.TraceInformation("Creating {0}.", msbuildTargetFile);
                document = new XmlDocument();
                XmlElement projectElement = document.CreateElement("Project", msbuildNamespace);
                document.AppendChild(projectElement);
                return false;
            }
            else
            {
                document = null; 
                return false;
            }

        }

        /// <summary>
        /// Overwrites any older .bak; callers copy before saving so the backup holds the previous
        /// contents.
        /// </summary>
        private static void BackupFile(string msbuildTargetFile)
        {
            Trace.TraceInformation("Copying {0} to {0}.bak.", msbuildTargetFile);
            File.Copy(msbuildTargetFile, msbuildTargetFile + ".bak", true);
        }

        public void Install()
        {
            this.Operation = "install";

            foreach (string msbuildTargetFile in msbuildTargetFiles)
            {
                // Load the xml document.

                XmlDocument document;
                // create is true, so document is never null here; exists tells a new file from an
                // existing one.
                bool exists = GetXmlDocument(true, msbuildTargetFile, out document);

                // Search for the presence of our custom task imports statement.
                XmlNodeList postSharpNodes = document.SelectNodes(this.postsharpTargetsXPath, this.namespaceManager);

                // An existing import is left untouched, so repeated installs add no second element
                // and record nothing for that file.
                if (postSharpNodes == null || postSharpNodes.Count == 0)
                {
                    // Our action is modifying the file.
                    if (!exists)
                        this.CreatedFiles.Add(msbuildTargetFile);
                    else
                    {
                        this.ModifiedFiles.Add(msbuildTargetFile);
                        BackupFile(msbuildTargetFile);
                    }

                    // If there are no stanza, add it.
                    Trace.TraceInformation("Modifying {0}.", msbuildTargetFile);

                    XmlElement importElement = document.CreateElement("Import", msbuildNamespace);

                    importElement.SetAttribute("Project", this.postSharpTargetsFile);
                    // At build time the import is skipped when DontImportPostSharp is set to
                    // anything non-empty or when the targets file is missing.
                    importElement.SetAttribute("Condition", " '$(DontImportPostSharp)' == '' AND Exists('" + this.postSharpTargetsFile + "')");

                    document.DocumentElement.AppendChild(importElement);

                    // Save the file.

                    string directory = Path.GetDirectoryName(msbuildTargetFile);

                    // A newly created file may belong in a framework folder that does not exist
                    // yet, and Save would fail without it.
                    if (!Directory.Exists(directory))
                    {
                        Trace.TraceInformation("Creating the directory {0}.", directory);
                        Directory.CreateDirectory(directory);
                    }

                    Trace.TraceInformation("Saving {0}.", msbuildTargetFile);


                    document.Save(msbuildTargetFile);
                }
                else
                    Trace.TraceInformation("No change necessary in file {0}.", msbuildTargetFile);
            }

        }

        /// <summary>
        /// Only files that already exist are visited. Every matching Import is removed, and the
        /// file is backed up and saved only if at least one was found. Files are never deleted,
        /// even when left with an empty Project element.
        /// </summary>
        public void Uninstall()
        {
            this.Operation = "uninstall";

            foreach (string msbuildTargetFile in msbuildTargetFiles)
            {
                XmlDocument document;
                GetXmlDocument(false, msbuildTargetFile, out document);

                if (document != null)
                {
                    bool modified = false;
                    foreach (XmlNode postSharpNode in document.SelectNodes(this.postsharpTargetsXPath, this.namespaceManager))
                    {
                        modified = true;
                        postSharpNode.ParentNode.RemoveChild(postSharpNode);
                    }

                    if (modified)
                    {
                        Trace.TraceInformation("Modifying {0}.", msbuildTargetFile);
                        this.ModifiedFiles.Add(msbuildTargetFile);

                        // The backup is taken after the nodes are removed in memory but before
                        // Save, so the .bak still holds the file with the import.
                        BackupFile(msbuildTargetFile);
                        Trace.TraceInformation("Saving {0}.", msbuildTargetFile);
                        document.Save(msbuildTargetFile);
                    }
                }
            }

        }


        /// <summary>
        /// Keeps the edits by removing only the backups of modified files; created files stay in
        /// place. A missing backup is logged, not treated as an error.
        /// </summary>
        public void Commit()
        {
            foreach (string file in ModifiedFiles)
            {
                if (File.Exists(file + ".bak"))
                {
                    Trace.TraceInformation("Deleting {0}.bak.", file);
                    File.Delete(file + ".bak");
                }
                else
                    Trace.TraceInformation("File {0}.bak does not exist any more.", file);


            }
        }

        /// <summary>
        /// Copies each backup over its modified file and deletes it, then deletes every file
        /// recorded as created, undoing whichever of Install or Uninstall filled the loaded lists.
        /// </summary>
        public void Rollback()
        {
            foreach (string file in ModifiedFiles)
            {
                if (File.Exists(file + ".bak"))
                {
                    Trace.TraceInformation("Copying {0}.bak to {0}.", file);
                    File.Copy(file + ".bak", file, true);
                    Trace.TraceInformation("Deleting {0}.bak.", file);
                    File.Delete(file + ".bak");
                }
                else
                    Trace.TraceInformation("File {0}.bak does not exist any more.", file);
            }

            foreach (string file in CreatedFiles)
            {
                if (File.Exists(file))
                {
                    Trace.TraceInformation("Deleting {0}.", file);
                    File.Delete(file);
                }
                else
                    Trace.TraceInformation("File {0}.bak does not exist any more.", file);
            }
        }
    }
}
