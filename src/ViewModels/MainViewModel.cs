/*
 * Drives a four-step wizard that collects source PST files, lets the user pick folders, gathers
 * filter settings and then copies the chosen items into one output PST or a series of size-limited
 * parts. Merge and Join run on the UI thread for validation and result reporting, and hand the
 * copying to one of four worker routines inside Task.Run, which report progress back through the
 * Dispatcher. The workers recurse through source folders and use m_dictForFolderSelection, keyed
 * by the source path with folder display names appended, to decide which folders keep their items
 * and which output folders are deleted afterwards. Item-type, date, folder-name and duplicate
 * filters are applied per message, and a trial licence caps each folder at 20 examined items. The
 * stop and failure flags are shared between the Stop command, the workers and the code after the
 * await, which reads them to choose the final status, message and progress value.
 */
using LicenseApi;
using PstMergeApp.Logger;
using PstMergeApp.Models;
using PstMergeApp.ToolDetails;
using PstMergeApp.Views;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mapi;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MenuItem = System.Windows.Controls.MenuItem;
namespace PstMergeApp.ViewModels
{
    /// <summary>
    /// The same instance serves as binding source for the pages and as owner of the background copy
    /// routines, so its fields are read and written from both the UI thread and the worker started
    /// by Merge or Join.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {

        /// <summary>
        /// Read by every copy routine to decide whether a source folder's items are copied; it is
        /// handed to ViewViewModel at step 2 and read here. Keys are the full source PST path
        /// followed by each folder display name with no separator, so the root key is the path
        /// itself and a child named Inbox gets the path plus "Inbox". Only an explicit true copies
        /// items; false or a missing key marks the folder as not kept.
        /// </summary>
        public Dictionary<string, bool> m_dictForFolderSelection = new Dictionary<string, bool>();
        /// <summary>
        /// Container classes whose folders CopyAllFolders may enter, checked through
        /// IsAllowedFolderContainerClass; it is cleared at the start of MergePstFiles and filled
        /// from the item-type checkboxes for each source, and its empty-string entry lets folders
        /// with no container class through.
        /// </summary>
        public HashSet<string> m_SetForAllwedFolderForProcess = new HashSet<string>();
        /// <summary>
        /// Holds the formatted paths (display names chained from the root, no separator) of folders
        /// whose items were copied in merge mode, so a later source that reaches the same output
        /// folder without selecting it does not delete it.
        /// </summary>
        public HashSet<string> m_SetForFolderToBePreservedInDestinationFile = new HashSet<string>();
        public ObservableCollection<FileItem> SelectedFiles { get; set; } = new ObservableCollection<FileItem>();

        /// <summary>
        /// Part count of the latest split run, written by the split routines when they finish and
        /// read by ApplyPasswordToSplitOutputPsts to visit parts 1 to N; it keeps its previous
        /// value when a split run ends through an exception.
        /// </summary>
        private int _lastCreatedSplitPartCount = 1;
        /// <summary>
        /// Maps the Base64 EntryId of an output folder to the selection key of the source folder
        /// that created it, so RemoveUnSelectedFoldersFromPst can look up the selection even when
        /// the output folder name differs from the one shown in the selection page.
        /// </summary>
        private Dictionary<string, string> m_outputFolderSelectionKeyMap = new Dictionary<string, string>();

        /// <summary>
        /// Creates the collections before the commands because the CanExecute lambdas for Remove
        /// and RemoveAll read Files; the Aspose licence is set here once, before any
        /// PersonalStorage is opened by the add or copy code.
        /// </summary>
        public MainViewModel()
        {
            Files = new ObservableCollection<FileItem>();
            Nodes = new ObservableCollection<SourceNode>();

            SearchCommand = new RelayCommand(o => Search());
            AddFilesCommand = new RelayCommand(o => AddFiles());
            AddFolderCommand = new RelayCommand(o => AddFolder());
            // Remove is enabled only while at least one file is ticked; RemoveAll only while the
            // list is not empty.
            RemoveCommand = new RelayCommand(o => Remove(), o => Files.Any(x => x.IsSelected));
            RemoveAllCommand = new RelayCommand(o => RemoveAll(), o => Files.Any());
            BackCommand = new RelayCommand(o => Back());
            MergeCommand = new RelayCommand(o => Merge());
            JoinCommand = new RelayCommand(o => Join());
            RemoveDateFilterCommand = new RelayCommand(o => RemoveDateFilter());
            HomeCommand = new RelayCommand(o => GoHome());
            NextCommand = new RelayCommand(o => GoNext());
            StopCommand = new RelayCommand(o => StopMergeProcess());
            LoadMockData();
            setAsposeLic();
            ActivateCommand = new RelayCommand(Activate);
            AboutCommand = new RelayCommand(About);
            // Adding or clearing files changes IsFilesEmpty and the CanExecute results of Remove
            // and RemoveAll, so the handler raises the property and asks WPF to query the commands
            // again.
            Files.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsFilesEmpty));
                CommandManager.InvalidateRequerySuggested();
            };
        }

        private void Activate(object parameter)
        {
         
        }
        /// <summary>
        /// Opens the about window modally; control returns only after it is closed.
        /// </summary>
        private void About(object parameter)
        {
            aboutus about = new aboutus();
            about.ShowDialog();
        }


        /// <summary>
        /// Set only by StopMergeProcess and cleared at the start of Merge and Join; the workers
        /// poll it between folders and messages, so a message already being written still
        /// completes.
        /// </summary>
        private bool _isStopRequested = false;
        /// <summary>
        /// Set by a user stop and by workers when they leave early or catch a run-level failure;
        /// the code after the await reads it first, and ShowStopButton hides the stop button while
        /// it is true.
        /// </summary>
        private bool _isProcessStopped = false;
        /// <summary>
        /// Separates a user stop from a failure-driven stop, since both set _isProcessStopped; it
        /// chooses the "Aborted by user" status and message.
        /// </summary>
        private bool _isStoppedByUser = false;
        /// <summary>
        /// Raised by the workers when a source or message fails; Merge and Join read it after the
        /// worker returns to choose between partial-success and failure reporting.
        /// </summary>
        private bool _isMergeFailed = false;
        /// <summary>
        /// Re-entrancy guard shared by the IsAllSelected setter and RefreshIsAllSelected: without
        /// it, pushing a value to every item would fire each item's IsSelected handler, which would
        /// recompute IsAllSelected in the middle of the loop.
        /// </summary>
        private bool _isUpdatingSelection;
        /// <summary>
        /// Marks that StopMergeProcess already showed the "stopped" message, so Merge does not show
        /// it a second time when the worker returns.
        /// </summary>
        private bool _stopPopupShown;
        internal bool _isDuplicateCriteriaEnabled;
        private readonly List<FileStream> _pstLockStreams = new();

        /// <summary>
        /// Backing fields for the duplicate-criteria checkboxes on this view model;
        /// isDuplicateMesssage reads the same-named properties on CurrentFilterViewModel instead.
        /// </summary>
        private bool _subjectChecked;
        private bool _senderEmailChecked;
        private bool _textChecked;
        private bool _senderNameChecked;
        private bool _recipientNameChecked;
        private bool _mailBodyChecked;
        private bool _attachmentFilesChecked;
        private bool _dateTimeChecked;

        /// <summary>
        /// Only records the stop request; the running worker notices it at its next check, so items
        /// may still be written for a short while after the message appears. A second press while a
        /// stop is pending returns at once without asking again.
        /// </summary>
        private void StopMergeProcess()
        {
            if (_isStopRequested)
                return;

            var result = MessageBox.Show(Application.Current.MainWindow, "Are you sure you want to stop the running process?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result != MessageBoxResult.Yes)
                return;

            // _isProcessStopped is set here as well as in the worker so the stop button collapses
            // at once, before the worker reaches its next check.
            _isStopRequested = true;
            _isProcessStopped = true;

            _isStoppedByUser = true;
            _isMergeFailed = false;

            // Tells Merge that the user already saw the stop message; Merge clears it again after
            // it reports the stop.
            _stopPopupShown = true;

            // With IsCompleted false and _isProcessStopped true, ShowStopButton becomes Collapsed
            // and ShowCloseButton Visible; both are computed, so they must be raised by hand after
            // the flags change.
            MergeViewModel.IsCompleted = false;
            OnPropertyChanged(nameof(ShowStopButton));
            OnPropertyChanged(nameof(ShowCloseButton));

            MessageBox.Show(Application.Current.MainWindow, "Process stopped by user.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        /// <summary>
        /// Visible only on step 4 while the run is neither completed nor stopped; ShowCloseButton
        /// is its exact opposite. Because both are computed from CurrentStep,
        /// MergeViewModel.IsCompleted and _isProcessStopped, every change to those values is
        /// followed by raising both names.
        /// </summary>
        public System.Windows.Visibility ShowStopButton
        {
            get
            {
                return (CurrentStep == 4 && !MergeViewModel.IsCompleted && !_isProcessStopped)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility ShowCloseButton
        {
            get
            {
                return (CurrentStep == 4 && !MergeViewModel.IsCompleted && !_isProcessStopped)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }
        public ObservableCollection<FileItem> Files { get; }
        public ObservableCollection<SourceNode> Nodes { get; }

        /// <summary>
        /// Assigned from outside; all navigation uses a null-conditional call, so with no frame set
        /// the step number still changes but no page is shown.
        /// </summary>
        public Frame NavigationFrame { get; set; }
        public ViewViewModel _currentViewViewModel;
        /// <summary>
        /// Built when moving from step 1 to step 2 from the ticked files only, and set to null by
        /// Back from step 2 and by GoHome.
        /// </summary>
        public ViewViewModel CurrentViewViewModel
        {
            get => _currentViewViewModel;
            set => SetProperty(ref _currentViewViewModel, value);
        }

        public FilterViewModel _currentFilterViewModel;
        /// <summary>
        /// Built lazily on the step 2 to step 3 move, or by Merge and Join when step 3 was skipped;
        /// Back from step 3 and GoHome set it to null so the next visit starts with fresh filter
        /// settings. The copy routines and isDuplicateMesssage read their filter values from this
        /// object.
        /// </summary>
        public FilterViewModel CurrentFilterViewModel
        {
            get => _currentFilterViewModel;
            set => SetProperty(ref _currentFilterViewModel, value);
        }
        public bool IsFilesEmpty => Files == null || Files.Count == 0;
        /// <summary>
        /// Moves the wizard forward: step 1 needs at least one ticked file and builds the folder
        /// view, step 2 needs a ticked file and a destination and builds the filter page, step 3
        /// only sets the step to 4, since the copy itself is started by MergeCommand or
        /// JoinCommand. Any exception is logged and shown.
        /// </summary>
        private void GoNext()
        {
            try
            {
                if (CurrentStep == 1)
                {

                    if (!Files.Any(f => f.IsSelected))
                    {
                        MessageBox.Show("Please Select/Add Pst file(s).", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // A new collection is filled from the current selection, so ticking or
                    // unticking files on step 1 later does not change the list the view page
                    // already holds; the FileItem objects themselves are shared.
                    var selectedFilesForView = new ObservableCollection<FileItem>(
                    Files.Where(f => f.IsSelected));
                    CurrentViewViewModel = new ViewViewModel(selectedFilesForView, m_dictForFolderSelection,this);
                    var viewPage = new ViewPage(CurrentViewViewModel);
                    NavigationFrame?.Navigate(viewPage);
                    CurrentStep = 2;
                }
                else if (CurrentStep == 2)
                {

                    if (!Files.Any(f => f.IsSelected))
                    {
                        MessageBox.Show("No selected file found.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(DestinationPath))
                    {
                        MessageBox.Show("Please select destination path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // Reuses an existing filter view model so settings made earlier are kept; when
                    // one is built here it receives all Files, while the fallback in Merge and
                    // Join builds it from the ticked files only.
                    if (CurrentFilterViewModel == null)
                    {
                        CurrentFilterViewModel = new FilterViewModel(Files,this);
                    }

                    var filterPage = new FilterPage(CurrentFilterViewModel);
                    NavigationFrame?.Navigate(filterPage);
                    CurrentStep = 3;
                }
                else if (CurrentStep == 3)
                {
                    CurrentStep = 4;
                }
            }
            catch (Exception ex)
            {


                CLogger.GetObject().WriteLog(ex.Message);
                MessageBox.Show(ex.Message);
            }

        }

        /// <summary>
        /// Wizard position used by the pages and by the stop/close button visibility: 1 file list,
        /// 2 folder view, 3 filters, 4 run progress.
        /// </summary>
        private int _currentStep = 1;
        public int CurrentStep
        {
            get => _currentStep;
            set => SetProperty(ref _currentStep, value);
        }

        /// <summary>
        /// May hold a folder or a file path; Merge and Join replace it with the resolved full path
        /// of the output file, so running again with the value unchanged targets that same file,
        /// which then exists and is opened and appended to instead of created.
        /// </summary>
        private string _destinationPath = string.Empty;
        public string DestinationPath
        {
            get => _destinationPath;
            set => SetProperty(ref _destinationPath, value);
        }

        private bool _setPasswordToPst;
        /// <summary>
        /// Read only after a successful run by ApplyPasswordToOutputPst or
        /// ApplyPasswordToSplitOutputPsts; ClearPasswordData turns it off again after each
        /// completed run and on GoHome.
        /// </summary>
        public bool SetPasswordToPst
        {
            get => _setPasswordToPst;
            set => SetProperty(ref _setPasswordToPst, value);
        }

        private string _pstPassword = string.Empty;
        public string PstPassword
        {
            get => _pstPassword;
            set => SetProperty(ref _pstPassword, value);
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        private bool _isMergeMode = true;
        /// <summary>
        /// Setting this to true forces IsJoinMode to false and the other setter does the same in
        /// reverse; the recursion stops because SetProperty returns false when the value is
        /// unchanged. Setting either to false does not set the other to true, so both can be false.
        /// </summary>
        public bool IsMergeMode
        {
            get => _isMergeMode;
            set
            {
                if (SetProperty(ref _isMergeMode, value) && value)
                {
                    IsJoinMode = false;
                }
            }
        }

        private bool _isJoinMode;
        public bool IsJoinMode
        {
            get => _isJoinMode;
            set
            {
                if (SetProperty(ref _isJoinMode, value) && value)
                {
                    IsMergeMode = false;
                }
            }
        }
        private DateTime? _startDate;
        /// <summary>
        /// Compared with EndDate in Merge before the run starts; the copy routines filter on the
        /// dates of the FilterViewModel passed to them instead.
        /// </summary>
        public DateTime? StartDate
        {
            get => _startDate;
            set => SetProperty(ref _startDate, value);
        }

        private DateTime? _endDate;
        public DateTime? EndDate
        {
            get => _endDate;
            set => SetProperty(ref _endDate, value);
        }

        private bool _isDateRangeEnabled;
        public bool IsDateRangeEnabled
        {
            get => _isDateRangeEnabled;
            set => SetProperty(ref _isDateRangeEnabled, value);
        }

        private bool _mailChecked = true;
        /// <summary>
        /// Item-type switches default to true; the copy routines read the same-named properties
        /// from the FilterViewModel they receive, not these.
        /// </summary>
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
        private bool _setThePassword;
        public bool SetThePassword
        {
            get => _setThePassword;
            set => SetProperty(ref _setThePassword, value);
        }

        private bool _excludeDeletedFolder;
        public bool ExcludeDeletedFolder
        {
            get => _excludeDeletedFolder;
            set => SetProperty(ref _excludeDeletedFolder, value);
        }

        private bool _excludeJunkFolder;
        public bool ExcludeJunkFolder
        {
            get => _excludeJunkFolder;
            set => SetProperty(ref _excludeJunkFolder, value);
        }

        private bool _excludeEmptyFolders;
        public bool ExcludeEmptyFolders
        {
            get => _excludeEmptyFolders;
            set => SetProperty(ref _excludeEmptyFolders, value);
        }

        public ICommand SearchCommand { get; }
        public ICommand AddFilesCommand { get; }
        public ICommand AddFolderCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand RemoveAllCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand MergeCommand { get; }
        public ICommand JoinCommand { get; }
        public ICommand HomeCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand RemoveDateFilterCommand { get; }
        public ICommand ActivateCommand { get; }
        public ICommand AboutCommand { get; }
        /// <summary>
        /// Clears only this view model's dates; the dates on CurrentFilterViewModel are left as
        /// they are.
        /// </summary>
        private void RemoveDateFilter()
        {
            StartDate = null;
            EndDate = null;
        }
        private MergeViewModel _mergeViewModel = new();
        /// <summary>
        /// Holds the per-file status rows, item and duplicate counters and the progress bound to
        /// the step 4 page; one instance lives for the whole session and ResetMergeInfoItems
        /// prepares it for each run.
        /// </summary>
        public MergeViewModel MergeViewModel
        {
            get => _mergeViewModel;
            set => SetProperty(ref _mergeViewModel, value);
        }
        private void Search()
        {
        }

        /// <summary>
        /// Treats a file as already added when its full path matches an entry ignoring case, or
        /// when a file of the same name and the same byte length exists in another folder. Example:
        /// C:\a\mail.pst and D:\b\mail.pst, both 10,485,760 bytes, count as the same file; the same
        /// name with a different length does not. When either file is missing, only the path
        /// comparison applies.
        /// </summary>
        private bool IsDuplicateFile(string filePath)
        {
            var newFullPath = Path.GetFullPath(filePath);
            var newInfo = new FileInfo(newFullPath);

            return Files.Any(f =>
            {
                var existingFullPath = Path.GetFullPath(f.Path);

                if (string.Equals(existingFullPath, newFullPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                var existingInfo = new FileInfo(existingFullPath);

                return existingInfo.Exists && newInfo.Exists &&
                       existingInfo.Length == newInfo.Length &&
                       existingInfo.Name.Equals(newInfo.Name, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Adds the extended-length prefix: "\\server\share\a.pst" becomes
        /// "\\?\UNC\server\share\a.pst", a local path is made absolute and prefixed, and a path
        /// that already starts with "\\?\" is returned unchanged.
        /// </summary>
        public static string NormalizeLongPath(string path)
        {
            if (path.StartsWith(@"\\?\"))
                return path;

            if (path.StartsWith(@"\\"))
                return @"\\?\UNC\" + path.Substring(2);

            return @"\\?\" + Path.GetFullPath(path);
        }
        /// <summary>
        /// For every chosen file: duplicates are reported and skipped, the file is opened once to
        /// see whether it is password protected, and a protected file is added only after a
        /// password is entered and validated, which is then stored on its FileItem for the copy
        /// step. Files that cannot be opened are logged and reported but never added. New items
        /// start unticked.
        /// </summary>
        private void AddFiles()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select PST Files",
                Filter = "PST Files (*.pst)|*.pst",
                Multiselect = true,
                RestoreDirectory = true
            };

            OnPropertyChanged(nameof(IsFilesEmpty));

            if (dialog.ShowDialog() == true)
            {
                foreach (var path in dialog.FileNames)
                {
                    if (IsDuplicateFile(path))
                    {
                        MessageBox.Show(

                            $"This PST file is already added:\n{Path.GetFileName(path)}",

                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );

                        continue;
                    }

                    var fileInfo = new FileInfo(path);

                    var fileItem = new FileItem
                    {
                        Path = path,
                        Size = FormatFileSize(fileInfo.Length),
                        IsSelected = false
                    };
                    try
                    {

                        // The storage is opened only to inspect password state and is disposed
                        // before the item is added; the copy routines open the file again later.
                        using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(path))
                        {
                            if(pst.Store.IsPasswordProtected)
                            {
                                fileItem.IsPasswordProtected = true;

                                string pstPassword = AskPstPassword(Path.GetFileName(path));

                                if (string.IsNullOrWhiteSpace(pstPassword))
                                {
                                    MessageBox.Show(

                                        $"Password is required for this PST file.",
                                        CToolDetails.ToolTile,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information
                                    );

                                    // The continue leaves the using and try blocks, so the storage
                                    // is disposed and the file is not added to the list.
                                    continue;
                                }

                                if (!pst.Store.IsPasswordValid(pstPassword))
                                {
                                    MessageBox.Show(
                                        
                                        $"Invalid PST password. Please enter correct password.",

                                        CToolDetails.ToolTile,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error
                                    );

                                    continue;
                                }

                                // important: store password with this PST item
                                fileItem.Password = pstPassword;
                            }
                        }

                        // The subscription keeps IsAllSelected in step with the item's tick, and
                        // the refresh is needed because a newly added unticked item makes "select
                        // all" false.
                        Files.Add(fileItem);
                        SubscribeFileSelection(fileItem);
                        RefreshIsAllSelected();

                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                      

                        MessageBox.Show(
                          
                            "Unable to read PST file. It may be corrupted or open in any other platform.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }
                     
                   
                }
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or closed; callers treat null the same as a
        /// blank password and skip the file.
        /// </summary>
        private string AskPstPassword(string fileName)
        {
            var dialog = new PasswordWindow1(fileName);

            if (dialog.ShowDialog() == true)
            {
                return dialog.Password;
            }

            return null;
        }
        /// <summary>
        /// Uses 1024-based units and the "0.##" format, which drops trailing zeros. Example: 1,536
        /// bytes gives "1.5 KB", 5,242,880 gives "5 MB", 1,000 gives "1000 Bytes"; sizes above 1024
        /// GB are still shown in GB.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} Bytes";

            double kb = bytes / 1024.0;

            if (kb < 1024)
                return $"{kb:0.##} KB";

            double mb = kb / 1024.0;

            if (mb < 1024)
                return $"{mb:0.##} MB";

            double gb = mb / 1024.0;

            return $"{gb:0.##} GB";
        }

        /// <summary>
        /// Called after every completed run and on GoHome so a later run does not protect its
        /// output with the previous password.
        /// </summary>
        private void ClearPasswordData()
        {
            SetPasswordToPst = false;
            PstPassword = string.Empty;
        }
        /// <summary>
        /// Reopens the finished output file, so it must run after the worker has disposed it;
        /// returns silently when the option is off, the password is blank or the file is missing.
        /// Errors are only logged, so Merge and Join still go on to report success.
        /// </summary>
        private void ApplyPasswordToOutputPst(string outputPstPath)
        {
            try
            {
                if (!SetPasswordToPst || string.IsNullOrWhiteSpace(PstPassword))
                    return;

                if (string.IsNullOrWhiteSpace(outputPstPath) || !File.Exists(outputPstPath))
                    return;

                string pstPassword = PstPassword;

                using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(outputPstPath))
                {
                    pst.Store.ChangePassword(pstPassword);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Finds every *.pst file in the chosen folder and all its subfolders and runs the same
        /// open-and-password flow as AddFiles, prompting once per protected file. Unlike AddFiles,
        /// duplicates are skipped without a message.
        /// </summary>
        private void AddFolder()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                ShowNewFolderButton = false,
                SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            OnPropertyChanged(nameof(IsFilesEmpty));

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string folderPath = dialog.SelectedPath;
                DirectoryInfo dir = new DirectoryInfo(folderPath);

                // Folders that can't be read, such as those of other profiles, are skipped.
                foreach (FileInfo file in dir.GetFiles("*.pst", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
                {
                    if (IsDuplicateFile(file.FullName))
                        continue;

                    var fileItem = new FileItem
                    {
                        Path = file.FullName,
                        Size = FormatFileSize(file.Length),
                        IsSelected = false
                    };
                    try
                    {

                        using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(file.FullName))
                        {
                            if (pst.Store.IsPasswordProtected)
                            {
                                fileItem.IsPasswordProtected = true;

                                string pstPassword = AskPstPassword(Path.GetFileName(file.FullName));

                                if (string.IsNullOrWhiteSpace(pstPassword))
                                {
                                    MessageBox.Show(

                                        $"Password is required for this PST file.",
                                        CToolDetails.ToolTile,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information
                                    );

                                    // The continue moves to the next found file, so a cancelled
                                    // password prompt only drops this one file.
                                    continue;
                                }

                                if (!pst.Store.IsPasswordValid(pstPassword))
                                {
                                    MessageBox.Show(

                                        $"Invalid PST password. Please enter correct password.",
                                        CToolDetails.ToolTile,
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error
                                    );

                                    continue;
                                }

                                // important: store password with this PST item
                                fileItem.Password = pstPassword;

                            }
                        }

                        Files.Add(fileItem);
                        SubscribeFileSelection(fileItem);
                        RefreshIsAllSelected();

                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);


                        MessageBox.Show(

                            "Unable to read PST file. It may be corrupted or open in any other platform.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error
                        );
                    }




                }
            }
        }
        /// <summary>
        /// The selection is copied to a list first because removing items from Files while
        /// enumerating the Where over Files would throw a collection-modified exception.
        /// </summary>
        private void Remove()
        {
            foreach (var item in Files.Where(x => x.IsSelected).ToList())
            {
                Files.Remove(item);
            }
            RefreshIsAllSelected();
        }
        /// <summary>
        /// Asks before clearing; setting IsAllSelected afterwards finds no items left, so its loop
        /// over Files does nothing and only the header tick is cleared.
        /// </summary>
        private void RemoveAll()
        {
            try
            {

                var result = MessageBox.Show(

                    "Do you want to remove all files?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.Yes)
                {
                    Files.Clear();
                    IsAllSelected = false;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// True only when the file exists, is marked password protected and accepts the given
        /// password.
        /// </summary>
        private bool IsPasswordAppliedOnPst(string outputPstPath, string password)
        {
            if (string.IsNullOrWhiteSpace(outputPstPath) || !File.Exists(outputPstPath))
                return false;

            using (var outputPst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(outputPstPath))
            {
                return outputPst.Store.IsPasswordProtected &&
                       outputPst.Store.IsPasswordValid(password);
            }
        }
        /// <summary>
        /// Runs the merge: it resets the flags of the previous run, resolves the output file path,
        /// checks locks, duplicates and filter settings, then runs MergePstFiles or
        /// MergePstFilesWithSplit on a worker thread. After the await it checks in order:
        /// destination still present, output file created, stopped, failed, and only then applies
        /// password and display name and marks success. Exceptions from the worker reach the catch
        /// through the await.
        /// </summary>
        private async void Merge()
        {
            try
            {
                // A flag left over from an earlier stop or failure would end the new run at its
                // first check, so all of them are cleared before anything else.
                _isStopRequested = false;
                _isProcessStopped = false;
                _isStoppedByUser = false;
                _isMergeFailed = false;
                MergeViewModel.IsCompleted = false;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
                // Removes selection entries that point to the same file under different spellings
                // by grouping on the full path ignoring case; the first item of each group is
                // kept, along with its stored password.
                var selectedItems = Files
    .Where(f => f.IsSelected && !string.IsNullOrWhiteSpace(f.Path))
    .GroupBy(f => Path.GetFullPath(f.Path), StringComparer.OrdinalIgnoreCase)
    .Select(g => g.First())
    .ToList();

                List<string> selectedFiles = selectedItems
                                                .Select(f => Path.GetFullPath(f.Path))
                                                .ToList();

                // Passwords are keyed by full path ignoring case, matching how the worker looks
                // them up; the grouping above guarantees unique keys, so ToDictionary cannot throw
                // on a duplicate.
                Dictionary<string, string> pstPasswords = selectedItems
                                                                .Where(f => f.IsPasswordProtected && !string.IsNullOrWhiteSpace(f.Password))
                                                                .ToDictionary(
                                                                    f => Path.GetFullPath(f.Path),
                                                                    f => f.Password,
                                                                    StringComparer.OrdinalIgnoreCase
                                                                );


                if (string.IsNullOrWhiteSpace(DestinationPath))
                {
                    MessageBox.Show("Please select destination path.", CToolDetails.ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string finalOutputPath = DestinationPath;

                string inputPath = DestinationPath.Trim();

                // Not an existing folder and no extension means user typed file name, not valid folder
                if (!Directory.Exists(inputPath) && string.IsNullOrWhiteSpace(Path.GetExtension(inputPath)))
                {
                    // A destination that is neither an existing folder nor has an extension is
                    // rejected, and every row is shown as Failed with progress reset.
                    MessageBox.Show(
                        "Destination folder does not exist. Please select a valid destination folder.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    MergeViewModel.ResetMergeInfoItems(selectedFiles);
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }
                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // When the destination is an existing folder, a new file named MergedFile_
                // followed by the current time in yyyyMMdd_HHmmss form is created inside it, so
                // repeated runs into one folder produce separate files.
                if (Directory.Exists(finalOutputPath))
                {
                    string autoFileName = $"MergedFile_{DateTime.Now:yyyyMMdd_HHmmss}.pst";
                    finalOutputPath = Path.Combine(finalOutputPath, autoFileName);
                }
                else if (string.IsNullOrWhiteSpace(Path.GetExtension(finalOutputPath)))
                {
                    finalOutputPath += ".pst";
                }

                // Made absolute so the comparison with the source paths below, which are also full
                // paths, is exact.
                finalOutputPath = Path.GetFullPath(finalOutputPath);

                // Runs before DestinationPath is rewritten, so on a lock or duplicate failure the
                // field keeps what the user entered.
                if (!ValidatePstFilesBeforeProcess(selectedFiles, finalOutputPath,"merge"))
                    return;


                DestinationPath = finalOutputPath;

                var directory = Path.GetDirectoryName(finalOutputPath) ?? "";

                // The output file's parent folder must exist; a file name typed into a folder that
                // does not exist ends here.
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    MessageBox.Show(
                        "Destination path does not exist. Please select a valid destination path.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    MergeViewModel.ResetMergeInfoItems(selectedFiles);
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }
                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                if (finalOutputPath.StartsWith(@"\\"))
                {
                    if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    {
                        MessageBox.Show("Unable to access destination path.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        MergeViewModel.ResetMergeInfoItems(selectedFiles);

                        foreach (var pst in selectedFiles)
                            MergeViewModel.UpdatePstStatus(pst, "Failed");

                        MergeViewModel.IsCompleted = false;
                        OnPropertyChanged(nameof(ShowStopButton));
                        OnPropertyChanged(nameof(ShowCloseButton));
                        return;
                    }
                }
                // Drops any source whose full path equals the output path, ignoring case, so the
                // file being written is not also read as a source.
                selectedFiles = selectedFiles
                    .Where(file => !string.Equals(file, finalOutputPath, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (selectedFiles.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one source PST file. Destination PST cannot be the only selected file.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }


                // Uses this view model's dates; the same check on the filter view model's dates
                // happens in ValidateFilterBeforeProcess.
                if (StartDate.HasValue && EndDate.HasValue)
                {
                    if (StartDate.Value.Date > EndDate.Value.Date)
                    {
                        MessageBox.Show(

                            "Start Date cannot be greater than End Date.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information
                        );
                        return;
                    }
                }

                // Needed when the filter page was never opened; the fallback is built from the
                // ticked files only.
                if (CurrentFilterViewModel == null)
                {
                    var selectedFilesForFilter = new ObservableCollection<FileItem>(
                        Files.Where(f => f.IsSelected));

                    CurrentFilterViewModel = new FilterViewModel(selectedFilesForFilter,this);
                }

                if (CurrentFilterViewModel == null)
                {
                    MessageBox.Show("Filter settings could not be loaded.", CToolDetails.ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!ValidateFilterBeforeProcess(CurrentFilterViewModel))
                    return;

                // Status rows are reset only after every check has passed, for exactly the sources
                // that will be processed.
                MergeViewModel.ResetMergeInfoItems(selectedFiles);
                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;
                // Switches to the progress step; the stop button becomes visible once both
                // visibility properties are raised.
                CurrentStep = 4;

                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
                // The split flag and size are read here on the UI thread and captured by the
                // worker lambda.
                bool isSplitEnabled = CurrentFilterViewModel.MergePstFileSize;
                long splitSizeBytes = GetSplitSizeInBytes();

                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                // Awaiting the delay returns control to the dispatcher for 300 ms before the
                // background work starts, so the zeroed progress is drawn first; progress is
                // zeroed again afterwards.
                await Task.Delay(300);

                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                // Progress callbacks use Dispatcher.Invoke, which blocks the worker until the UI
                // thread has applied each value.
                await Task.Run(() =>
                {
                    if (isSplitEnabled)
                    {
                        if (splitSizeBytes <= 0)
                        {
                            // This exception leaves Task.Run, is rethrown by the await and lands
                            // in the catch at the end, which shows it as a merge error.
                            throw new Exception("Please enter valid split PST size.");
                        }

                        MergePstFilesWithSplit(
                            selectedFiles,
                            finalOutputPath,
                            CurrentFilterViewModel,
                            splitSizeBytes,
                            (progress) =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MergeViewModel.ProgressValue = progress;
                                    MergeViewModel.ProgressPercentage = progress;
                                });
                            });
                    }
                    else
                    {
                        MergePstFiles(
                            selectedFiles,
                            finalOutputPath,
                            CurrentFilterViewModel,
                             pstPasswords ,
                             (progress) =>
                             {
                                 Application.Current.Dispatcher.Invoke(() =>
                                 {
                                     MergeViewModel.ProgressValue = progress;
                                     MergeViewModel.ProgressPercentage = progress;
                                 });
                             });
                    }
                });

                // The destination is checked again after the worker returns; if its folder is
                // gone, every row becomes Failed and the run ends without the success path.
                var outputDirectory = Path.GetDirectoryName(finalOutputPath);

                if (string.IsNullOrWhiteSpace(outputDirectory) || !Directory.Exists(outputDirectory))
                {
                    MessageBox.Show(
                        "Destination path is unavailable. Output PST file was not created.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Only the single-output mode is checked here, because split outputs are always
                // written to _PartN names and the base path itself is never created.
                if (!isSplitEnabled && !File.Exists(finalOutputPath))
                {
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // The stop branch: when the user stopped the run, every row becomes "Aborted by
                // user" and the stop message appears only if StopMergeProcess has not already
                // shown it. A worker failure also sets _isProcessStopped, so it is left to the
                // failure branch below.
                if (_isProcessStopped && !_isMergeFailed)
                {
                    CurrentStep = 4;

                    if (_isStoppedByUser)
                    {
                        foreach (var pst in selectedFiles)
                        {
                            MergeViewModel.UpdatePstStatus(pst, "Aborted by user");
                        }

                        if (!_stopPopupShown)
                        {
                            MessageBox.Show(Application.Current.MainWindow, "Process stopped by user.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                    // Clears the per-run flags and _stopPopupShown so the next run starts clean;
                    // _isStopRequested is cleared by the next Merge or Join instead.
                    _isStoppedByUser = false;
                    _isMergeFailed = false;
                    _stopPopupShown = false;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                if (_isMergeFailed)
                {
                    CurrentStep = 4;

                    // Whether any row already reads Completed decides between the partial-success
                    // and the all-failed message.
                    bool hasCompletedMerge = selectedFiles.Any(file =>
                    {
                        var mergeInfoItem = MergeViewModel.GetMergeInfoItem(file);
                        return mergeInfoItem != null && mergeInfoItem.Status == "Completed";
                    });

                    if (hasCompletedMerge)
                    {
                        MergeViewModel.IsCompleted = true;

                        MessageBox.Show(
                            "PST merge process completed. Some PST files failed to merge.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        MergeViewModel.IsCompleted = false;

                        MessageBox.Show(
                            "All PST files failed to merge.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                    _isStoppedByUser = false;
                    _isMergeFailed = false;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Password and display name are applied after the worker has disposed the output,
                // because both reopen the file; split parts already got their names when they were
                // created.
                if (isSplitEnabled)
                {
                    ApplyPasswordToSplitOutputPsts(finalOutputPath, _lastCreatedSplitPartCount);
                }
                else
                {
                    ApplyPasswordToOutputPst(finalOutputPath);
                    SetPstDisplayNameSameAsFileName(finalOutputPath);
                }
                // Runs after the password has been applied and before status reporting, so later
                // runs start with the option off.
                ClearPasswordData();

                if (_isMergeFailed || _isProcessStopped)
                {
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Every row of the processed sources is set to Completed, overwriting the statuses
                // written by the worker during the run, except a source it marked Failed.
                foreach (var pst in selectedFiles.Where(file => MergeViewModel.GetMergeInfoItem(file)?.Status != "Failed"))
                {
                    MergeViewModel.UpdatePstStatus(pst, "Completed");
                }

                MergeViewModel.IsCompleted = true;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
                // Both progress values are forced to 100 because the worker's percentage may stop
                // below 100 when filters or duplicates skipped items that were counted in the
                // total.
                ProgressValue = 100;
                MergeViewModel.ProgressValue = 100;
                MergeViewModel.ProgressPercentage = 100;

                MessageBox.Show(Application.Current.MainWindow, "PST files merged successfully.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);

            }
            catch (Exception ex)
            {
                // Any exception from validation, the split-size check or the worker ends here; the
                // status rows keep whatever the worker last wrote.
                CLogger.GetObject().WriteLog(ex.Message);
                MessageBox.Show(ex.Message, "Merge Error", MessageBoxButton.OK, MessageBoxImage.Error);

                ProgressValue = 0;
                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                MergeViewModel.IsCompleted = false;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
            }
        }
        /// <summary>
        /// Same flow as Merge, but each source is placed under its own top-level folder by
        /// JoinMultiplePstFiles or JoinMultiplePstFilesWithSplit. The differences are the
        /// JoinedFile_ default name, the start/end date check that Merge does on this view model's
        /// dates being absent, stop handling that always shows its own message, and a catch that
        /// shows a fixed destination message while the real error goes only to the log.
        /// </summary>
        private async void Join()
        {
            try
            {
                _isStopRequested = false;
                _isProcessStopped = false;
                _isStoppedByUser = false;
                _isMergeFailed = false;
                MergeViewModel.IsCompleted = false;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));

                var selectedItems = Files
                                .Where(f => f.IsSelected && !string.IsNullOrWhiteSpace(f.Path))
                                .GroupBy(f => Path.GetFullPath(f.Path), StringComparer.OrdinalIgnoreCase)
                                .Select(g => g.First())
                                .ToList();
                List<string> selectedFiles = selectedItems
                                              .Select(f => Path.GetFullPath(f.Path))
                                              .ToList();

                Dictionary<string, string> pstPasswords = selectedItems
                                                            .Where(f => f.IsPasswordProtected && !string.IsNullOrWhiteSpace(f.Password))
                                                            .ToDictionary(
                                                                f => Path.GetFullPath(f.Path),
                                                                f => f.Password,
                                                                StringComparer.OrdinalIgnoreCase
                                                            );
                if (string.IsNullOrWhiteSpace(DestinationPath))
                {
                    MessageBox.Show("Please select destination path.", CToolDetails.ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string finalOutputPath = DestinationPath;

                string inputPath = DestinationPath.Trim();

                // Not an existing folder and no extension means user typed file name, not valid folder
                if (!Directory.Exists(inputPath) && string.IsNullOrWhiteSpace(Path.GetExtension(inputPath)))
                {
                    MessageBox.Show(
                        "Destination folder does not exist. Please select a valid destination folder.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    MergeViewModel.ResetMergeInfoItems(selectedFiles);
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }
                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                if (Directory.Exists(finalOutputPath))
                {
                    // As in Merge, an existing folder gets a new file named JoinedFile_ followed
                    // by the current time in yyyyMMdd_HHmmss form.
                    string autoFileName = $"JoinedFile_{DateTime.Now:yyyyMMdd_HHmmss}.pst";
                    finalOutputPath = Path.Combine(finalOutputPath, autoFileName);
                }
                else if (string.IsNullOrWhiteSpace(Path.GetExtension(finalOutputPath)))
                {
                    finalOutputPath += ".pst";
                }

                finalOutputPath = Path.GetFullPath(finalOutputPath);

                // Passing "join" only changes the wording of the validation messages.
                if (!ValidatePstFilesBeforeProcess(selectedFiles, finalOutputPath, "join"))
                    return;

                DestinationPath = finalOutputPath;

                var directory = Path.GetDirectoryName(finalOutputPath) ?? "";

                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    MessageBox.Show(
                        "Destination path does not exist. Please select a valid destination path.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    MergeViewModel.ResetMergeInfoItems(selectedFiles);
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }
                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                if (finalOutputPath.StartsWith(@"\\"))
                {
                    if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                    {
                        MessageBox.Show("Unable to access destination path.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        MergeViewModel.ResetMergeInfoItems(selectedFiles);

                        foreach (var pst in selectedFiles)
                            MergeViewModel.UpdatePstStatus(pst, "Failed");

                        MergeViewModel.IsCompleted = false;
                        OnPropertyChanged(nameof(ShowStopButton));
                        OnPropertyChanged(nameof(ShowCloseButton));
                        return;
                    }
                }

                // Removes the output file from the sources, comparing full paths ignoring case.
                selectedFiles = selectedFiles
                     .Where(file => !string.Equals(file, finalOutputPath, StringComparison.OrdinalIgnoreCase))
                     .ToList();

                if (selectedFiles.Count == 0)
                {
                    MessageBox.Show(
                        "Please select at least one source PST file. Destination PST cannot be the only selected file.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Built from the ticked files only when the filter page was never opened.
                if (CurrentFilterViewModel == null)
                {
                    var selectedFilesForFilter = new ObservableCollection<FileItem>(
                        Files.Where(f => f.IsSelected));

                    CurrentFilterViewModel = new FilterViewModel(selectedFilesForFilter,this);
                }

                if (CurrentFilterViewModel == null)
                {
                    MessageBox.Show("Filter settings could not be loaded.", CToolDetails.ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!ValidateFilterBeforeProcess(CurrentFilterViewModel))
                    return;

                MergeViewModel.ResetMergeInfoItems(selectedFiles);
                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                CurrentStep = 4;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
                bool isSplitEnabled = CurrentFilterViewModel.MergePstFileSize;
                long splitSizeBytes = GetSplitSizeInBytes();

                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                await Task.Delay(300);


                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                // The worker receives the password map only in the single-output mode;
                // JoinMultiplePstFilesWithSplit builds its own empty map.
                await Task.Run(() =>
                {
                    if (isSplitEnabled)
                    {
                        if (splitSizeBytes <= 0)
                        {
                            throw new Exception("Please enter valid split PST size.");
                        }

                        JoinMultiplePstFilesWithSplit(
                            selectedFiles,
                            finalOutputPath,
                            CurrentFilterViewModel,
                            splitSizeBytes,
                            (progress) =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MergeViewModel.ProgressValue = progress;
                                    MergeViewModel.ProgressPercentage = progress;
                                });
                            });
                    }
                    else
                    {
                    JoinMultiplePstFiles(
                        selectedFiles,
                        finalOutputPath,
                        CurrentFilterViewModel,
                        pstPasswords,
                        (progress) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MergeViewModel.ProgressValue = progress;
                                MergeViewModel.ProgressPercentage = progress;
                            });
                        });


                    }

                });


                var outputDirectory = Path.GetDirectoryName(finalOutputPath);

                if (string.IsNullOrWhiteSpace(outputDirectory) || !Directory.Exists(outputDirectory))
                {
                    MessageBox.Show(
                        "Destination path is unavailable. Output PST file was not created.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Unlike Merge, this branch also tells the user that the output file was not
                // created.
                if (!isSplitEnabled && !File.Exists(finalOutputPath))
                {
                    MessageBox.Show(
                        "Output PST file was not created.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // On a user stop the message is shown and the rows become "Aborted by User",
                // spelled with a capital U unlike the Merge branch; any other stop is treated as a
                // failed or interrupted join and the rows become Failed.
                if (_isProcessStopped)
                {
                    CurrentStep = 4;
                    if (_isStoppedByUser)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Process stopped by user.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);

                        foreach (var pst in selectedFiles)
                        {
                            MergeViewModel.UpdatePstStatus(pst, "Aborted by User");
                        }
                    }
                    else
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Join process failed or was interrupted.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
                        foreach (var pst in selectedFiles)
                        {
                            MergeViewModel.UpdatePstStatus(pst, "Failed");
                        }
                        MergeViewModel.IsCompleted = false;
                        ProgressValue = 0;
                        MergeViewModel.ProgressValue = 0;
                        MergeViewModel.ProgressPercentage = 0;
                    }

                    _isStoppedByUser = false;
                    _isMergeFailed = false;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Reached when a per-message error in CopyPstUnderParentWithInfo raised
                // _isMergeFailed while the run otherwise finished; every row is marked Failed even
                // though other items were copied.
                if (_isMergeFailed)
                {
                    CurrentStep = 4;

                    MessageBox.Show(
                        "PST files were not merged successfully. Destination path may be disconnected or unavailable.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    _isStoppedByUser = false;
                    _isMergeFailed = false;

                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                // Split parts are protected part by part up to _lastCreatedSplitPartCount; the
                // single output file also gets its store display name reset to its file name.
                if (isSplitEnabled)
                {
                    ApplyPasswordToSplitOutputPsts(finalOutputPath, _lastCreatedSplitPartCount);
                }
                else
                {
                    ApplyPasswordToOutputPst(finalOutputPath);
                    SetPstDisplayNameSameAsFileName(finalOutputPath);
                }
                ClearPasswordData();

                if (_isMergeFailed || _isProcessStopped)
                {
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }

                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    OnPropertyChanged(nameof(ShowStopButton));
                    OnPropertyChanged(nameof(ShowCloseButton));
                    return;
                }

                foreach (var pst in selectedFiles.Where(file => MergeViewModel.GetMergeInfoItem(file)?.Status != "Failed"))
                {
                    MergeViewModel.UpdatePstStatus(pst, "Completed");
                }

                MergeViewModel.IsCompleted = true;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
                ProgressValue = 100;
                MergeViewModel.ProgressValue = 100;
                MergeViewModel.ProgressPercentage = 100;

                MessageBox.Show(Application.Current.MainWindow, "PST files joined successfully.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                // The message text is fixed whatever the exception was; the actual error text is
                // only written to the log.
                MessageBox.Show("Unable to access destination path.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                ProgressValue = 0;
                MergeViewModel.ProgressValue = 0;
                MergeViewModel.ProgressPercentage = 0;

                MergeViewModel.IsCompleted = false;
                OnPropertyChanged(nameof(ShowStopButton));
                OnPropertyChanged(nameof(ShowCloseButton));
            }
        }
        /// <summary>
        /// NextCommand is bound to GoNext, not to this method.
        /// </summary>
        private void Next()
        {
            if (CurrentStep < 3)
                CurrentStep++;
        }

        /// <summary>
        /// Moves one step back after confirmation: from step 2 the frame is cleared and the view
        /// model dropped, from step 3 the filter dates are reset and the filter view model dropped
        /// before the folder view is shown again. From step 4 only the number changes and the frame
        /// keeps its current page.
        /// </summary>
        private void Back()
        {
            try
            {
                var result = MessageBox.Show(
                    "Are you sure you want to go back?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result != MessageBoxResult.Yes)
                    return;

                if (CurrentStep == 2)
                {
                    CurrentStep = 1;

                    NavigationFrame?.Navigate(null);
                    CurrentViewViewModel = null;
                }
                else if (CurrentStep == 3)
                {
                    CurrentStep = 2;

                    if (CurrentFilterViewModel != null)
                    {
                        CurrentFilterViewModel.ResetDateFiltersOnBack();
                    }

                    CurrentFilterViewModel = null;

                    if (CurrentViewViewModel == null)
                    {
                        // When no view model survives, one is rebuilt from all Files rather than
                        // only the ticked ones.
                        CurrentViewViewModel = new ViewViewModel(Files, m_dictForFolderSelection, this);
                    }

                    var viewPage = new ViewPage(CurrentViewViewModel);
                    NavigationFrame?.Navigate(viewPage);
                }
                else if (CurrentStep > 1)
                {
                    CurrentStep--;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        private void LoadMockData()
        {
           
        }
        /// <summary>
        /// Runs on the worker thread. After the licence check it opens or creates the single
        /// output, counts items for progress, then for each source validates the password, fills
        /// the allowed container classes and hands the root folder to CopyAllFolders. A failure in
        /// one source is rethrown, so later sources are not processed, and the outer catch turns it
        /// into _isMergeFailed and _isProcessStopped.
        /// </summary>
        private void MergePstFiles(List<string> selectedFiles, string finalOutputPath, FilterViewModel filterVM, Dictionary<string, string> pstPasswords,Action<int> progressCallback)
        {
            try
            {
                m_SetForAllwedFolderForProcess.Clear();
                m_SetForFolderToBePreservedInDestinationFile.Clear();

                if (filterVM == null)
                    throw new ArgumentNullException(nameof(filterVM));

                // A PRO licence whose module is expired or suspended ends the method before any
                // output is created, so Merge then finds no output file and marks every row
                // Failed. A DEMO licence only shows a notice here; the 20-item cap is applied per
                // folder inside CopyAllFolders.
                var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var toolVersion = licenceController.GetLicenceStatus(150000);
                if (toolVersion == ToolVersion.PRO)
                {
                    var moduleStatus = licenceController.GetModuleStatus(CToolDetails.ModuleId, CToolDetails.ModuleName);
                    if (moduleStatus == ModuleStatus.Expired)
                    {
                        MessageBox.Show("Your Solrevo PST Merge license is no longer valid. Please renew your license to continue using the Software.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    if (moduleStatus == ModuleStatus.Suspended)
                    {
                        MessageBox.Show("Renew now to restore full access and continue merging PST file(s) without interruption.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }


                }
                if (toolVersion == ToolVersion.DEMO)
                {
                    MessageBox.Show("You are using trial mode of the Software. It will merge only 20 items per folder of PST file(s).", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                PersonalStorage outputPst;
                // An existing output file is opened and added to; a new one is created in Unicode
                // format and its store display name is set to the file name without extension, or
                // "Personal Folders" when that name is blank.
                if (File.Exists(finalOutputPath))
                {
                    outputPst = PersonalStorage.FromFile(finalOutputPath);
                }
                else
                {
                    outputPst = PersonalStorage.Create(finalOutputPath, FileFormatVersion.Unicode);
                    string outputDisplayName = Path.GetFileNameWithoutExtension(finalOutputPath);

                    if (string.IsNullOrWhiteSpace(outputDisplayName))
                    {
                        outputDisplayName = "Personal Folders";
                    }

                    outputPst.Store.ChangeDisplayName(outputDisplayName);
                }

                // The using disposes the output on every exit, including the early return on a
                // stop request.
                using (outputPst)
                {
                    int processedItems = 0;
                    // The total is counted up front by opening every source once; it only serves
                    // as the progress denominator.
                    int totalItems = GetTotalItemsForProgress(selectedFiles, filterVM, pstPasswords);
                    int processedPstCount = 0;
                    bool isPstFilesEmpty = false;
                    // One duplicate dictionary is shared by all sources of the run, keyed by the
                    // target FolderInfo, so duplicate keys recorded for one source are still
                    // present when the next one is copied.
                    Dictionary<FolderInfo, HashSet<string>> duplicateDict = new Dictionary<FolderInfo, HashSet<string>>();

                    foreach (string pstPath in selectedFiles)
                    {
                        // Checked before each source; on a stop the remaining sources keep the
                        // status they were reset to.
                        if (_isStopRequested)
                        {
                            _isProcessStopped = true;
                            return;
                        }
                        // A source removed since validation is marked Failed and the loop moves
                        // on.
                        if (!File.Exists(pstPath))
                        {
                            MergeViewModel.UpdatePstStatus(pstPath, "Failed");

                            continue;
                        }

                        MergeViewModel.UpdatePstStatus(pstPath, "In Progress");

                        int itemCount = 0;
                        try
                        {
                            using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                            {
                                if (pst.Store.IsPasswordProtected)
                                {
                                    // The password comes from the map built in Merge; a missing or
                                    // wrong one marks this source Failed, shows a message through
                                    // the Dispatcher and moves to the next source without stopping
                                    // the run.
                                    if (!pstPasswords.TryGetValue(pstPath, out string pstPassword) ||
                                        !pst.Store.IsPasswordValid(pstPassword))
                                    {
                                        MergeViewModel.UpdatePstStatus(pstPath, "Failed");

                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            MessageBox.Show(
                                                "Password is required or invalid for PST file:\n" + Path.GetFileName(pstPath),
                                                CToolDetails.ToolTile,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Information);
                                        });

                                        continue;
                                    }
                                }

                                bool isFolderToBePreserved = true;
                                // The allowed classes are added for every source but the set is
                                // cleared only at the start of the method, so it keeps growing
                                // within a run; the empty entry lets folders with no container
                                // class through.
                                if (filterVM.MailChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Note");
                                }
                                if (filterVM.CalendarChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Appointment");
                                }
                                if (filterVM.ContactChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Contact");

                                }
                                if (filterVM.TaskChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Task");
                                }
                                if (filterVM.NoteChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.StickyNote");

                                }
                                if (filterVM.JournalChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Journal");
                                }
                                m_SetForAllwedFolderForProcess.Add("");



                                // The source path goes in as the selection key prefix and the
                                // empty string as the formatted-path prefix, so the root's
                                // selection key is the PST path itself and formatted paths start
                                // at the root's display name.
                                itemCount = CopyAllFolders(
                                    pst.RootFolder,
                                    outputPst.RootFolder,
                                    pst,
                                    filterVM,
                                    duplicateDict,
                                    pstPath,pstPath,
                                    ref isFolderToBePreserved,
                                    "",
                                    (copied) =>
                                    {
                                        // processedItems is captured by the lambda and keeps
                                        // counting across sources. Example: 400 items in total and
                                        // 100 copied so far gives 25 percent; the clamp matters
                                        // because filters and duplicates make copied counts
                                        // unrelated to the total.
                                        processedItems += copied;

                                        int percent = (int)((processedItems * 100.0) / Math.Max(totalItems, 1));
                                        if (percent > 100)
                                            percent = 100;

                                        progressCallback?.Invoke(percent);
                                    }
                                );
                            }
                            // processedPstCount adds item counts, not files; when nothing at all
                            // was copied the bar is sent straight to 100.
                            processedPstCount += itemCount;
                            // A source that yielded zero items is still marked Completed.
                            MergeViewModel.UpdatePstStatus(pstPath, "Completed");
                            if (itemCount <= 0)
                            {
                                if (!isPstFilesEmpty)
                                {
                                    isPstFilesEmpty = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The wrapped exception carries the file name and is caught by the
                            // outer catch, which also sets _isProcessStopped.
                            CLogger.GetObject().WriteLog(ex.Message);
                            MergeViewModel.UpdatePstStatus(pstPath, "Failed");
                            _isMergeFailed = true;

                            throw new Exception("Failed to merge PST file:\n" +
                                Path.GetFileName(pstPath) + "\n\n" + ex.Message, ex);
                        }
                    }

                    if (processedPstCount == 0)
                    {
                        progressCallback?.Invoke(100);
                    }

                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                _isMergeFailed = true;
                _isProcessStopped = true;
            }
        }
        /// <summary>
        /// Copies one source folder and its subtree into targetFolder and returns the number of
        /// messages added. The parameter named currentFolderPath carries the selection key and
        /// desPath the formatted-path prefix. Through the ref flag it tells the caller whether the
        /// destination folder should be kept; the caller deletes it otherwise, when it created it
        /// and the formatted path was not recorded as preserved.
        /// </summary>
        private int CopyAllFolders(FolderInfo sourceFolder, FolderInfo targetFolder, PersonalStorage sourcePst, FilterViewModel filterVM, Dictionary<FolderInfo, HashSet<string>> duplicateDict, string currentFolderPath, string pstPath, ref bool isFolderToBePreserved,string desPath, Action<int> progressItemCopied = null)
        {
            int copiedCount = 0;
            try
            {
                // Formatted paths chain display names without separators: with desPath "" a folder
                // named Inbox gives "Inbox", and its child Work gives "InboxWork".
                string sourceFormattedPath = desPath + sourceFolder.DisplayName;

                // The licence status is queried again for every folder visited.
                var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var toolVersion = licenceController.GetLicenceStatus(150000);
                // Returns before the ref flag is written, so the caller keeps the true it set and
                // the destination subfolder it already created is not deleted.
                if (!IsAllowedFolderContainerClass(sourceFolder.ContainerClass))
                {
                    return 0;
                }

                if (sourceFolder == null)
                    throw new ArgumentNullException(nameof(sourceFolder));

                if (targetFolder == null)
                    throw new ArgumentNullException(nameof(targetFolder));

                // The container class is applied to the target before the folder filters, so a
                // target subfolder gets its class even when the source folder is then skipped.
                ApplyFolderContainerClass(sourceFolder, targetFolder);

                if (ShouldSkipFolder(sourceFolder, filterVM))
                    return copiedCount;


                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return copiedCount;
                }


                bool isThisFolderToBeCopiedPreserved = false;
                // Only an explicit true selection copies this folder's items and records its
                // formatted path as preserved; false or a missing key only marks the folder as not
                // kept, while its subfolders are still visited.
                if (m_dictForFolderSelection.ContainsKey(currentFolderPath))
                {
                    if (m_dictForFolderSelection[currentFolderPath])
                    {
                        m_SetForFolderToBePreservedInDestinationFile.Add(sourceFormattedPath);
                        isFolderToBePreserved = true;
                        isThisFolderToBeCopiedPreserved = true;
                    }
                    else
                    {
                        isFolderToBePreserved = false;
                    }
                }
                else
                {
                    isFolderToBePreserved = false;
                }
               
                if (isThisFolderToBeCopiedPreserved)
                {
                    int currentFolderItemCount = 0;
                    var messages = sourceFolder.GetContents();
                    foreach (MessageInfo msgInfo in messages)
                    {
                        if (_isStopRequested)
                        {
                            _isProcessStopped = true;
                            return copiedCount;
                        }
                        try
                        {
                            // The counter is raised before any filtering, so the trial cap counts
                            // examined items, not copied ones: if the first 20 messages of a
                            // folder all fall outside the date range, nothing is copied from it.
                            currentFolderItemCount++;
                            if (toolVersion == ToolVersion.DEMO)
                            {
                                if (currentFolderItemCount > 20)
                                {
                                    break;
                                }
                            }
                           
                            using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                            {
                                if (_isStopRequested)
                                {
                                    _isProcessStopped = true;
                                    return copiedCount;
                                }
                                if (ShouldSkipMessage(msg, filterVM))
                                    continue;

                                // The duplicate check runs only after the type and date filters,
                                // so skipped messages never add keys to the duplicate set.
                                if (isDuplicateMesssage(duplicateDict, msg, targetFolder))
                                {
                                    if (_isStopRequested)
                                    {
                                        _isProcessStopped = true;
                                        return copiedCount;
                                    }
                                    // Counter updates go through the Dispatcher because
                                    // MergeViewModel is bound to the UI; the inner stop check
                                    // avoids changing counts after a stop.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!_isStopRequested)
                                            MergeViewModel.IncrementDuplicateCount(pstPath);
                                    });
                                    continue;
                                }

                                if (_isStopRequested)
                                {
                                    _isProcessStopped = true;
                                    return copiedCount;
                                }
                                targetFolder.AddMessage(msg);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!_isStopRequested)
                                        MergeViewModel.IncrementItemCount(pstPath);
                                });
                                copiedCount++;

                                if (progressItemCopied != null)
                                {
                                    progressItemCopied.Invoke(1);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                        }
                    }
                }

                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return copiedCount;
                }
                var subFolders = sourceFolder.GetSubFolders();
                foreach (FolderInfo subFolder in subFolders)
                {
                    // Each child gets its own flag, true until the recursive call sets it from
                    // that child's selection entry and its own kept children; a kept child also
                    // keeps this folder.
                    bool isSubFolderToBePreserved = true;
                    //only for folder preserved
                    string formattedSubFolderPath = sourceFormattedPath + subFolder.DisplayName;
                    string currentSubFolderPath = currentFolderPath + subFolder.DisplayName;
                    if (ShouldSkipFolder(subFolder, filterVM))
                        continue;



                    // Reuses an existing subfolder whose name matches ignoring case, which is what
                    // merges folders of the same name coming from different sources. A folder that
                    // was already there, such as one of an existing destination file, is never
                    // deleted below.
                    bool isNewSubFolder = !FolderExists(targetFolder, subFolder.DisplayName);
                    var destSubFolder = GetOrCreateSubFolderSafe(targetFolder, subFolder.DisplayName);

                    copiedCount += CopyAllFolders(
                        subFolder,
                        destSubFolder,
                        sourcePst,
                        filterVM,
                        duplicateDict,
                        currentSubFolderPath,
                        pstPath,
                        ref isSubFolderToBePreserved,
                        sourceFormattedPath,
                        progressItemCopied
                    );
                    isFolderToBePreserved |= isSubFolderToBePreserved;
                    // A destination subfolder reported as not kept is deleted unless its formatted
                    // path was recorded as preserved. Example: source A selected its Inbox/Work
                    // folder and source B did not; while B is processed the path "InboxWork" is
                    // already in the set, so the folder filled from A survives.
                    if (!isSubFolderToBePreserved)
                    {
                        try
                        {
                            if (isNewSubFolder && !m_SetForFolderToBePreservedInDestinationFile.Contains(formattedSubFolderPath))
                            {
                                targetFolder.DeleteChildItem(destSubFolder.EntryId);
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // On an error the count copied so far is returned and the caller carries on with
                // the next sibling.
                CLogger.GetObject().WriteLog(ex.Message);
                return copiedCount;
               
            }
            return copiedCount;
        }

        /// <summary>
        /// Join counterpart of MergePstFiles: the licence, output handling, password check,
        /// progress and failure rules are the same, but every source is copied under a new
        /// top-level folder of the output root named after the source file, through
        /// CopyPstUnderParentWithInfo.
        /// </summary>
        public void JoinMultiplePstFiles(List<string> pstPaths, string outputPath, FilterViewModel filterVM, Dictionary<string, string> pstPasswords, Action<int> progressCallback = null)
        {
            try
            {
                // An empty source list throws, and the outer catch turns it into _isMergeFailed
                // and _isProcessStopped.
                if (pstPaths == null || pstPaths.Count == 0)
                    throw new Exception("No PST files selected.");

                if (filterVM == null)
                    throw new ArgumentNullException(nameof(filterVM));

                var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var toolVersion = licenceController.GetLicenceStatus(150000);

                if (toolVersion == ToolVersion.PRO)
                {
                    var moduleStatus = licenceController.GetModuleStatus(
                        CToolDetails.ModuleId,
                        CToolDetails.ModuleName);

                    if (moduleStatus == ModuleStatus.Expired)
                    {
                        MessageBox.Show(
                            "Your Solrevo PST Merge license is no longer valid. Please renew your license to continue using the Software.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    if (moduleStatus == ModuleStatus.Suspended)
                    {
                        MessageBox.Show(
                            "Renew now to restore full access and continue merging PST file(s) without interruption.",
                            CToolDetails.ToolTile,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                }

                if (toolVersion == ToolVersion.DEMO)
                {
                    MessageBox.Show(
                        "You are using trial mode of the Software. It will join only 20 items per folder of PST file(s).",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }


                PersonalStorage outputPst;

                if (File.Exists(outputPath))
                {
                    outputPst = PersonalStorage.FromFile(outputPath);
                }
                else
                {
                    outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);

                    string outputDisplayName = Path.GetFileNameWithoutExtension(outputPath);
                    if (string.IsNullOrWhiteSpace(outputDisplayName))
                    {
                        outputDisplayName = "Personal Folders";
                    }

                    outputPst.Store.ChangeDisplayName(outputDisplayName);
                }

                using (outputPst)
                {
                    // Item totals depend on the passwords, because protected sources without a
                    // valid password are left out of the count.
                    int totalItems = GetTotalItemsForProgress(pstPaths, filterVM, pstPasswords);
                    int processedItems = 0;
                    int processedPstCount = 0;
                    bool isPstFilesEmpty = false;
                    Dictionary<FolderInfo, HashSet<string>> duplicateDict = new Dictionary<FolderInfo, HashSet<string>>();

                    foreach (string pstPath in pstPaths)
                    {
                        if (_isStopRequested)
                        {
                            _isProcessStopped = true;
                            return;
                        }
                        if (!File.Exists(pstPath))
                        {
                            MergeViewModel.UpdatePstStatus(pstPath, "Failed");

                            continue;
                        }

                        MergeViewModel.UpdatePstStatus(pstPath, "In Progress");

                        int itemCount = 0;

                        try
                        {
                            using (var pst = Aspose.Email.Storage.Pst.PersonalStorage.FromFile(pstPath))
                            {
                               
                                if (pst.Store.IsPasswordProtected)
                                {
                                    if (!pstPasswords.TryGetValue(pstPath, out string pstPassword) ||
                                        !pst.Store.IsPasswordValid(pstPassword))
                                    {
                                        MergeViewModel.UpdatePstStatus(pstPath, "Failed");

                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            MessageBox.Show(
                                                "Password is required or invalid for PST file:\n" + Path.GetFileName(pstPath),
                                                CToolDetails.ToolTile,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Information);
                                        });

                                        continue;
                                    }

                                }

                                // Example: two sources both named archive.pst become folders
                                // archive and archive_1 under the output root.
                                string rootFolderName = Path.GetFileNameWithoutExtension(pstPath);
                                rootFolderName = GetUniqueFolderName(outputPst.RootFolder, rootFolderName);

                                var parentFolder = outputPst.RootFolder.AddSubFolder(rootFolderName);

                                bool isFolderToBePreserved = true;
                                if (filterVM.MailChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Note");
                                }
                                if (filterVM.CalendarChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Appointment");
                                }
                                if (filterVM.ContactChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Contact");

                                }
                                if (filterVM.TaskChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPF.Task");
                                }
                                if (filterVM.NoteChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPM.StickyNote");

                                }
                                if (filterVM.JournalChecked)
                                {
                                    m_SetForAllwedFolderForProcess.Add("IPM.Activity");
                                }
                                m_SetForAllwedFolderForProcess.Add("");


                                // The source path is passed both as the selection key prefix and
                                // as the key for the per-file counters.
                                itemCount = CopyPstUnderParentWithInfo(
                                   pst.RootFolder,
                                   parentFolder,
                                   pst,
                                   filterVM,
                                   duplicateDict,
                                   pstPath,
                                   pstPath,ref isFolderToBePreserved,
                                   (copied) =>
                                   {
                                       processedItems += copied;

                                       int percent = (int)((processedItems * 100.0) / Math.Max(totalItems, 1));
                                       if (percent > 100)
                                           percent = 100;

                                       progressCallback?.Invoke(percent);
                                   }
                               );

                            }
                            processedPstCount += itemCount;
                            MergeViewModel.UpdatePstStatus(pstPath, "Completed");
                            if (itemCount <= 0)
                            {
                                if (!isPstFilesEmpty)
                                {
                                    isPstFilesEmpty = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                            MergeViewModel.UpdatePstStatus(pstPath, "Failed");
                            _isMergeFailed = true;
                            // Rethrown like in MergePstFiles, which ends processing of the
                            // remaining sources.
                            throw new Exception("Failed to merge PST file:\n" +
                                Path.GetFileName(pstPath) + "\n\n" + ex.Message, ex);
                        }
                    }

                    if (processedPstCount == 0)
                    {
                        progressCallback?.Invoke(100);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                _isMergeFailed = true;
                _isProcessStopped = true;
            }
        }
        /// <summary>
        /// Copies a folder tree under destinationParent applying only the allowed-class set and the
        /// date and item-type filters; there is no trial cap, duplicate check or folder selection.
        /// A failing message ends the whole folder and, unless the user stopped the run, raises the
        /// failure and stop flags.
        /// </summary>
        private void CopyPstUnderParent(FolderInfo sourceRoot, FolderInfo destinationParent, PersonalStorage sourcePst, FilterViewModel filterVM)
        {
            try
            {
                if (!m_SetForAllwedFolderForProcess.Contains(sourceRoot.ContainerClass))
                    return;
                if (filterVM == null)
                    throw new ArgumentNullException(nameof(filterVM));
                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return;
                }
                // Copy all messages in this folder
                var messages = sourceRoot.GetContents();
                foreach (MessageInfo msgInfo in messages)
                {
                    try
                    {
                        using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                        {
                            if (msg == null) continue;

                            // Uses DeliveryTime alone, so an item without one gets the minimum
                            // date and is dropped whenever a start date is set.
                            DateTime msgDate = msg.DeliveryTime.Date;

                            // Date filter logic
                            if (filterVM.StartDate.HasValue && msgDate < filterVM.StartDate.Value.Date)
                                continue;
                            if (filterVM.EndDate.HasValue && msgDate > filterVM.EndDate.Value.Date)
                                continue;
                            string messageClass = msg.MessageClass ?? "";

                            // Mail filter
                            if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.MailChecked)
                                continue;

                            // Calendar filter
                            if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.CalendarChecked)
                                continue;

                            // Contact filter
                            if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.ContactChecked)
                                continue;

                            // Note filter
                            if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.NoteChecked)
                                continue;

                            // Task filter
                            if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.TaskChecked)
                                continue;

                            // Journal filter
                            if (messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase)
                                && !filterVM.JournalChecked)
                                continue;

                            // Add to destination folder
                            destinationParent.AddMessage(msg);
                            if (_isStopRequested)
                            {
                                _isProcessStopped = true;
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                        if (!_isStoppedByUser)
                        {
                            _isMergeFailed = true;
                            _isProcessStopped = true;
                        }
                        return;
                    }
                }
                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return;
                }
                // Copy all subfolders recursively
                var subFolders = sourceRoot.GetSubFolders();
                foreach (FolderInfo subFolder in subFolders)
                {
                    FolderInfo destSubFolder;

                    // Avoid duplicate folder names
                    try
                    {
                        destSubFolder = destinationParent.AddSubFolder(subFolder.DisplayName);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                        // When adding the name throws, the folder is created with an underscore
                        // and the first four hex digits of a new GUID appended.
                        destSubFolder = destinationParent.AddSubFolder(subFolder.DisplayName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4));
                    }

                    CopyPstUnderParent(subFolder, destSubFolder, sourcePst, filterVM);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
            
        }

        /// <summary>
        /// Copies every message and subfolder without any filter; per-message and per-folder errors
        /// are logged and skipped, and name clashes get the same random four-character suffix as
        /// above.
        /// </summary>
        private void CopyFolderRecursive(FolderInfo sourceFolder, FolderInfo destinationFolder, PersonalStorage sourcePst, FilterViewModel filterVM)
        {
            try
            {
                // Copy all messages in this folder
                var messages = sourceFolder.GetContents();
                foreach (MessageInfo msgInfo in messages)
                {
                    try
                    {
                        using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                        {
                            if (msg != null)
                            {
                                destinationFolder.AddMessage(msg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }

                // Copy all subfolders recursively
                var subFolders = sourceFolder.GetSubFolders();
                foreach (FolderInfo subFolder in subFolders)
                {
                    string subFolderName = subFolder.DisplayName;
                    FolderInfo newSubFolder;

                    // Avoid duplicate folder names
                    try
                    {
                        newSubFolder = destinationFolder.AddSubFolder(subFolderName);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);

                        newSubFolder = destinationFolder.AddSubFolder(subFolderName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4));
                    }

                    CopyFolderRecursive(subFolder, newSubFolder, sourcePst, filterVM);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Appends _1, _2 and so on until no direct child of rootFolder matches ignoring case.
        /// Example: with archive and archive_1 present, "archive" becomes archive_2.
        /// </summary>
        private string GetUniqueFolderName(FolderInfo rootFolder, string baseName)
        {
            string finalName = baseName;
            int counter = 1;

            while (FolderExists(rootFolder, finalName))
            {
                finalName = baseName + "_" + counter.ToString();
                counter++;
            }

            return finalName;
        }

        /// <summary>
        /// Only direct children are compared, by display name and ignoring case.
        /// </summary>
        private bool FolderExists(FolderInfo rootFolder, string folderName)
        {
            var subFolders = rootFolder.GetSubFolders();
            foreach (FolderInfo folder in subFolders)
            {
                if (folder.DisplayName.Equals(folderName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Exact, case-sensitive membership test against the filter's selected folder list.
        /// </summary>
        private bool ShouldCopyFolder(string folderName, FilterViewModel filterVM)
        {
            // Check if folder is in selected folders list
            return filterVM.SelectedFolders.Contains(folderName);
        }

        private double _progressValue = 0;
        /// <summary>
        /// Progress of this view model, separate from MergeViewModel's; the run sets it to 0 on
        /// failure and 100 on success.
        /// </summary>
        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        /// <summary>
        /// Mirrors the folder structure into targetFolder without copying messages, skipping
        /// folders by name and emptiness. An existing subfolder is reused when GetSubFolder finds
        /// it; when it throws or returns null, a new folder with the derived container class is
        /// added.
        /// </summary>
        private void CopyAllFoldersWithInfo(FolderInfo sourceFolder, FolderInfo targetFolder, PersonalStorage sourcePst, FilterViewModel filterVM, string pstPath)
        {
            try
            {
                if (sourceFolder == null)
                    throw new ArgumentNullException(nameof(sourceFolder));

                if (targetFolder == null)
                    throw new ArgumentNullException(nameof(targetFolder));

                ApplyFolderContainerClass(sourceFolder, targetFolder);

                string sourceFolderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";

                // Folder filters
                if (filterVM.ExcludeDeletedFolder)
                {
                    // Matching is on lower-cased substrings, so "Deleted Items", "Trash" and any
                    // name merely containing "deleted" are all skipped.
                    if (sourceFolderName.Contains("deleted") || sourceFolderName.Contains("trash"))
                        return;
                }

                if (filterVM.ExcludeJunkFolder)
                {
                    if (sourceFolderName.Contains("junk") || sourceFolderName.Contains("spam"))
                        return;
                }

                if (filterVM.ExcludeEmptyFolders
                    && sourceFolder.ContentCount == 0
                    && sourceFolder.GetSubFolders().Count == 0)
                {
                    return;
                }

                var subFolders = sourceFolder.GetSubFolders();

                foreach (FolderInfo subFolder in subFolders)
                {
                    string subFolderName = subFolder.DisplayName?.Trim().ToLower() ?? "";

                    if (filterVM.ExcludeDeletedFolder &&
                        (subFolderName.Contains("deleted") || subFolderName.Contains("trash")))
                        continue;

                    if (filterVM.ExcludeJunkFolder &&
                        (subFolderName.Contains("junk") || subFolderName.Contains("spam")))
                        continue;

                    if (filterVM.ExcludeEmptyFolders
                        && subFolder.ContentCount == 0
                        && subFolder.GetSubFolders().Count == 0)
                        continue;

                    FolderInfo newFolder = null;
                    string containerClass = GetFolderContainerClass(subFolder);

                    try
                    {
                        newFolder = targetFolder.GetSubFolder(subFolder.DisplayName);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                        newFolder = targetFolder.AddSubFolder(subFolder.DisplayName, containerClass);
                    }

                    if (newFolder == null)
                    {
                        newFolder = targetFolder.AddSubFolder(subFolder.DisplayName, containerClass);
                    }

                    CopyAllFoldersWithInfo(subFolder, newFolder, sourcePst, filterVM, pstPath);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Guesses a container class: name keywords come first (contact, calendar, task, note,
        /// journal in that order), then the folder's own class when it is neither blank nor
        /// IPF.Note, then the class of the first message, and finally IPF.Note. Example: "Contact
        /// notes" gives IPF.Contact because contact is tested before note; "Notebook" gives
        /// IPF.StickyNote.
        /// </summary>
        private string GetFolderContainerClass(FolderInfo folder)
        {
            try
            {
                string folderName = folder.DisplayName?.Trim().ToLower() ?? "";

                if (folderName.Contains("contact"))
                    return "IPF.Contact";

                if (folderName.Contains("calendar"))
                    return "IPF.Appointment";

                if (folderName.Contains("task"))
                    return "IPF.Task";

                if (folderName.Contains("note"))
                    return "IPF.StickyNote";

                if (folderName.Contains("journal"))
                    return "IPF.Journal";

                if (!string.IsNullOrWhiteSpace(folder.ContainerClass) &&
                    !folder.ContainerClass.Equals("IPF.Note", StringComparison.OrdinalIgnoreCase))
                    return folder.ContainerClass;

                // detect from the message class
                foreach (MessageInfo msgInfo in folder.GetContents())
                {
                    string msgClass = msgInfo.MessageClass ?? "";

                    if (msgClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase))
                        return "IPF.Contact";

                    if (msgClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase))
                        return "IPF.Appointment";

                    if (msgClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                        return "IPF.Task";

                    if (msgClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                        return "IPF.StickyNote";

                    if (msgClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase))
                        return "IPF.Journal";

                    break; // only the first item is checked
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

            return "IPF.Note";
        }
        /// <summary>
        /// Join's per-folder copy: the selection handling, trial cap, filters, duplicate check and
        /// delete-when-not-kept step work as in CopyAllFolders, but there is no allowed-class check
        /// and no preserved-path set, since every source has its own parent folder. A failing
        /// message also raises _isMergeFailed, which Join later reports as a failed run.
        /// </summary>
        private int CopyPstUnderParentWithInfo(FolderInfo sourceRoot, FolderInfo destinationParent, PersonalStorage sourcePst, FilterViewModel filterVM, Dictionary<FolderInfo, HashSet<string>> duplicateDict, string currentFolderPath, string pstPath, ref bool isFolderToBePreserved, Action<int> progressItemCopied = null)
        {
            int copiedCount = 0;
            try
            {
                var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                var toolVersion = licenceController.GetLicenceStatus(150000);
                if (sourceRoot == null)
                    throw new ArgumentNullException(nameof(sourceRoot));

                if (destinationParent == null)
                    throw new ArgumentNullException(nameof(destinationParent));

                // On the first call this gives the per-source parent folder the container class
                // derived from the source root.
                ApplyFolderContainerClass(sourceRoot, destinationParent);

                if (filterVM == null)
                    throw new ArgumentNullException(nameof(filterVM));

                if (ShouldSkipFolder(sourceRoot, filterVM))
                    return copiedCount;


                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return copiedCount;
                }
                bool isThisFolderToBeCopiedPreserved = false;
                if (m_dictForFolderSelection.ContainsKey(currentFolderPath))
                {
                    if (m_dictForFolderSelection[currentFolderPath])
                    {
                        isFolderToBePreserved = true;
                        isThisFolderToBeCopiedPreserved = true;
                    }
                    else
                    {
                        isFolderToBePreserved = false;
                    }
                }
                else
                {
                    isFolderToBePreserved = false;
                }
               
                if (isThisFolderToBeCopiedPreserved)
                {

                    // The trial cap counts every examined message, including those skipped by
                    // filters or duplicates.
                    int currentFolderItemCount = 0;
                    var messages = sourceRoot.GetContents();
                    foreach (MessageInfo msgInfo in messages)
                    {
                        try
                        {
                            currentFolderItemCount++;

                            if (toolVersion == ToolVersion.DEMO)
                            {
                                if (currentFolderItemCount > 20)
                                {
                                    break;
                                }
                            }

                            using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                            {
                                if (ShouldSkipMessage(msg, filterVM))
                                    continue;

                                if (isDuplicateMesssage(duplicateDict, msg, destinationParent))
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        MergeViewModel.IncrementDuplicateCount(pstPath);
                                    });
                                    continue;
                                }

                                destinationParent.AddMessage(msg);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MergeViewModel.IncrementItemCount(pstPath);
                                });
                                copiedCount++;

                                if (progressItemCopied != null)
                                {
                                    progressItemCopied.Invoke(1);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                            _isMergeFailed = true;
                        }
                    }
                }
                if (_isStopRequested)
                {
                    _isProcessStopped = true;
                    return copiedCount;
                }
                var subFolders = sourceRoot.GetSubFolders();
                foreach (FolderInfo subFolder in subFolders)
                {
                    // Each child has its own flag; a kept child also keeps this folder.
                    bool isSubFolderToBePreserved = true;
                    string currentSubFolderPath = currentFolderPath + subFolder.DisplayName;
                    if (ShouldSkipFolder(subFolder, filterVM))
                        continue;

                    string subFolderContainerClass = GetFolderContainerClass(subFolder);

                    FolderInfo destSubFolder;
                    try
                    {
                        // Subfolders are always added fresh rather than reused, since each source
                        // lives under its own parent; a clash falls back to a name with a random
                        // four-hex-digit suffix.
                        destSubFolder = destinationParent.AddSubFolder(subFolder.DisplayName, subFolderContainerClass);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                        destSubFolder = destinationParent.AddSubFolder(
                            subFolder.DisplayName + "_" + Guid.NewGuid().ToString("N").Substring(0, 4),
                            subFolderContainerClass);
                    }

                    // The class given at creation is then replaced by the one
                    // ApplyFolderContainerClass derives, whose name rules come in a different
                    // order.
                    ApplyFolderContainerClass(subFolder, destSubFolder);

                    copiedCount += CopyPstUnderParentWithInfo(
                        subFolder,
                        destSubFolder,
                        sourcePst,
                        filterVM,
                        duplicateDict,
                        currentSubFolderPath,
                        pstPath,
                        ref isSubFolderToBePreserved,
                        progressItemCopied
                    );
                    isFolderToBePreserved |= isSubFolderToBePreserved;

                    // There is no preserved-path check here; the folder is deleted whenever the
                    // flag came back false.
                    if (!isSubFolderToBePreserved)
                    {
                        try
                        {
                            destinationParent.DeleteChildItem(destSubFolder.EntryId);
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return copiedCount;
            }
            return copiedCount;
        }
        /// <summary>
        /// After confirmation returns to step 1, clears the dates on both view models, drops both
        /// page view models, empties the frame and clears the output password; the file list and
        /// folder selections are kept.
        /// </summary>
        private void GoHome()
        {
            try
            {
                var result = MessageBox.Show(

                    "Do you want to go back to Home?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.Yes)
                {
                    CurrentStep = 1;

                    StartDate = null;
                    EndDate = null;

                    if (CurrentFilterViewModel != null)
                    {
                        CurrentFilterViewModel.StartDate = null;
                        CurrentFilterViewModel.EndDate = null;
                        CurrentFilterViewModel.IsDateRangeEnabled = false;
                    }
                    CurrentViewViewModel = null;
                    CurrentFilterViewModel = null;

                    NavigationFrame?.Navigate(null); // clear frame
                    ClearPasswordData();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Converts the filter's size into bytes using 1024-based units; every invalid case returns
        /// 0, which the workers reject. Example: "1" GB gives 1,073,741,824 and "50" MB gives
        /// 52,428,800; an unknown unit gives 0.
        /// </summary>
        private long GetSplitSizeInBytes()
        {
            if (CurrentFilterViewModel == null || !CurrentFilterViewModel.MergePstFileSize)
                return 0;

            if (string.IsNullOrWhiteSpace(CurrentFilterViewModel.FileSizeValue))
                return 0;

            if (!double.TryParse(CurrentFilterViewModel.FileSizeValue, out double size) || size <= 0)
                return 0;

            string unit = CurrentFilterViewModel.SelectedFileSizeUnit;

            switch (unit)
            {
                case "MB":
                    return (long)(size * 1024 * 1024);

                case "GB":
                    return (long)(size * 1024 * 1024 * 1024);

                default:
                    return 0;
            }
        }

        /// <summary>
        /// Every part, including the first, gets a _PartN suffix before the extension. Example:
        /// C:\Out\Merged.pst with part 2 gives C:\Out\Merged_Part2.pst; a base without extension
        /// gets .pst.
        /// </summary>
        private string GetSplitOutputPath(string baseOutputPath, int partNumber)
        {
            string directory = Path.GetDirectoryName(baseOutputPath) ?? "";
            string fileName = Path.GetFileNameWithoutExtension(baseOutputPath);
            string extension = Path.GetExtension(baseOutputPath);

            if (string.IsNullOrWhiteSpace(extension))
                extension = ".pst";

            return Path.Combine(directory, $"{fileName}_Part{partNumber}{extension}");
        }

        /// <summary>
        /// Serialises the message to bytes; a save failure is logged and yields an empty array.
        /// </summary>
        private byte[] SafeGetMessageBytes(Aspose.Email.Mapi.MapiMessage msg)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    msg.Save(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return Array.Empty<byte>();
            }
        }

        /// <summary>
        /// Split merge: creates part 1, then for every top-level folder of every source resolves
        /// the output folder of the same name, records it in m_outputFolderSelectionKeyMap and
        /// calls CopyAllFoldersWithSplit, which may close the part and open the next one. After all
        /// sources the unselected folders are removed from the last open part, and finally that
        /// part is disposed. Exceptions are logged and raise the failure and stop flags.
        /// </summary>
        private void MergePstFilesWithSplit(List<string> selectedFiles, string finalOutputPath, FilterViewModel filterVM, long splitSizeBytes, Action<int> progressCallback)
        {
            if (filterVM == null)
                throw new ArgumentNullException(nameof(filterVM));

            if (splitSizeBytes <= 0)
                throw new Exception("Please enter valid split PST size.");

            var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            var toolVersion = licenceController.GetLicenceStatus(150000);

            if (toolVersion == ToolVersion.PRO)
            {
                var moduleStatus = licenceController.GetModuleStatus(
                    CToolDetails.ModuleId,
                    CToolDetails.ModuleName);

                if (moduleStatus == ModuleStatus.Expired)
                {
                    MessageBox.Show(
                        "Your Solrevo PST Merge license is no longer valid. Please renew your license to continue using the Software.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (moduleStatus == ModuleStatus.Suspended)
                {
                    MessageBox.Show(
                        "Renew now to restore full access and continue merging PST file(s) without interruption.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            if (toolVersion == ToolVersion.DEMO)
            {
                MessageBox.Show(
                    "You are using trial mode of the Software. It will merge only 20 items per folder of PST file(s).",
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // The empty map means protected sources are not counted in the progress total.
            var pstPasswords = new Dictionary<string, string>();

            int totalItems = GetTotalItemsForProgress(selectedFiles, filterVM, pstPasswords);
            int processedItems = 0;
            int partNumber = 1;

            string outputPath = GetSplitOutputPath(finalOutputPath, partNumber);
            // Part 1 is always created new rather than opened, unlike the single-output mode.
            var outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
            SetPstRootFolderName(outputPst, outputPath);

            // Each run starts with an empty folder-to-selection map.
            m_outputFolderSelectionKeyMap.Clear();

            long currentPartEstimatedSize = 0;
            var duplicateDict = new Dictionary<FolderInfo, HashSet<string>>();

            try
            {
                foreach (string pstPath in selectedFiles)
                {
                    if (_isStopRequested)
                    {
                        _isProcessStopped = true;
                        return;
                    }
                    MergeViewModel.UpdatePstStatus(pstPath, "In Progress");

                    using (var sourcePst = PersonalStorage.FromFile(pstPath))
                    {
                        foreach (FolderInfo sourceFolder in sourcePst.RootFolder.GetSubFolders())
                        {

                            bool isFolderToBePreserved = true;
                            // Same key form as in MergePstFiles: source path plus the folder name,
                            // so the selection page's keys match in both modes.
                            string CurrentFolderPathForDict = pstPath + sourceFolder.DisplayName;
                            var currentFolderPath = new List<string> { sourceFolder.DisplayName };

                            var currentTargetFolder = GetOrCreateFolderPath(outputPst.RootFolder, currentFolderPath);
                            TrackOutputFolder(currentTargetFolder, CurrentFolderPathForDict);
                            ApplyFolderContainerClass(sourceFolder, currentTargetFolder);

                            // The part number, the open output storage and the size are passed by
                            // ref because a rollover inside the call replaces them; after it
                            // returns, outputPst is the newest part.
                            CopyAllFoldersWithSplit(
                                sourceFolder,
                                sourcePst,
                                filterVM,
                                finalOutputPath,
                                splitSizeBytes,
                                ref currentPartEstimatedSize,
                                ref partNumber,
                                ref outputPst,
                                pstPath,
                                currentFolderPath,
                                currentTargetFolder,
                                CurrentFolderPathForDict,ref isFolderToBePreserved,duplicateDict,
                                (copied) =>
                                {
                                    processedItems += copied;

                                    int percent = (int)((processedItems * 100.0) / Math.Max(totalItems, 1));
                                    if (percent > 100)
                                        percent = 100;

                                    progressCallback?.Invoke(percent);
                                }
                            );
                        }


                    }
                    MergeViewModel.UpdatePstStatus(pstPath, "Completed");
                }
                // Earlier parts were cleaned when they were closed; this pass handles the part
                // still open.
                RemoveUnSelectedFoldersFromPst(outputPst);

                progressCallback?.Invoke(100);

                // Not reached when an exception ends the loop, so the previous value is kept in
                // that case.
                _lastCreatedSplitPartCount = partNumber;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                _isMergeFailed = true;
                _isProcessStopped = true;
            }
            finally
            {
                outputPst.Dispose();
            }
        }

        /// <summary>
        /// Walks the top-level output folders from the last index down, so deleting one does not
        /// shift the folders not yet visited. An untracked folder is kept and only its subtree is
        /// checked; a tracked folder has its subtree checked and is then deleted when its selection
        /// entry is explicitly false and no subfolder is left in it.
        /// </summary>
        private void RemoveUnSelectedFoldersFromPst(PersonalStorage DesPst)
        {
            try
            {
                FolderInfo rootfolder = DesPst.RootFolder;
                var Folders = rootfolder.GetSubFolders();


                for (int i = Folders.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        FolderInfo folder = Folders[i];
                        string folderKey = GetFolderEntryIdKey(folder);

                        // Important:
                        // Do NOT use folder.DisplayName here.
                        // Selection UI folder name and merged PST folder name can be different.
                        if (!m_outputFolderSelectionKeyMap.ContainsKey(folderKey))
                        {
                            // Untracked root folder: keep it, only check its subfolders.
                            RemoveUnSelectedSubFolders(folder);
                            continue;
                        }

                        string selectionKey = m_outputFolderSelectionKeyMap[folderKey];
                        RemoveUnSelectedSubFolders(folder);

                        // Folder is tracked but unselected => remove it, unless a selected subfolder
                        // is still in it
                        if (m_dictForFolderSelection.ContainsKey(selectionKey) &&
                            m_dictForFolderSelection[selectionKey] == false &&
                            folder.GetSubFolders().Count == 0)
                        {
                            rootfolder.DeleteChildItem(folder.EntryId);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Applies the same rule one level down and recursively: only tracked children whose
        /// selection entry is false, and that keep no subfolder, are deleted; all others are kept
        /// and searched further.
        /// </summary>
        private void RemoveUnSelectedSubFolders(FolderInfo parentFolder)
        {
            try
            {
                FolderInfoCollection Folders = parentFolder.GetSubFolders();

                for (int i = Folders.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        FolderInfo folder = Folders[i];
                        string folderKey = GetFolderEntryIdKey(folder);

                        if (!m_outputFolderSelectionKeyMap.ContainsKey(folderKey))
                        {
                            RemoveUnSelectedSubFolders(folder);
                            continue;
                        }

                        string selectionKey = m_outputFolderSelectionKeyMap[folderKey];
                        RemoveUnSelectedSubFolders(folder);

                        if (m_dictForFolderSelection.ContainsKey(selectionKey) &&
                            m_dictForFolderSelection[selectionKey] == false &&
                            folder.GetSubFolders().Count == 0)
                        {
                            parentFolder.DeleteChildItem(folder.EntryId);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// EntryId is a byte array and arrays compare by reference, so its Base64 text is used as a
        /// value-equal dictionary key.
        /// </summary>
        private string GetFolderEntryIdKey(FolderInfo folder)
        {
            return Convert.ToBase64String(folder.EntryId);
        }
        /// <summary>
        /// The first selection key recorded for an output folder wins. Example: sources A and B
        /// both have Inbox, merged into one output Inbox; it stays tied to A's key, so A's choice
        /// decides whether RemoveUnSelectedFoldersFromPst removes it.
        /// </summary>
        private void TrackOutputFolder(FolderInfo outputFolder, string selectionKey)
        {
            string folderKey = GetFolderEntryIdKey(outputFolder);

            if (!m_outputFolderSelectionKeyMap.ContainsKey(folderKey))
            {
                m_outputFolderSelectionKeyMap.Add(folderKey, selectionKey);
            }
        }
        /// <summary>
        /// Copies one source folder's messages into the current part and recurses into its
        /// subfolders. Before each message it compares the current part's size on disk plus an
        /// estimated message size with the limit and, when exceeded, closes the part and continues
        /// in a new one at the same folder path. The selection key decides, as in CopyAllFolders,
        /// whether items are copied and whether the caller deletes the destination folder.
        /// </summary>
        private void CopyAllFoldersWithSplit(FolderInfo sourceFolder, PersonalStorage sourcePst, FilterViewModel filterVM, string baseOutputPath, long splitSizeBytes, ref long currentPartEstimatedSize, ref int partNumber, ref PersonalStorage outputPst, string pstPath, List<string> currentFolderPath, FolderInfo targetFolder, string selectionKey, ref bool isFolderToBePreserved, Dictionary<FolderInfo, HashSet<string>> duplicateDict, Action<int> progressItemCopied = null)
        {
            var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            var toolVersion = licenceController.GetLicenceStatus(150000);
            if (sourceFolder == null)
                throw new ArgumentNullException(nameof(sourceFolder));

            if (sourcePst == null)
                throw new ArgumentNullException(nameof(sourcePst));

            if (outputPst == null)
                throw new ArgumentNullException(nameof(outputPst));

            if (targetFolder == null)
                throw new ArgumentNullException(nameof(targetFolder));

            string sourceFolderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";

            // Same name and emptiness rules as ShouldSkipFolder, written out here.
            if (filterVM.ExcludeDeletedFolder)
            {
                if (sourceFolderName.Contains("deleted") || sourceFolderName.Contains("trash"))
                    return;
            }

            if (filterVM.ExcludeJunkFolder)
            {
                if (sourceFolderName.Contains("junk") || sourceFolderName.Contains("spam"))
                    return;
            }

            if (filterVM.ExcludeEmptyFolders
                && sourceFolder.ContentCount == 0
                && sourceFolder.GetSubFolders().Count == 0)
            {
                return;
            }

            if (_isStopRequested)
            {
                _isProcessStopped = true;
                return;
            }

            bool isThisFolderToBeCopiedPreserved = false;
            if (m_dictForFolderSelection.ContainsKey(selectionKey))
            {
                if (m_dictForFolderSelection[selectionKey])
                {
                    isFolderToBePreserved = true;
                    isThisFolderToBeCopiedPreserved = true;
                }
                else
                {
                    isFolderToBePreserved = false;
                }
            }
            else
            {
                isFolderToBePreserved = false;
            }

            if (isThisFolderToBeCopiedPreserved)
            {
                int currentFolderItemCount = 0;
                var messages = sourceFolder.GetContents();

                foreach (MessageInfo msgInfo in messages)
                {
                    try
                    {
                        using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                        {
                            // The trial counter is raised after extraction and before every
                            // filter, so the cap counts examined messages.
                            currentFolderItemCount++;

                            if (toolVersion == ToolVersion.DEMO)
                            {
                                if (currentFolderItemCount > 20)
                                {
                                    break;
                                }
                            }

                            if (msg == null)
                                continue;

                            // Only DeliveryTime is used here, so an item without it has the
                            // minimum date and is dropped whenever a start date is set.
                            DateTime msgDate = msg.DeliveryTime.Date;

                            if (filterVM.StartDate.HasValue && msgDate < filterVM.StartDate.Value.Date)
                                continue;

                            if (filterVM.EndDate.HasValue && msgDate > filterVM.EndDate.Value.Date)
                                continue;

                            string messageClass = msg.MessageClass ?? string.Empty;

                            if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) && !filterVM.MailChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) && !filterVM.CalendarChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) && !filterVM.ContactChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase) && !filterVM.NoteChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) && !filterVM.TaskChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase) && !filterVM.JournalChecked)
                                continue;

                            // The size check uses the part's real size on disk. Example with a 50
                            // MB limit of 52,428,800 bytes: a message saving to 200,000 bytes is
                            // estimated at 789,824; a part at 51,000,000 bytes gives 51,789,824
                            // and stays, while a part at 51,700,000 gives 52,489,824 and rolls
                            // over.
                            string outputPath = GetSplitOutputPath(baseOutputPath, partNumber);
                            long actualCurrentPartSize = GetActualFileSize(outputPath);
                            long estimatedMessageSize = GetSafeMessageSize(msg);

                            // A message whose estimate alone reaches the limit is never copied;
                            // with a 50 MB limit this is any message whose saved size is at least
                            // 51,838,976 bytes, since the estimate adds 589,824 bytes.
                            if (estimatedMessageSize >= splitSizeBytes)
                            {
                                continue;
                            }

                            // Rollover requires a known, nonzero part size, since
                            // GetActualFileSize returns 0 for a missing or unreadable file.
                            if (actualCurrentPartSize > 0 && actualCurrentPartSize + estimatedMessageSize > splitSizeBytes)
                            {
                                // Unselected folders are removed while the old part is still open,
                                // because the tracked EntryIds belong to that part.
                                RemoveUnSelectedFoldersFromPst(outputPst);
                                outputPst.Dispose();

                                partNumber++;
                                string newOutputPath = GetSplitOutputPath(baseOutputPath, partNumber);

                                outputPst = PersonalStorage.Create(newOutputPath, FileFormatVersion.Unicode);
                                SetPstRootFolderName(outputPst, newOutputPath);

                                currentPartEstimatedSize = GetActualFileSize(newOutputPath);

                                // The target is rebuilt in the new part from the folder name path
                                // so the message goes into the same relative location.
                                targetFolder = GetOrCreateFolderPath(outputPst.RootFolder, currentFolderPath);
                            }

                            // The duplicate dictionary is keyed by FolderInfo, so after a rollover
                            // the new part's folder starts with its own key set.
                            if (isDuplicateMesssage(duplicateDict, msg, targetFolder))
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!_isStopRequested)
                                        MergeViewModel.IncrementDuplicateCount(pstPath);
                                });
                                continue;
                            }

                            targetFolder.AddMessage(msg);

                            currentPartEstimatedSize = GetActualFileSize(GetSplitOutputPath(baseOutputPath, partNumber));
                            MergeViewModel.IncrementItemCount(pstPath);
                            if (progressItemCopied != null)
                            {
                                progressItemCopied.Invoke(1);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing message is logged and the loop moves on.
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }

            if (_isStopRequested)
            {
                _isProcessStopped = true;
                return;
            }

            try
            {
                foreach (FolderInfo subFolder in sourceFolder.GetSubFolders())
                {
                    // Each child has its own flag, true until the recursion sets it from the
                    // child's selection entry and its kept children; a kept child also keeps this
                    // folder.
                    bool isSubFolderToBePreserved = true;

                    string currentSubPath = selectionKey + subFolder.DisplayName;
                    string subFolderName = subFolder.DisplayName?.Trim().ToLower() ?? "";

                    if (filterVM.ExcludeDeletedFolder)
                    {
                        if (subFolderName.Contains("deleted") || subFolderName.Contains("trash"))
                            continue;
                    }

                    if (filterVM.ExcludeJunkFolder)
                    {
                        if (subFolderName.Contains("junk") || subFolderName.Contains("spam"))
                            continue;
                    }

                    if (filterVM.ExcludeEmptyFolders
                        && subFolder.ContentCount == 0
                        && subFolder.GetSubFolders().Count == 0)
                    {
                        continue;
                    }

                    // A new list per child so siblings do not share and extend the same path; a
                    // null display name becomes UnnamedFolder, matching GetOrCreateSubFolderSafe.
                    var updatedCurrentFolderPath = new List<string>(currentFolderPath)
                    {
                        subFolder.DisplayName ?? "UnnamedFolder"
                    };

                    // Resolved from the current part's root, which may be newer than the part
                    // targetFolder belongs to.
                    var destSubFolder = GetOrCreateFolderPath(outputPst.RootFolder, updatedCurrentFolderPath);
                    TrackOutputFolder(destSubFolder, currentSubPath);
                    ApplyFolderContainerClass(subFolder, destSubFolder);

                    CopyAllFoldersWithSplit(
                        subFolder,
                        sourcePst,
                        filterVM,
                        baseOutputPath,
                        splitSizeBytes,
                        ref currentPartEstimatedSize,
                        ref partNumber,
                        ref outputPst,
                        pstPath,
                        updatedCurrentFolderPath,
                        destSubFolder,
                        currentSubPath,
                        ref isSubFolderToBePreserved,
                        duplicateDict,
                        progressItemCopied
                    );
                    isFolderToBePreserved |= isSubFolderToBePreserved;

                    // The child's output folder is deleted when the ref flag came back false. Both
                    // folders are looked up again in the current part, because a rollover may
                    // have closed the part that targetFolder and destSubFolder belong to.
                    if (!isSubFolderToBePreserved)
                    {
                        try
                        {
                            targetFolder = RefreshTargetFolder(outputPst, currentFolderPath);
                            targetFolder.DeleteChildItem(RefreshTargetFolder(outputPst, updatedCurrentFolderPath).EntryId);
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Reopens parts 1 to partCount and sets the password on each existing file, skipping
        /// missing ones; because the try surrounds the whole loop, an error on one part leaves
        /// later parts without a password.
        /// </summary>
        private void ApplyPasswordToSplitOutputPsts(string baseOutputPath, int partCount)
        {
            try
            {
                if (!SetPasswordToPst || string.IsNullOrWhiteSpace(PstPassword))
                    return;

                string pstPassword = PstPassword;

                for (int i = 1; i <= partCount; i++)
                {
                    string outputPath = GetSplitOutputPath(baseOutputPath, i);

                    if (File.Exists(outputPath))
                    {
                        using (var outputPst = PersonalStorage.FromFile(outputPath))
                        {
                            outputPst.Store.ChangePassword(pstPassword);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Finds a direct child by name ignoring case or adds one without a container class; a
        /// blank name is replaced with UnnamedFolder on both paths.
        /// </summary>
        private FolderInfo GetOrCreateSubFolderSafe(FolderInfo parentFolder, string folderName)
        {
            if (parentFolder == null)
                throw new ArgumentNullException(nameof(parentFolder));

            if (string.IsNullOrWhiteSpace(folderName))
                folderName = "UnnamedFolder";

            foreach (FolderInfo child in parentFolder.GetSubFolders())
            {
                if (string.Equals(child.DisplayName, folderName, StringComparison.OrdinalIgnoreCase))
                    return child;
            }

            return parentFolder.AddSubFolder(folderName);
        }

        /// <summary>
        /// Like the name overload, but the container class is derived from the source folder when
        /// creating, and ApplyFolderContainerClass is applied to both a matched and a new folder.
        /// </summary>
        private FolderInfo GetOrCreateSubFolderSafe(FolderInfo parentFolder, FolderInfo sourceFolder)
        {
            if (parentFolder == null)
                throw new ArgumentNullException(nameof(parentFolder));

            if (sourceFolder == null)
                throw new ArgumentNullException(nameof(sourceFolder));

            string folderName = sourceFolder.DisplayName;

            if (string.IsNullOrWhiteSpace(folderName))
                folderName = "UnnamedFolder";

            foreach (FolderInfo child in parentFolder.GetSubFolders())
            {
                if (string.Equals(child.DisplayName, folderName, StringComparison.OrdinalIgnoreCase))
                {
                    ApplyFolderContainerClass(sourceFolder, child);
                    return child;
                }
            }

            string containerClass = GetFolderContainerClass(sourceFolder);

            FolderInfo newFolder = parentFolder.AddSubFolder(folderName, containerClass);
            ApplyFolderContainerClass(sourceFolder, newFolder);

            return newFolder;
        }

        /// <summary>
        /// Walks or creates each name in order from rootFolder; on an exception it logs and returns
        /// the deepest folder reached. Example: for ["Inbox","Work"], if creating Work fails, the
        /// Inbox folder is returned, so callers may receive a parent instead of the requested
        /// folder.
        /// </summary>
        private FolderInfo GetOrCreateFolderPath(FolderInfo rootFolder, List<string> folderPathParts)
        {
            if (rootFolder == null)
                throw new ArgumentNullException(nameof(rootFolder));

            FolderInfo currentFolder = rootFolder;

            try
            {
                foreach (string folderName in folderPathParts)
                {
                    currentFolder = GetOrCreateSubFolderSafe(currentFolder, folderName);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

            return currentFolder;
        }
        /// <summary>
        /// Same walk using source folders so container classes are copied; it has no catch, so
        /// errors reach the caller.
        /// </summary>
        private FolderInfo GetOrCreateFolderPathWithClass(FolderInfo rootFolder, List<FolderInfo> sourceFolderPathParts)
        {
            if (rootFolder == null)
                throw new ArgumentNullException(nameof(rootFolder));

            if (sourceFolderPathParts == null)
                throw new ArgumentNullException(nameof(sourceFolderPathParts));

            FolderInfo currentFolder = rootFolder;

            foreach (FolderInfo sourceFolder in sourceFolderPathParts)
            {
                currentFolder = GetOrCreateSubFolderSafe(currentFolder, sourceFolder);
            }

            return currentFolder;
        }

        /// <summary>
        /// Sets both the store and the root folder display name to the file name without extension,
        /// e.g. Merged_Part2, or to "Personal Folders" when that is blank.
        /// </summary>
        private void SetPstRootFolderName(PersonalStorage pst, string outputPath)
        {
            if (pst == null)
                return;

            string rootName = Path.GetFileNameWithoutExtension(outputPath);

            if (string.IsNullOrWhiteSpace(rootName))
                rootName = "Personal Folders";

            pst.Store.ChangeDisplayName(rootName);
            pst.RootFolder.ChangeDisplayName(rootName);
        }

        /// <summary>
        /// Looks up, or creates, the folder at the given name path in the currently open part.
        /// </summary>
        private FolderInfo RefreshTargetFolder(PersonalStorage outputPst, List<string> folderPath)
        {
            return GetOrCreateFolderPath(outputPst.RootFolder, folderPath);
        }
        /// <summary>
        /// Copies the subfolders into a list and drops null entries; on an error the list holds
        /// whatever was collected so far, possibly nothing.
        /// </summary>
        private List<FolderInfo> GetSafeSubFolders(FolderInfo folder)
        {
            var result = new List<FolderInfo>();

            try
            {
                if (folder == null)
                    return result;

                var collection = folder.GetSubFolders();

                if (collection == null)
                    return result;

                foreach (FolderInfo child in collection)
                {
                    if (child != null)
                        result.Add(child);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Split join: every source gets a uniquely named top-level folder in the current part and
        /// is copied by CopyPstUnderParentWithSplit, which may roll over into new parts. Missing
        /// sources are skipped without a status update; as in split merge, the last part is
        /// cleaned, the part count stored and the open part disposed, and exceptions are logged
        /// and raise the failure and stop flags.
        /// </summary>
        private void JoinMultiplePstFilesWithSplit( List<string> pstPaths, string baseOutputPath, FilterViewModel filterVM, long splitSizeBytes,Action<int> progressCallback = null)
        {
            if (pstPaths == null || pstPaths.Count == 0)
                throw new Exception("No PST files selected.");

            if (filterVM == null)
                throw new ArgumentNullException(nameof(filterVM));
            var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            var toolVersion = licenceController.GetLicenceStatus(150000);

            if (toolVersion == ToolVersion.PRO)
            {
                var moduleStatus = licenceController.GetModuleStatus(
                    CToolDetails.ModuleId,
                    CToolDetails.ModuleName);

                if (moduleStatus == ModuleStatus.Expired)
                {
                    MessageBox.Show(
                        "Your Solrevo PST Merge license is no longer valid. Please renew your license to continue using the Software.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                if (moduleStatus == ModuleStatus.Suspended)
                {
                    MessageBox.Show(
                        "Renew now to restore full access and continue merging PST file(s) without interruption.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
            }

            if (toolVersion == ToolVersion.DEMO)
            {
                MessageBox.Show(
                    "You are using trial mode of the Software. It will join only 20 items per folder of PST file(s).",
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Unlike the split merge, the size is checked only after the licence messages have
            // been shown.
            if (splitSizeBytes <= 0)
                throw new Exception("Please enter valid split PST size.");

            var pstPasswords = new Dictionary<string, string>();

            int totalItems = GetTotalItemsForProgress(pstPaths, filterVM, pstPasswords);
            int processedItems = 0;
            int partNumber = 1;

            string outputPath = GetSplitOutputPath(baseOutputPath, partNumber);
            var outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
            SetPstRootFolderName(outputPst, outputPath);
            m_outputFolderSelectionKeyMap.Clear();

            long currentPartEstimatedSize = 0;
            var duplicateDict = new Dictionary<FolderInfo, HashSet<string>>();
            try
            {
                foreach (string pstPath in pstPaths)
                {
                    if (_isStopRequested)
                    {
                        _isProcessStopped = true;
                        return;
                    }
                    if (!File.Exists(pstPath))
                    {
                        continue;
                    }

                    MergeViewModel.UpdatePstStatus(pstPath, "In Progress");

                    using (var sourcePst = PersonalStorage.FromFile(pstPath))
                    {
                        string rootFolderName = Path.GetFileNameWithoutExtension(pstPath);
                        // Uniqueness is checked against the current part only; a source copied
                        // into a later part may reuse a name taken in an earlier part.
                        rootFolderName = GetUniqueFolderName(outputPst.RootFolder, rootFolderName);

                        FolderInfo parentFolder = outputPst.RootFolder.AddSubFolder(rootFolderName);

                        // The path starts with the unique top-level name so that a rollover
                        // recreates the same top folder in the new part.
                        var currentFolderPath = new List<string> { rootFolderName };

                        bool isFolderToBePreserved = true;
                        CopyPstUnderParentWithSplit(
                            sourcePst.RootFolder,
                            sourcePst,
                            filterVM,
                            baseOutputPath,
                            splitSizeBytes,
                            ref currentPartEstimatedSize,
                            ref partNumber,
                            ref outputPst,
                            pstPath,
                            currentFolderPath,
                            parentFolder,
                            // The source path is also the root selection key, as in
                            // JoinMultiplePstFiles.
                            pstPath,
                            ref isFolderToBePreserved
                            ,duplicateDict,
                            (copied) =>
                            {
                                processedItems += copied;

                                int percent = (int)((processedItems * 100.0) / Math.Max(totalItems, 1));
                                if (percent > 100)
                                    percent = 100;

                                progressCallback?.Invoke(percent);
                            }
                        );
                    }
                    MergeViewModel.UpdatePstStatus(pstPath, "Completed");
                }
                RemoveUnSelectedFoldersFromPst(outputPst);

                progressCallback?.Invoke(100);

                _lastCreatedSplitPartCount = partNumber;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                _isMergeFailed = true;
                _isProcessStopped = true;
            }
            finally
            {
                outputPst?.Dispose();
            }
        }
        /// <summary>
        /// Join split counterpart of CopyAllFoldersWithSplit; the incoming targetFolder is replaced
        /// at once by the folder resolved from currentFolderPath in the current part. The order
        /// differs: ShouldSkipMessage and the duplicate check run before the date and type checks
        /// repeated below, and on rollover the folder map is cleared and only the current folder is
        /// tracked again.
        /// </summary>
        private void CopyPstUnderParentWithSplit(FolderInfo sourceFolder, PersonalStorage sourcePst, FilterViewModel filterVM, string baseOutputPath, long splitSizeBytes, ref long currentPartEstimatedSize, ref int partNumber, ref PersonalStorage outputPst, string pstPath, List<string> currentFolderPath, FolderInfo targetFolder, string CurrentFolderPathForDict, ref bool isFolderToBePreserved,Dictionary<FolderInfo, HashSet<string>> duplicateDict , Action<int> progressItemCopied = null)
        {
            var licenceController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            var toolVersion = licenceController.GetLicenceStatus(150000);
            if (sourceFolder == null)
                throw new ArgumentNullException(nameof(sourceFolder));

            if (sourcePst == null)
                throw new ArgumentNullException(nameof(sourcePst));

            if (filterVM == null)
                throw new ArgumentNullException(nameof(filterVM));

            if (outputPst == null)
                throw new ArgumentNullException(nameof(outputPst));

            if (currentFolderPath == null || currentFolderPath.Count == 0)
                throw new ArgumentNullException(nameof(currentFolderPath));

            targetFolder = GetOrCreateFolderPath(outputPst.RootFolder, currentFolderPath);

            string sourceFolderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";

            if (filterVM.ExcludeDeletedFolder)
            {
                if (sourceFolderName.Contains("deleted") || sourceFolderName.Contains("trash"))
                    return;
            }

            if (filterVM.ExcludeJunkFolder)
            {
                if (sourceFolderName.Contains("junk") || sourceFolderName.Contains("spam"))
                    return;
            }

            // The source subfolders are listed before the messages are copied and reused for the
            // loop below.
            List<FolderInfo> currentSubFolders = GetSafeSubFolders(sourceFolder);

            if (filterVM.ExcludeEmptyFolders
                && sourceFolder.ContentCount == 0
                && sourceFolder.GetSubFolders().Count == 0)
            {
                return;
            }
            if (_isStopRequested)
            {
                _isProcessStopped = true;
                return;
            }
            bool isThisFolderToBeCopiedPreserved = false;
            if (m_dictForFolderSelection.ContainsKey(CurrentFolderPathForDict))
            {
                if (m_dictForFolderSelection[CurrentFolderPathForDict])
                {
                    isFolderToBePreserved = true;
                    isThisFolderToBeCopiedPreserved = true;
                }
                else
                {
                    isFolderToBePreserved = false;
                }
            }
            else
            {
                isFolderToBePreserved = false;
            }
           
            if (isThisFolderToBeCopiedPreserved) {
                int currentFolderCount = 0;
                var messages = sourceFolder.GetContents();

                foreach (MessageInfo msgInfo in messages)
                {
                    // Counted before extraction and filtering, so the trial cap covers examined
                    // messages.
                    currentFolderCount++;

                    if (toolVersion == ToolVersion.DEMO)
                    {
                        if (currentFolderCount > 20)
                        {
                            break;
                        }
                    }

                    try
                    {
                        using (MapiMessage msg = sourcePst.ExtractMessage(msgInfo))
                        {
                            if (ShouldSkipMessage(msg, filterVM))
                                continue;

                            if (isDuplicateMesssage(duplicateDict, msg, targetFolder))
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    MergeViewModel.IncrementDuplicateCount(pstPath);
                                });
                                continue;
                            }
                            if (msg == null)
                                continue;

                            DateTime msgDate = msg.DeliveryTime.Date;

                            if (filterVM.StartDate.HasValue && msgDate < filterVM.StartDate.Value.Date)
                                continue;

                            if (filterVM.EndDate.HasValue && msgDate > filterVM.EndDate.Value.Date)
                                continue;

                            string messageClass = msg.MessageClass ?? string.Empty;

                            if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) && !filterVM.MailChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) && !filterVM.CalendarChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) && !filterVM.ContactChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase) && !filterVM.NoteChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase) && !filterVM.TaskChecked)
                                continue;

                            if (messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase) && !filterVM.JournalChecked)
                                continue;

                            string outputPath = GetSplitOutputPath(baseOutputPath, partNumber);
                            long actualCurrentPartSize = GetActualFileSize(outputPath);
                            long estimatedMessageSize = GetSafeMessageSize(msg);

                            if (estimatedMessageSize >= splitSizeBytes)
                            {
                                continue;
                            }

                            // Same size rule as in CopyAllFoldersWithSplit: current part size on
                            // disk plus the estimate must stay within the limit.
                            if (actualCurrentPartSize > 0 && actualCurrentPartSize + estimatedMessageSize > splitSizeBytes)
                            {
                                RemoveUnSelectedFoldersFromPst(outputPst);
                                outputPst.Dispose();
                                outputPst = null;

                                partNumber++;
                                outputPath = GetSplitOutputPath(baseOutputPath, partNumber);

                                outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode);
                                SetPstRootFolderName(outputPst, outputPath);
                                // Clearing the map means ancestor folders recreated in the new
                                // part stay untracked, so RemoveUnSelectedFoldersFromPst keeps
                                // them and only checks what lies below.
                                m_outputFolderSelectionKeyMap.Clear();

                                currentPartEstimatedSize = GetActualFileSize(outputPath);

                                targetFolder = RefreshTargetFolder(outputPst, currentFolderPath);
                                // Only folders that have a selection entry are tracked again in
                                // the new part.
                                if (m_dictForFolderSelection.ContainsKey(CurrentFolderPathForDict))
                                {
                                    TrackOutputFolder(targetFolder, CurrentFolderPathForDict);
                                }
                            }

                            targetFolder.AddMessage(msg);

                            currentPartEstimatedSize = GetActualFileSize(GetSplitOutputPath(baseOutputPath, partNumber));
                            MergeViewModel.IncrementItemCount(pstPath);
                            if (progressItemCopied != null)
                            {
                                progressItemCopied.Invoke(1);
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }
            foreach (FolderInfo subFolder in currentSubFolders)
            {
                // Each child has its own flag; a kept child also keeps this folder.
                bool isSubFolderToBePreserved = true;

                string currentSubPath = CurrentFolderPathForDict + subFolder.DisplayName;
                string subFolderName = subFolder.DisplayName?.Trim().ToLower() ?? "";

                // ShouldSkipFolder already applies the deleted, junk and empty rules that the
                // checks below repeat.
                if (ShouldSkipFolder(subFolder, filterVM))
                    continue;

                if (filterVM.ExcludeDeletedFolder)
                {
                    if (subFolderName.Contains("deleted") || subFolderName.Contains("trash"))
                        continue;
                }

                if (filterVM.ExcludeJunkFolder)
                {
                    if (subFolderName.Contains("junk") || subFolderName.Contains("spam"))
                        continue;
                }

                if (filterVM.ExcludeEmptyFolders
                    && subFolder.ContentCount == 0
                    && subFolder.GetSubFolders().Count == 0)
                {
                    continue;
                }


                var updatedCurrentFolderPath = new List<string>(currentFolderPath)
                {
                    subFolder.DisplayName ?? "UnnamedFolder"
                };

                // Created in the part that is open now, which may differ from the part this method
                // started in.
                var destSubFolder = GetOrCreateFolderPath(outputPst.RootFolder, updatedCurrentFolderPath);
                TrackOutputFolder(destSubFolder, currentSubPath);
                ApplyFolderContainerClass(subFolder, destSubFolder);

                CopyPstUnderParentWithSplit(
                    subFolder,
                    sourcePst,
                    filterVM,
                    baseOutputPath,
                    splitSizeBytes,
                    ref currentPartEstimatedSize,
                    ref partNumber,
                    ref outputPst,
                    pstPath,
                    updatedCurrentFolderPath,
                    destSubFolder,
                    currentSubPath,
                     ref isSubFolderToBePreserved,
                    duplicateDict,
                    progressItemCopied
                );
                isFolderToBePreserved |= isSubFolderToBePreserved;

                // Both the parent and the child are looked up again in the current part, because a
                // rollover inside the recursive call may have closed the part that targetFolder
                // and destSubFolder belong to.
                if (!isSubFolderToBePreserved)
                {
                    try
                    {
                        targetFolder = RefreshTargetFolder(outputPst, currentFolderPath);
                        FolderInfo folder = GetOrCreateFolderPath(outputPst.RootFolder, updatedCurrentFolderPath);
                        targetFolder.DeleteChildItem(folder.EntryId);
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the header tick: true only when the list is non-empty and every item is
        /// ticked. The guard keeps it from running while the IsAllSelected setter is pushing a
        /// value to the items.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            try
            {
                if (_isUpdatingSelection) return;

                _isUpdatingSelection = true;

                IsAllSelected = Files.Count > 0 && Files.All(f => f.IsSelected);

                _isUpdatingSelection = false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Every item added through AddFiles or AddFolder gets this handler, so ticking or
        /// unticking it updates the header tick.
        /// </summary>
        private void SubscribeFileSelection(FileItem fileItem)
        {
            try
            {
                if (fileItem == null) return;

                fileItem.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(FileItem.IsSelected))
                    {
                        RefreshIsAllSelected();
                    }
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        private bool _isAllSelected;
        /// <summary>
        /// Only a real change is pushed to the items, and not when the change came from
        /// RefreshIsAllSelected. Example: with three items, two ticked, checking "all" ticks the
        /// third; each item's handler calls RefreshIsAllSelected, which returns at once because the
        /// guard is set.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    if (_isUpdatingSelection) return;

                    _isUpdatingSelection = true;

                    foreach (var item in Files)
                    {
                        item.IsSelected = value;
                    }

                    _isUpdatingSelection = false;
                }
            }
        }

        /// <summary>
        /// Skips by lower-cased name substrings ("deleted", "trash", "junk", "spam") when the
        /// matching option is on, and skips folders with no messages and no subfolders when empty
        /// folders are excluded. Example: "Junk Email" is skipped with ExcludeJunkFolder on.
        /// </summary>
        private bool ShouldSkipFolder(FolderInfo folder, FilterViewModel filterVM)
        {
            string folderName = folder.DisplayName?.Trim().ToLower() ?? "";

            if (filterVM.ExcludeDeletedFolder)
            {
                if (folderName.Contains("deleted") || folderName.Contains("trash"))
                    return true;
            }

            if (filterVM.ExcludeJunkFolder)
            {
                if (folderName.Contains("junk") || folderName.Contains("spam"))
                    return true;
            }

            if (filterVM.ExcludeEmptyFolders &&
                folder.ContentCount == 0 &&
                folder.GetSubFolders().Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null message is always skipped. The date comes from GetMessageDate, so an item with
        /// neither delivery nor submit time has the minimum date and is skipped whenever a start
        /// date is set, but kept when only an end date is set. Types match by class prefix, so
        /// "IPM.Note.SMIME" counts as mail, while classes outside these prefixes are never skipped
        /// by type.
        /// </summary>
        private bool ShouldSkipMessage(MapiMessage msg, FilterViewModel filterVM)
        {
            if (msg == null)
                return true;

            DateTime msgDate = GetMessageDate(msg).Date;

            if (filterVM.StartDate.HasValue && msgDate < filterVM.StartDate.Value.Date)
                return true;

            if (filterVM.EndDate.HasValue && msgDate > filterVM.EndDate.Value.Date)
                return true;

            string messageClass = msg.MessageClass ?? string.Empty;

            // Mail
            if (messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                && !filterVM.MailChecked)
                return true;

            // Calendar
            if (messageClass.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)
                && !filterVM.CalendarChecked)
                return true;

            // Keep autocomplete contacts only if Contact filter is checked
            if (messageClass.StartsWith("IPM.Contact.Autocomplete", StringComparison.OrdinalIgnoreCase))
            {
                if (!filterVM.ContactChecked)
                    return true;
            }

            // Contact
            if (messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)
                && !filterVM.ContactChecked)
                return true;

            // Sticky Note
            if (messageClass.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase)
                && !filterVM.NoteChecked)
                return true;

            // Task
            if (messageClass.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase)
                && !filterVM.TaskChecked)
                return true;

            // Journal
            if (messageClass.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase)
                && !filterVM.JournalChecked)
                return true;

            return false;
        }
        /// <summary>
        /// Returns the normalised sender address with an "smtp:" prefix removed, which after
        /// lower-casing also covers "SMTP:"; otherwise the sender name only when it contains "@",
        /// else an empty string.
        /// </summary>
        private string GetSafeSenderEmail(MapiMessage msg)
        {
            if (msg == null)
                return string.Empty;

            string email = NormalizeText(msg.SenderEmailAddress);

            if (!string.IsNullOrWhiteSpace(email))
            {
                if (email.StartsWith("smtp:"))
                    email = email.Substring(5);

                return email;
            }

            email = NormalizeText(msg.SenderName);

            if (email.Contains("@"))
                return email;

            return string.Empty;
        }

        /// <summary>
        /// Joins the normalised, non-blank recipient display names with "|"; errors yield an empty
        /// string.
        /// </summary>
        private string GetRecipientNames(MapiMessage msg)
        {
            try
            {
                return string.Join("|",
                    msg.Recipients
                       .Select(r => NormalizeText(r.DisplayName))
                       .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Builds "name:length" entries joined by "|"; a missing BinaryData leaves the length
        /// empty.
        /// </summary>
        private string GetAttachmentInfo(MapiMessage msg)
        {
            try
            {
                return string.Join("|",
                    msg.Attachments
                       .Select(a => NormalizeText(a.FileName) + ":" +
                                    (a.BinaryData?.Length.ToString()))
                       .Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Delivery time when set, otherwise client submit time, otherwise the minimum date.
        /// </summary>
        private DateTime GetMessageDate(MapiMessage msg)
        {
            if (msg == null)
                return DateTime.MinValue;

            if (msg.DeliveryTime != DateTime.MinValue)
                return msg.DeliveryTime;

            if (msg.ClientSubmitTime != DateTime.MinValue)
                return msg.ClientSubmitTime;

            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing file or any error; the split check treats 0 as an
        /// unknown size and then never rolls over.
        /// </summary>
        private long GetActualFileSize(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    return 0;

                return new FileInfo(filePath).Length;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Saves the message in memory to measure it; when saving fails it returns 0, which
        /// GetSafeMessageSize still raises to 524,288 bytes.
        /// </summary>
        private long GetMessageEstimatedSize(Aspose.Email.Mapi.MapiMessage msg)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    msg.Save(ms);

                    // Extra buffer for PST internal storage/index/overheads
                    return ms.Length + (64 * 1024); // +64 KB
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// Adds another 512 KB, so the estimate is the saved size plus 589,824 bytes in total.
        /// </summary>
        private long GetSafeMessageSize(MapiMessage msg)
        {
            long baseSize = GetMessageEstimatedSize(msg);

            long extraBuffer = 512 * 1024; // 512 KB safety

            return baseSize + extraBuffer;
        }
        /// <summary>
        /// Loads the Aspose.Email licence from an in-memory UTF-8 stream; a failure is only written
        /// to the log.
        /// </summary>
        private void setAsposeLic()
        {
            try
            {
                var asposeLic = new Aspose.Email.License();

                string xml = "ASPOSE_LICENSE_XML_PLACEHOLDER";
                var ms = new MemoryStream(Encoding.UTF8.GetBytes(xml));

asposeLic.SetLicense(ms);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Reopens the output file and sets the store display name to the file name without
        /// extension, falling back to "PST File" when that is blank.
        /// </summary>
        private void SetPstDisplayNameSameAsFileName(string pstFilePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pstFilePath))
                    return;

                if (!File.Exists(pstFilePath))
                    return;

                string displayName = Path.GetFileNameWithoutExtension(pstFilePath);

                if (string.IsNullOrWhiteSpace(displayName))
                    displayName = "PST File";

                using (var pst = PersonalStorage.FromFile(pstFilePath))
                {
                    pst.Store.ChangeDisplayName(displayName);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// An unprotected file passes without a password; a protected one needs a non-blank valid
        /// password, and a file that cannot be opened fails.
        /// </summary>
        private bool TryValidatePstPassword(string pstPath, string password)
        {
            try
            {
                using (var pst = PersonalStorage.FromFile(pstPath))
                {
                    if (!pst.Store.IsPasswordProtected)
                        return true;

                    if (string.IsNullOrWhiteSpace(password))
                        return false;

                    return pst.Store.IsPasswordValid(password);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Checks the filter view model before a run: with a date range enabled both dates are
        /// required and the end may not be before the start; with duplicate criteria enabled at
        /// least one box must be ticked; with splitting on, the size must be a positive whole
        /// number of at least 1 GB or 50 MB. Example: "0.5" GB fails the whole-number parse and
        /// "49" MB fails the minimum. Each failure shows a message and returns false.
        /// </summary>
        private bool ValidateFilterBeforeProcess(FilterViewModel filterVM)
        {
            if (filterVM.IsDateRangeEnabled)
            {
                if (!filterVM.StartDate.HasValue || !filterVM.EndDate.HasValue)
                {
                    // When both dates are missing one combined message is shown; when only one is
                    // missing the specific checks below report it.
                    if (!filterVM.StartDate.HasValue && !filterVM.EndDate.HasValue)
                    {
                        MessageBox.Show("Please select Start Date and End Date.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);

                        return false;
                    }
                }

                if (!filterVM.StartDate.HasValue)
                {
                    MessageBox.Show("Please select Start Date.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                if (!filterVM.EndDate.HasValue)
                {
                    MessageBox.Show("Please select End Date.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                if (filterVM.EndDate.Value.Date < filterVM.StartDate.Value.Date)
                {

                    MessageBox.Show("End Date cannot be earlier than Start Date.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }
            }



            if (filterVM == null)
            {
                MessageBox.Show("Filter settings could not be loaded.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // This flag decides only whether a criterion must be ticked; isDuplicateMesssage reads
            // the criteria boxes without consulting it.
            if (filterVM.IsDuplicateCriteriaEnabled)
            {
                bool isAnyDuplicateCriteriaChecked =
                    filterVM.SubjectChecked ||
                    filterVM.SenderEmailChecked ||
                    filterVM.SenderNameChecked ||
                    filterVM.RecipientNameChecked ||
                    filterVM.MailBodyChecked ||
                    filterVM.AttachmentFilesChecked ||
                    filterVM.DateTimeChecked;

                if (!isAnyDuplicateCriteriaChecked)
                {
                    MessageBox.Show("Please select at least one duplicate criteria.", CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);

                    return false;
                }

            }
            if (filterVM.MergePstFileSize)
            {
                if (string.IsNullOrWhiteSpace(filterVM.FileSizeValue))
                {
                    MessageBox.Show(
                        "Please enter PST split size.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }



                if (!long.TryParse(
                        filterVM.FileSizeValue.Trim(),
                        out long ParseFilesize)
                    || ParseFilesize <= 0)
                {
                    MessageBox.Show(
                        "Please enter valid PST split size.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }
            }

            if (filterVM.MergePstFileSize)
            {
                if (string.IsNullOrWhiteSpace(filterVM.FileSizeValue))
                {
                    MessageBox.Show(
                        "Please enter PST split size.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }

                if (!int.TryParse(filterVM.FileSizeValue, out int parsedSize))
                {
                    MessageBox.Show(
                        "Please enter valid PST split size.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }

                if (string.IsNullOrWhiteSpace(filterVM.SelectedFileSizeUnit))
                {
                    MessageBox.Show(
                        "Please select PST split size unit.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }

                // Minimum split sizes: 1 GB, or 50 MB.
                if (filterVM.SelectedFileSizeUnit == "GB" && parsedSize < 1)
                {
                    MessageBox.Show(
                        "Please select 1 GB or above.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }

                if (filterVM.SelectedFileSizeUnit == "MB" && parsedSize < 50)
                {
                    MessageBox.Show(
                        "Please select 50 MB or above.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Derives the class from lower-cased name keywords, in the order calendar or appointment,
        /// contact, task or to-do, note, journal; otherwise the source's own class is kept, and
        /// IPF.Note is used when that is blank. Example: "To-Do List" becomes IPF.Task and "Inbox"
        /// keeps the source class. Errors are only logged.
        /// </summary>
        private void ApplyFolderContainerClass(FolderInfo sourceFolder, FolderInfo targetFolder)
        {
            try
            {
                string folderName = sourceFolder.DisplayName?.Trim().ToLower() ?? "";

                string containerClass = sourceFolder.ContainerClass;

                if (folderName.Contains("calendar") || folderName.Contains("appointment"))
                    containerClass = "IPF.Appointment";
                else if (folderName.Contains("contact"))
                    containerClass = "IPF.Contact";
                else if (folderName.Contains("task") || folderName.Contains("to-do"))
                    containerClass = "IPF.Task";
                else if (folderName.Contains("note"))
                    containerClass = "IPF.StickyNote";
                else if (folderName.Contains("journal"))
                    containerClass = "IPF.Journal";
                else if (string.IsNullOrWhiteSpace(containerClass))
                    containerClass = "IPF.Note";

                targetFolder.ChangeContainerClass(containerClass);
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        private bool _mergePstFileSize;
        /// <summary>
        /// When splitting is turned on, a blank unit becomes GB and the size is reset to the
        /// minimum for its unit, 1 for GB or 50 for MB.
        /// </summary>
        public bool MergePstFileSize
        {
            get => _mergePstFileSize;
            set
            {
                if (SetProperty(ref _mergePstFileSize, value))
                {
                    if (value)
                    {
                        if (string.IsNullOrWhiteSpace(SelectedFileSizeUnit))
                            SelectedFileSizeUnit = "GB";

                        if (SelectedFileSizeUnit == "GB")
                            FileSizeValue = "1";
                        else if (SelectedFileSizeUnit == "MB")
                            FileSizeValue = "50";
                    }
                }
            }
        }

        private string _fileSizeValue = "1";
        /// <summary>
        /// Accepts only a blank value or text that parses as an int; anything else, such as "1.5",
        /// is ignored and the old value stays.
        /// </summary>
        public string FileSizeValue
        {
            get => _fileSizeValue;
            set
            {
                if (_fileSizeValue != value)
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        _fileSizeValue = value;
                        OnPropertyChanged(nameof(FileSizeValue));
                        return;
                    }

                    if (int.TryParse(value, out _))
                    {
                        _fileSizeValue = value;
                        OnPropertyChanged(nameof(FileSizeValue));
                    }
                }
            }
        }

        private string _selectedFileSizeUnit = "GB";
        /// <summary>
        /// Changing the unit resets the size to that unit's minimum: 1 for GB, 50 for MB.
        /// </summary>
        public string SelectedFileSizeUnit
        {
            get => _selectedFileSizeUnit;
            set
            {
                if (SetProperty(ref _selectedFileSizeUnit, value))
                {
                    if (value == "GB")
                    {
                        FileSizeValue = "1";
                    }
                    else if (value == "MB")
                    {
                        FileSizeValue = "50";
                    }
                }
            }
        }

        /// <summary>
        /// Detects duplicates only in target folders of class IPF.Note. For each ticked criterion
        /// it builds a prefixed key from CurrentFilterViewModel and the message; if all its keys
        /// together were already seen in this target folder the message is a duplicate, otherwise
        /// they are recorded. Example: with subject and sender address ticked, a second message
        /// titled "Hi" from a different sender is not a duplicate, since only the subject matches.
        /// With no usable keys, or on an error, the message is never a duplicate.
        /// </summary>
        private bool isDuplicateMesssage(
    Dictionary<FolderInfo, HashSet<string>> duplicateDict,
    MapiMessage msg,
    FolderInfo targetFolder)
        {
            try
            {
                if (msg == null || targetFolder == null)
                    return false;
                if (!string.Equals(targetFolder.ContainerClass, "IPF.Note", StringComparison.OrdinalIgnoreCase))
                    return false;
                if (!duplicateDict.ContainsKey(targetFolder))
                {
                    duplicateDict[targetFolder] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                var hashSet = duplicateDict[targetFolder];

                List<string> newItems = new List<string>();

                if (CurrentFilterViewModel?.SubjectChecked == true)
                {
                    string subject = NormalizeText(msg.Subject);
                    if (!string.IsNullOrWhiteSpace(subject))
                        newItems.Add("SUBJECT:" + subject);
                }

                if (CurrentFilterViewModel?.SenderEmailChecked == true)
                {
                    string senderEmail = NormalizeText(msg.SenderEmailAddress);
                    if (!string.IsNullOrWhiteSpace(senderEmail))
                        newItems.Add("SENDER_EMAIL:" + senderEmail);
                }

                if (CurrentFilterViewModel?.SenderNameChecked == true)
                {
                    string senderName = NormalizeText(msg.SenderName);
                    if (!string.IsNullOrWhiteSpace(senderName))
                        newItems.Add("SENDER_NAME:" + senderName);
                }

                if (CurrentFilterViewModel?.MailBodyChecked == true)
                {
                    string mailBody = GetMailBodyKey(msg);
                    if (!string.IsNullOrWhiteSpace(mailBody))
                        newItems.Add("BODY:" + mailBody);
                }

                if (CurrentFilterViewModel?.RecipientNameChecked == true)
                {
                    string recipientNames = GetRecipientsKey(msg);
                    if (!string.IsNullOrWhiteSpace(recipientNames))
                        newItems.Add("RECIPIENTS:" + recipientNames);
                }

                if (CurrentFilterViewModel?.AttachmentFilesChecked == true)
                {
                    string attachmentInfo = GetAttachmentsKey(msg);
                    if (!string.IsNullOrWhiteSpace(attachmentInfo))
                        newItems.Add("ATTACHMENTS:" + attachmentInfo);
                }

                if (CurrentFilterViewModel?.DateTimeChecked == true)
                {
                    string dateTime = GetDateTimeKey(msg);
                    if (!string.IsNullOrWhiteSpace(dateTime))
                        newItems.Add("DATETIME:" + dateTime);
                }

                if (newItems.Count == 0)
                    return false;

                // The keys are joined into one, so only a message that matches on every ticked
                // criterion is a duplicate; the normalised keys hold no line break.
                return !hashSet.Add(string.Join("\n", newItems));
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Trims, lower-cases, turns CR, LF and tab into spaces and collapses runs of spaces.
        /// Example: "  Hello\r\nWorld " becomes "hello world".
        /// </summary>
        private string NormalizeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            value = value.Trim().ToLowerInvariant();

            value = value.Replace("\r", " ")
                         .Replace("\n", " ")
                         .Replace("\t", " ");

            while (value.Contains("  "))
            {
                value = value.Replace("  ", " ");
            }

            return value;
        }

        /// <summary>
        /// Uses each recipient's address, or its display name when the address is blank, normalised
        /// and sorted, so the same recipients in a different order give the same key.
        /// </summary>
        private string GetRecipientsKey(MapiMessage msg)
        {
            if (msg.Recipients == null || msg.Recipients.Count == 0)
                return "";

            var list = new List<string>();

            foreach (MapiRecipient recipient in msg.Recipients)
            {
                string email = "";

                if (!string.IsNullOrWhiteSpace(recipient.EmailAddress))
                    email = recipient.EmailAddress;
                else if (!string.IsNullOrWhiteSpace(recipient.DisplayName))
                    email = recipient.DisplayName;

                email = NormalizeText(email);

                if (!string.IsNullOrWhiteSpace(email))
                    list.Add(email);
            }

            return string.Join(";", list.OrderBy(x => x));
        }
        /// <summary>
        /// Uses the long file name, or the short one, normalised and sorted; attachment sizes and
        /// content are not part of the key.
        /// </summary>
        private string GetAttachmentsKey(MapiMessage msg)
        {
            if (msg.Attachments == null || msg.Attachments.Count == 0)
                return "";

            var list = new List<string>();

            foreach (MapiAttachment attachment in msg.Attachments)
            {
                string fileName = "";

                if (!string.IsNullOrWhiteSpace(attachment.LongFileName))
                    fileName = attachment.LongFileName;
                else if (!string.IsNullOrWhiteSpace(attachment.FileName))
                    fileName = attachment.FileName;

                fileName = NormalizeText(fileName);

                if (!string.IsNullOrWhiteSpace(fileName))
                    list.Add(fileName);
            }

            return string.Join(";", list.OrderBy(x => x));
        }
        /// <summary>
        /// Minute precision: deliveries at 10:15:05 and 10:15:59 give the same key; an item with
        /// neither delivery nor submit time gives no key.
        /// </summary>
        private string GetDateTimeKey(MapiMessage msg)
        {
            DateTime msgDate = DateTime.MinValue;

            if (msg.DeliveryTime != DateTime.MinValue)
                msgDate = msg.DeliveryTime;
            else if (msg.ClientSubmitTime != DateTime.MinValue)
                msgDate = msg.ClientSubmitTime;

            if (msgDate == DateTime.MinValue)
                return "";

            return msgDate.ToString("yyyy-MM-dd HH:mm");
        }

        /// <summary>
        /// Takes the plain body, or the HTML body with tags removed, normalises it and returns its
        /// string hash code; that hash is only stable within one process, which is enough because
        /// the duplicate sets live for a single run.
        /// </summary>
        private string GetMailBodyKey(MapiMessage msg)
        {
            if (msg == null)
                return "";

            string body = "";

            if (!string.IsNullOrWhiteSpace(msg.Body))
            {
                body = msg.Body;
            }
            else if (!string.IsNullOrWhiteSpace(msg.BodyHtml))
            {
                body = StripHtml(msg.BodyHtml);
            }

            body = NormalizeText(body);

            if (string.IsNullOrWhiteSpace(body))
                return "";

            return body.GetHashCode().ToString();
        }

        /// <summary>
        /// Replaces each tag with a space using a non-greedy pattern; entities are not decoded, and
        /// a tag that spans a line break is not matched because "." excludes newlines by default.
        /// </summary>
        private string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return "";

            return Regex.Replace(html, "<.*?>", " ");
        }

        /// <summary>
        /// Opens the file for exclusive read-write access; any failure, including a missing file or
        /// denied access, counts as locked.
        /// </summary>
        private bool IsPstFileLocked(string filePath)
        {
            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Three checks in order: every source must open exclusively, no two sources may share the
        /// same name and byte length, and no source may have the output file's name and length.
        /// Example: two copies of mail.pst of 2,000,000 bytes in different folders both give the
        /// key "mail.pst_2000000" and stop the run. Only the lock failure also resets the status
        /// rows and progress.
        /// </summary>
        private bool ValidatePstFilesBeforeProcess(List<string> selectedFiles, string finalOutputPath, string processName)
        {
            foreach (string pstPath in selectedFiles)
            {
                if (IsPstFileLocked(pstPath))
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        "The PST file is currently open or in use by another application:\n\n" + Path.GetFileName(pstPath) + "\n\nPlease close Outlook or any other application using this PST file, then try again.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    MergeViewModel.ResetMergeInfoItems(selectedFiles);
                    foreach (var pst in selectedFiles)
                    {
                        MergeViewModel.UpdatePstStatus(pst, "Failed");
                    }
                    MergeViewModel.IsCompleted = false;
                    ProgressValue = 0;
                    MergeViewModel.ProgressValue = 0;
                    MergeViewModel.ProgressPercentage = 0;
                    return false;
                }
            }

            var duplicateFiles = selectedFiles
                .GroupBy(x =>
                {
                    // A source that no longer exists would make Length throw, but it has already
                    // been reported as locked by the first loop.
                    var info = new FileInfo(x);
                    return $"{info.Name}_{info.Length}";
                }, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g)
                .ToList();

            if (duplicateFiles.Any())
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "Duplicate PST file detected. Same PST data cannot be used multiple times in " + processName + " process.",
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return false;
            }

            foreach (string pstPath in selectedFiles)
            {
                var sourceInfo = new FileInfo(pstPath);
                var outputInfo = new FileInfo(finalOutputPath);

                if (outputInfo.Exists && sourceInfo.Exists &&
                    sourceInfo.Length == outputInfo.Length &&
                    sourceInfo.Name.Equals(outputInfo.Name, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        Application.Current.MainWindow,
                        "Source PST and destination PST cannot be the same or duplicate file during " + processName + " process.",
                        CToolDetails.ToolTile,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A blank class is allowed only when the set holds the empty string; otherwise the class
        /// must equal an allowed entry or extend it after a dot, ignoring case. Example: with
        /// IPF.Note allowed, "IPF.Note.Custom" passes but "IPF.Notes" does not.
        /// </summary>
        private bool IsAllowedFolderContainerClass(string containerClass)
        {
            if (string.IsNullOrWhiteSpace(containerClass))
                return m_SetForAllwedFolderForProcess.Contains("");

            return m_SetForAllwedFolderForProcess.Any(allowedClass =>
                !string.IsNullOrWhiteSpace(allowedClass) &&
                (containerClass.Equals(allowedClass, StringComparison.OrdinalIgnoreCase) ||
                 containerClass.StartsWith(allowedClass + ".", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Opens each source to sum the item counts of folders whose type is enabled, skipping
        /// protected files without a valid password; open errors are swallowed so one unreadable
        /// file only lowers the total.
        /// </summary>
        private int GetTotalItemsForProgress(List<string> selectedFiles, FilterViewModel filterVM, Dictionary<string, string> pstPasswords)
        {
            int totalItems = 0;

            foreach (string pstPath in selectedFiles)
            {
                try
                {
                    using (var pst = PersonalStorage.FromFile(pstPath))
                    {
                        if (pst.Store.IsPasswordProtected)
                        {
                            if (!pstPasswords.TryGetValue(pstPath, out string pstPassword) ||
                                !pst.Store.IsPasswordValid(pstPassword))
                                continue;
                        }

                        totalItems += CountFolderItems(pst.RootFolder, filterVM);
                    }
                }
                catch (Exception)
                {
                }
            }

            return totalItems;
        }

        /// <summary>
        /// Counts ContentCount only for exact class matches, so a subclass such as
        /// "IPF.Note.Custom" adds nothing, while subfolders are always visited; errors end the
        /// count for this subtree.
        /// </summary>
        private int CountFolderItems(FolderInfo folder, FilterViewModel filterVM)
        {
            int count = 0;

            try
            {
                bool isAllowed = false;
                string containerClass = folder.ContainerClass ?? "";

                if (filterVM.MailChecked && containerClass == "IPF.Note")
                    isAllowed = true;

                if (filterVM.CalendarChecked && containerClass == "IPF.Appointment")
                    isAllowed = true;

                if (filterVM.ContactChecked && containerClass == "IPF.Contact")
                    isAllowed = true;

                if (filterVM.TaskChecked && containerClass == "IPF.Task")
                    isAllowed = true;

                if (filterVM.NoteChecked && containerClass == "IPF.StickyNote")
                    isAllowed = true;

                if (filterVM.JournalChecked && containerClass == "IPF.Journal")
                    isAllowed = true;

                if (isAllowed)
                    count += folder.ContentCount;

                foreach (FolderInfo subFolder in folder.GetSubFolders())
                {
                    count += CountFolderItems(subFolder, filterVM);
                }
            }
            catch (Exception)
            {
            }

            return count;
        }

        private string _versionStatusText;
        /// <summary>
        /// The setter always raises the change, even when the value is the same.
        /// </summary>
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        private System.Windows.Media.Brush _versionStatusBrush;
        public System.Windows.Media.Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        /// <summary>
        /// PRO shows the professional text in green, EXPIRED the expiry text in red, and every
        /// other status falls through to the demo text in blue.
        /// </summary>
        public void SetVersionStatus(ToolVersion toolVersion)
        {
            if (toolVersion == ToolVersion.PRO)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = new SolidColorBrush(Colors.Green);
                return;
            }

            if (toolVersion == ToolVersion.EXPIRED)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = new SolidColorBrush(Colors.Red);
                return;
            }

            VersionStatusText = "You are using Demo Version.";
            VersionStatusBrush = new SolidColorBrush(Colors.Blue);
        }
    }
}
