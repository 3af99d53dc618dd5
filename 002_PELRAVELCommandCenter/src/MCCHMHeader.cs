/*
 * Holds a copy of the header at the start of the client shared memory, exposes its fields through
 * read-only properties, and can render it as text or round-trip it through XML. Validate compares
 * the signature's ASCII text against "MAHM" and throws one of two exceptions on a mismatch.
 * WriteXml and ReadXml handle the same eleven fields in the same order, and ReadXml fills the
 * header field directly, so the properties and Validate work the same on a header loaded from XML.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using PELRAVEL.CommandCenter.Exceptions;

namespace PELRAVEL.CommandCenter
{
    /// <summary>
    /// Reads the header area of the client shared memory maintianed by MAHMService service.
    /// </summary>
    [Serializable]
    [XmlRoot("Header")]
    public class MCCHMHeader : IXmlSerializable
    {
        /// <summary>
        /// Raw header values; each property below only reads one field of it, and within this class
        /// only ReadXml writes to it.
        /// </summary>
        internal MCCHM_SHARED_MEMORY_HEADER mcchmHeader;

        internal uint Signature
        {
            get { return this.mcchmHeader.signature; }
        }

        internal uint Version
        {
            get { return this.mcchmHeader.version; }
        }

        internal uint HeaderSize
        {
            get { return this.mcchmHeader.headerSize; }
        }

        /// <summary>
        /// From here on, each area is described by a count and size pair: how many entries it holds
        /// and the byte size of one entry, for the OCOV, monitor, info and DRAM areas.
        /// </summary>
        internal uint OCOVEntryCount
        {
            get { return this.mcchmHeader.ocovEntryCount; }
        }

        internal uint OCOVEntrySize
        {
            get { return this.mcchmHeader.ocovEntrySize; }
        }

        internal uint MonitorEntryCount
        {
            get { return this.mcchmHeader.monitorEntryCount; }
        }

        internal uint MonitorEntrySize
        {
            get { return this.mcchmHeader.monitorEntrySize; }
        }

        internal uint InfoEntryCount
        {
            get { return this.mcchmHeader.infoEntryCount; }
        }

        internal uint InfoEntrySize
        {
            get { return this.mcchmHeader.infoEntrySize; }
        }

        internal uint DRAMEntryCount
        {
            get { return this.mcchmHeader.dramEntryCount; }
        }

        internal uint DRAMEntrySize
        {
            get { return this.mcchmHeader.dramEntrySize; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal MCCHMHeader()
        {
        }

        /// <summary>
        /// Gets a signature as text
        /// </summary>
        /// <returns>ASCII representation of signature field</returns>
        internal string GetSignatureText()
        {
            // BitConverter lays the four bytes out in the machine's byte order and Array.Reverse
            // flips them, so on a little-endian machine the most significant byte comes first. For
            // example, 0x4D41484D gives bytes 4D 48 41 4D, which decode to "MHAM" and reverse to
            // "MAHM". Bytes above 127 decode as '?'.
            char[] chars = Encoding.ASCII.GetString(BitConverter.GetBytes(this.mcchmHeader.signature)).ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Gets version as text.  Numbers to the left of the decimal point are major version, right of decimal point are minor version.
        /// </summary>
        /// <returns>Creator version</returns>
        internal string GetVersionText()
        {
            // The upper 16 bits form the major part and the lower 16 bits, cast to a signed short,
            // the minor part; 0x00020001 gives "2.1" and 0x0001000A gives "1.10".
            return (this.mcchmHeader.version >> 16) + "." + (short)this.mcchmHeader.version;
        }

        /// <summary>
        /// Makes sure client shared memory has a valid signature.
        /// </summary>
        internal void Validate()
        {
            // A matching signature returns without checking any other field; on a mismatch, the
            // single value 0xDEAD raises SharedMemoryDead and anything else raises
            // SharedMemoryInvalid.
            if (this.GetSignatureText().CompareTo("MAHM") != 0)
            {
                if (this.Signature == 0xDEAD)
                {
                    throw new SharedMemoryDead();
                }
                throw new SharedMemoryInvalid();
            }
        }

        #region debug
        /// <summary>
        /// Dumps all fields as a string for debugging
        /// </summary>
        /// <returns>Debug contents of structure</returns>
        public override string ToString()
        {
            string s;
            // If building the string throws, the catch falls back to Object.ToString, which is the
            // type name, so this method returns text instead of an exception.
            try
            {
                s = "Signature = " + this.GetSignatureText()
                   + ";Version = " + this.GetVersionText()
                   + ";HeaderSize = " + this.HeaderSize
                   + ";OCOVEntryCount = " + this.OCOVEntryCount
                   + ";OCOVEntrySize = " + this.OCOVEntrySize
                   + ";MonitorEntryCount = " + this.MonitorEntryCount
                   + ";MonitorEntrySize = " + this.MonitorEntrySize
                   + ";InfoEntryCount = " + this.InfoEntryCount
                   + ";InfoEntrySize = " + this.InfoEntrySize
                   + ";DRAMEntryCount = " + this.DRAMEntryCount
                   + ";DRAMEntrySize = " + this.DRAMEntrySize;
            }
            catch
            {
                s = base.ToString();
            }
            return s;
        }
        #endregion

        #region serialization code
        public void WriteXml(XmlWriter writer)
        {
            // Writes only the child elements, because the enclosing Header element comes from the
            // serializer through XmlRoot; ReadXml expects these names in exactly this order.
            writer.WriteElementString("signature", this.Signature.ToString());
            writer.WriteElementString("version", this.Version.ToString());
            writer.WriteElementString("headerSize", this.HeaderSize.ToString());
            writer.WriteElementString("ocovEntryCount", this.OCOVEntryCount.ToString());
            writer.WriteElementString("ocovEntrySize", this.OCOVEntrySize.ToString());
            writer.WriteElementString("monitorEntryCount", this.MonitorEntryCount.ToString());
            writer.WriteElementString("monitorEntrySize", this.MonitorEntrySize.ToString());
            writer.WriteElementString("infoEntryCount", this.InfoEntryCount.ToString());
            writer.WriteElementString("infoEntrySize", this.InfoEntrySize.ToString());
            writer.WriteElementString("dramEntryCount", this.DRAMEntryCount.ToString());
            writer.WriteElementString("dramEntrySize", this.DRAMEntrySize.ToString());
        }

        public void ReadXml(XmlReader reader)
        {
            // Steps past the Header start tag. Each ReadElementString must then find the named
            // element next, so a reordered or missing child throws XmlException, and uint.Parse
            // throws on text that is not a non-negative 32-bit number.
            reader.ReadStartElement();

            this.mcchmHeader.signature = uint.Parse(reader.ReadElementString("signature"));
            this.mcchmHeader.version = uint.Parse(reader.ReadElementString("version"));
            this.mcchmHeader.headerSize = uint.Parse(reader.ReadElementString("headerSize"));
            this.mcchmHeader.ocovEntryCount = uint.Parse(reader.ReadElementString("ocovEntryCount"));
            this.mcchmHeader.ocovEntrySize = uint.Parse(reader.ReadElementString("ocovEntrySize"));
            this.mcchmHeader.monitorEntryCount = uint.Parse(reader.ReadElementString("monitorEntryCount"));
            this.mcchmHeader.monitorEntrySize = uint.Parse(reader.ReadElementString("monitorEntrySize"));
            this.mcchmHeader.infoEntryCount = uint.Parse(reader.ReadElementString("infoEntryCount"));
            this.mcchmHeader.infoEntrySize = uint.Parse(reader.ReadElementString("infoEntrySize"));
            this.mcchmHeader.dramEntryCount = uint.Parse(reader.ReadElementString("dramEntryCount"));
            this.mcchmHeader.dramEntrySize = uint.Parse(reader.ReadElementString("dramEntrySize"));
        }

        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
        {
            return (null);
        }
        #endregion
    }
}
