using System.Globalization;
using System.Text;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Protocol
{
    /**
     * One Daldemex ASCII line a trigger, 28 characters:
     * 
     *  index  width  content
     *  0      5      start number, right aligned, blank filled (0 without a start number)
     *  5      1      blank
     *  6      3      timing channel (C0 start, C1 finish, C2..C9 intermediates), left aligned
     *  9      1      blank
     *  10     13     local time of day of the trigger HH:mm:ss.ffff
     *  23     1      blank
     *  24     1      'C' clear, 'D' disqualified, blank for a regular trigger
     *  25     1      'I' inverse trigger, else blank
     *  26     1      first letter of the trigger source when source aware, else blank
     *  27     1      carriage return
     */
    public class DaldemexAsciiSerializer
    {
        private const string _TIME_FORMAT = "HH:mm:ss.ffff";
        private const char _CLEAR_MARK = 'C';
        private const char _DSQ_MARK = 'D';
        private const char _INVERSE_MARK = 'I';

        /// <summary>
        /// A single shared instance is created in the static constructor.
        /// </summary>
        public static DaldemexAsciiSerializer Instance { get; private set; }

        static DaldemexAsciiSerializer()
        {
            Instance = new DaldemexAsciiSerializer();
        }

        private DaldemexAsciiSerializer()
        {
        }

        public string Serialize(TriggerDto trigger, bool inverseAllChannels, bool triggerSourceAware)
        {
            // A missing start number is written as 0.
            int startNumber = trigger.Startnumber == null ? 0 : trigger.Startnumber.StartNumber;
            string channel = trigger.TimingChannel ?? string.Empty;
            // The timestamp is shifted by the trigger's offset to local time. The invariant
            // culture keeps '.' as the fraction separator whatever the machine's locale.
            string time = DtoHelper<TriggerDto>.UnixTimestamp100NanosecondsToDateTime(trigger.Timestamp, trigger.TimeOffset)
                .ToString(_TIME_FORMAT, CultureInfo.InvariantCulture);

            // Only CLEAR and DSQ get a mark. Every other type leaves a blank.
            TriggerType type = TriggerDto.mapTypeString(trigger.Type);
            char typeMark = type == TriggerType.CLEAR ? _CLEAR_MARK : type == TriggerType.DSQ ? _DSQ_MARK : ' ';
            char inverseMark = trigger.Inverse || inverseAllChannels ? _INVERSE_MARK : ' ';
            // Only the upper-cased first character of the source is kept, and only when source
            // awareness is requested.
            char sourceMark = triggerSourceAware && !string.IsNullOrEmpty(trigger.TriggerSource) ? char.ToUpperInvariant(trigger.TriggerSource[0]) : ' ';

            // Taking the start number modulo 100000 and cutting the channel to 3 characters keep
            // the columns at fixed offsets. For example, 123456 is written as 23456.
            return new StringBuilder()
                .Append((startNumber % 100000).ToString(CultureInfo.InvariantCulture).PadLeft(5))
                .Append(' ')
                .Append((channel.Length > 3 ? channel.Substring(0, 3) : channel).PadRight(3))
                .Append(' ')
                .Append(time)
                .Append(' ')
                .Append(typeMark)
                .Append(inverseMark)
                .Append(sourceMark)
                .Append('\r')
                .ToString();
        }
    }
}
