// Stand-in for the PELRAVEL Control Center, the host program that owns the shared memory that the
// Remote Server reads; not the Control Center itself. It creates "MCCHMSharedMemory" and
// "MCCOCSharedMemory" as POSIX shared-memory objects (files in /dev/shm, where shm_open keeps
// them), in the layout of the server's SharedMemory.cs structs, fills them from a plain text data
// file (the first argument, else sample.txt beside it), and answers each OC/OV commit of the server.
// It stops on Ctrl+C or when either object is removed, and removes both when it stops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PELRAVEL.CommandCenter.Stub
{
    static class Program
    {
        const string SHM_DIR = "/dev/shm/";
        const uint SIGNATURE = 0x4D41484D; // reads "MAHM"
        const uint VERSION = 0x00010000;   // 1.0

        static List<MCCHM_SHARED_MEMORY_OCOV_ENTRY> ocovEntries = new List<MCCHM_SHARED_MEMORY_OCOV_ENTRY>();
        static List<MCCHM_SHARED_MEMORY_MONITOR_ENTRY> monitorEntries = new List<MCCHM_SHARED_MEMORY_MONITOR_ENTRY>();
        static List<MCCHM_SHARED_MEMORY_INFO_ENTRY> infoEntries = new List<MCCHM_SHARED_MEMORY_INFO_ENTRY>();
        static List<MCCHM_SHARED_MEMORY_DRAM_ENTRY> dramEntries = new List<MCCHM_SHARED_MEMORY_DRAM_ENTRY>();
        static volatile bool running = true;

        static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.txt");
            ReadData(dataFile);

            MCCHM_SHARED_MEMORY_HEADER header = new MCCHM_SHARED_MEMORY_HEADER();
            header.signature = SIGNATURE;
            header.version = VERSION;
            header.headerSize = (uint)Marshal.SizeOf(header);
            header.ocovEntryCount = (uint)ocovEntries.Count;
            header.ocovEntrySize = (uint)Marshal.SizeOf(typeof(MCCHM_SHARED_MEMORY_OCOV_ENTRY));
            header.monitorEntryCount = (uint)monitorEntries.Count;
            header.monitorEntrySize = (uint)Marshal.SizeOf(typeof(MCCHM_SHARED_MEMORY_MONITOR_ENTRY));
            header.infoEntryCount = (uint)infoEntries.Count;
            header.infoEntrySize = (uint)Marshal.SizeOf(typeof(MCCHM_SHARED_MEMORY_INFO_ENTRY));
            header.dramEntryCount = (uint)dramEntries.Count;
            header.dramEntrySize = (uint)Marshal.SizeOf(typeof(MCCHM_SHARED_MEMORY_DRAM_ENTRY));

            // Records follow the header back to back: OCOV, monitor, info, DRAM.
            List<object> records = new List<object>();
            records.Add(header);
            foreach (object r in ocovEntries) records.Add(r);
            foreach (object r in monitorEntries) records.Add(r);
            foreach (object r in infoEntries) records.Add(r);
            foreach (object r in dramEntries) records.Add(r);
            int length = 0;
            foreach (object r in records) length += Marshal.SizeOf(r);
            byte[] hm = new byte[ObjectSize(length)];
            int offset = 0;
            foreach (object r in records)
            {
                Put(hm, offset, r);
                offset += Marshal.SizeOf(r);
            }

            // The OC/OV block holds the current value of each settable entry: value i is the data
            // of the OCOV record whose id is i.
            MCCOC_SHARED_MEMORY ocState = new MCCOC_SHARED_MEMORY();
            int ocLength = Marshal.SizeOf(ocState);
            byte[] oc = new byte[ObjectSize(ocLength)];
            Put(oc, 0, ocState);
            foreach (MCCHM_SHARED_MEMORY_OCOV_ENTRY entry in ocovEntries)
            {
                if (entry.srcId <= 32)
                    Array.Copy(BitConverter.GetBytes((float)entry.srcData), 0, oc, ValueOffset((int)entry.srcId), 4);
            }

            string hmPath = SHM_DIR + "MCCHMSharedMemory";
            string ocPath = SHM_DIR + "MCCOCSharedMemory";
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; running = false; };
            try
            {
                using (FileStream hmFile = Create(hmPath, hm))
                using (FileStream ocFile = Create(ocPath, oc))
                {
                    Console.WriteLine("Control Center stand-in running on " + dataFile);
                    while (running && File.Exists(hmPath) && File.Exists(ocPath))
                    {
                        Thread.Sleep(50);
                        if (ReadAt(ocFile, 0, 4)[0] == 0)
                            continue;
                        // The server writes the block field by field, bOCOVSet first: let it finish.
                        Thread.Sleep(50);
                        Commit(hmFile, ocFile, header, ocLength);
                    }
                }
            }
            finally
            {
                File.Delete(hmPath);
                File.Delete(ocPath);
            }
        }

        /// <summary>
        /// Puts every committed value into the data of the OCOV record whose id is its index, then
        /// reports PELRAVEL_SET_DONE and clears bOCOVSet.
        /// </summary>
        static void Commit(FileStream hmFile, FileStream ocFile, MCCHM_SHARED_MEMORY_HEADER header, int ocLength)
        {
            byte[] oc = ReadAt(ocFile, 0, ocLength);
            for (int i = 0; i < ocovEntries.Count; i++)
            {
                MCCHM_SHARED_MEMORY_OCOV_ENTRY entry = ocovEntries[i];
                if (entry.srcId > 32)
                    continue;
                entry.srcData = (uint)BitConverter.ToSingle(oc, ValueOffset((int)entry.srcId));
                ocovEntries[i] = entry;
                byte[] record = new byte[header.ocovEntrySize];
                Put(record, 0, entry);
                WriteAt(hmFile, header.headerSize + header.ocovEntrySize * i, record);
            }
            MCCOC_SHARED_MEMORY state = (MCCOC_SHARED_MEMORY)Get(oc, typeof(MCCOC_SHARED_MEMORY));
            state.bOCOVSet = false;
            state.dwStatus = (uint)MCCOCSharedMemStatusMsg.PELRAVEL_SET_DONE;
            Put(oc, 0, state);
            WriteAt(ocFile, 0, oc);
            Console.WriteLine("Applied OC/OV commit");
        }

        static void ReadData(string dataFile)
        {
            foreach (string line in File.ReadAllLines(dataFile))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split('|');
                switch (f[0])
                {
                    case "ocov":
                        MCCHM_SHARED_MEMORY_OCOV_ENTRY ocov = new MCCHM_SHARED_MEMORY_OCOV_ENTRY();
                        ocov.srcName = f[1];
                        ocov.srcUnits = f[2];
                        ocov.srcFormat = f[3];
                        ocov.srcData = uint.Parse(f[4]);
                        ocov.srcCurrentData = uint.Parse(f[5]);
                        ocov.srcMinLimit = uint.Parse(f[6]);
                        ocov.srcMaxLimit = uint.Parse(f[7]);
                        ocov.srcAllData = new float[520];
                        ocov.srcGroup = uint.Parse(f[8]);
                        ocov.srcId = uint.Parse(f[9]);
                        ocov.srcDefault = uint.Parse(f[10]);
                        ocovEntries.Add(ocov);
                        break;
                    case "monitor":
                        MCCHM_SHARED_MEMORY_MONITOR_ENTRY monitor = new MCCHM_SHARED_MEMORY_MONITOR_ENTRY();
                        monitor.srcName = f[1];
                        monitor.srcUnits = f[2];
                        monitor.srcFormat = f[3];
                        monitor.srcData = float.Parse(f[4], CultureInfo.InvariantCulture);
                        monitor.srcGroup = uint.Parse(f[5]);
                        monitor.srcId = uint.Parse(f[6]);
                        monitorEntries.Add(monitor);
                        break;
                    case "info":
                        MCCHM_SHARED_MEMORY_INFO_ENTRY info = new MCCHM_SHARED_MEMORY_INFO_ENTRY();
                        info.srcName = f[1];
                        info.srcInfo = f[2];
                        info.srcGroup = uint.Parse(f[3]);
                        infoEntries.Add(info);
                        break;
                    case "dram":
                        MCCHM_SHARED_MEMORY_DRAM_ENTRY dram = new MCCHM_SHARED_MEMORY_DRAM_ENTRY();
                        dram.szSrcSlot = f[1];
                        dram.szSrcType = f[2];
                        dram.szSrcSize = f[3];
                        dram.szSrcManufacturer = f[4];
                        dram.szSrcPartNo = f[5];
                        dram.szSrcSpeed = f[6];
                        dramEntries.Add(dram);
                        break;
                    default:
                        throw new FormatException("Unknown record in " + dataFile + ": " + line);
                }
            }
        }

        /// <summary>
        /// The server maps one allocation granularity (the page size here) past any record it
        /// reads, so each object is that much larger than its contents.
        /// </summary>
        static int ObjectSize(int length)
        {
            int page = Environment.SystemPageSize;
            return (length / page + 2) * page;
        }

        static int ValueOffset(int index)
        {
            return (int)Marshal.OffsetOf(typeof(MCCOC_SHARED_MEMORY), "OCOV_Ratio") + 4 * index;
        }

        static void Put(byte[] image, int offset, object record)
        {
            int size = Marshal.SizeOf(record);
            IntPtr p = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(record, p, false);
                Marshal.Copy(p, image, offset, size);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        static object Get(byte[] image, Type type)
        {
            GCHandle pin = GCHandle.Alloc(image, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(pin.AddrOfPinnedObject(), type);
            }
            finally
            {
                pin.Free();
            }
        }

        static FileStream Create(string path, byte[] image)
        {
            // Buffer size 1: every read and write goes straight to the shared object.
            FileStream file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            WriteAt(file, 0, image);
            return file;
        }

        static byte[] ReadAt(FileStream file, long offset, int count)
        {
            byte[] buffer = new byte[count];
            file.Seek(offset, SeekOrigin.Begin);
            file.Read(buffer, 0, count);
            return buffer;
        }

        static void WriteAt(FileStream file, long offset, byte[] data)
        {
            file.Seek(offset, SeekOrigin.Begin);
            file.Write(data, 0, data.Length);
            file.Flush();
        }
    }
}
