using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EcoChangeStart
{
    class PlaceholderTextBox : TextBox
    {
        private PlaceholderAdorner MyAdoner;

        public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register("Placeholder", typeof(string), typeof(PlaceholderTextBox), new UIPropertyMetadata("", (d, e) => (d as PlaceholderTextBox).OnPlaceholderPropertyChanged(e)));

        public string Placeholder
        {
            get
            {
                return (string)GetValue(PlaceholderProperty);
            }
            set
            {
                SetValue(PlaceholderProperty, value);
            }

        }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            this.Loaded += InitializeAdorner;
        }

        private void InitializeAdorner(object sender, RoutedEventArgs e)
        {
            try
            {
                var layer = AdornerLayer.GetAdornerLayer(this);

                // Remove the adorner of the last load
                if (MyAdoner != null)
                {
                    (VisualTreeHelper.GetParent(MyAdoner) as AdornerLayer)?.Remove(MyAdoner);
                }

                MyAdoner = new PlaceholderAdorner(this);
                MyAdoner.SetPlaceholderText(Placeholder);

                if (layer != null)
                {

                    layer.Add(MyAdoner);
                    if (string.IsNullOrEmpty(Text))
                    {
                        MyAdoner.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MyAdoner.Visibility = Visibility.Hidden;
                    }
                }
            }
            catch (System.Exception)
            {
                //Rarely is not added
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (MyAdoner != null)
            {
                if (string.IsNullOrEmpty(Text))
                {
                    MyAdoner.Visibility = Visibility.Visible;
                }
                else
                {
                    MyAdoner.Visibility = Visibility.Hidden;
                }
            }
        }

        protected void OnPlaceholderPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (MyAdoner != null)
            {
                MyAdoner.SetPlaceholderText((string)e.NewValue);
            }
        }
    }
}
