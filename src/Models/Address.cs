/*
 * Plain address data nested in Organisation. With no XML attributes, XmlSerializer maps each
 * property to an element with exactly the same name.
 */
namespace IntegrateEmisWebService.Models
{
    public class Address
    {
        public int DBID { get; set; }
        public System.Guid GUID { get; set; }
        public string HouseNameFlat { get; set; }
        public string Street { get; set; }
        public string Village { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string PostCode { get; set; }
    }
}
