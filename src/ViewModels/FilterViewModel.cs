/*
 * State behind the filter page. Item-type and duplicate-criteria choices start as copies of
 * MainViewModel values and then live in this object's own fields. Date range, size limit and size
 * unit are pass-throughs that read and write MainViewModel directly, so changes there are shared
 * at once. Date setters keep the end date from falling before the start date, and turning the date
 * range off clears both dates. Folder choices are held in a case-insensitive set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using PstMergeApp.Models;

namespace PstMergeApp.ViewModels
{
    public class FilterViewModel : ViewModelBase
    {
        private bool _subjectChecked;
        private bool _senderEmailChecked;
        private bool _textChecked;
        private bool _senderNameChecked;
        private bool _recipientNameChecked;
        private bool _mailBodyChecked;
        private bool _attachmentFilesChecked;
        private bool _dateTimeChecked;
        private bool _mergePstFileSize;
        private bool _excludeDeletedFolder;
        private bool _excludeJunkFolder;
        private bool _excludeEmptyFolders;
        private bool _isItemTypeEnabled;
        private bool _isDuplicateCriteriaEnabled;
        private bool _isDateRangeEnabled;
        private ObservableCollection<FileItem> _selectedFiles;
        /// <summary>
        /// SelectedViewPageNodes and SelectedSourceNodes are public collections that are
        /// initialised here and not read by any member of this class.
        /// </summary>
        public ObservableCollection<SourceNode> SelectedViewPageNodes { get; set; } = new ObservableCollection<SourceNode>();
        public List<SourceNode> SelectedSourceNodes { get; set; } = new List<SourceNode>();

        private readonly MainViewModel _mainViewModel; 
        public MainViewModel MainViewModel => _mainViewModel;

        // Item Types
        private bool _mailChecked = true;
        public bool MailChecked
        {
            get => _mailChecked;
            set => SetProperty(ref _mailChecked, value);
        }

        private bool _calendarChecked = true;
        public bool CalendarChecked
        {
            get => _calendarChecked;
            set => SetProperty(ref _calendarChecked, value);
        }

        private bool _contactChecked = true;
        public bool ContactChecked
        {
            get => _contactChecked;
            set => SetProperty(ref _contactChecked, value);
        }

        private bool _noteChecked = true;
        public bool NoteChecked
        {
            get => _noteChecked;
            set => SetProperty(ref _noteChecked, value);
        }

        private bool _taskChecked = true;
        public bool TaskChecked
        {
            get => _taskChecked;
            set => SetProperty(ref _taskChecked, value);
        }

        private bool _journalChecked = true;
        public bool JournalChecked
        {
            get => _journalChecked;
            set => SetProperty(ref _journalChecked, value);
        }

        // Duplicate Criteria
        public bool SubjectChecked
        {
            get => _subjectChecked;
            set => SetProperty(ref _subjectChecked, value);
        }

        public bool SenderEmailChecked
        {
            get => _senderEmailChecked;
            set => SetProperty(ref _senderEmailChecked, value);
        }

        public bool TextChecked
        {
            get => _textChecked;
            set => SetProperty(ref _textChecked, value);
        }

        public bool SenderNameChecked
        {
            get => _senderNameChecked;
            set => SetProperty(ref _senderNameChecked, value);
        }

        public bool RecipientNameChecked
        {
            get => _recipientNameChecked;
            set => SetProperty(ref _recipientNameChecked, value);
        }

        public bool MailBodyChecked
        {
            get => _mailBodyChecked;
            set => SetProperty(ref _mailBodyChecked, value);
        }

        public bool AttachmentFilesChecked
        {
            get => _attachmentFilesChecked;
            set => SetProperty(ref _attachmentFilesChecked, value);
        }

        public bool DateTimeChecked
        {
            get => _dateTimeChecked;
            set => SetProperty(ref _dateTimeChecked, value);
        }

        // Date Range
        public bool IsDateRangeEnabled
        {
            get => _mainViewModel.IsDateRangeEnabled;
            set
            {
                // The equality guard means assigning the current value does nothing, and the dates
                // are kept. Turning the range off clears StartDate before EndDate.
                if (_mainViewModel.IsDateRangeEnabled != value)
                {
                    _mainViewModel.IsDateRangeEnabled = value;
                    if (!value)
                    {
                        StartDate = null;
                        EndDate = null;
                    }
                    OnPropertyChanged(nameof(IsDateRangeEnabled));
                }
            }
        }

        public bool IsDuplicateCriteriaEnabled
        {
            get => _isDuplicateCriteriaEnabled;
            set
            {
                // Only a real change cascades, setting all eight criteria flags to the new value.
                // Re-assigning the same value leaves individually ticked criteria as they are.
                if (SetProperty(ref _isDuplicateCriteriaEnabled, value))
                {
                    // Update all duplicate criteria checkboxes
                    SubjectChecked = value;
                    SenderEmailChecked = value;
                    TextChecked = value;
                    SenderNameChecked = value;
                    RecipientNameChecked = value;
                    MailBodyChecked = value;
                    AttachmentFilesChecked = value;
                    DateTimeChecked = value;
                }
            }
        }

        // Folders
        public bool ExcludeJunkFolder
        {
            get => _excludeJunkFolder;
            set => SetProperty(ref _excludeJunkFolder, value);
        }

        public bool ExcludeDeletedFolder
        {
            get => _excludeDeletedFolder;
            set => SetProperty(ref _excludeDeletedFolder, value);
        }

        public bool ExcludeEmptyFolders
        {
            get => _excludeEmptyFolders;
            set => SetProperty(ref _excludeEmptyFolders, value);
        }

        public bool MergePstFileSize
        {
            get => _mainViewModel.MergePstFileSize;
            // No equality check is made, so every assignment also raises change notices for the
            // size value and unit, and anything bound to them reads them again.
            set
            {
                _mainViewModel.MergePstFileSize = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FileSizeValue));
                OnPropertyChanged(nameof(SelectedFileSizeUnit));
            }
        }

        public string FileSizeValue
        {
            get => _mainViewModel.FileSizeValue;
            set
            {
                _mainViewModel.FileSizeValue = value;
                OnPropertyChanged(nameof(FileSizeValue));
            }
        }

        public string SelectedFileSizeUnit
        {
            get => _mainViewModel.SelectedFileSizeUnit;
            set
            {
                _mainViewModel.SelectedFileSizeUnit = value;
                OnPropertyChanged(nameof(SelectedFileSizeUnit));
                OnPropertyChanged(nameof(FileSizeValue));
            }
        }

        // File Sizes
        private string _fileSizeValue = "1";
        private string _selectedFileSizeUnit = "GB";

        /// <summary>
        /// Uses OrdinalIgnoreCase, so "Inbox" and "INBOX" count as one folder.
        /// </summary>
        public HashSet<string> SelectedFolders { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ICommand RemoveDateFilterCommand { get; }

        public FilterViewModel(ObservableCollection<FileItem> selectedFiles, MainViewModel mainViewModel)
        {
            _selectedFiles = selectedFiles;
            _mainViewModel = mainViewModel;

            RemoveDateFilterCommand = new RelayCommand(o => RemoveDateFilter());

            // Copy initial values from MainViewModel
            MailChecked = mainViewModel.MailChecked;
            CalendarChecked = mainViewModel.CalendarChecked;
            ContactChecked = mainViewModel.ContactChecked;
            NoteChecked = mainViewModel.NoteChecked;
            TaskChecked = mainViewModel.TaskChecked;
            JournalChecked = mainViewModel.JournalChecked;

            // Duplicate Criteria
            SubjectChecked = mainViewModel.SubjectChecked;
            SenderEmailChecked = mainViewModel.SenderEmailChecked;
            TextChecked = mainViewModel.TextChecked;
            SenderNameChecked = mainViewModel.SenderNameChecked;
            RecipientNameChecked = mainViewModel.RecipientNameChecked;
            DateTimeChecked = mainViewModel.DateTimeChecked;
            MailBodyChecked = mainViewModel.MailBodyChecked;
            AttachmentFilesChecked = mainViewModel.AttachmentFilesChecked;

            // File Size
            MergePstFileSize = mainViewModel.MergePstFileSize;
            FileSizeValue = mainViewModel.FileSizeValue;
            SelectedFileSizeUnit = mainViewModel.SelectedFileSizeUnit;

            // Folders
            ExcludeDeletedFolder = mainViewModel.ExcludeDeletedFolder;
            ExcludeJunkFolder = mainViewModel.ExcludeJunkFolder;
            ExcludeEmptyFolders = mainViewModel.ExcludeEmptyFolders;

            // Date Range
            StartDate = mainViewModel.StartDate;
            EndDate = mainViewModel.EndDate;
            // IsDateRangeEnabled is assigned last. Its getter already returns MainViewModel's
            // value, so the guard makes this a no-op and the dates copied just above are not
            // cleared.
            IsDateRangeEnabled = mainViewModel.IsDateRangeEnabled;

           
        }


        /// <summary>
        /// Clears both dates but leaves IsDateRangeEnabled unchanged. StartDate is set to null
        /// first, and the null value skips the end-date check.
        /// </summary>
        private void RemoveDateFilter()
        {
            StartDate = null;
            EndDate = null;
        }

        /// <summary>
        /// Tracks StartDate and is announced again every time StartDate changes.
        /// </summary>
        public DateTime? EndDateMinDate => StartDate;

        public void ResetDateFiltersOnBack()
        {
            StartDate = null;
            EndDate = null;
        }
        public DateTime? StartDate
        {
            get => _mainViewModel.StartDate;
            set
            {
                _mainViewModel.StartDate = value;

                // Revalidate EndDate against new StartDate
                if (EndDate != null && value != null && EndDate.Value.Date < value.Value.Date)
                {
                    EndDate = null;
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(EndDateMinDate));
            }
        }

        public DateTime? EndDate
        {
            get => _mainViewModel.EndDate;
            set
            {
                _mainViewModel.EndDate = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaces the set's contents with the given folders. Case-only duplicates collapse into
        /// one entry, and empty input leaves the set empty.
        /// </summary>
        public void UpdateSelectedFolders(IEnumerable<string> checkedFolders)
        {
            SelectedFolders.Clear();
            foreach (var folder in checkedFolders)
            {
                SelectedFolders.Add(folder);
            }
        }
    }
}
