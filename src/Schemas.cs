/*
 * Groups nested types: an appointment status enum with explicit codes 1 to 7, and running settings
 * that hold a list of integration entries. Each entry has connection details, a live interface
 * object, a session id and a last-used time.
 */
using System;
using System.Collections.Generic;
using EM_PACC;
using Integrate.SharedSchemas;

namespace IntegrateEmisWebService
{
    internal class Schemas
    {
        #region APP

        /// <summary>
        /// Each member has an explicit value, so a code stays fixed if members are reordered or
        /// added.
        /// </summary>
        public enum AppointmentStatus
        {
            Booked = 1,
            Arrived = 2,
            SentIn = 3,
            Completed = 4,
            Cancelled = 5,
            DidNotShow = 6,
            WalkedOut = 7,
        }

        #endregion
        #region EMIS

        /// <summary>
        /// Extends the shared base settings with one IntegrationSettings entry per integration.
        /// </summary>
        public class RunningSettings : BaseRunningSettings
        {
            public List<IntegrationSettings> Settings { get; set; }
        } 
        public class IntegrationSettings
        {
            public string CId { get; set; }
            public string TsId { get; set; }
            public string Type { get; set; }
            public string IP { get; set; }
            public string UCI { get; set; }
            public string VolumeGroup { get; set; }
            public string DatabaseName { get; set; }
            public string SupplierId { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            /// <summary>
            /// Holds the connection object, which is kept with SessionId and LastUsed in the same
            /// entry.
            /// </summary>
            public IPatientAccessEMISWebV4_1 emcom { get; set; }
            public string SessionId { get; set; }
            public DateTime LastUsed { get; set; }
            public bool FileBackAsComment { get; set; }
            public bool FilterOutVirtualAppointments { get; set; }
        }
        #endregion
    }
}
