/*
 * Holds the integration's running state: per-TsId integration settings kept inside a
 * RunningSettings object, alongside an empty site list and the fixed port. Callers add entries
 * with NewIntegrationSetting and then read, overwrite, or stamp session, connection and last-used
 * data on them by TsId. Every lookup walks the settings in order and acts on the first entry whose
 * TsId equals the given value. Entries are modified in place, so any reference a caller already
 * holds sees each change.
 */
using System;
using System.Collections.Generic;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;

namespace IntegrateEmisWebService
{
    class EmisGlobalSettings : BaseGlobalSettings
    {
        private readonly Schemas.RunningSettings _runningSettings;
        private readonly List<Schemas.IntegrationSettings> _integrationSettingsList;

        public EmisGlobalSettings()
        {
            IntegrationName = "EMIS-WEB";
            Sites = new List<Site>();
            _integrationSettingsList = new List<Schemas.IntegrationSettings>();

            // Data analytics starts disabled, and the sites and settings lists start empty.
            _runningSettings = new Schemas.RunningSettings
            {
                Sites = Sites,
                Settings = _integrationSettingsList,
                Port = Constants.PortNumber,
                DataAnalyticsEnabled = false
            };
        }

        /// <summary>
        /// No check is made for an existing entry with the same TsId. A duplicate is appended, but
        /// lookups always stop at the earlier entry, so the duplicate is never reached.
        /// </summary>
        public void NewIntegrationSetting(Schemas.IntegrationSettings newIntegrationSettings)
        {
            _runningSettings.Settings.Add(newIntegrationSettings);
        }

        /// <summary>
        /// When nothing matches, the out value is a freshly constructed IntegrationSettings rather
        /// than null, so a caller detects a miss from its contents.
        /// </summary>
        public void GetIntegrationSetting(string tsID, out Schemas.IntegrationSettings returnedIntegrationSettings)
        {
            returnedIntegrationSettings = new Schemas.IntegrationSettings();

            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsID))
                {
                    returnedIntegrationSettings = integrationSetting;
                    break;
                }
            }
        }

        /// <summary>
        /// Hands out the list reference returned by Settings, not a copy, so adding or removing
        /// through it changes the running settings.
        /// </summary>
        public void GetIntegrationSettings(out List<Schemas.IntegrationSettings> integrationSettingsList)
        {
            integrationSettingsList = _runningSettings.Settings;
        }

        public int CountIntegrationSetting()
        {
            return _runningSettings.Settings.Count;
        }

        /// <summary>
        /// Copies the listed fields onto the matching entry. SessionId and emcom are left as they
        /// were, so an established connection survives a settings update. TsId is copied as well,
        /// so later calls must use the new TsId if it changed.
        /// </summary>
        public void UpdateIntegrationSetting(string tsid, Schemas.IntegrationSettings integrationSettings, out bool result)
        {
            result = false;

            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsid))
                {
                    integrationSetting.CId = integrationSettings.CId;
                    integrationSetting.TsId = integrationSettings.TsId;
                    integrationSetting.Type = integrationSettings.Type;
                    integrationSetting.IP = integrationSettings.IP;
                    integrationSetting.UCI = integrationSettings.UCI;
                    integrationSetting.VolumeGroup = integrationSettings.VolumeGroup;
                    integrationSetting.DatabaseName = integrationSettings.DatabaseName;
                    integrationSetting.SupplierId = integrationSettings.SupplierId;
                    integrationSetting.UserName = integrationSettings.UserName;
                    integrationSetting.Password = integrationSettings.Password;
                    // LastUsed is reset to DateTime.MinValue rather than copied from the argument.
                    integrationSetting.LastUsed = DateTime.MinValue;
                    integrationSetting.FileBackAsComment = integrationSettings.FileBackAsComment;
                    integrationSetting.FilterOutVirtualAppointments = integrationSettings.FilterOutVirtualAppointments;
                    result = true;
                    break;
                }
            }
        }

        /// <summary>
        /// result stays false when no entry has the given TsId, and nothing is changed.
        /// </summary>
        public void UpdateIntegrationSession(string tsid, string sessionID, out bool result)
        {
            result = false;

            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsid))
                {
                    integrationSetting.SessionId = sessionID;
                    result = true;
                    break;
                }
            }
        }

        public void UpdateIntegrationLastUsed(string tsid, out bool result)
        {
            result = false;

            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsid))
                {
                    // Stamped with local time from DateTime.Now, not UTC.
                    integrationSetting.LastUsed = DateTime.Now;
                    result = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue for an unknown TsId, which is the same value an entry holds
        /// right after UpdateIntegrationSetting.
        /// </summary>
        public DateTime ReadIntegrationLastUsed(string tsid)
        {
            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsid))
                {
                    return integrationSetting.LastUsed;
                }
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Stores the session id and the API object on the same entry in one pass, so the two stay
        /// paired.
        /// </summary>
        public void UpdateEmisConnection(string tsid, EM_PACC.IPatientAccessEMISWebV4_1 emcom, string sessionID, out bool result)
        {
            result = false;

            foreach (var integrationSetting in _runningSettings.Settings)
            {
                // find setting with matching ts id
                if (integrationSetting.TsId.Equals(tsid))
                {
                    integrationSetting.SessionId = sessionID;
                    integrationSetting.emcom = emcom;
                    result = true;
                    break;
                }
            }
        }
    }
}
