using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrimeRel.Models
{
    /**
     * \ingroup parent
     * \struct MyCareTime
     * \brief    A duration offered for a care (server CareTime). CHILD of BelvivexCare.
     */
    public class MyCareTime
    {
        [PrimaryKey, NotNull]
        public int ID { get; set; }
        [ForeignKey(typeof(BelvivexCare))]
        public int CareID { get; set; }
        /// <summary>Duration, in minutes.</summary>
        public int Time { get; set; }
        public int NbCredit { get; set; }
        public string DurationLabel { get; set; }
        /// <summary>Colour of the line in the duration list (ELineColor).</summary>
        public int LineColor { get; set; }
    }
}
