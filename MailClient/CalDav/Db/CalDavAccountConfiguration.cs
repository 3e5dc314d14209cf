/*
 * Holds a CalDAV account's settings on top of the shared account base. These include the server
 * host, optional values such as the principal URI and schedule inbox and outbox URIs, the address
 * and home sets, the DAV option flags, the credentials model, and default folder paths with their
 * priorities. Most setters compare before storing and raise PropertyChanged through the base. The
 * two array setters and Deleted raise on every assignment instead. Changes inside the notification
 * settings collection are forwarded as this account's own events, with names like
 * "NotificationSettings.Sound". Some getters normalize their output: AccountName falls back to the
 * host, Host always ends in a slash, and the arrays are never returned as null.
 */
using System;
using MailClient.CalDav;
using MailClient.Accounts;

namespace MailClient.CalDav.Db
{
    [Serializable()]
    class CalDavAccountConfiguration : AccountConfiguration, ICalDavAccountConfiguration
    {
        // Constructor
        public CalDavAccountConfiguration(string accountName, string username, string password, bool passwordIsSet, bool enabled, string host,
            CredentialsModelTypes accountCredentialsModel, NotificationSettingCollection notificationSettings, int priority)
            : base(accountName, username, password, passwordIsSet, enabled, priority)
        {
            // Stored as given. The trailing slash is added only when Host is read.
            this.host = host;
            this.accountCredentialsModel = accountCredentialsModel;

            // Dereferenced when subscribing, so a null argument throws NullReferenceException
            // instead of reaching the lazy creation in the NotificationSettings getter.
            this.notificationSettings = notificationSettings;
            notificationSettings.PropertyChanged += notificationSettings_PropertyChanged;
        }


        #region Fields
        // Required
        protected string host;

        // Optional
        protected bool useSrvBootstrap;
        protected string principalUri;
        protected string scheduleInboxUri;
        protected string scheduleOutboxUri;
        protected string displayName;
        /// <summary>
        /// The arrays are kept as assigned, not copied. Their getters substitute an empty array for
        /// null.
        /// </summary>
        protected string[] calendarUserAddressSet;
        protected string[] homeSet;
        /// <summary>
        /// Starts at 0, meaning no flags are set, until it is assigned.
        /// </summary>
        protected DavOptions davOptions;
        protected CredentialsModelTypes accountCredentialsModel;
        /// <summary>
        /// Each default folder pairs a path with a DefaultFolderPriority. The priorities start at
        /// NotSet, the enum's 0.
        /// </summary>
        protected string defaultCalendarPath;
        protected DefaultFolderPriority defaultCalendarPriority;
        protected string defaultTasksPath;
        protected DefaultFolderPriority defaultTasksPriority;
        protected string defaultContactsPath;
        protected DefaultFolderPriority defaultContactsPriority;
        #endregion

        #region Meta
        /// <summary>
        /// Only delegates to the base, so it keeps the base behavior of raising PropertyChanged on
        /// every assignment.
        /// </summary>
        public override bool Deleted
        {
            get { return base.Deleted; }
            set
            {
                base.Deleted = value;
            }
        }

        #endregion

        #region AccountName
        /// <summary>
        /// The getter falls back to Host when the stored name is null or empty, so an empty name
        /// with host "srv" reads as "srv/". The setter stores the raw value, so setting "" and
        /// reading it back yields the host.
        /// </summary>
        public override string AccountName
        {
            get
            {
                string accountName = base.AccountName;
                if (!String.IsNullOrEmpty(accountName))
                    return accountName;
                else
                    return Host;
            }
            set
            {
                base.AccountName = value;
            }
        }
        #endregion
        #region Host
        public string Host
        {
            // A null host throws here. "srv" reads as "srv/", and "srv/" is returned unchanged.
            // The setter compares against the raw field, so replacing "srv" with "srv/" raises
            // Host even though the read value stays the same.
            get { return host.EndsWith("/") ? host : host + '/'; } // always end with / 
            set
            {
                if (this.host != value)
                {
                    this.host = value;
                    OnPropertyChanged("Host");
                }
            }
        }
        #endregion
        #region UseSrvBootstrap
        public bool UseSrvBootstrap
        {
            get { return useSrvBootstrap; }
            set
            {
                if (this.useSrvBootstrap != value)
                {
                    this.useSrvBootstrap = value;
                    OnPropertyChanged("UseSrvBootstrap");
                }
            }
        }
        #endregion
        #region PrincipalUri
        public string PrincipalUri
        {
            get { return principalUri; }
            set
            {
                if (principalUri != value)
                {
                    this.principalUri = value;
                    OnPropertyChanged("PrincipalUri");
                }
            }
        }
        #endregion
        #region ScheduleInboxUri
        public string ScheduleInboxUri
        {
            get
            {
                return scheduleInboxUri;
            }
            set
            {
                if (this.scheduleInboxUri != value)
                {
                    this.scheduleInboxUri = value;
                    OnPropertyChanged("ScheduleInboxUri");
                }
            }
        }
        #endregion
        #region ScheduleOutboxUri
        public string ScheduleOutboxUri
        {
            get
            {
                return scheduleOutboxUri;
            }
            set
            {
                if (this.scheduleOutboxUri != value)
                {
                    this.scheduleOutboxUri = value;
                    OnPropertyChanged("ScheduleOutboxUri");
                }
            }
        }
        #endregion
        #region DisplayName
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                if (this.displayName != value)
                {
                    this.displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }
        #endregion
        #region CalendarUserAddressSet
        /// <summary>
        /// The getter returns a new empty array whenever the field is null, so callers can iterate
        /// without null checks. The setter has no equality check and raises an event on every
        /// assignment. Changing elements of the stored array raises nothing.
        /// </summary>
        public string[] CalendarUserAddressSet
        {
            get
            {
                return calendarUserAddressSet != null ? calendarUserAddressSet : new string[0];
            }
            set
            {
                calendarUserAddressSet = value;
                OnPropertyChanged("CalendarUserAddressSet");
            }
        }
        #endregion
        #region HomeSet
        /// <summary>
        /// Follows the same rules as CalendarUserAddressSet: an empty array for null and an event
        /// on every assignment.
        /// </summary>
        public string[] HomeSet
        {
            get
            {
                return homeSet != null ? homeSet : new string[0];
            }
            set
            {
                homeSet = value;
                OnPropertyChanged("HomeSet");
            }
        }
        #endregion
        #region DavOptions
        /// <summary>
        /// Compared as one whole flags value, so adding a flag raises a single DavOptions event.
        /// For example, Level1|Level2 (3) plus AccessControl becomes 11.
        /// </summary>
        public DavOptions DavOptions
        {
            get
            {
                return davOptions;
            }
            set
            {
                if (this.davOptions != value)
                {
                    this.davOptions = value;
                    OnPropertyChanged("DavOptions");
                }
            }
        }

        #endregion
        #region AccountCredentialsModel
        public CredentialsModelTypes AccountCredentialsModel
        {
            get { return accountCredentialsModel; }
            set
            {
                if (accountCredentialsModel != value)
                {
                    this.accountCredentialsModel = value;
                    OnPropertyChanged("AccountCredentialsModel");
                }
            }
        }
        #endregion

        #region DefaultCalendarPath
        /// <summary>
        /// The three default-folder paths and priorities share this change-only pattern. A path and
        /// its priority are stored and notified separately, so setting both raises two events.
        /// </summary>
        public string DefaultCalendarPath
        {
            get
            {
                return defaultCalendarPath;
            }
            set
            {
                if (defaultCalendarPath != value)
                {
                    defaultCalendarPath = value;
                    OnPropertyChanged("DefaultCalendarPath");
                }
            }
        }
        #endregion
        #region DefaultCalendarPriority
        public DefaultFolderPriority DefaultCalendarPriority
        {
            get
            {
                return defaultCalendarPriority;
            }
            set
            {
                if (defaultCalendarPriority != value)
                {
                    defaultCalendarPriority = value;
                    OnPropertyChanged("DefaultCalendarPriority");
                }
            }
        }
        #endregion
        #region DefaultTasksPath
        public string DefaultTasksPath
        {
            get
            {
                return defaultTasksPath;
            }
            set
            {
                if (defaultTasksPath != value)
                {
                    defaultTasksPath = value;
                    OnPropertyChanged("DefaultTasksPath");
                }
            }
        }
        #endregion
        #region DefaultTasksPriority
        public DefaultFolderPriority DefaultTasksPriority
        {
            get
            {
                return defaultTasksPriority;
            }
            set
            {
                if (defaultTasksPriority != value)
                {
                    defaultTasksPriority = value;
                    OnPropertyChanged("DefaultTasksPriority");
                }
            }
        }
        #endregion
        #region DefaultContactsPath
        public string DefaultContactsPath
        {
            get
            {
                return defaultContactsPath;
            }
            set
            {
                if (defaultContactsPath != value)
                {
                    defaultContactsPath = value;
                    OnPropertyChanged("DefaultContactsPath");
                }
            }
        }
        #endregion
        #region DefaultContactsPriority
        public DefaultFolderPriority DefaultContactsPriority
        {
            get
            {
                return defaultContactsPriority;
            }
            set
            {
                if (defaultContactsPriority != value)
                {
                    defaultContactsPriority = value;
                    OnPropertyChanged("DefaultContactsPriority");
                }
            }
        }
        #endregion

        #region NotificationSettings
        protected NotificationSettingCollection notificationSettings;
        /// <summary>
        /// Creates and wires an empty collection when the field is null, so this getter never
        /// returns null.
        /// </summary>
        public NotificationSettingCollection NotificationSettings
        {
            get
            {
                if (notificationSettings == null)
                {
                    notificationSettings = new NotificationSettingCollection();
                    notificationSettings.PropertyChanged += notificationSettings_PropertyChanged;
                }
                return notificationSettings;
            }
        }

        /// <summary>
        /// Passes the name through unchanged but makes this account the sender. An entry's Sound
        /// change therefore arrives as "NotificationSettings.Sound" from the account.
        /// </summary>
        void notificationSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }
        #endregion
    }
}
