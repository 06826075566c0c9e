/*
 * Sends one HTML email either through SendGrid or through an SMTP server. Both paths read their
 * settings from configuration on every call and share the same sender address key,
 * Email:FromEmail.
 */
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using SendGrid;
using SendGrid.Helpers.Mail;
using System.Net;

namespace Privoza.Email
{
    public class Email : IEmail
    {
        private readonly IConfiguration _config;

        public Email(IConfiguration config)
        {
            _config = config;
        }

        public async Task<Response> SendBySendGrid(string system, string toEmail, string subject, string html)
        {
            var client = new SendGridClient(_config["Email:SendGridAPIKey"]);

            // The sender display name comes from the key "Email:FromName:" plus the upper-cased
            // system. For example, system "shop" reads Email:FromName:SHOP, and a null system
            // reads Email:FromName:Default.
            var msg = new SendGridMessage()
            {
                From = new EmailAddress(_config["Email:FromEmail"], _config["Email:FromName:" + (system?.ToUpper() ?? "Default")]),
                Subject = subject,
                PlainTextContent = string.Empty,
                HtmlContent = html
            };

            msg.AddTo(new EmailAddress(toEmail));


            // Returns the response without checking it, so callers must check its status code.
            var result = await client.SendEmailAsync(msg);

            return result;
        }

        public async Task Send(string toEmail, string subject, string html)
        {
            // int.Parse throws if the port setting is missing or not numeric, so the failure comes
            // before any connection is attempted.
            using (var smtp = new SmtpClient()
            {
                Host = _config["Email:Smtp:Host"],
                Port = int.Parse(_config["Email:Smtp:Port"])
            })
            {
                // Credentials are set only when both values are present.
                if (!string.IsNullOrWhiteSpace(_config["Email:Smtp:Username"]) && !string.IsNullOrWhiteSpace(_config["Email:Smtp:Password"]))
                    smtp.Credentials = new NetworkCredential(_config["Email:Smtp:Username"], _config["Email:Smtp:Password"]);
                // The HTML body goes out as is, with IsBodyHtml set and no plain-text part.
                await smtp.SendMailAsync(new MailMessage(_config["Email:FromEmail"], toEmail, subject, html) { IsBodyHtml = true });
            }
        }
    }
}
