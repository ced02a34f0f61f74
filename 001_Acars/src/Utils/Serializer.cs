/*
 * Writes an object to an indented XML file with DataContractSerializer and reads one back the same
 * way. Neither method throws: errors are logged, and a failed read returns default(T), which is
 * null for reference types. Callers must check the result before using it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using NLog;

namespace Acars.Utils
{
    public static class Serializer
    {
        public static void SerializeDataContract<T>(T serializableObject, string filePath)
        {
            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                // Two-space indentation keeps the saved file readable when opened by hand.
                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "  "
                };
                // The using block flushes and closes the writer, so the file is complete before
                // the method returns.
                using (var writer = XmlWriter.Create(filePath, settings))
                {
                    serializer.WriteObject(writer, serializableObject);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static T DeserializeDataContract<T>(string fileName)
        {
            // Starts as default(T), so every early exit below returns null for reference types.
            var objectFromFile = default(T);
            var serializer = new DataContractSerializer(typeof(T));
            try
            {
                using (FileStream stream = File.OpenRead(fileName))
                {
                    XmlDictionaryReader reader =
                        XmlDictionaryReader.CreateTextReader(stream, new XmlDictionaryReaderQuotas());
                    objectFromFile = (T) serializer.ReadObject(reader);
                }
            }
            catch (FileNotFoundException)
            {
                // A missing file is treated as "nothing saved yet" and returns the default without
                // logging.
                return objectFromFile;
            }
            catch (Exception exception)
            {
                Logger.Error(exception);
            }

            return objectFromFile;
        }
    }
}
