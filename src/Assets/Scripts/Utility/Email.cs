/*
 * Plain data holder for an email's subject, body and recipient address, which can be set either
 * through the constructor or through the properties.
 */
namespace App
{
    public class Email
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string RecipientEmail { get; set; }

        public Email()
        {
        }

        public Email(string subject, string body, string recipientEmail)
        {
            Subject = subject;
            Body = body;
            RecipientEmail = recipientEmail;
        }
    }
}
