/*
 * Login wait dialog; Cancel sets DialogResult.Cancel before closing, so the caller sees
 * cancellation.
 */
using System;
using System.Windows.Forms;

namespace ElteRo
{
	public partial class WaitForLogin : Form
	{
		public WaitForLogin()
		{
			InitializeComponent();
		}

		private void CancelButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
