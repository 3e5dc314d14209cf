/*
 * Choices for a bindable account's credentials model; UseAccountDefaults is 0.
 */
namespace MailClient.Accounts
{
    public enum CredentialsModelTypes
    {
        UseAccountDefaults,   // default mode
        UseBindingAccount,
        Anonymous
    }
}
