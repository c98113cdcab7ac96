/*
 * A TextBox that shows its Placeholder text through a PlaceholderAdorner while it is empty. On
 * each Loaded event the previous adorner is removed and a new one is created. OnTextChanged
 * switches the adorner between Visible and Hidden as the text becomes empty or not. Changes to the
 * Placeholder property reach the adorner once it exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EcoChangeStart
{
    class PlaceholderTextBox : TextBox
    {
        private PlaceholderAdorner MyAdorner;

        /// <summary>
        /// The default is an empty string. The change callback passes the new value to the adorner
        /// and does nothing before the first Loaded.
        /// </summary>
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
            // The adorner layer is found by walking up the visual tree, so creating the adorner
            // has to wait until the control is loaded into one.
            this.Loaded += InitializeAdorner;
        }

        private void InitializeAdorner(object sender, RoutedEventArgs e)
        {
            try
            {
                var layer = AdornerLayer.GetAdornerLayer(this);

                // Remove the adorner of the last load
                if (MyAdorner != null)
                {
                    (VisualTreeHelper.GetParent(MyAdorner) as AdornerLayer)?.Remove(MyAdorner);
                }

                // Loaded can fire again when the control re-enters the tree, and each time a new
                // adorner replaces the one removed above.
                MyAdorner = new PlaceholderAdorner(this);
                MyAdorner.SetPlaceholderText(Placeholder);

                // With no adorner layer, the adorner exists but is never shown. OnTextChanged
                // still toggles its Visibility.
                if (layer != null)
                {

                    layer.Add(MyAdorner);
                    if (string.IsNullOrEmpty(Text))
                    {
                        MyAdorner.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        MyAdorner.Visibility = Visibility.Hidden;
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
            if (MyAdorner != null)
            {
                if (string.IsNullOrEmpty(Text))
                {
                    MyAdorner.Visibility = Visibility.Visible;
                }
                else
                {
                    MyAdorner.Visibility = Visibility.Hidden;
                }
            }
        }

        protected void OnPlaceholderPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (MyAdorner != null)
            {
                MyAdorner.SetPlaceholderText((string)e.NewValue);
            }
        }
    }
}
