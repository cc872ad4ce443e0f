/*
 * Turns a patient ID, a date and time pair, a set of coded clinical items and a user list into one
 * XML MedicalRecord string. GetDateTimeStrings supplies the date and time strings that ParseToXml
 * writes into the consultation and into each event. ParseToXml builds the tree from the top down
 * with CustomXmlWriter, appending each element to its parent, so the order of the calls sets the
 * order of elements in the output. The user IDs and the location RefID written in the consultation
 * are matched by the PeopleList and LocationTypeList entries written at the end.
 */
using Integrate.SharedFunctions;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;

namespace IntegrateEmisWebService
{
    internal partial class EmisMedicalRecordsXmlWorker
    {
        /// <summary>
        /// Builds one MedicalRecord document for the patient: one consultation with a coded event
        /// per item in snomedCodes, then the people and location lists. The same user in mivabexUser
        /// is the author throughout.
        /// </summary>
        private string ParseToXml(string patientId, Tuple<string, string> dateTime, Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms.SnomedFileBackData[] snomedCodes, List<string> mivabexUser)
        {
            CustomXmlWriter XML = new CustomXmlWriter("1.0", "UTF-16", null);
            // Under the root, the lists appear in append order: ConsultationList, AttachmentList,
            // then PeopleList and LocationTypeList, which are added after the loop. AttachmentList
            // never gets children.
            XmlElement EMIS = XML.CreateAndAppendElement("MedicalRecord", null, XML.Document);
            XML.AttachAttribute("PatientID", patientId ?? "", EMIS);
            XmlElement ConsultationList = XML.CreateAndAppendElement("ConsultationList", null, EMIS);
            XmlElement AttachmentList = XML.CreateAndAppendElement("AttachmentList", null, EMIS);

            XmlElement Consultation = XML.CreateAndAppendElement("Consultation", null, ConsultationList);

            // The consultation RefID is the date and time strings joined with no separator, so a
            // date string D and time "9:7:3" give "D9:7:3". A null dateTime throws here first.
            XML.CreateAndAppendElement("RefID", dateTime.Item1 + dateTime.Item2, Consultation);

            // Each call makes a fresh GUID, so two documents built from the same input differ here
            // and in every event GUID.
            XML.CreateAndAppendElement("GUID", Guid.NewGuid().ToString(), Consultation);
            XML.CreateAndAppendElement("AssignedDate", dateTime.Item1, Consultation);
            XML.CreateAndAppendElement("DatePart", "4", Consultation);

            XmlElement UserID = XML.CreateAndAppendElement("UserID", null, Consultation);
            // mivabexUser must hold at least one entry, or this indexer throws; the "?? \"\"" only
            // covers a null entry, not a short list.
            XML.CreateAndAppendElement("RefID", mivabexUser[0] ?? "", UserID);

            // RefID "1" here points to the single LocationType written at the end, which carries
            // the same RefID.
            XmlElement LocationTypeID = XML.CreateAndAppendElement("LocationTypeID", null, Consultation);
            XML.CreateAndAppendElement("RefID", "1", LocationTypeID);

            XmlElement OriginalAuthor = XML.CreateAndAppendElement("OriginalAuthor", null, Consultation);
            XmlElement OriginalAuthorUserID = XML.CreateAndAppendElement("UserID", null, OriginalAuthor);
            XML.CreateAndAppendElement("RefID", mivabexUser[0] ?? "", OriginalAuthorUserID);

            XmlElement ElementList = XML.CreateAndAppendElement("ElementList", null, Consultation);

            // refNumber gives each event its own RefID in input order, so the first code gets 1
            // and the second gets 2. It is incremented at the end of each pass.
            int refNumber = 1;
            // An empty array leaves ElementList empty but still writes the consultation. A null
            // array makes the foreach throw.
            foreach (var code in snomedCodes)
            {
                var codeScheme = "SNOMED";

                XmlElement ConsultationElement = XML.CreateAndAppendElement("ConsultationElement", null, ElementList);
                // Every ConsultationElement gets RefID "1" and DisplayOrder "0", whatever its
                // position in the array.
                XML.CreateAndAppendElement("RefID", "1", ConsultationElement);
                XML.CreateAndAppendElement("DisplayOrder", "0", ConsultationElement);

                XML.CreateAndAppendElement("ProblemSection", "0", ConsultationElement);

                XmlElement Header = XML.CreateAndAppendElement("Header", null, ConsultationElement);
                // The header term is copied as is. Only the exact, case-sensitive value "Problem"
                // adds the Problem block further down.
                XML.CreateAndAppendElement("Term", code.Header ?? "", Header);

                XmlElement Event = XML.CreateAndAppendElement("Event", null, ConsultationElement);
                XML.CreateAndAppendElement("RefID", refNumber.ToString() ?? "", Event);
                XML.CreateAndAppendElement("GUID", Guid.NewGuid().ToString(), Event);
                XML.CreateAndAppendElement("AssignedDate", dateTime.Item1, Event);
                XML.CreateAndAppendElement("DatePart", "4", Event);
                XML.CreateAndAppendElement("AssignedTime", dateTime.Item2, Event);
                XmlElement AuthorID = XML.CreateAndAppendElement("AuthorID", null, Event);
                XML.CreateAndAppendElement("RefID", mivabexUser[0] ?? "", AuthorID);
                XmlElement OriginalAuthorEvent = XML.CreateAndAppendElement("OriginalAuthor", null, Event);
                XmlElement OrgUserID = XML.CreateAndAppendElement("UserID", null, OriginalAuthorEvent);
                XML.CreateAndAppendElement("RefID", mivabexUser[0] ?? "", OrgUserID);
                XML.CreateAndAppendElement("DisplayTerm", code.Label, Event);
                XML.CreateAndAppendElement("DescriptiveText", code.Description, Event);
                XML.CreateAndAppendElement("PolicyID", "-1", Event);

                // Code and TermID are filled the same way: the code string is written as both
                // Value and Term, and the scheme is fixed at SNOMED.
                XmlElement Code = XML.CreateAndAppendElement("Code", null, Event);
                XML.CreateAndAppendElement("Value", code.Code ?? "", Code);
                XML.CreateAndAppendElement("Scheme", codeScheme, Code);
                XML.CreateAndAppendElement("Term", code.Code ?? "", Code);


                XmlElement TermID = XML.CreateAndAppendElement("TermID", null, Event);
                XML.CreateAndAppendElement("Value", code.Code ?? "", TermID);
                XML.CreateAndAppendElement("Scheme", codeScheme, TermID);
                XML.CreateAndAppendElement("Term", code.Code ?? "", TermID);

                // NumericValue is written only when a value is present. Units is copied alongside
                // it with no check of its own.
                if (code.Value != null)
                {
                    XmlElement NumericValue = XML.CreateAndAppendElement("NumericValue", null, Event);
                    XML.CreateAndAppendElement("Value", code.Value, NumericValue);
                    XML.CreateAndAppendElement("Units", code.Units, NumericValue);
                }

                if (code.Header == "Problem")
                {
                    XmlElement Problem = XML.CreateAndAppendElement("Problem", null, Event);
                    XML.CreateAndAppendElement("ProblemStatus", "1", Problem);
                    XML.CreateAndAppendElement("GroupingStatus", "0", Problem);
                    XML.CreateAndAppendElement("ProblemType", "1", Problem);
                    XML.CreateAndAppendElement("Significance", "1", Problem);
                    XML.CreateAndAppendElement("ExpectedDuration", "0", Problem);
                }

                // Abnormal and EventType are written after the optional blocks, so they always
                // come last in each Event.
                XML.CreateAndAppendElement("Abnormal", "0", Event);
                XML.CreateAndAppendElement("EventType", "1", Event);
                refNumber++;
            }


            XmlElement PeopleList = XML.CreateAndAppendElement("PeopleList", null, EMIS);
            XmlElement Person = XML.CreateAndAppendElement("Person", null, PeopleList);
            // This RefID equals the one in every UserID and AuthorID above. That is how the
            // consultation and its events refer to this person.
            XML.CreateAndAppendElement("RefID", mivabexUser[0] ?? "", Person);
            // The Person GUID comes from mivabexUser[1], so the list needs at least two entries
            // here as well.
            XML.CreateAndAppendElement("GUID", mivabexUser[1] ?? "", Person);

            XmlElement LocationTypeList = XML.CreateAndAppendElement("LocationTypeList", null, EMIS);
            XmlElement LocationType = XML.CreateAndAppendElement("LocationType", null, LocationTypeList);
            XML.CreateAndAppendElement("RefID", "1", LocationType);
            // This GUID is fixed and identical in every document, unlike the consultation and
            // event GUIDs, which are generated.
            XML.CreateAndAppendElement("GUID", "4a0d2118-2d5c-4817-9582-cb9131949932", LocationType);
            XML.CreateAndAppendElement("Description", "Mivabex Arrive", LocationType);

            return XML.Document.InnerXml;

        }

        /// <summary>
        /// Uses local time from DateTime.Now and joins the integer parts by plain concatenation, so
        /// there is no zero padding. Minute 7 and second 3 appear as "7" and "3", and both strings
        /// vary in length.
        /// </summary>
        private Tuple<string, string> GetDateTimeStrings()
        {
            DateTime today = DateTime.Now;
            string dateString = today.Year + "-" + today.Month + "-" + today.Day;
            string timeString = today.Hour + ":" + today.Minute + ":" + today.Second;

            Tuple<string, string> dateTime = new Tuple<string, string>(dateString, timeString);
            return dateTime;
        }
    }
}
