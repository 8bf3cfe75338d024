/*
 * Turns objects into byte arrays and back along two paths: a binary formatter path, and a
 * data-contract path that writes XML or, when json is set, JSON. Both paths can pass the
 * serialized bytes through GZip. The decompress flag used on reading must therefore match the
 * compress flag used on writing. The generic Serialize and Deserialize overloads pass typeof(T) to
 * the Type-based ones.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Json;


namespace DesktopClient.RemoteDiagnostics
{
    public static class Serializer2
    {
        /// <summary>
        /// One formatter instance is shared by every binary serialize and deserialize call.
        /// </summary>
        private static readonly BinaryFormatter BinaryFormatter = new BinaryFormatter();

        public static byte[] SerializeBinary<T>(T obj, bool compress = true)
        {
            MemoryStream ms = new MemoryStream();
            BinaryFormatter.Serialize(ms, obj);
            if (!compress)
                return ms.ToArray();

            // Serialize leaves the position at the end, so without this rewind CopyTo would copy
            // nothing into the GZip stream.
            ms.Seek(0, SeekOrigin.Begin);
            MemoryStream zipStream = new MemoryStream();
            // Disposing the GZip stream flushes its final block into zipStream, which is why
            // ToArray is called only after the using block ends.
            using (var gzs = new GZipStream(zipStream, CompressionMode.Compress))
            {
                ms.CopyTo(gzs);
            }
            return zipStream.ToArray();
        }

        public static T DeserializeBinary<T>(byte[] bytes, bool decompress = true)
        {
            MemoryStream ms = new MemoryStream(bytes);
            if (!decompress)
                return (T) BinaryFormatter.Deserialize(ms);

            // The whole GZip payload is inflated into a separate buffer, which is rewound before
            // the formatter reads it.
            MemoryStream unZipedMS = new MemoryStream();
            using (var gzs = new GZipStream(ms, CompressionMode.Decompress))
            {
                gzs.CopyTo(unZipedMS);
            }

            unZipedMS.Seek(0, SeekOrigin.Begin);

            return (T)BinaryFormatter.Deserialize(unZipedMS);
        }

        public static byte[] Serialize<T>(T obj, bool json = false, bool compress = true)
        {
            return Serialize(typeof(T), obj, json, compress);
        }

        public static byte[] Serialize(Type type, object obj, bool json = false, bool compress = true)
        {
            XmlObjectSerializer serializer;
            // When json is false, the XML data-contract serializer is chosen.
            if (!json)
                serializer = new DataContractSerializer(type);
            else
                serializer = new DataContractJsonSerializer(type);
      

            using (MemoryStream serializedObject = new MemoryStream())
            {
                serializer.WriteObject(serializedObject, obj);
                if (!compress)
                    return serializedObject.ToArray();

                // The stream is rewound after WriteObject so that the copy into GZip starts from
                // the first byte.
                serializedObject.Seek(0, SeekOrigin.Begin);
                MemoryStream compressedStream = new MemoryStream();
                using (GZipStream gzs = new GZipStream(compressedStream, CompressionMode.Compress))
                {
                    serializedObject.CopyTo(gzs);
                }
                return compressedStream.ToArray();
            }
        }

        /// <summary>
        /// The result falls back to defaultValue when the bytes are null or empty, or when the
        /// object is not a T. For example, an empty array makes the Type-based overload return
        /// null, and null ?? defaultValue gives defaultValue.
        /// </summary>
        public static T Deserialize<T>(byte[] value, T defaultValue = default(T), bool json = false, bool decompress = true) where T : class
        {
            return Deserialize(typeof(T), value, json, decompress) as T ?? defaultValue;
        }

        public static object Deserialize(Type type, byte[] value, bool json = false, bool decompress = true)
        {
            // Null or empty input returns null before any stream or serializer is created.
            if (value == null || value.Length == 0)
                return null;

            MemoryStream ms;

            if (decompress)
            {
                ms = new MemoryStream();
                using (var gzs = new GZipStream(new MemoryStream(value), CompressionMode.Decompress))
                {
                    gzs.CopyTo(ms);
                }
                ms.Seek(0, SeekOrigin.Begin);
            }
            else
                ms = new MemoryStream(value);
            XmlObjectSerializer serializer;
            if (!json)
                serializer = new DataContractSerializer(type);
            else
                serializer = new DataContractJsonSerializer(type);

            using (ms)
            {
                var res = serializer.ReadObject(ms);
                ms.Dispose();
                return res;
            }
        }
    }
}
