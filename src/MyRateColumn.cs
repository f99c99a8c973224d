/*
 * Supplies the DataGrid cells for a Book row: a vertical panel with an ImTheSuperStar bound
 * two-way to AvgRating, a line showing the "WasRead" resource text and the slider's value as a
 * percentage, and a 0–100 slider bound to ReadedVolume. The whole panel is enabled or disabled
 * from the row's OperationResult through OperationResultToBoolConverter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RfidStation
{
    /// <summary>
    /// Колонка оценки книги в DataGrid: звезды, прочитанный объем и ползунок 0–100.
    /// </summary>
    public class MyRateColumn : DataGridColumn
    {
        /// <summary>
        /// Display and editing use the same freshly built panel; the cell is ignored and null is
        /// passed for the GridView argument.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => CreateCellElement(null, dataItem);

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => CreateCellElement(null, dataItem);

        public FrameworkElement CreateCellElement(GridView cell, object dataItem)
        {
            #region сгенерированные фрагменты кода Blend
            StackPanel stackPanel = null;
            if (stackPanel == null)
            {
                stackPanel = new StackPanel() { Orientation = Orientation.Vertical };
                var slider = new Slider();
                var star = new ImTheSuperStar();
                var textBlock1 = new TextBlock { FontSize = 16, Margin = new Thickness(0, 25, 5, 0), FontWeight = FontWeights.Black };
                var textBlock2 = new TextBlock { FontSize = 16, Margin = new Thickness(0, 25, 0, 0), FontWeight = FontWeights.Black };
                // Only the star gets an explicit DataContext; the slider and panel bindings
                // resolve against the DataContext inherited from the cell. A non-Book item makes
                // the cast throw.
                star.DataContext = (Book)dataItem;
                Binding starBinding = new Binding("AvgRating");
                starBinding.Mode = BindingMode.TwoWay;
                star.SetBinding(ImTheSuperStar.ValueProperty, starBinding);
                stackPanel.Children.Add(star);

                slider.Minimum = 0;
                slider.Maximum = 100;
                slider.Margin = new Thickness(0, 3, 0, 3);
                Binding sliderBinding = new Binding("ReadedVolume");
                // Slider.Value binds two-way by default, so dragging the thumb writes back to
                // ReadedVolume.
                slider.SetBinding(Slider.ValueProperty, sliderBinding);
                textBlock1.SetResourceReference(TextBlock.TextProperty, "WasRead");
                // Bound to the slider itself, so the text follows the thumb: a Value of 40 shows
                // "40 %".
                textBlock2.DataContext = slider;
                Binding valueBinding = new Binding("Value");
                valueBinding.StringFormat = "{0} %";
                textBlock2.SetBinding(TextBlock.TextProperty, valueBinding);
                var controlPanel = new StackPanel();
                controlPanel.Orientation = Orientation.Horizontal;
                controlPanel.Children.Add(textBlock1);
                controlPanel.Children.Add(textBlock2);
                stackPanel.Children.Add(controlPanel);
                stackPanel.Children.Add(slider);
                var binding = new Binding("OperationResult") { Converter = new OperationResultToBoolConverter() };
                stackPanel.SetBinding(UIElement.IsEnabledProperty, binding);
            }
            #endregion

            return stackPanel;
        }
    }
}
