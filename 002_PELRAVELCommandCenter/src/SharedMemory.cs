/*
 * Opens an existing named Windows file mapping that another process fills, and reads or writes
 * parts of it at byte offsets. The structs describe the native layout of a header, four kinds of
 * entries and a block of overclocking values. For each call, SharedMemory maps a fresh view around
 * the requested offset, copies one struct or byte range in or out, then unmaps it; only the
 * mapping handle is kept until Dispose. Two encodings coexist: the header, Read*Entry,
 * ReadOCOVSharedMemory and Write(object, long) methods use the marshaled native layout, while
 * Read(long), Read(long, int) and Write(long, object, int) carry BinaryFormatter streams whose
 * types SharedMemoryBinder limits to this assembly. The public entry classes wrap the info and
 * monitor structs and round-trip them through XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.ComponentModel;
using PELRAVEL.CommandCenter;

namespace PELRAVEL.CommandCenter
{
    #region Shared memory data

    /// <summary>
    /// Native layout of one record of six inline UTF-16 strings of 260 characters each, 520 bytes
    /// per field and 3120 bytes in all; field order is the byte order in the shared memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), Serializable]
    internal struct MCCHM_SHARED_MEMORY_DRAM_ENTRY
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcSlot;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcManufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcPartNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string szSrcSpeed;
    }
	
    /// <summary>
    /// Native layout of two 520-byte string fields followed by a UInt32, 1044 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), Serializable]
    internal struct MCCHM_SHARED_MEMORY_INFO_ENTRY
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcInfo;
        internal UInt32 srcGroup;
    }

    /// <summary>
    /// Native layout of one reading, 1572 bytes: three 520-byte strings, the float value, then the
    /// group and id numbers; MCCHMMonitorEntry.Data reports a srcData of float.MaxValue as 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), Serializable]
    internal struct MCCHM_SHARED_MEMORY_MONITOR_ENTRY
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcUnits;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcFormat;
        internal float srcData;
        internal UInt32 srcGroup;
        internal UInt32 srcId;
    }
	
    /// <summary>
    /// Native layout of one entry, 3668 bytes: three 520-byte strings (1560), four UInt32 values
    /// (16), the 520-float array (2080), then group, id and default (12).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode), Serializable]
    internal struct MCCHM_SHARED_MEMORY_OCOV_ENTRY
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcUnits;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Constants.MAX_PATH)]
        internal string srcFormat;
        internal UInt32 srcData;
        internal UInt32 srcCurrentData;
        internal UInt32 srcMinLimit;
        internal UInt32 srcMaxLimit;
        /// <summary>
        /// Stored inline, so reading an entry with Marshal.PtrToStructure always yields an array of
        /// exactly 520 floats.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.R4, SizeConst = 520)]
        internal float[] srcAllData;
        internal UInt32 srcGroup;
        internal UInt32 srcId;
        internal UInt32 srcDefault;
    }

    /// <summary>
    /// Read in native layout by ReadOCOVSharedMemory; with no StructLayout attribute a C# struct
    /// still marshals sequentially, and the bool marshals as a 4-byte Win32 BOOL, so the block is 4
    /// + 4 bytes followed by 33 floats, 140 bytes. Counted in declaration order the floats are
    /// numbered 0..32, and their order must not change because it is the byte order in the mapping.
    /// </summary>
    [Serializable]
    internal struct MCCOC_SHARED_MEMORY
    {
        internal bool bOCOVSet;
        internal UInt32 dwStatus;

        // OCOV_RATIO
        internal float OCOV_Ratio;
        internal float OCOV_BaseClock;

        // Vol
        internal float OCOV_Vol1;
        internal float OCOV_Vol2;
        internal float OCOV_Vol3;
        internal float OCOV_Vol4;
        internal float OCOV_Vol5;
        internal float OCOV_Vol6;

        // REF_VOL
        internal float OCOV_RefVol1;
        internal float OCOV_RefVol2;
        internal float OCOV_RefVol3;
        internal float OCOV_RefVol4;
        internal float OCOV_RefVol5;
        internal float OCOV_RefVol6;
        internal float OCOV_RefVol7;
        internal float OCOV_RefVol8;
        internal float OCOV_RefVol9;
        internal float OCOV_RefVol10;

        // OCGenie
        internal float OCOV_OCGenie;
        // GPURatio
        internal float OCOV_GPURatio;

        // FanControl
        internal float OCOV_CPUFanControl;
        internal float OCOV_SYSFan1Control;
        internal float OCOV_SYSFan2Control;
        internal float OCOV_SYSFan3Control;
        internal float OCOV_SYSFan4Control;

        // LED
        internal float OCOV_LEDAll;

        // Memory
        internal float OCOV_Channel;  // Radio Button: Single(0) or Dual(1)
        internal float OCOV_CommandRate; // 0:1T 1:2T
        internal float OCOV_TCL;
        internal float OCOV_TRCD;
        internal float OCOV_TRP;
        internal float OCOV_TRAS;
        internal float OCOV_TWCL;
    }

    /// <summary>
    /// Index of an MCCOC_SHARED_MEMORY value; 0..32 are the settable entries of SetEntryValue.
    /// </summary>
    internal enum MCCOCSharedMemoryEntry
    {
        /// <summary>
        /// One past the last of the 33 float fields, so it names no field of MCCOC_SHARED_MEMORY.
        /// </summary>
        OC_READ_FVB_VOLTAGE = 33
    }

    /// <summary>
    /// dwStatus that the Control Center writes after a commit; 0 is the cleared status.
    /// </summary>
    internal enum MCCOCSharedMemStatusMsg : uint
    {
        PELRAVEL_SET_DONE = 1,
        PELRAVEL_SET_FAIL = 2,
        PELRAVEL_SET_DONE_RESET = 3
    }

    /// <summary>
    /// Its properties only read the wrapped struct, so an entry gets its values either by assigning
    /// mcchmInfoEntry, for example from SharedMemory.ReadMCCHMInfoEntry, or through ReadXml.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("InfoEntry")]
    public class MCCHMInfoEntry : System.Xml.Serialization.IXmlSerializable
    {
        internal MCCHM_SHARED_MEMORY_INFO_ENTRY mcchmInfoEntry;

        internal string Name
        {
            get
            {
                return mcchmInfoEntry.srcName;
            }
        }
        internal string Info
        {
            get
            {
                return mcchmInfoEntry.srcInfo;
            }
        }
        internal UInt32 Group
        {
            get
            {
                return mcchmInfoEntry.srcGroup;
            }
        }

        internal MCCHMInfoEntry() { }

        /// <summary>
        /// Null strings concatenate as empty text; any exception falls back to the type name from
        /// object.ToString. The Info value is printed under the Units label.
        /// </summary>
        public override string ToString()
        {
            string str;
            try
            {
                str = "Name = " + this.Name +
                    ";Units = " + this.Info +
                    ";Group = " + this.Group;
            }
            catch
            {
                str = base.ToString();
            }
            return str;
        }

        #region IXmlSerializable Members
        
        /// <summary>
        /// The XmlSerializer calling this has already opened the InfoEntry root named by XmlRoot;
        /// ReadXml expects the three children in exactly this order: name, info, group.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteElementString("name", this.Name);
            writer.WriteElementString("info", this.Info);
            writer.WriteElementString("group", this.Group.ToString());
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Consumes the InfoEntry start tag; the closing InfoEntry tag is not consumed here,
            // and MCCHMInfoEntries.ReadXml steps past it with reader.Read().
            reader.ReadStartElement();
            mcchmInfoEntry.srcName = reader.ReadElementString("name");
            mcchmInfoEntry.srcInfo = reader.ReadElementString("info");
            // UInt32.Parse throws FormatException on non-numeric text and OverflowException
            // outside 0..4294967295.
            mcchmInfoEntry.srcGroup = UInt32.Parse(reader.ReadElementString("group"));
        }
        /// <summary>
        /// Returns null, so no schema is offered for this type.
        /// </summary>
        System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Writes and reads an InfoEntries element holding one InfoEntry element per array item.
    /// </summary>
    [Serializable]
    public class MCCHMInfoEntries : System.Xml.Serialization.IXmlSerializable
    {
        internal MCCHMInfoEntry[] InfoEntries;

        internal MCCHMInfoEntries()
        { }

        #region IXmlSerializable Members
        
        /// <summary>
        /// InfoEntries must be non-null; an empty array writes an empty InfoEntries element. Each
        /// item goes through an XmlSerializer, which adds the InfoEntry root before
        /// MCCHMInfoEntry.WriteXml writes the children.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            System.Xml.Serialization.XmlSerializer xmlFormat = new System.Xml.Serialization.XmlSerializer(typeof(MCCHMInfoEntry));
            writer.WriteStartElement("InfoEntries");
            for (int i = 0; i < InfoEntries.Length; i++)
            {
                xmlFormat = new System.Xml.Serialization.XmlSerializer(typeof(MCCHMInfoEntry));
                xmlFormat.Serialize(writer, InfoEntries[i]);
            }
            writer.WriteEndElement();
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Consumes the enclosing element that wraps this object, so the expected shape is that
            // element, then InfoEntries, then InfoEntry children.
            reader.ReadStartElement();
            // If no InfoEntries element follows, the loop is skipped and InfoEntries keeps its
            // previous value, null for a new object.
            if (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == "InfoEntries")
            {
                System.Collections.Generic.List<MCCHMInfoEntry> entries = new System.Collections.Generic.List<MCCHMInfoEntry>();
                // Steps from the InfoEntries start tag onto its first child.
                reader.Read();
                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == "InfoEntry")
                {
                    MCCHMInfoEntry entry = new MCCHMInfoEntry();
                    entry.ReadXml(reader);
                    entries.Add(entry);
                    // Steps past the closing InfoEntry tag left by MCCHMInfoEntry.ReadXml, so
                    // MoveToContent can reach the next sibling.
                    reader.Read();
                }
                this.InfoEntries = entries.ToArray();
            }
            // Consumes the closing InfoEntries tag so that ReadEndElement below meets the closing
            // tag of the enclosing element.
            if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.LocalName == "InfoEntries")
                reader.Read();
            reader.ReadEndElement();
        }
        System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// XML wrapper over one monitor struct, built like MCCHMInfoEntry but with six child elements:
    /// name, units, format, data, group and id.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("MonitorEntry")]
    public class MCCHMMonitorEntry : System.Xml.Serialization.IXmlSerializable
    {
        internal MCCHM_SHARED_MEMORY_MONITOR_ENTRY mcchmMonitorEntry;

        internal string Name
        {
            get
            {
                return mcchmMonitorEntry.srcName;
            }
        }
        internal string Units
        {
            get
            {
                return mcchmMonitorEntry.srcUnits;
            }
        }
        internal string Format
        {
            get
            {
                return mcchmMonitorEntry.srcFormat;
            }
        }
        internal float Data
        {
            get
            {
                // A raw float.MaxValue is reported as 0, while a value such as 42.5 passes through
                // unchanged; ToString and WriteXml both go through this property, so written XML
                // never carries float.MaxValue.
                return (mcchmMonitorEntry.srcData == float.MaxValue) ? 0 : mcchmMonitorEntry.srcData;
            }
        }
        internal UInt32 Group
        {
            get
            {
                return mcchmMonitorEntry.srcGroup;
            }
        }
        internal UInt32 Id
        {
            get
            {
                return mcchmMonitorEntry.srcId;
            }
        }

        internal MCCHMMonitorEntry() { }

        public override string ToString()
        {
            string str;
            try
            {
                str = "Name = " + this.Name +
                    ";Units = " + this.Units + 
                    ";RecommendedFormat = " + this.Format +
                    ";Data = " + this.Data +
                    ";Group = " + this.Group +
                    ";Id = " + this.Id;
            }
            catch
            {
                str = base.ToString();
            }
            return str;
        }

        #region IXmlSerializable Members

        /// <summary>
        /// The six elements must stay in the order ReadXml reads them. The data text comes from
        /// float.ToString and is read back with float.Parse, both using the current culture, so the
        /// reading side must share the writer's culture for the value to parse.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteElementString("name", this.Name);
            writer.WriteElementString("units", this.Units);
            writer.WriteElementString("format", this.Format);
            writer.WriteElementString("data", this.Data.ToString());
            writer.WriteElementString("group", this.Group.ToString());
            writer.WriteElementString("id", this.Id.ToString());
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement();
            mcchmMonitorEntry.srcName = reader.ReadElementString("name");
            mcchmMonitorEntry.srcUnits = reader.ReadElementString("units");
            mcchmMonitorEntry.srcFormat = reader.ReadElementString("format");
            // Stores the parsed value as is, so an entry that was written as 0 stays 0 after
            // reading.
            mcchmMonitorEntry.srcData = float.Parse(reader.ReadElementString("data"));
            mcchmMonitorEntry.srcGroup = UInt32.Parse(reader.ReadElementString("group"));
            mcchmMonitorEntry.srcId = UInt32.Parse(reader.ReadElementString("id"));
        }
        System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// Uses the same element handling as MCCHMInfoEntries, with MonitorEntries and MonitorEntry as
    /// the element names.
    /// </summary>
    [Serializable]
    public class MCCHMMonitorEntries : System.Xml.Serialization.IXmlSerializable
    {
        internal MCCHMMonitorEntry[] MonitorEntries;

        internal MCCHMMonitorEntries()
        { }

        #region IXmlSerializable Members
        
        /// <summary>
        /// MonitorEntries must be non-null; an empty array writes an empty MonitorEntries element.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            System.Xml.Serialization.XmlSerializer xmlFormat = new System.Xml.Serialization.XmlSerializer(typeof(MCCHMMonitorEntry));
            writer.WriteStartElement("MonitorEntries");
            for (int i = 0; i < MonitorEntries.Length; i++)
            {
                xmlFormat = new System.Xml.Serialization.XmlSerializer(typeof(MCCHMMonitorEntry));
                xmlFormat.Serialize(writer, MonitorEntries[i]);
            }
            writer.WriteEndElement();
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            reader.ReadStartElement();
            // If no MonitorEntries element follows, MonitorEntries keeps its previous value.
            if (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == "MonitorEntries")
            {
                System.Collections.Generic.List<MCCHMMonitorEntry> entries = new System.Collections.Generic.List<MCCHMMonitorEntry>();
                reader.Read();
                while (reader.MoveToContent() == System.Xml.XmlNodeType.Element && reader.LocalName == "MonitorEntry")
                {
                    MCCHMMonitorEntry entry = new MCCHMMonitorEntry();
                    entry.ReadXml(reader);
                    entries.Add(entry);
                    // Steps past the closing MonitorEntry tag that MCCHMMonitorEntry.ReadXml does
                    // not consume.
                    reader.Read();
                }
                this.MonitorEntries = entries.ToArray();
            }
            if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.LocalName == "MonitorEntries")
                reader.Read();
            reader.ReadEndElement();
        }
        System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema()
        {
            return null;
        }
        #endregion
    }

    /// <summary>
    /// The first 44 bytes of the mapping, eleven UInt32 values, read by ReadMCCHMHeader from offset
    /// 0. Each count/size pair gives a number of entries and the byte size of one entry; the shown
    /// structs marshal to 3668 (ocov), 1572 (monitor), 1044 (info) and 3120 (dram) bytes.
    /// </summary>
    [Serializable]
    internal struct MCCHM_SHARED_MEMORY_HEADER
    {
        internal UInt32 signature;
        internal UInt32 version;
        internal UInt32 headerSize;

        #region HW Monitor sensors
        internal UInt32 ocovEntryCount;
        internal UInt32 ocovEntrySize;
        internal UInt32 monitorEntryCount;
        internal UInt32 monitorEntrySize;
        internal UInt32 infoEntryCount;
        internal UInt32 infoEntrySize;
        internal UInt32 dramEntryCount;
        internal UInt32 dramEntrySize;
        #endregion
    };

    #endregion

    /// <summary>
    /// Owns one handle to an existing named file mapping. Every access maps a short-lived view
    /// whose start is rounded down to AllocationGranularity, because MapViewOfFile accepts only
    /// file offsets that are multiples of it. For example, with a granularity of 65536, offset
    /// 70000 gives baseOffset 65536 and viewOffset 4464. No view outlives a call, so only the
    /// handle needs Dispose.
    /// </summary>
    internal sealed class SharedMemory : IDisposable
    {
        #region Class variables and Constructor

        /// <summary>
        /// Handle from OpenFileMapping; set to IntPtr.Zero by Dispose.
        /// </summary>
        private IntPtr hMMF = IntPtr.Zero;
        /// <summary>
        /// Set once in the constructor and used as the divisor for every offset rounding below, so
        /// it must stay nonzero.
        /// </summary>
        public UInt32 AllocationGranularity;
	/// <summary>
	/// Used by the object-stream Read and Write methods; its binder limits what Deserialize can
	/// build to types of this assembly.
	/// </summary>
	private BinaryFormatter Formatter = new BinaryFormatter { Binder = new SharedMemoryBinder() };
			
        /// <summary>
        /// Opens, and never creates, the mapping called name. If it does not exist or access is
        /// refused, OpenFileMapping returns zero and Win32Exception is thrown before
        /// AllocationGranularity is set. Views later mapped with FileMapWrite need a handle opened
        /// with write access in accessLevel.
        /// </summary>
        internal SharedMemory(string name, Win32API.FileMapAccess accessLevel)
        {
            #region hMMF and open file mapping
            hMMF = Win32API.OpenFileMapping(accessLevel, false, name);
            if (hMMF == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
            #endregion

            #region get AllocationGranularity
            Win32API.SYSTEM_INFO sysInfo = new Win32API.SYSTEM_INFO();
            // GetSystemInfo fills sysInfo; only dwAllocationGranularity is kept.
            Win32API.GetSystemInfo(ref sysInfo);
            this.AllocationGranularity = sysInfo.dwAllocationGranularity;
            #endregion
        }
        #endregion
		
        #region Write Functions

        //
        // Write obj into the shared memory
        //
        public void Write(object obj, long offset)
        {
            // Copies obj in its marshaled native layout, not as a BinaryFormatter stream, to
            // offset. The view covers exactly the bytes from the rounded-down base to the end of
            // obj. For example, with a granularity of 65536, offset 70000 and a 1572-byte monitor
            // entry map 4464 + 1572 = 6036 bytes starting at 65536.
            IntPtr pView = IntPtr.Zero;

            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 viewOffset = offset - baseOffset;
                // Marshal.SizeOf throws ArgumentException when obj has no marshalable layout,
                // before anything is mapped.
                Int64 bytesToMap = viewOffset + Marshal.SizeOf(obj);

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapWrite, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                Marshal.StructureToPtr(obj, OffsetPointer(pView, viewOffset), true);

                // flush the memory
                Win32API.FlushViewOfFile(pView, (int)bytesToMap);
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    // Unmapping in finally releases the view even when copying throws; a failed
                    // map leaves pView at zero and skips this.
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }
        #endregion
		
        #region Memory Read Functions

        //
        // Read obj structrue (larger size than obj, and will not exceed the boundary) from the shared memory
        //
        public object Read(long offset)
        {
            // Deserializes one BinaryFormatter stream that starts at offset. The view covers the
            // rest of offset's granule plus one full granule, so the stream is expected to fit in
            // one granularity. For example, with a granularity of 65536, offset 70000 maps 4464 +
            // 65536 = 70000 bytes starting at 65536.
            IntPtr pView = IntPtr.Zero;
            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
                Int64 viewOffset = offset - baseOffset;

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                unsafe
                {
                    byte* ptr = (byte*)pView.ToPointer() + viewOffset;
                    // The stream begins at offset, not at the start of the view.
                    UnmanagedMemoryStream stream = new UnmanagedMemoryStream(ptr, bytesToMap, bytesToMap, FileAccess.Read);
                    // The formatter reads one object and stops, so trailing bytes are not read; a
                    // type rejected by SharedMemoryBinder makes this throw SerializationException.
                    return Formatter.Deserialize(stream);
                }
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }

        //
        // Read obj(size bytes) from the shared memory
        //
        public object Read(long offset, int size)
        {
            // Works like Read(long) but limits the stream to size bytes, so a serialized object
            // longer than size makes Deserialize fail at the end of the stream. For example,
            // offset 70000 and size 512 map 4464 + 512 = 4976 bytes starting at 65536.
            IntPtr pView = IntPtr.Zero;
            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 bytesToMap = (offset % this.AllocationGranularity) + size;
                Int64 viewOffset = offset - baseOffset;

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                unsafe
                {
                    byte* ptr = (byte*)pView.ToPointer() + viewOffset;
                    // Both length and capacity are size, so the formatter sees no bytes past
                    // offset + size.
                    UnmanagedMemoryStream stream = new UnmanagedMemoryStream(ptr, size, size, FileAccess.Read);
                    return Formatter.Deserialize(stream);
                }
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }

        //
        // Serialize obj(size bytes) into the shared memory
        //
        public void Write(long offset, object obj, int size)
        {
            // Writes obj as a BinaryFormatter stream, the format that Read(long) and Read(long,
            // int) expect, into size bytes at offset; Size(obj) gives the byte count needed. The
            // type of obj must be marked Serializable, and to be read back it must belong to this
            // assembly.
            IntPtr pView = IntPtr.Zero;
            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 bytesToMap = (offset % this.AllocationGranularity) + size;
                Int64 viewOffset = offset - baseOffset;

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapWrite, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                unsafe
                {
                    byte* ptr = (byte*)pView.ToPointer() + viewOffset;
                    UnmanagedMemoryStream stream = new UnmanagedMemoryStream(ptr, size, size, FileAccess.Write);
                    // UnmanagedMemoryStream cannot grow past its capacity, so a serialized form
                    // longer than size throws NotSupportedException.
                    Formatter.Serialize(stream, obj);

                    // flush the memory
                    Win32API.FlushViewOfFile(pView, (int)bytesToMap);
                }
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }
        #endregion
		
        #region Byte Array Read and Write

        //
        // Write byte array from the shared memory
        //
        public void Write(byte[] buffer, int bytesToWrite, long offset)
        {
            // Copies the first bytesToWrite bytes of buffer unchanged to offset. The view is the
            // rest of offset's granule plus one granule, the same layout as the Read*Entry
            // methods.
            IntPtr pView = IntPtr.Zero;

            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
                Int64 viewOffset = offset - baseOffset;

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapWrite, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                unsafe
                {
                    byte* ptr = (byte*)pView.ToPointer() + viewOffset;
                    UnmanagedMemoryStream stream = new UnmanagedMemoryStream(ptr, bytesToMap, bytesToMap, FileAccess.Write);
                    // Throws ArgumentException if buffer holds fewer than bytesToWrite bytes.
                    stream.Write(buffer, 0, bytesToWrite);

                    // flush the memory
                    Win32API.FlushViewOfFile(pView, (int)bytesToMap);
                }
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }

		//
		// Read the header containing the all-essential information of the shared memory
		//
		public void ReadMCCHMHeader(ref MCCHM_SHARED_MEMORY_HEADER header)
		{
			// Fills header from the first 44 bytes of the mapping; because offset is the constant
			// 0, baseOffset is 0 and no rounding takes place. The incoming value of header only
			// supplies Marshal.SizeOf and is then replaced.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				const UInt32 offset = 0;
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = Marshal.SizeOf(header);

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}
				
				// copy data
				unsafe
				{
				    // PtrToStructure copies the values out, so header stays valid after the view
				    // is unmapped in finally.
				    header = (MCCHM_SHARED_MEMORY_HEADER)Marshal.PtrToStructure(pView, typeof(MCCHM_SHARED_MEMORY_HEADER));
				}
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

		//
		// Read MCCHM_SHARED_MEMORY_OCOV_ENTRY
		//
		public void ReadMCCHMOCOVEntry(ref MCCHM_SHARED_MEMORY_OCOV_ENTRY entry, long offset)
		{
			// Copies one native 3668-byte OCOV entry at offset into entry, replacing its previous
			// value. Mapping the rest of the granule plus one granule fits the entry wherever it
			// starts. For example, offset 131000 with a granularity of 65536 gives base 65536,
			// viewOffset 65464 and 131000 mapped bytes, and the entry ends at 65464 + 3668 =
			// 69132.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
				Int64 viewOffset = offset - baseOffset;

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				// Pointer arithmetic through ToInt64 works in both 32- and 64-bit processes.
				IntPtr pEntry = new IntPtr(pView.ToInt64() + viewOffset);
				entry = (MCCHM_SHARED_MEMORY_OCOV_ENTRY)Marshal.PtrToStructure(pEntry, typeof(MCCHM_SHARED_MEMORY_OCOV_ENTRY));
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

		//
		// Read MCCHM_SHARED_MEMORY_MONITOR_ENTRY
		//
		public void ReadMCCHMMonitorEntry(ref MCCHM_SHARED_MEMORY_MONITOR_ENTRY entry, long offset)
		{
			// Uses the same mapping scheme as ReadMCCHMOCOVEntry for the 1572-byte monitor struct;
			// entry receives a copy that is independent of the view once it is unmapped.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
				Int64 viewOffset = offset - baseOffset;

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				IntPtr pEntry = new IntPtr(pView.ToInt64() + viewOffset);
				entry = (MCCHM_SHARED_MEMORY_MONITOR_ENTRY)Marshal.PtrToStructure(pEntry, typeof(MCCHM_SHARED_MEMORY_MONITOR_ENTRY));
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

		//
		// Read MCCHM_SHARED_MEMORY_INFO_ENTRY
		//
		public void ReadMCCHMInfoEntry(ref MCCHM_SHARED_MEMORY_INFO_ENTRY entry, long offset)
		{
			// Uses the same mapping scheme for the 1044-byte info struct; the previous content of
			// entry is overwritten.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
				Int64 viewOffset = offset - baseOffset;

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				IntPtr pEntry = new IntPtr(pView.ToInt64() + viewOffset);
				entry = (MCCHM_SHARED_MEMORY_INFO_ENTRY)Marshal.PtrToStructure(pEntry, typeof(MCCHM_SHARED_MEMORY_INFO_ENTRY));
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

		//
		// Read MCCHM_SHARED_MEMORY_DRAM_ENTRY
		//
		public void ReadMCCHMDRAMEntry(ref MCCHM_SHARED_MEMORY_DRAM_ENTRY entry, long offset)
		{
			// Uses the same mapping scheme for the 3120-byte DRAM struct; all six string fields
			// are copied out of the view before unmapping.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
				Int64 viewOffset = offset - baseOffset;

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				IntPtr pEntry = new IntPtr(pView.ToInt64() + viewOffset);
				entry = (MCCHM_SHARED_MEMORY_DRAM_ENTRY)Marshal.PtrToStructure(pEntry, typeof(MCCHM_SHARED_MEMORY_DRAM_ENTRY));
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

		//
		// Read OCOV shared memory
		//
		public void ReadOCOVSharedMemory(ref MCCOC_SHARED_MEMORY ocovMem, long offset)
		{
			// Copies the 140-byte MCCOC_SHARED_MEMORY block at offset into ocovMem in native
			// layout; although the struct is also marked Serializable, no BinaryFormatter is
			// involved here.
			IntPtr pView = IntPtr.Zero;
			try
			{
				// calaulate offset from the start of hMMF and offset from the start of pView
				Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
				Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
				Int64 viewOffset = offset - baseOffset;

				// map the view
				pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
				if (pView == IntPtr.Zero)
				{
					throw new Win32Exception();
				}

				IntPtr pEntry = new IntPtr(pView.ToInt64() + viewOffset);
				ocovMem = (MCCOC_SHARED_MEMORY)Marshal.PtrToStructure(pEntry, typeof(MCCOC_SHARED_MEMORY));
			}
			finally
			{
				// unmap the view
				if (pView != IntPtr.Zero)
				{
					Win32API.UnmapViewOfFile(pView);
				}
			}
		}

        //
        // Read byte array from the shared memory
        //
        public int Read(byte[] buffer, int bytesToRead, long offset)
        {
            // Copies up to bytesToRead raw bytes from offset into the start of buffer and returns
            // the count the stream delivered; buffer must hold at least bytesToRead bytes, or the
            // stream throws ArgumentException.
            IntPtr pView = IntPtr.Zero;
            try
            {
                // calaulate offset from the start of hMMF and offset from the start of pView
                Int64 baseOffset = (offset / this.AllocationGranularity) * this.AllocationGranularity;
                Int64 bytesToMap = (offset % this.AllocationGranularity) + this.AllocationGranularity;
                Int64 viewOffset = offset - baseOffset;

                // map the view
                pView = Win32API.MapViewOfFile(hMMF, Win32API.FileMapAccess.FileMapRead, baseOffset, (int)bytesToMap);
                if (pView == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }

                // copy data
                unsafe
                {
                    byte* ptr = (byte*)pView.ToPointer() + viewOffset;
                    UnmanagedMemoryStream stream = new UnmanagedMemoryStream(ptr, bytesToMap, bytesToMap, FileAccess.Read);
                    // The return value is taken before finally unmaps the view, so the bytes are
                    // already in buffer.
                    return stream.Read(buffer, 0, bytesToRead);
                }
            }
            finally
            {
                // unmap the view
                if (pView != IntPtr.Zero)
                {
                    Win32API.UnmapViewOfFile(pView);
                }
            }
        }
        #endregion

        #region Other Functions

        //
        // return obj size
        //
        public long Size(object obj)
        {
            // Returns the length of the BinaryFormatter stream for obj, the size to pass to
            // Write(long, object, int) and Read(long, int). A plain formatter gives the same count
            // as Formatter, because SharedMemoryBinder overrides only BindToType, which
            // serialization does not call.
            MemoryStream tmpStream = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(tmpStream, obj);
            return tmpStream.Length;
        }

        //
        // IDisposable implementation
        //
        public void Dispose()
        {
            // Closes the handle once and zeroes it, so a second Dispose does nothing; later calls
            // then map with a zero handle, MapViewOfFile fails, and they throw Win32Exception.
            if (this.hMMF != IntPtr.Zero)
            {
                Win32API.CloseHandle(this.hMMF);
            }
            this.hMMF = IntPtr.Zero;
        }

        //
        // offset from source
        //
        public static IntPtr OffsetPointer(IntPtr src, int offset)
        {
            // Adds offset in the pointer width of the process: 32-bit arithmetic when IntPtr is 4
            // bytes and 64-bit when it is 8; any other width throws NotSupportedException.
            switch (IntPtr.Size)
            {
                case 4: return new IntPtr(src.ToInt32() + offset);
                case 8: return new IntPtr(src.ToInt64() + offset);
                default: throw new NotSupportedException("Pointer arithmatic not supported.");
            }
        }

        //
        // offset from source
        //
        public static IntPtr OffsetPointer(IntPtr src, long offset)
        {
            // Works like the int overload and is used by Write(object, long); in a 32-bit process
            // the sum is a long, and new IntPtr throws OverflowException if the sum leaves the
            // 32-bit range.
            switch (IntPtr.Size)
            {
                case 4: return new IntPtr(src.ToInt32() + offset);
                case 8: return new IntPtr(src.ToInt64() + offset);
                default: throw new NotSupportedException("Pointer arithmatic not supported.");
            }
        }
        #endregion
    }

    /// <summary>
    /// Lets the BinaryFormatter of SharedMemory build only this program's own types from the bytes
    /// that another process left in the shared memory.
    /// </summary>
    internal sealed class SharedMemoryBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Looks up typeName only inside this assembly; GetType returns null for a name that is not
        /// defined there.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = typeof(SharedMemory).Assembly.GetType(typeName);
            // Both conditions must pass: the type must exist here and the stream must name this
            // assembly's full name. A failure makes Deserialize throw SerializationException
            // instead of building the object.
            if (type == null || assemblyName != typeof(SharedMemory).Assembly.FullName)
            {
                throw new System.Runtime.Serialization.SerializationException("Type not allowed in shared memory: " + typeName);
            }
            return type;
        }
    }
}
