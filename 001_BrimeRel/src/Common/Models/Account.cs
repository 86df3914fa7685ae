using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct Account
     * \brief    The customer account of the APP (server Customer); its profiles are the Users.
     */
    public class Account
    {
        [PrimaryKey, NotNull]
        public int ID { get; set; }
        public string Email { get; set; }
        /// <summary>The password, DES-encrypted with App.secretkey (Crypto).</summary>
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int NbCredit { get; set; }
        public bool NewsLetter { get; set; }
        public bool KeepPwd { get; set; }

        /// <summary>The profiles of the account, read with BelvivexDataBaseSync.GetUserFromAccountID.</summary>
        [OneToMany]
        public List<User> ProfileList { get; set; }
    }
}
