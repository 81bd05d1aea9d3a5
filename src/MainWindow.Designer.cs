namespace Yarm
{
    partial class MainWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.databaseLabel = new System.Windows.Forms.Label();
            this.databaseTextBox = new System.Windows.Forms.TextBox();
            this.sourceFoldersLabel = new System.Windows.Forms.Label();
            this.sourceFoldersTextBox = new System.Windows.Forms.TextBox();
            this.destinationLabel = new System.Windows.Forms.Label();
            this.destinationTextBox = new System.Windows.Forms.TextBox();
            this.threadsLabel = new System.Windows.Forms.Label();
            this.threadsNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.zipRatioLabel = new System.Windows.Forms.Label();
            this.zipRatioNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.statusLabel = new System.Windows.Forms.Label();
            this.statsLabel = new System.Windows.Forms.Label();
            this.logTextBox = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.threadsNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.zipRatioNumericUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // databaseLabel
            // 
            this.databaseLabel.AutoSize = true;
            this.databaseLabel.Location = new System.Drawing.Point(12, 15);
            this.databaseLabel.Name = "databaseLabel";
            this.databaseLabel.Text = "MAME/DAT file:";
            // 
            // databaseTextBox
            // 
            this.databaseTextBox.Location = new System.Drawing.Point(140, 12);
            this.databaseTextBox.Name = "databaseTextBox";
            this.databaseTextBox.Size = new System.Drawing.Size(480, 20);
            this.databaseTextBox.TabIndex = 0;
            // 
            // sourceFoldersLabel
            // 
            this.sourceFoldersLabel.AutoSize = true;
            this.sourceFoldersLabel.Location = new System.Drawing.Point(12, 41);
            this.sourceFoldersLabel.Name = "sourceFoldersLabel";
            this.sourceFoldersLabel.Text = "Source folders\n(one a line):";
            // 
            // sourceFoldersTextBox
            // 
            this.sourceFoldersTextBox.Location = new System.Drawing.Point(140, 38);
            this.sourceFoldersTextBox.Multiline = true;
            this.sourceFoldersTextBox.Name = "sourceFoldersTextBox";
            this.sourceFoldersTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.sourceFoldersTextBox.Size = new System.Drawing.Size(480, 70);
            this.sourceFoldersTextBox.TabIndex = 1;
            // 
            // destinationLabel
            // 
            this.destinationLabel.AutoSize = true;
            this.destinationLabel.Location = new System.Drawing.Point(12, 117);
            this.destinationLabel.Name = "destinationLabel";
            this.destinationLabel.Text = "Destination folder:";
            // 
            // destinationTextBox
            // 
            this.destinationTextBox.Location = new System.Drawing.Point(140, 114);
            this.destinationTextBox.Name = "destinationTextBox";
            this.destinationTextBox.Size = new System.Drawing.Size(480, 20);
            this.destinationTextBox.TabIndex = 2;
            // 
            // threadsLabel
            // 
            this.threadsLabel.AutoSize = true;
            this.threadsLabel.Location = new System.Drawing.Point(12, 143);
            this.threadsLabel.Name = "threadsLabel";
            this.threadsLabel.Text = "Threads:";
            // 
            // threadsNumericUpDown
            // 
            this.threadsNumericUpDown.Location = new System.Drawing.Point(140, 140);
            this.threadsNumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.threadsNumericUpDown.Maximum = new decimal(new int[] { 64, 0, 0, 0 });
            this.threadsNumericUpDown.Name = "threadsNumericUpDown";
            this.threadsNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.threadsNumericUpDown.TabIndex = 3;
            // 
            // zipRatioLabel
            // 
            this.zipRatioLabel.AutoSize = true;
            this.zipRatioLabel.Location = new System.Drawing.Point(220, 143);
            this.zipRatioLabel.Name = "zipRatioLabel";
            this.zipRatioLabel.Text = "Zip ratio (1-9):";
            // 
            // zipRatioNumericUpDown
            // 
            this.zipRatioNumericUpDown.Location = new System.Drawing.Point(320, 140);
            this.zipRatioNumericUpDown.Maximum = new decimal(new int[] { 9, 0, 0, 0 });
            this.zipRatioNumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.zipRatioNumericUpDown.Name = "zipRatioNumericUpDown";
            this.zipRatioNumericUpDown.Size = new System.Drawing.Size(60, 20);
            this.zipRatioNumericUpDown.TabIndex = 4;
            this.zipRatioNumericUpDown.Value = new decimal(new int[] { 6, 0, 0, 0 });
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point(440, 138);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(85, 24);
            this.startButton.TabIndex = 5;
            this.startButton.Text = "Start";
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point(535, 138);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(85, 24);
            this.stopButton.TabIndex = 6;
            this.stopButton.Text = "Stop";
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 172);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(608, 20);
            // 
            // statusLabel
            // 
            this.statusLabel.Location = new System.Drawing.Point(12, 198);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(608, 18);
            // 
            // statsLabel
            // 
            this.statsLabel.Location = new System.Drawing.Point(12, 218);
            this.statsLabel.Name = "statsLabel";
            this.statsLabel.Size = new System.Drawing.Size(608, 48);
            // 
            // logTextBox
            // 
            this.logTextBox.Location = new System.Drawing.Point(12, 270);
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.logTextBox.WordWrap = false;
            this.logTextBox.Size = new System.Drawing.Size(608, 220);
            this.logTextBox.TabIndex = 7;
            // 
            // MainWindow
            // 
            this.ClientSize = new System.Drawing.Size(632, 502);
            this.Controls.Add(this.databaseLabel);
            this.Controls.Add(this.databaseTextBox);
            this.Controls.Add(this.sourceFoldersLabel);
            this.Controls.Add(this.sourceFoldersTextBox);
            this.Controls.Add(this.destinationLabel);
            this.Controls.Add(this.destinationTextBox);
            this.Controls.Add(this.threadsLabel);
            this.Controls.Add(this.threadsNumericUpDown);
            this.Controls.Add(this.zipRatioLabel);
            this.Controls.Add(this.zipRatioNumericUpDown);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.statsLabel);
            this.Controls.Add(this.logTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainWindow";
            this.Text = "ROM set rebuilder";
            ((System.ComponentModel.ISupportInitialize)(this.threadsNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.zipRatioNumericUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label databaseLabel;
        private System.Windows.Forms.TextBox databaseTextBox;
        private System.Windows.Forms.Label sourceFoldersLabel;
        private System.Windows.Forms.TextBox sourceFoldersTextBox;
        private System.Windows.Forms.Label destinationLabel;
        private System.Windows.Forms.TextBox destinationTextBox;
        private System.Windows.Forms.Label threadsLabel;
        private System.Windows.Forms.NumericUpDown threadsNumericUpDown;
        private System.Windows.Forms.Label zipRatioLabel;
        private System.Windows.Forms.NumericUpDown zipRatioNumericUpDown;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Label statsLabel;
        private System.Windows.Forms.TextBox logTextBox;
    }
}
