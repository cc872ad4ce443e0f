/*
 * Read-only view of a booked-patients reply's clinician and appointment lists.
 */
using IntegrateEmisWebService.Models;

namespace IntegrateEmisWebService.Interfaces
{
    public interface IBookedPatients
    {
        SessionHolderList SessionHolderList { get; }
        BookedList BookedList { get; }
    }
}
