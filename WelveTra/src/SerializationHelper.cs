/*
 * Turns objects into a MemoryStream and back using one of three formats: binary, plain text for
 * strings, or XML with a fixed "VPNElements" root. Serialize and DeSerialize share one static
 * lock, so only one conversion runs at a time across the process. XML conversions obtain their
 * XmlSerializer from XmlSerializerWithCache, keyed by type and root name. Both methods tolerate
 * null or empty input: Serialize returns an empty stream and DeSerialize returns null.
 */
using System.Xml.Serialization;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using System.Text;
using System;

namespace WelveTra
{
    //This code caches XmlSerializers created, instead of re-creating them everytime
    [Serializable()]
    [XmlRoot("VPNElements")]
    public static class XmlSerializerWithCache
    {
        /// <summary>
        /// Has no lock of its own. The shown callers reach Create only inside SerializationHelper's
        /// _syncRoot lock.
        /// </summary>
        private static readonly Dictionary<string, XmlSerializer> cache =
            new Dictionary<string, XmlSerializer>();

        /// <summary>
        /// XmlSerializer instances built with an XmlRootAttribute are not reused by the framework,
        /// so this method keeps one per type and root name. Note that the cached entry ignores
        /// other root settings such as IsNullable.
        /// </summary>
        public static XmlSerializer Create(Type type, XmlRootAttribute root)
        {
            //this enables future caching
            string typeKey = String.Format(CultureInfo.InvariantCulture,
                "{0}:{1}",
                type,
                root.ElementName);

            // The key is the type's full name, a colon and the root name. For example, a type
            // WelveTra.Foo with root "VPNElements" gives "WelveTra.Foo:VPNElements".
            if (!cache.ContainsKey(typeKey))
            {
                cache.Add(typeKey, new XmlSerializer(type, root));
            }

            return cache[typeKey];
        }
    }
    public class SerializationHelper
    {
        public SerializationHelper()
        {
        }

        private static object _syncRoot = new Object();
        /// <summary>
        /// Returns a new stream that the caller owns. A null instance, or a PlainText request for a
        /// type other than string or StringBuilder, gives an empty stream.
        /// </summary>
        public static MemoryStream Serialize(object instance, SerializationType serializationType, System.Text.Encoding encoding)
        {
            lock (_syncRoot)
            {
                //Object representation
                MemoryStream objectStream = new MemoryStream();
                if (instance != null)
                {
                    //Preserve the type of the object we are receiving
                    Type objectType = instance.GetType();
                    switch (serializationType)
                    {
                        //Binary serialization
                        case SerializationType.Binary:
                            BinaryFormatter binFormatter = new BinaryFormatter();
                            binFormatter.Serialize(objectStream, instance);
                            break;
                        //Plain text serialization
                        case SerializationType.PlainText:
                            // Only string and StringBuilder are written, using the given
                            // encoding's bytes of their ToString text. Other types fall through
                            // silently.
                            if (objectType.FullName.ToLower().Equals("system.string") || objectType.FullName.ToLower().Equals("system.text.stringbuilder"))
                            {
                                string str = instance.ToString();
                                byte[] bytes = new byte[str.Length];
                                bytes = encoding.GetBytes(str);
                                objectStream.Write(bytes, 0, bytes.Length);
                                bytes.Initialize();
                            }
                            break;
                        //Xml serialization
                        case SerializationType.XML:
                            XmlRootAttribute xRoot = new XmlRootAttribute();
                            xRoot.ElementName = "VPNElements";
                            xRoot.IsNullable = true;
                            XmlSerializer serializer = XmlSerializerWithCache.Create(objectType, xRoot);
                            try
                            {
                                serializer.Serialize(objectStream, instance);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                            break;
                    }
                }

                // Rewinding the stream lets the caller read it from the start without seeking
                // first.
                if (objectStream != null)
                    if (objectStream.Length > 0)
                        objectStream.Position = 0;
                return objectStream;
            }

        }

        /// <summary>
        /// Returns null for a null or empty stream. objectType is used only for XML. Binary
        /// recovers the type from the stream, and PlainText always yields a string.
        /// </summary>
        public static object DeSerialize(MemoryStream objectStream, SerializationType serializationType, System.Text.Encoding encoding, Type objectType)
        {
            lock(_syncRoot)
            {
                //The object in its correct type format
                object instance = null;
                if (objectStream != null)
                {
                    if (objectStream.Length > 0)
                    {
                        objectStream.Position = 0;
                        switch (serializationType)
                        {
                            //Deserialize a binary object
                            case SerializationType.Binary:
                                BinaryFormatter binFormatter = new BinaryFormatter();
                                instance = binFormatter.Deserialize(objectStream);
                                break;
                            //Deserialize a plain text object
                            case SerializationType.PlainText:
                                // Reads the whole stream and decodes it with the given encoding,
                                // so the encoding must match the one used in Serialize.
                                byte[] bytes = new byte[objectStream.Length];
                                objectStream.Read(bytes, 0, (int)objectStream.Length);
                                instance = encoding.GetString(bytes, 0, bytes.Length);
                                bytes.Initialize();
                                break;
                            //Deserialize an Xml object
                            case SerializationType.XML:
                                XmlRootAttribute xRoot = new XmlRootAttribute();
                                xRoot.ElementName = "VPNElements";
                                xRoot.IsNullable = true;
                                XmlSerializer serializer = XmlSerializerWithCache.Create(objectType, xRoot);
                                try
                                {
                                    objectStream.Position = 0;
                                    instance = serializer.Deserialize(objectStream);
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                                break;
                        }
                    }
                }
                return instance;
            }
        }
    }
}
