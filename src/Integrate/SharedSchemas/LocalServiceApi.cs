/*
 * Plain data classes for the local service API: appointment, location and arrival records, doctor
 * and patient demographics, coded entries to file back, questionnaire answers, and the interface
 * listing the practice system's calls. Most of them carry the RequestId and IntegrationId of the
 * request they answer, so each record can be matched to its request and integration. Dates, slot
 * lengths, times and identifiers are kept as strings, not parsed types. SnomedFileBackData is
 * fixed once constructed, while the other classes have public setters and are filled property by
 * property.
 */
using Integrate.SharedSchemas.LocalServiceApi.Demographic;

namespace Integrate.SharedSchemas.LocalServiceApi.Appointment
{
    public class AppointmentSlot
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string IntegrationAppointmentId { get; set; }
        public string IntegrationPatientId { get; set; }
        public string IntegrationDoctorId { get; set; }
        public string IntegrationLocationId { get; set; }
        public string AppointmentDescription { get; set; }
        public string IntegrationAppointmentTypeId { get; set; }
        public string AppointmentTypeDescription { get; set; }
        /// <summary>
        /// The status is plain text, not one of the outcome enums.
        /// </summary>
        public string AppointmentStatus { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string SlotLength { get; set; }
        /// <summary>
        /// Null unless assigned; IntegrationPatientId still identifies the patient without it.
        /// </summary>
        public PatientDemographics Demographics { get; set; }
    }

    public class AppointmentType
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string IntegrationAppointmentTypeId { get; set; }
        public string IntegrationAppointmentTypeDescription { get; set; }
    }

    public class Location
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string IntegrationLocationId { get; set; }
        public string LocationName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Street { get; set; }
        public string Street2 { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
    }

    /// <summary>
    /// The reply to an arrival or sent-in request.
    /// </summary>
    public class Arrival
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string CoronaId { get; set; }
        public string Dob { get; set; }
        public string IntegrationPatientId { get; set; }
        public string IntegrationAppointmentId { get; set; }
        /// <summary>
        /// Status is the overall success flag, Reason an int code that is 0 if never set, and
        /// Details readable text.
        /// </summary>
        public bool Status { get; set; }
        public int Reason { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// The reply to a questionnaire file-back.
    /// </summary>
    public class CTQuestionsResponse
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string CoronaId { get; set; }
        public string IntegrationPatientId { get; set; }
        /// <summary>
        /// Unlike Arrival, this reply has no reason or details, only success or failure.
        /// </summary>
        public bool Status { get; set; }
    }

    /// <summary>
    /// The reply to a demographics file-back.
    /// </summary>
    public class DemographicsResponse
    {
        public string Type { get; set; }
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string CoronaId { get; set; }
        public string IntegrationPatientId { get; set; }
        /// <summary>
        /// Same fields as CTQuestionsResponse, kept as a separate type.
        /// </summary>
        public bool Status { get; set; }
    }
}

namespace Integrate.SharedSchemas.LocalServiceApi.Demographic
{
    public class DoctorDemographics
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string IntegrationDoctorId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Held as a string like the other values, not as a number or a duration.
        /// </summary>
        public string WaitingTime { get; set; }
    }

    public class PatientDemographics
    {
        public string RequestId { get; set; }
        public string IntegrationId { get; set; }
        public string IntegrationPatientId { get; set; }
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Dob { get; set; }
        public string Sex { get; set; }
        public string MobileNumber { get; set; }
        public string HomeNumber { get; set; }
        public string WorkNumber { get; set; }
        public string Email { get; set; }
        public string HouseNumber { get; set; }
        public string Street { get; set; }
        public string Village { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
        public string InsuranceNo { get; set; }
    }
}

namespace Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms
{
    /// <summary>
    /// One coded entry to file back. Header is "Comment" or "Problem".
    /// </summary>
    public class SnomedFileBackData
    {
        /// <summary>
        /// value and units default to null for entries with no measurement; a Problem entry, for
        /// example, needs only code, label, description and header.
        /// </summary>
        public SnomedFileBackData(string code, string label, string description, string header, string value = null, string units = null)
        {
            Code = code;
            Label = label;
            Description = description;
            Header = header;
            Value = value;
            Units = units;
        }

        public string Code { get; }
        public string Label { get; }
        public string Description { get; }
        public string Header { get; }
        public string Value { get; }
        public string Units { get; }
    }

    public class CTQuestions
    {
        /// <summary>
        /// Each answer is a bool that reads false when never set, so an unanswered question looks
        /// the same as a no.
        /// </summary>
        public bool Alcohol { get; set; }
        public bool Asthma { get; set; }
        public bool Diabetes { get; set; }
        public bool Smoking { get; set; }
    }
}

namespace Integrate.SharedSchemas.LocalServiceApi.Pms
{
    using IntegrateEmisWebService.Models;

    /// <summary>
    /// The practice system's calls, as EmisPmsConnector makes them.
    /// </summary>
    internal interface IEmisPmsConnector
    {
        /// <summary>
        /// Returns a structured InitialisationResponse, while the other calls return a string, an
        /// int or nothing.
        /// </summary>
        InitialisationResponse InitializeWithId(int applicationType, string ipAddress, string uci, string volumeGroup, string databaseName, string supplierId);
        /// <summary>
        /// Every call after this one takes a sessionId as its first parameter.
        /// </summary>
        string Logon(string loginId, string username, string password);
        string GetMedicalRecord(string sessionId, int patientId);
        string GetBookedPatients(string sessionId, int within, int before);
        /// <summary>
        /// Returns a bare int code rather than a string.
        /// </summary>
        int SetAppointmentStatus(string sessionId, int appointmentId, int status);
        string GetOrganisation(string sessionId);
        /// <summary>
        /// Returns nothing, so a failure can only show up as an exception.
        /// </summary>
        void FileRecord(string sessionId, string accessPassword, string patientId, string xml, string attachmentPath);
        string GetAppointmentSessions(string sessionId, int appsite, string slotType, string startDate, string endDate);
        string GetSlotsForSessionV2(string sessionId, int appointmentSessionId);
        /// <summary>
        /// Takes the same within and before window as GetBookedPatients, plus an appsite.
        /// </summary>
        string GetArrived(string sessionId, int within, int before, int appsite);
    }
}
