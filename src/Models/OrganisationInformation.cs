/*
 * XmlSerializer classes for the organisation information document, rooted at
 * OrganisationInformation in the MedicalRecord namespace given in XmlRoot. The root holds three
 * wrappers, for organisations, users and location types, and each wrapper holds repeated child
 * elements in a List. Classes without XmlElement attributes, such as User, DoctorRole, Location
 * and LocationType, rely on element names matching their property names exactly.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace IntegrateEmisWebService.Models
{
    [XmlRoot(ElementName = "OrganisationInformation", Namespace = "http://www.e-mis.com/emisopen/MedicalRecord")]
    public class OrganisationInformation
    {
        /// <summary>
        /// The wrapper properties are single objects; the repeated items sit in each wrapper's List
        /// property.
        /// </summary>
        [XmlElement("OrganisationList")]
        public OrganisationList OrganisationList { get; set; }
        [XmlElement("UserList")]
        public UserList UserList { get; set; }
        [XmlElement("LocationTypeList")]
        public LocationTypeList LocationTypeList { get; set; }
    }

    [XmlRoot(ElementName = "OrganisationList")]
    public class OrganisationList
    {
        [XmlElement("Organisation")]
        public List<Organisation> Organisation { get; set; }
    }

    public class UserList
    {
        [XmlElement("User")]
        public List<User> User { get; set; }
    }

    public class LocationTypeList
    {
        [XmlElement("LocationType")]
        public List<LocationType> LocationType { get; set; }
    }

    public class Organisation
    {
        [XmlElement("DBID")]
        public long DBID { get; set; }
        [XmlElement("RefID")]
        public long RefID { get; set; }
        [XmlElement("GUID")]
        public Guid GUID { get; set; }
        [XmlElement("LocationName")]
        public string LocationName { get; set; }
        [XmlElement("NationalCode")]
        public string NationalCode { get; set; }
        /// <summary>
        /// The XML element LocationTypeID maps to the property LocationTypeId, so the Id/ID
        /// spelling differs between the XML and the code.
        /// </summary>
        [XmlElement("LocationTypeID")]
        public LocationTypeId LocationTypeId { get; set; }
        [XmlElement("Address")]
        [JsonProperty("Address")]
        public Address Address { get; set; }
        [XmlElement("Telephone1")]
        public string Telephone1 { get; set; }
        [XmlElement("Email")]
        public string Email { get; set; }
        [XmlElement("Fax")]
        public string Fax { get; set; }
    }

    public class LocationTypeId
    {
        [XmlElement("DBID")]
        public long DBID { get; set; }

        [XmlElement("RefID")]
        public long RefID { get; set; }

        [XmlElement("GUID")]
        public Guid GUID { get; set; }
    }

    public class User
    {
        /// <summary>
        /// These properties carry no attributes, so the XML must use exactly these names with the
        /// same casing, such as DBID and FirstNames.
        /// </summary>
        public long DBID { get; set; }
        public long RefID { get; set; }
        public Guid GUID { get; set; }
        public string Mnemonic { get; set; }
        public string PCSUser { get; set; }
        public string ActiveEMISUser { get; set; }
        public string Title { get; set; }
        public string FirstNames { get; set; }
        public string LastName { get; set; }
        public Category Category { get; set; }
        public string NationalCode { get; set; }
        public string GmcCode { get; set; }
        public string Scripts { get; set; }
        public string Consulter { get; set; }
        public string ContractStart { get; set; }
        public string ContractualRelationship { get; set; }
        /// <summary>
        /// Read from an element named Role after the property; the XmlRoot on DoctorRole does not
        /// apply while it is nested.
        /// </summary>
        public DoctorRole Role { get; set; }
        public int WaitingTime { get; set; }
    }

    [XmlRoot(ElementName = "Role")]
    public class DoctorRole
    {
        public long DBID { get; set; }
        public long RefID { get; set; }
        public Location Location { get; set; }
    }

    public class Location
    {
        public long DBID { get; set; }
        public long RefID { get; set; }
        public Guid GUID { get; set; }
    }

    public class LocationType
    {
        public long DBID { get; set; }
        public long RefID { get; set; }
        public Guid GUID { get; set; }
        public string Description { get; set; }
    }
}
