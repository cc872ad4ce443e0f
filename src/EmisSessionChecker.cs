/*
 * Keeps one EMIS session alive for each configured integration, in a loop that wakes every five
 * minutes or when the shared monitor is pulsed. Each pass reads the integration list from the
 * global settings. An integration with no session id or no COM object is initialised and logged
 * on, and the new connection and its last-used time are written back to the settings. An
 * integration whose session has been idle for more than 300 seconds is probed with a
 * booked-patients query. The probe either refreshes its last-used time or clears the session so
 * that the next pass logs on again.
 */
using System;
using System.Collections.Generic;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using Integrate.SharedSchemas.Utils;
using IntegrateEmisWebService.Enums;
using EM_PACC;

namespace IntegrateEmisWebService
{
    class EmisSessionChecker
    {
        /// <summary>
        /// Receives the progress, debug and error messages from each pass.
        /// </summary>
        private readonly Log _runningLog;
        /// <summary>
        /// Shared settings store: connections and last-used times are read from it, and new
        /// sessions, cleared sessions and last-used times are written back to it by TsId.
        /// </summary>
        private readonly EmisGlobalSettings _globalSettings;

        /// <summary>
        /// Only keeps the two dependencies; nothing runs until Start is called.
        /// </summary>
        public EmisSessionChecker(Log log, EmisGlobalSettings globalSettings)
        {
            _runningLog = log;
            _globalSettings = globalSettings;
        }

        /// <summary>
        /// Occupies the calling thread, returning only when StopThreads is seen after a wake-up.
        /// Errors for one integration are caught and logged, so the loop moves on to the next
        /// integration.
        /// </summary>
        public void Start()
        {
            while (true)
            {
                // Monitor.Wait must be called while holding this lock. Holding it for the whole
                // pass also blocks any other code that locks the same object while sessions are
                // being changed.
                lock (IntegrateServiceMonitor.Instance.LockObject)
                {
                    // Wait releases the lock while sleeping and takes it back before returning,
                    // after five minutes or earlier if another thread pulses the object; the stop
                    // flag is checked only after this wake-up.
                    System.Threading.Monitor.Wait(IntegrateServiceMonitor.Instance.LockObject, TimeSpan.FromMinutes(5));
                    if (IntegrateServiceMonitor.Instance.StopThreads)
                        return;

                    _runningLog.LogMessage("EmisSessionChecker", "Initiating the process to maintain EMIS connection");
                    List<Schemas.IntegrationSettings> intSettings;
                    // The list is read again on every pass.
                    _globalSettings.GetIntegrationSettings(out intSettings);

                    _runningLog.DebugLogMessage("EmisSessionChecker", "There are: " + intSettings.Count.ToString() + " integration settings in 'intSettings'");

                    // -- For each connection
                    foreach (var integration in intSettings)
                    {

                        // Logs every integration field except the password, which is masked.
                        _runningLog.DebugLogMessage("EmisSessionChecker", "Integration #: " + integration.CId +
                                " details:  { integration_id: " + integration.TsId +
                                ", Type: " + integration.Type +
                                ", IP: " + integration.IP +
                                ", UCI: " + integration.UCI +
                                ", VolumeGroup: " + integration.VolumeGroup +
                                ", DatabaseName: " + integration.DatabaseName +
                                ", SupplierId: " + integration.SupplierId +
                                ", UserName: " + integration.UserName +
                                ", Password: ********" +
                                ", lastUsed: " + integration.LastUsed + " }");

                        // -- If there is no connection to EMIS then start one
                        if (integration.SessionId == null || integration.emcom == null)
                        {
                            // A missing session id or a missing COM object each count as having no
                            // connection.
                            _runningLog.LogMessage("EmisSessionChecker", "int#: " + integration.CId + " integration_id: " + integration.TsId + "  No current active connection. Bootstrapping.");

                            try // -- Establish the session with EMIS
                            {
                                // A new COM object is created for each attempt and is stored only
                                // after a successful logon.
                                IPatientAccessEMISWebV4_1 em = new PatientAccessEMISWebV4_1Class();

                                object loginId;
                                object logonOutcome;
                                object logonError;

                                // initOutcome arrives as an object and is parsed as text; any
                                // value that is not an integer goes to the InvalidOutcomeException
                                // branch, which the catch below logs.
                                em.InitializeWithID(2, integration.IP, integration.UCI, integration.VolumeGroup, integration.DatabaseName, integration.SupplierId, out _, out _, out _, out loginId, out object initError, out object initOutcome, out object sessionId);
                                if (Int32.TryParse(initOutcome.ToString(), out var initOutcomeCode))
                                {
                                    // LicenceAlreadyInUse is accepted the same way as Succeeded,
                                    // so logon still goes ahead when the licence is already held.
                                    if (initOutcomeCode.Equals((int)InitializeWithIdOutcome.Succeeded) || initOutcomeCode.Equals((int)InitializeWithIdOutcome.LicenceAlreadyInUse))
                                    {
                                        // -- Logon to EMIS
                                        var username = integration.UserName;
                                        var password = integration.Password;

                                        // loginId comes from InitializeWithID and is cast to
                                        // string; the session id stored below also comes from
                                        // InitializeWithID, not from Logon.
                                        em.Logon((string)loginId, username, password, out _, out logonError, out logonOutcome);
                                        // A refused logon goes to the catch below, and no connection is stored.
                                        if (!Int32.TryParse(logonOutcome?.ToString(), out var logonCode) || logonCode != (int)LogonOutcome.Succeeded)
                                            throw new InvalidOutcomeException($"EMIS Logon failed. Outcome: {logonOutcome}  Error:\n" + logonError);

                                        // Stores the COM object and session id against TsId, then
                                        // marks the integration as used now; the success flags are
                                        // not checked.
                                        _globalSettings.UpdateEmisConnection(integration.TsId, em, (string)sessionId, out var success);
                                        _globalSettings.UpdateIntegrationLastUsed(integration.TsId, out success);
                                        _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId, "  EMIS connection established successfully.");
                                    }
                                    else
                                    {
                                        // Nothing is stored on this path.
                                        _runningLog.LogError("EmisSessionChecker", integration.CId, integration.TsId, "  EMIS connection failed.  Error:\n" + initError);
                                        _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId,
                                            $"  EMIS InitializeWithID failed. Outcome: {initOutcome} - {(initOutcomeCode.GetEnumDisplayValue<InitializeWithIdOutcome>())}  Error:\n" + initError);
                                    }
                                }
                                else
                                {
                                    throw new InvalidOutcomeException($"EMIS InitializeWithID returned an invalid outcome: {initOutcome}");
                                }
                                // Skips the keep-alive check for an integration that was handled
                                // by the bootstrap branch in this pass.
                                continue; // -- Start next connection immediately
                            }
                            catch (Exception e)
                            {
                                // Catches COM failures, a non-integer init outcome and a refused
                                // logon; nothing is stored in any of these cases.
                                _runningLog.LogError("EmisSessionChecker", integration.CId, integration.TsId, "  An unexpected error occurred while trying to establish a connection with EMIS.  Error:\n" + e);
                                continue; // -- Continue to next connection
                            }
                        }
                        _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId, "  Current connection is active. Keeping it alive.");

                        // The elapsed seconds are truncated to an integer before the comparison:
                        // 300.9 s becomes 300 and is skipped, while 301.2 s becomes 301 and is
                        // probed.
                        if ((int)(DateTime.Now - _globalSettings.ReadIntegrationLastUsed(integration.TsId)).TotalSeconds > 300)
                        {
                            _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId + "  Last connection older than 300 seconds!");
                            try // -- Check EMIS connection
                            {
                                // A small booked-patients query on the stored session serves as
                                // the liveness probe.
                                integration.emcom.GetBookedPatients(integration.SessionId, 5, 1, out _, out var error, out var outcomecode);
                                
                                if (Int32.TryParse((string)outcomecode, out var emOutcome))
                                {
                                    // OutcomeNotAvailable is treated like Succeeded and also
                                    // refreshes the last-used time.
                                    if (emOutcome.Equals((int)GetBookedPatientsOutcome.Succeeded) || emOutcome.Equals((int)GetBookedPatientsOutcome.OutcomeNotAvailable))
                                    {
                                        _globalSettings.UpdateIntegrationLastUsed(integration.TsId, out var success);
                                        _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId + " Successfully retrieved EMIS data.");
                                    }
                                    else
                                    {
                                        _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId + " EMIS GetBookedPatients failed. Outcome:" + emOutcome.GetEnumDisplayValue<GetBookedPatientsOutcome>() + "  Error:\n" + error);
                                        // Having no patients in the window still proves the session; any other
                                        // outcome clears it, as the catch below does, so the next pass logs on again.
                                        if (!emOutcome.Equals((int)GetBookedPatientsOutcome.NoPatientFound))
                                            _globalSettings.UpdateIntegrationSession(integration.TsId, null, out var success);
                                    }
                                }
                                else
                                {
                                    // A non-integer outcome is turned into an exception, so the
                                    // catch below clears the session.
                                    throw new InvalidOutcomeException($"EMIS BookAppointment returned an invalid outcome: {outcomecode}");
                                }

                            }
                            catch (Exception e)
                            {
                                _runningLog.LogError("EmisSessionChecker", integration.CId, integration.TsId, "   An unexpected error occurred while trying to establish a connection with EMIS.  Error:\n" + e);
                                // Clearing the session makes the next pass treat this connection
                                // as disconnected and log on again.
                                _globalSettings.UpdateIntegrationSession(integration.TsId, null, out var success);
                            }
                        }
                        else
                        {
                            _runningLog.LogMessage("EmisSessionChecker", integration.CId, integration.TsId + "  Last connection younger than 300 seconds. Nothing to do!");
                        }
                    }
                    // With an empty list the loop above does nothing, and this message is the only
                    // sign of the pass.
                    if (intSettings.Count == 0)
                    {
                        _runningLog.LogMessage("EmisSessionChecker", "No connections available... :'( ");
                    }
                    // The lock is released at the end of this block, and the next Wait starts the
                    // next cycle.
                    _runningLog.LogMessage("EmisSessionChecker", "Processing complete. Re-attempting the operation in 305 seconds.");
                }
            }
        }
    }
}
