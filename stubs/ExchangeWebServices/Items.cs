// Plain stand-in for the Microsoft.Exchange.WebServices.Data item, folder, search and streaming
// notification classes (the EWS Managed API is not served here). Calls that would go to an Exchange
// server throw ServiceRequestException through ExchangeService.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Inbox }
    public enum EventType { NewMail }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum SortDirection { Ascending, Descending }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName)
        {
        }
    }

    public abstract class PropertyDefinitionBase
    {
        protected PropertyDefinitionBase(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        public PropertyDefinition(string name) : base(name) { }
    }

    public class ItemSchema
    {
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public class EmailMessageSchema : ItemSchema
    {
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients");
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients");
        public static readonly PropertyDefinition From = new PropertyDefinition("From");
    }

    public class PropertySet
    {
        public PropertySet(params PropertyDefinitionBase[] additionalProperties) : this(BasePropertySet.FirstClassProperties, additionalProperties) { }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties)
        {
            BasePropertySet = basePropertySet;
            Properties = new List<PropertyDefinitionBase>(additionalProperties ?? new PropertyDefinitionBase[0]);
        }

        public BasePropertySet BasePropertySet { get; }
        public List<PropertyDefinitionBase> Properties { get; }
    }

    public abstract class SearchFilter
    {
        public class IsGreaterThanOrEqualTo : SearchFilter
        {
            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                PropertyDefinition = propertyDefinition;
                Value = value;
            }

            public PropertyDefinitionBase PropertyDefinition { get; }
            public object Value { get; }
        }
    }

    public class OrderByCollection
    {
        readonly List<KeyValuePair<PropertyDefinitionBase, SortDirection>> items = new List<KeyValuePair<PropertyDefinitionBase, SortDirection>>();

        /// <summary>Adds the property, or replaces its direction when it is already in the list, as EWS does.</summary>
        public void Add(PropertyDefinitionBase propertyDefinition, SortDirection sortDirection)
        {
            int index = items.FindIndex(p => p.Key == propertyDefinition);
            if (index >= 0)
                items[index] = new KeyValuePair<PropertyDefinitionBase, SortDirection>(propertyDefinition, sortDirection);
            else
                items.Add(new KeyValuePair<PropertyDefinitionBase, SortDirection>(propertyDefinition, sortDirection));
        }

        public int Count => items.Count;
    }

    public class ItemView
    {
        public ItemView(int pageSize) : this(pageSize, 0) { }

        public ItemView(int pageSize, int offset)
        {
            if (pageSize <= 0)
                throw new ArgumentException("The page size must be positive.", nameof(pageSize));
            Offset = offset;
        }

        public int Offset { get; }
        public OrderByCollection OrderBy { get; } = new OrderByCollection();
    }

    public class FindItemsResults<TItem> where TItem : Item
    {
        public Collection<TItem> Items { get; } = new Collection<TItem>();
        public bool MoreAvailable { get; internal set; }
        public int? NextPageOffset { get; internal set; }
    }

    public class Folder
    {
        readonly ExchangeService service;

        Folder(ExchangeService service)
        {
            this.service = service;
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            service.CheckUrl();
            throw service.Unreachable("Binding to the folder " + name);
        }

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            throw service.Unreachable("Finding items");
        }
    }

    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }
    }

    public class MimeContent
    {
        public byte[] Content { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress(string address)
        {
            Address = address;
        }

        public string Address { get; set; }
    }

    public class EmailAddressCollection : Collection<EmailAddress>
    {
    }

    public class Item
    {
        public ItemId Id { get; set; }
        public string Subject { get; set; }
        public bool HasAttachments { get; set; }
        public DateTime DateTimeReceived { get; set; }
        public MimeContent MimeContent { get; set; }
    }

    public class EmailMessage : Item
    {
        public EmailAddress From { get; set; }
        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();
        public EmailAddressCollection CcRecipients { get; } = new EmailAddressCollection();

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            service.CheckUrl();
            throw service.Unreachable("Loading the message " + id?.UniqueId);
        }
    }

    public class StreamingSubscription
    {
        public void Unsubscribe()
        {
        }
    }

    public class NotificationEventArgs : EventArgs
    {
    }

    public class SubscriptionErrorEventArgs : EventArgs
    {
        public SubscriptionErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class StreamingSubscriptionConnection : IDisposable
    {
        public delegate void NotificationEventDelegate(object sender, NotificationEventArgs args);
        public delegate void SubscriptionErrorDelegate(object sender, SubscriptionErrorEventArgs args);

        readonly ExchangeService service;
        readonly List<StreamingSubscription> subscriptions = new List<StreamingSubscription>();

        public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
        {
            if (lifetime < 1 || lifetime > 30)
                throw new ArgumentOutOfRangeException(nameof(lifetime), "The lifetime must be between 1 and 30 minutes.");
            this.service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public event NotificationEventDelegate OnNotificationEvent;
        public event SubscriptionErrorDelegate OnDisconnect;

        public bool IsOpen { get; private set; }

        public void AddSubscription(StreamingSubscription subscription)
        {
            subscriptions.Add(subscription ?? throw new ArgumentNullException(nameof(subscription)));
        }

        public void Open()
        {
            if (subscriptions.Count == 0)
                throw new ServiceLocalException("You must add at least one subscription to this connection before it can be opened.");
            throw service.Unreachable("Opening the streaming connection");
        }

        public void Dispose()
        {
            IsOpen = false;
            subscriptions.Clear();
        }
    }
}
