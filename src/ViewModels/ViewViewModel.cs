/*
 * Builds the destination view: a selectable tree of the chosen source mailbox files and their
 * folders with item counts, a choice between a new and an existing destination, and an optional
 * password. The constructor loads the tree and fills the folder-selection dictionary the caller
 * passed in. It then picks a default option, and that option's setter writes a default
 * destination. Destination and password choices are copied onto this view model and onto the
 * MainViewModel passed in. Files are opened with Aspose.Email's PersonalStorage, and read failures
 * are logged and skipped.
 */
using Microsoft.Win32;
using PstMergeApp.Logger;
using PstMergeApp.Models;
using PstMergeApp.ToolDetails;
using PstMergeApp.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using System.Collections;
using Aspose.Email.Storage.Pst;
using System.Windows;
using System.Windows.Forms;

using MessageBox = System.Windows.MessageBox;

namespace PstMergeApp.ViewModels
{
    public class ViewViewModel : ViewModelBase
    {
        public ObservableCollection<SourceNode> Nodes { get; set; } = new();
        public ICommand ChangePathCommand { get; set; }

        public ObservableCollection<FileItem> Files { get; set; }
        public ObservableCollection<FileItem> SelectedFiles { get; set; }

        private string _destinationPath = string.Empty;
        private MainViewModel _mainViewModel;
        private bool _setPasswordToPst;
        private string _pstPassword = string.Empty;
        public ObservableCollection<SourceNode> SourceNodes { get; set; } = new ObservableCollection<SourceNode>();

        public ICommand OpenPasswordWindowCommand { get; set; }
        private bool _isNewOptionEnabled = true;
        private readonly Dictionary<string, bool> _dictForFolderSelection;
        private bool _setThePassword;

        /// <summary>
        /// Folders with these names are left out of the tree and out of the totals. Names are
        /// trimmed and matched with case ignored.
        /// </summary>
        private readonly HashSet<string> UnwantedFolders = new(StringComparer.OrdinalIgnoreCase)
{
    "NON_IPM_SUBTREE",
    "Finder",
    "RSS Feeds",
    "Sync Issues"
};

        /// <summary>
        /// Order matters here: _mainViewModel and the dictionary must be set before the tree load
        /// and the SelectedOption assignment, because both write through them.
        /// </summary>
        public ViewViewModel(ObservableCollection<FileItem> selectedFiles, Dictionary<string, bool> dictForFolderSelection, MainViewModel mainViewModel)
        {
            _mainViewModel = mainViewModel;
            Nodes = new ObservableCollection<SourceNode>();
            SelectedFiles = selectedFiles ?? new ObservableCollection<FileItem>();
            Files = SelectedFiles;

            ChangePathCommand = new RelayCommand(_ => ChangePath());
            OpenPasswordWindowCommand = new RelayCommand(_ => OpenPasswordWindow());

            _dictForFolderSelection = dictForFolderSelection;
            LoadSelectedFilesInTreeView();

            // A single selected source defaults to merging into an existing file, which clears the
            // destination. No source or several sources default to a new file in a folder, which
            // starts at the desktop. The setter acts only when the value differs from the current
            // one.
            int selectedCount = SelectedFiles.Count(f => f.IsSelected);

            if (selectedCount == 1)
            {
                SelectedOption = PstOption.Existing;
                IsNewOptionEnabled = true;
            }
            else if (selectedCount > 1)
            {
                SelectedOption = PstOption.New;
            }
            else
            {
                SelectedOption = PstOption.New;
            }
            // Raises a change for IsFilesEmpty on every addition or removal, so bindings evaluate
            // it again.
            Files.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsFilesEmpty));
            };
        }
        public bool IsFilesEmpty => Files == null || Files.Count == 0;

        public bool SetThePassword
        {
            get => _setThePassword;
            set => SetProperty(ref _setThePassword, value);
        }

        /// <summary>
        /// This is an async void command handler, so every failure is caught here and shown in a
        /// message box. The New option asks for a folder and the Existing option asks for a .pst
        /// file. The destination is written to both view models only after every check passes, and
        /// a cancelled dialog changes nothing.
        /// </summary>
        private async void ChangePath()
        {
            try
            {
                if (SelectedOption == PstOption.New)
                {
                    using var dialog = new FolderBrowserDialog();
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        string selectedPath = dialog.SelectedPath;
                        // The folder must exist and must not be inside the Windows directory.
                        if (IsInvalidDestinationPath(selectedPath, true))
                        {
                            MessageBox.Show("Invalid destination path. Please select a valid folder."
                                , CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        DestinationPath = selectedPath;
                        _mainViewModel.DestinationPath = selectedPath;
                    }
                }
                else if (SelectedOption == PstOption.Existing)
                {
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        Filter = "PST Files (*.pst)|*.pst"
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        try
                        {
                            // The path is made absolute so that the next check can compare it with
                            // the selected sources.
                            string selectedFile = Path.GetFullPath(dialog.FileName);

                            if (IsInvalidDestinationPath(selectedFile, false))
                            {
                                MessageBox.Show(
                                "Invalid PST file path. Please select a valid PST file.",
                                CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                                return;
                            }

                            // Full paths are compared with case ignored, so a selected source
                            // cannot be chosen as the destination. A source path that cannot be
                            // made absolute is logged and compared as an empty string, which never
                            // matches.
                            bool alreadyExists = SelectedFiles
                                .Where(f => f.IsSelected)
                                .Select(f =>
                                {
                                    try
                                    {
                                        return Path.GetFullPath(f.Path);
                                    }
                                    catch (Exception ex)
                                    {
                                        CLogger.GetObject().WriteLog(ex.Message);
                                        return string.Empty;
                                    }
                                })
                                .Contains(selectedFile, StringComparer.OrdinalIgnoreCase);

                            if (alreadyExists)
                            {
                                MessageBox.Show(
                                    "This file already exists in source selection. Please choose another PST file.",
                                    CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                return;
                            }

                            bool corrupted = false;

                            try
                            {
                                // The probe runs on a thread-pool thread so the window stays
                                // responsive. The await resumes on the UI thread, where the
                                // message boxes and property writes below run.
                                corrupted = await Task.Run(() => IsPstCorrupt(selectedFile));
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message);
                                MessageBox.Show(
                                    "Error while checking PST file:\n" + ex.Message,
                                    CToolDetails.ToolTile,
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                                return;
                            }

                            if (corrupted)
                            {
                                MessageBox.Show(
                                   "Unable to read PST file. It may be corrupted or open in another folder.",
                                   CToolDetails.ToolTile,
                                   MessageBoxButton.OK,
                                   MessageBoxImage.Error);
                                return;
                            }

                            DestinationPath = selectedFile;
                            _mainViewModel.DestinationPath = selectedFile;
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(ex.Message);
                            MessageBox.Show(
                                "Error processing selected file:\n" + ex.Message,
                                CToolDetails.ToolTile,
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                MessageBox.Show("Unexpected error:\n" + ex.Message,
                    CToolDetails.ToolTile,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A file counts as unreadable if opening it, listing its top-level folders, or reading any
        /// of their names or item counts throws. The values read are thrown away; reading them only
        /// makes the library touch the data. The method returns false only when all of these reads
        /// succeed.
        /// </summary>
        private bool IsPstCorrupt(string filePath)
        {
            try
            {
                using var pst = PersonalStorage.FromFile(filePath);

                var folders = pst.RootFolder.GetSubFolders();
                foreach (var folder in folders)
                {
                    _ = folder.DisplayName;
                    _ = folder.ContentCount;
                }

                return false;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return true;
            }
        }


        /// <summary>
        /// Shows a modal password dialog. Confirming with a non-blank password turns protection on
        /// here and in MainViewModel. Cancelling, or entering only whitespace, clears the password
        /// and turns protection off in both, so a later visit can undo an earlier choice.
        /// </summary>
        private void OpenPasswordWindow()
        {
            try
            {
                PasswordWindow passwordWindow = new PasswordWindow();

                if (passwordWindow.ShowDialog() == true && !string.IsNullOrWhiteSpace(passwordWindow.EnteredPassword))
                {
                    IsWithPasswordSelected = true;
                    PstPassword = passwordWindow.EnteredPassword;
                    SetPasswordToPst = true;
                    _mainViewModel.PstPassword = passwordWindow.EnteredPassword;
                    _mainViewModel.SetPasswordToPst = true;
                }
                else
                {
                    IsWithPasswordSelected = false;
                    PstPassword = string.Empty;
                    SetPasswordToPst = false;
                    _mainViewModel.PstPassword = string.Empty;
                    _mainViewModel.SetPasswordToPst = false;
                }
            }
            catch (Exception exp)
            {
                CLogger.GetObject().WriteLog(exp.Message);
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value has not changed.
        /// </summary>
        public bool IsNewOptionEnabled
        {
            get => _isNewOptionEnabled;
            set
            {
                _isNewOptionEnabled = value;
                OnPropertyChanged(nameof(IsNewOptionEnabled));
            }
        }

        public string DestinationPath
        {
            get => _destinationPath;
            set => SetProperty(ref _destinationPath, value);
        }

        /// <summary>
        /// Turning protection on also sets IsNewOptionEnabled to true; turning it off leaves that
        /// flag as it is.
        /// </summary>
        public bool SetPasswordToPst
        {
            get => _setPasswordToPst;
            set
            {
                if (SetProperty(ref _setPasswordToPst, value))
                {
                    if (value) { IsNewOptionEnabled = true; }
                }
            }
        }

        public string PstPassword
        {
            get => _pstPassword;
            set => SetProperty(ref _pstPassword, value);
        }

        public bool IsWithPasswordSelected
        {
            get => _isWithPasswordSelected;
            set
            {
                _isWithPasswordSelected = value;
                OnPropertyChanged(nameof(IsWithPasswordSelected));
            }
        }

        private bool _isWithPasswordSelected;
        private PstOption _selectedOption;
        /// <summary>
        /// Rebuilds the tree from scratch: one Root node, a node for each selected source that
        /// still exists on disk, and under each source every folder except the unwanted ones. The
        /// shared dictionary is cleared first, so its keys always match the current tree. A source
        /// that cannot be opened still appears, with a count of 0 and no children.
        /// </summary>
        private void LoadSelectedFilesInTreeView()
        {
            Nodes.Clear();
            _dictForFolderSelection.Clear();

            var root = new SourceNode
            {
                Name = "Root",
                IsSelected = true,
                ShowCount = false,
                IconPath = "/Assets/root.png",
                IsExpanded = true
            };

            foreach (var file in SelectedFiles.Where(f => f.IsSelected))
            {
                // A file that no longer exists is skipped silently and gets no node.
                if (!File.Exists(file.Path))
                    continue;

                var pstNode = new SourceNode
                {
                    Name = Path.GetFileName(file.Path),
                    FilePath = file.Path,
                    IsSelected = true,
                    ItemCount = 0,
                    ShowCount = true,
                    IconPath = "/Assets/pst.png",
                    IsExpanded = false
                };

                try
                {
                    using var pst = PersonalStorage.FromFile(file.Path);

                    var topFolders = GetSafeSubFolders(pst.RootFolder);


                    foreach (var folder in topFolders)
                    {
                        try
                        {
                            // Dictionary keys are the source path with folder names appended and
                            // no separator. For example, C:\a.pst plus Inbox gives C:\a.pstInbox,
                            // and its subfolder Work gives C:\a.pstInboxWork.
                            string CurrentPathForFolder = file.Path + folder.DisplayName;
                            if (IsUnwantedFolder(folder.DisplayName))
                                continue;


                            // Folder nodes show only their own items, while the file node adds up
                            // the recursive totals. For example, an Inbox with 10 items and a Work
                            // subfolder with 5 shows Inbox 10 and Work 5, and adds 15 to the file
                            // node.
                            int ownCount = GetFolderOwnItemCount(folder);
                            int totalCount = GetFolderTotalItemCount(folder);

                            var folderNode = new SourceNode
                            {
                                Name = folder.DisplayName,
                                FolderInfo = folder,
                                IsSelected = true,

                                // show only own item count on folder root node
                                ItemCount = ownCount,

                                ShowCount = true,
                                IconPath = GetFolderIconPath(folder.DisplayName),
                                IsExpanded = false
                            };

                            // Add throws if the key is already present; the catch below then logs
                            // the error and leaves that folder out of the tree.
                            _dictForFolderSelection.Add(CurrentPathForFolder, true);
                            // When the node reports a selection change, the folder's own key and
                            // every key below it are set to the new state, so a whole branch is
                            // included or excluded together.
                            folderNode.SelectionChanged = (node, isSelected) =>
                            {
                                if (node.FolderInfo != null)
                                {
                                    _dictForFolderSelection[CurrentPathForFolder] = isSelected;
                                }
                                UpdateChildSelectionInDictionary(node, isSelected, CurrentPathForFolder);
                            };

                            // show full merged count on PST root
                            pstNode.ItemCount += totalCount;

                            pstNode.Children.Add(folderNode);

                            BuildFolderTree(folder, folderNode, CurrentPathForFolder);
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

                root.Children.Add(pstNode);
            }

            Nodes.Add(root);
        }
        /// <summary>
        /// Walks the subfolders depth first. Each child gets its own item count, a dictionary key
        /// made of the parent key plus its name, and the same selection callback. If one subfolder
        /// fails, the error is logged and its siblings still load.
        /// </summary>
        private void BuildFolderTree(FolderInfo folder, SourceNode parentNode, string CurrentFolderPath)
        {

            foreach (var sub in GetSafeSubFolders(folder))
            {
                try
                {
                    string CurrentChildFolderPath = CurrentFolderPath + sub.DisplayName;
                    if (IsUnwantedFolder(sub.DisplayName))
                        continue;
                    int ownCount = GetFolderOwnItemCount(sub);

                    var child = new SourceNode
                    {
                        Name = sub.DisplayName,
                        FolderInfo = sub,
                        IsSelected = true,
                        ItemCount = ownCount,
                        IconPath = GetFolderIconPath(sub.DisplayName),
                        ShowCount = true,
                        IsExpanded = false
                    };
                    _dictForFolderSelection.Add(CurrentChildFolderPath, true);
                    child.SelectionChanged = (node, isSelected) =>
                    {
                        if (node.FolderInfo != null)
                        {
                            _dictForFolderSelection[CurrentChildFolderPath] = isSelected;
                        }
                        UpdateChildSelectionInDictionary(node, isSelected, CurrentChildFolderPath);
                    };

                    parentNode.Children.Add(child);

                    BuildFolderTree(sub, child, CurrentChildFolderPath);
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the given key if it is present, then walks the node's children. For each child it
        /// writes the parent key plus the child's name and recurses, so every key below the node
        /// ends up equal to isSelected. An exception is logged and stops the walk at that point.
        /// </summary>
        private void UpdateChildSelectionInDictionary(SourceNode node, bool isSelected, string CurrentFolderPath)
        {
            try
            {
                if (_dictForFolderSelection.ContainsKey(CurrentFolderPath))
                {
                    _dictForFolderSelection[CurrentFolderPath] = isSelected;
                }

                foreach (var child in node.Children)
                {
                    string ChildFolderPath = CurrentFolderPath + child.FolderInfo.DisplayName;
                    if (child.FolderInfo != null)
                    {
                        _dictForFolderSelection[ChildFolderPath] = isSelected;
                    }

                    UpdateChildSelectionInDictionary(child, isSelected, ChildFolderPath);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 when the library cannot read the count.
        /// </summary>
        private int GetFolderOwnItemCount(FolderInfo folder)
        {
            try
            {
                return folder.ContentCount;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Adds the folder's own count to the recursive totals of every subfolder that is not
        /// unwanted. If the folder's own count cannot be read, it counts as 0, but its subfolders
        /// are still added. A null folder gives 0.
        /// </summary>
        private int GetFolderTotalItemCount(FolderInfo folder)
        {
            if (folder == null)
                return 0;

            int total = 0;

            try
            {
                total = folder.ContentCount;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog($"Unable to read count: {ex.Message}");
            }

            foreach (var sub in GetSafeSubFolders(folder))
            {
                if (IsUnwantedFolder(sub.DisplayName))
                    continue;
                total += GetFolderTotalItemCount(sub);
            }

            return total;
        }
        private void LoadMockData() { }

        /// <summary>
        /// Choosing New resets the destination to the user's desktop folder, and choosing Existing
        /// clears it, in both view models. A path picked for one option therefore never carries
        /// over to the other.
        /// </summary>
        public PstOption SelectedOption
        {
            get => _selectedOption;
            set
            {
                if (SetProperty(ref _selectedOption, value))
                {
                    if (value == PstOption.New)
                    {
                        string desktopPath =
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.Desktop);

                        DestinationPath = desktopPath;
                        _mainViewModel.DestinationPath = desktopPath;
                    }
                    else if (value == PstOption.Existing)
                    {
                        DestinationPath = string.Empty;
                        _mainViewModel.DestinationPath = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Blank names count as unwanted, so folders without a name never reach the tree.
        /// </summary>
        private bool IsUnwantedFolder(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
                return true;

            return UnwantedFolders.Contains(folderName.Trim());
        }

        /// <summary>
        /// Checks lowercase substrings in a fixed order, and the first match wins. "Sent Mail" gets
        /// the sent icon because "sent" is tested before "mail", "Junk Email" gets the plain folder
        /// icon, and "notes" is tested before "note". Blank or unmatched names get the root icon.
        /// </summary>
        private string GetFolderIconPath(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
                return "/Assets/root.png";

            string name = folderName.Trim().ToLower();

            if (name.Contains("deleted items"))
                return "/Assets/delete.png";

            if (name.Contains("junk"))
                return "/Assets/folder.png";

            if (name.Contains("inbox"))
                return "/Assets/inbox.png";

            if (name.Contains("sent"))
                return "/Assets/sent.png";

            if (name.Contains("draft"))
                return "/Assets/folder.png";

            if (name.Contains("calendar"))
                return "/Assets/calendar.png";

            if (name.Contains("contact"))
                return "/Assets/contact new.png";

            if (name.Contains("task"))
                return "/Assets/task.png";
            if (name.Contains("notes"))
                return "/Assets/Notes (1).png";
            if (name.Contains("mail"))
                return "/Assets/mail.png";
            if (name.Contains("note"))
                return "Assets/notes.png";
            if (name.Contains("journal"))
                return "Assets/root.png";

            return "/Assets/root.png";
        }

        /// <summary>
        /// Returns true for a blank path, a full path that starts with the Windows directory, a
        /// folder that does not exist, or a file that does not exist or lacks the .pst extension.
        /// Any exception, such as one from a malformed path, also makes the path invalid.
        /// </summary>
        private bool IsInvalidDestinationPath(string path, bool isFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return true;

                string fullPath = Path.GetFullPath(path);

                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string system32 = Path.Combine(windowsDir, "System32");

                // Block Windows and System32
                if (fullPath.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith(system32, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (isFolder)
                {
                    if (!Directory.Exists(fullPath))
                        return true;
                }
                else
                {
                    if (!File.Exists(fullPath))
                        return true;

                    if (!fullPath.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the caller enumerates it. It yields the
        /// non-null subfolders. It yields nothing for a null folder, for a folder without
        /// subfolders, or when checking or fetching the subfolders throws. Only a failed fetch is
        /// logged, with the folder's name and entry id.
        /// </summary>
        private IEnumerable<FolderInfo> GetSafeSubFolders(FolderInfo folder)
        {
            if (folder == null)
                yield break;

            bool hasSub;
            try
            {
                hasSub = folder.HasSubFolders;
            }
            catch
            {
                yield break;
            }

            if (!hasSub)
                yield break;

            FolderInfoCollection subs = null;

            try
            {
                subs = folder.GetSubFolders();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    $"Failed folder: {folder.DisplayName} | EntryId: {folder.EntryIdString} | {ex}");
                yield break;
            }

            if (subs == null)
                yield break;

            foreach (FolderInfo sub in subs)
            {
                if (sub != null)
                    yield return sub;
            }
        }
    }
}
