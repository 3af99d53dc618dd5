/*
 * Runs the remote server over HTTP through ServerHarness against control-center data supplied by
 * ControlCenterStandIn. The tests check the XML that each read path returns, the apply and start
 * commands, monitor-only refusals and the host command. DATA holds one pipe-separated record per
 * line, and its first field names the list the record lands in, so the expected XML can be traced
 * field by field. One test drives SharedMemory directly to write and read objects at an offset.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace PELRAVEL.CommandCenter.Tests
{
    public class SharedMemoryJobsTests
    {
        /// <summary>
        /// There are two ocov records, one monitor, one info and one dram, which is why COUNTS
        /// expects 2, 1, 1 and 1; the monitor line's fields reappear in MONITOR in order as name,
        /// units, format, data, group and id.
        /// </summary>
        const string DATA =
            "ocov|Test Ratio|x|%.0f|40|40|8|60|0|0|40\n" +
            "ocov|Test Clock|MHz|%.0f|101|101|90|200|0|1|100\n" +
            "monitor|Test Temperature|C|%.1f|61.5|0|0\n" +
            "info|Test Processor|Test CPU 4.2 GHz|0\n" +
            "dram|DIMM7|DDR4|8192 MB|Test Memory|TM-3200|3200 MHz\n";

        const string INFO = "<InfoEntry><name>Test Processor</name><info>Test CPU 4.2 GHz</info><group>0</group></InfoEntry>";
        const string DRAM = "<DRAMEntry><slot>DIMM7</slot><type>DDR4</type><size>8192 MB</size><manufacturer>Test Memory</manufacturer><partNo>TM-3200</partNo><speed>3200 MHz</speed></DRAMEntry>";
        const string MONITOR = "<MonitorEntry><name>Test Temperature</name><units>C</units><format>%.1f</format><data>61.5</data><group>0</group><id>0</id></MonitorEntry>";
        const string COUNTS = "<ocovEntryCount>2</ocovEntryCount><ocovEntrySize>3668</ocovEntrySize><monitorEntryCount>1</monitorEntryCount><monitorEntrySize>1572</monitorEntrySize><infoEntryCount>1</infoEntryCount><infoEntrySize>1044</infoEntrySize><dramEntryCount>1</dramEntryCount><dramEntrySize>3120</dramEntrySize>";

        /// <summary>
        /// Assert.Contains checks only a fragment, so the two /mcchm rows test different stretches
        /// of the same document: first the end of the header plus the first ocov entry, then the
        /// closing lists.
        /// </summary>
        [Theory]
        [InlineData("/mcchmheader", "<Header><signature>1296123981</signature><version>65536</version><headerSize>44</headerSize>" + COUNTS + "</Header>")]
        [InlineData("/mcchm", COUNTS + "</Header><OCOVEntries><OCOVEntry><name>Test Ratio</name>")]
        [InlineData("/mcchm", "<MonitorEntries>" + MONITOR + "</MonitorEntries><InfoEntries>" + INFO + "</InfoEntries><DRAMEntries>" + DRAM + "</DRAMEntries></MCCHM>")]
        [InlineData("/monitor", "<MCCHMMonitorEntries><MonitorEntries>" + MONITOR + "</MonitorEntries></MCCHMMonitorEntries>")]
        [InlineData("/info", "<MCCHMInfoEntries><InfoEntries>" + INFO + "</InfoEntries></MCCHMInfoEntries>")]
        [InlineData("/draminfo", "<MCCHMDRAMEntries><DRAMEntries>" + DRAM + "</DRAMEntries></MCCHMDRAMEntries>")]
        [InlineData("/allinfo", "<AllInfoEntries><MCCHMInfoEntries><InfoEntries>" + INFO + "</InfoEntries></MCCHMInfoEntries><MCCHMDRAMEntries><DRAMEntries>" + DRAM + "</DRAMEntries></MCCHMDRAMEntries></AllInfoEntries>")]
        public void ReadJobsAnswerWithTheControlCenterData(string path, string expected)
        {
            // The data source is created before the server and disposed after it, because nested
            // using blocks dispose in reverse order.
            using (new ControlCenterStandIn(DATA))
            using (ServerHarness server = new ServerHarness())
            {
                HttpResult result = server.Get(path);
                Assert.Equal(200, result.Status);
                Assert.Contains(expected, result.Body);
            }
        }

        [Fact]
        public void EmptyListsReadBack()
        {
            // The data holds only an info record, so the ocov and dram lists come back empty.
            using (new ControlCenterStandIn("info|Test Processor|Test CPU 4.2 GHz|0\n"))
            using (ServerHarness server = new ServerHarness())
            {
                MCCHMOCOVEntries ocov = new MCCHMOCOVEntries();
                ReadBack(ocov, server.Get("/ocov").Body);
                Assert.Empty(ocov.OCOVEntries);

                MCCHMDRAMEntries dram = new MCCHMDRAMEntries();
                ReadBack(dram, server.Get("/draminfo").Body);
                Assert.Empty(dram.DRAMEntries);
            }
        }

        /// <summary>
        /// Calls ReadXml on a reader positioned before the root. Asserting EOF afterwards proves
        /// that ReadXml consumed the whole body, including an empty list element, instead of
        /// stopping inside it.
        /// </summary>
        static void ReadBack(IXmlSerializable entries, string xml)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
            {
                entries.ReadXml(reader);
                Assert.True(reader.EOF);
            }
        }

        [Fact]
        public void SharedMemoryReadsBackOnlyItsOwnTypesAtAnUnalignedOffset()
        {
            string name = "MCCRSTestSharedMemory";
            // The mapping is opened by name, so its zero-filled backing file of four system pages
            // is created first.
            File.WriteAllBytes("/dev/shm/" + name, new byte[4 * Environment.SystemPageSize]);
            try
            {
                using (SharedMemory mmf = new SharedMemory(name, Win32API.FileMapAccess.FileMapAllAccess))
                {
                    MCCHM_SHARED_MEMORY_INFO_ENTRY entry = new MCCHM_SHARED_MEMORY_INFO_ENTRY();
                    entry.srcInfo = "Test CPU 4.2 GHz";
                    int size = (int)mmf.Size(entry);
                    // The object crosses the first allocation granularity boundary.
                    long offset = mmf.AllocationGranularity - size / 2;
                    // For example, with a granularity of 4096 and a size of 300, the offset is
                    // 4096 - 150 = 3946, so the bytes span 3946 to 4245 and both the write and the
                    // read must cross the boundary.
                    mmf.Write(offset, entry, size);
                    Assert.Equal("Test CPU 4.2 GHz", ((MCCHM_SHARED_MEMORY_INFO_ENTRY)mmf.Read(offset, size)).srcInfo);

                    // A List<int> written at the same offset is not a type Read accepts, so Read
                    // throws SerializationException instead of returning the object.
                    System.Collections.Generic.List<int> other = new System.Collections.Generic.List<int>();
                    size = (int)mmf.Size(other);
                    mmf.Write(offset, other, size);
                    Assert.Throws<SerializationException>(delegate() { mmf.Read(offset, size); });
                }
            }
            finally
            {
                // This runs even when an assertion fails, so the backing file does not outlive the
                // test.
                File.Delete("/dev/shm/" + name);
            }
        }

        [Fact]
        public void MonitorWithoutControlCenterIsUnavailable()
        {
            // No control center is running, so the read answers 503 with an XML message instead of
            // data.
            ControlCenterStandIn.Stop();
            using (ServerHarness server = new ServerHarness())
            {
                HttpResult result = server.Get("/monitor");
                Assert.Equal(503, result.Status);
                Assert.Contains("<message>Could not connect to PELRAVEL Command Center.</message>", result.Body);
            }
        }

        [Fact]
        public void StartControlCenterLaunchesItOnceAndThenReportsItRunning()
        {
            ControlCenterStandIn.Stop();
            // Points the start command at ControlCenterStandIn.ProgramFilesX86 through this
            // environment variable.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ControlCenterStandIn.ProgramFilesX86);
            try
            {
                using (ServerHarness server = new ServerHarness())
                {
                    Assert.Equal("Starting Control Center on host PC", server.Get("/startcchost").Body);

                    // The test does not wait for the launch, so it polls /info until that answers
                    // 200; the processor text comes from the launched program, not from DATA.
                    HttpResult info = ServerHarness.WaitFor(delegate()
                    {
                        HttpResult r = server.Get("/info");
                        return r.Status == 200 ? r : null;
                    });
                    Assert.Contains("<info>Sample Processor 3.6 GHz</info>", info.Body);

                    // A second start while the program is running only returns a message, so just
                    // one instance is launched.
                    Assert.Equal("Control Center is already running", server.Get("/startcchost").Body);
                }
            }
            finally
            {
                // Stops the launched program so that it does not serve data to later tests.
                ControlCenterStandIn.Stop();
            }
        }

        [Fact]
        public void ApplyOCOVCommitsValuesAndRefusesAnEmptyBody()
        {
            // A host whose locale writes decimals with a comma; clients post them with a point.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (new ControlCenterStandIn(DATA))
                using (ServerHarness server = new ServerHarness())
                {
                    // Under de-DE rules, 45.0 would not read back as 45, so this passes only if
                    // the server parses it culture-independently; o_0 targets the first ocov
                    // entry, so Test Ratio becomes 45 while Test Clock keeps 101.
                    HttpResult applied = server.Post("/applyOCOV", "o_0=45.0");
                    Assert.Equal(200, applied.Status);
                    Assert.Contains("<message> Successfully applied new settings</message>", applied.Body);

                    string ocov = server.Get("/ocov").Body;
                    Assert.Contains("<name>Test Ratio</name><units>x</units><format>%.0f</format><data>45</data>", ocov);
                    Assert.Contains("<name>Test Clock</name><units>MHz</units><format>%.0f</format><data>101</data>", ocov);

                    // An empty form body is rejected with 400.
                    HttpResult empty = server.Post("/applyOCOV", "");
                    Assert.Equal(400, empty.Status);
                    Assert.Contains("The server request is empty", empty.Body);
                }
            }
            finally
            {
                // Restores the default so that threads created by later tests use the system
                // culture.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void MonitorOnlyDeniesOverclockingAndPowerCommands()
        {
            using (new ControlCenterStandIn(DATA))
            using (ServerHarness server = new ServerHarness(true))
            {
                // With the harness built with true, reading overclocking values, applying them and
                // the /SHUTDOWN command are all refused with 403 and the same XML error.
                foreach (HttpResult result in new[] { server.Get("/ocov"), server.Post("/applyOCOV", "o_0=45"), server.Get("/SHUTDOWN") })
                {
                    Assert.Equal(403, result.Status);
                    Assert.Contains("<error><message>Access denied</message></error>", result.Body);
                }
            }
        }

        [Fact]
        public void HostCommandRunsFunctionExe()
        {
            string log = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "function.log");
            // The log is deleted first so that a file left by an earlier run cannot satisfy the
            // wait below.
            File.Delete(log);
            // Prepends StubsDir with a colon separator so that the function executable found there
            // runs ahead of any other on PATH.
            Environment.SetEnvironmentVariable("PATH", ControlCenterStandIn.StubsDir + ":" + Environment.GetEnvironmentVariable("PATH"));
            using (ServerHarness server = new ServerHarness())
            {
                Assert.Contains("<message>Command successfully sent to host</message>", server.Get("/PLAY").Body);
                // The reply arrives before the executable has written its log, so the test polls
                // until the file exists, and the log then holds /PLAY.
                ServerHarness.WaitFor(delegate() { return File.Exists(log) ? File.ReadAllText(log) : null; });
                Assert.Equal("/PLAY", File.ReadAllText(log).Trim());
            }
        }
    }
}
