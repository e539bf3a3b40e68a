/*
 * Connects to an Exchange server through the EWS Managed API and provides helpers that read,
 * compose, forward and reply to mail. Initialize must run first. It builds the shared Service
 * field, which GetMailMessages, NewMessage and the messages bound by GetMailMessages use for all
 * later server calls. GetMailMessages resolves a folder path, optionally in a shared mailbox,
 * lists the items there and wraps each one in MailMessage; its failures return null and leave the
 * reason in LastError, while Initialize returns its error text directly. The reply and forward
 * helpers only build ResponseMessage objects, and sending them is left to the caller, while
 * LoadFileEml builds a MailMessage from an .eml file without contacting a server.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Exchange.WebServices.Data;

namespace EWShelpers
{
    public class ClassMain : IDisposable
    {

        #region " private public "

        /// <summary>
        /// Объект работы с Exchange
        /// </summary>
        public ExchangeService Service = null;

        /// <summary>
        /// Хранит последнюю ошибку класса
        /// </summary>
        public string LastError { get; set; } = "";

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// Инициализирует связь с Exchange сервером
        /// </summary>
        /// <param name="Server">Адрес listener'a. Например: https://mail.example/EWS/Exchange.asmx или https://mail.example/</param>
        /// <param name="Username">Имя пользователя необязательно:  например, domain\user или user@mail.example</param>
        /// <param name="Password">Пароль необязательно</param>
        public string Initialize ( string Version, string Server, string Domain, string Username, string Password )
        {
            // Any exception becomes the returned message, whether it comes from a Server that is
            // not a valid URI, a null argument or the test call; an empty string means success.
            try
            {
                // Version is compared as exact, case-sensitive text. Any other value, including
                // null, keeps the default Exchange2007_SP1, so "exchange2016" also ends up as
                // Exchange2007_SP1.
                ExchangeVersion version = ExchangeVersion.Exchange2007_SP1;
                if ( Version == "Exchange2016" ) version = ExchangeVersion.Exchange2016;
                if ( Version == "Exchange2015" ) version = ExchangeVersion.Exchange2015;
                if ( Version == "Exchange2013_SP1" ) version = ExchangeVersion.Exchange2013_SP1;
                if ( Version == "Exchange2013" ) version = ExchangeVersion.Exchange2013;
                if ( Version == "Exchange2010_SP2" ) version = ExchangeVersion.Exchange2010_SP2;
                if ( Version == "Exchange2010_SP1" ) version = ExchangeVersion.Exchange2010_SP1;
                if ( Version == "Exchange2007_SP1" ) version = ExchangeVersion.Exchange2007_SP1;

                // Service is replaced on every call and stays assigned even if a later step
                // throws, so after a failed Initialize it is no longer null.
                Service = new ExchangeService( version );

                // Credentials are set only when a user name or a password is given; when both are
                // empty the service keeps whatever credentials it has by default.
                if (Username.Length > 0 || Password.Length > 0)
                {
                    if (Domain.Length > 0) Username = Domain + "\\" + Username;
                    Service.Credentials = new System.Net.NetworkCredential(Username, Password);
                }

                Uri serverUri = new Uri(Server);
                if (serverUri.AbsolutePath == "/") Server = Server.TrimEnd('/') + "/EWS/Exchange.asmx";

                Service.Url = new Uri(Server);

                //test connection
                Service.FindFolders(WellKnownFolderName.Root,
                         new SearchFilter.IsGreaterThan(FolderSchema.TotalCount, 0),
                         new FolderView(10));

                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Получить список писем в папке
        /// </summary>
        /// <param name="FolderName">Название папки "Inbox\MyChild".</param>
        /// <param name="Count">Количество писем</param>
        /// <param name="OnlyUnread">Прочитанные или не прочитанные</param>
        /// <param name="SetReaded">Установить прочитанным письма</param>
        public List<MailMessage> GetMailMessages( string FolderName, int Count, bool OnlyUnread, bool SetReaded )
        {
            // Without Initialize there is no service to query. Like every failure below, this
            // returns null and records the reason in LastError, which is not cleared when a later
            // call succeeds.
            if ( Service == null )
            {
                LastError = "Not initialized";
                return null;
            }

            try
            {
                List<MailMessage> MailMessages = new List<MailMessage>();
                // A Count of zero or less falls back to 10; a positive value caps how many items
                // are requested from the server.
                if ( Count <= 0 ) Count = 10;

                Folder rootFolder = null;
                FolderId foundFolder;

                if ( FolderName.ToLower().StartsWith( "shared:" ) )
                {
                    string sharedMail = FolderName.Substring( "shared:".Length );
                    FolderName = "";
                    // Get folder name
                    if ( sharedMail.Contains( ":::" ) )
                    {
                        string[] sharedMailParts = sharedMail.Split( new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries );
                        sharedMail = sharedMailParts[0];
                        if ( sharedMailParts.Length >= 2 )
                        {
                            FolderName = sharedMailParts[1].Trim();
                        }
                    }
                    // The mailbox text must be a bare address, as checked by IsValidEmail, before
                    // any server call is made.
                    if ( !IsValidEmail( sharedMail ) )
                    {
                        LastError = $"Shared mail {sharedMail} is not valid.";
                        return null;
                    }
                    // With no path, the shared mailbox's Inbox itself is the target. With a path,
                    // the walk starts at that mailbox's top-of-store folder, so the path normally
                    // begins with "Inbox".
                    if ( FolderName.Length == 0 )
                    {
                        FolderId MyFolder = new FolderId( WellKnownFolderName.Inbox, new Mailbox( sharedMail ) );
                        rootFolder = Folder.Bind( Service, MyFolder );
                    }
                    else
                    {
                        FolderId MyFolder = new FolderId( WellKnownFolderName.MsgFolderRoot, new Mailbox( sharedMail ) );
                        rootFolder = Folder.Bind( Service, MyFolder );
                    }
                }
                else
                {
                    // For the signed-in mailbox the walk always starts at the top-of-store folder,
                    // so an empty FolderName lists that folder itself and not the Inbox.
                    rootFolder = Folder.Bind( Service, WellKnownFolderName.MsgFolderRoot );
                }

                if ( rootFolder == null )
                {
                    LastError = "Error get root folder.";
                    return null;
                }
                else
                    rootFolder.Load();

                FolderName = FolderName.Trim();
                // foundFolder starts at the root, so an empty path keeps the root, or the shared
                // Inbox, as the target.
                foundFolder = rootFolder.Id;
                if ( FolderName.Length > 0 )
                {
                    Folder NextFolder = rootFolder;
                    // A backslash separates levels and empty segments are skipped, so
                    // "\Inbox\\Sub\" walks to Inbox and then to Sub.
                    string[] folders = FolderName.Split( new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );
                    foreach ( var fname in folders )
                    {
                        try
                        {
                            // Each level is matched by exact, case-sensitive DisplayName equality,
                            // checking at most the first 100 child folders returned.
                            NextFolder = NextFolder.FindFolders( new FolderView( 100 ) ).FirstOrDefault( x => x.DisplayName == fname );

                            if ( NextFolder == null )
                            {
                                // A missing level ends the search, and the whole path is
                                // reported as not found.
                                foundFolder = null;
                                break;
                            }
                            foundFolder = NextFolder.Id;
                        }
                        catch
                        {
                            // A level that cannot be read ends the search, so no later level is
                            // matched one level too high.
                            foundFolder = null;
                            break;
                        }
                    }
                }

                // The error text shows only the trimmed path, without the shared mailbox part.
                if ( foundFolder == null )
                {
                    LastError = $"Could not find folder {FolderName}.";
                    return null;
                }

                SearchFilter searchFilter = null;
                // A null filter lists all items; OnlyUnread limits the search to items whose
                // IsRead is false.
                if ( OnlyUnread )
                {
                    searchFilter = new SearchFilter.IsEqualTo( EmailMessageSchema.IsRead, false );
                }
                else
                {
                    searchFilter = null;
                }

                // Count limits the page requested from the server. Non-mail items are skipped
                // below, so the returned list can be shorter than Count.
                FindItemsResults<Item> findResults = Service.FindItems(foundFolder, searchFilter, new ItemView( Count ) );

                foreach ( var item in findResults )
                {
                    // Items that are not EmailMessage are skipped. Each kept item is then bound
                    // again with its first-class properties plus Attachments, which costs one
                    // extra server request per message and lets the wrapper reach its attachments.
                    if ( !( item is EmailMessage ) ) continue;

                    // Read message
                    var message = EmailMessage.Bind( Service, new ItemId( item.Id.ToString() ), new PropertySet( BasePropertySet.FirstClassProperties, ItemSchema.Attachments ) );


                    MailMessage newMessage = new MailMessage( message );
                    // Setting IsSeen writes the read flag back to the server at once. MailMessage
                    // ignores a failed update, so the message is added to the list either way.
                    if ( SetReaded ) newMessage.IsSeen = true;
                    MailMessages.Add( newMessage );
                }
                return MailMessages;
            }
            catch ( Exception ex )
            {
                // Any server or parsing failure, including a null FolderName, ends with null and
                // the exception text in LastError.
                LastError = ex.Message;
            }
            return null;
        }

        private bool IsValidEmail( string email )
        {
            string trimmedEmail = email.Trim();

            if ( trimmedEmail.EndsWith( "." ) )
            {
                return false;
            }
            try
            {
                var addr = new System.Net.Mail.MailAddress( email );
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Создает новое сообщение
        /// </summary>
        /// <param name="MailTo">Кому</param>
        /// <param name="MailSubject">Тема</param>
        /// <param name="MailBody">Сообщение</param>
        public EmailMessage NewMessage( string MailTo, string MailSubject, string MailBody, bool IsBodyHtml )
        {
            // Create the email message and set properties on it
            EmailMessage message = new EmailMessage( Service );
            // The message is only built here against Service. It is neither saved nor sent;
            // sending it is left to the caller.
            message.Subject = MailSubject;
            // IsBodyHtml chooses how Exchange treats MailBody; the text itself is passed through
            // unchanged.
            if ( IsBodyHtml )
            {
                message.Body = new MessageBody( BodyType.HTML, MailBody );
            }
            else
            {
                message.Body = new MessageBody( BodyType.Text, MailBody );
            }

            // Add recipients - separated by ;
            string[] addressTo = MailTo.Split( new char[] { ';' } );
            foreach ( string To in addressTo )
            {
                if ( !string.IsNullOrEmpty( To.Trim() ) )
                {
                    message.ToRecipients.Add( To.Trim() );
                }
            }
            return message;
        }

        /// <summary>
        /// Создает пересылку письма
        /// </summary>
        /// <param name="Mail">Оригинальное письмо</param>
        /// <param name="MailTo">Кому</param>
        /// <param name="MailSubject">Тема</param>
        /// <param name="MailBody">Сообщение</param>
        public ResponseMessage CreateForward( EmailMessage Mail, string MailTo, string MailSubject, string MailBody )
        {
            // The forward is built from the original but not sent. MailBody goes into BodyPrefix,
            // ahead of the forwarded content, and is always treated as HTML, whatever the
            // original's format.
            ResponseMessage message = Mail.CreateForward();
            message.Subject = MailSubject;
            message.BodyPrefix = new MessageBody( BodyType.HTML, MailBody );

            // Add recipients - separated by ;
            string[] addressTo = MailTo.Split( new char[] { ';' } );
            // Recipients are parsed as in NewMessage: split on ';', trimmed, with blank pieces
            // skipped.
            foreach ( string To in addressTo )
            {
                if ( !string.IsNullOrEmpty( To.Trim() ) )
                {
                    message.ToRecipients.Add( To.Trim() );
                }
            }
            return message;
        }

        /// <summary>
        /// Создает новый ответ
        /// </summary>
        /// <param name="Mail">Оригинальное письмо</param>
        /// <param name="ReplyMessage">Ответ</param>
        /// <param name="ReplyAll">Ответить всем</param>
        public ResponseMessage CreateReply( EmailMessage Mail, string ReplyMessage, bool ReplyAll )
        {
            // ReplyAll chooses between replying to the sender only and replying to all recipients;
            // the reply is returned unsent.
            ResponseMessage message = Mail.CreateReply( ReplyAll );

            // HTML is the fallback when the original's body type cannot be read, that is, when
            // Body is null or reading it throws.
            BodyType bodyType = BodyType.HTML;
            try
            {
                if ( Mail.Body != null ) bodyType = Mail.Body.BodyType;
            }
            catch { }

            // The reply text gets a blank-line separator in the matching format, two <br/> tags
            // for HTML or two newlines for plain text, so it stays apart from the quoted original.
            if ( bodyType == BodyType.HTML )
                message.BodyPrefix = new MessageBody( BodyType.HTML, ReplyMessage + "<br/><br/>" );
            else
                message.BodyPrefix = new MessageBody( BodyType.Text, ReplyMessage + Environment.NewLine + Environment.NewLine );

            return message;
        }

        /// <summary>
        /// Загружает EML файл как почтовое сообщение
        /// </summary>
        public MailMessage LoadFileEml( string fileName )
        {
            // Any failure, such as a missing file, returns null without recording a reason.
            try
            {
                byte[] mimeContent;

                using ( System.IO.FileStream fileStream = System.IO.File.OpenRead( fileName ) )
                {
                    // The whole file is read into memory as raw MIME bytes.
                    mimeContent = new byte[fileStream.Length];
                    fileStream.Position = 0;
                    fileStream.Read( mimeContent, 0, (int)fileStream.Length );
                }


                // The message is attached to a new ExchangeService that has no URL or credentials,
                // so it only holds the MIME content locally and is not linked to any server item.
                EmailMessage newMessage = new EmailMessage( new ExchangeService( ExchangeVersion.Exchange2013_SP1 ) ) { MimeContent = new MimeContent( "UTF-8 ", mimeContent ) };
                return new MailMessage( newMessage );
            }
            catch
            {
                return null;
            }
        }
    }
}
