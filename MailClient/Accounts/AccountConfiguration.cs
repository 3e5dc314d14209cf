/*
 * Holds the settings every mail account shares (name, username, password, password-set flag,
 * enabled flag, priority and deleted flag) and raises PropertyChanged when a setter changes one.
 * Most setters compare the old and new values first, so an event fires only on a real change, but
 * Deleted fires on every assignment. The class is binary-serializable. The id and the event are
 * left out of the stream, and enabled is optional. An OnDeserializing hook makes enabled default
 * to true. Derived classes override the virtual properties and call OnPropertyChanged for their
 * own fields.
 */
using System;

namespace MailClient.Accounts
{

    [Serializable()]
    public abstract class AccountConfiguration : IAccountConfiguration // should be serializable
    {
        #region Constructors

        /// <summary>
        /// Runs before the stored field values are applied. Field initializers do not run during
        /// deserialization, so without this step a stream that lacks enabled would load it as
        /// false.
        /// </summary>
        [System.Runtime.Serialization.OnDeserializing()]
        internal void OnDeserializingMethod(System.Runtime.Serialization.StreamingContext context)
        {
            // if dropped from previous version, Enabled is not deserialized.
            this.enabled = true;
        }

        /// <summary>
        /// Assigns the fields directly rather than through the setters, so construction raises no
        /// PropertyChanged events.
        /// </summary>
        internal AccountConfiguration(string accountName, string username, string password, bool passwordIsSet, bool enabled, int priority, bool deleted)
        {
            this.accountName = accountName;
            this.username = username;
            this.password = password;
            this.passwordIsSet = passwordIsSet;
            this.enabled = enabled;
            this.priority = priority;
            this.deleted = deleted;
        }

        /// <summary>
        /// Same as the other constructor, but deleted keeps its default value of false.
        /// </summary>
        internal AccountConfiguration(string accountName, string username, string password, bool passwordIsSet, bool enabled, int priority)
        {
            this.accountName = accountName;
            this.username = username;
            this.password = password;
            this.passwordIsSet = passwordIsSet;
            this.enabled = enabled;
            this.priority = priority;
        }

        #endregion

        #region Metadata

        /// <summary>
        /// Left out of serialization, so a deserialized instance has id 0 until code in this
        /// assembly sets it.
        /// </summary>
        [NonSerialized]
        internal int id;
        public int Id { get { return id; } }

        bool deleted;
        /// <summary>
        /// Unlike the other setters, this one has no equality check and raises PropertyChanged on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public virtual bool Deleted
        {
            get
            {
                return deleted;
            }
            set
            {
                deleted = value;
                OnPropertyChanged("Deleted");
            }
        }

        #endregion

        #region IAccountConfiguration Members
        /// <summary>
        /// The attribute targets the backing field, so subscribers are not serialized with the
        /// account and a deserialized instance starts with no handlers.
        /// </summary>
        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        string accountName;
        public virtual string AccountName
        {
            get
            {
                return accountName;
            }
            set
            {
                // String == compares by value, so assigning an equal string raises no event.
                // Password, PasswordIsSet, Enabled and Priority follow the same rule.
                if (accountName != value)
                {
                    accountName = value;
                    OnPropertyChanged("AccountName");
                }
            }
        }

        string username;
        public virtual string Username
        {
            get
            {
                return username;
            }
            set
            {
                if (username != value)
                {
                    username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        string password;
        public virtual string Password
        {
            get
            {
                return password;
            }
            set
            {
                if (password != value)
                {
                    password = value;
                    OnPropertyChanged("Password");
                }
            }
        }

        bool passwordIsSet = false;
        public virtual bool PasswordIsSet
        {
            get
            {
                return passwordIsSet;
            }
            set
            {
                if (passwordIsSet != value)
                {
                    passwordIsSet = value;
                    OnPropertyChanged("PasswordIsSet");
                }
            }
        }

        /// <summary>
        /// Lets streams without this field deserialize without error. The OnDeserializing hook
        /// above then leaves the field true.
        /// </summary>
        [System.Runtime.Serialization.OptionalField()]
        bool enabled = true;
        public virtual bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                if (enabled != value)
                {
                    enabled = value;
                    OnPropertyChanged("Enabled");
                }
            }
        }

        int priority;
        public virtual int Priority
        {
            get
            {
                return priority;
            }
            set
            {
                if (priority != value)
                {
                    priority = value;
                    OnPropertyChanged("Priority");
                }
            }
        }


        /// <summary>
        /// Built from id in the invariant culture, so id 42 gives "42". An unset or deserialized id
        /// gives "0".
        /// </summary>
        public virtual string ConfigurationUID { get { return Id.ToString(System.Globalization.CultureInfo.InvariantCulture); } }

        #endregion

        #region Change Notification
        /// <summary>
        /// Handlers run synchronously inside the setter's call. When no handler is attached,
        /// nothing happens.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

}
