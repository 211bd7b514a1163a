namespace UpdateAddin
{
    partial class UpdateAddinForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateAddinForm));
            this.msg = new System.Windows.Forms.Label();
            this.fullLink = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // msg
            // 
            this.msg.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.msg.Location = new System.Drawing.Point(12, 9);
            this.msg.Name = "msg";
            this.msg.Size = new System.Drawing.Size(333, 116);
            this.msg.TabIndex = 0;
            this.msg.Text = "Please close all open Excel windows to continue...";
            // 
            // fullLink
            // 
            this.fullLink.AutoSize = true;
            this.fullLink.Location = new System.Drawing.Point(283, 138);
            this.fullLink.Name = "fullLink";
            this.fullLink.Size = new System.Drawing.Size(62, 13);
            this.fullLink.TabIndex = 1;
            this.fullLink.TabStop = true;
            this.fullLink.Text = "Full Installer";
            this.fullLink.Visible = false;
            this.fullLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.fullLink_LinkClicked);
            // 
            // UpdateAddinForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(357, 160);
            this.Controls.Add(this.fullLink);
            this.Controls.Add(this.msg);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateAddinForm";
            this.Text = "Updating PrilaNex...";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label msg;
        private System.Windows.Forms.LinkLabel fullLink;
    }
}
