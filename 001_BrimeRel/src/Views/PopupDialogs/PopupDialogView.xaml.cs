using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BrimeRel.Views.PopupDialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupDialogView : Grid
    {
               

        #region Dialog Margin property

        public static readonly BindableProperty DialogMarginProperty = BindableProperty.Create(nameof(DialogMargin), typeof(Thickness), typeof(PopupDialogView),
            validateValue: (b, v) => ((Thickness)v).Left >= 0 && ((Thickness)v).Top >= 0 && ((Thickness)v).Right >= 0 && ((Thickness)v).Bottom >= 0);

        /// <summary>
        /// Gets or sets a value indicating the grid row index.
        /// </summary>
        public int Row { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the grid column index.
        /// </summary>
        public int Column { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the grid column Span.
        /// </summary>
        public int ColumnSpan { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the grid row Span.
        /// </summary>
        public int RowSpan { get; set; }

        /// <summary>
        /// Gets or sets the dialog view margin
        /// </summary>
        public Thickness DialogMargin
        {
            get
            {
                return (Thickness)GetValue(DialogMarginProperty);
            }
            set
            {
                SetValue(DialogMarginProperty, value);
            }
        }

        #endregion




        #region View Constructor

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public PopupDialogView() : base()
        {

        }

        #endregion

        #region Binable Property changed



        #endregion
    }
}
