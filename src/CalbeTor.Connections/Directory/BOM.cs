/*
 * Strips a leading Unicode byte order mark from a byte buffer. IndexAfterBom tests the start of
 * the data against the known marks in a fixed order and returns the length of the first match, or
 * 0 when none matches. CleanByteOrderMarks uses that offset to copy out everything after the mark.
 */
using System;

namespace CalbeTor.Connections.Directory
{
    public static class BOM
    {
        private static readonly byte[] UTF32BigEndian = new byte[] { 0x00, 0x00, 0xFE, 0xFF }; // UTF-32BE
        private static readonly byte[] UTF32LittleEndian = new byte[] { 0xFF, 0xFE, 0x00, 0x00 }; // UTF-32LE
        private static readonly byte[] UTF16BigEndian = new byte[] { 0xFE, 0xFF }; // UTF-16BE
        private static readonly byte[] UTF16LittleEndian = new byte[] { 0xFF, 0xFE }; // UTF-16LE
        private static readonly byte[] UTF8 = new byte[] { 0xEF, 0xBB, 0xBF }; // UTF-8

        /// <summary>
        /// Returns the same array instance for null, empty or unmarked input, and a new, shorter
        /// array otherwise. For example, a three-byte UTF-8 mark followed by one data byte gives
        /// index 3 and a one-byte result.
        /// </summary>
        public static byte[] CleanByteOrderMarks(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            int indexAfterBom = IndexAfterBom(data);
            if (indexAfterBom > 0)
            {
                byte[] cleaned = new byte[data.Length - indexAfterBom];
                System.Array.Copy(data, indexAfterBom, cleaned, 0, cleaned.Length);
                return cleaned;
            }

            return data;
        }

        /// <summary>
        /// UTF-8 is tested first, then UTF-32, then UTF-16. The result is the number of bytes to
        /// skip, and null or empty input gives 0.
        /// </summary>
        public static int IndexAfterBom(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return 0;
            }

            if (IsMatch(data, UTF8))
            {
                return UTF8.Length;
            }

            // UTF-32 is checked first: FF FE 00 00 also starts with the UTF-16LE mark.
            if (IsMatch(data, UTF32BigEndian) || IsMatch(data, UTF32LittleEndian))
            {
                // Both UTF-32 marks are four bytes long, so the big-endian length serves for
                // either.
                return UTF32BigEndian.Length;
            }

            if (IsMatch(data, UTF16BigEndian) || IsMatch(data, UTF16LittleEndian))
            {
                return UTF16BigEndian.Length;
            }

            return 0;
        }

        /// <summary>
        /// A prefix test: it returns false when data is shorter than the mark, and otherwise
        /// compares only the first match.Length bytes.
        /// </summary>
        private static bool IsMatch(byte[] data, byte[] match)
        {
            if (data.Length < match.Length)
            {
                return false;
            }

            for (int i = 0; i < match.Length; i++)
            {
                if (data[i] != match[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
