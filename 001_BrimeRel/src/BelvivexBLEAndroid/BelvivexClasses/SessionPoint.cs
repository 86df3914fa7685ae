/*
 * Turns a care's points into SessionPoint rows keyed by point ID and care ID, checking each
 * point's zone against the selected device's spare type, and saves each row to the local database
 * when App.isVelbeNix is true.
 */
using SQLite;
using System.Collections.Generic;
using SQLiteNetExtensions.Attributes;
using ObviFen.Entity;

namespace BrimeRel.Models
{
	public class SessionPoint
	{
		[PrimaryKey, NotNull]
		public int ID { get; set; }
		[ForeignKey(typeof(BelvivexCare))]
		public int CareID { get; set; }
		public int Position { get; set; }
		public int Time { get; set; }
		public int Pressure { get; set; }
		public int Zone { get; set; }
		public int Systole { get; set; }


		/// <summary>
		/// Returns null when the care has fewer than two points or at the first invalid point,
		/// otherwise one row per point in the care's order.
		/// </summary>
		public static List<SessionPoint> GetListPoint(ObviFen.Care care)
		{
			List<SessionPoint> listPoint = null;

			if(care.CarePoints.Count >= 2)
			{
				listPoint = new List<SessionPoint>();

				for (int i = 0; i < care.CarePoints.Count; i++)
				{
					if(care.CarePoints[i].Id == null)
					{
						listPoint=null;
						LoggerHelper.Log( LoggerHelper.eLogLevel.Error, "Checking SessionPoint", " Reject Care:" + care.Id.Value + " : points with noId");
						break;
					}
					// Pants accept only zones below 3 and masks only zone 3, so zone 3 on pants or
					// zone 2 on a mask rejects the whole care.
					if (App.selectedDevice.Model.SpareType == "pants"  &&
						care.CarePoints[i].SpareZone.Refzone >=3)
					{
						listPoint=null;
						LoggerHelper.Log( LoggerHelper.eLogLevel.Error, "Checking SessionPoint", " Reject Care:" + care.Id.Value + " : points for pants with mask zone");
						break;
					}
					if (App.selectedDevice.Model.SpareType == "mask"  &&
						care.CarePoints[i].SpareZone.Refzone != 3)
					{
						listPoint=null;
						LoggerHelper.Log( LoggerHelper.eLogLevel.Error, "Checking SessionPoint", " Reject Care:" + care.Id.Value + " : points for mask with pants zone");
						break;
					}
						SessionPoint point = new SessionPoint
						{
							ID = care.CarePoints[i].Id.Value,
							CareID = care.Id.Value,
							Position = care.CarePoints[i].Position,
							Time = care.CarePoints[i].Duration,
							Pressure = care.CarePoints[i].Pressure,
							Zone = care.CarePoints[i].SpareZone.Refzone,
							Systole = care.CarePoints[i].SystolePeriodicity
						};
					listPoint.Add(point);
					// Rows are saved as they are built, so rows saved before a later rejection
					// stay stored.
					if(App.isVelbeNix == true)
					{
						App.localdb.SaveModifSessionPoint(point);
					}
				}
			}
			return listPoint;
		}

	}
}
