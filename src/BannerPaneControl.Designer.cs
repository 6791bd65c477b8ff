using System.Windows.Forms;

namespace OutlookAddIn1
{

    partial class BannerPaneControl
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            pictureBox2 = new PictureBox();
            pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)pictureBox2).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();

            //
            // pictureBox2
            //
            pictureBox2.Image = Properties.Resources.MessageNotEncrypted_TEXT;
            pictureBox2.InitialImage = Properties.Resources.MessageNotEncrypted_TEXT;
            pictureBox2.Location = new System.Drawing.Point(118, 3);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new System.Drawing.Size(286, 40);
            pictureBox2.TabIndex = 1;
            pictureBox2.TabStop = false;
            //
            // pictureBox1
            //
            pictureBox1.Image = Properties.Resources.MessageNotEncrypted_ICON;
            pictureBox1.Location = new System.Drawing.Point(44, 4);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new System.Drawing.Size(51, 40);
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            //
            // BannerPaneControl
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = System.Drawing.SystemColors.ControlDark;
            BackgroundImageLayout = ImageLayout.Stretch;
            Controls.Add(pictureBox2);
            Controls.Add(pictureBox1);
            Enabled = false;
            Name = "BannerPaneControl";
            Size = new System.Drawing.Size(407, 47);
            Load += BannerPaneControl_Load;
            SizeChanged += BannerPaneControl_SizeChanged;
            Resize += BannerPaneControl_Resize;
            ((System.ComponentModel.ISupportInitialize)pictureBox2).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
        }
        #endregion

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
    }
}
