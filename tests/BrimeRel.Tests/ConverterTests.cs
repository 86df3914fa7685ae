using BrimeRel.Converters;
using Xamarin.Forms;
using Xunit;

namespace BrimeRel.Tests
{
    [Collection("Forms")]
    public class ConverterTests
    {
        sealed class Row : System.ComponentModel.INotifyPropertyChanged
        {
            bool _wide;
            decimal? _amount;
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public bool Wide { get => _wide; set { _wide = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Wide))); } }
            public decimal? Amount { get => _amount; set { _amount = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Amount))); } }
        }

        [Fact]
        public void ConvertersDriveBoundViews()
        {
            Xamarin.Forms.Internals.FormsHost.RunPending(); // makes this thread the main thread, where bindings apply at once
            var row = new Row();
            var label = new Label { BindingContext = row };
            label.SetBinding(Grid.ColumnSpanProperty, new Binding(nameof(Row.Wide), converter: new BoolToColumnSpanConverter()));
            var entry = new Entry { BindingContext = row };
            entry.SetBinding(Entry.TextProperty, new Binding(nameof(Row.Amount), converter: new DecimalConverter()));

            Assert.Equal(1, label.GetValue(Grid.ColumnSpanProperty));
            Assert.Equal("0", entry.Text);
            row.Wide = true;
            row.Amount = 12m;
            Assert.Equal(2, label.GetValue(Grid.ColumnSpanProperty));
            Assert.Equal("12", entry.Text);

            entry.Text = "3";
            Assert.Equal(3m, row.Amount);
            entry.Text = "abc";
            Assert.Equal(0m, row.Amount);
            entry.Text = "7";
            entry.Text = "";
            Assert.Equal(0m, row.Amount);
        }
    }
}
