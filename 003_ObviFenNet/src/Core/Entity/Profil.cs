/*
 * Patient profile with optional birthday, sex, size and weight plus a pathology. The server update
 * date may be absent, and DateUpd turns it into a non-null DateTime so callers always get a value.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace ObviFen 
{
    /// <summary>
    /// Entité Profil patient
    /// </summary>
    public class Profil : AbstractWithId
    {
        /// <summary>
        /// Codes for the Sex property; being private, they can only be used inside this class.
        /// </summary>
        private const int SEX_UNDEFINED = 0;
        private const int SEX_MALE = 1;
        private const int SEX_FEMALE = 2;

        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public DateTime? Birthday { get; set; }
        public int? Sex { get; set; }        
        public int? Size { get; set; }        
        public int? Weight { get; set; }

        public Pathology Pathology { get; set; }

        [JsonProperty("date_upd")]
        public DateTime? DateUpdServer { get; set; }

        /// <summary>
        /// A null DateUpdServer yields DateTime.MinValue, so such a profile compares as no later
        /// than any dated profile.
        /// </summary>
        public DateTime DateUpd
        {
            get
            {
                // si pas de date d'update on renvoi la plus petite des dates.
                if (!DateUpdServer.HasValue)
                {
                    return DateTime.MinValue;
                }

                return DateUpdServer.Value;
            }
        }
    }
}
