/*
 * Holds four images from the RfidStation assembly's resources, loaded once by the static field
 * initializers when the class is first used; a missing resource makes that first access fail with
 * a TypeInitializationException.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RfidStation
{
    public static class ResourceImages
    {
        public static ImageSource ImgBigFb = BitmapFrame.Create(
            new Uri("pack://application:,,,/RfidStation;component/Resources/Images/BigFb.png"));
        public static ImageSource ImgBigVk = BitmapFrame.Create(
            new Uri("pack://application:,,,/RfidStation;component/Resources/Images/BigVk.png"));
        public static ImageSource ImgBigFbNot = BitmapFrame.Create(
            new Uri("pack://application:,,,/RfidStation;component/Resources/Images/BigFb_not.png"));
        public static ImageSource ImgBigVkNot = BitmapFrame.Create(
            new Uri("pack://application:,,,/RfidStation;component/Resources/Images/BigVk_not.png"));
    }
}
