/*
 * Code-behind for a XAML-defined content page whose constructor only loads its compiled markup.
 * Navigate lets a page with this name be reloaded over itself.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using BrimeRel.Models;
using ServerCom;
using ServerCom.Communication;
using ServerCom.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ServerCom.Enums;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace BrimeRel.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomerPage : ContentPage
    {
        public CustomerPage()
        {
            InitializeComponent();
        }
    }
}
