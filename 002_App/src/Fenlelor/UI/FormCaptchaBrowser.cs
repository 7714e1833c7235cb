using System.Windows.Forms;

namespace Fenlelor.UI
{
	/// <summary>
	/// The form that shows a captcha page in a browser for the user to solve.
	/// </summary>
	internal class FormCaptchaBrowser : Form
	{
		/// <summary>
		/// The captcha was submitted: closes the form with an OK result.
		/// </summary>
		public void Submit()
		{
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
