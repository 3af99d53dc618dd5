using System;
using PELRAVEL.CommandCenter.Exceptions;

namespace PELRAVEL.CommandCenter
{
    /// <summary>
    /// Reads/writes OCOV area of shared memory between client and MAHMService service.  
    /// This class is only used internally by PELRAVEL Command Center, client communicates with PELRAVEL Command Center 
    /// for overclocking information.
    /// </summary>
	internal class MCCOCSharedMemory
    {
        #region instance variables
        /// <summary>
        /// handle to shared memory file
        /// </summary>
        private SharedMemory mmf;

        /// <summary>
        /// MCCOC_SHARED_MEMORY struct fllled uploaded from shared memory
        /// </summary>
        private MCCOC_SHARED_MEMORY mccovsm;
        #endregion

        #region member functions
        #region get/set

        /// <summary>
        /// Cached copy of bOCOVSet from the last LoadSharedMemory. After CommitChanges or
        /// clearStatus the cache is reset, so this reads false until the next load.
        /// </summary>
        internal bool getSetFlag
        {
            get { return this.mccovsm.bOCOVSet; }
        }

        internal uint getStatus
        {
            get { return this.mccovsm.dwStatus; }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        internal MCCOCSharedMemory()
        {

            // Connect must come first because LoadSharedMemory reads through the handle it opens.
            // If Connect throws SharedMemoryNotFound, construction fails.
            this.Connect();
            this.LoadSharedMemory();
        }

        /// <summary>
        /// Sets specified OCOV entry
        /// </summary>
        /// <param name="index">OCOV entry</param>
        /// <param name="newValue">new value</param>
        internal void SetEntryValue(int index, float newValue)
        {
            // Indices are fixed positions that callers rely on: 0 is the ratio and 32 is TWCL. Any
            // index outside 0..32 matches no case and leaves the cache unchanged without an error.
            switch (index)
            {
                case 0: this.mccovsm.OCOV_Ratio = newValue; break;
                case 1: this.mccovsm.OCOV_BaseClock = newValue; break;
                case 2: this.mccovsm.OCOV_Vol1 = newValue; break;
                case 3: this.mccovsm.OCOV_Vol2 = newValue; break;
                case 4: this.mccovsm.OCOV_Vol3 = newValue; break;
                case 5: this.mccovsm.OCOV_Vol4 = newValue; break;
                case 6: this.mccovsm.OCOV_Vol5 = newValue; break;
                case 7: this.mccovsm.OCOV_Vol6 = newValue; break;
                case 8: this.mccovsm.OCOV_RefVol1 = newValue; break;
                case 9: this.mccovsm.OCOV_RefVol2 = newValue; break;
                case 10: this.mccovsm.OCOV_RefVol3 = newValue; break;
                case 11: this.mccovsm.OCOV_RefVol4 = newValue; break;
                case 12: this.mccovsm.OCOV_RefVol5 = newValue; break;
                case 13: this.mccovsm.OCOV_RefVol6 = newValue; break;
                case 14: this.mccovsm.OCOV_RefVol7 = newValue; break;
                case 15: this.mccovsm.OCOV_RefVol8 = newValue; break;
                case 16: this.mccovsm.OCOV_RefVol9 = newValue; break;
                case 17: this.mccovsm.OCOV_RefVol10 = newValue; break;
                case 18: this.mccovsm.OCOV_OCGenie = newValue; break;
                case 19: this.mccovsm.OCOV_GPURatio = newValue; break;
                case 20: this.mccovsm.OCOV_CPUFanControl = newValue; break;
                case 21: this.mccovsm.OCOV_SYSFan1Control = newValue; break;
                case 22: this.mccovsm.OCOV_SYSFan2Control = newValue; break;
                case 23: this.mccovsm.OCOV_SYSFan3Control = newValue; break;
                case 24: this.mccovsm.OCOV_SYSFan4Control = newValue; break;
                case 25: this.mccovsm.OCOV_LEDAll = newValue; break;
                case 26: this.mccovsm.OCOV_Channel = newValue; break;
                case 27: this.mccovsm.OCOV_CommandRate = newValue; break;
                case 28: this.mccovsm.OCOV_TCL = newValue; break;
                case 29: this.mccovsm.OCOV_TRCD = newValue; break;
                case 30: this.mccovsm.OCOV_TRP = newValue; break;
                case 31: this.mccovsm.OCOV_TRAS = newValue; break;
                case 32: this.mccovsm.OCOV_TWCL = newValue; break;
            }
        }

        /// <summary>
        /// Loads OCOV area of shared memory
        /// </summary>
        internal void LoadSharedMemory()
        {
            // Reads the whole struct from offset 0 over the cache, so any SetEntryValue changes
            // not yet committed are lost.
            mmf.ReadOCOVSharedMemory(ref this.mccovsm, 0);
        }

        /// <summary>
        /// Opens the shared memory object.
        /// </summary>
        /// <exception cref="SharedMemoryNotFound">Shared memory could not be opened</exception>
        internal void Connect()
        {
            // Both catch paths wrap the error in SharedMemoryNotFound, so callers handle only one
            // exception type whatever the cause.
            try
            {
                this.mmf = new SharedMemory("MCCOCSharedMemory", Win32API.FileMapAccess.FileMapAllAccess);
            }
            catch (System.IO.FileNotFoundException ex)
            {
                throw new SharedMemoryNotFound(ex);
            }
            catch (Exception ex)
            {
                throw new SharedMemoryNotFound(ex);
            }
        }

        /// <summary>
        /// Disposes of object reference to file and its view
        /// </summary>
        internal void Disconnect()
        {
            if (this.mmf != null)
            {
                this.mmf.Dispose();
                this.mmf = null;
            }
        }

        /// <summary>
        /// Disconnects and reconnects to shared memory, then writes cached changes back
        /// </summary>
        internal void CommitChanges()
        {
            // The mapping is reopened before every write. If Connect throws here, nothing is
            // written and the cached changes stay in place, but mmf is left null by Disconnect.
            this.Disconnect();
            this.Connect();

            // The whole cached struct is written, including whatever dwStatus was last loaded,
            // with bOCOVSet forced to true.
            this.mccovsm.bOCOVSet = true;
            this.mmf.Write(this.mccovsm, 0);

            // The cache is reset to a default struct so the next round of SetEntryValue calls
            // starts from zeroed fields rather than the committed values.
            this.mccovsm = new MCCOC_SHARED_MEMORY();
        }

        /// <summary>
        /// Returns cached MCC status
        /// </summary>
        /// <returns>value of dwStatus</returns>
        internal uint getUpdatedStatus()
        {
            // Returns the cached value without reading shared memory; call LoadSharedMemory first
            // to see the current status.
            return this.mccovsm.dwStatus;
        }

        /// <summary>
        /// Records a 0 in status after it has been read
        /// </summary>
        internal void clearStatus()
        {
            this.Disconnect();
            this.Connect();

            // Writes back the entire cached struct, not only dwStatus, so any cached OCOV fields
            // and bOCOVSet are written too.
            this.mccovsm.dwStatus = 0;
            this.mmf.Write(this.mccovsm, 0);

            this.mccovsm = new MCCOC_SHARED_MEMORY();
        }

        /// <summary>
        /// Dumps contents of OCOV shared memory to a string
        /// </summary>
        public override string ToString()
        {
            string s;
            try
            {
                s = "bOCOVSet = " + this.mccovsm.bOCOVSet.ToString()
                  + ";dwStatus = " + this.mccovsm.dwStatus.ToString()
                  + ";OCOV_Ratio = " + this.mccovsm.OCOV_Ratio.ToString()
                  + ";OCOV_BaseClock = " + this.mccovsm.OCOV_BaseClock.ToString()
                  + ";OCOV_SYSFan1Control = " + this.mccovsm.OCOV_SYSFan1Control.ToString();
            }
            catch
            {
                // Any failure while building the text falls back to the type name instead of
                // throwing from ToString.
                s = base.ToString();
            }
            return s;
        }
        #endregion
    }
}
