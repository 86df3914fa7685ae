using System.Windows.Input;
using Xamarin.Forms;

namespace BrimeRel.Behaviors
{
    /// <summary>Runs Command with the item the user selects in the list. Unless StayColoredOnSelect, the selection is then
    /// cleared, so the same item can be chosen again. MyAutoScroll (scrolling to the selection) is the platform's.</summary>
    public class ListViewSelectedItemBehavior : BindableBehavior<ListView>
    {
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ListViewSelectedItemBehavior), null);
        public static readonly BindableProperty MyAutoScrollProperty = BindableProperty.Create(nameof(MyAutoScroll), typeof(bool), typeof(ListViewSelectedItemBehavior), false);
        public static readonly BindableProperty StayColoredOnSelectProperty = BindableProperty.Create(nameof(StayColoredOnSelect), typeof(bool), typeof(ListViewSelectedItemBehavior), false);

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public bool MyAutoScroll
        {
            get { return (bool)GetValue(MyAutoScrollProperty); }
            set { SetValue(MyAutoScrollProperty, value); }
        }

        public bool StayColoredOnSelect
        {
            get { return (bool)GetValue(StayColoredOnSelectProperty); }
            set { SetValue(StayColoredOnSelectProperty, value); }
        }

        protected override void OnAttachedTo(ListView listView)
        {
            base.OnAttachedTo(listView);
            listView.ItemSelected += OnItemSelected;
        }

        protected override void OnDetachingFrom(ListView listView)
        {
            listView.ItemSelected -= OnItemSelected;
            base.OnDetachingFrom(listView);
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
                return;
            if (Command != null && Command.CanExecute(e.SelectedItem))
                Command.Execute(e.SelectedItem);
            if (!StayColoredOnSelect)
            {
                // once the selection has reached what the list's SelectedItem is bound to
                ListView listView = AssociatedObject;
                Device.BeginInvokeOnMainThread(() => listView.SelectedItem = null);
            }
        }
    }
}
