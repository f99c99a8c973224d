/*
 * Button that flips its IsSelect flag on every click and shows ToggledImage or UnToggledImage in a
 * Viewbox to match, raising PropertyChanged.
 */
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;


namespace RfidStation.Keyboard
{
    public class LangButton : Button, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Casts Content to Viewbox, so it throws if Content is replaced with anything other than
        /// the Viewbox made in the constructor.
        /// </summary>
        public System.Windows.Media.Stretch Stretch
        {
            get { return ((Viewbox)Content).Stretch; }
            set { ((Viewbox)Content).Stretch = value; }
        }
        
        public bool IsSelect
        {
            get { return (bool)GetValue(IsSelectProperty); }
            // Only this CLR setter swaps the image and raises PropertyChanged; a value set through
            // the dependency property itself, such as by a binding, does neither.
            set
            {
                SetValue(IsSelectProperty, value);
                ((Viewbox)Content).Child = value ? ToggledImage : UnToggledImage;

                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("IsSelect"));
                }
            }
        }
        public LangButton()
        {
            var viewBox = new Viewbox();
            Content = viewBox;
        }

        public Canvas ToggledImage { get; set; }
        public Canvas UnToggledImage { get; set; }

        protected override void OnClick()
        {
            IsSelect = !IsSelect;
            base.OnClick();
        }
        
        public static readonly DependencyProperty IsSelectProperty =
            DependencyProperty.Register("IsSelect", typeof(bool), typeof(LangButton));
    }
}
