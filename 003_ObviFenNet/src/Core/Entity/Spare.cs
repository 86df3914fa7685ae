/*
 * Physical spare identified by a beacon string and a serial number, linked to its SpareModel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ObviFen
{
    /// <summary>
    /// Entité manchon
    /// </summary>
    public class Spare : AbstractWithId
    {
        public string Beacon { get; set; }
        [JsonProperty("serial_number")]
        public String SerialNumber { get; set; }
        public SpareModel Model { get; set; }
    }
}
