/*
 * Turns a dynamic object of patient-entered health answers into an array of SNOMED file-back
 * entries, adding one entry for each answer that meets its condition. The answers are grouped into
 * sections (asthma, smoking, diabetes, alcohol, carer), and each check first tests that its
 * section is non-null, so a missing section adds nothing. Cigarette and alcohol-unit counts are
 * parsed to integers and placed into disjoint bands, so each count adds at most one band entry.
 * The single flag sets the filing type of every entry. Entries come out in the order the checks
 * run.
 */
using System;
using System.Collections.Generic;
using Integrate.SharedSchemas.LocalServiceApi.ClinicalTerms;

namespace IntegrateEmisWebService
{
    partial class EmisMedicalRecordsXmlWorker
    {
        /// <summary>
        /// Builds the list by running independent checks, so any mix of answers can produce
        /// anywhere from zero entries up to one entry per check. Every entry gets "Comment" as its
        /// last argument when fileBackAsComment is true and "Problem" otherwise.
        /// </summary>
        private SnomedFileBackData[] PrepareCtCodesForFileBack(dynamic ct_answersDump, bool fileBackAsComment)
        {
            // Logs which filing mode this call uses before any entries are built.
            _runningLog.DebugLogMessage("EmisMedicalRecordsXmlWorker : PrepareCtCodesForFileBack", "CT responses will be filed as " + (fileBackAsComment ? "comments" : "problems") + ".");

            var snomedCodes = new List<SnomedFileBackData>();

            // Asthma related
            if (ct_answersDump.asthma != null && ct_answersDump.asthma.sleep == "true")
            {
                // Yes/no answers are compared with the text "true", so "false", "yes" or any other
                // value adds no entry.
                snomedCodes.Add(new SnomedFileBackData("170631002", "Asthmatic patient", "The patient has issues sleeping because of asthma. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (ct_answersDump.asthma != null && ct_answersDump.asthma.day == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("370204008", "Asthmatic patient", "The patient has issues during the day because of asthma. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (ct_answersDump.asthma != null && ct_answersDump.asthma.activities == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("170637003", "Asthmatic patient", "The patient has issues performing day-to-day activities because of asthma. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Smoking Related
            if (ct_answersDump.smoking != null && ct_answersDump.smoking.smoking_state == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("77176002", "Current Smoker", "The patient is currently a smoker. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            // Defaults to 0 so that an absent or unparsable count matches none of the bands below.
            int amount = 0;
            if (ct_answersDump.smoking != null && ct_answersDump.smoking.amount != null) {
                // TryParse sets amount to 0 when the text is not a whole number, for example "ten"
                // or "5.5", so no band is added and no exception is thrown.
                Int32.TryParse(ct_answersDump.smoking.amount.Value, out amount);
            }

            // The bands are disjoint: exactly 1, 2 to 9, 10 to 19, 20 to 39, and 40 or more. For
            // example "15" parses to 15, and 15 only satisfies the 10 to 19 test. Zero and
            // negative counts match no band.
            if (amount == 1)
            {
                snomedCodes.Add(new SnomedFileBackData("266920004", "Trivial Smoker", "The patient smokes 1 cigarette a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (amount > 1 && amount <= 9)
            {
                snomedCodes.Add(new SnomedFileBackData("160603005", "Light Smoker", "The patient smokes 1 to 9 cigarettes a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (amount >= 10 && amount < 20)
            {
                snomedCodes.Add(new SnomedFileBackData("160604004", "Moderate Smoker", "The patient smokes 10 to 19 cigarettes a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (amount >= 20 && amount < 40)
            {
                snomedCodes.Add(new SnomedFileBackData("160605003", "Heavy Smoker", "The patient smokes 20 to 39 cigarettes a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (amount >= 40)
            {
                snomedCodes.Add(new SnomedFileBackData("160606002", "Very Heavy Smoker", "The patient smokes 40+ cigarettes a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (ct_answersDump.smoking != null && ct_answersDump.smoking.advice == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("225323000", "Smoking cessation advice", "The patient needs advice stopping smoking. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Exercise Related
            if (ct_answersDump.smoking != null && ct_answersDump.smoking.exercise != null)
            {
                // The exercise answer is read from the smoking section. Its raw value is cast to
                // string and placed in the description as given, with no parsing or range check.
                snomedCodes.Add(new SnomedFileBackData("183302000", "Patient Exercises", "Regular weekly exercise : " + (string)ct_answersDump.smoking.exercise.Value + ". (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Diabetes related
            if (ct_answersDump.diabetes != null && ct_answersDump.diabetes.diabetes_state == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("73211009", "Diabetes State", "Patient is diabetic (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Weight
            if (ct_answersDump.diabetes != null && ct_answersDump.diabetes.weight != null)
            {
                // The weight is read from the diabetes section and, like exercise, is copied into
                // the description text without conversion.
                snomedCodes.Add(new SnomedFileBackData("107647005", "Patient Weight", "Patient Weight : " + (string)ct_answersDump.diabetes.weight.Value + ". (external data entered by patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Alcohol State
            if (ct_answersDump.alcohol != null && ct_answersDump.alcohol.alcohol_state == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("219006", "Alcohol State", "Patient drinks alcohol. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Alcohol Unit State
            int units = 0;
            if (ct_answersDump.alcohol != null && ct_answersDump.alcohol.units != null)
            {
                // Works like the cigarette parse: for example "8" gives 8, which only satisfies
                // the 7 to 9 band, while "abc" leaves 0.
                Int32.TryParse(ct_answersDump.alcohol.units.Value, out units);
            }

            // The unit bands are also disjoint: exactly 1, exactly 2, 3 to 6, 7 to 9, and 10 or
            // more. A count can therefore add at most one drinker entry.
            if (units == 1)
            {
                snomedCodes.Add(new SnomedFileBackData("266917007", "Trivial Drinker", "The patient drinks 1 unit a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (units > 1 && units <= 2)
            {
                snomedCodes.Add(new SnomedFileBackData("160575005", "Light Drinker", "The patient drinks 1 to 2 units a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (units > 2 && units < 7)
            {
                snomedCodes.Add(new SnomedFileBackData("160576006", "Moderate Drinker", "The patient drinks 2 to 6 units a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (units >= 7 && units < 10)
            {
                snomedCodes.Add(new SnomedFileBackData("160577002", "Heavy Drinker", "The patient drinks 7 to 9 units a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }
            if (units >= 10)
            {
                snomedCodes.Add(new SnomedFileBackData("160578007", "Very Heavy Drinker", "The patient drinks 10 or more units a day. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Carer 
            if (ct_answersDump.carer != null && ct_answersDump.carer.carer_state == "true")
            {
                snomedCodes.Add(new SnomedFileBackData("133932002", "Carer State", "Patient is a carer. (external data entered by Patient)", fileBackAsComment ? "Comment" : "Problem"));
            }

            // Returns an empty array, not null, when no check matched.
            return snomedCodes.ToArray();
        }
    }
}
