/*
 * Wraps one Exchange EmailMessage for callers that read mail and act on it. The constructor copies
 * the sender, recipients, display strings and read state into settable properties. Each value is
 * read through a helper that substitutes a default when reading it throws, while subject, bodies,
 * date and attachments are read from Instance on every access. Actions go through Instance and its
 * service: IsSeen and Delete change the server copy, MoveToFolder resolves a folder path the same
 * way as ClassMain.GetMailMessages, and the save methods write the MIME content or attachments to
 * disk. The void methods catch and ignore every exception, while the string-returning ones return
 * an empty string on success and the error text otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Microsoft.Exchange.WebServices.Data;

namespace EWShelpers
{
    public class MailMessage
    {
        #region " public свойства "

        /// <summary>
        /// Оригинальное письмо
        /// </summary>
        public EmailMessage Instance
        {
            get { return _instance; }
        }
        /// <summary>
        /// Set once by the constructor. Every read-through property and every action goes through
        /// it.
        /// </summary>
        private readonly EmailMessage _instance = null;

        /// <summary>
        /// Уникальный идентификатор письма
        /// </summary>
        public ItemId UniqueId { get; set; } = new ItemId();

        /// <summary>
        /// Папка
        /// </summary>
        public string Folder { get; set; } = "";

        /// <summary>
        /// Кто оправил
        /// </summary>
        public EmailAddress From { get; set; } = null;

        /// <summary>
        /// Кто оправил
        /// </summary>
        public EmailAddress Sender { get; set; } = null;

        /// <summary>
        /// Кому
        /// </summary>
        public EmailAddress To { get; set; } = null;

        /// <summary>
        /// Получатели
        /// </summary>
        public List<EmailAddress> ToRecipients { get; set; } = new List<EmailAddress>();

        /// <summary>
        /// Получатели копии
        /// </summary>
        public List<EmailAddress> CcRecipients { get; set; } = new List<EmailAddress>();

        /// <summary>
        /// Получатели как текст
        /// </summary>
        public string DisplayTo { get; set; } = "";

        /// <summary>
        /// Получатели копии как текст
        /// </summary>
        public string DisplayCc { get; set; } = "";

        /// <summary>
        /// Признак прочтения письма
        /// </summary>
        public bool _IsSeen = false;

        /// <summary>
        /// Список всех сохраняемых файлов при сохранении вложений
        /// </summary>
        public List<string> AttachmentFiles = new List<string>();

        #endregion

        #region " Constructor "

        /// <summary>
        /// Создает новый класс MailMessage из EmailMessage
        /// </summary>
        /// <param name="message"></param>
        public MailMessage(EmailMessage message)
        {
            // The wrapped message is kept as given, so the actions below act on this same object.
            _instance = message;

            // Unlike the values below, RootItemId is read without a fallback, so if reading it
            // throws, the exception leaves the constructor.
            UniqueId = Instance.RootItemId;

            // From and Sender become null when reading them throws, so one unreadable property
            // does not stop the whole wrapper from being built.
            From = GetValue(() => Instance.From, null);
            Sender = GetValue(() => Instance.Sender, null);

            // Достаем адреса получателей
            ToRecipients = GetAddresses(() => Instance.ToRecipients);
            CcRecipients = GetAddresses(() => Instance.CcRecipients);
            // To is only the first To recipient, or null when there are none.
            To = ToRecipients.FirstOrDefault();
            DisplayTo = GetValue(() => Instance.DisplayTo, "");
            DisplayCc = GetValue(() => Instance.DisplayCc, "");

            // The read state is captured once here. IsSeen reports this copy, and later
            // server-side changes are not seen.
            _IsSeen = GetValue(() => Instance.IsRead, false);
        }

        /// <summary>
        /// Calls the getter and returns defaultValue if it throws, so a property that cannot be
        /// read yields the default.
        /// </summary>
        private static T GetValue<T>(Func<T> getter, T defaultValue)
        {
            try
            {
                return getter();
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Copies the collection into a new list. A null collection or a throwing getter gives an
        /// empty list, so ToRecipients and CcRecipients are not null right after construction.
        /// </summary>
        private static List<EmailAddress> GetAddresses(Func<EmailAddressCollection> getter)
        {
            var result = new List<EmailAddress>();
            try
            {
                var collection = getter();
                if (collection != null)
                    result.AddRange(collection);
            }
            catch
            {
            }
            return result;
        }

        #endregion

        #region " property "

        /// <summary>
        /// Уникальный ID письма в Exchange
        /// </summary>
        public string ID
        {
            // Reads the id from Instance on each call, not from UniqueId, so reassigning UniqueId
            // does not change the file name used by SaveMessage.
            get { return Instance.RootItemId.UniqueId; }
        }

        /// <summary>
        /// Объединение ToRecipients и CcRecipients
        /// </summary>
        public List<EmailAddress> AllRecipients
        {
            // Builds a new list on each call, with To recipients first and then Cc; duplicates are
            // kept.
            get { return ToRecipients.Concat(CcRecipients).ToList(); }
        }

        /// <summary>
        /// Получить список получателей
        /// </summary>
        public string ToAddresses
        {
            get { return JoinAddresses(ToRecipients); }
        }

        /// <summary>
        /// Получить список копии получателей
        /// </summary>
        public string CcAddresses
        {
            get { return JoinAddresses(CcRecipients); }
        }

        /// <summary>
        /// Получить список всех получателей
        /// </summary>
        public string AllAddresses
        {
            // Uses AllRecipients, so an address that is in both To and Cc appears twice.
            get { return JoinAddresses(AllRecipients); }
        }

        /// <summary>
        /// Тема сообщения
        /// </summary>
        public string Subject
        {
            // Subject and the members below read Instance on each access and are not copied, so
            // they change together with the wrapped message.
            get { return Instance.Subject; }
        }

        /// <summary>
        /// Тело письма
        /// </summary>
        public string Body
        {
            // Returns the plain-text form of the body, while HtmlBody returns Body in whatever
            // format it was loaded.
            get { return Instance.TextBody; }
        }

        /// <summary>
        /// Тело письма
        /// </summary>
        public string HtmlBody
        {
            get { return Instance.Body; }
        }

        /// <summary>
        /// Дата и время письма
        /// </summary>
        public DateTime Date
        {
            get { return Instance.DateTimeReceived; }
        }

        /// <summary>
        /// Признак наличия вложений
        /// </summary>
        public bool IsAttachments
        {
            // A null Attachments collection counts as no attachments; CountAttachments treats it
            // the same way and returns 0.
            get { return Instance.Attachments != null && Instance.Attachments.Count > 0; }
        }

        /// <summary>
        /// Количество вложений
        /// </summary>
        public int CountAttachments
        {
            get { return Instance.Attachments != null ? Instance.Attachments.Count : 0; }
        }

        /// <summary>
        /// Получить вложения
        /// </summary>
        public AttachmentCollection Attachments
        {
            get { return Instance.Attachments; }
        }

        /// <summary>
        /// Признак прочтения сообщения
        /// </summary>
        public bool IsSeen
        {
            get
            {
                return _IsSeen;
            }
            set
            {
                // The local flag changes first and stays changed even when SetSeen fails, because
                // SetSeen ignores server errors; after a failed update the getter can disagree
                // with the server.
                _IsSeen = value;
                SetSeen( value );
            }
        }

        private static string JoinAddresses(List<EmailAddress> addresses)
        {
            return string.Join("; ", addresses
                .Where(x => x != null && !string.IsNullOrEmpty(x.Address))
                .Select(x => x.Address));
        }

        public override string ToString()
        {
            return string.Format( "{0} : {1} : {2}", From != null ? From.Address : "", Subject, CountAttachments );
        }

        #endregion

        #region " method "
        /// <summary>
        /// Установить состояние Прочитано/не прочитано
        /// </summary>
        /// <param name="isseen"></param>
        private void SetSeen( bool isseen )
        {
            try
            {
                // The flag is saved at once with Update. AutoResolve asks the server to settle
                // conflicting changes automatically, and any exception is ignored.
                Instance.IsRead = isseen;
                Instance.Update( ConflictResolutionMode.AutoResolve );
            }
            catch { }
        }

        /// <summary>
        /// Удалить письмо
        /// </summary>
        public void Delete()
        {
            try
            {
                // The message is moved to Deleted Items rather than removed for good, and the
                // caller gets no sign of failure.
                Instance.Delete( DeleteMode.MoveToDeletedItems );
            }
            catch { }
        }

        /// <summary>
        /// Переместить в папку
        /// </summary>
        /// <param name="FolderName">Название папки "Inbox\MyChild".</param>
        public string MoveToFolder( string FolderName )
        {
            // Uses the same path syntax as ClassMain.GetMailMessages, but errors are returned as
            // text instead of being stored. The service comes from the wrapped message, so a
            // message without a usable service falls into the catch below and returns its
            // exception text.
            try
            {
                Folder rootFolder = null;
                FolderId foundFolder;

                // Finds the folder.
                if ( FolderName.ToLower().StartsWith( "shared:" ) )
                {
                    string sharedMail = FolderName.Substring( "shared:".Length );
                    FolderName = "";

                    // Get folder name
                    if ( sharedMail.Contains( ":::" ) )
                    {
                        // Only the first two non-empty ":::" pieces count: the mailbox first, then
                        // the folder path.
                        string[] sharedMailParts = sharedMail.Split( new string[] { ":::" }, StringSplitOptions.RemoveEmptyEntries );
                        sharedMail = sharedMailParts[0];
                        if ( sharedMailParts.Length >= 2 )
                        {
                            FolderName = sharedMailParts[1].Trim();
                        }
                    }

                    if ( !IsValidEmail( sharedMail ) )
                    {
                        return $"Shared mail {sharedMail} is not valid.";
                    }

                    // Without a path, the shared mailbox's Inbox is the destination; with a path,
                    // the walk starts at that mailbox's top-of-store folder.
                    if ( FolderName.Length == 0 )
                    {
                        FolderId MyFolder = new FolderId( WellKnownFolderName.Inbox, new Mailbox( sharedMail ) );
                        rootFolder = Microsoft.Exchange.WebServices.Data.Folder.Bind( Instance.Service, MyFolder );
                    }
                    else
                    {
                        FolderId MyFolder = new FolderId( WellKnownFolderName.MsgFolderRoot, new Mailbox( sharedMail ) );
                        rootFolder = Microsoft.Exchange.WebServices.Data.Folder.Bind( Instance.Service, MyFolder );
                    }
                }
                else
                {
                    // For the signed-in mailbox the walk starts at the top-of-store folder, so a
                    // blank FolderName moves the message there.
                    rootFolder = Microsoft.Exchange.WebServices.Data.Folder.Bind( Instance.Service, WellKnownFolderName.MsgFolderRoot );
                }


                if ( rootFolder == null )
                {
                    return "Error get root folder.";
                }
                else
                    rootFolder.Load();

                FolderName = FolderName.Trim();
                foundFolder = rootFolder.Id;
                if ( FolderName.Length > 0 )
                {
                    Folder NextFolder = rootFolder;
                    // Levels are separated by backslashes and empty segments are skipped. Each
                    // level matches DisplayName exactly and case-sensitively, among at most 100
                    // child folders.
                    string[] folders = FolderName.Split( new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries );
                    foreach ( var fname in folders )
                    {
                        try
                        {
                            NextFolder = NextFolder.FindFolders( new FolderView( 100 ) ).FirstOrDefault( x => x.DisplayName == fname );

                            // The error below then names the trimmed path that was requested, not
                            // the level that was missing.
                            if ( NextFolder == null )
                            {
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

                if ( foundFolder == null )
                {
                    return $"Could not find folder {FolderName}.";
                }

                // The move happens on the server, and an empty string signals success.
                Instance.Move( foundFolder );
                return "";

            }
            catch ( Exception ex )
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Performs the same check as ClassMain.IsValidEmail: the trimmed text must not end in a
        /// dot and must parse to exactly itself, so only bare addresses pass.
        /// </summary>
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
        /// Получить MimeContent
        /// </summary>
        /// <returns></returns>
        private MimeContent GetMimeContent()
        {
            try
            {
                // Asks the server for MimeContent alone, because the first-class property set used
                // by GetMailMessages does not include it.
                EmailMessage message = EmailMessage.Bind( Instance.Service, Instance.Id, new PropertySet( ItemSchema.MimeContent ) );
                return message.MimeContent;
            }
            catch
            {
                // If that request fails, for example when the message has no reachable server, the
                // MIME content already on the object is used; null means neither source worked.
                try
                {
                    return Instance.MimeContent;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Сохранить письмо как EML файл. Имя файла будет сохранено из ID. 
        /// </summary>
        /// <param name="pathname">Путь для сохранения файла</param>
        public void SaveMessage( string pathname )
        {
            try
            {
                // The file name is the item id with invalid characters removed, plus ".eml",
                // placed in pathname, and an existing file with that name is overwritten. Unlike
                // SaveMessageAs, this method does not create the directory, so a missing directory
                // makes the save fail with no sign to the caller.
                string FilenameEml = System.IO.Path.Combine( pathname, RemoveInvalidFilenameCharacters( ID ) + ".eml" );
                MimeContent contentMail = GetMimeContent();
                // Without MIME content nothing is written and no file is created.
                if ( contentMail == null ) return;
                using ( System.IO.FileStream mailFile = new System.IO.FileStream( FilenameEml, FileMode.Create ) )
                {
                    mailFile.Write( contentMail.Content, 0, contentMail.Content.Length );
                }
            }
            catch { }
        }

        /// <summary>
        /// Сохранить письмо как EML файл.
        /// </summary>
        /// <param name="filename">Полный путь к файлу</param>
        public void SaveMessageAs( string filename )
        {
            try
            {
                MimeContent contentMail = GetMimeContent();
                if ( contentMail == null ) return;

                try
                {
                    // Creating the directory and deleting an old file are each best-effort. A bare
                    // file name has an empty directory part, whose failure is ignored, and the
                    // file is then written relative to the working directory.
                    Directory.CreateDirectory( Path.GetDirectoryName( filename ) );
                }
                catch { }

                try
                {
                    File.Delete( filename );
                }
                catch { }


                using ( System.IO.FileStream mailFile = new System.IO.FileStream( filename, FileMode.Create ) )
                {
                    mailFile.Write( contentMail.Content, 0, contentMail.Content.Length );
                }
            }
            catch { }
        }

        /// <summary>
        /// Сохранить все вложения сообщения
        /// </summary>
        /// <param name="pathname">Каталог куда сохранять файлы</param>
        public string SaveAttachments( string pathname )
        {
            // An empty filter lets every attachment pass.
            return SaveAttachmentsWithFilter(pathname, "");
        }

        /// <summary>
        /// Сохранить все вложения сообщения
        /// </summary>
        /// <param name="pathname">Каталог куда сохранять файлы</param>
        /// <param name="filter">Regex filter, empty - all files. Example: ^(?!image\d{8}\.png$).*</param>
        public string SaveAttachmentsWithFilter( string pathname, string filter )
        {
            try
            {
                // AttachmentFiles is reset on each call and then lists only the paths actually
                // written, so after an error it holds the files saved before that error.
                AttachmentFiles.Clear();

                foreach ( Attachment attachment in Instance.Attachments )
                {
                    string sourceFileName = attachment.Name;
                    bool filterOk = false;
                    if ( filter.Length == 0 )
                    {
                        filterOk = true;
                    }
                    else
                    {
                        // The filter is a case-insensitive regex that can match anywhere in the
                        // name unless it is anchored. With ^(?!image\d{8}\.png$).* a name such as
                        // image12345678.png is excluded, while report.pdf is saved.
                        filterOk = Regex.IsMatch(sourceFileName, filter, RegexOptions.IgnoreCase );
                    }

                    if ( filterOk )
                    {
                        // Invalid characters are removed from the name first. If the target
                        // exists, a counter goes before the extension, giving report.pdf, then
                        // report (1).pdf, then report (2).pdf, and because each file is written
                        // before the next attachment is handled, attachments with the same name
                        // get separate files.
                        string destFileName = System.IO.Path.Combine( pathname, RemoveInvalidFilenameCharacters( sourceFileName ) );
                        string srcDestFileName = destFileName;
                        int n = 1;
                        while ( File.Exists( destFileName ) )
                        {
                            destFileName = System.IO.Path.Combine( pathname, Path.GetFileNameWithoutExtension( srcDestFileName ) + string.Format( " ({0})", n++ ) + Path.GetExtension( srcDestFileName ) );
                        }

                        FileAttachment fileAttachment = attachment as FileAttachment;

                        // Attachments that are not files, such as embedded items, are not written
                        // and not added to AttachmentFiles.
                        if ( fileAttachment != null )
                        {
                            // Load with a path writes the attachment's content to that file.
                            fileAttachment.Load( destFileName );
                            AttachmentFiles.Add( destFileName );
                        }
                    }
                }

                return "";
            }
            catch ( Exception ex )
            {
                // The first failing attachment stops the loop, and files written before it stay on
                // disk.
                return ex.Message;
            }
        }

        /// <summary>
        /// Сохранить вложение из сообщения
        /// </summary>
        /// <param name="filename">Полный путь к файлу</param>
        /// <param name="index">Индекс вложения в письме, идёт с 0</param>
        /// <returns></returns>
        public string SaveAttachmentAs( string filename, int index )
        {
            try
            {
                // Only the upper bound is checked here. A negative index throws from the indexer,
                // and its text is returned.
                if ( index >= Instance.Attachments.Count )
                {
                    return "Index out of range";
                }
                // An attachment that is not a file, such as an attached item, cannot be written to
                // a path and gives an error string instead.
                FileAttachment fileAttachment = Instance.Attachments[index] as FileAttachment;
                if ( fileAttachment == null )
                {
                    return "Attachment is not a file";
                }

                try
                {
                    // As in SaveMessageAs, creating the directory and removing an existing file
                    // are best-effort; a failure there only shows up when Load writes the file.
                    Directory.CreateDirectory( Path.GetDirectoryName( filename ) );
                }
                catch { }
                try
                {
                    File.Delete( filename );
                }
                catch { }

                fileAttachment.Load( filename );

                return "";
            }
            catch ( Exception ex )
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Удаляет недопустимые символы из имени файла.
        /// </summary>
        /// <param name="filename"> Оригинальное имя файла. </param>
        /// <returns> Отфильтрованное имя файла. </returns>
        private static string RemoveInvalidFilenameCharacters( string filename )
        {
            // Removes characters rather than replacing them, and returns null or empty input
            // unchanged. Besides the platform's invalid path and file name characters, it strips #
            // % & ~ { } and the path-list separator, so "Q1: plan/draft?.docx" becomes "Q1
            // plandraft.docx".
            if ( !string.IsNullOrEmpty( filename ) )
            {
                List<char> invalidChars = new List<char>();
                invalidChars.AddRange( "\"#%&*/:<>?\\{|}~".ToCharArray() );
                invalidChars.AddRange( System.IO.Path.GetInvalidPathChars() );
                invalidChars.AddRange( System.IO.Path.GetInvalidFileNameChars() );
                invalidChars.AddRange( new char[] { System.IO.Path.PathSeparator, System.IO.Path.AltDirectorySeparatorChar } );

                for ( int i = 0; i < invalidChars.Count; i++ )
                {
                    filename = filename.Replace( invalidChars[i].ToString(), string.Empty );
                }
            }

            return filename;
        }

        #endregion
    }
}
