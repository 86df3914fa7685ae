using SQLite;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct HistoricItem
     * \brief    One care session run by a user (server Activity).
     */
    public class HistoricItem
    {
        [PrimaryKey, NotNull]
        public int ID { get; set; }
        public int UserID { get; set; }
        /// <summary>The care run (BelvivexCare.SessionID).</summary>
        public int SessionID { get; set; }
        /// <summary>Chosen duration, in minutes.</summary>
        public int Duration { get; set; }
        /// <summary>Time actually run, in seconds.</summary>
        public int RealDuration { get; set; }
        /// <summary>Day of the start, in ticks from App.DateRef.</summary>
        public long RunningDate { get; set; }
        /// <summary>Time of day of the start, in ticks.</summary>
        public long RunningTime { get; set; }
        /// <summary>The user's rating, 0 to 5.</summary>
        public int Rating { get; set; }
    }
}
