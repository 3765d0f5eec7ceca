/*
 * Reads either a save file (a name ending in .fos) or a plugin file and finds one character's
 * record by its id. It can then dump that record's face fields to a text file, or write a copy of
 * the file with another loaded save's face data spliced in. process must run first. It opens fs,
 * walks the save header and change-form table (or the plugin's GRUP and NPC_ records), stores
 * offsets and sizes in fields, inflates compressed data into ms, and sets ready. outputFaceTXT and
 * copyFace reuse those fields, repointing br at fs or ms, and read the source face through the
 * other instance's own br. copyFacePLUGIN rewrites NPC_ subrecords in the sequence given by order,
 * then patches the group and record sizes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.IO.Compression;

namespace FO4FaceRipper
{
    /// <summary>
    /// Holds the state of one opened file; most fields are filled by process and read back later by
    /// the dump and copy methods.
    /// </summary>
    class save
    {
        /// <summary>
        /// Repointed between fs and the decompressed ms as needed; rskip, rmove and rpos act on
        /// whichever stream it wraps at that moment.
        /// </summary>
        public BinaryReader br;
        public FileStream fs;
        public MemoryStream ms;
        /// <summary>
        /// Only created inside the copy methods, where it wraps the output file.
        /// </summary>
        public BinaryWriter bw;
        private string file;
        /// <summary>
        /// Id of the character record to look for, set by process.
        /// </summary>
        private uint charid;

        /// <summary>
        /// Set by process only after the wanted record was found and parsed; copyFace refuses to
        /// run unless both instances have it.
        /// </summary>
        public bool ready;
        public uint head_len;
        public uint version;
        public uint save_num;
        public uint level;
        public uint sex;
        public uint picw, pich, form_ver, plugin_list_len, plugin_count;
        public uint offset1, offset2, offset3, offset4, offset5, offset6;
        public uint count1, count2, count3, count4;
        public uint refid, cflags, ftype, fsize, fsizec, fversion, fsize_sz;

        private string name, location, datetime, race;
        private string game_ver;
        private uint exp, nexp;

        /// <summary>
        /// offset_face_start is measured from the start of the record's data (the decompressed data
        /// when compressed); the other five are absolute positions in fs.
        /// </summary>
        public long offset_size, offset_face_start, offset_offsets, offset_cflag, offset_data, offset_type;

        /// <summary>
        /// Current subrecord buffered by readField: its tag, size and bytes. An empty tag means
        /// nothing is buffered yet, and "KILL" means the end of the record was reached.
        /// </summary>
        private string c_t;
        private uint c_sz;
        private byte[] c_d;

        /// <summary>
        /// Absolute positions in the plugin of the group size field, the NPC_ size field and the
        /// NPC_ record data.
        /// </summary>
        private long esp_grup_sz_p, esp_npc_sz_p, esp_npc_p;
        private uint esp_grup_sz, esp_npc_sz, esp_npc_flags, esp_npc_sz_c;

        /// <summary>
        /// copyTilNext compares tags by their IndexOf in this string. A tag not listed gives -1, so
        /// it sorts before any target and is copied through. KILL comes last, so copying up to KILL
        /// copies everything left.
        /// </summary>
        private string order = "EDID VMAD OBND PTRN STCP ACBS SNAM INAM VTCK TPLT LTPT LTPC TPTA RNAM SPCT SPLO WNAM ANAM ATKR SPOR OCOR GWOR ECOR RCLR PRKZ PRKR PRPS FTYP NTRM COCT CNTO AIDT PKID KSIZ KWDA APPR CNAM FULL SHRT DATA DNAM PNAM HCLF ZNAM GNAM NAM5 NAM6 NAM7 NAM4 MWGT NAM8 PFRN CS2H CS2E CS2F CSCR DOFT SOFT DPLT CRIF FTST QNAM MSDK MSDV TETI TEND MRSV FMRI FMRS FMIN KILL";

        /// <summary>
        /// Only stores the path; no file is opened until process runs.
        /// </summary>
        public save(string f)
        {
            file = f;
        }

        /// <summary>
        /// rskip/rmove seek the reader relative or absolute, and wskip/wmove do the same for the
        /// writer.
        /// </summary>
        private void rskip(long c)
        {
            br.BaseStream.Seek(c, SeekOrigin.Current);
        }
        private void rmove(long o)
        {
            br.BaseStream.Seek(o, SeekOrigin.Begin);
        }
        private void wskip(long c)
        {
            bw.BaseStream.Seek(c, SeekOrigin.Current);
        }
        private void wmove(long o)
        {
            bw.BaseStream.Seek(o, SeekOrigin.Begin);
        }
        private long rpos()
        {
            return br.BaseStream.Position;
        }
        private long wpos()
        {
            return bw.BaseStream.Position;
        }
        /// <summary>
        /// Decodes l raw bytes with Encoding.Default; used for 4-byte tags and for length-prefixed
        /// strings.
        /// </summary>
        private string readString(int l)
        {
            return Encoding.Default.GetString(br.ReadBytes(l));
        }
        private byte[] getBytes(string s)
        {
            return Encoding.Default.GetBytes(s);
        }
        /// <summary>
        /// fsizec is nonzero only for compressed data, where it holds the inflated length. This
        /// returns the length of the data as it is read, e.g. fsize 300 with fsizec 900 gives 900.
        /// </summary>
        public uint getSize()
        {
            if (fsizec == 0)
            {
                return fsize;
            }
            return fsizec;
        }
        /// <summary>
        /// Formats a 3-byte reference in stored order. When bit 64 of the first byte is set it is
        /// cleared and the result is bracketed, otherwise "(!) " is prefixed: {0x41,0x12,0x34}
        /// gives "[00011234]".
        /// </summary>
        public string refform(byte[] x)
        {
            uint a = x[0];
            if ((a & 64) == 64)
            {
                a &= ~64u;
                return "[00" + hex((byte)a) + hex(x[1]) + hex(x[2]) + "]";
            }
            return "(!) " + hex((byte)a) + hex(x[1]) + hex(x[2]);
        }
        /// <summary>
        /// Same formatting, but reads the three bytes from br and advances it by 3.
        /// </summary>
        public string refform()
        {
            uint a = br.ReadByte();
            if ((a & 64) == 64)
            {
                a &= ~64u;
                return "[00" + hex((byte)a) + hex(br.ReadBytes(2)) + "]";
            }
            return "(!) " + hex((byte)a) + hex(br.ReadBytes(2));
        }
        public bool outputFaceTXT()
        {
            // Files that are not saves are handled as plugins, whose dump is a plain subrecord
            // listing.
            if (!file.EndsWith(".fos")) {
                return dumpPlugin();
            }
            StreamWriter Log = new StreamWriter(file + ".FACEDUMP.txt");
            // refid was built as b0*65536+b1*256+b2. BitConverter gives the bytes little-endian,
            // so picking id[2], id[1], id[0] restores the order the bytes had in the file.
            byte[] id = BitConverter.GetBytes(refid);
            byte[] id_f = {id[2], id[1], id[0]};
            Log.WriteLine(refform(id_f));
            Log.WriteLine();

            // Uncompressed data sits in fs right after the size fields, so the face start is added
            // to offset_size + fsize_sz. Inflated data starts at 0 in ms.
            if (fsizec == 0)
            {
                br = new BinaryReader(fs);
                rmove(offset_face_start + offset_size + fsize_sz);
            }
            else
            {
                br = new BinaryReader(ms);
                rmove(offset_face_start);
            }

            // Each block is read only when its cflags bit is set, and strictly in this order,
            // because every read advances br. copyFacePLUGIN skips or reads the same blocks in the
            // same order.
            if ((cflags & 16777216) == 16777216) {
                Log.WriteLine("[Gender]");
                Log.WriteLine((br.ReadByte() == 1) ? "Female" : "Male");
                Log.WriteLine();
            }

            // Two 3-byte references, 6 bytes in all, which is the amount copyFacePLUGIN skips for
            // this bit.
            if ((cflags & 33554432) == 33554432)
            {
                Log.WriteLine("[RNAM: Race]");
                Log.WriteLine("FORM: " + refform());
                Log.WriteLine("[ATKR: Attack Race]");
                Log.WriteLine("FORM: " + refform());
                Log.WriteLine();
            }

            // 18432 is 16384 + 2048, so both bits must be set for the whole face block to be read.
            if ((cflags & 18432) == 18432)
            {
                br.ReadByte(); //flags

                Log.WriteLine("[HCLF: Hair Color]");
                Log.WriteLine("FORM: " + refform());
                Log.WriteLine();

                Log.WriteLine("[QNAM: Skin Tone]");
                // Each colour channel byte is scaled to 0..1, e.g. 128 gives about 0.502.
                Log.WriteLine("R: " + (br.ReadByte() / 255f) + " G: " + (br.ReadByte() / 255f) + " B: " + (br.ReadByte() / 255f) + " A: " + (br.ReadByte() / 255f));
                Log.WriteLine();

                Log.WriteLine("[FTST: Texture]");
                Log.WriteLine("FORM: " + refform());
                Log.WriteLine();

                Log.WriteLine("[PNAM: Head Parts]");
                // The count byte is divided by 4 with integer division, so a byte of 12 gives 3
                // head-part references.
                uint pnams = (uint)(br.ReadByte() / 4);
                while (pnams-- > 0)
                {
                    Log.WriteLine("FORM: " + refform());
                }
                Log.WriteLine();

                // One byte is skipped, then a 4-byte count of key/value pairs follows, each 4
                // bytes, collected into two hex strings.
                br.ReadByte();
                pnams = br.ReadUInt32();
                string msdk = "";
                string msdv = "";
                while (pnams-- > 0)
                {
                    msdk += hex(br.ReadBytes(4));
                    msdv += hex(br.ReadBytes(4));
                }
                Log.WriteLine("[MSDK: Keys]");
                Log.WriteLine(msdk);
                Log.WriteLine("[MSDV: Values]");
                Log.WriteLine(msdv);
                Log.WriteLine();


                Log.WriteLine("[FMRI|FMRS]");
                pnams = br.ReadUInt32();
                while (pnams-- > 0)
                {
                    // Each entry is 4 + 36 = 40 bytes, the stride copyFacePLUGIN uses to skip
                    // these entries.
                    Log.WriteLine("FMRI: " + hex(br.ReadBytes(4)) + "\tFMRS: " + hex(br.ReadBytes(36)));
                }
                Log.WriteLine();

                string head;
                Log.WriteLine("[TETI|TEND Incomplete]");
                pnams = br.ReadUInt32();
                // Each entry holds 2 bytes, a 4-byte type and a float scaled by 100 and rounded to
                // a byte; entries that round to 0 are dropped. For example 0.5 with type FFFFFFFF
                // gives TETI 0200 plus the two bytes and TEND "32".
                while (pnams-- > 0)
                {
                    msdk = hex(br.ReadBytes(2)); //unk2
                    msdv = hex(br.ReadBytes(4)); //morphtype
                    head = hex((byte)Math.Round(br.ReadSingle() * 100d));
                    if (head != "00")
                    {
                        if (msdv == "FFFFFFFF")
                        {
                            msdk = "0200" + msdk;
                            msdv = head;
                        }
                        else
                        {
                            msdk = "0100" + msdk;
                            msdv = head + msdv + "0000";
                        }
                        Log.WriteLine("TETI: " + msdk + "\tTEND: " + msdv);
                    }
                }
                Log.WriteLine();
                Log.WriteLine("[MRSV]");
                msdk = "";
                pnams = br.ReadUInt32();
                // A 4-byte count followed by that many 4-byte values, all appended to one hex
                // string.
                while (pnams-- > 0)
                {
                    msdk += hex(br.ReadBytes(4));
                }
                Log.WriteLine(msdk);
                Log.WriteLine();

                Log.WriteLine("[MWGT: Body Shape]"); 
                // Three 4-byte floats in a row; copyFacePLUGIN carries the same 12 bytes into
                // MWGT.
                Log.WriteLine("FLOAT: " +  BitConverter.ToSingle(br.ReadBytes(4), 0));
                Log.WriteLine("FLOAT: " +  BitConverter.ToSingle(br.ReadBytes(4), 0));
                Log.WriteLine("FLOAT: " +  BitConverter.ToSingle(br.ReadBytes(4), 0));
                Log.WriteLine();

            }

            // Read last; no bytes after this reference are looked at.
            if ((cflags & 4096) == 4096)
            {
                Log.WriteLine("[DOFT: DEFAULT OUTFIT]");
                Log.WriteLine("FORM: " + refform());
                Log.WriteLine();
            }

            Log.Close();
            MessageBox.Show("DONE");
            return true;
        }
        public string hex(byte b)
        {
            // BitConverter.ToString yields dash-separated pairs such as "AB-CD", which become
            // "ABCD".
            return BitConverter.ToString(new byte[] { b }).Replace("-", "");
        }
        public string hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
        /// <summary>
        /// Writes a subrecord as a 4-byte tag, a 16-bit size and the data. From 32767 bytes up, an
        /// XXXX subrecord carrying the 32-bit length comes first, and the real header has size 0.
        /// For 40000 bytes the output is XXXX, 4, 40000, tag, 0, then the data.
        /// </summary>
        private void writeField(string t, byte[] b)
        {
            if (b.Length >= 32767)
            {
                bw.Write(getBytes("XXXX"));
                bw.Write((ushort)4);
                bw.Write((uint)b.Length);
                bw.Write(getBytes(t));
                bw.Write((ushort)0);
            }
            else
            {
                bw.Write(getBytes(t));
                bw.Write((ushort)b.Length);
            }
            bw.Write(b);
        }
        /// <summary>
        /// Mirror of writeField. After XXXX it skips that subrecord's 2-byte size, takes the 32-bit
        /// length, reads the real tag and skips its 16-bit size.
        /// </summary>
        private void readField()
        {
            c_t = readString(4);
            if (c_t == "XXXX")
            {
                rskip(2);
                c_sz = br.ReadUInt32();
                c_t = readString(4);
                rskip(2);
            }
            else
            {
                c_sz = br.ReadUInt16();
            }
            c_d = br.ReadBytes((int)c_sz);
        }
        /// <summary>
        /// Writes the buffered subrecord and reads the next one while the buffered tag sorts before
        /// t in order. The first tag at or after t stays buffered and unwritten. Once a write
        /// leaves the reader exactly at limit, c_t becomes "KILL", which stops every later
        /// copyTilNext and skipWhile. If the fields are EDID, FULL, PNAM, then copyTilNext("PNAM")
        /// writes EDID and FULL and leaves PNAM buffered.
        /// </summary>
        private void copyTilNext(string t, uint limit)
        {
            if(c_t == "")
                readField();
            while (order.IndexOf(c_t) < order.IndexOf(t))
            {
                writeField(c_t, c_d);
                if (rpos() == limit)
                {
                    c_t = "KILL";
                    return;
                }
                readField();
            }
        }
        /// <summary>
        /// Drops buffered subrecords whose tag occurs inside t, e.g. both MSDK and MSDV for "MSDK
        /// MSDV", until a different tag is buffered for the next copyTilNext.
        /// </summary>
        private void skipWhile(string t, uint limit)
        {
            while (t.Contains(c_t))
            {
                if (rpos() == limit)
                {
                    c_t = "KILL";
                    return;
                }
                readField();
            }
        }
        /// <summary>
        /// Turns a 3-byte stored reference into a 4-byte little-endian id with bit 64 cleared, e.g.
        /// {0x41,0x12,0x34} gives {0x34,0x12,0x01,0x00}.
        /// </summary>
        private byte[] idbytes(byte[] b)
        {
            return new byte[] { b[2], b[1], (byte)(b[0] & ~64), 0 };
        }
        /// <summary>
        /// Writes file + ".FACESWAP.esp". Everything up to the NPC_ record data is copied
        /// unchanged, then the record's subrecords are rebuilt with this instance's data and src's
        /// face values.
        /// </summary>
        public bool copyFacePLUGIN(save src)
        {
            FileStream nfs = new FileStream(file + ".FACESWAP.esp", FileMode.Create, FileAccess.Write);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(nfs);
            rmove(0);
            wmove(0);

            // Clears any buffered subrecord so the first copyTilNext starts by reading one.
            c_t = "";
            streamCopy(fs, nfs, (uint)esp_npc_p);

            uint limit;
            // For a compressed record the subrecords are read from ms starting at 0, and limit is
            // the inflated length. Otherwise limit is the absolute end of the record data in fs.
            if ((esp_npc_flags & 262144) == 262144)
            {
                br = new BinaryReader(ms);
                rmove(0);
                limit = esp_npc_sz_c;
            }
            else
            {
                limit = (uint)(esp_npc_sz + esp_npc_p);
            }

            // Positions src.br on its face data the same way outputFaceTXT does.
            if (src.fsizec == 0)
            {
                src.br = new BinaryReader(src.fs);
                src.rmove(src.offset_face_start + src.offset_size + src.fsize_sz);
            }
            else
            {
                src.br = new BinaryReader(src.ms);
                src.rmove(src.offset_face_start);
            }

            // The gender byte and the two 3-byte race references are not copied into the plugin,
            // so they are stepped over.
            if ((src.cflags & 16777216) == 16777216)
            {
                src.rskip(1);
            }

            if ((src.cflags & 33554432) == 33554432)
            {
                src.rskip(6);
            }

            if ((src.cflags & 18432) == 18432)
            {
                // The flags byte is skipped. Hair, the four colour bytes (made into four 4-byte
                // floats, 16 bytes) and the texture reference are read ahead, because the plugin
                // wants them in a different sequence from the save.
                src.rskip(1);
                byte[] hair = idbytes(src.br.ReadBytes(3));
                MessageBox.Show(hex(hair));
                byte[] qnam = ((BitConverter.GetBytes((float)src.br.ReadByte() / 255)
                         .Concat(BitConverter.GetBytes((float)src.br.ReadByte() / 255)))
                         .Concat(BitConverter.GetBytes((float)src.br.ReadByte() / 255)))
                         .Concat(BitConverter.GetBytes((float)src.br.ReadByte() / 255))
                         .ToArray();
                byte[] ftst = idbytes(src.br.ReadBytes(3));

                //let's be naive about the order of sub-records.
                copyTilNext("PNAM", limit);

                // Each source head part becomes its own PNAM, and then the plugin's old PNAMs are
                // discarded.
                uint pnams = (uint)(src.br.ReadByte() / 4);
                while (pnams-- > 0)
                {
                    writeField("PNAM", idbytes(src.br.ReadBytes(3)));
                }
                skipWhile("PNAM", limit);

                copyTilNext("HCLF", limit);
                writeField("HCLF", hair);
                skipWhile("HCLF", limit);
                

                // The MWGT values come after MRSV in the save, so 12 zero bytes are written here
                // and their position is kept. The final value has the same length, so overwriting
                // it later shifts nothing.
                copyTilNext("MWGT", limit);
                long mwgt_src = wpos();
                writeField("MWGT", new byte[12]);
                skipWhile("MWGT", limit);

                copyTilNext("FTST", limit);
                writeField("FTST", ftst);
                skipWhile("FTST", limit);

                copyTilNext("QNAM", limit);
                writeField("QNAM", qnam);
                skipWhile("QNAM", limit);

                // Skips the byte ahead of the key/value count, as outputFaceTXT does.
                src.rskip(1);

                copyTilNext("MSDK", limit);
                pnams = src.br.ReadUInt32();
                byte[] msdk = new byte[0];
                byte[] msdv = new byte[0];
                while (pnams-- > 0)
                {
                    msdk = msdk.Concat(src.br.ReadBytes(4)).ToArray();
                    msdv = msdv.Concat(src.br.ReadBytes(4)).ToArray();
                }
                writeField("MSDK", msdk);
                writeField("MSDV", msdv);
                skipWhile("MSDK MSDV", limit);

                // The FMRI/FMRS entries come before TETI in the save but after it in the plugin.
                // Their count and position are kept, and the 40-byte entries are skipped to reach
                // the TETI data.
                uint s;
                long fmri_src;
                s = src.br.ReadUInt32();
                fmri_src = src.rpos();
                src.rskip(s * 40);

                // Same transform as in the dump, written as bytes. Two bytes 0A 00 with type
                // FFFFFFFF and 0.25 give TETI {02,00,0A,00} and TEND {25}.
                copyTilNext("TETI", limit);
                pnams = src.br.ReadUInt32();
                while (pnams-- > 0)
                {
                    msdk = src.br.ReadBytes(2); //unk2
                    msdv = src.br.ReadBytes(4); //morphtype
                    byte head = (byte)Math.Round(src.br.ReadSingle() * 100d);
                    if (head > 0)
                    {
                        if (msdv[0] == 255 && msdv[1] == 255 && msdv[2] == 255 && msdv[3] == 255)
                        {
                            writeField("TETI", (new byte[] {0x02, 0}.Concat(msdk)).ToArray());
                            writeField("TEND", new byte[] {head});
                        }
                        else
                        {
                            writeField("TETI", (new byte[] {0x01, 0}.Concat(msdk)).ToArray());
                            writeField("TEND", (new byte[] {head}.Concat(msdv).Concat(new byte[2])).ToArray());
                        }
                    }
                }
                skipWhile("TETI TEND", limit);

                copyTilNext("MRSV", limit);
                // A 4-byte count followed by count*4 bytes, which become the data of one MRSV.
                writeField("MRSV", src.br.ReadBytes((int)src.br.ReadUInt32() * 4));
                skipWhile("MRSV", limit);

                // The three body-shape floats follow MRSV in the save and fill the placeholder
                // written earlier.
                byte[] mwgt_n = src.br.ReadBytes(12);


                copyTilNext("FMRI", limit);
                // Returns src.br to the kept FMRI position; the s entries are written as FMRI/FMRS
                // pairs.
                src.rmove(fmri_src);
                pnams = s;
                while (pnams-- > 0)
                {
                    writeField("FMRI", src.br.ReadBytes(4));
                    writeField("FMRS", src.br.ReadBytes(36));
                }
                skipWhile("FMRI FMRS", limit);

                // Copies all remaining subrecords until limit is reached, then overwrites the MWGT
                // placeholder and puts the writer back at the end.
                copyTilNext("KILL", limit);
                long endpos = wpos();
                wmove(mwgt_src);
                writeField("MWGT", mwgt_n);
                wmove(endpos);
            }
            // Copies whatever is left in the current reader stream: the rest of the file when
            // uncompressed, or the rest of ms when compressed.
            streamCopy(br.BaseStream, bw.BaseStream, (uint)(br.BaseStream.Length - rpos()));

            // For a compressed record, the part of the file after the stored record still has to
            // be copied from fs.
            if ((esp_npc_flags & 262144) == 262144)
            {
                br = new BinaryReader(fs);
                rmove(esp_npc_p + esp_npc_sz);
                streamCopy(br.BaseStream, bw.BaseStream, (uint)(br.BaseStream.Length - rpos()));
            }

            // Both positions now sit at the ends of their files, so mod is how much the file grew.
            // The group size field includes its 24-byte header, hence the +24 on esp_grup_sz. The
            // record size grows by mod, and the compression bit is cleared because the data was
            // written inflated.
            uint mod = (uint)(wpos() - rpos());
            wmove(esp_grup_sz_p);
            bw.Write(esp_grup_sz + mod + 24);
            wmove(esp_npc_sz_p);
            bw.Write(esp_npc_sz + mod);
            bw.Write(esp_npc_flags & ~262144u);

            bw.Close();
            MessageBox.Show("DONE");
            return true;
        }
        /// <summary>
        /// Both instances must have been processed. Plugins go to copyFacePLUGIN, while saves are
        /// written to file + ".FACESWAP.fos".
        /// </summary>
        public bool copyFace(save src)
        {
            if (!ready)
            {
                return false;
            }
            if (!src.ready)
            {
                return false;
            }
            if (!file.EndsWith(".fos"))
            {
                return copyFacePLUGIN(src);
            }
            FileStream nfs = new FileStream(file + ".FACESWAP.fos", FileMode.Create, FileAccess.Write);
            fs.Seek(0, SeekOrigin.Begin);
            br = new BinaryReader(fs);
            bw = new BinaryWriter(nfs);

            // Copies up to the type byte, writes 0x89 in its place and copies the version byte.
            // With 0x89, (type & 192) is 128 and (type & 63) is 9, so process would read two
            // 4-byte size fields for this record.
            streamCopy(br.BaseStream, nfs, (uint)offset_type);
            nfs.WriteByte(0x89);
            rskip(1);
            streamCopy(br.BaseStream, nfs, (uint)(offset_size - nfs.Position));

            // my_sz and new_sz are the face lengths of each record, and final_sz is this record's
            // data before its face plus src's face. For example, sizes 500 and 450 with face
            // starts 120 and 100 give 380, 350 and a final size of 470.
            uint my_sz = (uint)(getSize() - offset_face_start);
            uint new_sz = (uint)(src.getSize() - src.offset_face_start);
            uint final_sz = getSize() - my_sz + new_sz;
            uint final_sz_c = 0;
            // Written as an uncompressed record: the data size followed by a zero compressed size,
            // 8 bytes in all.
            bw.Write(final_sz);
            bw.Write(final_sz_c);
            // Steps over the old size fields. When the record was compressed, its bytes before the
            // face are taken from the inflated ms instead.
            rskip(fsize_sz);
            if (fsizec != 0)
            {
                br = new BinaryReader(ms);
                rmove(0);
            }
            
            streamCopy(br.BaseStream, nfs, (uint)offset_face_start);

            // Source face bytes come from src's inflated ms or from its file, just past its size
            // fields.
            if (src.fsizec != 0)
            {
                src.br = new BinaryReader(src.ms);
                src.rmove(src.offset_face_start);
            }
            else
            {
                src.br = new BinaryReader(src.fs);
                src.rmove((src.offset_size + src.fsize_sz) + src.offset_face_start);
            }
            streamCopy(src.br.BaseStream, nfs, new_sz);

            // Resumes the original file right after the old stored record, at offset_size +
            // fsize_sz + fsize.
            br = new BinaryReader(fs);
            rmove(offset_size + fsize_sz + fsize);
            streamCopy(br.BaseStream, nfs, (uint)(fs.Length - fs.Position));

            // The file grew by off_mod: the new data plus 8 size bytes, minus the old data and
            // size bytes. Old fsize 300 with fsize_sz 4 and final_sz 470 gives 174. Table offsets
            // past this record's size fields move by that amount, and earlier ones stay put.
            nfs.Seek(offset_offsets, SeekOrigin.Begin);
            int off_mod = (int)((final_sz - fsize) + 8 - fsize_sz);
            if (offset1 > offset_size)
            {
                bw.Write((uint)(offset1 + off_mod));
            }
            else
            {
                bw.Write(offset1);
            }
            if (offset2 > offset_size)
            {
                bw.Write((uint)(offset2 + off_mod));
            }
            else
            {
                bw.Write(offset2);
            }
            if (offset3 > offset_size)
            {
                bw.Write((uint)(offset3 + off_mod));
            }
            else
            {
                bw.Write(offset3);
            }
            if (offset4 > offset_size)
            {
                bw.Write((uint)(offset4 + off_mod));
            }
            else
            {
                bw.Write(offset4);
            }
            if (offset5 > offset_size)
            {
                bw.Write((uint)(offset5 + off_mod));
            }
            else
            {
                bw.Write(offset5);
            }
            if (offset6 > offset_size)
            {
                bw.Write((uint)(offset6 + off_mod));
            }
            else
            {
                bw.Write(offset6);
            }

            // The bits that decide which face blocks are present take src's values, so they match
            // the spliced bytes. All other bits keep this file's values, since the bytes before
            // the face came from this file.
            nfs.Seek(offset_cflag, SeekOrigin.Begin);
            if ((src.cflags & 33554432) == 33554432)
            {
                cflags |= 33554432;
            }
            else
            {
                cflags &= ~33554432u;
            }
            if ((src.cflags & 16777216) == 16777216)
            {
                cflags |= 16777216;
            }
            else
            {
                cflags &= ~16777216u;
            }
            if ((src.cflags & 4096) == 4096)
            {
                cflags |= 4096;
            }
            else
            {
                cflags &= ~4096u;
            }
            if ((src.cflags & 16384) == 16384)
            {
                cflags |= 16384;
            }
            else
            {
                cflags &= ~16384u;
            }
            if ((src.cflags & 2048) == 2048)
            {
                cflags |= 2048;
            }
            else
            {
                cflags &= ~2048u;
            }
            bw.Write(cflags);


            bw.Close();
            MessageBox.Show("DONE");
            return true;
        }

        private bool loadFace()
        {
            // Walks the fields ahead of the face data in the order their cflags bits gate them,
            // leaving br at the face start. Only when refid is 4194311 does a level or name that
            // differs from the header values fail the load.
            if ((cflags & 2) == 2)
            {
                rskip(6);
                if (br.ReadUInt32() != level && refid == 4194311)
                {
                    return false;
                }
                rskip(10);
            }
            if ((cflags & 64) == 64)
            {
                rskip(br.ReadByte());
            }
            if ((cflags & 32) == 32)
            {
                if (readString(br.ReadUInt16()) != name && refid == 4194311)
                {
                    return false;
                }
            }
            if ((cflags & 1024) == 1024)
            {
                rskip(3);
            }
            if ((cflags & (8 | 512)) == (8 | 512))
            {
                rskip(32);
            }
            // Stores the face start relative to the record data. With offset_size 1000, fsize_sz 4
            // and a position of 1050 in fs, the result is 46; in ms the position is already
            // relative.
            if (fsizec == 0)
            {
                offset_face_start = (rpos() - fsize_sz) - offset_size;
            }
            else
            {
                offset_face_start = rpos();
            }
            return true;
        }

        /// <summary>
        /// Copies l bytes from a's current position to b's current position through one buffer of l
        /// bytes; an l of 0 copies nothing.
        /// </summary>
        private void streamCopy(Stream a, Stream b, uint l)
        {
            if (l > 0)
            {
                byte[] buffer = new byte[l];
                // A stream such as a DeflateStream may return fewer bytes than asked for in one
                // read, so reading goes on until l bytes are in or the stream ends.
                int n = 0;
                int r;
                while (n < l && (r = a.Read(buffer, n, (int)l - n)) > 0)
                {
                    n += r;
                }
                b.Write(buffer, 0, (int)l);
            }
        }

        /// <summary>
        /// Skips 2 stored bytes and inflates the remaining fsize - 2 with DeflateStream into an ms
        /// of fsizec bytes. br is left on ms at 0, so loadFace reads inflated data.
        /// </summary>
        private void decompress()
        {
            ms = new MemoryStream((int)fsizec);
            MemoryStream mt = new MemoryStream((int)fsize - 2);
            rskip(2);
            streamCopy(fs, mt, fsize - 2);
            mt.Seek(0, SeekOrigin.Begin);
            DeflateStream df = new DeflateStream(mt, CompressionMode.Decompress);
            streamCopy(df, ms, fsizec);
            br = new BinaryReader(ms);
            rmove(0);
        }
        /// <summary>
        /// The record data starts with its 4-byte inflated length, so esp_npc_sz - 6 compressed
        /// bytes remain after that and the 2 skipped bytes.
        /// </summary>
        private void decompressPLUGIN()
        {
            esp_npc_sz_c = br.ReadUInt32();
            ms = new MemoryStream((int)esp_npc_sz_c);
            MemoryStream mt = new MemoryStream((int)esp_npc_sz - 6);
            rskip(2);
            streamCopy(fs, mt, esp_npc_sz - 6);
            mt.Seek(0, SeekOrigin.Begin);
            DeflateStream df = new DeflateStream(mt, CompressionMode.Decompress);
            streamCopy(df, ms, esp_npc_sz_c);
            br = new BinaryReader(ms);
            rmove(0);
        }
        /// <summary>
        /// Lists every subrecord as "tag | size | hex". An XXXX length is held in s, and the next
        /// field uses it in place of its own 16-bit size.
        /// </summary>
        public bool dumpPlugin()
        {
            long pos;
            long len;
            if ((esp_npc_flags & 262144) == 262144)
            {
                br = new BinaryReader(ms);
                pos = 0;
                len = esp_npc_sz_c;
            }
            else
            {
                br = new BinaryReader(fs);
                pos = esp_npc_p;
                len = esp_npc_sz;
            }
            rmove(pos);
            StreamWriter Log = new StreamWriter(file + ".NPC.txt");
            string f;
            uint s = 0;
            while (len - (rpos() - pos) > 0)
            {
                f = readString(4);
                if (f == "XXXX")
                {
                    rskip(2);
                    s = br.ReadUInt32();
                    Log.WriteLine("XXXX | 4 | " + s);
                }
                else
                {
                    if (s > 0)
                        rskip(2);
                    else
                        s = br.ReadUInt16();
                    Log.WriteLine(f + " | " + s + " | " + hex(br.ReadBytes((int)s)));
                    s = 0;
                }
            }
            Log.Close();
            MessageBox.Show("DONE");
            return true;
        }
        /// <summary>
        /// Skips the leading TES4 header (its size plus the 16 header bytes after tag and size). It
        /// then walks the top groups, each skip covering the previous group's content, until it
        /// finds an NPC_ group of type 0. Any tag other than GRUP fails.
        /// </summary>
        public bool processPLUGIN()
        {
            uint des;
            if (readString(4) == "TES4")
            {
                des = br.ReadUInt32();
                rskip(16 + des);
            }
            esp_grup_sz = 0;
            string label;
            uint group_t;
            do
            {
                
                rskip(esp_grup_sz);
                if (readString(4) != "GRUP")
                {
                    return false;
                }
                esp_grup_sz_p = rpos();
                // The stored size includes the 24-byte group header; subtracting it lets the next
                // loop pass skip exactly the group content.
                esp_grup_sz = br.ReadUInt32() - 24;
                label = readString(4);
                group_t = br.ReadUInt32();
                rskip(8);
            } while (label != "NPC_" || group_t != 0);
            esp_npc_sz = 0;
            uint npc_f;
            // Each NPC_ header is tag, size, flags, id and 8 more bytes. Its size covers only the
            // data, so rskip(esp_npc_sz) reaches the next record, and the search stops at the
            // record whose id is charid.
            do
            {
                rskip(esp_npc_sz);
                if (readString(4) != "NPC_")
                {
                    return false;
                }
                esp_npc_sz_p = rpos();
                esp_npc_sz = br.ReadUInt32();
                esp_npc_flags = br.ReadUInt32();
                npc_f = br.ReadUInt32();
                rskip(8);
                esp_npc_p = rpos();
            } while (npc_f != charid);

            // Bit 262144 of the record flags marks the data as compressed.
            if ((esp_npc_flags & 262144) == 262144)
            {
                decompressPLUGIN();
            }
            return true;
        }
        public void process(uint id)
        {
            // A second call on a ready instance does nothing, so the first charid stays in force.
            if (ready)
            {
                return;
            }
            charid = id;
            ready = false;
            fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            br = new BinaryReader(fs);
            if (!file.EndsWith(".fos"))
            {
                if (processPLUGIN())
                {
                    MessageBox.Show("Successfully loaded plugin.");
                    ready = true;
                    return;
                }
                else
                {
                    fs.Close();
                    MessageBox.Show("Failed to load plugin.");
                    return;
                }
            }
            // Reads the fixed header fields in order, the screenshot of picw*pich 4-byte pixels,
            // and the list of plugin names, each with a 16-bit length. The position of the
            // six-offset table is kept for copyFace.
            if (readString(12) == "FO4_SAVEGAME")
            {
                head_len = br.ReadUInt32();
                version = br.ReadUInt32();
                save_num = br.ReadUInt32();
                name = readString(br.ReadUInt16());
                level = br.ReadUInt32();
                location = readString(br.ReadUInt16());
                datetime = readString(br.ReadUInt16());
                race = readString(br.ReadUInt16());
                sex = br.ReadUInt16();
                exp = br.ReadUInt32();
                nexp = br.ReadUInt32();
                br.ReadUInt32(); //unknown
                br.ReadUInt32(); //unknown
                picw = br.ReadUInt32();
                pich = br.ReadUInt32();
                uint des = picw * pich;
                while (des-- > 0)
                {
                    br.ReadUInt32(); //ARGB
                }
                form_ver = br.ReadByte();
                game_ver = readString(br.ReadUInt16());
                plugin_list_len = br.ReadUInt32();
                plugin_count = br.ReadByte();
                des = plugin_count;
                while (des-- > 0)
                {
                    rskip(br.ReadUInt16());
                }
                offset_offsets = rpos();
                offset1 = br.ReadUInt32();
                offset2 = br.ReadUInt32();
                offset3 = br.ReadUInt32();
                offset4 = br.ReadUInt32();
                offset5 = br.ReadUInt32();
                offset6 = br.ReadUInt32();
                count1 = br.ReadUInt32();
                count2 = br.ReadUInt32();
                count3 = br.ReadUInt32();
                count4 = br.ReadUInt32();
                // Fifteen 4-byte values after the counts are expected to be zero; a nonzero one
                // only shows a message and parsing goes on.
                des = 15;
                while (des-- > 0)
                {
                    if (br.ReadUInt32() != 0)
                    {
                        MessageBox.Show("INVALID?");
                    }
                }
                // Walks count4 change-form entries from offset5. Each starts with a 3-byte
                // big-endian id, so bytes 00 00 14 give 20. The positions of the flags, type and
                // size fields are kept for copyFace.
                rmove(offset5);
                while (count4-- > 0)
                {
                    refid = (uint)((br.ReadByte() * 65536) + (br.ReadByte() * 256) + (br.ReadByte() * 1));

                    offset_cflag = rpos();
                    cflags = br.ReadUInt32();
                    offset_type = rpos();
                    ftype = br.ReadByte();
                    fversion = br.ReadByte();

                    offset_size = rpos();
                    // The top two bits of ftype set the width of both size fields: 0 means 1 byte
                    // each, 64 means 2 and 128 means 4. fsize_sz is their combined length.
                    if ((ftype & 192) == 0)
                    {
                        fsize_sz = 2;
                        fsize = br.ReadByte();
                        fsizec = br.ReadByte();
                    }
                    else if ((ftype & 192) == 64)
                    {
                        fsize_sz = 4;
                        fsize = br.ReadUInt16();
                        fsizec = br.ReadUInt16();
                    }
                    else if ((ftype & 192) == 128)
                    {
                        fsize_sz = 8;
                        fsize = br.ReadUInt32();
                        fsizec = br.ReadUInt32();
                    }
                    
                    offset_data = rpos();

                    // Only an entry with the wanted id and (ftype & 63) equal to 9 is decoded.
                    // Other entries are passed by skipping their fsize stored bytes.
                    if (refid == charid)
                    {
                        if ((ftype & 63) == 9)
                        {
                            if (fsizec != 0)
                            {
                                decompress();
                            }
                            if (loadFace())
                            {
                                ready = true;
                                MessageBox.Show("Successfully loaded face data!");
                                return;
                            }
                            else
                            {
                                fs.Close();
                                MessageBox.Show("Failed to decode face.");
                                return;
                            }
                        }
                    }
                    
                    rskip(fsize);
                }
            }
            // Reached when the signature does not match or no entry matched.
            fs.Close();
            MessageBox.Show("Failed to read save.");
        }
    }
}
