/*
 * One source file in the selection list. IsSelected raises PropertyChanged on every set, even when
 * the value is unchanged, while Path and Size notify only on real changes. The password properties
 * are plain and never notify.
 */
using PstMergeApp.ViewModels;

namespace PstMergeApp.Models
{
    public class FileItem : ViewModelBase
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public string Path
        {
            get => _path;
            set => SetProperty(ref _path, value);
        }

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }

        public bool IsPasswordProtected { get; set; }
        public string Password { get; set; }
        private bool IsPstCorrupt { get; set; }
        private string _path = string.Empty;
        private string _size = "0 KB";
    }
}
