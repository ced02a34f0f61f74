using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AcarsLib.SimObjects.BglReader
{
    /// <summary>
    /// Used to retrieve localized strings based on the en-us.locPak found within the msfs folder
    /// </summary>
    public class LocalizedStrings
    {
        /// <summary>
        /// The Json object from the locpak file
        /// </summary>
        private readonly JObject json;

        /// <summary>
        /// Retrieves a new <see cref="LocalizedStrings"/> object
        /// </summary>
        public LocalizedStrings(string fsBaseFolder)
        {
            // With no folder or no string table the object is built with json left null, and
            // GetStringValue returns "".
            if (string.IsNullOrEmpty(fsBaseFolder) || !File.Exists(Path.Combine(fsBaseFolder, "en-US.locPak")))
            {
                return;
            }

            using (Stream s = File.Open(Path.Combine(fsBaseFolder, "en-US.locPak"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(s))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                json = JObject.Load(reader);
            }
        }

        /// <summary>
        /// Gets the english string value of the specified string key
        /// </summary>
        public string GetStringValue(string key)
        {
            // Missing file, package, strings table or key returns an empty string instead of null.
            return (string) json?["LocalisationPackage"]?["Strings"]?[key] ?? "";
        }
    }
}
