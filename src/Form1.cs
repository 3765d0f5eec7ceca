using System;
using System.Globalization;
using System.Windows.Forms;

namespace FO4FaceRipper
{
    public partial class Form1 : Form
    {
        private save target;
        private save source;

        public Form1()
        {
            InitializeComponent();
        }

        private void browse(OpenFileDialog dialog, TextBox path)
        {
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                path.Text = dialog.FileName;
            }
        }
        /// <summary>
        /// Reads the ID as hex and loads the file into a new save, because process never reloads
        /// an instance. Returns null, with nothing loaded, when the ID is not hex.
        /// </summary>
        private save load(TextBox path, TextBox id)
        {
            uint charid;
            if (!uint.TryParse(id.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out charid))
            {
                MessageBox.Show("The ID must be hex, such as 400007.");
                return null;
            }
            save s = new save(path.Text);
            s.process(charid);
            return s;
        }
        /// <summary>
        /// Dumps only a loaded save: outputFaceTXT on one that failed to load takes its counts from
        /// the wrong place.
        /// </summary>
        private void dump(save s)
        {
            if (s == null || !s.ready)
            {
                MessageBox.Show("Load the file first.");
                return;
            }
            s.outputFaceTXT();
        }

        private void targetBrowseButton_Click(object sender, EventArgs e)
        {
            browse(targetOpenFileDialog, targetPathTextBox);
        }

        private void targetLoadButton_Click(object sender, EventArgs e)
        {
            target = load(targetPathTextBox, targetIdTextBox);
        }

        private void targetDumpButton_Click(object sender, EventArgs e)
        {
            dump(target);
        }

        private void sourceBrowseButton_Click(object sender, EventArgs e)
        {
            browse(sourceOpenFileDialog, sourcePathTextBox);
        }

        private void sourceLoadButton_Click(object sender, EventArgs e)
        {
            source = load(sourcePathTextBox, sourceIdTextBox);
        }

        private void sourceDumpButton_Click(object sender, EventArgs e)
        {
            dump(source);
        }

        private void copyFaceButton_Click(object sender, EventArgs e)
        {
            if (target == null || source == null || !target.copyFace(source))
            {
                MessageBox.Show("Load both the target and the source first.");
            }
        }
    }
}
