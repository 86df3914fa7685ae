/*
 * Gives each test its own SQLite file in the temp folder, opened in the constructor and set as
 * App.localdb, then closed and deleted in Dispose, which also resets the App fields the tests set.
 * The tests write rows with the Save methods and read them back with the queries the app uses: an
 * account with its profiles, a care from the server stored through BelvivexCare.CareToBelvivexCare
 * with its points and times, and historic items picked by user and period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrimeRel.Models;
using ObviFen;
using ObviFen.Entity;
using Xunit;

namespace BrimeRel.Tests
{
    /// <summary>BelvivexDataBaseSync on a real SQLite file, written and read as the app does (App.localdb).</summary>
    [Collection("Forms")]
    public class LocalDatabaseTests : IDisposable
    {
        /// <summary>
        /// A new Guid in the name keeps each test's file apart from the others.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "brimerel-" + Guid.NewGuid() + ".db");
        private readonly BelvivexDataBaseSync db;

        public LocalDatabaseTests()
        {
            // The path is set before the database object is made; App.localdb then points at it,
            // the same way the app code reads it.
            BelvivexDataBaseSync.DbPath = path;
            db = App.localdb = new BelvivexDataBaseSync();
            App.Log = null; // not the log of an app launched by an earlier test, whose phone's folder is gone
        }

        public void Dispose()
        {
            // The connection is closed before the file is deleted.
            db.CloseConnection();
            File.Delete(path);
            App.localdb = null;
            // The care test sets isVelbeNix, so it is put back for the next test.
            App.isVelbeNix = false;
        }

        [Fact]
        public void AccountIsReadBackWithItsLiveProfilesServerOnesFirst()
        {
            db.SaveModifAccount(new Account { ID = 7, Email = "ann@example.org", FirstName = "Ann" });
            // Same ID 7 saved again: the read at 183 expects this row's values, Anna and KeepPwd
            // true, in place of the first.
            db.SaveModifAccount(new Account { ID = 7, Email = "ann@example.org", FirstName = "Anna", KeepPwd = true });
            // Four users follow: one made on the phone (ID -1, ServerID false), one from the
            // server, one marked ApkDeleted, and one under account 8.
            db.SaveModifUser(new User { ID = -1, AccountID = 7, FirstName = "Made on the phone", ServerID = false });
            db.SaveModifUser(new User { ID = 5, AccountID = 7, FirstName = "Bob" });
            db.SaveModifUser(new User { ID = 4, AccountID = 7, FirstName = "Deleted", ApkDeleted = true });
            db.SaveModifUser(new User { ID = 9, AccountID = 8, FirstName = "Someone else" });

            Account account = db.GetAccountFromEmail("ann@example.org");
            account.ProfileList = db.GetUserFromAccountID(account.ID);

            Assert.Equal(("Anna", true), (account.FirstName, account.KeepPwd));
            // Worked result: user 4 is dropped as deleted and user 9 as another account's, and
            // server profile 5 comes before the phone's -1.
            Assert.Equal(new[] { 5, -1 }, account.ProfileList.Select(u => u.ID));
            // The saved email counts as registered; an email with no row answers NotRegistered.
            Assert.Equal((int)User.EmailError.AllreadyRegistered, User.CheckEmail("ann@example.org", true));
            Assert.Equal((int)User.EmailError.NotRegistered, User.CheckEmail("bob@example.org", false));
        }

        [Fact]
        public void CareFromTheServerIsKeptWithItsPointsAndOnlyItsCurrentTimes()
        {
            App.isVelbeNix = true;
            // The device's model with spare type "pants" is set, along with isVelbeNix, before any
            // care is converted.
            App.selectedDevice = new ObviFen.Device { Model = new DeviceModel { SpareType = "pants" } };
            // The local Care helper builds care 21 with its two points given in reverse (102 at
            // position 2 before 101 at position 1) and one CareTime of 1 credit for each minute
            // count passed.
            Care Care(params int[] times) => new Care
            {
                Id = 21, Name = "Legs", RefPressure = 80, CareCategory = new CareCategory { Id = 2 },
                CarePoints = new List<CarePoint>
                {
                    new CarePoint { Id = 102, Position = 2, Duration = 100, Pressure = 60, SpareZone = new SpareZone { Refzone = 1 } },
                    new CarePoint { Id = 101, Position = 1, Duration = 0, Pressure = 40, SpareZone = new SpareZone { Refzone = 0 } }
                },
                Times = times.Select(minutes => new CareTime { Id = minutes, Time = minutes, NbCredit = 1 }).ToList()
            };

            // Both conversions return a care; the second one, made after category 2 is saved,
            // carries only the 20-minute time.
            Assert.NotNull(BelvivexCare.CareToBelvivexCare(Care(10, 20)));
            db.SaveModifCategory(new Category { CategoryID = 2, Name = "Body" });
            Assert.NotNull(BelvivexCare.CareToBelvivexCare(Care(20)));

            BelvivexCare care = db.GetBelvivexCaresFromCatID(db.GetCategory().Single().CategoryID).Single();
            Assert.Equal(("Legs", 80), (care.Name, care.RefPressure));
            // The points come back as 101, 102 although 102 was given first.
            Assert.Equal(new[] { 101, 102 }, db.GetRelatedSessionPoints(care.SessionID).Select(p => p.ID));
            // Only the 20-minute time of the last conversion is kept, so the earlier 10-minute one
            // is gone.
            Assert.Equal("20 min", db.GetRelatedSessionTimes(care.SessionID).Single().DurationLabel);
        }

        [Fact]
        public void HistoricQueriesKeepTheUsersRunSessionsOfThePeriod()
        {
            DateTime day1 = new DateTime(2024, 3, 1), day2 = day1.AddDays(1);
            int id = 0;
            // IDs are numbered 1, 2, 3... in call order, and each date is stored as ticks counted
            // from App.DateRef.
            void Save(int user, DateTime day, int minutes, int seconds) => db.SaveHistoricItem(new HistoricItem
            {
                ID = ++id, UserID = user, SessionID = 21, Duration = minutes, RealDuration = seconds, RunningDate = day.Ticks - App.DateRef.Ticks
            });
            // Rows: IDs 1 and 2 on day 1 (10 and 20 min), 3 and 4 on day 2 (15 min, and 40 min
            // with 0 s run), 5 five days earlier, 6 for user 2.
            Save(1, day1, 10, 600);
            Save(1, day1, 20, 1200);
            Save(1, day2, 15, 900);
            Save(1, day2, 40, 0);
            Save(1, day1.AddDays(-5), 60, 3600);
            Save(2, day1, 90, 5400);
            // ID 3 saved again with a rating of 5 replaces the first row.
            db.SaveHistoricItem(new HistoricItem { ID = 3, UserID = 1, SessionID = 21, Duration = 15, RealDuration = 900, RunningDate = day2.Ticks - App.DateRef.Ticks, Rating = 5 });

            // Worked count: of user 1's rows, 1, 2 and 3 fall in the period; 4 has 0 seconds run
            // and 5 is outside it, and 6 is user 2's.
            Assert.Equal(3, db.GetHistoricPeriod(day1, day2, 1).Count);
            // 30 equals day 1's 10 + 20 minutes, above day 2's 15.
            Assert.Equal(30, db.GetMaxHistoricPeriod(day1, day2, 1));
            // ID 5 is returned though its date is the oldest: it is user 1's highest ID.
            Assert.Equal(5, db.GetLastHistoric(1).Single().ID);
            Assert.Equal(5, db.GetHistoricPeriod(day2, day2, 1).Single().Rating);
            // 6 is the highest ID over all users.
            Assert.Equal(6, db.GetLastHistoricID());
        }
    }
}
