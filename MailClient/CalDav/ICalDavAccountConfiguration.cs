/*
 * Declares the CalDAV account contract. It joins IBindableAccountConfiguration,
 * IStandaloneAccountConfiguration and IAccountWithNotificationConfiguration with CalDAV
 * properties, and it defines the DefaultFolderPriority values paired with each default folder
 * path.
 */
using MailClient.Accounts;
namespace MailClient.CalDav
{
    /// <summary>
    /// The values are fixed ints. NotSet is 0, so an unassigned field reads NotSet, and UserSet is
    /// 100, set apart from 1 to 4.
    /// </summary>
    public enum DefaultFolderPriority : int
    {
        NotSet = 0,
        MatchByType = 1,
        MatchByUserAndName = 2,
        MatchByName = 3,
        ServerDefault = 4,

        UserSet = 100
    }
    public interface ICalDavAccountConfiguration : IBindableAccountConfiguration, IStandaloneAccountConfiguration, IAccountWithNotificationConfiguration
    {
        string Host { get; set; }
        bool UseSrvBootstrap { get; set; }

        string PrincipalUri { get; set; }

        string ScheduleInboxUri { get; set; }
        string ScheduleOutboxUri { get; set; }

        string DisplayName { get; set; }

        string[] CalendarUserAddressSet { get; set; }
        string[] HomeSet { get; set; }

        DavOptions DavOptions { get; set; }

        string DefaultCalendarPath { get; set; }
        DefaultFolderPriority DefaultCalendarPriority { get; set; }

        string DefaultTasksPath { get; set; }
        DefaultFolderPriority DefaultTasksPriority { get; set; }

        string DefaultContactsPath { get; set; }
        DefaultFolderPriority DefaultContactsPriority { get; set; }
    }
}
