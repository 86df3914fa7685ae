/*
 * Activity record linking a Care to a device by its string identifier, with a start date, planned
 * and real durations and an optional rating. Newtonsoft maps snake_case JSON keys such as
 * id_device and real_duration onto the properties.
 */
using System;
using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité activité.
    /// </summary>
    public class Activity : AbstractWithId
    {
        /// <summary>
        /// Sort field names; several match the JSON keys of the properties below, such as
        /// date_start and real_duration.
        /// </summary>
        public const string SORT_ID = "id";
        public const string SORT_CARE_NAME = "care_name";
        public const string SORT_DATE_START = "date_start";
        public const string SORT_DURATION = "duration";
        public const string SORT_REAL_DURATION = "real_duration";
        public const string SORT_RATING = "rating";

        public const string SORT_WAY_ASC = "asc";
        public const string SORT_WAY_DESC = "desc";

        /// <summary>
        /// State names as uppercase strings; no property of this class stores them.
        /// </summary>
        public const string STATE_TYPE_PLAY = "PLAY";
        public const string STATE_TYPE_PAUSE = "PAUSE";
        public const string STATE_TYPE_RESUME = "RESUME";
        public const string STATE_TYPE_PROGRESS = "PROGRESS";
        public const string STATE_TYPE_STOP = "STOP";
        public const string STATE_TYPE_ERROR = "ERROR";

        public Care Care { get; set; }
        [JsonProperty("id_device")]
        public string IdDevice { get; set; }
        [JsonProperty("date_start")]
        public DateTime DateStart { get; set; }
        public int Duration { get; set; }
        [JsonProperty("real_duration")]
        public int RealDuration { get; set; }
        public int? Rating { get; set; }  // note la note de l'activité, peut être à nulle
    }
}
