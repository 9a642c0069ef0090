/*
 * Carries one MSBuildInstaller between separate runs of the program by writing it to, and reading
 * it from, an XML state file with XmlSerializer. Only public fields reach the file: the two change
 * lists and Operation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace PostSharp.Installer
{
    [Serializable]
    public class State
    {
        /// <summary>
        /// Created once per process and shared by Save and Load.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(State));

        public MSBuildInstaller MSBuildInstaller;

        public void Save(string fileName)
        {
            Trace.TraceInformation(string.Format("Saving state {0}.", fileName));
            using (XmlTextWriter writer = new XmlTextWriter(fileName, Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                serializer.Serialize(writer, this);
            }
        }

        public static State Load(string fileName)
        {
            Trace.TraceInformation(string.Format("Loading state {0}.", fileName));

            if (!File.Exists(fileName))
                throw new Exception("The state file does not exist.");


            // DTD processing is prohibited and no resolver is set, so reading the state file pulls
            // in no external content.
            using (XmlTextReader reader = new XmlTextReader(fileName))
            {
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                // Deserialization runs MSBuildInstaller's constructor, which rebuilds the target
                // file list and reads Program's targets path.
                return (State)serializer.Deserialize(reader);
            }
        }

        public static State CreateNew()
        {
            return new State { MSBuildInstaller = new MSBuildInstaller() };
        }

        /// <summary>
        /// A missing file is not an error, so deleting twice does nothing.
        /// </summary>
        public static void Delete(string fileName)
        {
            if (File.Exists(fileName))
            {
                Trace.TraceInformation(string.Format("Deleting state {0}.", fileName));
                File.Delete(fileName);
            }
        }
    }
}
