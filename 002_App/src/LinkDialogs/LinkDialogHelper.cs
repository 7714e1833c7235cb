using System.Windows.Forms;
using Torvobex;

namespace LinkDialogs
{
	/// <summary>
	/// The questions that adding a link can raise, as message boxes.
	/// </summary>
	internal static class LinkDialogHelper
	{
		/// <summary>
		/// fileExists false: the path is taken by a listed download; the user cancels, stops the
		/// listed one and adds, or adds beside it as interchangeable (then asked whether to do
		/// the same for all). fileExists true: the file exists; the user cancels or overwrites.
		/// </summary>
		public static void ShowLinkCheckDialog(LinkInfo link, bool fileExists, out bool cancelDownload, out bool cancelOther, out bool interchangeable, out bool allInterchangeable)
		{
			cancelOther = false;
			interchangeable = false;
			allInterchangeable = false;
			if (fileExists) {
				cancelOther = MessageBox.Show(link.FileName + " already exists. Overwrite it?", AppIdentity.GetAppName(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
				cancelDownload = !cancelOther;
				return;
			}
			DialogResult answer = MessageBox.Show("A listed download already saves to " + link.FileName + ".\nYes: stop it and add this link.\nNo: add this link beside it as interchangeable.\nCancel: do not add this link.", AppIdentity.GetAppName(), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			cancelDownload = answer == DialogResult.Cancel;
			cancelOther = answer == DialogResult.Yes;
			if (answer == DialogResult.No) {
				interchangeable = true;
				allInterchangeable = MessageBox.Show("Add every further link of the same path as interchangeable?", AppIdentity.GetAppName(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
			}
		}

		/// <summary>
		/// Asks the user to accept the site's terms of service.
		/// </summary>
		public static bool ConfirmTermsOfService(string type, string tosLink)
		{
			return MessageBox.Show("Downloads from " + type + " are subject to its terms of service:\n" + tosLink + "\nDo you accept them?", AppIdentity.GetAppName(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
	}
}
