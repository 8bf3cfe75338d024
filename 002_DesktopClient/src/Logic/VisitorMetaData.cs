/*
 * Data contract with a comment, an operator name, an optional date and a string tag list, all four
 * serialized by the contract serializers.
 */
namespace DesktopClient.Logic
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [DataContract]
  public class VisitorMetaData
  {
    [DataMember]
    public string Comment { get; set; }
    [DataMember]
    public string ModifiedOperator { get; set; }
    [DataMember]
    public DateTime? ModifiedDate { get; set; }
    [DataMember]
    public List<string> Tags { get; set; }
  }
}
