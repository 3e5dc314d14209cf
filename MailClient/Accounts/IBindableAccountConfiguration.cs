/*
 * Adds a settable credentials model on top of the common account settings.
 */
namespace MailClient.Accounts
{
    public interface IBindableAccountConfiguration : IAccountConfiguration
    {

        CredentialsModelTypes AccountCredentialsModel { get; set; }
    }
}
