/*
 * Opens one SQLite connection held in a static field and makes sure each app table exists. Other
 * code, such as CurtainConnect.SendCryptReq, reaches the connection through
 * HelperDatabase.database.
 */
using PCLStorage;
using SQLite;

namespace CurtainController
{
    public class HelperDatabase
    {
        /// <summary>
        /// Shared by all instances; each constructor call or ReplaceDB swaps it.
        /// </summary>
        public static SQLiteAsyncConnection database;

        public HelperDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath);
            // Wait blocks until each table is created or its columns updated, and failures surface
            // as AggregateException.
            database.CreateTableAsync<WifiDeviceDB>().Wait();
            database.CreateTableAsync<WifiAddDeviceDB>().Wait();
            database.CreateTableAsync<AccountDB>().Wait();
            database.CreateTableAsync<ControlGroupDB>().Wait();
            database.CreateTableAsync<DevInGroupDB>().Wait();
            database.CreateTableAsync<PortPickerDB>().Wait();
            database.CreateTableAsync<ScheduleDB>().Wait();

        }

        /// <summary>
        /// Closes the current connection before opening dbPath and ensuring the same tables; always
        /// returns 0.
        /// </summary>
        public int ReplaceDB(string dbPath)
        {
            database.CloseAsync().Wait();
            database = new SQLiteAsyncConnection(dbPath);
            database.CreateTableAsync<WifiDeviceDB>().Wait();
            database.CreateTableAsync<WifiAddDeviceDB>().Wait();
            database.CreateTableAsync<AccountDB>().Wait();
            database.CreateTableAsync<ControlGroupDB>().Wait();
            database.CreateTableAsync<DevInGroupDB>().Wait();
            database.CreateTableAsync<PortPickerDB>().Wait();
            database.CreateTableAsync<ScheduleDB>().Wait();
            return 0;
        }
    }
}
