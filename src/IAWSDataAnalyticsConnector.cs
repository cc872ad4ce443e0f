/*
 * Contract for asynchronously sending a batch of medical record wrappers to data analytics.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using IntegrateEmisWebService.Models;

namespace IntegrateEmisWebService
{
    public interface IAWSDataAnalyticsConnector
    {
        Task Send(List<MedicalRecordsWrapper> dataToSend);
    }
}
