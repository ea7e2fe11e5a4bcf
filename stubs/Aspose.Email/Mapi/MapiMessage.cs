/*
 * Stand-in for Aspose.Email's MAPI message, recipient and attachment: the properties the program
 * reads, kept as plain values. Save writes the message in the stand-in's text form, one JSON
 * object, which is also how a message stands in the mailbox file (see PersonalStorage.cs).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aspose.Email.Mapi
{
    public class MapiMessage : IDisposable
    {
        internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string Body { get; set; }
        public string BodyHtml { get; set; }
        public string MessageClass { get; set; }
        public DateTime DeliveryTime { get; set; }
        public DateTime ClientSubmitTime { get; set; }
        public List<MapiRecipient> Recipients { get; set; } = new();
        public List<MapiAttachment> Attachments { get; set; } = new();

        public void Save(Stream stream)
        {
            JsonSerializer.Serialize(stream, this, JsonOptions);
        }

        public void Dispose()
        {
        }
    }

    public class MapiRecipient
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
    }

    public class MapiAttachment
    {
        public string FileName { get; set; }
        public string LongFileName { get; set; }
        public byte[] BinaryData { get; set; }
    }
}
