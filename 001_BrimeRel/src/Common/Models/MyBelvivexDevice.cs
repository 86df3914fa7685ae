/*
 * Converts between the server's Device and the flat record kept in the local database. Contract
 * and model fields become plain columns, and the "ledstate" param becomes an int. The reverse
 * rebuilds new Contract and DeviceModel objects from those columns, so a round trip keeps only the
 * fields listed here.
 */
using System.Collections.Generic;
using ObviFen;
using ObviFen.Entity;
using SQLite;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct MyBelvivexDevice
     * \brief    The console known to the APP: the server Device with its contract and model, flattened.
     */
    public class MyBelvivexDevice
    {
        [PrimaryKey, NotNull]
        public int DeviceID { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public string BusinessPlan { get; set; }
        public bool AllowOffline { get; set; }
        public long StayCredits { get; set; }
        public string SpareModeltype { get; set; }
        public long RealTimeUsageInSeconds { get; set; }
        /// <summary>The device param "ledstate".</summary>
        public int LedParam { get; set; }

        /// <summary>
        /// Id must have a value, or Value throws. A missing Contract gives a null BusinessPlan and
        /// AllowOffline false, and a missing Model gives a null SpareModeltype.
        /// </summary>
        public static MyBelvivexDevice FromServerDeviceTomyBelvivexDevice(Device device)
        {
            MyBelvivexDevice mydevice = new MyBelvivexDevice
            {
                DeviceID = device.Id.Value,
                MacAddress = device.MacAddress,
                SerialNumber = device.SerialNumber,
                BusinessPlan = device.Contract?.BusinessPlan,
                AllowOffline = device.Contract != null && device.Contract.AllowOffline,
                StayCredits = device.StayCredits,
                SpareModeltype = device.Model?.SpareType,
                RealTimeUsageInSeconds = device.RealTimeUsageInSeconds
            };
            // A missing params map or key leaves LedParam at 0. A non-numeric value makes
            // int.Parse throw; "1", for example, gives 1.
            if (device.Params != null && device.Params.ContainsKey("ledstate"))
            {
                mydevice.LedParam = int.Parse(device.Params["ledstate"]);
            }
            return mydevice;
        }

        /// <summary>
        /// Always creates a Contract, a Model with an empty SpareModel, and a Params map holding
        /// only "ledstate". A device read without that param therefore comes back with "0".
        /// </summary>
        public static Device FromMyBelvivexDeviceToServerDevice(MyBelvivexDevice mydevice)
        {
            return new Device
            {
                Id = mydevice.DeviceID,
                MacAddress = mydevice.MacAddress,
                SerialNumber = mydevice.SerialNumber,
                Contract = new Contract { BusinessPlan = mydevice.BusinessPlan, AllowOffline = mydevice.AllowOffline },
                StayCredits = mydevice.StayCredits,
                Model = new DeviceModel { SpareModel = new SpareModel(), SpareType = mydevice.SpareModeltype },
                RealTimeUsageInSeconds = mydevice.RealTimeUsageInSeconds,
                Params = new Dictionary<string, string> { { "ledstate", mydevice.LedParam.ToString() } }
            };
        }
    }
}
