/*
 * A checkbox tree node for an archive or folder that raises change notifications for binding.
 * Setting IsSelected runs the SelectionChanged callback, then pushes the same value to every
 * child, whose setters repeat this down the subtree. DisplayNameWithCount is computed from Name,
 * ItemCount and ShowCount, so each of those setters also signals it.
 */
using Aspose.Email;
using Aspose.Email.Storage.Pst;
using PstMergeApp.ViewModels;
using System;
using System.Collections.ObjectModel;


namespace PstMergeApp.Models
{
    public class SourceNode:ViewModelBase
    {
        /// <summary>
        /// Adds the folder's ContentCount to the totals of all its subfolders, depth first. A
        /// failure stops counting at that level and keeps the partial sum: own count 5, a first
        /// subfolder of 3, then a failing second subfolder gives 8.
        /// </summary>
        private int GetFolderTotalItemCount(FolderInfo folder)
        {
            int totalCount = 0;
            try
            {
                // Add item count of this folder
                totalCount += folder.ContentCount;

                // Add item count of subfolders recursively
                foreach (var sub in folder.GetSubFolders())
                {
                    totalCount += GetFolderTotalItemCount(sub); // Recursive call
                }
            }
            catch
            {
            }

            return totalCount;
        }

        public FolderInfo FolderInfo { get; set; }
        public ObservableCollection<SourceNode> Children { get; set; } = new();
        public Action<SourceNode,bool> SelectionChanged { get; set; }
        public string FilePath { get; set; }
        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value))
                {
                    OnPropertyChanged(nameof(DisplayNameWithCount));
                }
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SetProperty reports true only on a real change, so the callback fires once per
                // changed node, parent before children, and a child already holding the value does
                // not pass it on to its own subtree.
                if (SetProperty(ref _isSelected, value))
                {
                    SelectionChanged?.Invoke(this,value);
                    foreach (var child in Children)
                        child.IsSelected = value;
                }
            }
        }

        private int _itemCount;
        public int ItemCount
        {
            get => _itemCount;
            set
            {
                if (SetProperty(ref _itemCount, value))
                {
                    OnPropertyChanged(nameof(DisplayNameWithCount));
                }
            }
        }
        private bool _showCount = true;
        public bool ShowCount
        {
            get => _showCount;
            set
            {
                if (SetProperty(ref _showCount, value))
                {
                    OnPropertyChanged(nameof(DisplayNameWithCount));
                }
            }
        }

        /// <summary>
        /// Name "Inbox" with ItemCount 12 shows "Inbox (12)"; with ShowCount false it shows only
        /// "Inbox".
        /// </summary>
        public string DisplayNameWithCount => ShowCount ? $"{Name} ({ItemCount})" : Name;
        public string IconPath { get;set; } = "/Assets/root.png";
        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set {
                // Unlike the other setters, this one notifies even when the value is unchanged.
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

    }
}
