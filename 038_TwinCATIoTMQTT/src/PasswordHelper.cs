using System.Windows;
using System.Windows.Controls;

namespace TwinCAT.IoT.MQTT
{
    /// <summary>
    /// Password dependency property for wpf password field support
    /// </summary>
    /// <remarks>See msdn forum threat -> http://social.msdn.microsoft.com/Forums/eu/wpf/thread/11f9bdd6-8f0d-4015-9ab4-c17356a0c549 </remarks>
    public static class PasswordHelper
    {
        /// <summary>
        /// A PasswordBox does not expose Password as a dependency property, so this attached
        /// property makes it bindable in both directions.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
            typeof(string), typeof(PasswordHelper),
            new FrameworkPropertyMetadata(null, OnPasswordPropertyChanged));

        /// <summary>
        /// Get password
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        public static string GetPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(PasswordProperty);
        }

        /// <summary>
        /// Set password
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="value"></param>
        public static void SetPassword(DependencyObject dp, string value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static readonly DependencyProperty IsUpdatingProperty =
       DependencyProperty.RegisterAttached("IsUpdating", typeof(bool),
       typeof(PasswordHelper));

        /// <summary>
        /// Is updating status
        /// </summary>
        /// <param name="dp"></param>
        /// <returns></returns>
        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        /// <summary>
        /// Set update status
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="value"></param>
        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        /// <summary>
        /// Password property changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnPasswordPropertyChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // Detaching the handler while writing Password prevents PasswordChanged from firing
            // back into SetPassword during the update.
            passwordBox.PasswordChanged -= PasswordChanged;

            // Skipped when the change came from the box itself, so the caret is not reset by
            // writing back the same text.
            if (!(bool)GetIsUpdating(passwordBox))
            {
                passwordBox.Password = (string)e.NewValue;
            }
            passwordBox.PasswordChanged += PasswordChanged;
        }

        /// <summary>
        /// Password changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            // IsUpdating marks the write as coming from the box so OnPasswordPropertyChanged does
            // not push the value back into it.
            SetIsUpdating(passwordBox, true);
            SetPassword(passwordBox, passwordBox.Password);
            SetIsUpdating(passwordBox, false);
        }
    }
}
