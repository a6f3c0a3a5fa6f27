/*
 * Lets the user correct a country code and phone number and request a new verification code. The
 * resend handler joins the two trimmed fields into a plus-prefixed number and sends the code
 * through Twillio. On success it stores the parts in public properties and closes with a true
 * result after a short pause. On failure the window stays open with the button enabled again, so
 * the caller reads the properties only after ShowDialog returns true.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WpfApp1.Services;

namespace vellefen
{
    public partial class ResendCodeWindow : Window
    {
        /// <summary>
        /// Set only after a successful send, together with PhoneNumber and CodeResent; null
        /// otherwise.
        /// </summary>
        public string? CountryCode { get; private set; }
        public string? PhoneNumber { get; private set; }
        public bool CodeResent { get; private set; }

        public ResendCodeWindow(string countryCode, string phoneNumber)
        {
            InitializeComponent();
            CountryCodeTextBox.Text = countryCode;
            PhoneTextBox.Text = phoneNumber;
            
            // Focus on country code field
            CountryCodeTextBox.Focus();
            // Selecting the prefilled code lets typing replace it at once.
            CountryCodeTextBox.SelectAll();
        }

        private async void ResendButton_Click(object sender, RoutedEventArgs e)
        {
            string countryCode = CountryCodeTextBox.Text.Trim();
            string phoneNumber = PhoneTextBox.Text.Trim();

            // Validate
            if (string.IsNullOrWhiteSpace(countryCode) || string.IsNullOrWhiteSpace(phoneNumber))
            {
                StatusTextBlock.Text = "Both country code and phone number are required.";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                return;
            }

            // Build full phone number with + prefix
            string fullPhone = "+" + countryCode + phoneNumber;

            try
            {
                // Disabled while the request runs so repeated clicks cannot send twice. Every
                // failure path enables it again; on success the window closes instead.
                ResendButton.IsEnabled = false;
                StatusTextBlock.Text = "Sending verification code...";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Yellow;

                // Send verification code
                bool codeSent = await Twillio.SendVerificationCodeAsync(fullPhone);
                
                if (codeSent)
                {
                    StatusTextBlock.Text = $"✓ Verification code sent to {fullPhone}";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.LightGreen;
                    
                    // Save the updated phone number
                    CountryCode = countryCode;
                    PhoneNumber = phoneNumber;
                    CodeResent = true;

                    // Wait a moment then close
                    await Task.Delay(1500);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    StatusTextBlock.Text = "Error: Failed to send verification code. Please check your phone number and try again.";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    ResendButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the send appear inline, and the public properties keep their
                // previous values.
                StatusTextBlock.Text = $"Error: {ex.Message}";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                ResendButton.IsEnabled = true;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
