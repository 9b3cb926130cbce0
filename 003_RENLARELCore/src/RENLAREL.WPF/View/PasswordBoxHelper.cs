using System.Windows;
using System.Windows.Controls;

namespace RENLAREL.WPF.View
{
    /// <summary>
    /// Lets a view bind a <see cref="PasswordBox"/>'s password (not a dependency property) to its view model.
    /// </summary>
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
            "Password", typeof(string), typeof(PasswordBoxHelper),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordPropertyChanged));

        public static string GetPassword(DependencyObject element)
        {
            return (string)element.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject element, string value)
        {
            element.SetValue(PasswordProperty, value);
        }

        private static void OnPasswordPropertyChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is PasswordBox box)
            {
                box.PasswordChanged -= OnPasswordChanged;
                if (box.Password != (string)e.NewValue)
                    box.Password = (string)e.NewValue ?? string.Empty;
                box.PasswordChanged += OnPasswordChanged;
            }
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox box = (PasswordBox)sender;
            SetPassword(box, box.Password);
        }
    }
}
