/*
 * Envelope pairing a runtime type's full name with that object's JSON, for mixed-type lists.
 */
namespace DesktopClient.Views.Controls
{
  using System;
  using System.Runtime.Serialization;

  [DataContract]
  public class NotificationSerializationContainer
  {
    [DataMember]
    public String TypeName { get; set; }
    [DataMember]
    public String NotificationData { get; set; }
  }
}
