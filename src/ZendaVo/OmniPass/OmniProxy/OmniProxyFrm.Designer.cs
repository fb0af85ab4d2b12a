namespace ZendaVo.OmniPass.OmniProxy
{
    partial class OmniProxyFrm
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
            this.Log_richTextBox = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // Log_richTextBox
            // 
            this.Log_richTextBox.Location = new System.Drawing.Point(12, 11);
            this.Log_richTextBox.Name = "Log_richTextBox";
            this.Log_richTextBox.Size = new System.Drawing.Size(644, 548);
            this.Log_richTextBox.TabIndex = 0;
            this.Log_richTextBox.Text = "";
            // 
            // OmniProxyFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(668, 572);
            this.Controls.Add(this.Log_richTextBox);
            this.Name = "OmniProxyFrm";
            this.Text = "OmniProxyFrm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OmniProxyFrm_FormClosing);
            this.Load += new System.EventHandler(this.OmniProxyFrm_Load);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.RichTextBox Log_richTextBox;
    }
}
