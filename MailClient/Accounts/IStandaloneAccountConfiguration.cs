namespace MailClient.Accounts
{
    /// <summary>
    /// Marks accounts that sign in with their own credentials rather than through another account.
    /// </summary>
    public interface IStandaloneAccountConfiguration
    {
    }
}
