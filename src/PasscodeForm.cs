/*
 * Builds a fixed-size modal dialog in code that asks for a passcode in a masked text box and
 * exposes the typed text through Passcode. OK and Cancel are registered as AcceptButton and
 * CancelButton, so Enter and Escape close the dialog with those results. The OK click handler can
 * stop the close when the box is blank.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DomainBasedEMailScraper
{
    public sealed class PasscodeForm : Form
    {
        private readonly TextBox _txtPasscode;

        public PasscodeForm()
        {
            Text = "Passcode Required";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 130);

            var lbl = new Label();
            lbl.AutoSize = true;
            lbl.Location = new Point(12, 15);
            lbl.Text = "Enter the license passcode:";
            Controls.Add(lbl);

            _txtPasscode = new TextBox();
            _txtPasscode.Location = new Point(15, 42);
            _txtPasscode.Size = new Size(350, 25);
            _txtPasscode.UseSystemPasswordChar = true;
            Controls.Add(_txtPasscode);

            var btnOk = new Button();
            btnOk.Text = "OK";
            btnOk.Location = new Point(209, 84);
            btnOk.Size = new Size(75, 27);
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Click += BtnOk_Click;
            Controls.Add(btnOk);

            var btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(290, 84);
            btnCancel.Size = new Size(75, 27);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Reads the text box directly and does not trim it, so the value is meant to be read after
        /// ShowDialog returns OK.
        /// </summary>
        public string Passcode
        {
            get { return _txtPasscode.Text; }
        }

        /// <summary>
        /// The button's DialogResult is already applied when Click runs; setting it back to None
        /// keeps the dialog open, so a blank or whitespace-only entry never returns OK.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtPasscode.Text))
            {
                MessageBox.Show(this, "Passcode cannot be empty.", "Information",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
            }
        }
    }
}
