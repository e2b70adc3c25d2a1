/*
 * Holds the calibrated power model as public fields that XmlSerializer writes and reads.
 * SerializableDictionary makes the per-frequency and per-level maps serializable, which a plain
 * Dictionary is not. Each map becomes a sequence of item elements whose key and value attributes
 * are formatted and parsed with the invariant culture, so a model written under one locale reads
 * back the same under another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace PowerTracer
{
    /// <summary>
    /// The calibrated power model of this machine, written as XML: its facts, and the coefficients
    /// of the CPU per P-state frequency, the disk, the system base and the monitors.
    /// </summary>
    public class PowerModel
    {
        public string OSVersion;
        public string ServicePack;
        public string Arch;
        public string MachineManuf;
        public string MachineModel;
        public string BiosVersion;
        public string CPUName;
        public int cpuMaxClockSpeed;
        public int numOfProcessors;
        public ulong memSize;
        public int numOfDisk;
        public int numberOfMonitors;
        public int numberOfPStates;
        /// <summary>
        /// Keyed by P-state frequency; for example, the entry 2400 → 0.25 is written as &lt;item
        /// key="2400" value="0.25" /&gt;.
        /// </summary>
        public SerializableDictionary<double, double> cpuCoeffByFreq = new SerializableDictionary<double, double>();
        public SerializableDictionary<double, double> cpuBaseByFreq = new SerializableDictionary<double, double>();
        public double systemBase;
        public double diskCoeff;
        public List<double> monitorCoefficient = new List<double>();
        public List<double> monitorBase = new List<double>();
        public int numOfMonitorBrightnessLevel;
        public SerializableDictionary<int, byte> monitorBrightness = new SerializableDictionary<int, byte>();
    }

    /// <summary>A dictionary that XmlSerializer writes as &lt;item key=".." value=".."/&gt; elements.</summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            // IXmlSerializable expects null here; the layout is produced entirely by ReadXml and
            // WriteXml.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Checked before ReadStartElement because an empty element such as <cpuBaseByFreq />
            // has no end tag, so ReadEndElement would fail on it.
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty)
                return;
            // MoveToContent skips whitespace, so the loop reads item elements until it reaches the
            // wrapper's end tag.
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                // Attribute text is parsed into the key and value types; a repeated key makes Add
                // throw, and a missing attribute cannot convert to a value type.
                Add((TKey)Convert.ChangeType(reader.GetAttribute("key"), typeof(TKey), CultureInfo.InvariantCulture),
                    (TValue)Convert.ChangeType(reader.GetAttribute("value"), typeof(TValue), CultureInfo.InvariantCulture));
                // Skip moves past the whole item element, including any children, onto the next
                // sibling.
                reader.Skip();
            }
            // Consumes the wrapper's end tag so the serializer continues with the next field of
            // PowerModel.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement("item");
                // Only the items are written here; the serializer itself writes the wrapping
                // element named after the field.
                writer.WriteAttributeString("key", Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
                writer.WriteAttributeString("value", Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
        }
    }
}
