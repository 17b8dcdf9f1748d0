/*
 * Holds long constants for size units: the bit units grow by factors of 1000 and the byte units by
 * factors of 1024, so Terabyte is 1024^4 = 1099511627776, which does not fit in an int.
 */
namespace CA.Core
{
    /// <summary>
    /// Data sizes. Binary (powers of 2) and decimal (powers of 10).
    /// </summary>
    public static class DataSize
    {
        public const long Kilobit = 1000;                 // 1000^1
        public const long Megabit = 1000000;              // 1000^2
        public const long Gigabit = 1000000000;           // 1000^3
        public const long Terabit = 1000000000000;        // 1000^4

        public const long Kilobyte = 1024;                // 1024^1
        public const long Megabyte = 1048576;             // 1024^2
        public const long Gigabyte = 1073741824;          // 1024^3
        public const long Terabyte = 1099511627776;       // 1024^4
    }
}
