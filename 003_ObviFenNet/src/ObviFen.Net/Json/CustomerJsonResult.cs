/*
 * A reply wrapping one customer object, with no JSON name override.
 */
namespace ObviFen
{
    public class CustomerJsonResult : AbstractJsonResult
    {
        public Customer Customer { get; set; }
    }
}
