/*
 * Button that flips its IsToggle dependency property on each click before running the base click
 * handling, so Click handlers already see the new state.
 */
using System.Windows;
using System.ComponentModel;

namespace RfidStation
{
    public class FontButton : System.Windows.Controls.Button, INotifyPropertyChanged
    {
        public static readonly DependencyProperty IsToggleProperty =
            DependencyProperty.Register("IsToggle", typeof(bool), typeof(FontButton));

        public bool IsToggle
        {
            get { return (bool)GetValue(IsToggleProperty); }
            // PropertyChanged is raised only through this setter; values applied by SetValue
            // directly, bindings or styles don't raise it.
            set
            {
                SetValue(IsToggleProperty, value);
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsToggle"));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected override void OnClick()
        {
            IsToggle = !IsToggle;
            base.OnClick();
        }
    }
}
