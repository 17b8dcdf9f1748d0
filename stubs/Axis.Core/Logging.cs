// Stand-in for the maker's core library (Axis.Core.Logging): writes each message as one line to standard error.
using System;
using System.Globalization;

namespace Axis.Core.Logging
{
    public static class Log
    {
        public static void Debug(object message, params object[] args) => Write("DEBUG", message, args);

        public static void Info(object message, params object[] args) => Write("INFO", message, args);

        public static void Warn(object message, params object[] args) => Write("WARN", message, args);

        public static void Error(object message, params object[] args) => Write("ERROR", message, args);

        /// <summary>
        /// A FormattableString is formatted with the invariant culture; a string with arguments is
        /// a format string; anything else, a string without arguments included, prints as it is.
        /// </summary>
        private static void Write(string level, object message, object[] args)
        {
            string text = message switch
            {
                FormattableString formattable => formattable.ToString(CultureInfo.InvariantCulture),
                string format when args.Length > 0 => string.Format(CultureInfo.InvariantCulture, format, args),
                _ => Convert.ToString(message, CultureInfo.InvariantCulture)
            };
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {text}");
        }
    }
}
