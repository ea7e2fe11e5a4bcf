/*
 * Stand-in for Aspose.Email's PersonalStorage, which is a paid package not used here. It does not
 * read Microsoft's PST format: it keeps a mailbox in a plain text file of its own, UTF-8 with one
 * JSON object a line. The first line names the format:
 *
 *   {"format":"pst-text/1"}
 *
 * Every further line is one change, replayed in order when the file is opened. "id" names the
 * folder the change is about; the root folder's id is "root", and any other text is free to use.
 *
 *   {"op":"folder","id":"f1","parent":"root","name":"Inbox","class":"IPF.Note"}   folder added
 *   {"op":"message","id":"f1","message":{...}}                                   message added
 *   {"op":"delete","id":"f1"}                                  folder and all below it removed
 *   {"op":"class","id":"f1","class":"IPF.Appointment"}                container class changed
 *   {"op":"name","id":"f1","name":"Mail"}                               display name changed
 *   {"op":"store","name":"Archive"}                              store display name changed
 *   {"op":"password","salt":"...","hash":"..."}         password set (hex SHA-256 of salt+text)
 *
 * A message is an object with any of: subject, senderName, senderEmailAddress, body, bodyHtml,
 * messageClass, deliveryTime and clientSubmitTime (ISO dates such as "2024-03-01T10:15:00"),
 * recipients ([{"displayName":..,"emailAddress":..}]) and attachments
 * ([{"fileName":..,"longFileName":..,"binaryData":"<Base64>"}]). Names are matched ignoring case.
 *
 * Each change is appended to the file when it is made, so the file grows with what is added, and
 * no file stays open between calls. A file that is not of this format, or a line that names an
 * unknown folder or change, makes FromFile throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
    public enum FileFormatVersion
    {
        Unicode
    }

    public class PersonalStorage : IDisposable
    {
        internal const string Format = "pst-text/1";
        internal const string RootId = "root";

        private readonly string _path;
        private readonly Dictionary<string, FolderInfo> _folders = new();
        private bool _disposed;

        private PersonalStorage(string path)
        {
            _path = path;
            RootFolder = new FolderInfo(this, RootId, string.Empty, string.Empty);
            _folders[RootId] = RootFolder;
            Store = new MessageStore(this);
        }

        public FolderInfo RootFolder { get; }
        public MessageStore Store { get; }

        public static PersonalStorage FromFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || Read(lines[0]).Format != Format)
                throw new InvalidDataException("Not a PST file of this format: " + path);

            var storage = new PersonalStorage(path);
            foreach (string line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l)))
            {
                storage.Apply(Read(line));
            }
            return storage;
        }

        /// <summary>
        /// Starts a new, empty file at the path, replacing any file there.
        /// </summary>
        public static PersonalStorage Create(string path, FileFormatVersion version)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new Change { Format = Format }, MapiMessage.JsonOptions) + Environment.NewLine);
            return new PersonalStorage(path);
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            return Copy(messageInfo.Message);
        }

        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>
        /// Appends the change to the file, then applies what was written, so memory always holds
        /// what opening the file again would give.
        /// </summary>
        internal void Record(Change change)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PersonalStorage));

            string line = JsonSerializer.Serialize(change, MapiMessage.JsonOptions);
            File.AppendAllText(_path, line + Environment.NewLine);
            Apply(Read(line));
        }

        private void Apply(Change change)
        {
            switch (change.Op)
            {
                case "folder":
                    var folder = new FolderInfo(this, change.Id, change.Name, change.Class) { Parent = _folders[change.Parent] };
                    _folders.Add(change.Id, folder);
                    folder.Parent.Children.Add(folder);
                    break;
                case "message":
                    _folders[change.Id].Messages.Add(change.Message ?? new MapiMessage());
                    break;
                case "delete":
                    var deleted = _folders[change.Id];
                    deleted.Parent.Children.Remove(deleted);
                    Forget(deleted);
                    break;
                case "class":
                    _folders[change.Id].ContainerClass = change.Class;
                    break;
                case "name":
                    _folders[change.Id].DisplayName = change.Name;
                    break;
                case "store":
                    Store.DisplayName = change.Name;
                    break;
                case "password":
                    Store.Salt = change.Salt;
                    Store.Hash = change.Hash;
                    break;
                default:
                    throw new InvalidDataException("Unknown change: " + change.Op);
            }
        }

        private void Forget(FolderInfo folder)
        {
            _folders.Remove(folder.Id);
            foreach (var child in folder.Children)
            {
                Forget(child);
            }
        }

        private static Change Read(string line)
        {
            return JsonSerializer.Deserialize<Change>(line, MapiMessage.JsonOptions)
                ?? throw new InvalidDataException("Empty change.");
        }

        private static MapiMessage Copy(MapiMessage message)
        {
            return JsonSerializer.Deserialize<MapiMessage>(JsonSerializer.Serialize(message, MapiMessage.JsonOptions), MapiMessage.JsonOptions);
        }
    }

    /// <summary>
    /// The store's own settings: its display name and its password, of which only a salted hash
    /// is kept.
    /// </summary>
    public class MessageStore
    {
        private readonly PersonalStorage _storage;

        internal MessageStore(PersonalStorage storage)
        {
            _storage = storage;
        }

        internal string DisplayName { get; set; }
        internal string Salt { get; set; }
        internal string Hash { get; set; }

        public bool IsPasswordProtected => Hash != null;

        public bool IsPasswordValid(string password)
        {
            return IsPasswordProtected && password != null && Hash == HashOf(Salt, password);
        }

        /// <summary>
        /// A blank password takes the protection off.
        /// </summary>
        public void ChangePassword(string password)
        {
            var change = new Change { Op = "password" };
            if (!string.IsNullOrEmpty(password))
            {
                change.Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
                change.Hash = HashOf(change.Salt, password);
            }
            _storage.Record(change);
        }

        public void ChangeDisplayName(string displayName)
        {
            _storage.Record(new Change { Op = "store", Name = displayName });
        }

        private static string HashOf(string salt, string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + password)));
        }
    }

    /// <summary>
    /// One line of the mailbox file.
    /// </summary>
    internal sealed class Change
    {
        public string Format { get; set; }
        public string Op { get; set; }
        public string Id { get; set; }
        public string Parent { get; set; }
        public string Name { get; set; }
        public string Class { get; set; }
        public MapiMessage Message { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
    }
}
