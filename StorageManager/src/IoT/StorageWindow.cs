/*
 * Pairs a WindowTypeEnum kind with a long Window value.
 */
using System;

namespace IoT
{
    public class StorageWindow
    {
        public WindowTypeEnum Type { get; set; }

        public long Window { get; set; }
    }
}
