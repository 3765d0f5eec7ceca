namespace FO4FaceRipper
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.targetLabel = new System.Windows.Forms.Label();
            this.targetPathTextBox = new System.Windows.Forms.TextBox();
            this.targetBrowseButton = new System.Windows.Forms.Button();
            this.targetIdLabel = new System.Windows.Forms.Label();
            this.targetIdTextBox = new System.Windows.Forms.TextBox();
            this.targetLoadButton = new System.Windows.Forms.Button();
            this.targetDumpButton = new System.Windows.Forms.Button();
            this.targetOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.sourceLabel = new System.Windows.Forms.Label();
            this.sourcePathTextBox = new System.Windows.Forms.TextBox();
            this.sourceBrowseButton = new System.Windows.Forms.Button();
            this.sourceIdLabel = new System.Windows.Forms.Label();
            this.sourceIdTextBox = new System.Windows.Forms.TextBox();
            this.sourceLoadButton = new System.Windows.Forms.Button();
            this.sourceDumpButton = new System.Windows.Forms.Button();
            this.sourceOpenFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.copyFaceButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // targetLabel
            // 
            this.targetLabel.AutoSize = true;
            this.targetLabel.Location = new System.Drawing.Point(12, 15);
            this.targetLabel.Name = "targetLabel";
            this.targetLabel.Size = new System.Drawing.Size(41, 13);
            this.targetLabel.TabIndex = 0;
            this.targetLabel.Text = "Target";
            // 
            // targetPathTextBox
            // 
            this.targetPathTextBox.Location = new System.Drawing.Point(59, 12);
            this.targetPathTextBox.Name = "targetPathTextBox";
            this.targetPathTextBox.Size = new System.Drawing.Size(320, 20);
            this.targetPathTextBox.TabIndex = 1;
            // 
            // targetBrowseButton
            // 
            this.targetBrowseButton.Location = new System.Drawing.Point(385, 11);
            this.targetBrowseButton.Name = "targetBrowseButton";
            this.targetBrowseButton.Size = new System.Drawing.Size(30, 23);
            this.targetBrowseButton.TabIndex = 2;
            this.targetBrowseButton.Text = "...";
            this.targetBrowseButton.UseVisualStyleBackColor = true;
            this.targetBrowseButton.Click += new System.EventHandler(this.targetBrowseButton_Click);
            // 
            // targetIdLabel
            // 
            this.targetIdLabel.AutoSize = true;
            this.targetIdLabel.Location = new System.Drawing.Point(421, 15);
            this.targetIdLabel.Name = "targetIdLabel";
            this.targetIdLabel.Size = new System.Drawing.Size(18, 13);
            this.targetIdLabel.TabIndex = 3;
            this.targetIdLabel.Text = "ID";
            // 
            // targetIdTextBox
            // 
            this.targetIdTextBox.Location = new System.Drawing.Point(445, 12);
            this.targetIdTextBox.Name = "targetIdTextBox";
            this.targetIdTextBox.Size = new System.Drawing.Size(70, 20);
            this.targetIdTextBox.TabIndex = 4;
            // 
            // targetLoadButton
            // 
            this.targetLoadButton.Location = new System.Drawing.Point(521, 11);
            this.targetLoadButton.Name = "targetLoadButton";
            this.targetLoadButton.Size = new System.Drawing.Size(60, 23);
            this.targetLoadButton.TabIndex = 5;
            this.targetLoadButton.Text = "Load";
            this.targetLoadButton.UseVisualStyleBackColor = true;
            this.targetLoadButton.Click += new System.EventHandler(this.targetLoadButton_Click);
            // 
            // targetDumpButton
            // 
            this.targetDumpButton.Location = new System.Drawing.Point(587, 11);
            this.targetDumpButton.Name = "targetDumpButton";
            this.targetDumpButton.Size = new System.Drawing.Size(60, 23);
            this.targetDumpButton.TabIndex = 6;
            this.targetDumpButton.Text = "Dump";
            this.targetDumpButton.UseVisualStyleBackColor = true;
            this.targetDumpButton.Click += new System.EventHandler(this.targetDumpButton_Click);
            // 
            // targetOpenFileDialog
            // 
            this.targetOpenFileDialog.Filter = "Saves (*.fos)|*.fos|Plugins (*.esp;*.esm)|*.esp;*.esm";
            // 
            // sourceLabel
            // 
            this.sourceLabel.AutoSize = true;
            this.sourceLabel.Location = new System.Drawing.Point(12, 44);
            this.sourceLabel.Name = "sourceLabel";
            this.sourceLabel.Size = new System.Drawing.Size(41, 13);
            this.sourceLabel.TabIndex = 7;
            this.sourceLabel.Text = "Source";
            // 
            // sourcePathTextBox
            // 
            this.sourcePathTextBox.Location = new System.Drawing.Point(59, 41);
            this.sourcePathTextBox.Name = "sourcePathTextBox";
            this.sourcePathTextBox.Size = new System.Drawing.Size(320, 20);
            this.sourcePathTextBox.TabIndex = 8;
            // 
            // sourceBrowseButton
            // 
            this.sourceBrowseButton.Location = new System.Drawing.Point(385, 40);
            this.sourceBrowseButton.Name = "sourceBrowseButton";
            this.sourceBrowseButton.Size = new System.Drawing.Size(30, 23);
            this.sourceBrowseButton.TabIndex = 9;
            this.sourceBrowseButton.Text = "...";
            this.sourceBrowseButton.UseVisualStyleBackColor = true;
            this.sourceBrowseButton.Click += new System.EventHandler(this.sourceBrowseButton_Click);
            // 
            // sourceIdLabel
            // 
            this.sourceIdLabel.AutoSize = true;
            this.sourceIdLabel.Location = new System.Drawing.Point(421, 44);
            this.sourceIdLabel.Name = "sourceIdLabel";
            this.sourceIdLabel.Size = new System.Drawing.Size(18, 13);
            this.sourceIdLabel.TabIndex = 10;
            this.sourceIdLabel.Text = "ID";
            // 
            // sourceIdTextBox
            // 
            this.sourceIdTextBox.Location = new System.Drawing.Point(445, 41);
            this.sourceIdTextBox.Name = "sourceIdTextBox";
            this.sourceIdTextBox.Size = new System.Drawing.Size(70, 20);
            this.sourceIdTextBox.TabIndex = 11;
            // 
            // sourceLoadButton
            // 
            this.sourceLoadButton.Location = new System.Drawing.Point(521, 40);
            this.sourceLoadButton.Name = "sourceLoadButton";
            this.sourceLoadButton.Size = new System.Drawing.Size(60, 23);
            this.sourceLoadButton.TabIndex = 12;
            this.sourceLoadButton.Text = "Load";
            this.sourceLoadButton.UseVisualStyleBackColor = true;
            this.sourceLoadButton.Click += new System.EventHandler(this.sourceLoadButton_Click);
            // 
            // sourceDumpButton
            // 
            this.sourceDumpButton.Location = new System.Drawing.Point(587, 40);
            this.sourceDumpButton.Name = "sourceDumpButton";
            this.sourceDumpButton.Size = new System.Drawing.Size(60, 23);
            this.sourceDumpButton.TabIndex = 13;
            this.sourceDumpButton.Text = "Dump";
            this.sourceDumpButton.UseVisualStyleBackColor = true;
            this.sourceDumpButton.Click += new System.EventHandler(this.sourceDumpButton_Click);
            // 
            // sourceOpenFileDialog
            // 
            this.sourceOpenFileDialog.Filter = "Saves (*.fos)|*.fos";
            // 
            // copyFaceButton
            // 
            this.copyFaceButton.Location = new System.Drawing.Point(521, 69);
            this.copyFaceButton.Name = "copyFaceButton";
            this.copyFaceButton.Size = new System.Drawing.Size(126, 23);
            this.copyFaceButton.TabIndex = 14;
            this.copyFaceButton.Text = "Copy face";
            this.copyFaceButton.UseVisualStyleBackColor = true;
            this.copyFaceButton.Click += new System.EventHandler(this.copyFaceButton_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(659, 104);
            this.Controls.Add(this.targetLabel);
            this.Controls.Add(this.targetPathTextBox);
            this.Controls.Add(this.targetBrowseButton);
            this.Controls.Add(this.targetIdLabel);
            this.Controls.Add(this.targetIdTextBox);
            this.Controls.Add(this.targetLoadButton);
            this.Controls.Add(this.targetDumpButton);
            this.Controls.Add(this.sourceLabel);
            this.Controls.Add(this.sourcePathTextBox);
            this.Controls.Add(this.sourceBrowseButton);
            this.Controls.Add(this.sourceIdLabel);
            this.Controls.Add(this.sourceIdTextBox);
            this.Controls.Add(this.sourceLoadButton);
            this.Controls.Add(this.sourceDumpButton);
            this.Controls.Add(this.copyFaceButton);
            this.Name = "Form1";
            this.Text = "FO4FaceRipper";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label targetLabel;
        private System.Windows.Forms.TextBox targetPathTextBox;
        private System.Windows.Forms.Button targetBrowseButton;
        private System.Windows.Forms.Label targetIdLabel;
        private System.Windows.Forms.TextBox targetIdTextBox;
        private System.Windows.Forms.Button targetLoadButton;
        private System.Windows.Forms.Button targetDumpButton;
        private System.Windows.Forms.OpenFileDialog targetOpenFileDialog;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.TextBox sourcePathTextBox;
        private System.Windows.Forms.Button sourceBrowseButton;
        private System.Windows.Forms.Label sourceIdLabel;
        private System.Windows.Forms.TextBox sourceIdTextBox;
        private System.Windows.Forms.Button sourceLoadButton;
        private System.Windows.Forms.Button sourceDumpButton;
        private System.Windows.Forms.OpenFileDialog sourceOpenFileDialog;
        private System.Windows.Forms.Button copyFaceButton;
    }
}
