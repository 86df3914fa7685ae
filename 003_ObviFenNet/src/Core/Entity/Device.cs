/*
 * Physical device identified by MAC address and serial number, linked to its DeviceModel and a
 * Contract, with a string-to-string parameter dictionary, a credit count and total usage in
 * seconds, all read from snake_case JSON keys.
 */
using System;
using System.Collections.Generic;
using ObviFen.Entity;
using Newtonsoft.Json;

namespace ObviFen
{
    /// <summary>
    /// Entité appareil.
    /// </summary>
    public class Device : AbstractWithId
    {
        [JsonProperty("mac_address")]
        public string MacAddress { get; set; }
        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }
        public DeviceModel Model { get; set; }
        public Contract Contract { get; set; }
        public Dictionary<String, String> Params { get; set; }
        [JsonProperty("stay_credits")]
        public long StayCredits { get; set; }
        [JsonProperty("real_time_usage_in_seconds")]
        public long RealTimeUsageInSeconds { get; set; }
    }
}
