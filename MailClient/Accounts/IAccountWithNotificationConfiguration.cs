/*
 * Exposes an account's notification settings through a get-only collection.
 */
namespace MailClient.Accounts
{
    public interface IAccountWithNotificationConfiguration
    {
        NotificationSettingCollection NotificationSettings { get; }
    }
}
