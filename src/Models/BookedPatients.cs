/*
 * Maps the practice system's booked-patients XML onto objects for XmlSerializer. The root holds
 * the clinicians holding sessions and a list of Booked entries, each pairing an appointment with
 * its patient. Each appointment nests its own SessionHolder and slot type rather than pointing
 * into the clinicians list. Dates, times, sex and date of birth stay as the strings read.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using IntegrateEmisWebService.Interfaces;

namespace IntegrateEmisWebService.Models
{
    /// <summary>
    /// The booked (or arrived) appointments list: the clinicians holding the sessions, then one
    /// Booked per appointment. Date is dd/MM/yyyy and Time HH:mm.
    /// </summary>
    [XmlRoot(ElementName = "BookedPatients", Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
    public class BookedPatients : IBookedPatients
    {
        /// <summary>
        /// Both lists start empty, so a reply that lacks either element still gives an empty list
        /// rather than null.
        /// </summary>
        [XmlElement("SessionHolderList")]
        public SessionHolderList SessionHolderList { get; set; } = new SessionHolderList();

        [XmlElement("BookedList")]
        public BookedList BookedList { get; set; } = new BookedList();
    }

    public class SessionHolderList
    {
        /// <summary>
        /// XmlElement on a list puts each SessionHolder directly inside SessionHolderList, with no
        /// wrapper element per item.
        /// </summary>
        [XmlElement("SessionHolder")]
        public List<SessionHolder> SessionHolder { get; set; } = new List<SessionHolder>();
    }

    public class SessionHolder
    {
        public int DBID { get; set; }
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string LastName { get; set; }
        public int WaitingTime { get; set; }
    }

    public class BookedList
    {
        [XmlElement("Booked")]
        public List<Booked> Booked { get; set; } = new List<Booked>();
    }

    public class Booked
    {
        public BookedAppointment Appointment { get; set; }
        public BookedPatient Patient { get; set; }
    }

    public class BookedAppointment
    {
        public AppointmentId ID { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string AppointmentName { get; set; }
        public string AppointmentSite { get; set; }
        public SessionHolder SessionHolder { get; set; }
        public BookedSlotType SlotType { get; set; }
    }

    public class AppointmentId
    {
        public int DBID { get; set; }
    }

    public class BookedSlotType
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }

    public class BookedPatient
    {
        public int DBID { get; set; }
        public int RefID { get; set; }
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string FamilyName { get; set; }
        public string DateOfBirth { get; set; }
        public string Sex { get; set; }
        public string Mobile { get; set; }
        public string HomeTelephone { get; set; }
        public string WorkTelephone { get; set; }
        public string Email { get; set; }
        public Address Address { get; set; }
        public string NhsNumber { get; set; }
    }

    public class Category
    {
    }

    /// <summary>
    /// Inside this namespace, Type names this class, so code here that means System.Type must spell
    /// it out in full.
    /// </summary>
    public class Type
    {
    }
}
