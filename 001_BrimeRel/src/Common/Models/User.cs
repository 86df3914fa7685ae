/*
 * User profile model stored in SQLite as a child row of an Account. It raises a change
 * notification only when OnPropertyChanged is called, and offers static helpers: an email check
 * that queries the local database, a reorder of the current account's profile list by first name
 * that keeps the first entry in place, and a comparison of the editable profile fields.
 */
using System;
using System.ComponentModel;
using SQLite;
using SQLiteNetExtensions.Attributes;
using Xamarin.Forms;

namespace BrimeRel.Models
{
    /**
	 * \ingroup parent
	 * \struct User
	 * \brief    A user profile of the APP. CHILD of Account.
	 */
    public class User : IComparable<User>, INotifyPropertyChanged
    {
        /// <summary>
        /// Primary key of the profile row, linked to its parent through AccountID.
        /// </summary>
        [PrimaryKey, NotNull]
        public int ID { get; set; }
        [ForeignKey(typeof(Account))]
        public int AccountID { get; set; }

        public string LastName { get; set; } = "";

        public string FirstName { get; set; } = "";
        public int Pathology { get; set; }
        public int Sexe { get; set; }
        public string Height { get; set; }= "";
        public string Weight { get; set; } = "";
        public long ModificationDate { get; set; }
        public int BorderColor { get; set; }
        public bool ApkDeleted { get; set; }
        public bool AcceptationCLUF { get; set; } = true;

        public bool ServerID { get; set; } = true;

        /// <summary>
        /// CheckEmail returns these values cast to int, so callers compare against OK = 0, Empty =
        /// 1, WrongFormat = 2, AllreadyRegistered = 3 and NotRegistered = 4.
        /// </summary>
        public enum EmailError
        {
            OK,
            Empty,
            WrongFormat,
            AllreadyRegistered,
            NotRegistered
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged()
        {
            // An empty property name tells bindings that every property may have changed, since
            // the setters raise nothing themselves.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
        }

        /// <summary>
        /// Check if the email is Valid , etc ...
        /// </summary>
        /// <returns>An EmailError value as int.</returns>
        /// <param name="email">Email.</param>
        public static int CheckEmail(string email,bool isnew)
        {
            if ((email == null) || (email == "" ))
            {
                return (int)EmailError.Empty; 
            }
            if ((!email.Contains("@")) || (!email.Contains(".")) || (email.Contains(" ")) )
            {
                return (int)EmailError.WrongFormat;
            }
            // A count above zero means the login is already known; when isnew is true that makes
            // it AllreadyRegistered, and when isnew is false a count below one makes it
            // NotRegistered.
            int existemail= App.localdb.CheckExistingLogin(email);
            if(isnew && (existemail > 0))
            {
                return (int)EmailError.AllreadyRegistered;
            }
            if (!isnew && (existemail < 1))
            {
                return (int)EmailError.NotRegistered;
            }


            return (int)EmailError.OK; 
        }
        public int CompareTo(User other)
        {
            // A null other sorts before this profile.
            if(other == null)
            {
                return 1;
            }
            // Ordering uses only FirstName with the current culture's string comparison, which is
            // what List.Sort in SortProfils relies on.
            return (this.FirstName.CompareTo(other.FirstName));
        }
        public static void SortProfils()
        {
            // With more than two profiles, index 0 stays first and the rest are sorted by first
            // name, e.g. [Zoe, Max, Anna] becomes [Zoe, Anna, Max].
            if (App.currentAccount.ProfileList.Count > 2)
            {
                // The first profile's fields are copied before removal because the entry
                // reinserted at index 0 is a new User built from this copy.
                User tmp = new User
                {
                    ID = App.currentAccount.ProfileList[0].ID,
                    FirstName = App.currentAccount.ProfileList[0].FirstName,
                    LastName = App.currentAccount.ProfileList[0].LastName,
                    Sexe = App.currentAccount.ProfileList[0].Sexe,
                    Height = App.currentAccount.ProfileList[0].Height,
                    Weight = App.currentAccount.ProfileList[0].Weight,
                    Pathology = App.currentAccount.ProfileList[0].Pathology,
                    AcceptationCLUF = true,
                    AccountID = App.currentAccount.ProfileList[0].AccountID,
                    ApkDeleted = App.currentAccount.ProfileList[0].ApkDeleted,
                    ServerID = App.currentAccount.ProfileList[0].ServerID,
                    ModificationDate = App.currentAccount.ProfileList[0].ModificationDate,
                    BorderColor = App.currentAccount.ProfileList[0].BorderColor
                };
                App.currentAccount.ProfileList.RemoveAt(0);
                App.currentAccount.ProfileList.Sort();
                // The reinserted profile has AcceptationCLUF forced to true whatever the original
                // held.
                App.currentAccount.ProfileList.Insert(0, new User {
                    ID = tmp.ID,
                    FirstName = tmp.FirstName,
                    LastName = tmp.LastName, Sexe = tmp.Sexe, Height = tmp.Height, Weight = tmp.Weight, Pathology = tmp.Pathology, AcceptationCLUF = true, ApkDeleted = tmp.ApkDeleted, ServerID = tmp.ServerID,
                    AccountID = tmp.AccountID, ModificationDate = tmp.ModificationDate, BorderColor = tmp.BorderColor
                });
                tmp = null;
               
            }
        }
        /// <summary>
        /// Only the six editable profile fields are compared, so two rows with different IDs,
        /// accounts, dates, colours or flags still count as the same.
        /// </summary>
        public static bool HaveSameInfo(User user1, User user2)
        {

            if ((user1.FirstName == user2.FirstName)
                && (user1.LastName == user2.LastName)
                && (user1.Sexe == user2.Sexe)
                && (user1.Height == user2.Height)
                && (user1.Weight == user2.Weight)
                && (user1.Pathology == user2.Pathology)
                )
            {
                return true;

            }
            return false;
        }
    }

}
