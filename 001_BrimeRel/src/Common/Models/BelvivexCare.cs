/*
 * Maps a care received as ObviFen.Care into a BelvivexCare row whose session points and durations
 * are cascaded child lists. The conversion keeps a care only when it has an id, a point list that
 * SessionPoint.GetListPoint can build and at least one duration; otherwise it returns null. When
 * App.isVelbeNix is set, it also updates the local database. Stored points and times that are no
 * longer in the incoming care are deleted, each time is upserted as it is built, and the care row
 * is saved last.
 */
using System;
using System.Collections.Generic;
using ObviFen;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace BrimeRel.Models
{
    /**
	 * \ingroup parent
	 * \struct BelvivexCare
	 * \brief   Object to describe a belvivex session. CHILD table of Table Account Call CARE belvivex
	 */
    public class BelvivexCare
    {
        public const string LTAG = "BelvivexCareModel";
        /// <summary>
        /// SessionID is copied from the care's Id and serves as the key that SaveModifBelvivexCare
        /// looks up, so converting the same care again updates its row instead of adding a second
        /// one.
        /// </summary>
        [PrimaryKey(), NotNull]
        public int SessionID { get; set; }
        public string Name { get; set; }
        public int RefPressure { get; set; }
        public long StayCredits { get; set; }

        /// <summary>
        /// List of points from the session
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<SessionPoint> ListPoints { get; set; }

        /// <summary>
        /// Durations available for the session
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.All)]
        public List<MyCareTime> Times { get; set; }
        /// <summary>
        /// A number image as Base64 string
        /// </summary>
        public string NumberBase64 { get; set; }
        /// <summary>
        /// An image as Base64 string
        /// </summary>
        public string ImgBase64 { get; set; }

        /// <summary>
        /// Category of the Care
        /// </summary>
        public int CategoryID { get; set; }

        /// <summary>
        /// Convert a ObviFen.Care to  BelvivexCare.
        /// </summary>
        /// <returns>The care to belvivex care.</returns>
        /// <param name="care">Care.</param>
        public static BelvivexCare CareToBelvivexCare(Care care)
        {
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CareToBelvivexCare");

            BelvivexCare stc = null;
            // A care without an id cannot be keyed, so it is dropped before any other field is
            // read.
            if(!care.Id.HasValue)
            {
                return null;
            }

            // ListPoints and Times stay null here and are filled only after their checks pass. The
            // care row itself is written only at the end of the successful path.
            stc = new BelvivexCare
            {
                SessionID = care.Id.Value,
                NumberBase64 = care.Img2,
                ImgBase64 = care.Img1,
                Name = care.Name,
                RefPressure = care.RefPressure,
                StayCredits = care.StayCredits,
                ListPoints = null, /*set later*/
                Times = null, /*set later*/
                CategoryID = care.CareCategory.Id.Value
            };

            if (care.CarePoints != null)
            {
                stc.ListPoints = SessionPoint.GetListPoint(care);
                if(stc.ListPoints != null)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CareToBelvivexCare : ID:" + care.Id.Value + "Nbpoints:" + stc.ListPoints.Count);

                    // Example: 6 incoming points reduced to 5 still pass when the first Time is 0
                    // and the last is 100. If the last Time is 90, the whole care is rejected.
                    if(stc.ListPoints.Count != care.CarePoints.Count)
                    {
                        //point counts differ, accept only if the points start at 0 and end at 100 %
                        if ((stc.ListPoints[0].Time != 0) || (stc.ListPoints[stc.ListPoints.Count -1].Time != 100))
                        {
                            return null;
                        }
                    }
                    if (App.isVelbeNix)
                    {
                        List<SessionPoint> spl = App.localdb.GetRelatedSessionPoints(care.Id.Value);
                        // Stored points are pruned only when the database holds more of them than
                        // the converted list. Each stored point whose ID matches no entry in
                        // care.CarePoints is deleted, and each deletion commits through
                        // DeleteSessionPoint.
                        if((spl.Count >  stc.ListPoints.Count))
                        {
                            for(int i=0;i<spl.Count;i++)
                            {
                                // FindIndex returns -1 when no incoming point has this ID, which
                                // marks the stored point as stale.
                                if( care.CarePoints.FindIndex(
                                    (x) => 
                                        (x.Id==spl[i].ID)) < 0)
                                {
                                    App.localdb.DeleteSessionPoint(spl[i]);
                                }
                            }
                        }
                    }

                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "CareToBelvivexCare : ID:" + care.Id.Value + "NbTime:" + (care.Times != null ? care.Times.Count : 0));
                    // A care with no durations is rejected even when its points are valid.
                    if (care.Times != null && care.Times.Count > 0)
                    {
                        stc.Times = new List<MyCareTime>();

                        for(int i=0;i< care.Times.Count;i++)
                        {
                            // Durations without an id are skipped. If every duration lacks one,
                            // the care is still returned with an empty Times list.
                            if (care.Times[i].Id.HasValue)
                            {
                                // DurationLabel is built from the minutes, so Time 30 gives "30
                                // min". LineColor always starts at 1.
                                MyCareTime t = new MyCareTime
                                {
                                    ID = care.Times[i].Id.Value,
                                    CareID = care.Id.Value,
                                    NbCredit = care.Times[i].NbCredit,
                                    Time = care.Times[i].Time,
                                    DurationLabel = care.Times[i].Time + " min",
                                    LineColor = 1
                                };
                                stc.Times.Add(t);
                                if (App.isVelbeNix)
                                {
                                    App.localdb.SaveModifCareTime(t);
                                }
                            }
                        }

                        if (App.isVelbeNix)
                        {
                            List<MyCareTime> ctl = App.localdb.GetRelatedSessionTimes(care.Id.Value);
                            // Stale times use the same rule as points: they are removed only when
                            // the stored count exceeds the incoming count, and a stored time is
                            // deleted when its ID appears nowhere in care.Times.
                            if ((ctl.Count > care.Times.Count))
                            {
                                for (int i = 0; i < ctl.Count; i++)
                                {
                                    if (care.Times.FindIndex(
                                        (x) =>
                                            (x.Id == ctl[i].ID)) < 0)
                                    {
                                        App.localdb.DeleteCareTime(ctl[i]);
                                    }
                                }
                            }
                        }
                        if (App.isVelbeNix)
                        {
                            // This is a plain update or insert keyed by SessionID, unlike
                            // SaveModifBelvivexCareWithChildren. The children were already written
                            // one by one above.
                            App.localdb.SaveModifBelvivexCare(stc);
                        }
                        return stc;
                    }
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "rejected Care : ID:" + care.Id.Value + " because of Times");
                    return null; //incomplete BelvivexCare because no Times
                }
                // Reached when GetListPoint returned null for the care's points.
                LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "rejected Care : ID:" + care.Id.Value + " because points not valids");
                return null;//the points are're not right returning null
            }
            // Reached when care.CarePoints is null.
            LoggerHelper.Log(LoggerHelper.eLogLevel.Info, LTAG, "rejected Care : ID:" + care.Id.Value + " because of NbPoints");
            return null;//the points are'nt here
        }

    }
}
