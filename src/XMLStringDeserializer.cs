/*
 * Generic wrapper over XmlSerializer that turns an XML string into an object of type T. Any
 * exception is traced and turned into default(T), which is null for reference types, so callers
 * check the result instead of catching.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Siemens.VirtualCommisioning.SVCCOACommLibManaged
{
    public class XMLStringDeserializer<T>
    {
        public T DeserializeString(string xmlString)
        {
            try
            { 
                T result;
                XmlSerializer serializer = new XmlSerializer(typeof(T));

                using (TextReader xmlReader = new StringReader(xmlString))
                {
                    result = (T)serializer.Deserialize(xmlReader);
                }

                return result;
            }
            catch (System.Exception ex)
            {
                ServiceTracer.TraceError("DeserializeString: Parse XML Exception: {0}", ex.Message);
            }

            return default(T);
        }
    }
}
