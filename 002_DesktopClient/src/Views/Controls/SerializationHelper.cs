/*
 * Wraps the DataContract serializers behind one object: each method picks
 * DataContractJsonSerializer when json is true and DataContractSerializer otherwise. The string
 * methods go through UTF-8 text and log failures, returning an empty string, null or a default.
 * The gzip pair works on compressed bytes and lets exceptions propagate, and the file pair reads
 * and writes whole files. SerializeNotifications and DeserializeNotifications store a mixed list
 * by wrapping each item's JSON with its runtime type name.
 */
namespace DesktopClient.Views.Controls
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Runtime.Serialization;
  using System.Runtime.Serialization.Json;
  using System.Text;
  using System.IO.Compression;
  using DesktopClient.Model;

  public class SerializationHelper
  {
    /// <summary>
    /// Global serialization (and deserialization) helper
    /// </summary>
    public static SerializationHelper Instance = new SerializationHelper();

    protected SerializationHelper()
    {
    }

    /// <summary>
    /// Serializes against the compile-time type T. A derived instance whose type is not a known
    /// type of T makes the serializer throw, which the overload below turns into an empty string.
    /// </summary>
    public string Serialize<T>(T obj, bool json = false)
    {
      return this.Serialize(typeof(T), obj, json);
    }

    public string Serialize(Type type, object obj, bool json = false)
    {
      try {
        var serializer = json ?
          (XmlObjectSerializer)new DataContractJsonSerializer(type) :
          (XmlObjectSerializer)new DataContractSerializer(type);
        using (var memoryStream = new MemoryStream()) {
          serializer.WriteObject(memoryStream, obj);
          // Both serializers write UTF-8 to the stream, so this text is what Deserialize turns
          // back into the same bytes.
          return Encoding.UTF8.GetString(memoryStream.ToArray());
        }
      }
      catch (Exception error) {
        ExceptionManager.Error(error, "SerializerHelper", "Cannot serialize object of type " + type);
        return string.Empty;
      }
    }


    /// <summary>
    /// A failure, empty input or a result of another type all give defaultValue, which is null
    /// unless supplied.
    /// </summary>
    public T Deserialize<T>(string value, T defaultValue = null, bool json = false) where T : class
    {
      T result = this.Deserialize(typeof(T), value, json) as T;
      if (result == null) {
        result = defaultValue;
      }
      return result;
    }


    public object Deserialize(Type type, string value, bool json = false)
    {
      // Null or empty text returns null without logging.
      if (String.IsNullOrEmpty(value)) {
        return null;
      }
      try {
        var serializer = json ?
          (XmlObjectSerializer)new DataContractJsonSerializer(type) :
          (XmlObjectSerializer)new DataContractSerializer(type);
        using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(value))) {
          return serializer.ReadObject(memoryStream);
        }
      }
      catch (Exception error) {
        ExceptionManager.Error(error, "SerializerHelper", "Cannot deserialize value", value);
        return null;
      }
    }


    /// <summary>
    /// Each item is serialized with its runtime type rather than T, so fields of derived classes
    /// are kept. The list of envelopes is then serialized as JSON, giving JSON strings nested
    /// inside JSON.
    /// </summary>
    public string SerializeNotifications<T>(IList<T> notifications) where T : class
    {
      var container = notifications.Select(notification => new NotificationSerializationContainer {
        TypeName = notification.GetType().FullName,
        NotificationData = this.Serialize(notification.GetType(), notification, json: true),
      }).ToList();
      return this.Serialize(container, json: true);
    }


    public List<T> DeserializeNotifications<T>(string data) where T : class
    {
      var result = new List<T>();
      // Unreadable or empty data yields the empty default list, so the result is then empty.
      var container = this.Deserialize<List<NotificationSerializationContainer>>(data, new List<NotificationSerializationContainer>(), json: true);
      foreach (var item in container) {
        // TypeName is a full name without an assembly, which Type.GetType resolves only from this
        // assembly and the core library. Entries whose type is not found are skipped.
        var componentType = Type.GetType(item.TypeName);
        if (componentType == null) {
          continue;
        }
        // A payload that fails to deserialize, or an object not assignable to T, is added as null.
        var notification = this.Deserialize(componentType, item.NotificationData, json: true) as T;
        result.Add(notification);
      }
      return result;
    }


    /// <summary>
    /// Unlike Serialize, nothing is caught here, so serializer and stream errors reach the caller.
    /// </summary>
    public byte[] GzipSerialize(Type type, object obj, bool json = false)
    {
      var serializer = json ?
        (XmlObjectSerializer)new DataContractJsonSerializer(type) :
        (XmlObjectSerializer)new DataContractSerializer(type);
      using (var initialStream = new MemoryStream()) {
        serializer.WriteObject(initialStream, obj);
        initialStream.Seek(0, SeekOrigin.Begin);
        var resultStream = new MemoryStream();
        // The gzip stream must be disposed before ToArray so that it writes its final block and
        // footer; ToArray still works on the closed memory stream.
        using (var gzipStream = new GZipStream(resultStream, CompressionMode.Compress)) {
          initialStream.CopyTo(gzipStream);
        }
        return resultStream.ToArray();
      }
    }


    /// <summary>
    /// Null or empty input returns null. Otherwise the bytes are fully decompressed into memory,
    /// rewound and read, and any error reaches the caller.
    /// </summary>
    public object GzipDeserialize(Type type, byte[] value, bool json = false)
    {
      if (value == null || value.Length == 0) {
        return null;
      }
      using (MemoryStream memoryStream = new MemoryStream()) {
        using (var gzipStream = new GZipStream(new MemoryStream(value), CompressionMode.Decompress)) {
          gzipStream.CopyTo(memoryStream);
        }
        memoryStream.Seek(0, SeekOrigin.Begin);
        var serializer = json ?
          (XmlObjectSerializer)new DataContractJsonSerializer(type) :
          (XmlObjectSerializer)new DataContractSerializer(type);
        {
          return serializer.ReadObject(memoryStream);
        }
      }
    }


    /// <summary>
    /// Serializes into memory first. A failure is logged and returns before the file is opened, so
    /// an existing file stays unchanged. On success FileMode.Create replaces the whole file.
    /// </summary>
    public void SerializeToFile<T>(string filename, T obj, bool json = false)
    {
      byte[] data;
      using (var ms = new MemoryStream()) {
        try {
          XmlObjectSerializer serializer = json ?
            (XmlObjectSerializer)new DataContractJsonSerializer(typeof(T)) :
            (XmlObjectSerializer)new DataContractSerializer(typeof(T));
          serializer.WriteObject(ms, obj);
          data = ms.ToArray();
        }
        catch (Exception error) {
          Log.Warning(error, "SerializerHelper", "Cannot serialize object of type " + typeof(T));
          return;
        }
      }
      using (FileStream fs = File.Open(filename, FileMode.Create)) {
        fs.Write(data, 0, data.Length);
      }
    }


    /// <summary>
    /// A missing file gives default(T). A failure to read or convert the content is logged and also
    /// gives default(T). An error while opening the file, such as a lock held elsewhere, is thrown
    /// to the caller.
    /// </summary>
    public T DeserializeFromFile<T>(string filename, bool json = false)
    {
      if (!File.Exists(filename)) {
        return default(T);
      }
      FileStream fs = File.Open(filename, FileMode.Open);
      try {
        XmlObjectSerializer serializer = json ?
          (XmlObjectSerializer)new DataContractJsonSerializer(typeof(T)) :
          (XmlObjectSerializer)new DataContractSerializer(typeof(T));
        return (T)serializer.ReadObject(fs);
      }
      catch (Exception error) {
        Log.Warning(error, "SerializerHelper", "Cannot deserialize object of type " + typeof(T));
      }
      finally {
        if (fs != null) fs.Dispose();
      }
      return default(T);
    }

  }
}
