/*
 * Builds an ID3v2.3 tag in memory, writes it over the front of an MP3 and reads one back as text.
 * Build collects the frames in one stream first because the tag header needs their total length.
 * Apply strips any existing tag by its header size and puts Build's output in its place. ReadText
 * walks a tag's frames for inspection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IaxTest
{
    /// <summary>
    /// ID3v2.3 tags for the episode MP3: title, artist, album (the show), date,
    /// genre and a comment telling where the recording came from, plus embedded
    /// cover art as an APIC frame with type 3 (front cover).
    /// </summary>
    public static class Id3
    {
        public sealed record Tags(string Title, string Artist, string Album, DateTimeOffset Date,
            string Comment, string Genre = "Podcast");

        /// <summary>The tag block to put in front of a file.</summary>
        public static byte[] Build(Tags t, byte[]? cover = null, string coverMime = "image/jpeg")
        {
            using var frames = new MemoryStream();
            TextFrame(frames, "TIT2", t.Title);
            TextFrame(frames, "TPE1", t.Artist);
            TextFrame(frames, "TALB", t.Album);
            // TYER for the year, TDAT for DDMM.
            TextFrame(frames, "TYER", t.Date.ToString("yyyy", CultureInfo.InvariantCulture));
            // For a date of 7 March, TDAT is "0703".
            TextFrame(frames, "TDAT", t.Date.ToString("ddMM", CultureInfo.InvariantCulture));
            TextFrame(frames, "TCON", t.Genre);
            if (t.Comment.Length > 0)
            {
                // The COMM body is the encoding byte, a three-letter language, an empty terminated
                // description and then the comment, left unterminated because the frame size marks
                // its end.
                using var body = new MemoryStream();
                body.WriteByte(1);                      // UTF-16 with BOM
                body.Write("eng"u8);
                body.Write(Utf16("", terminate: true));      // empty description, terminated
                body.Write(Utf16(t.Comment, terminate: false));
                Frame(frames, "COMM", body.ToArray());
            }
            if (cover != null && cover.Length > 0)
            {
                using var body = new MemoryStream();
                body.WriteByte(0);                                  // Latin-1 MIME
                body.Write(Encoding.ASCII.GetBytes(coverMime));
                body.WriteByte(0);
                body.WriteByte(3);                                  // picture type: front cover
                body.WriteByte(0);                                  // empty description
                // The image bytes run to the end of the frame, so no length is stored for them.
                body.Write(cover);
                Frame(frames, "APIC", body.ToArray());
            }
            var f = frames.ToArray();
            using var tag = new MemoryStream();
            // The header holds "ID3", major version 3, revision 0 and no flags, then the size of
            // the frames alone, without counting the 10 header bytes.
            tag.Write("ID3"u8); tag.WriteByte(3); tag.WriteByte(0); tag.WriteByte(0);
            // SyncSafe keeps each byte under 0x80: 300 bytes of frames become 00 00 02 2C, since
            // 300 >> 7 is 2 and 300 & 0x7F is 44.
            tag.Write(SyncSafe(f.Length));
            tag.Write(f);
            return tag.ToArray();
        }

        /// <summary>
        /// Put t on the front of mp3Path, replacing any tag it already has:
        /// leaving out our own frames counts as erasing them, and the cover goes
        /// too unless we give it a new one.
        /// </summary>
        public static void Apply(string mp3Path, Tags t, byte[]? cover = null, string coverMime = "image/jpeg")
        {
            var file = File.ReadAllBytes(mp3Path);
            int skip = 0;
            // An existing tag's size sits in bytes 6 to 9 as four 7-bit groups and excludes its
            // 10-byte header, so skip lands on the first byte after the tag; a file not starting
            // with "ID3" is kept whole.
            if (file.Length > 10 && file[0] == 'I' && file[1] == 'D' && file[2] == '3')
                skip = 10 + (((file[6] & 0x7F) << 21) | ((file[7] & 0x7F) << 14) | ((file[8] & 0x7F) << 7) | (file[9] & 0x7F));
            // The tag is built before the file is opened for writing, so a failure in Build leaves
            // the MP3 untouched; File.Create then truncates it, and the old tag is replaced as a
            // whole.
            var tag = Build(t, cover, coverMime);
            using var o = File.Create(mp3Path);
            o.Write(tag);
            o.Write(file, skip, file.Length - skip);
        }

        /// <summary>An ID3v2.3 text frame: the encoding byte, then UTF-16 with a BOM.</summary>
        static void TextFrame(Stream s, string id, string text)
        {
            // Empty text writes no frame, which is how Apply's replacement erases a field that is
            // left blank.
            if (text.Length == 0) return;
            using var body = new MemoryStream();
            body.WriteByte(1);                                      // UTF-16 with BOM
            body.Write(Utf16(text, terminate: false));
            Frame(s, id, body.ToArray());
        }

        /// <summary>UTF-16 with a BOM (FF FE, little-endian), terminated by 00 00 when asked.</summary>
        static byte[] Utf16(string text, bool terminate = true)
        {
            var b = new List<byte> { 0xFF, 0xFE };
            // Encoding.Unicode is little-endian, which matches the FF FE mark.
            b.AddRange(Encoding.Unicode.GetBytes(text));
            if (terminate) { b.Add(0); b.Add(0); }
            return b.ToArray();
        }

        static void Frame(Stream s, string id, byte[] body)
        {
            s.Write(Encoding.ASCII.GetBytes(id));
            int n = body.Length;
            // In v2.3 the frame size is a plain big-endian 32-bit count of the body bytes, not the
            // 7-bit form the tag header uses; both flag bytes are always zero here.
            s.WriteByte((byte)(n >> 24)); s.WriteByte((byte)(n >> 16)); s.WriteByte((byte)(n >> 8)); s.WriteByte((byte)n);
            s.WriteByte(0); s.WriteByte(0);  // flags
            s.Write(body);
        }

        /// <summary>A number in the four 7-bit bytes the tag header size uses.</summary>
        static byte[] SyncSafe(int n) => new[] { (byte)((n >> 21) & 0x7F), (byte)((n >> 14) & 0x7F), (byte)((n >> 7) & 0x7F), (byte)(n & 0x7F) };

        /// <summary>
        /// The frames of an MP3's tag as text: UTF-16 text frames and the comment
        /// are decoded, a picture is given by its size, other frames are skipped.
        /// </summary>
        public static Dictionary<string, string> ReadText(byte[] file)
        {
            var tags = new Dictionary<string, string>();
            if (file.Length < 10 || file[0] != 'I' || file[1] != 'D' || file[2] != '3')
                return tags;
            int total = (file[6] & 0x7F) << 21 | (file[7] & 0x7F) << 14 | (file[8] & 0x7F) << 7 | (file[9] & 0x7F);
            // Frames are read only up to the tag's declared size or the file's end, whichever
            // comes first.
            int o = 10, end = Math.Min(file.Length, 10 + total);
            while (o + 10 <= end)
            {
                string id = System.Text.Encoding.ASCII.GetString(file, o, 4);
                int n = (file[o + 4] << 24) | (file[o + 5] << 16) | (file[o + 6] << 8) | file[o + 7];
                if (n <= 0 || id[0] == 0) break;            // padding: no more frames
                int b = o + 10;
                // A text frame is decoded only in encoding 1; starting at b + 3 skips that byte
                // and the two-byte BOM, and text frames in other encodings are left out.
                if (id[0] == 'T' && file[b] == 1)           // a UTF-16 text frame
                    tags[id] = System.Text.Encoding.Unicode.GetString(file, b + 3, n - 3);
                else if (id == "APIC")                       // a picture: size, not bytes
                    tags[id] = $"{n} bytes";
                else if (id == "COMM")                       // past the encoding, language, empty description and the text's BOM
                    tags[id] = System.Text.Encoding.Unicode.GetString(file, b + 10, n - 10);
                // Each frame is 10 header bytes plus n body bytes, so this moves to the next
                // frame's header.
                o = b + n;
            }
            return tags;
        }
    }
}
