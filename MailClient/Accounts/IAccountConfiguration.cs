/*
 * Contract for an account's common settings that also reports changes through
 * INotifyPropertyChanged; only ConfigurationUID is read-only.
 */
using System.ComponentModel;

namespace MailClient.Accounts
{
    public interface IAccountConfiguration : INotifyPropertyChanged
    {
        string AccountName { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        bool PasswordIsSet { get; set; }
        string ConfigurationUID { get; }
        bool Enabled { get; set; }
        int Priority { get; set; }
    }
}
