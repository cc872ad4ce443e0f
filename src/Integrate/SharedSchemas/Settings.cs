using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integrate.SharedSchemas
{
    public class Site
    {
        public string Name { get; set; }

        public static List<Site> StringListToSiteList(List<string> siteNames)
        {
            return siteNames.Select(name => new Site { Name = name }).ToList();
        }
    }

    public class BaseRunningSettings
    {
        public List<Site> Sites { get; set; }
        public int Port { get; set; }
        public bool DataAnalyticsEnabled { get; set; }
    }
}

namespace Integrate.SharedSchemas.ServiceManagement
{
    public enum MivabexServices
    {
        EmisWeb
    }

    /// <summary>
    /// The contents of a service's settings file.
    /// </summary>
    public class PmsServiceSettings
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public MivabexServices Service { get; set; }
        public int Port { get; set; }
        public string[] Sites { get; set; } = new string[0];
        public bool Debug { get; set; }
        public bool DataAnalyticsEnabled { get; set; }
    }
}

namespace Integrate.SharedSchemas.Enums
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// ARRIVED and DIDNTARRIVED are the statuses sent to the practice system; 0 to 6 are the
    /// results that an arrival or sent-in request reports.
    /// </summary>
    public enum ArrivalStatus
    {
        [Display(Name = "Success")]
        Success = 0,
        [Display(Name = "Appointment deleted in the practice system")]
        AppointmentDeleted = 1,
        [Display(Name = "Appointment status not allowed")]
        StatusNotAllowed = 2,
        [Display(Name = "Partial success")]
        PartialSuccess = 3,
        [Display(Name = "Appointment status not yet available")]
        StatusNotYetAvailable = 4,
        [Display(Name = "Try again")]
        TryAgain = 5,
        [Display(Name = "Unknown failure")]
        UnknownFailure = 6,
        ARRIVED = 7,
        DIDNTARRIVED = 8
    }
}

namespace Integrate.SharedSchemas.Utils
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Reflection;

    public static class EnumExtensions
    {
        /// <summary>
        /// The display name of the member with that value, else its name, else the number.
        /// </summary>
        public static string GetEnumDisplayValue<T>(this int value) where T : struct
        {
            var name = Enum.GetName(typeof(T), value);
            if (name == null)
            {
                return value.ToString();
            }

            return typeof(T).GetField(name).GetCustomAttribute<DisplayAttribute>()?.GetName() ?? name;
        }
    }
}
