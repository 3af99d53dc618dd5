using System;
using System.Reflection;
using System.Windows.Forms;

namespace PELRAVEL.CommandCenter.RemoteServer
{
    /// <summary>
    /// About box: product name, version and copyright of this assembly, and an OK button.
    /// </summary>
    public class AboutBox1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AboutBox1()
        {
            // This call must come first: the labels are created here, and setting their Text
            // before it would dereference null.
            this.InitializeComponent();

            Assembly assembly = Assembly.GetExecutingAssembly();
            this.labelProductName.Text = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
            this.labelVersion.Text = "Version " + assembly.GetName().Version.ToString();
            this.labelCopyright.Text = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
            this.Text = "About " + this.labelProductName.Text;
        }

        #region Windows Form Designer generated code
        private System.Windows.Forms.Label labelProductName;
        private System.Windows.Forms.Label labelVersion;
        private System.Windows.Forms.Label labelCopyright;
        /// <summary>
        /// The button's DialogResult of OK, together with its use as AcceptButton, lets a click or
        /// Enter close the box when it is opened with ShowDialog.
        /// </summary>
        private System.Windows.Forms.Button okButton;

        /// <summary>
        /// Builds the labels and the OK button
        /// </summary>
        private void InitializeComponent()
        {
            this.labelProductName = new System.Windows.Forms.Label();
            this.labelVersion = new System.Windows.Forms.Label();
            this.labelCopyright = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelProductName
            // 
            this.labelProductName.Location = new System.Drawing.Point(12, 12);
            this.labelProductName.Name = "labelProductName";
            this.labelProductName.Size = new System.Drawing.Size(300, 17);
            // 
            // labelVersion
            // 
            this.labelVersion.Location = new System.Drawing.Point(12, 38);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.Size = new System.Drawing.Size(300, 17);
            // 
            // labelCopyright
            // 
            this.labelCopyright.Location = new System.Drawing.Point(12, 64);
            this.labelCopyright.Name = "labelCopyright";
            this.labelCopyright.Size = new System.Drawing.Size(300, 17);
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(237, 94);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.Text = "&OK";
            // 
            // AboutBox1
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(324, 129);
            this.Controls.Add(this.labelProductName);
            this.Controls.Add(this.labelVersion);
            this.Controls.Add(this.labelCopyright);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutBox1";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
