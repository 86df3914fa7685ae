/*
 * Builds the display form of a stored BelvivexCare by decoding its two Base64 images into
 * ImageSource objects that Xamarin.Forms can show. A decoding failure is logged and leaves only
 * that image null. A treatment is returned only when the care has at least two points and at least
 * one duration; otherwise the result is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;

namespace BrimeRel.Models
{
    public class BelvivexTreatment
    {
        public int SessionID { get; set; }
        public ImageSource Number { get; set; }
        public ImageSource Image { get; set; }
        public string Name { get; set; }
        public int RefPressure { get; set; }
        public List<SessionPoint> ListPoints { get; set; }
        public long StayCredits { get; set; }

        public List<MyCareTime> Times { get; set; }

        /// <summary>
        /// A number image as Base64 string
        /// </summary>
        public string NbBase64 { get; set; }
        /// <summary>
        /// A  image as Base64 string
        /// </summary>
        public string ImgBase64 { get; set; }
        /// <summary>
        /// Category of the Care
        /// </summary>
        public int CategoryID { get; set; }

        public static  BelvivexTreatment BelvivexCareToBelvivexTreatment(BelvivexCare care)
        {
            BelvivexTreatment stc = null;
            ImageSource NbImgSrc = null;
            ImageSource ImgImgSrc = null;
            Byte[] stream1 = null;
            Byte[] stream2 = null;
            // Null or empty strings are skipped. Text that is not valid Base64 makes
            // FromBase64String throw, and the catch below handles it.
            if (care.NumberBase64 != null && care.NumberBase64 != "")
            {
                try
                {
                    stream1 = Convert.FromBase64String(care.NumberBase64);



                    // The factory creates a new MemoryStream over the same bytes on each call, so
                    // the image can be loaded more than once.
                    NbImgSrc = ImageSource.FromStream(() => { return new MemoryStream(stream1); });
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "BelvivexTreatment", "failed to convert img2 to ImageSource : " + e.ToString());
                }
            }
            if (care.ImgBase64 != null && care.ImgBase64 != "")
            {
                try
                {
                    stream2 = Convert.FromBase64String(care.ImgBase64);

                    ImgImgSrc = ImageSource.FromStream(()=> { return new MemoryStream(stream2); });
                }
                catch (Exception e)
                {
                    LoggerHelper.Log(LoggerHelper.eLogLevel.Warn, "BelvivexTreatment", "failed to convert img1 to ImageSource : " + e.ToString());
                }
            }
            // NbBase64 starts empty and is filled only when the number image decoded. ImgBase64
            // stays null unless its image decoded.
            stc = new BelvivexTreatment
            {
                SessionID = care.SessionID,
                Number = null, /*set later*/
                Image = null, /*set later*/
                Name = care.Name,
                RefPressure = care.RefPressure,
                StayCredits = care.StayCredits,
                ListPoints = null, /*set later*/
                Times = null, /*set later*/
                NbBase64 = "",
                CategoryID = care.CategoryID
            };
            if (NbImgSrc != null )
            {
                stc.Number = NbImgSrc;
                stc.NbBase64 = care.NumberBase64;
            }
            if (ImgImgSrc != null)
            {
                stc.Image = ImgImgSrc;
                stc.ImgBase64 = care.ImgBase64;
            }
            // Two points, such as a start and an end, are the minimum. The point and time lists
            // are the care's own list objects, assigned without copying.
            if (care.ListPoints != null && care.ListPoints.Count >= 2)
            {
                stc.ListPoints = care.ListPoints;

                if (care.Times != null && care.Times.Count > 0)
                {
                    stc.Times = care.Times;
                    return stc;
                }
                return null; //incomplete BelvivexTreatment because no Times
            }
            return null;//the points are'nt here
        }

    }
}
