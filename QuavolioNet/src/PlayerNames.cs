using System;
using System.Text;

namespace Quavolio.Net
{
    /// <summary>
    /// Survivor names: cleaned down to letters, digits and a little punctuation, single spaces
    /// between words, at most MaxLetters long, and sent as a length byte and UTF-8.
    /// </summary>
    public static class PlayerNames
    {
        /// <summary>
        /// This limit is counted in UTF-16 chars, not letters as shown.
        /// </summary>
        public const int MaxLetters = 20;
        /// <summary>
        /// This is 20 chars at up to 3 UTF-8 bytes each. Clean keeps no surrogate halves, so a
        /// cleaned name never exceeds this and the cap in Write never cuts into one.
        /// </summary>
        public const int MaxBytes = 60;
        public const int MaxAsked = 16;
        public const string Default = "Survivor";

        /// <summary>the name as it may be shown; Default when nothing of it is left</summary>
        public static string Clean(string name)
        {
            // A null or empty name becomes Default.
            if (string.IsNullOrEmpty(name)) return Default;
            var clean = new StringBuilder(MaxLetters);
            bool space = false;
            foreach (var ch in name)
            {
                if (clean.Length >= MaxLetters) break;
                // A space is only pending once something has been kept. Leading whitespace is
                // dropped, runs of whitespace become one space, and trailing whitespace is never
                // written, because a space is only appended just before a kept char.
                if (char.IsWhiteSpace(ch)) space = clean.Length > 0;
                else if ((char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '\'' || ch == '.') && !char.IsSurrogate(ch))
                {
                    if (space)
                    {
                        // The space and the char after it must both fit. At 19 chars a second word
                        // is dropped, so the name stops at 19 instead of ending in a space.
                        if (clean.Length + 1 >= MaxLetters) break;
                        clean.Append(' ');
                        space = false;
                    }
                    // Only letters, digits and - _ ' . are kept. Any other char is dropped without
                    // splitting a word.
                    clean.Append(ch);
                }
            }
            // A name with nothing kept, such as "!!!", becomes Default.
            return clean.Length != 0 ? clean.ToString() : Default;
        }

        public static void Write(ref PacketWriter w, string name)
        {
            // The name is cleaned before encoding, so what is sent is what Clean allows even when
            // the caller passes raw input.
            var bytes = Encoding.UTF8.GetBytes(Clean(name));
            int length = Math.Min(bytes.Length, MaxBytes);
            // The length byte is at most MaxBytes, so it fits in one byte.
            w.U8((byte)length);
            for (int i = 0; i < length; i++) w.U8(bytes[i]);
        }

        /// <summary>a name that is too long, or longer than what is left of the packet, reads
        /// the packet to its end and comes back as Default</summary>
        public static string Read(ref PacketReader r)
        {
            int length = r.U8();
            // This rejects both an over-long length and one that claims more bytes than the packet
            // still holds.
            if (length > MaxBytes || length > r.Remaining)
            {
                while (r.Remaining > 0) r.U8();
                return Default;
            }
            // The check above keeps length at MaxBytes or less, so this fixed buffer always holds
            // it.
            Span<byte> bytes = stackalloc byte[MaxBytes];
            for (int i = 0; i < length; i++) bytes[i] = r.U8();
            // The received bytes are cleaned again, so a peer cannot get a name through that Clean
            // would refuse. Invalid UTF-8 decodes to U+FFFD, which is not a letter or digit and is
            // dropped.
            return Clean(Encoding.UTF8.GetString(bytes.Slice(0, length)));
        }

        /// <summary>
        /// This matches Write exactly: one length byte plus the capped bytes. For example, "Ann" is
        /// 4.
        /// </summary>
        public static int WireSize(string name) => 1 + Math.Min(Encoding.UTF8.GetByteCount(Clean(name)), MaxBytes);
    }
}
