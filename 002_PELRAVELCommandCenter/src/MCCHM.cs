/*
 * Reads a header and four kinds of entry records, one kind being memory-module descriptions, from
 * a named shared memory region, and can also write them to and read them from XML. The region
 * holds the header, then all OCOV entries, then all monitor, info and DRAM entries, each block
 * packed back to back. The Load methods work out each entry's byte offset from the sizes and
 * counts in the header. ReloadAll must run first, and the constructor calls it: it reopens the
 * mapping, reads and validates the header, and sizes each array from the header counts before
 * filling it. The single-entry Reload methods reuse that header and those arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace PELRAVEL.CommandCenter
{
    /// <summary>
    /// Holds one memory-module record and exposes its string fields read-only. The XmlRoot name
    /// DRAMEntry is the element name MCCHM.ReadXml looks for in its DRAM list.
    /// </summary>
    [Serializable]
    [XmlRootAttribute(ElementName = "DRAMEntry")]
    public class MCCHMDRAMEntry : IXmlSerializable
    {
        /// <summary>
        /// Filled in place: MCCHM.LoadDRAMEntry passes it by ref to the shared memory reader, and
        /// ReadXml assigns its fields directly.
        /// </summary>
        internal MCCHM_SHARED_MEMORY_DRAM_ENTRY mcchmDRAMEntry;
        
        internal string Slot
        {
            get
            {
                return mcchmDRAMEntry.szSrcSlot;
            }
        }

        internal string Type
        {
            get
            {
                return mcchmDRAMEntry.szSrcType;
            }
        }

        internal string Size
        {
            get
            {
                return mcchmDRAMEntry.szSrcSize;
            }
        }

        internal string Manufacturer
        {
            get
            {
                return mcchmDRAMEntry.szSrcManufacturer;
            }
        }

        internal string PartNo
        {
            get
            {
                return mcchmDRAMEntry.szSrcPartNo;
            }
        }

        internal string Speed
        {
            get
            {
                return mcchmDRAMEntry.szSrcSpeed;
            }
        }
        
        internal MCCHMDRAMEntry()
        {
            //Do Nothing
        }

        /// <summary>
        /// Joins the six fields as "name = value" pairs separated by semicolons, with no separator
        /// after Speed. If building the string throws, the default type-name text is returned
        /// instead.
        /// </summary>
        public override string ToString()
        {
            String ret;
            try
            {
                ret = "Slot = " + this.Slot + ";" +
                        "Type = " + this.Type + ";" +
                        "Size = " + this.Size + ";" +
                        "Manufacturer = " + this.Manufacturer + ";" +
                        "PartNo = " + this.PartNo + ";" +
                        "Speed = " + this.Speed;
            }
            catch
            {
                ret = base.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Writes the six fields as child elements in a fixed order; the enclosing DRAMEntry
        /// element is written by the calling serializer, not here.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteElementString("slot", this.Slot);
            writer.WriteElementString("type", this.Type);
            writer.WriteElementString("size", this.Size);
            writer.WriteElementString("manufacturer", this.Manufacturer);
            writer.WriteElementString("partNo", this.PartNo);
            writer.WriteElementString("speed", this.Speed);
        }

        /// <summary>
        /// Consumes the entry's start tag, then expects the six children in exactly the order
        /// WriteXml emits them, because ReadElementString with a name throws when the next element
        /// has another name. It does not read the entry's own end tag; MCCHM.ReadXml advances the
        /// reader after each entry.
        /// </summary>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement();
            mcchmDRAMEntry.szSrcSlot = reader.ReadElementString("slot");
            mcchmDRAMEntry.szSrcType = reader.ReadElementString("type");
            mcchmDRAMEntry.szSrcSize = reader.ReadElementString("size");
            mcchmDRAMEntry.szSrcManufacturer = reader.ReadElementString("manufacturer");
            mcchmDRAMEntry.szSrcPartNo = reader.ReadElementString("partNo");
            mcchmDRAMEntry.szSrcSpeed = reader.ReadElementString("speed");
        }

        /// <summary>
        /// No schema is supplied, so serialization rests on ReadXml and WriteXml alone.
        /// </summary>
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
    }

    /// <summary>
    /// Callers see the data only through the properties. XML input rebuilds the header and arrays
    /// without touching the shared memory.
    /// </summary>
    [Serializable]
    public class MCCHM : IXmlSerializable
    {
        /// <summary>
        /// Open mapping of the region; null until Connect succeeds and again after Disconnect.
        /// </summary>
        SharedMemory mmf;
        MCCHMHeader header;
        /// <summary>
        /// Sized from the header counts by ReloadAll, or from the number of elements found by
        /// ReadXml, which leaves the header counts as the Header element gave them.
        /// </summary>
        MCCHMOCOVEntry[] ocovEntries;
        MCCHMMonitorEntry[] monitorEntries;
        MCCHMInfoEntry[] infoEntries;
        MCCHMDRAMEntry[] dramEntries;

        internal MCCHMHeader Header
        {
            get
            {
                return header;
            }
        }

        /// <summary>
        /// Builds a new array on each access. It walks the first OCOVEntryCount slots and drops any
        /// entry whose Data equals float.MaxValue, so four entries with Data 1, MaxValue, 3,
        /// MaxValue give a result of two.
        /// </summary>
        internal MCCHMOCOVEntry[] OCOVEntries
        {
            get
            {
                List<MCCHMOCOVEntry> result = new List<MCCHMOCOVEntry>();
                for (int i = 0; i < header.OCOVEntryCount; i++)
                {
                    if (ocovEntries[i].Data != float.MaxValue)
                        result.Add(ocovEntries[i]);
                }
                return result.ToArray();
            }
        }

        internal MCCHMMonitorEntry[] MonitorEntries
        {
            get
            {
                return monitorEntries;
            }
        }

        internal MCCHMInfoEntry[] InfoEntries
        {
            get
            {
                return infoEntries;
            }
        }

        internal MCCHMDRAMEntry[] DRAMEntries
        {
            get
            {
                return dramEntries;
            }
        }

        internal MCCHM()
        {
            header = new MCCHMHeader();
            ReloadAll();
        }

        void LoadOCOVEntry(uint index)
        {
            // The long casts make the products 64-bit. Example: HeaderSize 32, OCOVEntrySize 16
            // and index 2 give 32 + 32 = 64.
            long entryAddress = (long)header.HeaderSize + (long)header.OCOVEntrySize * index;
            // Reads by ref into the field of the wrapper already at this index, so that wrapper
            // must exist before the call.
            mmf.ReadMCCHMOCOVEntry(ref ocovEntries[index].mcchmOCOVEntry, entryAddress);
        }

        void LoadMonitorEntry(uint index)
        {
            // Skips the header and the whole OCOV block. With HeaderSize 32, 4 OCOV entries of 16
            // bytes and MonitorEntrySize 24, index 1 starts at 32 + 64 + 24 = 120.
            long entryAddress 
                = (long)header.HeaderSize 
                + (long)header.OCOVEntrySize 
                * (long)header.OCOVEntryCount 
                + (long)header.MonitorEntrySize 
                * index;
            mmf.ReadMCCHMMonitorEntry(ref monitorEntries[index].mcchmMonitorEntry, entryAddress);
        }

        void LoadInfoEntry(uint index)
        {
            // Same scheme one block further on: the header, all OCOV entries and all monitor
            // entries come before the info block.
            long entryAddress 
                = (long)header.HeaderSize 
                + (long)header.OCOVEntrySize 
                * (long)header.OCOVEntryCount 
                + (long)header.MonitorEntrySize 
                * (long)header.MonitorEntryCount 
                + (long)header.InfoEntrySize * index;
            mmf.ReadMCCHMInfoEntry(ref infoEntries[index].mcchmInfoEntry, entryAddress);
        }

        void LoadDRAMEntry(uint index)
        {
            // DRAM entries come last. Example: header 32, 4 OCOV × 16 = 64, 2 monitor × 24 = 48, 3
            // info × 8 = 24, then DRAMEntrySize 40 and index 1 give 32 + 64 + 48 + 24 + 40 = 208.
            long entryAddress 
                = (long)header.HeaderSize 
                + (long)header.OCOVEntrySize 
                * (long)header.OCOVEntryCount 
                + (long)header.MonitorEntrySize 
                * (long)header.MonitorEntryCount 
                + (long)header.InfoEntrySize 
                * (long)header.InfoEntryCount 
                + (long)header.DRAMEntrySize * index;
            mmf.ReadMCCHMDRAMEntry(ref dramEntries[index].mcchmDRAMEntry, entryAddress);
        }

        internal void Connect()
        {
            try
            {
                // Opens the region by name with full access. Both catch blocks wrap the failure,
                // so callers get SharedMemoryNotFound whether the name is missing or opening fails
                // any other way.
                mmf = new SharedMemory("MCCHMSharedMemory", Win32API.FileMapAccess.FileMapAllAccess);
            }
            catch (System.IO.FileNotFoundException e)
            {
                throw new PELRAVEL.CommandCenter.Exceptions.SharedMemoryNotFound(e);
            }
            catch (Exception e)
            {
                throw new PELRAVEL.CommandCenter.Exceptions.SharedMemoryNotFound(e);
            }
        }

        internal void Disconnect()
        {
            // Can be called when already disconnected: the null check skips disposal and mmf stays
            // null.
            if (mmf != null)
            {
                mmf.Dispose();
                mmf = null;
            }
        }

        /// <summary>
        /// The header must be read first, because its counts size each array and its sizes place
        /// each entry. Every array is replaced with new wrapper objects, so arrays taken from the
        /// properties before the call keep the old data.
        /// </summary>
        internal void ReloadAll()
        {
            ReloadHeader();

            ocovEntries = new MCCHMOCOVEntry[header.OCOVEntryCount];
            for (uint i = 0; i < header.OCOVEntryCount; i++)
            {
                ocovEntries[i] = new MCCHMOCOVEntry();
                LoadOCOVEntry(i);
            }

            monitorEntries = new MCCHMMonitorEntry[header.MonitorEntryCount];
            for (uint i = 0; i < header.MonitorEntryCount; i++)
            {
                monitorEntries[i] = new MCCHMMonitorEntry();
                LoadMonitorEntry(i);
            }

            infoEntries = new MCCHMInfoEntry[header.InfoEntryCount];
            for (uint i = 0; i < header.InfoEntryCount; i++)
            {
                infoEntries[i] = new MCCHMInfoEntry();
                LoadInfoEntry(i);
            }

            dramEntries = new MCCHMDRAMEntry[header.DRAMEntryCount];
            for (uint i = 0; i < header.DRAMEntryCount; i++)
            {
                dramEntries[i] = new MCCHMDRAMEntry();
                LoadDRAMEntry(i);
            }
        }

        internal void ReloadHeader()
        {
            // Drops any current mapping and opens it again by name before reading, so a region
            // that is gone makes this throw SharedMemoryNotFound. Validate runs on the new header
            // before ReloadAll uses its counts.
            Disconnect();
            Connect();
            mmf.ReadMCCHMHeader(ref header.mcchmHeader);
            header.Validate();
        }

        /// <summary>
        /// Rereads one OCOV entry in place using the header already loaded; valid indices run from
        /// 0 to OCOVEntryCount minus 1, for example 0 to 3 for four entries. The header is not
        /// reread, so a changed layout needs ReloadHeader or ReloadAll.
        /// </summary>
        internal void ReloadOCOVEntry(uint index)
        {
            if (index < 0 || index > header.OCOVEntryCount - 1)
                throw new ArgumentOutOfRangeException();

            LoadOCOVEntry(index);
        }

        /// <summary>
        /// Same range check and in-place reread as ReloadOCOVEntry, for the monitor block.
        /// </summary>
        internal void ReloadMonitorEntry(uint index)
        {
            if (index < 0 || index > header.MonitorEntryCount - 1)
                throw new ArgumentOutOfRangeException();

            LoadMonitorEntry(index);
        }

        /// <summary>
        /// Same pattern for the info block.
        /// </summary>
        internal void ReloadInfoEntry(uint index)
        {
            if (index < 0 || index > header.InfoEntryCount - 1)
                throw new ArgumentOutOfRangeException();

            LoadInfoEntry(index);
        }

        /// <summary>
        /// Same pattern for the DRAM block, the last one in the region.
        /// </summary>
        internal void ReloadDRAMEntry(uint index)
        {
            if (index < 0 || index > header.DRAMEntryCount - 1)
                throw new ArgumentOutOfRangeException();

            LoadDRAMEntry(index);
        }

        /// <summary>
        /// Lists the header, then each section with one entry per line and a blank line between
        /// sections. The OCOV section uses the filtered OCOVEntries, while the others loop to the
        /// header counts. Any exception, such as an array shorter than its count after ReadXml,
        /// returns the default type-name text instead.
        /// </summary>
        public override string ToString()
        {
            try
            {
                string ret = header.ToString();
                ret += "\n";
                // OCOVEntries builds a new filtered array on each access, so this loop rebuilds it
                // for the bound and again for each element.
                for (int i = 0; i < this.OCOVEntries.Length; i++)
                {
                    ret += this.OCOVEntries[i].ToString();
                    ret += "\n";
                }
                ret += "\n";
                for (int i = 0; i < header.MonitorEntryCount; i++)
                {
                    ret += this.MonitorEntries[i].ToString();
                    ret += "\n";
                }
                ret += "\n";
                for (int i = 0; i < header.InfoEntryCount; i++)
                {
                    ret += this.InfoEntries[i].ToString();
                    ret += "\n";
                }
                ret += "\n";
                for (int i = 0; i < header.DRAMEntryCount; i++)
                {
                    ret += this.DRAMEntries[i].ToString();
                    ret += "\n";
                }
                return ret;
            }
            catch
            {
                return base.ToString();
            }
        }

        /// <summary>
        /// Writes the header, then four wrapper elements with the names ReadXml expects;
        /// XmlSerializer writes each entry under its type's root name. Entries left out of
        /// OCOVEntries because their Data equals float.MaxValue are not written.
        /// </summary>
        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(MCCHMHeader));
            serializer.Serialize(writer, Header);

            writer.WriteStartElement("OCOVEntries");
            for (int i = 0; i < OCOVEntries.Length; i++)
            {
                serializer = new XmlSerializer(typeof(MCCHMOCOVEntry));
                serializer.Serialize(writer, OCOVEntries[i]);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("MonitorEntries");
            for (int i = 0; i < Header.MonitorEntryCount; i++)
            {
                serializer = new XmlSerializer(typeof(MCCHMMonitorEntry));
                serializer.Serialize(writer, MonitorEntries[i]);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("InfoEntries");
            for (int i = 0; i < Header.InfoEntryCount; i++)
            {
                serializer = new XmlSerializer(typeof(MCCHMInfoEntry));
                serializer.Serialize(writer, InfoEntries[i]);
            }
            writer.WriteEndElement();

            writer.WriteStartElement("DRAMEntries");
            for (int i = 0; i < Header.DRAMEntryCount; i++)
            {
                serializer = new XmlSerializer(typeof(MCCHMDRAMEntry));
                serializer.Serialize(writer, DRAMEntries[i]);
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// Each section is optional: when its wrapper element is missing, that array keeps its
        /// previous value. A list's end tag is read only when the list has one, not after an
        /// empty or missing list.
        /// </summary>
        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            // Consumes the enclosing start tag; the ReadEndElement at the end requires the reader
            // to be on the matching end tag by then.
            reader.ReadStartElement();

            //header
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "Header")
            {
                header = new MCCHMHeader();
                header.ReadXml(reader);
            }
            // Advances one node whether or not a Header element was found, moving on toward the
            // OCOV list.
            reader.Read();

            //ocovEntries
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "OCOVEntries")
            {
                List<MCCHMOCOVEntry> ocovEntryList = new List<MCCHMOCOVEntry>();
                // Steps from the list's start tag to its first child.
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "OCOVEntry")
                {
                    MCCHMOCOVEntry entry = new MCCHMOCOVEntry();
                    entry.ReadXml(reader);
                    ocovEntryList.Add(entry);
                    // Moves past where the entry's own ReadXml left the reader before testing for
                    // the next entry.
                    reader.Read();
                }
                // Only the array is replaced; OCOVEntries and ToString still loop by
                // header.OCOVEntryCount from the Header element.
                ocovEntries = ocovEntryList.ToArray();
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "OCOVEntries")
                reader.Read();

            //monitorEntries
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "MonitorEntries")
            {
                List<MCCHMMonitorEntry> monitorEntryList = new List<MCCHMMonitorEntry>();
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "MonitorEntry")
                {
                    MCCHMMonitorEntry entry = new MCCHMMonitorEntry();
                    entry.ReadXml(reader);
                    monitorEntryList.Add(entry);
                    reader.Read();
                }
                monitorEntries = monitorEntryList.ToArray();
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "MonitorEntries")
                reader.Read();

            //infoEntries
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "InfoEntries")
            {
                List<MCCHMInfoEntry> infoEntryList = new List<MCCHMInfoEntry>();
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "InfoEntry")
                {
                    MCCHMInfoEntry entry = new MCCHMInfoEntry();
                    entry.ReadXml(reader);
                    infoEntryList.Add(entry);
                    reader.Read();
                }
                infoEntries = infoEntryList.ToArray();
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "InfoEntries")
                reader.Read();

            //dramEntries
            if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "DRAMEntries")
            {
                List<MCCHMDRAMEntry> dramEntryList = new List<MCCHMDRAMEntry>();
                reader.Read();
                while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "DRAMEntry")
                {
                    MCCHMDRAMEntry entry = new MCCHMDRAMEntry();
                    entry.ReadXml(reader);
                    dramEntryList.Add(entry);
                    reader.Read();
                }
                dramEntries = dramEntryList.ToArray();
            }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "DRAMEntries")
                reader.Read();

            reader.ReadEndElement();
        }

        /// <summary>
        /// No schema is supplied.
        /// </summary>
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
    }
}
