using AcarsLib.Enums;
using System.Runtime.Serialization;

namespace Acars.Config
{
    /// <summary>
    /// The DataContract and DataMember names set the stored configuration format. Renaming them
    /// stops existing configuration files from loading into these fields.
    /// </summary>
    [DataContract(Name = "AcarsConfiguration", Namespace = "http://schemas.vatools.example/acars/config")]
    public class App
    {
        /// <summary>
        /// With EmitDefaultValue false, a default or null value is left out when written.
        /// </summary>
        [DataMember(Name = "ApiVersion", EmitDefaultValue = false)]
        public ApiVersion ApiVersion;

        [DataMember(Name = "AirlineUrl", EmitDefaultValue = false)]
        public string AirlineUrl = "";

        [DataMember(Name = "ApiKey", EmitDefaultValue = false)]
        public string ApiKey = "";

        [DataMember(Name = "UpdateCheckBeta")]
        // indicates whether or not we should look for a pre-release / beta update.
        public bool UpdateCheckBeta;

        [DataMember(Name = "CheckSceneryUpdate")]
        /** Whether or not we should auto-check for an update for Scenery
        */
        public bool CheckSceneryUpdate;
    }
}
