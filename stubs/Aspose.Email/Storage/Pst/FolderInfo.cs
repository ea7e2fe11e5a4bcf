/*
 * Stand-in for Aspose.Email's folder, folder list and message entry, over the mailbox of a
 * PersonalStorage stand-in. Within one open storage a folder is always the same object, and every
 * change goes through the storage, which writes it to the file at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public class FolderInfo
    {
        private readonly PersonalStorage _storage;

        internal FolderInfo(PersonalStorage storage, string id, string displayName, string containerClass)
        {
            _storage = storage;
            Id = id;
            DisplayName = displayName;
            ContainerClass = containerClass;
        }

        internal string Id { get; }
        internal FolderInfo Parent { get; set; }
        internal List<FolderInfo> Children { get; } = new();
        internal List<MapiMessage> Messages { get; } = new();

        public string DisplayName { get; internal set; }
        public string ContainerClass { get; internal set; }
        public byte[] EntryId => Encoding.UTF8.GetBytes(Id);
        public string EntryIdString => Id;

        /// <summary>
        /// The messages directly in this folder.
        /// </summary>
        public int ContentCount => Messages.Count;
        public bool HasSubFolders => Children.Count > 0;

        public FolderInfoCollection GetSubFolders()
        {
            return new FolderInfoCollection(Children.ToList());
        }

        public FolderInfo GetSubFolder(string name)
        {
            return Children.FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        public List<MessageInfo> GetContents()
        {
            return Messages.Select(m => new MessageInfo(m)).ToList();
        }

        public FolderInfo AddSubFolder(string name)
        {
            return AddSubFolder(name, string.Empty);
        }

        /// <summary>
        /// Throws when a direct child already has the name, ignoring case.
        /// </summary>
        public FolderInfo AddSubFolder(string name, string containerClass)
        {
            if (GetSubFolder(name) != null)
                throw new ArgumentException("A folder named " + name + " already exists.");

            _storage.Record(new Change { Op = "folder", Id = Guid.NewGuid().ToString("N"), Parent = Id, Name = name, Class = containerClass });
            return Children[^1];
        }

        public void AddMessage(MapiMessage message)
        {
            _storage.Record(new Change { Op = "message", Id = Id, Message = message });
        }

        /// <summary>
        /// Removes the direct child folder with that entry id and everything below it.
        /// </summary>
        public void DeleteChildItem(byte[] entryId)
        {
            var child = Children.FirstOrDefault(f => f.EntryId.SequenceEqual(entryId))
                ?? throw new ArgumentException("No child folder has that entry id.");
            _storage.Record(new Change { Op = "delete", Id = child.Id });
        }

        public void ChangeContainerClass(string containerClass)
        {
            _storage.Record(new Change { Op = "class", Id = Id, Class = containerClass });
        }

        public void ChangeDisplayName(string displayName)
        {
            _storage.Record(new Change { Op = "name", Id = Id, Name = displayName });
        }
    }

    public class FolderInfoCollection : ReadOnlyCollection<FolderInfo>
    {
        internal FolderInfoCollection(IList<FolderInfo> folders) : base(folders)
        {
        }
    }

    public class MessageInfo
    {
        internal MessageInfo(MapiMessage message)
        {
            Message = message;
        }

        internal MapiMessage Message { get; }

        public string MessageClass => Message.MessageClass;
    }
}
