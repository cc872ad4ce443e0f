/*
 * Enumerations of the numeric outcome codes that the practice system's calls return, one enum per
 * call. Several values carry a Display attribute whose Name gives readable text for that outcome,
 * and values without one carry no such text. The numbers are set explicitly, so each member keeps
 * its code whatever its position.
 */
using System.ComponentModel.DataAnnotations;

namespace IntegrateEmisWebService.Enums
{
    /// <summary>
    /// Outcome codes of the practice system's calls. Succeeded is 1 in each.
    /// </summary>
    public enum InitializeWithIdOutcome
    {
        Succeeded = 1,
        /// <summary>
        /// Display gives readable text for this failure; Succeeded,
        /// IsAlreadyInitialisedWithSessionId and LicenceAlreadyInUse have none.
        /// </summary>
        [Display(Name = "Initialisation failed")]
        Failed = 2,
        IsAlreadyInitialisedWithSessionId = 3,
        LicenceAlreadyInUse = 4
    }

    public enum LogonOutcome
    {
        Succeeded = 1,
        [Display(Name = "Access denied")]
        AccessDenied = 2
    }

    public enum GetMedicalRecordOutcome
    {
        Succeeded = 1,
        [Display(Name = "Patient not found")]
        PatientNotFound = 2
    }

    /// <summary>
    /// None of these values has a Display name.
    /// </summary>
    public enum GetBookedPatientsOutcome
    {
        Succeeded = 1,
        NoPatientFound = 2,
        OutcomeNotAvailable = 3
    }

    /// <summary>
    /// The codes ArrivePatient maps to its results.
    /// </summary>
    public enum SetAppointmentStatusOutcome
    {
        /// <summary>
        /// The only negative code in these enums: an int of -1 cast to this type reads as
        /// AppointmentDeleted.
        /// </summary>
        [Display(Name = "Appointment deleted")]
        AppointmentDeleted = -1,
        Succeeded = 1,
        [Display(Name = "Appointment status not yet available")]
        StatusNotYetAvailable = 2,
        [Display(Name = "Appointment status not allowed")]
        StatusNotAllowed = 3,
        [Display(Name = "Partial success")]
        PartialSuccess = 4,
        [Display(Name = "Try again")]
        TryAgain = 5
    }

    public enum FileRecordOutcome
    {
        Succeeded = 1,
        [Display(Name = "Record rejected")]
        Rejected = 2
    }

    public enum GetAppointmentSessionsOutcome
    {
        Succeeded = 1,
        [Display(Name = "No sessions found")]
        NoSessionsFound = 2
    }

    /// <summary>
    /// Only Succeeded is named, so any other code cast to this type is an unnamed numeric value.
    /// </summary>
    public enum GetOrganisationOutcome
    {
        Succeeded = 1
    }

    /// <summary>
    /// As with GetOrganisationOutcome, only the code 1 has a name here.
    /// </summary>
    public enum GetSlotsForSessionOutcome
    {
        Succeeded = 1
    }

    public enum GetArrivedOutcome
    {
        Succeeded = 1,
        NoArrivedAppointmentsFound = 2
    }
}
