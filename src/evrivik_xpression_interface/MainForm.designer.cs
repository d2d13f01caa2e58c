namespace evrivik_xpression_interface
{
    partial class MainForm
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.panConsole = new System.Windows.Forms.Panel();
            this.txtConsole = new System.Windows.Forms.RichTextBox();
            this.panClients = new System.Windows.Forms.Panel();
            this.panList = new System.Windows.Forms.Panel();
            this.lstClients = new System.Windows.Forms.ListBox();
            this.lblIP = new System.Windows.Forms.Label();
            this.panConsole.SuspendLayout();
            this.panClients.SuspendLayout();
            this.panList.SuspendLayout();
            this.SuspendLayout();
            // 
            // panConsole
            // 
            this.panConsole.BackColor = System.Drawing.Color.Black;
            this.panConsole.Controls.Add(this.txtConsole);
            this.panConsole.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panConsole.Location = new System.Drawing.Point(0, 200);
            this.panConsole.Name = "panConsole";
            this.panConsole.Size = new System.Drawing.Size(284, 338);
            this.panConsole.TabIndex = 0;
            // 
            // txtConsole
            // 
            this.txtConsole.BackColor = System.Drawing.Color.Black;
            this.txtConsole.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtConsole.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtConsole.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtConsole.ForeColor = System.Drawing.Color.DimGray;
            this.txtConsole.Location = new System.Drawing.Point(0, 0);
            this.txtConsole.Name = "txtConsole";
            this.txtConsole.Size = new System.Drawing.Size(284, 338);
            this.txtConsole.TabIndex = 21;
            this.txtConsole.Text = "";
            // 
            // panClients
            // 
            this.panClients.BackColor = System.Drawing.Color.Turquoise;
            this.panClients.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panClients.Controls.Add(this.panList);
            this.panClients.Controls.Add(this.lblIP);
            this.panClients.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panClients.Location = new System.Drawing.Point(0, 538);
            this.panClients.Name = "panClients";
            this.panClients.Size = new System.Drawing.Size(284, 23);
            this.panClients.TabIndex = 20;
            // 
            // panList
            // 
            this.panList.BackColor = System.Drawing.Color.Gold;
            this.panList.Controls.Add(this.lstClients);
            this.panList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panList.Location = new System.Drawing.Point(0, 20);
            this.panList.Name = "panList";
            this.panList.Size = new System.Drawing.Size(282, 1);
            this.panList.TabIndex = 1;
            // 
            // lstClients
            // 
            this.lstClients.BackColor = System.Drawing.Color.DarkGray;
            this.lstClients.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lstClients.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstClients.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.lstClients.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lstClients.ForeColor = System.Drawing.Color.White;
            this.lstClients.ItemHeight = 15;
            this.lstClients.Items.AddRange(new object[] {
            "CLIENT 1",
            "CLIENT 2"});
            this.lstClients.Location = new System.Drawing.Point(0, 0);
            this.lstClients.Name = "lstClients";
            this.lstClients.Size = new System.Drawing.Size(282, 1);
            this.lstClients.TabIndex = 1;
            // 
            // lblIP
            // 
            this.lblIP.BackColor = System.Drawing.Color.White;
            this.lblIP.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblIP.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblIP.ForeColor = System.Drawing.Color.Black;
            this.lblIP.Location = new System.Drawing.Point(0, 0);
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new System.Drawing.Size(282, 20);
            this.lblIP.TabIndex = 0;
            this.lblIP.Text = "CONNECTED CLIENTS";
            this.lblIP.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(212)))), ((int)(((byte)(31)))), ((int)(((byte)(23)))));
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(284, 561);
            this.Controls.Add(this.panConsole);
            this.Controls.Add(this.panClients);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "MibeTix Evrivik XPression Interface";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.panConsole.ResumeLayout(false);
            this.panClients.ResumeLayout(false);
            this.panList.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.Panel panConsole;
        private System.Windows.Forms.Panel panClients;
        private System.Windows.Forms.Panel panList;
        private System.Windows.Forms.ListBox lstClients;
        private System.Windows.Forms.RichTextBox txtConsole;
    }
}
