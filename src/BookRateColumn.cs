/*
 * Builds a disabled ImTheSuperStar for a Book row whose Value is bound two-way to AvgRating, so
 * the cell only displays the rating.
 */
using System.Windows;
using System.Windows.Controls;

namespace RfidStation
{
    public class BookRateColumn
    {
        public FrameworkElement CreateCellElement(GridView cell, object dataItem)
        {
            #region сгенерированные фрагменты кода Blend
            ImTheSuperStar imTheSuperStar = null;
            if (imTheSuperStar == null)
            {
                imTheSuperStar = new ImTheSuperStar();
                // Value is set directly first and then replaced by the binding below; a non-Book
                // dataItem makes the cast throw.
                imTheSuperStar.Value = ((Book)dataItem).AvgRating;
                imTheSuperStar.DataContext = dataItem;
                System.Windows.Data.Binding valueBinding = new System.Windows.Data.Binding("AvgRating");
                valueBinding.Mode = System.Windows.Data.BindingMode.TwoWay;
                imTheSuperStar.SetBinding(ImTheSuperStar.ValueProperty, valueBinding);
                imTheSuperStar.IsEnabled = false;
            }
            #endregion

            return imTheSuperStar;
        }
    }
}
