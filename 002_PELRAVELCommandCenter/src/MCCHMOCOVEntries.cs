/*
 * Saves and loads OCOV entries as XML. MCCHMOCOVEntries wraps an array of MCCHMOCOVEntry and
 * writes an OCOVEntries element holding one OCOVEntry element per entry. Each entry serializes its
 * own fields from the MCCHM_SHARED_MEMORY_OCOV_ENTRY struct it wraps, and exposes those fields as
 * read-only properties. Reading walks the same layout. The collection consumes its wrapper tags,
 * and each entry reads its own child elements in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace PELRAVEL.CommandCenter
{
  /// <summary>
  /// Wrapper class around an array of MCCHMOCOVEntry objects. It also implements IXmlSerializable to enable storage/loading
  /// to/from file.
  /// </summary>
  [Serializable]
  public class MCCHMOCOVEntries: IXmlSerializable
  {
    /// <summary>
    /// Null until assigned or filled by ReadXml, and WriteXml reads its Length, so it must be set
    /// before writing.
    /// </summary>
    internal MCCHMOCOVEntry[] OCOVEntries; // The MCCHMOCOVEntry objects that comprise this collection

    internal MCCHMOCOVEntries()
    {
    }

    #region IXmlSerializable Members
    public void WriteXml(XmlWriter writer)
    {
      XmlSerializer xmlSerializer = new XmlSerializer(typeof(MCCHMOCOVEntry));

      writer.WriteStartElement("OCOVEntries");

      for (int i = 0; i < OCOVEntries.Length; i++)
      {
        xmlSerializer = new XmlSerializer(typeof(MCCHMOCOVEntry));
        // The serializer writes an OCOVEntry root element, taken from the entry's XmlRoot
        // attribute, and calls the entry's WriteXml for its contents.
        xmlSerializer.Serialize(writer, OCOVEntries[i]);
      }

      writer.WriteEndElement();
    }

    public void ReadXml(XmlReader reader)
    {
      List<MCCHMOCOVEntry> mccmOCOVEntriesList = new List<MCCHMOCOVEntry>();
      // Consumes the start tag of the enclosing element, whatever its name, before looking for
      // OCOVEntries.
      reader.ReadStartElement();

      if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "OCOVEntries"))
      {
        // Elements are there. Read them...
        reader.Read();

        // Stops at the first node that is not an OCOVEntry element, so any other element ends the
        // list.
        while ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "OCOVEntry"))
        {
          MCCHMOCOVEntry mccmOCOVEntry = new MCCHMOCOVEntry();
          mccmOCOVEntry.ReadXml(reader);
          mccmOCOVEntriesList.Add(mccmOCOVEntry);
          // The entry's ReadXml stops after its last child, so this Read moves past the closing
          // OCOVEntry tag.
          reader.Read();
        }

        // Set only when an OCOVEntries element is present; otherwise the field keeps its previous
        // value. A wrapper with no entries gives a zero-length array.
        OCOVEntries = mccmOCOVEntriesList.ToArray();
      }

      // Moves past the closing OCOVEntries tag, where there is one, so ReadEndElement closes the
      // outer wrapper.
      if ((reader.NodeType == XmlNodeType.EndElement) && (reader.LocalName == "OCOVEntries"))
        reader.Read();
      reader.ReadEndElement();
    }

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
    {
      return(null);
    }
    #endregion
  }

  /// <summary>
  /// Wrapper class around the internal MCCHM_SHARED_MEMORY_OCOV_ENTRY struct. It also implements IXmlSerializable 
  /// to enable storage/loading to/from file.
  /// </summary>
  [Serializable, XmlRoot("OCOVEntry")]
  public class MCCHMOCOVEntry: IXmlSerializable
  {
    /// <summary>
    /// A struct, so its fields start at default values until ReadXml fills them.
    /// </summary>
    internal MCCHM_SHARED_MEMORY_OCOV_ENTRY mcchmOCOVEntry; // The internal struct that holds the information of an OCOV entry

    internal string Name
    {
      get { return(mcchmOCOVEntry.srcName); }
    }

    internal string Units
    {
      get { return(mcchmOCOVEntry.srcUnits); }
    }

    internal string Format
    {
      get { return(mcchmOCOVEntry.srcFormat); }
    }

    internal uint Data
    {
      get { return(mcchmOCOVEntry.srcData); }
    }

    internal uint CurrentData
    {
      get { return(mcchmOCOVEntry.srcCurrentData); }
    }

    internal uint MinLimit
    {
      get { return(mcchmOCOVEntry.srcMinLimit); }
    }

    internal uint MaxLimit
    {
      get { return(mcchmOCOVEntry.srcMaxLimit); }
    }

    /// <summary>
    /// Always keeps the first value and drops any later zeros, joining the rest with semicolons.
    /// For example, {1.5, 0, 2} gives "1.5;2", while {0, 0} gives "0".
    /// </summary>
    internal string AllData
    {
      get
      {
        string result = String.Empty;

        for (int i = 0; i < mcchmOCOVEntry.srcAllData.Length; i++)
        {
          if ((i == 0) || (mcchmOCOVEntry.srcAllData[i] != 0.0))
          {
            if (i == 0) result += mcchmOCOVEntry.srcAllData[i].ToString();
            else result += ";" + mcchmOCOVEntry.srcAllData[i].ToString();
          }
        }

        return(result);
      }
    }

    internal uint Group
    {
      get { return(mcchmOCOVEntry.srcGroup); }
    }

    internal uint Id
    {
      get { return (mcchmOCOVEntry.srcId); }
    }

    internal uint Default
    {
      get { return (mcchmOCOVEntry.srcDefault); }
    }

    internal MCCHMOCOVEntry()
    {
    }

    public override string ToString()
    {
      string result;

      // If building the text throws, the catch falls back to object.ToString, which returns the
      // type name.
      try
      {
        result = "\nName = " + Name + "\nUnits = " + Units + "; RecommendedFormat = " + Format + "; Group = " +
          Group.ToString() + "; Id = " + Id.ToString() + "\nData = " + Data.ToString() + "; CurrentData = " + CurrentData.ToString() +
          "; Default = " + Default.ToString() + "; MinLimit = " + MinLimit.ToString() + "; MaxLimit = " + MaxLimit.ToString() +
          "\nAllData = " + AllData + "\n";
      }
      catch
      {
        result = base.ToString();
      }

      return(result);
    }

    #region IXmlSerializable Members
    /// <summary>
    /// ReadXml expects these elements in exactly this order, because ReadElementString fails on a
    /// name mismatch. Any reordering must be made in both methods.
    /// </summary>
    public void WriteXml(XmlWriter writer)
    {
      writer.WriteElementString("name", Name);
      writer.WriteElementString("units", Units);
      writer.WriteElementString("format", Format);
      writer.WriteElementString("data", Data.ToString());
      writer.WriteElementString("currentData", CurrentData.ToString());
      writer.WriteElementString("minLimit", MinLimit.ToString());
      writer.WriteElementString("maxLimit", MaxLimit.ToString());
      writer.WriteElementString("allData", AllData);
      writer.WriteElementString("group", Group.ToString());
      writer.WriteElementString("id", Id.ToString());
      writer.WriteElementString("default", Default.ToString());
    }

    public void ReadXml(XmlReader reader)
    {
      reader.ReadStartElement();

      mcchmOCOVEntry.srcName = reader.ReadElementString("name");
      mcchmOCOVEntry.srcUnits = reader.ReadElementString("units");
      mcchmOCOVEntry.srcFormat = reader.ReadElementString("format");
      // uint.Parse throws on non-numeric or out-of-range text such as "-1".
      mcchmOCOVEntry.srcData = uint.Parse(reader.ReadElementString("data"));
      mcchmOCOVEntry.srcCurrentData = uint.Parse(reader.ReadElementString("currentData"));
      mcchmOCOVEntry.srcMinLimit = uint.Parse(reader.ReadElementString("minLimit"));
      mcchmOCOVEntry.srcMaxLimit = uint.Parse(reader.ReadElementString("maxLimit"));
      // The allData element is optional. Its value is read and discarded, so srcAllData is not
      // restored from the file.
      if ((reader.MoveToContent() == XmlNodeType.Element) && (reader.LocalName == "allData"))
        reader.ReadElementString("allData");
      mcchmOCOVEntry.srcGroup = uint.Parse(reader.ReadElementString("group"));
      mcchmOCOVEntry.srcId = uint.Parse(reader.ReadElementString("id"));
      // There is no ReadEndElement here. The caller's reader.Read consumes the closing OCOVEntry
      // tag.
      mcchmOCOVEntry.srcDefault = uint.Parse(reader.ReadElementString("default"));
    }

    System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
    {
      return (null);
    }
    #endregion
  }
}
