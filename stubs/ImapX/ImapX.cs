// Stand-in for the ImapX library, which no registry serves: only the members that OpenPop's
// ClsImap calls, doing the IMAP work through MailKit.
using System;
using System.Collections.Generic;
using System.IO;
using MailKit;
using MailKit.Search;
using MimeKit;

namespace ImapX
{
    public class ImapClient
    {
        private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();
        private readonly String host;
        private readonly int port;
        private readonly Boolean useSsl;

        public ImapClient(String host, int port, Boolean useSsl)
        {
            this.host = host;
            this.port = port;
            this.useSsl = useSsl;
        }

        public Boolean Connection()
        {
            client.Connect(host, port, useSsl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.None);
            return client.IsConnected;
        }

        public Boolean LogIn(String user, String password)
        {
            try
            {
                client.Authenticate(user, password);
            }
            catch (MailKit.Security.AuthenticationException)
            {
                return false;
            }
            return client.IsAuthenticated;
        }

        public FolderCollection Folders
        {
            get { return new FolderCollection(ImapException.Call(() => client.GetFolder(client.PersonalNamespaces[0]).GetSubfolders())); }
        }

        public void Disconnect()
        {
            client.Disconnect(true);
        }
    }

    public class ImapException : Exception
    {
        public ImapException(String message, Exception inner) : base(message, inner)
        {
        }

        // Runs a request to the server and turns its refusal into an ImapException.
        internal static T Call<T>(Func<T> request)
        {
            try
            {
                return request();
            }
            catch (Exception ex) when (ex is CommandException || ex is FolderNotFoundException || ex is MessageNotFoundException)
            {
                throw new ImapException(ex.Message, ex);
            }
        }
    }

    public class FolderCollection : List<Folder>
    {
        internal FolderCollection(IEnumerable<IMailFolder> folders)
        {
            foreach (IMailFolder folder in folders)
                Add(new Folder(folder));
        }

        public Folder this[String name]
        {
            get
            {
                Folder folder = Find(f => f.Name == name);
                if (folder == null)
                    throw new ImapException("Folder not found: " + name, null);
                return folder;
            }
        }
    }

    public class Folder
    {
        private readonly IMailFolder folder;

        internal Folder(IMailFolder folder)
        {
            this.folder = folder;
        }

        public String Name
        {
            get { return folder.Name; }
        }

        public FolderCollection SubFolder
        {
            get { return new FolderCollection(ImapException.Call(() => folder.GetSubfolders())); }
        }

        public MessageCollection Messages
        {
            get
            {
                MessageCollection messages = new MessageCollection();
                foreach (UniqueId uid in ImapException.Call(() => Open(folder).Search(SearchQuery.All)))
                    messages.Add(new Message(folder, uid));
                return messages;
            }
        }

        internal static IMailFolder Open(IMailFolder folder)
        {
            if (!folder.IsOpen)
                folder.Open(FolderAccess.ReadOnly);
            return folder;
        }
    }

    public class MessageCollection : List<Message>
    {
    }

    public class Message
    {
        private readonly IMailFolder folder;
        private readonly UniqueId uid;

        public Message()
        {
        }

        internal Message(IMailFolder folder, UniqueId uid)
        {
            this.folder = folder;
            this.uid = uid;
        }

        public HeaderList Headers { get; private set; }

        public List<MailAddress> From { get; private set; }

        public String Subject { get; private set; }

        public MessageContent TextBody { get; private set; }

        public List<Attachment> Attachments { get; private set; }

        public void ProcessHeader()
        {
            Load(new MimeMessage(ImapException.Call(() => Folder.Open(folder).GetHeaders(uid))));
        }

        public void Process()
        {
            MimeMessage message = ImapException.Call(() => Folder.Open(folder).GetMessage(uid));
            Load(message);
            TextBody = new MessageContent { TextData = message.TextBody };
            Attachments = new List<Attachment>();
            foreach (MimeEntity entity in message.Attachments)
                if (entity is MimePart part)
                    Attachments.Add(new Attachment(part));
        }

        private void Load(MimeMessage message)
        {
            Headers = message.Headers;
            Subject = message.Subject;
            From = new List<MailAddress>();
            foreach (MailboxAddress mailbox in message.From.Mailboxes)
                From.Add(new MailAddress { Address = mailbox.Address });
        }
    }

    public class MailAddress
    {
        public String Address { get; set; }
    }

    public class MessageContent
    {
        public String TextData { get; set; }
    }

    public class Attachment
    {
        private readonly MimePart part;

        internal Attachment(MimePart part)
        {
            this.part = part;
        }

        public String FileName
        {
            get { return part.FileName; }
        }

        public void SaveFile(String path)
        {
            using (FileStream file = File.Create(path + FileName))
                part.Content.DecodeTo(file);
        }
    }
}
