using Xamarin.Forms;

namespace BrimeRel.Models
{
    /// <summary>A line of the after-sales test list.</summary>
    public class AfterSalesServiceTest
    {
        /// <summary>The tests, in the order of the list.</summary>
        public enum Test
        {
            MOTORS,
            SPO2,
            VALVES,
            LED
        }

        public enum TestState
        {
            NOTRUNNED
        }

        public Test TestId { get; set; }
        public string Name { get; set; }
        public ImageSource Icon { get; set; }
        public TestState State { get; set; }
        public string TestLabel { get; set; }
        public ImageSource StateImg { get; set; }
    }
}
