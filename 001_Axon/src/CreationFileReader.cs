using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Cubify;

namespace Axon
{
    /// <summary>
    /// Reads a .creation file as cubifyit's Program.ReadCreation does: the file is enciphered as a
    /// whole with the program's key; deciphered it holds a 4-byte XML length, the XML, then one
    /// binary STL for each Model element, which StlFileLoader reads from modelStream.
    /// </summary>
    class CreationFileReader
    {
        public MemoryStream modelStream;
        public Units Units = Units.MM;
        public bool Raft;
        public bool Supports;
        public bool loadModels;
        public List<Model> localModelList = new List<Model>();
        public ArrayList localListDRMKeyValues;

        /// <summary>
        /// Leaves modelStream just after the XML. The models load only under the key rule of
        /// ReadCreation: keys held and none of the file's among them, nothing loads; else the file's
        /// keys are held from now on, or those of the held keys that the file has.
        /// </summary>
        public void ReadCreation(string filePath)
        {
            byte[] data = File.ReadAllBytes(filePath);
            byte[] key = Encoding.ASCII.GetBytes(BlowFishCSharp.Blowfish.UnScrambleKey(cubifyit.Program.keyString));
            new BlowFishCSharp.Blowfish(key).Decipher(data, data.Length);

            int xmlSize = BitConverter.ToInt32(data, 0);
            if (xmlSize < 0 || xmlSize > data.Length - 4)
                throw new ApplicationException("Invalid creation file header.");
            modelStream = new MemoryStream(data);
            modelStream.Position = 4 + xmlSize;

            ArrayList fileKeys = new ArrayList();
            using (XmlReader xmlReader = XmlReader.Create(new MemoryStream(data, 4, xmlSize)))
            {
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType != XmlNodeType.Element)
                        continue;
                    switch (xmlReader.Name)
                    {
                        case "key_id": fileKeys.Add(xmlReader.ReadString()); break;
                        case "default_units": Units = xmlReader.ReadString() == "MM" ? Units.MM : Units.Inch; break;
                        case "default_raft": Raft = Convert.ToBoolean(xmlReader.ReadString()); break;
                        case "default_supports": Supports = Convert.ToBoolean(xmlReader.ReadString()); break;
                        case "Model": localModelList.Add(new Model()); break;
                    }
                }
            }

            localListDRMKeyValues = new ArrayList(MainWindow.MainWindowInst.listDRMKeyValues);
            loadModels = true;
            if (fileKeys.Count > 0)
            {
                bool match = false;
                foreach (string heldKey in localListDRMKeyValues)
                    match |= fileKeys.Contains(heldKey);
                if (localListDRMKeyValues.Count == 0)
                    localListDRMKeyValues.AddRange(fileKeys);
                else if (match)
                {
                    for (int i = localListDRMKeyValues.Count - 1; i >= 0; i--)
                        if (!fileKeys.Contains(localListDRMKeyValues[i]))
                            localListDRMKeyValues.RemoveAt(i);
                }
                else
                    loadModels = false;
            }
        }
    }
}
