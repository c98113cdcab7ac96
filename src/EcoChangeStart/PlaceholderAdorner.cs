/*
 * Draws placeholder text at half opacity over another element, as an adorner. Its only visual
 * child is one TextBlock, stretched over the adorned element's rendered size.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EcoChangeStart
{
    public class PlaceholderAdorner : Adorner
    {
        private TextBlock placeholder;
        private VisualCollection visualChildren;

        public PlaceholderAdorner(System.Windows.UIElement adornedElement) : base(adornedElement)
        {
            // With IsHitTestVisible set to false, mouse clicks pass through to the control
            // underneath.
            placeholder = new TextBlock() { Margin = new System.Windows.Thickness(5, 3, 5, 3), Opacity = 0.5, IsHitTestVisible = false };
            visualChildren = new VisualCollection(this);
            visualChildren.Add(placeholder);
        }

        /// <summary>
        /// The adorned element must be a FrameworkElement, which supplies ActualWidth and
        /// ActualHeight. The text box is placed at its top-left, and the margin insets the text by
        /// 5 and 3 pixels.
        /// </summary>
        protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
        {
            var element = AdornedElement as System.Windows.FrameworkElement;

            int left = 0;
            int top = 0;
            double width = element.ActualWidth;
            double height = element.ActualHeight;
            placeholder.Arrange(new System.Windows.Rect(left, top, width, height));
            return finalSize;
        }

        /// <summary>
        /// This override and GetVisualChild add the TextBlock to the visual tree, so WPF lays it
        /// out and draws it.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                return visualChildren.Count;
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visualChildren[index];
        }

        public void SetPlaceholderText(string text)
        {
            placeholder.Text = text;
        }
    }
}
