/*
 * Saves and loads objects as XML through DataContractSerializer. Failures are logged and swallowed
 * rather than thrown, so callers must check results themselves. After a failed save the file may
 * be missing or incomplete, and a failed load returns default(T).
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using NLog;

namespace AcarsLib.Utils
{
    public static class Serializer
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static void SerializeDataContract<T>(T serializableObject, string filePath)
        {
            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  "
                };
                // Creates the file, or overwrites an existing one, indenting two spaces per level.
                using (XmlWriter w = XmlWriter.Create(filePath, settings))
                {
                    serializer.WriteObject(w, serializableObject);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        public static T DeserializeDataContract<T>(string fileName)
        {
            T objectOut = default(T);
            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    // A new quotas object applies the library's default limits to the XML being
                    // read.
                    var quotas = new XmlDictionaryReaderQuotas();
                    var reader = XmlDictionaryReader.CreateTextReader(stream, quotas);
                    objectOut = (T)serializer.ReadObject(reader);
                    return objectOut;
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file is treated as nothing saved yet. It returns default(T), which is
                // null for reference types, without logging.
                return objectOut;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return objectOut;
        }
    }
}
