namespace SeldaLix
{
    /// <summary>
    /// The users' side of the database. Database creates it; nothing calls it yet.
    /// </summary>
    public class UsersDatabase
    {
        public UsersDatabase(Log log)
        {
        }
    }
}
