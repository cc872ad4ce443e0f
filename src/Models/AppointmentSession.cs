/*
 * XmlSerializer classes for an appointment session list. The root element AppointmentSessionList
 * is in the MedicalRecord namespace given in its XmlRoot. Its AppointmentSession children repeat
 * directly under the root with no wrapper element. Each session keeps its date and times as
 * strings, holds numeric slot counts, and nests one slot type, one site and one holder.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace IntegrateEmisWebService.Models
{
    [XmlRoot(ElementName = "AppointmentSessionList", Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
    public class AppointmentSessionList
    {
        /// <summary>
        /// XmlElement on a List property makes each repeated AppointmentSession element one item of
        /// the list.
        /// </summary>
        [XmlElement("AppointmentSession")]
        public List<AppointmentSession> AppointmentSession { get; set; }
    }

    [XmlRoot(ElementName = "AppointmentSession")]
    public class AppointmentSession
    {
        [XmlElement("DBID")]
        public int DBID { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Date and times are kept as the raw strings from the XML; GetAppointmentSlots reads
        /// Date as dd/MM/yyyy.
        /// </summary>
        [XmlElement("Date")]
        public string Date { get; set; }

        [XmlElement("StartTime")]
        public string StartTime { get; set; }

        [XmlElement("EndTime")]
        public string EndTime { get; set; }

        /// <summary>
        /// SlotLength and the slot counts are ints, so those elements must contain integer text for
        /// deserialisation to succeed.
        /// </summary>
        [XmlElement("SlotLength")]
        public int SlotLength { get; set; }

        /// <summary>
        /// SlotTypeList models a single SlotType object, not a collection.
        /// </summary>
        [XmlElement("SlotTypeList")]
        public SlotTypeList SlotTypeList { get; set; }

        [XmlElement("Site")]
        public Site Site { get; set; }

        [XmlElement("HolderList")]
        public HolderList HolderList { get; set; }
    }

    /// <summary>
    /// XmlRoot on this and the other nested classes takes effect only when a class is the document
    /// root. As members, their XmlElement names apply.
    /// </summary>
    [XmlRoot(ElementName = "SlotTypeList")]
    public class SlotTypeList
    {
        [XmlElement("SlotType")]
        public SlotType SlotType { get; set; }
    }

    [XmlRoot(ElementName = "SlotType")]
    public class SlotType
    {
        [XmlElement("TypeID")]
        public int TypeID { get; set; }

        [XmlElement("Description")]
        public string Description { get; set; }

        [XmlElement("Total")]
        public int Total { get; set; }

        [XmlElement("Booked")]
        public int Booked { get; set; }

        [XmlElement("Blocked")]
        public int Blocked { get; set; }

        [XmlElement("Embargoed")]
        public int Embargoed { get; set; }

        [XmlElement("Available")]
        public int Available { get; set; }
    }

    [XmlRoot(ElementName = "Site")]
    public class Site
    {
        [XmlElement("DBID")]
        public int DBID { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }
    }

    [XmlRoot(ElementName = "HolderList")]
    public class HolderList
    {
        /// <summary>
        /// Only one Holder is modelled per session.
        /// </summary>
        [XmlElement("Holder")]
        public Holder Holder { get; set; }
    }

    [XmlRoot(ElementName = "Holder")]
    public class Holder
    {
        [XmlElement("DBID")]
        public int DBID { get; set; }

        [XmlElement("RefID")]
        public int RefID { get; set; }

        [XmlElement("Title")]
        public string Title { get; set; }

        [XmlElement("FirstName")]
        public string FirstName { get; set; }

        [XmlElement("LastName")]
        public string LastName { get; set; }
    }
}
