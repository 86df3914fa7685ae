/*
 * Firmware release holding a version string and the build files read from the build_files JSON
 * key.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObviFen
{
    /// <summary>
    /// Entité firmware.
    /// </summary>
    public class Firmware : AbstractWithId
    {
        public string Version { get; set; }
        [JsonProperty("build_files")]
        public List<FirmwareBuildFile> FirmwareBuildFiles { get; set; }
    }
}
