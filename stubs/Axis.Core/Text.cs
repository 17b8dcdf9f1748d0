// Stand-in for the maker's core library (Axis.Core.Text).
using System;

namespace Axis.Core.Text
{
    public static class Txt
    {
        public static string I(FormattableString formattable) => FormattableString.Invariant(formattable);
    }
}
