using System;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;
using PELRAVEL.CommandCenter.Exceptions;

namespace PELRAVEL.CommandCenter
{
    /// <summary>
    /// DRAM entries array (count in header) in client shared memory
    /// </summary>
    [Serializable]
    public class MCCHMDRAMEntries : IXmlSerializable
    {
        #region serializable variables
        /// <summary>
        /// Null until it is assigned or filled by ReadXml. WriteXml reads Length, so it must be set
        /// before serializing.
        /// </summary>
        internal MCCHMDRAMEntry[] DRAMEntries;
        #endregion

        #region member functions 
        /// <summary>
        /// Constructor
        /// </summary>
        internal MCCHMDRAMEntries()
        {
        }
        #endregion

        #region serialization code
        /// <summary>
        /// Custom serialization code for the DRAM entries array
        /// </summary>
        /// <param name="writer">Write to this XML object</param>
        public void WriteXml(XmlWriter writer)
        {
            // ReadXml only collects child elements named DRAMEntry, so each serialized entry must
            // produce an element with that name.
            XmlSerializer ser = new XmlSerializer(typeof(MCCHMDRAMEntry));
            writer.WriteStartElement("DRAMEntries");
            
            for (int i = 0; i < this.DRAMEntries.Length; ++i)
            {
                ser = new XmlSerializer(typeof(MCCHMDRAMEntry));
                ser.Serialize(writer, this.DRAMEntries[i]);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Tries to restore object from XML stream
        /// </summary>
        /// <param name="reader">XML reader containing recorded object</param>
        public void ReadXml(XmlReader reader)
        {
            // Consumes the outer wrapper's start tag so the reader sits at the DRAMEntries
            // element.
            reader.ReadStartElement();

            // If no DRAMEntries element follows, the array is left as it was, which is null for a
            // new object.
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "DRAMEntries")
            {
                List<MCCHMDRAMEntry> entries = new List<MCCHMDRAMEntry>();
                // Steps inside DRAMEntries to its first child.
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "DRAMEntry")
                {
                    MCCHMDRAMEntry entry = new MCCHMDRAMEntry();
                    entry.ReadXml(reader);
                    entries.Add(entry);
                    // Advances one node past wherever entry.ReadXml leaves the reader, then checks
                    // for the next DRAMEntry.
                    reader.Read();
                }
                // A DRAMEntries element with no DRAMEntry children gives a zero-length array, not
                // null.
                this.DRAMEntries = entries.ToArray();
     
            }
            // An empty DRAMEntries element has no end tag of its own to step past.
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "DRAMEntries")
                reader.Read();
            reader.ReadEndElement();
        }

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return (null);
        }
        #endregion
    }
}
