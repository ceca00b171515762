/*
 * Turns CPU lists into 32-bit affinity masks and back. A run of consecutive set bits becomes one
 * first:last range again, so "2,10:11" gives mask 3076 (4+1024+2048), and that mask gives
 * "2,10:11" back.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    using System.Collections.Generic;

    /// <summary>
    /// Converts CPU lists ("2", "10:11" for 10 to 11, several joined by ',') to processor
    /// affinity masks and back. An empty list is mask 0 (no binding).
    /// </summary>
    public static class CPUAffinityHelper
    {
        /// <summary>A mask with the lowest <paramref name="count"/> bits set.</summary>
        public static int SetBits(int count)
        {
            // The guard is needed because C# takes an int shift count modulo 32, so 1 << 32 would
            // be 1 and give 0; SetBits(4) is 15.
            return count >= 32 ? -1 : (1 << count) - 1;
        }

        public static int CPUsToProcessorAffinityMask(string cpus)
        {
            int mask = 0;
            foreach (string part in (cpus ?? string.Empty).Split(','))
            {
                string[] range = part.Split(':');
                int first, last;
                // Parts without a leading number are skipped, including the single empty part of
                // an empty string.
                if (!int.TryParse(range[0].Trim(), out first))
                {
                    continue;
                }
                // A missing or unreadable end makes the part one CPU, so "5:" sets only bit 5; an
                // end below the start sets nothing.
                last = range.Length > 1 && int.TryParse(range[1].Trim(), out last) ? last : first;
                for (int cpu = first; cpu <= last && cpu < 32; cpu++)
                {
                    mask |= 1 << cpu;
                }
            }
            return mask;
        }

        public static string ProcessorAffinityMaskToCPUs(int mask)
        {
            var parts = new List<string>();
            for (int cpu = 0; cpu < 32; cpu++)
            {
                if ((mask & (1 << cpu)) == 0)
                {
                    continue;
                }
                int last = cpu;
                // Extends the run while the next bit is set; stopping at 31 keeps the shift in
                // range, so -1 gives "0:31".
                while (last < 31 && (mask & (1 << (last + 1))) != 0)
                {
                    last++;
                }
                parts.Add(last == cpu ? cpu.ToString() : cpu + ":" + last);
                cpu = last;
            }
            return string.Join(",", parts);
        }
    }
}
