/*
 * Selects which aggregate a scalar query returns; NoScalar (0) requests none.
 */
using System.Runtime.Serialization;

namespace IoT
{
   [DataContract]
   public enum ScalarResult
   {
      [EnumMember]
      NoScalar = 0,
      [EnumMember]
      Count = 1,
      [EnumMember]
      Max = 2,
      [EnumMember]
      Min = 3,
      [EnumMember]
      Average = 4
   }
}
