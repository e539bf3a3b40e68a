// Stand-in for the EWS Managed API client (Microsoft.Exchange.WebServices), which no registry
// here serves: the service, folders, views, search filters and schemas that EWShelpers calls.
// Every server call is an HTTP POST of plain text lines to Url; see stubs/ExchangeServer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1, Exchange2015, Exchange2016 }

    public enum WellKnownFolderName { Root, MsgFolderRoot, Inbox }

    public enum BasePropertySet { FirstClassProperties }

    public enum ConflictResolutionMode { AutoResolve }

    public enum DeleteMode { MoveToDeletedItems }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            RequestedServerVersion = requestedServerVersion;
        }

        public ExchangeVersion RequestedServerVersion { get; }

        public ICredentials Credentials { get; set; }

        public Uri Url { get; set; }

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            return new FindFoldersResults(Filter(Folders("FindFolders", IdOf(parentFolderId)), searchFilter, view.PageSize));
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view)
        {
            IEnumerable<Item> items = Call("FindItems", IdOf(parentFolderId)).Select(row => row.Split('\t'))
                .Select(f => new EmailMessage(this) { Id = new ItemId(f[0]), IsRead = bool.Parse(f[1]) });
            return new FindItemsResults<Item>(Filter(items, searchFilter, view.PageSize));
        }

        private static IEnumerable<T> Filter<T>(IEnumerable<T> list, SearchFilter searchFilter, int count)
        {
            // Filtering and the page size are applied on the client after the server has listed
            // the whole folder, with no offset or further page; EWS filters on the server and
            // pages with an offset.
            return list.Where(x => searchFilter == null || searchFilter.Matches(x)).Take(count);
        }

        internal string IdOf(FolderId folderId)
        {
            return folderId.UniqueId ?? Folder.Bind(this, folderId).Id.UniqueId;
        }

        internal IEnumerable<Folder> Folders(params string[] request)
        {
            return Call(request).Select(row => row.Split('\t'))
                .Select(f => new Folder(this, new FolderId(f[0]), f[1], int.Parse(f[2])));
        }

        /// <summary>
        /// Posts the request lines to Url and returns the lines of the answer. A server error
        /// comes back as an exception with the server's text; a 401 or a refused connection as
        /// the WebException itself.
        /// </summary>
        internal string[] Call(params string[] request)
        {
            if (Url == null) throw new InvalidOperationException("The Url property of the ExchangeService is not set.");
            using (var client = new WebClient { Credentials = Credentials, Encoding = Encoding.UTF8 })
            {
                try
                {
                    return client.UploadString(Url, string.Join("\n", request)).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.InternalServerError)
                {
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        throw new InvalidOperationException(reader.ReadToEnd());
                }
            }
        }
    }

    public class Mailbox
    {
        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public string Address { get; }
    }

    public class FolderId
    {
        public FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }

        public string UniqueId { get; }

        public WellKnownFolderName? FolderName { get; }

        public Mailbox Mailbox { get; }

        public static implicit operator FolderId(WellKnownFolderName folderName)
        {
            return new FolderId(folderName, null);
        }
    }

    public class Folder
    {
        internal Folder(ExchangeService service, FolderId id, string displayName, int totalCount)
        {
            Service = service;
            Id = id;
            DisplayName = displayName;
            TotalCount = totalCount;
        }

        public ExchangeService Service { get; }

        public FolderId Id { get; }

        public string DisplayName { get; private set; }

        public int TotalCount { get; private set; }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            return service.Folders("GetFolder", id.UniqueId ?? "", id.FolderName.ToString(), id.Mailbox?.Address ?? "").Single();
        }

        public void Load()
        {
            Folder fresh = Bind(Service, Id);
            DisplayName = fresh.DisplayName;
            TotalCount = fresh.TotalCount;
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            return Service.FindFolders(Id, null, view);
        }
    }

    public class FindFoldersResults : List<Folder>
    {
        internal FindFoldersResults(IEnumerable<Folder> folders) : base(folders)
        {
        }
    }

    public class FindItemsResults<T> : List<T>
    {
        internal FindItemsResults(IEnumerable<T> items) : base(items)
        {
        }
    }

    public class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    public class ItemView
    {
        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }

        public int PageSize { get; }
    }

    /// <summary>
    /// Every Bind loads the whole message, so a property set is only accepted.
    /// </summary>
    public class PropertySet
    {
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
        }

        public PropertySet(params PropertyDefinition[] additionalProperties)
        {
        }
    }

    public class PropertyDefinition
    {
        internal readonly Func<object, object> Read;

        internal PropertyDefinition(Func<object, object> read)
        {
            Read = read;
        }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition(x => ((Folder)x).TotalCount);
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Attachments = new PropertyDefinition(x => ((EmailMessage)x).Attachments);
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition(x => ((EmailMessage)x).MimeContent);
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition IsRead = new PropertyDefinition(x => ((EmailMessage)x).IsRead);
    }

    /// <summary>
    /// Applied by the client to what the server lists.
    /// </summary>
    public abstract class SearchFilter
    {
        private readonly PropertyDefinition property;
        private readonly object value;
        private readonly Func<int, bool> accepts;

        private SearchFilter(PropertyDefinition propertyDefinition, object value, Func<int, bool> accepts)
        {
            property = propertyDefinition;
            this.value = value;
            this.accepts = accepts;
        }

        internal bool Matches(object target)
        {
            return accepts(Comparer.Default.Compare(property.Read(target), value));
        }

        public class IsEqualTo : SearchFilter
        {
            public IsEqualTo(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, x => x == 0)
            {
            }
        }

        public class IsGreaterThan : SearchFilter
        {
            public IsGreaterThan(PropertyDefinition propertyDefinition, object value) : base(propertyDefinition, value, x => x > 0)
            {
            }
        }
    }
}
