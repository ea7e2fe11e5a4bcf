/*
 * Rules the copy routines apply to an output PST: when a message is a duplicate, and which
 * unselected output folders a split run removes. The routines themselves name WPF types, so these
 * rules are reached through MainViewModel's own private methods, on a mailbox made in a temp file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using PstMergeApp.Models;
using PstMergeApp.ViewModels;
using Xunit;

namespace PstMergeApp.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own MainViewModel and its
    /// own output file, and Dispose removes that file afterwards.
    /// </summary>
    public class CopyRuleTests : IDisposable
    {
        private readonly MainViewModel _main = new MainViewModel();
        /// <summary>
        /// A fresh Guid name keeps tests that run at the same time from sharing one mailbox file;
        /// the .pst ending is only part of the name.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pst");
        private readonly PersonalStorage _output;

        public CopyRuleTests()
        {
            // Create replaces any file at the path with just the format line; each AddSubFolder
            // below then appends one line to it.
            _output = PersonalStorage.Create(_path, FileFormatVersion.Unicode);
        }

        public void Dispose()
        {
            _output.Dispose();
            // The storage keeps no file open between calls, so the file can be deleted straight
            // after Dispose.
            File.Delete(_path);
        }

        /// <summary>
        /// GetMethod finds the private instance method by name alone; a wrong name gives null and a
        /// NullReferenceException here, and anything the method throws reaches the test wrapped in
        /// a TargetInvocationException.
        /// </summary>
        private object Call(string method, params object[] args)
        {
            return typeof(MainViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_main, args);
        }

        [Fact]
        public void DuplicateMatchesOnEveryTickedCriterion()
        {
            var filter = new FilterViewModel(new ObservableCollection<FileItem>(), _main);
            filter.IsDuplicateCriteriaEnabled = true;
            // Turning the switch on ticks all eight criteria, so this leaves only subject, sender
            // email and text ticked.
            filter.SenderNameChecked = filter.RecipientNameChecked = filter.MailBodyChecked = filter.AttachmentFilesChecked = filter.DateTimeChecked = false;
            // The private duplicate check is not handed the filter, so it is set here on the main
            // model.
            _main.CurrentFilterViewModel = filter;
            var inbox = _output.RootFolder.AddSubFolder("Inbox", "IPF.Note");
            // One set per output folder, shared by every call below, so each message is checked
            // against those recorded before it.
            var seen = new Dictionary<FolderInfo, HashSet<string>>();

            bool IsDuplicate(string subject, string sender)
            {
                var message = new MapiMessage { Subject = subject, SenderEmailAddress = sender };
                return (bool)Call("isDuplicateMesssage", seen, message, inbox);
            }

            Assert.False(IsDuplicate("Lunch", "ann@x.test"));
            Assert.False(IsDuplicate("Lunch", "bob@x.test"));
            // The first two differ in sender and both count as new; the third differs from the
            // first only by a leading space and by case, and must count as a duplicate.
            Assert.True(IsDuplicate(" lunch", "ANN@x.test"));
        }

        [Fact]
        public void SplitCleanupKeepsAnUnselectedFolderThatHoldsASelectedOne()
        {
            var root = _output.RootFolder;
            var projects = root.AddSubFolder("Projects", "IPF.Note");
            var folders = new Dictionary<string, FolderInfo>
            {
                ["Projects"] = projects,
                ["ProjectsAlpha"] = projects.AddSubFolder("Alpha", "IPF.Note"),
                ["ProjectsBeta"] = projects.AddSubFolder("Beta", "IPF.Note"),
                ["Old"] = root.AddSubFolder("Old", "IPF.Note"),
            };
            foreach (var (key, folder) in folders)
            {
                // Keys follow the folder view's form, file path then folder names joined with
                // nothing between; only Alpha is ticked.
                _main.m_dictForFolderSelection["src.pst" + key] = key == "ProjectsAlpha";
                Call("TrackOutputFolder", folder, "src.pst" + key);
            }

            Call("RemoveUnSelectedFoldersFromPst", _output);

            // Beta and Old are removed, while Projects stays because it holds the ticked Alpha.
            var kept = Assert.Single(root.GetSubFolders());
            Assert.Equal("Projects", kept.DisplayName);
            Assert.Equal("Alpha", Assert.Single(kept.GetSubFolders()).DisplayName);
        }
    }
}
