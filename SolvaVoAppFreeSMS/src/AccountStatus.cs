/*
 * Holds a user name with Used and Total counts, as GetStatus returns them.
 */
namespace SolvaVo.App.FreeSMS
{
    public class AccountStatus
    {
        public string UserName;
        public int Used;
        public int Total;
    }
}
