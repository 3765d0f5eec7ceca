/*
 * Builds the byte images the form tests load. Every number is written little-endian through
 * BinaryWriter, except the three-byte big-endian save refs and the Adler-32. changeForm and
 * otherForm make change-form records, which save puts behind a header and an offset table;
 * npcFields, npc, record and group build the image that plugin returns. offsets and readNpc work
 * the other way, finding a save's offset table and one NPC_'s fields so tests can check what the
 * program wrote. zlib and inflate handle the compressed bodies of both file kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FO4FaceRipper.Tests
{
    /// <summary>
    /// Builds small saves and plugins laid out as save.cs reads them, and reads back the plugins
    /// that the program writes.
    /// </summary>
    static class TestFiles
    {
        /// <summary>
        /// Every save header carries this name and level, and changeForm writes the same name and,
        /// by default, the same level.
        /// </summary>
        public const string Name = "Nora";
        public const uint Level = 12;

        /// <summary>
        /// Runs write against a fresh MemoryStream and returns every byte written.
        /// </summary>
        private static byte[] build(Action<BinaryWriter> write)
        {
            MemoryStream m = new MemoryStream();
            write(new BinaryWriter(m));
            return m.ToArray();
        }
        /// <summary>
        /// ASCII bytes with no length prefix and no terminator; a terminator has to be part of s,
        /// as in the EDID strings.
        /// </summary>
        private static byte[] text(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }
        private static void writeString(BinaryWriter w, string s)
        {
            // Length prefix as a ushort count of characters, which equals the byte count for
            // ASCII.
            w.Write((ushort)s.Length);
            w.Write(text(s));
        }
        /// <summary>
        /// A 3-byte big-endian save ref.
        /// </summary>
        private static byte[] saveRef(uint r)
        {
            // High byte first, and any bits above 24 are dropped: 0x400007 gives 40 00 07.
            return new byte[] { (byte)(r >> 16), (byte)(r >> 8), (byte)r };
        }
        /// <summary>
        /// A zlib stream: 2 header bytes, deflate data and the Adler-32 of the data.
        /// </summary>
        private static byte[] zlib(byte[] data)
        {
            MemoryStream m = new MemoryStream();
            // Writes the two header bytes by hand, since DeflateStream writes raw deflate data
            // without them.
            m.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            // leaveOpen keeps m usable after d is disposed, and disposing d writes the last
            // deflate block, so the checksum follows the complete stream.
            using (DeflateStream d = new DeflateStream(m, CompressionMode.Compress, true))
            {
                d.Write(data, 0, data.Length);
            }
            // Adler-32 over the uncompressed data, with both sums taken modulo 65521: the single
            // byte 5 makes a 6 and b 6, giving 0x00060006.
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            // On a little-endian host BitConverter gives the low byte first, so reversing stores
            // the checksum high byte first, as zlib expects.
            m.Write(BitConverter.GetBytes((b << 16) | a).Reverse().ToArray(), 0, 4);
            return m.ToArray();
        }
        private static byte[] inflate(byte[] data)
        {
            MemoryStream m = new MemoryStream();
            // Skips the two header bytes; decompression stops at the final deflate block, so the
            // trailing Adler-32 is never read or checked.
            new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress).CopyTo(m);
            return m.ToArray();
        }

        /// <summary>
        /// A player or NPC change form of type 9: the fields that loadFace skips, then the face
        /// from gender to default outfit, with every value derived from seed s.
        /// </summary>
        public static byte[] changeForm(uint refid, byte ftype, byte s, bool compress, uint level = Level)
        {
            // The data is 219 bytes, small enough for the one-byte sizes of ftype 9 when
            // uncompressed. Seed s is added to every ref, key and reserve value, repeated 36 times
            // as the FMRS bytes and written as the first MWGT float, so faces built from different
            // seeds differ in those fields.
            byte[] data = build(w =>
            {
                // level follows six zero bytes; passing anything other than Level makes this
                // change form disagree with the save header.
                w.Write(new byte[6]); w.Write(level); w.Write(new byte[10]);     // flag 2
                w.Write((byte)3); w.Write(text("abc"));                           // flag 64
                writeString(w, Name);                                              // flag 32
                w.Write(new byte[3]);                                              // flag 1024
                w.Write(new byte[32]);                                             // flags 8 and 512
                w.Write((byte)1);                                                  // gender
                w.Write(saveRef(0x413740u + s)); w.Write(saveRef(0x413750u + s)); // RNAM, ATKR
                w.Write((byte)0);
                w.Write(saveRef(0x4A0000u + s));                                   // HCLF
                w.Write(new byte[] { 0, 51, 102, 255 });                           // QNAM
                w.Write(saveRef(0x4B0000u + s));                                   // FTST
                w.Write((byte)12);                                                 // PNAM
                w.Write(saveRef(0x4C0000u + s)); w.Write(saveRef(0x4C0100u + s)); w.Write(saveRef(0x4C0200u + s));
                w.Write((byte)0);
                w.Write(2u); w.Write(0x1000u + s); w.Write(0.25f); w.Write(0x2000u + s); w.Write(-0.5f); // MSDK/MSDV
                w.Write(1u); w.Write(0x3000u + s); w.Write(Enumerable.Repeat(s, 36).ToArray());       // FMRI/FMRS
                // Three entries, each a ushort, a uint and a float; the tests expect the 0.001
                // entry to be missing from what the program writes, leaving two.
                w.Write(3u);                                                                           // TETI/TEND
                w.Write((ushort)(0x0100 + s)); w.Write(0xFFFFFFFFu); w.Write(0.5f);
                w.Write((ushort)(0x0200 + s)); w.Write(0x00D0E0F0u); w.Write(0.75f);
                w.Write((ushort)(0x0300 + s)); w.Write(0x00123456u); w.Write(0.001f);                 // rounds to 0
                w.Write(2u); w.Write(0x4000u + s); w.Write(0x4001u + s);                               // MRSV
                w.Write((float)s); w.Write(0.5f); w.Write(0.75f);                                      // MWGT
                w.Write(saveRef(0x4D0000u + s));                                                       // DOFT
            });
            return otherForm(refid, ftype, data, compress, 2 | 64 | 32 | 1024 | 8 | 512 | 0x1000000 | 0x2000000 | 0x4800 | 0x1000);
        }
        /// <summary>
        /// A change form; bits 6 to 7 of ftype give the width of its two sizes.
        /// </summary>
        public static byte[] otherForm(uint refid, byte ftype, byte[] data, bool compress = false, uint cflags = 0)
        {
            // When compressed, the stored bytes are the zlib stream and sizec holds the
            // uncompressed length; otherwise sizec is 0.
            byte[] stored = compress ? zlib(data) : data;
            uint sizec = compress ? (uint)data.Length : 0;
            return build(w =>
            {
                // Record start: 3-byte ref, uint flags, ftype, then a byte of 1 before the sizes.
                w.Write(saveRef(refid)); w.Write(cflags); w.Write(ftype); w.Write((byte)1);
                // ftype & 192 picks the size width: 0 gives bytes, 64 gives ushorts, and 128 or
                // 192 give uints.
                if ((ftype & 192) == 0)
                {
                    w.Write((byte)stored.Length); w.Write((byte)sizec);
                }
                else if ((ftype & 192) == 64)
                {
                    w.Write((ushort)stored.Length); w.Write((ushort)sizec);
                }
                else
                {
                    w.Write((uint)stored.Length); w.Write(sizec);
                }
                w.Write(stored);
            });
        }
        /// <summary>
        /// A save of the header level, with the offset table pointing at markers before and after
        /// the change forms: offsets 3 and 4 before, 6, 1 and 2 after, 5 at the change forms.
        /// </summary>
        public static byte[] save(params byte[][] forms)
        {
            // Name and Level here match changeForm's defaults; the whole block is written later
            // behind its uint length.
            byte[] head = build(w =>
            {
                w.Write(11u); w.Write(7u); writeString(w, Name); w.Write(Level);
                writeString(w, "Sanctuary"); writeString(w, "Day 3"); writeString(w, "HumanRace");
                w.Write((ushort)1); w.Write(100u); w.Write(200u); w.Write(0u); w.Write(0u);
                w.Write(2u); w.Write(1u); w.Write(0xFF00FF00u); w.Write(0xFF00FF00u);
            });
            byte[] body = forms.SelectMany(f => f).ToArray();
            return build(w =>
            {
                w.Write(text("FO4_SAVEGAME")); w.Write((uint)head.Length); w.Write(head);
                // The uint 15 is the byte length of what follows it up to the table: one byte plus
                // the 14-byte length-prefixed string. offsets reads it as a length to skip to the
                // table.
                w.Write((byte)68); writeString(w, "1.10.163.0"); w.Write(15u);
                w.Write((byte)1); writeString(w, "Fallout4.esm");
                // table is where the six offsets start. forms_at skips the 100-byte block (24
                // bytes of offsets, 16 of counts, 60 zero) and then GDT1 and GDT2 at 16 bytes
                // each.
                uint table = (uint)w.BaseStream.Position;
                uint forms_at = table + 100 + 32;
                uint after = forms_at + (uint)body.Length;
                // The offsets in order point at FIDA, UNK3, GDT1, GDT2, the first change form and
                // GDT3. With table at 100 and a 230-byte body, such as one uncompressed seed
                // change form, GDT1 is at 200, the forms at 232 and GDT3 at 462.
                foreach (uint o in new[] { after + 16, after + 32, table + 100, table + 116, forms_at, after })
                {
                    w.Write(o);
                }
                // Three uints, then the number of forms passed, then 60 zero bytes, filling the
                // 100 bytes before GDT1.
                w.Write(3u); w.Write(3u); w.Write(5u); w.Write((uint)forms.Length); w.Write(new byte[60]);
                // Each marker is four letters and 12 zero bytes, 16 in all, which is why the
                // offsets step by 16.
                w.Write(text("GDT1")); w.Write(new byte[12]); w.Write(text("GDT2")); w.Write(new byte[12]);
                w.Write(body);
                w.Write(text("GDT3")); w.Write(new byte[12]); w.Write(text("FIDA")); w.Write(new byte[12]); w.Write(text("UNK3"));
            });
        }
        /// <summary>
        /// The six offsets of a save's table.
        /// </summary>
        public static uint[] offsets(byte[] d)
        {
            // The uint at 12, right after the 12-byte signature, is the header length; the header
            // ends at 16 plus that length, and one byte further is the length of the version
            // string.
            int p = 16 + BitConverter.ToInt32(d, 12) + 1;
            // Steps past the version string, landing on the uint 15.
            p += 2 + BitConverter.ToUInt16(d, p);
            // Uses that uint as a length to skip the following bytes, reaching the table.
            p += 4 + BitConverter.ToInt32(d, p);
            return Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt32(d, p + 4 * i)).ToArray();
        }

        public static Tuple<string, byte[]> field(string t, byte[] b)
        {
            return Tuple.Create(t, b);
        }
        /// <summary>
        /// The fields of NPC_ seed s; big adds a DATA field that needs an XXXX field.
        /// </summary>
        public static List<Tuple<string, byte[]>> npcFields(byte s, bool face, bool big)
        {
            // Every NPC_ starts with these fields; FULL holds the seed, so records differ even
            // without face fields.
            List<Tuple<string, byte[]>> f = new List<Tuple<string, byte[]>>
            {
                field("EDID", text("TestNPC" + s + "\0")), field("OBND", new byte[12]), field("ACBS", new byte[20]),
                field("RNAM", BitConverter.GetBytes(0x13746u)), field("FULL", new byte[] { s, 0, 0, 0 }),
            };
            if (big)
            {
                // 40000 is at least 32767, so npc writes this field behind an XXXX field.
                f.Add(field("DATA", new byte[40000]));
            }
            if (face)
            {
                foreach (string t in "PNAM PNAM HCLF ZNAM MWGT DOFT FTST QNAM MSDK MSDV TETI TEND MRSV FMRI FMRS FMIN".Split(' '))
                {
                    // Each value repeats one byte, f.Count + 16 * s, so every field holds its own
                    // byte: for seed 1 without DATA, the first PNAM is 5 + 16 = 21 and the second
                    // is 22. FMRS is 36 bytes and the others are 4.
                    f.Add(field(t, Enumerable.Repeat((byte)(f.Count + 16 * s), t == "FMRS" ? 36 : 4).ToArray()));
                }
            }
            return f;
        }
        private static byte[] record(string t, uint formid, byte[] data, bool compress)
        {
            if (compress)
            {
                // Compressed data is the uint uncompressed length followed by the zlib stream, and
                // the size in the header then counts both.
                data = BitConverter.GetBytes(data.Length).Concat(zlib(data)).ToArray();
            }
            return build(w =>
            {
                // 24-byte record header: type, data size, flags (0x40000 when compressed), form ID
                // and eight zero bytes.
                w.Write(text(t)); w.Write(data.Length); w.Write(compress ? 0x40000u : 0u); w.Write(formid); w.Write(new byte[8]); w.Write(data);
            });
        }
        private static byte[] npc(uint formid, List<Tuple<string, byte[]>> fields, bool compress)
        {
            return record("NPC_", formid, build(w =>
            {
                foreach (Tuple<string, byte[]> f in fields)
                {
                    // A field of 32767 bytes or more is preceded by an XXXX field whose 4-byte
                    // value is the real length, and its own ushort size is then 0.
                    if (f.Item2.Length >= 32767)
                    {
                        w.Write(text("XXXX")); w.Write((ushort)4); w.Write(f.Item2.Length); w.Write(text(f.Item1)); w.Write((ushort)0);
                    }
                    else
                    {
                        w.Write(text(f.Item1)); w.Write((ushort)f.Item2.Length);
                    }
                    w.Write(f.Item2);
                }
            }), compress);
        }
        private static byte[] group(string label, params byte[][] records)
        {
            byte[] body = records.SelectMany(r => r).ToArray();
            return build(w =>
            {
                // A group's size counts its own 24-byte header, unlike a record's.
                w.Write(text("GRUP")); w.Write(body.Length + 24); w.Write(text(label)); w.Write(0u); w.Write(new byte[8]); w.Write(body);
            });
        }
        /// <summary>
        /// A plugin with NPC_ 1A001 plain, 1A002 compressed with an XXXX field and 1A003 without
        /// face fields, between other groups.
        /// </summary>
        public static byte[] plugin()
        {
            // HEDR holds a float 1.0 and two ints. In the EDID strings below, \x reads up to four
            // hex digits, so \x0004 is char 4 and forms a ushort size of 4 before Gun\0. WEAP and
            // ARMO groups surround NPC_, so readers have to skip whole groups by size.
            return record("TES4", 0, build(w => { w.Write(text("HEDR")); w.Write((ushort)12); w.Write(1.0f); w.Write(3); w.Write(0x800); }), false)
                .Concat(group("WEAP", record("WEAP", 0x1A100, text("EDID\x0004\0Gun\0"), false)))
                .Concat(group("NPC_", npc(0x1A001, npcFields(1, true, false), false),
                                      npc(0x1A002, npcFields(2, true, true), true),
                                      npc(0x1A003, npcFields(3, false, false), false)))
                .Concat(group("ARMO", record("ARMO", 0x1A200, text("EDID\x0005\0Coat\0"), false)))
                .ToArray();
        }
        /// <summary>
        /// Walks every group and record of a plugin by their sizes, and returns the flags and
        /// fields of one NPC_.
        /// </summary>
        public static List<Tuple<string, byte[]>> readNpc(byte[] d, uint formid, out uint flags)
        {
            List<Tuple<string, byte[]>> fields = null;
            flags = 0;
            // Skips the TES4 record: its 24-byte header plus the data size stored at byte 4.
            int p = 24 + BitConverter.ToInt32(d, 4);
            while (p < d.Length)
            {
                Xunit.Assert.Equal("GRUP", Encoding.ASCII.GetString(d, p, 4));
                // A group's size includes its header, so end is where the next group begins.
                int end = p + BitConverter.ToInt32(d, p + 4);
                // Record sizes leave out the 24-byte header, hence the step of 24 plus size.
                for (p += 24; p < end; p += 24 + BitConverter.ToInt32(d, p + 4))
                {
                    if (Encoding.ASCII.GetString(d, p, 4) == "NPC_" && BitConverter.ToUInt32(d, p + 12) == formid)
                    {
                        flags = BitConverter.ToUInt32(d, p + 8);
                        byte[] b = d.Skip(p + 24).Take(BitConverter.ToInt32(d, p + 4)).ToArray();
                        // A compressed record starts with its uncompressed length before the zlib
                        // stream; that uint is skipped here, and inflate drops the zlib header.
                        if ((flags & 0x40000) != 0)
                        {
                            b = inflate(b.Skip(4).ToArray());
                        }
                        fields = new List<Tuple<string, byte[]>>();
                        int big = 0;
                        for (int i = 0; i < b.Length; )
                        {
                            string t = Encoding.ASCII.GetString(b, i, 4);
                            // A size taken from a preceding XXXX replaces the ushort, which is 0
                            // for such a field, and big is reset unless this field is itself XXXX.
                            // For 1A002, XXXX sets big to 40000, and DATA then reads 40000 bytes.
                            int n = big > 0 ? big : BitConverter.ToUInt16(b, i + 4);
                            big = t == "XXXX" ? BitConverter.ToInt32(b, i + 6) : 0;
                            if (t != "XXXX")
                            {
                                fields.Add(field(t, b.Skip(i + 6).Take(n).ToArray()));
                            }
                            // XXXX's data is its 4-byte length; other fields step by their size n.
                            i += 6 + (t == "XXXX" ? 4 : n);
                        }
                    }
                }
                // Records must end exactly at the group's end, or the written sizes disagree.
                Xunit.Assert.Equal(end, p);
            }
            // Null when no NPC_ with that form ID was found.
            return fields;
        }
    }
}
