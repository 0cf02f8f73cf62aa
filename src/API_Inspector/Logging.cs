using log4net.Layout;
using log4net.Layout.Pattern;
using System;
using log4net.Util;
using log4net.Core;
using System.IO;

namespace API_Inspector
{
    // Culture-aware date converter
    public class CultureAwareDatePatternConverter : PatternLayoutConverter
    {
        /// <summary>
        /// The option after %cdate, as in %cdate{d}, is the format string; with none, the culture's
        /// general pattern is used.
        /// </summary>
        protected override void Convert(System.IO.TextWriter writer, LoggingEvent loggingEvent)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Formats the event timestamp in local time using the culture of the logging thread.
            var format = Option ?? "G"; // "G" = general date/time pattern (culture-aware)
            var dt = loggingEvent.TimeStamp;
            // Format using the current culture's date/time conventions
            var formatted = dt.ToString(format, culture);
            writer.Write(formatted);
        }
    }

    /// <summary>
    /// Register as a layout to use %cdate; the plain PatternLayout used in App does not know this
    /// converter.
    /// </summary>
    public class CultureAwarePatternLayout : PatternLayout
    {
        public CultureAwarePatternLayout()
        {
            // 'cdate' => culture date converter
            AddConverter("cdate", typeof(CultureAwareDatePatternConverter));
        }
    }

}
