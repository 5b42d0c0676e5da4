/*
 * Rounds a runtime in 100-nanosecond ticks to a given number of decimal places of a second, by
 * rounding half up, rounding up or cutting off.
 */
namespace Time.NETConnector.Logic
{
    public class RuntimeProcessor
    {
        private static long[] POWERS_OF_10 = { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000, 1000000000 };
        private static int TIMESTAMP_DECIMAL_PLACES = 7;
        private static long TIMESTAMP_FACTOR = POWERS_OF_10[TIMESTAMP_DECIMAL_PLACES];

        /// <summary>
        /// Example: runtime 12345678 (1.2345678 s) at precision 2 gives a factor of 100000; ROUND
        /// yields 12395678 - 95678 = 12300000, ROUND_UP yields 12445677 - 45677 = 12400000, and
        /// CUT_OFF yields 12345678 - 45678 = 12300000.
        /// </summary>
        public static long Process(long runtime, short precision, Dto.Rounding rounding)
        {
            // Precision counts decimal places of a second from 0 to 7, where 7 keeps every tick.
            if (precision < 0) throw new System.ArgumentException("Precision may not be less than 0.");
            if (precision > TIMESTAMP_DECIMAL_PLACES) throw new System.ArgumentException($"Precision may not be greater than {TIMESTAMP_DECIMAL_PLACES}.");

            switch (rounding)
            {
                case Dto.Rounding.ROUND:
                    long roundingFactor = POWERS_OF_10[TIMESTAMP_DECIMAL_PLACES - precision];
                    runtime += roundingFactor / 2;
                    return runtime - runtime % roundingFactor;
                case Dto.Rounding.ROUND_UP:
                    long ceilFactor = POWERS_OF_10[TIMESTAMP_DECIMAL_PLACES - precision];
                    runtime += ceilFactor - 1;
                    return runtime - runtime % ceilFactor;
                case Dto.Rounding.CUT_OFF:
                // Rounding values not listed fall through to cut-off.
                default:
                    long cutOffFactor = POWERS_OF_10[TIMESTAMP_DECIMAL_PLACES - precision];
                    return runtime - runtime % cutOffFactor;
            }
        }
    }
}
