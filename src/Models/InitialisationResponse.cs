/*
 * Value type returned by InitializeWithId; as a struct, it is copied on every assignment or
 * return.
 */
namespace IntegrateEmisWebService.Models
{
    internal struct InitialisationResponse
    {
        internal object CDB { get; set; }
        internal string ProductName { get; set; }
        internal string Version { get; set; }
        internal string LoginId { get; set; }
        internal string SessionId { get; set; }
    }
}
