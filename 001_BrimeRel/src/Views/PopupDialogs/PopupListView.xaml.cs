/*
 * Popup dialog view that builds its XAML-defined layout first, then makes its list view model
 * field the binding context for bindings declared there.
 */
using BrimeRel.Ressources;
using BrimeRel.ViewModels.PopupDialogs.EpicureViewModels;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BrimeRel.Views.PopupDialogs
{
    public partial class PopupListView : PopupDialogView
    {
        PopupDialogListViewModel popupListViewModel;

        public List<string> PopUpListItemsSource { get; set; }

        public PopupListView()
        {
            InitializeComponent();

            BindingContext = popupListViewModel;
        }
    }
}
