using System.Windows.Forms;

namespace Fenlelor.UI
{
	/// <summary>
	/// The form that shows a captcha image for the user to solve.
	/// </summary>
	internal class FormCaptcha : Form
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
