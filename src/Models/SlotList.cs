/*
 * XmlSerializer classes for a slot list: a SlotList root with repeated Slot elements directly
 * beneath it. Each slot carries its ids, a start time string, a length, a type, a status, notes
 * and a reason.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace IntegrateEmisWebService.Models
{
    /// <summary>
    /// Unlike AppointmentSessionList, this root is declared without a namespace, so the document's
    /// root element must have no namespace.
    /// </summary>
    [XmlRoot(ElementName = "SlotList")]
    public class SlotList
    {
        [XmlElement("Slot")]
        public List<Slot> Slot { get; set; }
    }

    [XmlRoot(ElementName = "Slot")]
    public class Slot
    {
        [XmlElement("DBID")]
        public int DBID { get; set; }

        /// <summary>
        /// The XML element RefID maps to the property RefId.
        /// </summary>
        [XmlElement("RefID")]
        public int RefId { get; set; }

        [XmlElement("StartTime")]
        public string StartTime { get; set; }

        [XmlElement("SlotLength")]
        public int SlotLength { get; set; }

        [XmlElement("Type")]
        public Type Type { get; set; }

        [XmlElement("Status")]
        public string Status { get; set; }

        [XmlElement("Notes")]
        public string Notes { get; set; }

        [XmlElement("Reason")]
        public string Reason { get; set; }
    }
}
