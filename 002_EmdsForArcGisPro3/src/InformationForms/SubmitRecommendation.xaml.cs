/*
 * A WPF dialog collects a name, a reply address and a suggestion, and emails them when the submit
 * button is clicked. The click handler first checks that all three fields are filled in, then
 * calls SendEmail. It thanks the user and calls ClearForm only if sending returns without
 * throwing, so a failed send leaves the typed text in place for another try.
 */
using System;
using System.Windows;
using System.Net.Mail;

namespace EmdsForArcGisPro3.InformationForms
{
    public partial class SubmitRecommendation : Window
    {
        public SubmitRecommendation()
        {
            InitializeComponent();
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string name = nameTextBox.Text;
            string email = emailTextBox.Text;
            string suggestion = suggestionTextBox.Text;

            // Text that is only whitespace counts as missing, and nothing is sent.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(suggestion))
            {
                MessageBox.Show("Please fill in all fields.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                SendEmail(name, email, suggestion);
                MessageBox.Show("Thank you for your suggestion!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                ClearForm();
            }
            catch (Exception ex)
            {
                // Any exception from SendEmail lands here, whether it comes from a malformed reply
                // address or from an SMTP failure.
                MessageBox.Show($"Failed to send email: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SendEmail(string name, string email, string suggestion)
        {
            string toEmail = "suggestions@feedback.example";
            string subject = $"New Feature Suggestion from {name}";
            string body = $"Name: {name}\nEmail: {email}\n\nSuggestion:\n{suggestion}";

            using (SmtpClient smtpClient = new SmtpClient("smtp.office365.com", 587))
            {
                smtpClient.UseDefaultCredentials = false;
                // The password is read from the environment on every send rather than being stored
                // in the dialog.
                smtpClient.Credentials = new System.Net.NetworkCredential("support@feedback.example", Environment.GetEnvironmentVariable("EMDS_SMTP_PASSWORD"));
                smtpClient.EnableSsl = true;
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                MailMessage mailMessage = new MailMessage("support@feedback.example", toEmail, subject, body);
                // The submitter goes in Reply-To, not From, so replies reach them while the
                // message is sent from the authenticated account. An invalid address throws
                // FormatException before anything is sent.
                mailMessage.ReplyToList.Add(new MailAddress(email));
                smtpClient.Send(mailMessage);
            }
        }

        private void ClearForm()
        {
            nameTextBox.Clear();
            emailTextBox.Clear();
            suggestionTextBox.Clear();
        }
    }
}
