using System.Runtime.Serialization;

namespace IoT
{
   /// <summary>
   /// The numbers are part of the wire contract; renumbering breaks callers that already hold these
   /// values.
   /// </summary>
   [DataContract]
   public enum ScalarResult
   {
      [DataMember]
      NoScalar = 0,
      [DataMember]
      Count = 1,
      [DataMember]
      Max = 2,
      [DataMember]
      Min = 3,
      [DataMember]
      Average = 4
   }
}
