/*
 * Offers two static helpers: one joins header pairs into newline-terminated "Key: Value" lines,
 * the other draws a random id under a shared lock.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Intel.Ita
{
    public class Helpers
    {
        /// <summary>
        /// Shared Random instance; System.Random is not thread-safe, so GenerateRandomWampId
        /// draws from it under its lock.
        /// </summary>
        private static readonly Random _idRandom = new Random();
        public static String HeadersToString(List<KeyValuePair<string, string>> headerPairs)
        {
            String retVal = String.Empty;
            // A null or empty list returns the empty string; otherwise pairs ("A","1"),("B","2")
            // give "A: 1\nB: 2\n".
            if (headerPairs != null && headerPairs.Count > 0)
            {
                retVal = headerPairs.Aggregate(retVal, (current, headerPair) => current + headerPair.Key + ": " + headerPair.Value + "\n");
            }
            return retVal;
        }

        public static ulong GenerateRandomWampId()
        {
            var bytes = new byte[8];
            lock (_idRandom)
            {
                _idRandom.NextBytes(bytes);
            }
            // Shifting right by 11 keeps 53 random bits, so results range from 0 to 2^53 - 1.
            return BitConverter.ToUInt64(bytes, 0) >> 11;
        }
    }
}
