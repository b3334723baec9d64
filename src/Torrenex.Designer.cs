using System.Drawing;
using System.Windows.Forms;

namespace Torrenex
{
    partial class Torrenex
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
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.LimeGreen;
            this.ClientSize = new Size(800, 450);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "Torrenex";
            this.Text = "Torrenex";
            this.TransparencyKey = Color.LimeGreen;
            this.FormClosing += new FormClosingEventHandler(this.Finish);
            this.Load += new System.EventHandler(this.First_Setup);
            this.KeyPress += new KeyPressEventHandler(this.Key_Pressed);
            this.ResumeLayout(false);
        }
    }
}
