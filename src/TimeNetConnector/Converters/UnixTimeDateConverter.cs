/*
 * Converts a Unix timestamp in seconds to a short date string for WPF bindings, and a DateTime
 * back to seconds. Convert formats with the culture of a freshly started thread instead of the
 * culture passed in.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Data;
using Time.NETConnector.Dto;

namespace TimeNetConnector.Converters
{
    public class UnixTimeDateConverter : IValueConverter
    {
        public Object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed long; anything else throws InvalidCastException.
            long timestamp = (long)value;

            Thread.CurrentThread.CurrentCulture.ClearCachedData();

            // The new thread's default culture is read into the culture parameter, and Join
            // ensures it is assigned before formatting.
            var thread = new Thread(() =>
            {
                culture = Thread.CurrentThread.CurrentCulture;
            });
            thread.Start();
            thread.Join();

            return DtoHelper<SportEventDto>.UnixTimestampSecondsToDateTime(timestamp).ToString(culture.DateTimeFormat.ShortDatePattern);
        }

        public Object ConvertBack(Object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DtoHelper<SportEventDto>.DateTimeToUnixSecondsTimestamp((DateTime)value);
        }
    }
}
