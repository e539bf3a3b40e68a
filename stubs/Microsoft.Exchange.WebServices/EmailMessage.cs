// Stand-in for the EWS Managed API client (Microsoft.Exchange.WebServices), which no registry
// here serves: messages, their addresses, bodies and attachments, and replies and forwards.
// A message's properties come from its MIME, parsed with MimeKit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BodyType { HTML, Text }

    public class ItemId
    {
        public ItemId()
        {
        }

        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public class Item
    {
        internal Item(ExchangeService service)
        {
            Service = service;
        }

        public ExchangeService Service { get; }

        public ItemId Id { get; internal set; }
    }

    public class EmailMessage : Item
    {
        private MimeContent mimeContent;
        private MimeMessage mime = new MimeMessage();

        public EmailMessage(ExchangeService service) : base(service)
        {
        }

        public ItemId RootItemId { get; private set; }

        public bool IsRead { get; set; }

        public string Subject { get; set; }

        public MessageBody Body { get; set; }

        public string TextBody { get; private set; }

        public EmailAddress From { get; private set; }

        public EmailAddress Sender { get; private set; }

        public EmailAddressCollection ToRecipients { get; private set; } = new EmailAddressCollection();

        public EmailAddressCollection CcRecipients { get; private set; } = new EmailAddressCollection();

        public string DisplayTo { get; private set; } = "";

        public string DisplayCc { get; private set; } = "";

        public System.DateTime DateTimeReceived { get; private set; }

        public AttachmentCollection Attachments { get; private set; } = new AttachmentCollection();

        /// <summary>
        /// Setting the MIME fills every property that it holds.
        /// </summary>
        public MimeContent MimeContent
        {
            get { return mimeContent; }
            set
            {
                mimeContent = value;
                mime = MimeMessage.Load(new MemoryStream(value.Content));
                Subject = mime.Subject;
                From = Address(mime.From.Mailboxes.FirstOrDefault());
                Sender = Address(mime.Sender) ?? From;
                ToRecipients = Addresses(mime.To);
                CcRecipients = Addresses(mime.Cc);
                DisplayTo = Display(mime.To);
                DisplayCc = Display(mime.Cc);
                Body = mime.HtmlBody != null ? new MessageBody(BodyType.HTML, mime.HtmlBody) : new MessageBody(BodyType.Text, mime.TextBody);
                TextBody = mime.TextBody;
                // DateTimeReceived comes from the Date header, the time the sender set, whereas
                // EWS reports when the mailbox received the item.
                DateTimeReceived = mime.Date.LocalDateTime;
                Attachments = new AttachmentCollection();
                foreach (MimeEntity entity in mime.Attachments)
                {
                    MimePart part = entity as MimePart;
                    if (part == null)
                    {
                        // An attached message becomes a plain Attachment with only a name here,
                        // where the EWS Managed API gives an ItemAttachment.
                        Attachments.Add(new Attachment(entity.ContentDisposition?.FileName ?? (entity as MessagePart)?.Message?.Subject));
                        continue;
                    }
                    var content = new MemoryStream();
                    part.Content.DecodeTo(content);
                    Attachments.Add(new FileAttachment(part.FileName, content.ToArray()));
                }
            }
        }

        private static EmailAddress Address(MailboxAddress address)
        {
            return address == null ? null : new EmailAddress(address.Name, address.Address);
        }

        private static EmailAddressCollection Addresses(InternetAddressList list)
        {
            var result = new EmailAddressCollection();
            result.AddRange(list.Mailboxes.Select(Address));
            return result;
        }

        private static string Display(InternetAddressList list)
        {
            return string.Join("; ", list.Mailboxes.Select(x => string.IsNullOrEmpty(x.Name) ? x.Address : x.Name));
        }

        /// <summary>
        /// The property set is ignored and the whole MIME is always fetched, so MimeContent is
        /// filled on every Bind; in the EWS Managed API MimeContent loads only when the property
        /// set asks for it.
        /// </summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            string[] fields = service.Call("GetItem", id.UniqueId).Single().Split('\t');
            var message = new EmailMessage(service) { MimeContent = new MimeContent("UTF-8", System.Convert.FromBase64String(fields[2])) };
            message.Id = message.RootItemId = new ItemId(fields[0]);
            message.IsRead = bool.Parse(fields[1]);
            return message;
        }

        /// <summary>
        /// Writes the read flag, the one property the server keeps apart from the MIME.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            // Only IsRead reaches the server and the conflict mode is ignored; in the EWS Managed
            // API, Update saves every changed property, such as Subject.
            Service.Call("SetRead", Id.UniqueId, IsRead.ToString());
        }

        public void Delete(DeleteMode deleteMode)
        {
            // The delete mode is ignored and the item always goes to Deleted Items, whereas EWS
            // also offers soft and hard deletes.
            Service.Call("Delete", Id.UniqueId);
        }

        public void Move(FolderId destinationFolderId)
        {
            Service.Call("Move", Id.UniqueId, Service.IdOf(destinationFolderId));
        }

        public void Send()
        {
            Compose(Service, Subject, Body, ToRecipients, CcRecipients, new MimeEntity[0], null);
        }

        public ResponseMessage CreateForward()
        {
            return new ResponseMessage(this, true, false);
        }

        public ResponseMessage CreateReply(bool replyAll)
        {
            return new ResponseMessage(this, false, replyAll);
        }

        internal MimeMessage Mime
        {
            get { return mime; }
        }

        /// <summary>
        /// Composes the message into MIME and hands it to the server, which sets From and delivers it.
        /// </summary>
        internal static void Compose(ExchangeService service, string subject, MessageBody body, IEnumerable<EmailAddress> to, IEnumerable<EmailAddress> cc, IEnumerable<MimeEntity> attachments, string inReplyTo)
        {
            var message = new MimeMessage { Subject = subject ?? "", InReplyTo = inReplyTo };
            message.To.AddRange(to.Select(x => new MailboxAddress(x.Name, x.Address)));
            message.Cc.AddRange(cc.Select(x => new MailboxAddress(x.Name, x.Address)));
            var builder = new BodyBuilder();
            if (body?.BodyType == BodyType.HTML)
                builder.HtmlBody = body.Text;
            else
                builder.TextBody = body?.Text ?? "";
            foreach (MimeEntity attachment in attachments)
                builder.Attachments.Add(attachment);
            message.Body = builder.ToMessageBody();
            var stream = new MemoryStream();
            message.WriteTo(stream);
            service.Call("Send", System.Convert.ToBase64String(stream.ToArray()));
        }
    }

    /// <summary>
    /// A forward or reply of an original message, composed when it is sent.
    /// </summary>
    public class ResponseMessage
    {
        private readonly EmailMessage original;
        private readonly bool forward;
        private readonly bool replyAll;

        internal ResponseMessage(EmailMessage original, bool forward, bool replyAll)
        {
            this.original = original;
            this.forward = forward;
            this.replyAll = replyAll;
        }

        public string Subject { get; set; }

        public MessageBody BodyPrefix { get; set; }

        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();

        public void Send()
        {
            MessageBody prefix = BodyPrefix ?? new MessageBody(original.Body.BodyType, "");
            string text = original.Body.Text;
            if (original.Body.BodyType != prefix.BodyType)
                text = prefix.BodyType == BodyType.HTML ? WebUtility.HtmlEncode(text) : original.TextBody;
            var body = new MessageBody(prefix.BodyType, prefix.Text + text);
            var to = new List<EmailAddress>(ToRecipients);
            var cc = new List<EmailAddress>();
            if (!forward)
            {
                to.Insert(0, original.From);
                if (replyAll)
                {
                    to.AddRange(original.ToRecipients);
                    cc.AddRange(original.CcRecipients);
                }
            }
            EmailMessage.Compose(original.Service, Subject ?? (forward ? "FW: " : "RE: ") + original.Subject, body, to, cc,
                forward ? original.Mime.Attachments : new MimeEntity[0], forward ? null : original.Mime.MessageId);
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public EmailAddress(string name, string smtpAddress)
        {
            Name = name;
            Address = smtpAddress;
        }

        public string Name { get; }

        public string Address { get; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        public void Add(string smtpAddress)
        {
            Add(new EmailAddress(smtpAddress));
        }
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }

        public string Text { get; }

        public static implicit operator string(MessageBody messageBody)
        {
            return messageBody?.Text;
        }
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }

        public string CharacterSet { get; }

        public byte[] Content { get; }
    }

    public class Attachment
    {
        internal Attachment(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class FileAttachment : Attachment
    {
        private readonly byte[] content;

        internal FileAttachment(string name, byte[] content) : base(name)
        {
            this.content = content;
        }

        public void Load(string fileName)
        {
            File.WriteAllBytes(fileName, content);
        }
    }

    public class AttachmentCollection : List<Attachment>
    {
    }
}
