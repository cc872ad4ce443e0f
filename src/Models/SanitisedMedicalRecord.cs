using System.Collections.Generic;
using System.Xml.Serialization;

namespace IntegrateEmisWebService.Models
{
    /// <summary>
    /// A medical record read for analytics: its coded entries only (date, code, term, value and
    /// units). Nothing that names the patient is mapped, so it never leaves the practice.
    /// </summary>
    [XmlRoot(ElementName = "MedicalRecord", Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
    public class SanitisedMedicalRecord
    {
        [XmlArray("EventList")]
        [XmlArrayItem("Event")]
        public List<CodedEntry> Events { get; set; } = new List<CodedEntry>();
    }

    public class CodedEntry
    {
        [XmlElement("AssignedDate")]
        public string Date { get; set; }

        public EntryCode Code { get; set; }

        public EntryValue NumericValue { get; set; }
    }

    public class EntryCode
    {
        public string Value { get; set; }
        public string Scheme { get; set; }
        public string Term { get; set; }
    }

    public class EntryValue
    {
        public string Value { get; set; }
        public string Units { get; set; }
    }

    public class MedicalRecordsWrapper
    {
        public SanitisedMedicalRecord Record { get; set; }
    }
}
