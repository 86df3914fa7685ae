// Stand-in for DLToolkit.Forms.Controls: FlowListView, a Forms ListView. The project only calls FlowListView.Init() at
// start (no FlowListView is shown), and there is nothing to set up for it here.
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    public class FlowListView : ListView
    {
        public static void Init()
        {
        }
    }
}
