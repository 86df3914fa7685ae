/*
 * A reply type that adds no fields to the abstract JSON result.
 */
namespace ObviFen
{
    public class BaseJsonResult : AbstractJsonResult
    {
    }
}
