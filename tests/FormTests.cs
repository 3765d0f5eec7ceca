/*
 * Runs the main window end to end. Each test instance gets its own temporary folder and a visible
 * Form1, and writes save and plugin images from TestFiles into that folder. It then types paths
 * and hex IDs into the boxes and clicks buttons through click, which returns the text of every
 * message box shown. A load has to come before a dump or a copy, and outputs are read back from
 * the input path plus a suffix such as .FACEDUMP.txt, .NPC.txt or .FACESWAP.fos. xUnit disposes
 * the instance after each test, which deletes the folder with every output in it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FO4FaceRipper.Tests
{
    /// <summary>
    /// Drives the main window as Program makes it: paths and IDs typed into its boxes, buttons
    /// clicked, message boxes read and closed.
    /// </summary>
    public class FormTests : IDisposable
    {
        /// <summary>
        /// A fresh random folder per instance; xUnit builds a new instance for every test, so one
        /// test's outputs never meet another's.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Form1 form = new Form1();

        public FormTests()
        {
            // Numbers in the expected dumps use dots, such as 0.2 and 0.75; the invariant culture
            // stops any formatting that follows the current culture from writing commas instead.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(dir);
            // PerformClick raises Click only when the button can be selected, which needs the form
            // to be visible.
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            // Removes the folder together with every file the test or the program wrote into it.
            Directory.Delete(dir, true);
        }

        private string write(string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }
        /// <summary>
        /// Clicks a button and returns the texts of the message boxes that it shows, each closed
        /// by a timer from inside the box's modal loop, and disposed here rather than by a
        /// finalizer while Mono shuts down.
        /// </summary>
        private List<string> click(string button)
        {
            List<string> shown = new List<string>();
            List<Form> boxes = new List<Form>();
            // Reads the shown text from a private field of Mono's nested MessageBoxForm; if that
            // type is absent, GetNestedType returns null and the chained GetField call throws.
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 })
            {
                // PerformClick runs the handler synchronously, and MessageBox.Show blocks in a
                // modal loop, so this tick is what runs while a box is open; closing the box is
                // what lets Show return.
                timer.Tick += (s, e) =>
                {
                    // Matches forms whose type is nested in MessageBox; ToList takes a copy first
                    // because Close removes entries from OpenForms during the loop. A handler that
                    // shows two boxes in turn yields two entries.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().DeclaringType == typeof(MessageBox)).ToList())
                    {
                        shown.Add((string)text.GetValue(box));
                        boxes.Add(box);
                        box.Close();
                    }
                };
                // Started before the click so the timer is already running when the first modal
                // loop begins; ticks with no box open do nothing.
                timer.Start();
                ((Button)form.Controls[button]).PerformClick();
            }
            // The boxes outlive the timer's using block and are disposed here, after the click has
            // returned.
            boxes.ForEach(box => box.Dispose());
            return shown;
        }
        private List<string> load(string row, string path, string id)
        {
            // Controls are found by the Name the designer gave them, so row must be target or
            // source.
            form.Controls[row + "PathTextBox"].Text = path;
            form.Controls[row + "IdTextBox"].Text = id;
            return click(row + "LoadButton");
        }
        private string source()
        {
            // Seed 7 change form for ID 400007, compressed, with ftype 0x49: 0x49 & 192 is 64, so
            // its two sizes are ushorts, and 0x49 & 63 is 9.
            return write("source.fos", TestFiles.save(TestFiles.changeForm(0x400007, 0x49, 7, true)));
        }

        /// <summary>
        /// Expected dump of the seed 1 change form: gender byte 1 prints Female, QNAM bytes 0, 51,
        /// 102, 255 print divided by 255, and MSDK and MSDV print as little-endian hex (0x1001 is
        /// 01100000, 0.25f is 0000803E). Of the three TETI entries, the one holding 0.001 is
        /// absent.
        /// </summary>
        private const string dumpOfSeed1 = @"[00000007]

[Gender]
Female

[RNAM: Race]
FORM: [00013741]
[ATKR: Attack Race]
FORM: [00013751]

[HCLF: Hair Color]
FORM: [000A0001]

[QNAM: Skin Tone]
R: 0 G: 0.2 B: 0.4 A: 1

[FTST: Texture]
FORM: [000B0001]

[PNAM: Head Parts]
FORM: [000C0001]
FORM: [000C0101]
FORM: [000C0201]

[MSDK: Keys]
0110000001200000
[MSDV: Values]
0000803E000000BF

[FMRI|FMRS]
FMRI: 01300000	FMRS: 010101010101010101010101010101010101010101010101010101010101010101010101

[TETI|TEND Incomplete]
TETI: 02000101	TEND: 32
TETI: 01000102	TEND: 4BF0E0D0000000

[MRSV]
0140000002400000

[MWGT: Body Shape]
FLOAT: 1
FLOAT: 0.5
FLOAT: 0.75

[DOFT: DEFAULT OUTFIT]
FORM: [000D0001]

";

        [Theory]
        [InlineData(9, false)]
        [InlineData(0x49, true)]
        public void LoadsAndDumpsAPlayerFromASave(byte ftype, bool compressed)
        {
            // Uncompressed ftype 9 uses one-byte sizes, which the 219-byte seed 1 data fits; 0x49
            // uses ushort sizes and zlib data. The change forms before and after 400007 make the
            // loader step past others by their sizes.
            string path = write("player.fos", TestFiles.save(
                TestFiles.otherForm(0x400014, 1, new byte[30]),
                TestFiles.changeForm(0x400007, ftype, 1, compressed),
                TestFiles.otherForm(0x400020, 0, new byte[10])));
            Assert.Equal(new[] { "Successfully loaded face data!" }, load("target", path, "400007"));
            Assert.Equal(new[] { "DONE" }, click("targetDumpButton"));
            // Line ends are normalized so the comparison does not depend on the platform's
            // newline.
            Assert.Equal(dumpOfSeed1, File.ReadAllText(path + ".FACEDUMP.txt").Replace(Environment.NewLine, "\n"));
        }

        [Theory]
        [InlineData("1A001", 1, false)]
        [InlineData("1A002", 2, true)]
        public void LoadsAndDumpsAnNpcFromAPlugin(string id, byte seed, bool big)
        {
            string path = write("npcs.esp", TestFiles.plugin());
            Assert.Equal(new[] { "Successfully loaded plugin." }, load("target", path, id));
            Assert.Equal(new[] { "DONE" }, click("targetDumpButton"));
            // Each field is expected as type, length and hex bytes. A field of 32767 bytes or
            // more, here the 40000-byte DATA of 1A002, comes after an XXXX line holding its real
            // length; 1A002 is stored compressed, so its fields are expected inflated.
            IEnumerable<string> expected = TestFiles.npcFields(seed, true, big).SelectMany(f =>
                (f.Item2.Length >= 32767 ? new[] { "XXXX | 4 | " + f.Item2.Length } : new string[0])
                .Concat(new[] { f.Item1 + " | " + f.Item2.Length + " | " + BitConverter.ToString(f.Item2).Replace("-", "") }));
            Assert.Equal(expected, File.ReadAllLines(path + ".NPC.txt"));
        }

        [Theory]
        [InlineData("bad.fos", "400007", "Failed to read save.")]
        [InlineData("mismatch.fos", "400007", "Failed to decode face.")]
        [InlineData("npcs.esp", "1A009", "Failed to load plugin.")]
        [InlineData("npcs.esp", "1A00G", "The ID must be hex, such as 400007.")]
        public void AFailedLoadLeavesNothingToDumpOrCopy(string name, string id, string message)
        {
            // All three inputs are written in every case, so three files exist before the load.
            // bad.fos has a wrong 12-byte signature, mismatch.fos has a change form whose level of
            // 99 differs from the header's 12, and 1A009 is not an NPC_ in the plugin; 1A00G fails
            // the hex parse before any file is read.
            write("bad.fos", Encoding.ASCII.GetBytes("NOT_A_SAVE..").Concat(new byte[100]).ToArray());
            write("mismatch.fos", TestFiles.save(TestFiles.changeForm(0x400007, 9, 1, false, 99)));
            write("npcs.esp", TestFiles.plugin());
            Assert.Equal(new[] { message }, load("target", Path.Combine(dir, name), id));
            Assert.Equal(new[] { "Load the file first." }, click("targetDumpButton"));
            Assert.Equal(new[] { "Load both the target and the source first." }, click("copyFaceButton"));
            // Still three files: the failed load, the refused dump and the refused copy wrote no
            // output.
            Assert.Equal(3, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void CopiesAFaceFromSaveToSave()
        {
            byte[] before = TestFiles.save(
                TestFiles.otherForm(0x400014, 1, new byte[30]),
                TestFiles.changeForm(0x400007, 9, 1, false),
                TestFiles.otherForm(0x400020, 0, new byte[10]));
            string target = write("target.fos", before);
            load("target", target, "400007");
            // With only the target loaded, the copy is refused and no .FACESWAP.fos is written.
            Assert.Equal(new[] { "Load both the target and the source first." }, click("copyFaceButton"));
            Assert.False(File.Exists(target + ".FACESWAP.fos"));

            load("source", source(), "400007");
            Assert.Equal(new[] { "DONE" }, click("copyFaceButton"));
            // Loading the written save as the target again checks that it still parses, with the
            // usual success message.
            Assert.Equal(new[] { "Successfully loaded face data!" }, load("target", target + ".FACESWAP.fos", "400007"));
            click("targetDumpButton");
            click("sourceDumpButton");
            // Apart from each dump's first line, the target's face must now read exactly like the
            // source's seed 7 face.
            Assert.Equal(File.ReadAllLines(Path.Combine(dir, "source.fos.FACEDUMP.txt")).Skip(1),
                         File.ReadAllLines(target + ".FACESWAP.fos.FACEDUMP.txt").Skip(1));
            byte[] after = File.ReadAllBytes(target + ".FACESWAP.fos");
            // The table's six offsets point at marker bytes and the first change form. In the
            // written save each offset must still land on the same four bytes as before, so any
            // offset past the change forms has to follow whatever size the rewritten change form
            // has.
            uint[] was = TestFiles.offsets(before);
            uint[] now = TestFiles.offsets(after);
            for (int i = 0; i < 6; i++)
            {
                Assert.Equal(before.Skip((int)was[i]).Take(4), after.Skip((int)now[i]).Take(4));
            }
        }

        /// <summary>
        /// The face of seed 7 as copyFacePLUGIN writes it into an NPC_ record.
        /// </summary>
        private static readonly List<Tuple<string, byte[]>> faceOfSeed7 = new List<Tuple<string, byte[]>>
        {
            TestFiles.field("PNAM", new byte[] { 7, 0, 0x0C, 0 }), TestFiles.field("PNAM", new byte[] { 7, 1, 0x0C, 0 }),
            TestFiles.field("PNAM", new byte[] { 7, 2, 0x0C, 0 }), TestFiles.field("HCLF", new byte[] { 7, 0, 0x0A, 0 }),
            TestFiles.field("MWGT", new[] { 7f, 0.5f, 0.75f }.SelectMany(BitConverter.GetBytes).ToArray()),
            TestFiles.field("FTST", new byte[] { 7, 0, 0x0B, 0 }),
            TestFiles.field("QNAM", new[] { 0 / 255f, 51 / 255f, 102 / 255f, 255 / 255f }.SelectMany(BitConverter.GetBytes).ToArray()),
            TestFiles.field("MSDK", new[] { 0x1007u, 0x2007u }.SelectMany(BitConverter.GetBytes).ToArray()),
            TestFiles.field("MSDV", new[] { 0.25f, -0.5f }.SelectMany(BitConverter.GetBytes).ToArray()),
            TestFiles.field("TETI", new byte[] { 2, 0, 7, 1 }), TestFiles.field("TEND", new byte[] { 50 }),
            TestFiles.field("TETI", new byte[] { 1, 0, 7, 2 }), TestFiles.field("TEND", new byte[] { 75, 0xF0, 0xE0, 0xD0, 0, 0, 0 }),
            TestFiles.field("MRSV", new[] { 0x4007u, 0x4008u }.SelectMany(BitConverter.GetBytes).ToArray()),
            TestFiles.field("FMRI", BitConverter.GetBytes(0x3007u)), TestFiles.field("FMRS", Enumerable.Repeat((byte)7, 36).ToArray()),
        };

        /// <summary>
        /// ZNAM, DOFT and FMIN are not part of the copied face, so 1A001 and 1A002 keep them in
        /// place. 1A003, which had no face fields, gains the face after FULL without them. XXXX
        /// never appears because readNpc drops it.
        /// </summary>
        [Theory]
        [InlineData(0x1A001u, "EDID OBND ACBS RNAM FULL PNAM PNAM PNAM HCLF ZNAM MWGT DOFT FTST QNAM MSDK MSDV TETI TEND TETI TEND MRSV FMRI FMRS FMIN")]
        [InlineData(0x1A002u, "EDID OBND ACBS RNAM FULL DATA PNAM PNAM PNAM HCLF ZNAM MWGT DOFT FTST QNAM MSDK MSDV TETI TEND TETI TEND MRSV FMRI FMRS FMIN")]
        [InlineData(0x1A003u, "EDID OBND ACBS RNAM FULL PNAM PNAM PNAM HCLF MWGT FTST QNAM MSDK MSDV TETI TEND TETI TEND MRSV FMRI FMRS")]
        public void CopiesAFaceFromSaveToPluginNpc(uint formid, string types)
        {
            string target = write("npcs.esp", TestFiles.plugin());
            load("target", target, formid.ToString("X"));
            load("source", source(), "400007");
            // Only the last message box is checked to be DONE.
            Assert.Equal("DONE", click("copyFaceButton").Last());

            uint flags;
            List<Tuple<string, byte[]>> fields = TestFiles.readNpc(File.ReadAllBytes(target + ".FACESWAP.esp"), formid, out flags);
            // The compression flag 0x40000 must be clear, even for 1A002, which the plugin stores
            // compressed.
            Assert.Equal(0u, flags & 0x40000);
            Assert.Equal(types, string.Join(" ", fields.Select(f => f.Item1)));
            // Rebuilds the NPC's original fields: formid & 15 gives its seed of 1, 2 or 3.
            List<Tuple<string, byte[]>> kept = TestFiles.npcFields((byte)(formid & 15), formid != 0x1A003, formid == 0x1A002);
            foreach (string t in fields.Select(f => f.Item1).Distinct())
            {
                // A type's values come from the seed 7 face when the copy writes that type, and
                // otherwise from the NPC's own fields. Repeats such as the three PNAM are compared
                // in order.
                List<Tuple<string, byte[]>> from = faceOfSeed7.Any(f => f.Item1 == t) ? faceOfSeed7 : kept;
                Assert.Equal(from.Where(f => f.Item1 == t).Select(f => f.Item2), fields.Where(f => f.Item1 == t).Select(f => f.Item2));
            }
        }
    }
}
