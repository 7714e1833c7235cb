using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;

namespace BitDownloader.Model
{
	/// <summary>
	/// The shown download items and the selected one.
	/// </summary>
	internal class DownloadList : ViewModelBase
	{
		private DownloadItemDirect selectedItem;

		public ObservableCollection<DownloadItemDirect> Items { get; } = new ObservableCollection<DownloadItemDirect>();

		public DownloadItemDirect SelectedItem
		{
			get { return selectedItem; }
			set { Set(ref selectedItem, value); }
		}

		public void AddItem(DownloadItemDirect item)
		{
			lock (Items) {
				Items.Add(item);
			}
		}

		public void RemoveItem(string uid)
		{
			lock (Items) {
				Items.Remove(FindItem(uid));
			}
		}

		/// <summary>
		/// The item of the download with this UID, or null.
		/// </summary>
		public DownloadItemDirect FindItem(string uid)
		{
			lock (Items) {
				foreach (DownloadItemDirect item in Items) {
					if (item.UID == uid) {
						return item;
					}
				}
				return null;
			}
		}

		public void SelectItem(DownloadItemDirect item)
		{
			SelectedItem = item;
		}
	}
}
