/*
 * Builds a single free-text note from a patient's kiosk demographic answers and packages it as
 * SnomedFileBackData, with a fixed code and heading, to be filed as a comment.
 */
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace IntegrateEmisWebService
{
    partial class EmisMedicalRecordsXmlWorker
    {
        /// <summary>
        /// Each field is read from the dynamic object through runtime binding, and a null field
        /// adds nothing, so the note lists only the details that were supplied.
        /// </summary>
        private SnomedFileBackData PrepareDemographicCodeForFileBack(dynamic demographics, bool fileBackAsComment)
        {
            _runningLog.DebugLogMessage("EmisMedicalRecordsXmlWorker : PrepareDemographicCodeForFileBack",
                "Demographic responses will be filed as comments");

            // The header line is always present, so the message is never empty even when every
            // field is null.
            var notifyMessage = "Patient has updated their personal data at the kiosk.\n";

            // Each line starts with a space and ends with a newline; for example, if only postCode
            // is "XY1 2ZZ", the message is the header followed by " Postcode: XY1 2ZZ\n".
            notifyMessage += (demographics.gpAddress != null) ? string.Format(" GP address: {0}\n", demographics.gpAddress) : string.Empty;
            notifyMessage += (demographics.residentialAddress != null) ? string.Format(" Residential address: {0}\n", demographics.residentialAddress) : string.Empty;
            notifyMessage += (demographics.postCode != null) ? string.Format(" Postcode: {0}\n", demographics.postCode) : string.Empty;
            notifyMessage += (demographics.homePhone != null) ? string.Format(" Home telephone number: {0}\n", demographics.homePhone) : string.Empty;
            notifyMessage += (demographics.mobilePhone != null) ? string.Format(" Mobile telephone number: {0}\n", demographics.mobilePhone) : string.Empty;
            notifyMessage += (demographics.workPhone != null) ? string.Format(" Work telephone number: {0}\n", demographics.workPhone) : string.Empty;
            notifyMessage += (demographics.email != null) ? string.Format(" Email Address: {0}\n", demographics.email) : string.Empty;
            notifyMessage += (demographics.nextOfKin != null) ? string.Format(" Next of Kin: {0}\n", demographics.nextOfKin) : string.Empty;
            notifyMessage += (demographics.preferredName != null) ? string.Format(" Preferred Name: {0}\n", demographics.preferredName) : string.Empty;

            // The built text becomes the body and "Comment" is passed as its type; the last two
            // arguments are left null.
            var data = new SnomedFileBackData("37331000000100", "Arrive Demographic Update Notification:", notifyMessage, "Comment", null, null);
            return data;
        }
    }
}
