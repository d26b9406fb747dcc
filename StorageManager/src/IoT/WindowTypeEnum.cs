/*
 * Names two window kinds, Element and TimeSpan, as plain enum values.
 */
using System;

namespace IoT
{
    public enum WindowTypeEnum
    {
        Element,
        TimeSpan
    }

}
