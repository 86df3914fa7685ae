/*
 * Wraps one synchronous SQLite connection holding the app's local copy of accounts, users, cares
 * with their points and durations, devices, history, categories and parameters. The static DbPath
 * must be set before the first instance is built. The constructor then opens that file and creates
 * any missing tables. Most save methods look up a row by its key and then Update when found or
 * Insert otherwise. Single-row deletes commit at once, and CloneDb copies every table into another
 * database file. The DeviceNewParams table is created only after a query or save on it fails.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using SQLiteNetExtensions.Extensions;

namespace BrimeRel.Models
{
    public class BelvivexDataBaseSync
    {
        /// <summary>
        /// This field is null after CloseConnection, and every other method dereferences it, so
        /// nothing else may be called on a closed instance.
        /// </summary>
        SQLiteConnection database;

        /// <summary>
        /// Shared by all instances. A null or empty value makes the constructor throw before any
        /// file is opened.
        /// </summary>
        public static String DbPath;

        public BelvivexDataBaseSync()
        {
            // The field is always null in a freshly built object, so each instance opens its own
            // connection to DbPath.
            if (database is null)
            {
                if(String.IsNullOrEmpty(DbPath))
                {
                    throw new Exception("BelvivexDataBaseSync.DbPath must be initialized before create instance !!!");
                }
                // CreateTable leaves an existing table and its rows in place, so running it on
                // every start is harmless to stored data.
                database = new SQLiteConnection(DbPath);
                database.CreateTable<Account>();
                database.CreateTable<User>();
                database.CreateTable<BelvivexCare>();
                database.CreateTable<HistoricItem>();
                database.CreateTable<SessionPoint>();
                database.CreateTable<MyCareTime>();
                database.CreateTable<MyBelvivexDevice>();
                database.CreateTable<ParamInfo>();
                database.CreateTable<Category>();
            }
        }
        /// <summary>
        /// The finalizer commits and closes the connection if the owner never called
        /// CloseConnection.
        /// </summary>
        ~BelvivexDataBaseSync()
        {
            CloseConnection();
        }

        public void SaveDB()
        {
            database.Commit();
        }
        public void DeleteInfo()
        {
            // Empties all nine tables that the constructor creates. Rows in DeviceNewParams are
            // kept, and no commit follows.
            database.Execute("DELETE FROM BelvivexCare;");

            database.Execute("DELETE FROM SessionPoint;");

            database.Execute("DELETE FROM MyCareTime;");

            database.Execute("DELETE FROM Account;");

            database.Execute("DELETE FROM User;");

            database.Execute("DELETE FROM MyBelvivexDevice;");

            database.Execute("DELETE FROM HistoricItem;");

            database.Execute("DELETE FROM ParamInfo;");

            database.Execute("DELETE FROM Category;");

        }

        public List<User> GetUsers()
        {
            return database.Table<User>().ToList();
        }

        public List<Category> GetCategory()
        {
            return database.Table<Category>().ToList();
        }

        public List<MyBelvivexDevice> GetBelvivexDevices()
        {
            return database.Table<MyBelvivexDevice>().ToList();
        }

        public DeviceNewParams GetDeviceNewParamsFromMac(string mac)
        {
            DeviceNewParams d = null;
            try
            {
                // A failure here, such as the table not existing yet, is logged. The table is then
                // created and null is returned, so the next call queries the new table.
                d = database.Table<DeviceNewParams>().Where(i => i.MAC == mac).FirstOrDefault();
            }
            catch (Exception e)
            {

                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "LocaleDB", "exception on GetDeviceNewParams :" + e.ToString());
                try
                {
                    database.CreateTable<DeviceNewParams>();
                }
                catch (Exception e1)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "LocaleDB", "failed to create GetDeviceNewParams :" + e1.ToString());
                }
            }
            return d;

        }

        public ParamInfo GetParamInfo()
        {
            // Only the first ParamInfo row is used, although the whole table is read to get it.
            return database.Table<ParamInfo>().ToList().FirstOrDefault();
        }
        public int CountCareIDInSessionPoint()
        {
            // Counts how many distinct cares have stored points. For example, points for cares 3,
            // 3 and 7 give 2.
            return database.ExecuteScalar<int>("SELECT COUNT(DISTINCT CareID) FROM SessionPoint;");
        }
        public Account GetAccountFromEmail(string email)
        {
            return database.Table<Account>().Where(i => i.Email == email).FirstOrDefault();
        }

        public int CheckExistingLogin(string email)
        {
            // Returns how many accounts use this email, or 0 when none do.
            return database.ExecuteScalar<int>("SELECT COUNT(Email) FROM Account WHERE Email = ?;", email);
        }
        public List<User> GetUserFromAccountID(int id)
        {

            // Users with ServerID true come first and ServerID false ones follow, each group
            // ordered by ID. Users with ApkDeleted set are left out.
            List<User> accountlist = database.Query<User>("SELECT * FROM User WHERE AccountID = ? AND ApkDeleted = false" + " AND ServerID = true ORDER BY [ID];", id);
            List<User> accountOtherlist = database.Query<User>("SELECT * FROM User WHERE AccountID = ? AND ApkDeleted = false" + " AND ServerID = false ORDER BY [ID];", id);
            if (accountOtherlist != null)
            {
                for (int i = 0; i < accountOtherlist.Count; i++)
                {
                    accountlist.Add(accountOtherlist[i]);
                }
            }
            return accountlist;

        }
        
        public User GetUserApkDeleted(int id)
        {
            return database.Query<User>("SELECT * FROM User WHERE ID = ? AND ApkDeleted = true ORDER BY [ID];", id).FirstOrDefault();
        }

        public List<User> GetUserApkCreated(int id)
        {
            // Unlike GetUserFromAccountID, this includes users whose ApkDeleted flag is set.
            return database.Query<User>("SELECT * FROM User WHERE AccountID = ?" + " AND ServerID = false  ORDER BY [ID];", id);            
        }

        public List<BelvivexCare> GetBelvivexCaresFromCatID(int id)
        {
            return database.Table<BelvivexCare>().Where(i => i.CategoryID == id).ToList();
        }

        public BelvivexCare GetCareFromID(int id)
        {
            return database.Table<BelvivexCare>().Where(i => i.SessionID == id).FirstOrDefault();
        }
        public List<SessionPoint> GetRelatedSessionPoints(int id)
        {
            // Points come ordered by Position. Only the first entry is checked: if its ID is
            // negative, it is moved to the end, so IDs [-1, 4, 5] become [4, 5, -1].
            List<SessionPoint> ptlist = database.Query<SessionPoint>("SELECT * FROM SessionPoint WHERE CareID = ? ORDER BY [Position];", id);

            if ((ptlist == null) || (ptlist.Count == 0))
            {
                return ptlist;
            }
           
            if(ptlist[0].ID < 0)
            {
                SessionPoint tmp = ptlist[0];
                ptlist.RemoveAt(0);
                ptlist.Add(tmp);
            }

            return ptlist;
        }
        public List<MyCareTime> GetRelatedSessionTimes(int id)
        {
            return database.Query<MyCareTime>("SELECT * FROM MyCareTime WHERE CareID = ? ORDER BY [ID];", id);
        }
        public MyBelvivexDevice GetBelvivexDevicesFromMAC(string mac)
        {
            return database.Query<MyBelvivexDevice>("SELECT * FROM MyBelvivexDevice WHERE MacAddress = ? ORDER BY [DeviceID];", mac).FirstOrDefault();
        }

        public List<HistoricItem> GetLastHistoric(int id)
        {
            // Returns a list holding at most one item: the user's history entry with the highest
            // ID.
            return database.Query<HistoricItem>("SELECT * FROM HistoricItem  WHERE UserID = ? ORDER BY ID DESC LIMIT 1;", id);
        }
        public int GetLastHistoricID()
        {
            // The count check lets an empty table return 0 instead of running a query that finds
            // no row.
            if (database.Table<HistoricItem>().Count() > 0)
            {
                return database.ExecuteScalar<int>("SELECT ID FROM HistoricItem ORDER BY ID DESC LIMIT 1;");
            }
            else
            {
                return 0;
            }
        }
        public int GetUserMinID()
        {
            if (database.Table<User>().Count() > 0)
            {
                // Returns the lowest user ID, or 0 when the table is empty.
                return database.ExecuteScalar<int>("SELECT ID FROM User ORDER BY ID LIMIT 1;");
            }
            else
            {
                return 0;
            }
        }

       
        public List<HistoricItem> GetHistoricPeriod(DateTime datefrom, DateTime dateto,int userid)
        {

            // Both bounds are converted to tick offsets from App.DateRef so that they compare with
            // RunningDate. BETWEEN includes both ends, and items without a positive RealDuration
            // are excluded.
            return database.Query<HistoricItem>("SELECT * FROM HistoricItem WHERE UserID = ? AND RealDuration > 0 AND RunningDate BETWEEN ? AND ? ;", userid,datefrom.Ticks- App.DateRef.Ticks, dateto.Ticks- App.DateRef.Ticks);
        }
        public int GetMaxHistoricPeriod(DateTime datefrom, DateTime dateto, int userid)
        {

            // Sums Duration for each distinct RunningDate value in the range and returns the
            // largest sum. For example, entries of 10 and 20 on one date and 25 on another give
            // 30.
            return database.ExecuteScalar<int>("SELECT MAX(SumDuration) FROM (SELECT SUM(Duration) AS SumDuration FROM HistoricItem WHERE UserID = ? AND RunningDate BETWEEN ? AND ? And RealDuration > 0 GROUP BY RunningDate);", userid, datefrom.Ticks - App.DateRef.Ticks, dateto.Ticks - App.DateRef.Ticks);
        }


        /// <summary>
        /// This is the shared upsert pattern: an existing row with the same ID is updated,
        /// otherwise the object is inserted. The returned int is what SQLite-net reports for that
        /// call.
        /// </summary>
        public int SaveModifAccount(Account item)
        {
            //Find
            Account find = database.Table<Account>().Where(i =>  i.ID == item.ID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }

        public int SaveHistoricItem(HistoricItem item)
        {
            //Find
            HistoricItem find = database.Table<HistoricItem>().Where(i => i.ID == item.ID).FirstOrDefault();
            // Existing history items are updated without a commit, while new ones are committed at
            // once through SaveDB.
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                int idadded = database.Insert(item);
                SaveDB();
                return idadded;
            }
        }
        public int SaveModifBelvivexCare(BelvivexCare item)
        {
            //Find
            BelvivexCare find = database.Table<BelvivexCare>().Where(i => i.SessionID == item.SessionID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }
 
        public int SaveModifCategory(Category item)
        {
            //Find
            Category find = database.Table<Category>().Where(i => i.CategoryID == item.CategoryID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }
 
        public int SaveModifParamInfo(ParamInfo item)
        {
            //Find
            ParamInfo find = database.Table<ParamInfo>().Where(i => i.GUID == item.GUID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }
        public int SaveModifDeviceNewParams(DeviceNewParams item)
        {

            int iret = -1;
            try
            {
                // Rows are matched by MAC. If the lookup or write throws, the table is created and
                // an insert is tried once more. The method returns -1 when that also fails.
                DeviceNewParams find = database.Table<DeviceNewParams>().Where(i => i.MAC == item.MAC).FirstOrDefault();
                if (find != null)
                {
                    iret = database.Update(item);
                }
                else
                {
                    iret = database.Insert(item);
                }
            }
            catch (Exception e)
            {
                LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "LocaleDB", "exception on save GetDeviceNewParams :" + e.ToString());
                try
                {
                    database.CreateTable<DeviceNewParams>();
                    iret = database.Insert(item);
                }
                catch (Exception e1)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "LocaleDB", "failed to insert GetDeviceNewParams :" + e1.ToString());
                }
            }
            return iret;
        }
        public void SaveModifBelvivexCareWithChildren(BelvivexCare item)
        {
            // Writes the care together with its points and times in one call, following the
            // OneToMany cascade attributes on BelvivexCare.
            database.InsertOrReplaceWithChildren(item);
        }
        public int SaveModifSessionPoint(SessionPoint item)
        {
            //Find
            SessionPoint find = database.Table<SessionPoint>().Where(i => i.ID == item.ID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }

        public int SaveModifCareTime(MyCareTime item)
        {
            //Find
            MyCareTime find = database.Table<MyCareTime>().Where(i => i.ID == item.ID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }

        public int SaveModifBelvivexDevice(MyBelvivexDevice item)
        {
            //Find
            MyBelvivexDevice find = database.Table<MyBelvivexDevice>().Where(i => i.DeviceID == item.DeviceID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }

        public int SaveModifUser(User item)
        {
            //Find
            User find = database.Table<User>().Where(i => i.ID == item.ID).FirstOrDefault();
            if (find != null)
            {
                return database.Update(item);
            }
            else
            {
                return database.Insert(item);
            }
        }

        public int DeleteUserWithID(User user)
        {
            // Each single-row delete below commits immediately through SaveDB.
            int iret = database.Delete(user);
            SaveDB();
            return iret;
        }

        public int DeleteSessionPoint(SessionPoint pt)
        {
            int iret = database.Delete(pt);
            SaveDB();
            return iret;
        }

        public int DeleteCareTime(MyCareTime mytime)
        {
            int iret = database.Delete(mytime);
            SaveDB();
            return iret;
        }

        public int DeleteBelvivexCare(BelvivexCare care)
        {
            int iret = database.Delete(care);
            SaveDB();
            return iret;
        }


        public int DeleteCategory(Category care)
        {
            int iret = database.Delete(care);
            SaveDB();
            return iret;
        }

        public int DeleteTableUser()
        {
            // Table-wide deletes here return the number of rows removed and do not commit.
            return database.Execute("DELETE FROM User;");
        }

        public int DeleteTableHistoricItem()
        {
            return database.Execute("DELETE FROM HistoricItem;");
        }
        public void DeleteForNewDevice()
        {
            // Clears the care catalogue and the device list but keeps accounts, users, history and
            // parameters.
            database.Execute("DELETE FROM BelvivexCare;");
            database.Execute("DELETE FROM SessionPoint;");
            database.Execute("DELETE FROM MyCareTime;");
            database.Execute("DELETE FROM MyBelvivexDevice;");
            database.Execute("DELETE FROM Category;");
            database.Commit();

        }

        public void CloseConnection()
        {
            // A second call returns early because the field is already null, so an explicit close
            // and the finalizer can both run.
            if (database == null)
            {
                return;
            }
            SaveDB();
            database.Close();
            database.Dispose();
            database = null;
        }


        /// <summary>
        /// Commits pending work, then builds a copy in another file: it creates the same nine
        /// tables, empties them and copies each table with InsertAll. Each InsertAll runs in its
        /// own transaction. The target is committed and closed, while this connection stays open.
        /// </summary>
        public void CloneDb(String clonedbPath)
        {

            this.SaveDB();
            SQLiteConnection clonedb = new SQLiteConnection(clonedbPath);
            clonedb.CreateTable<Account>();
            clonedb.CreateTable<User>();
            clonedb.CreateTable<BelvivexCare>();
            clonedb.CreateTable<HistoricItem>();
            clonedb.CreateTable<SessionPoint>();
            clonedb.CreateTable<MyCareTime>();
            clonedb.CreateTable<MyBelvivexDevice>();
            clonedb.CreateTable<ParamInfo>();
            clonedb.CreateTable<Category>();
            
            // Clearing the target first means rows already in that file are not mixed with the
            // copied ones.
            clonedb.Execute("DELETE FROM BelvivexCare;");
     
            clonedb.Execute("DELETE FROM SessionPoint;");

            clonedb.Execute("DELETE FROM MyCareTime;");

            clonedb.Execute("DELETE FROM Account;");

            clonedb.Execute("DELETE FROM User;");

            clonedb.Execute("DELETE FROM MyBelvivexDevice;");

            clonedb.Execute("DELETE FROM HistoricItem;");

            clonedb.Execute("DELETE FROM ParamInfo;");

            clonedb.Execute("DELETE FROM Category;");

            List<HistoricItem> qh = database.Table<HistoricItem>().ToList();
            clonedb.InsertAll(qh, true);



            List<Account> qa = database.Table<Account>().ToList();
            clonedb.InsertAll(qa, true);

            List<MyBelvivexDevice> qmsd = database.Table<MyBelvivexDevice>().ToList();
            clonedb.InsertAll(qmsd, true);


            List<Category> qc = database.Table<Category>().ToList();
            clonedb.InsertAll(qc, true);


            List<BelvivexCare> q = database.Table<BelvivexCare>().ToList();
            clonedb.InsertAll(q, true);

            List<SessionPoint> qsp = database.Table<SessionPoint>().ToList();
            clonedb.InsertAll(qsp, true);

            List<MyCareTime> qmct = database.Table<MyCareTime>().ToList();
            clonedb.InsertAll(qmct, true);

            List<User> qu = database.Table<User>().ToList();
            clonedb.InsertAll(qu, true);


            List<ParamInfo> qpi = database.Table<ParamInfo>().ToList();
            clonedb.InsertAll(qpi, true);


            clonedb.Commit();
            clonedb.Close();
        }





    }
}
