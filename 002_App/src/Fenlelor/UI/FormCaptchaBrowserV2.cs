using System.Windows.Forms;

namespace Fenlelor.UI
{
	/// <summary>
	/// The form that shows a captcha page in the newer browser for the user to solve.
	/// </summary>
	internal class FormCaptchaBrowserV2 : Form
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
