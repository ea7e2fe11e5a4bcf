/*
 * Step 2, the folder view: ViewViewModel over the ticked source files in Data/ builds the tree of
 * files and folders with their counts, fills the folder-selection dictionary that the copy
 * routines read, keeps it in step with the ticks, and picks the default destination.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using PstMergeApp.Models;
using PstMergeApp.ViewModels;
using Xunit;

namespace PstMergeApp.Tests
{
    public class FolderViewTests
    {
        private static readonly string A = DataFile("a.pst");
        private static readonly string B = DataFile("b.pst");

        private readonly MainViewModel _main = new MainViewModel();

        private static string DataFile(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "Data", name);
        }

        private ViewViewModel View(params string[] paths)
        {
            // Every file is ticked, because the view shows only ticked files.
            var files = new ObservableCollection<FileItem>(paths.Select(p => new FileItem { Path = p, IsSelected = true }));
            // The main model's own dictionary is passed in, so the view fills the same selection
            // map that the copy routines read.
            return new ViewViewModel(files, _main.m_dictForFolderSelection, _main);
        }

        private static SourceNode Child(SourceNode node, string name)
        {
            return node.Children.Single(c => c.Name == name);
        }

        [Fact]
        public void TreeShowsFilesAndFoldersWithCountsAndKeysEveryFolder()
        {
            var view = View(A, B);

            var root = Assert.Single(view.Nodes);
            // The top node carries no count; each file node shows the total that follows its name.
            Assert.Equal("Root", root.DisplayNameWithCount);
            // a.pst shows 3 while its only folder, Inbox, shows 2 and Work below it shows 1.
            Assert.Equal(new[] { "a.pst (3)", "b.pst (3)" }, root.Children.Select(n => n.DisplayNameWithCount));

            var a = Child(root, "a.pst");
            var inbox = Assert.Single(a.Children);
            Assert.Equal("Inbox (2)", inbox.DisplayNameWithCount);
            Assert.Equal("Work (1)", Assert.Single(inbox.Children).DisplayNameWithCount);

            // Each folder key is the file path followed by the folder names from the top down,
            // with nothing between them, so Work inside Inbox becomes A + "InboxWork". Neither the
            // file itself nor its root folder gets a key.
            Assert.Equal(
                new[] { A + "Inbox", A + "InboxWork", B + "Calendar", B + "Sent Mail", B + "Junk Email" }.OrderBy(k => k),
                _main.m_dictForFolderSelection.Keys.OrderBy(k => k));
            // Every key starts out true, because every folder starts out ticked.
            Assert.All(_main.m_dictForFolderSelection.Values, Assert.True);
        }

        [Fact]
        public void UntickingAFolderTurnsItsKeyAndEveryKeyBelowFalse()
        {
            var view = View(A, B);
            var root = view.Nodes[0];

            // Unticking Inbox must also untick Work below it, while the other file's keys stay
            // true.
            Child(Child(root, "a.pst"), "Inbox").IsSelected = false;

            Assert.False(_main.m_dictForFolderSelection[A + "Inbox"]);
            Assert.False(_main.m_dictForFolderSelection[A + "InboxWork"]);
            Assert.True(_main.m_dictForFolderSelection[B + "Calendar"]);
        }

        [Fact]
        public void UntickingAFileTurnsAllItsFolderKeysFalse()
        {
            var view = View(A, B);

            // Unticking a file node reaches every folder key of that file and leaves the other
            // file's keys as they were.
            Child(view.Nodes[0], "b.pst").IsSelected = false;

            Assert.False(_main.m_dictForFolderSelection[B + "Calendar"]);
            Assert.False(_main.m_dictForFolderSelection[B + "Sent Mail"]);
            Assert.False(_main.m_dictForFolderSelection[B + "Junk Email"]);
            Assert.True(_main.m_dictForFolderSelection[A + "InboxWork"]);
        }

        [Fact]
        public void UnreadableSourceShowsEmptyAndMissingSourceIsLeftOut()
        {
            var view = View(DataFile("notamailbox.pst"), DataFile("missing.pst"));

            var source = Assert.Single(view.Nodes[0].Children);
            Assert.Equal("notamailbox.pst (0)", source.DisplayNameWithCount);
            Assert.Empty(source.Children);
            Assert.Empty(_main.m_dictForFolderSelection);
        }

        [Fact]
        public void NoSelectedFilesShowsAnEmptyTree()
        {
            // A null file list is accepted and gives just the Root node.
            var view = new ViewViewModel(null, _main.m_dictForFolderSelection, _main);

            Assert.Empty(Assert.Single(view.Nodes).Children);
            Assert.Empty(view.SelectedFiles);
        }

        [Fact]
        public void FolderIconsFollowTheirNames()
        {
            // With only B given, Nodes[0] is Root and its first child is the b.pst node.
            var b = View(B).Nodes[0].Children[0];

            Assert.Equal("/Assets/pst.png", b.IconPath);
            Assert.Equal("/Assets/calendar.png", Child(b, "Calendar").IconPath);
            Assert.Equal("/Assets/sent.png", Child(b, "Sent Mail").IconPath);
            // Calendar and Sent Mail get icons of their own, while Junk Email falls back to the
            // plain folder icon.
            Assert.Equal("/Assets/folder.png", Child(b, "Junk Email").IconPath);
        }

        [Fact]
        public void OneSourceChoosesAnExistingFileAndClearsTheDestination()
        {
            // A destination is set beforehand so that the asserts show it being replaced.
            _main.DestinationPath = "/old/choice";

            var view = View(A);

            // With one source, the view chooses an existing output file and blanks the destination
            // on both models.
            Assert.Equal(PstOption.Existing, view.SelectedOption);
            Assert.Equal(string.Empty, view.DestinationPath);
            Assert.Equal(string.Empty, _main.DestinationPath);
        }

        [Fact]
        public void SeveralSourcesChooseANewFileOnTheDesktop()
        {
            _main.DestinationPath = "/old/choice";

            var view = View(A, B);

            // With several sources, the view chooses a new file and puts the desktop folder as the
            // destination on both models.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Assert.Equal(PstOption.New, view.SelectedOption);
            Assert.Equal(desktop, view.DestinationPath);
            Assert.Equal(desktop, _main.DestinationPath);
        }
    }
}
