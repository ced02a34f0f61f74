/*
 * Describes the settings kept in the XML configuration file, read and written through DataContract
 * serialization under the element name AcarsConfiguration.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using AcarsLib.Enums;
using NLog;

namespace Acars.Config
{
    [DataContract(Namespace = "http://schemas.vendor.example/acars/config", Name = "AcarsConfiguration")]
    public class AppConfigXml
    {
        /// <summary>
        /// With EmitDefaultValue false, a member holding its CLR default (0 for the enum or ints,
        /// null for strings) is left out of the written XML.
        /// </summary>
        [DataMember(Name = "ApiVersion", EmitDefaultValue = false), DefaultValue(ApiVersion.Default)]
        public ApiVersion ApiVersion { get; set; }

        [DataMember(Name = "UpdateCheckBeta")]
        public bool UpdateCheckBeta { get; set; }

        [DataMember(Name = "CheckSceneryUpdate")]
        public bool CheckSceneryUpdate { get; set; }

        [DataMember(Name = "AirlineUrl", EmitDefaultValue = false)]
        public string AirlineUrl { get; set; } = "";

        [DataMember(Name = "ApiKey", EmitDefaultValue = false)]
        public string ApiKey { get; set; } = "";

        /// <summary>
        /// The initializer applies to objects made with new; DataContractSerializer does not run it
        /// when reading, so a missing element yields 0.
        /// </summary>
        [DataMember(Name = "RouteInsertionTime", EmitDefaultValue = false), DefaultValue(15)]
        public int RouteInsertionTime { get; set; } = 15;

        [DataMember(Name = "LiveMapUpdateTime", EmitDefaultValue = false), DefaultValue(10)]
        public int LiveMapUpdateTime { get; set; } = 10;
    }
}
