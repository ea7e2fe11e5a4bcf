/*
 * One row of per-file merge progress: the path, a display name, the processed, total and duplicate
 * counts, and a status text. Each property notifies only when its value changes, so bound views
 * refresh when the merge view model updates a row on the UI thread. The text fields start as empty
 * strings rather than null.
 */
using PstMergeApp.ViewModels;

namespace PstMergeApp.Models
{
    public class MergeInfoItem : ViewModelBase
    {
        private int _itemCount;
        private int _totalItems;
        private int _duplicateItems;

        public string PstPath
        {
            get => _pstPath;
            set => SetProperty(ref _pstPath, value);
        }

        public string PstName
        {
            get => _pstName;
            set => SetProperty(ref _pstName, value);
        }

        public int ItemCount
        {
            get => _itemCount;
            set => SetProperty(ref _itemCount, value);
        }

        public int TotalItems
        {
            get => _totalItems;
            set => SetProperty(ref _totalItems, value);
        }

        public int DuplicateItems
        {
            get => _duplicateItems;
            set => SetProperty(ref _duplicateItems, value);
        }

        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private string _pstPath = string.Empty;
        private string _pstName = string.Empty;
        private string _status = string.Empty;
    }
}
