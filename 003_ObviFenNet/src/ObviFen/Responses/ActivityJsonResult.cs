/*
 * Result carrying a single Activity beside the status fields inherited from AbstractJsonResult.
 */
namespace ObviFen
{
	public class ActivityJsonResult : AbstractJsonResult
	{
		public Activity Activity { get; set; }
	}
}
