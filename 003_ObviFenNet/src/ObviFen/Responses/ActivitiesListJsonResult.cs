/*
 * Result holding a list of activities and an integer Total beside the inherited status fields.
 */
using System.Collections.Generic;

namespace ObviFen
{
	public class ActivitiesListJsonResult : AbstractJsonResult
	{
		public List<Activity> Activities { get; set; }
		public int Total { get; set; }
	}
}
