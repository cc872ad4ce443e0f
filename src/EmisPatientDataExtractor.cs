/*
 * Builds a list of wrapped medical records for the patients booked in a time window. It asks the
 * PMS connector for the booked-patients XML and parses it. It then fetches and parses one medical
 * record per booked entry, using the same session id for every call.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using IntegrateEmisWebService.Models;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.LocalServiceApi.Pms;

namespace IntegrateEmisWebService
{
    internal class EmisPatientDataExtractor
    {
        protected readonly IEmisPmsConnector _pmsConnector;

        public EmisPatientDataExtractor(IEmisPmsConnector pmsConnector)
        {
            _pmsConnector = pmsConnector;
        }

        internal List<MedicalRecordsWrapper> ExtractMedicalRecords(string sessionId, int within, int before)
        {
            var medicalRecordsList = new List<MedicalRecordsWrapper>();

            var bookedPatientsString = _pmsConnector.GetBookedPatients(sessionId, within, before);
            // A blank response yields an empty list without any parsing. GetBookedPatients can
            // return one because it accepts a no-patient-found outcome.
            if (!string.IsNullOrWhiteSpace(bookedPatientsString))
            {
                var patientBooked = XmlParser<BookedPatients>.ParseFromString(bookedPatientsString);

                // Records are fetched one at a time. An exception from any fetch or parse
                // propagates out, and the records gathered so far are dropped.
                foreach (var booked in patientBooked.BookedList.Booked)
                {
                    // The booked patient's RefID is the id passed to GetMedicalRecord.
                    var sanitisedMedicalRecord = XmlParser<SanitisedMedicalRecord>.ParseFromString(_pmsConnector.GetMedicalRecord(sessionId, booked.Patient.RefID));
                    medicalRecordsList.Add(new MedicalRecordsWrapper { Record = sanitisedMedicalRecord });
                }
            }

            return medicalRecordsList;
        }
    }
}
