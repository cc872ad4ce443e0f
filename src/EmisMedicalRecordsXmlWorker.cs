using System;
using System.Collections.Generic;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms;

namespace IntegrateEmisWebService
{
    internal partial class EmisMedicalRecordsXmlWorker
    {
        private readonly Log             _runningLog;
        private readonly EmisGlobalSettings _globalSettings;
        private readonly List<string>    _mivabexUser;

        /// <summary>
        /// The user list is kept by reference and passed unchanged into every payload this worker
        /// frames.
        /// </summary>
        public EmisMedicalRecordsXmlWorker(Log log, 
                                           EmisGlobalSettings globalSettings,
                                           List<string> mivabexUser) 
        {
            _runningLog     = log;
            _globalSettings = globalSettings;
            _mivabexUser      = mivabexUser;
        }

        /// <summary>
        /// Generates the XML for EMIS Web to file-back the CT Questions answered on the ElnoLix platform.
        /// </summary>
        /// <param name="patientId">The EMIS patient id</param>
        /// <param name="ctAnswersDump">The CT question answers to file back</param>
        /// <param name="fileBackAsComment">Should the item be filed back as a coded entry or as a free text comment</param>
        /// <returns>An XML string for EMIS to ingest</returns>
        public string ParseCtQuestionsToXml(string patientId, dynamic ctAnswersDump, bool fileBackAsComment)
        {
            // Callers always get a string back: empty when there is no input or when building
            // fails, never null from this method.
            string retVal = string.Empty;
            if (ctAnswersDump == null)
            {
                _runningLog.DebugLogMessage(nameof(ParseCtQuestionsToXml), "CT questions data is empty");
                return retVal;
            }

            try
            {
                // Dispatched at run time because the answers are dynamic, so a shape the helper
                // cannot bind fails here and is caught below, leaving the method to return an
                // empty string.
                dynamic snomedCodes = PrepareCtCodesForFileBack(ctAnswersDump, fileBackAsComment);
                retVal              = ParseSnomedDataToXml(patientId, snomedCodes);

                _runningLog.DebugLogMessage(nameof(ParseCtQuestionsToXml), $"Created XML:\n{retVal}");
            }
            catch (Exception e)
            {
                _runningLog.LogError(nameof(ParseCtQuestionsToXml), $"Error generating XML for EMIS  Error:\n{e}");
            }

            return retVal;
        }

        /// <summary>
        /// Generates the XML for EMIS Web to file-back the demographics from the NextGen providers
        /// </summary>
        /// <param name="patientId">The EMIS patient id</param>
        /// <param name="demographics">The demographics as an object</param>
        /// <param name="fileBackAsComment">Should the item be filed back as a coded entry or as a free text comment</param>
        /// <returns>An XML string for EMIS to ingest</returns>
        public string ParseDemographicsToXml(string patientId, dynamic demographics, bool fileBackAsComment)
        {
            string retVal = string.Empty;
            if (demographics == null)
            {
                _runningLog.DebugLogMessage(nameof(ParseDemographicsToXml), "Demographics data is empty");
                return retVal;
            }

            try
            {
                // Construct the SNOMED code array to list
                SnomedFileBackData[] snomedCodes =
                {
                    PrepareDemographicCodeForFileBack(demographics, fileBackAsComment)
                };

                // Construct the XML for Emis
                retVal = ParseSnomedDataToXml(patientId, snomedCodes);

                _runningLog.DebugLogMessage(nameof(ParseDemographicsToXml), $"Created XML:\n{retVal}");
            }
            catch (Exception e)
            {
                _runningLog.LogError(nameof(ParseDemographicsToXml), $"Error generating XML for EMIS  Error:\n{e}");
            }

            return retVal;
        }

        /// <summary>
        /// Frames an Emis XML payload for SNOMED file backs
        /// </summary>
        /// <param name="patientId">The EMIS patient ID</param>
        /// <param name="snomedCodes">A list of the SNOMED codes</param>
        public string ParseSnomedDataToXml(string patientId, SnomedFileBackData[] snomedCodes)
        {
            // The date strings are taken at framing time, so every entry in one payload shares the
            // same timestamp.
            string xmlString = ParseToXml(patientId, GetDateTimeStrings(), snomedCodes, _mivabexUser);

            // The framed XML is logged here and again by the public callers, so one payload
            // appears twice in the debug log.
            _runningLog.DebugLogMessage(nameof(ParseSnomedDataToXml), $"Created XML:\n{xmlString}");

            return xmlString;
        }
    }
}
