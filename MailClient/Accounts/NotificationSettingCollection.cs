/*
 * Stores notification choices by key. Popup, icon and sound each take Unknown, Force or Never, and
 * each choice also carries a sound file path. NotificationSettingCollection maps string keys to
 * settings. The first time a key is read, it creates an all-Unknown entry and subscribes to it.
 * After that, any property change on an entry is raised again by the collection under a name
 * prefixed with "NotificationSettings.". One subscription to the collection therefore follows
 * every entry.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Unknown is 0, which is the default of any unset field of this type.
/// </summary>
public enum NotificationSettingValue
{
    Unknown, Force, Never
}

namespace MailClient.Accounts
{
    [Serializable()]
    public class NotificationSetting
    {
        public NotificationSetting()
        {
            popup = NotificationSettingValue.Unknown;
            icon = NotificationSettingValue.Unknown;
            sound = NotificationSettingValue.Unknown;
            soundFile = String.Empty;
        }

        /// <summary>
        /// Copies the four values straight into the fields. No events fire, and the source's
        /// subscribers are not carried over.
        /// </summary>
        public NotificationSetting(NotificationSetting setting)
        {
            popup = setting.popup;
            icon = setting.icon;
            sound = setting.sound;
            soundFile = setting.soundFile;

        }

        /// <summary>
        /// Goes through the setters, so each value that differs raises its own PropertyChanged and
        /// equal values stay silent. A null argument throws NullReferenceException.
        /// </summary>
        public void UpdateFrom(NotificationSetting setting)
        {
            Popup = setting.Popup;
            Icon = setting.Icon;
            Sound = setting.Sound;
            SoundFile = setting.SoundFile;
        }

        #region Popup, Icon, Sound, SoundFile
        NotificationSettingValue popup;
        public NotificationSettingValue Popup
        {
            get
            {
                return popup;
            }
            set
            {
                if (popup != value)
                {
                    popup = value;
                    OnPropertyChanged("Popup");
                }
            }
        }

        NotificationSettingValue icon;
        public NotificationSettingValue Icon
        {
            get
            {
                return icon;
            }
            set
            {
                if (icon != value)
                {
                    icon = value;
                    OnPropertyChanged("Icon");
                }
            }
        }

        NotificationSettingValue sound;
        public NotificationSettingValue Sound
        {
            get
            {
                return sound;
            }
            set
            {
                if (sound != value)
                {
                    sound = value;
                    OnPropertyChanged("Sound");
                }
            }
        }

        string soundFile;
        public string SoundFile
        {
            get
            {
                return soundFile;
            }
            set
            {
                if (soundFile != value)
                {
                    soundFile = value;
                    OnPropertyChanged("SoundFile");
                }
            }
        }
        #endregion

        #region Change notification
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    [Serializable()]
    public class NotificationSettingCollection
    {
        public NotificationSettingCollection()
        {
            collection = new Dictionary<string, NotificationSetting>();
        }

        [NonSerialized]
        public static readonly string CollectionName = "NotificationSettings";

        Dictionary<string, NotificationSetting> collection;
        /// <summary>
        /// Never returns null, because a missing key is added on read, so a lookup can also change
        /// the dictionary. A null key makes ContainsKey throw ArgumentNullException. Keys match
        /// case-sensitively under the dictionary's default comparer.
        /// </summary>
        public NotificationSetting this[String key]
        {
            get
            {
                if (collection.ContainsKey(key))
                    return collection[key];
                else
                {
                    NotificationSetting newSetting = new NotificationSetting();
                    // Entries are added only here, so every stored setting is wired to forward its
                    // changes. Creating an entry raises no event by itself.
                    newSetting.PropertyChanged += setting_PropertyChanged;
                    collection[key] = newSetting;
                    return newSetting;
                }
            }
        }

        #region Change notification
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// For example, setting Sound on any entry reaches collection subscribers as
        /// "NotificationSettings.Sound" with the collection as sender. The key does not appear in
        /// the name.
        /// </summary>
        void setting_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(CollectionName + "." + e.PropertyName);
        }
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
