/*
 * Declares an email sender with a SendGrid send that returns its response and a plain send.
 */
using System.Threading.Tasks;
using SendGrid;

namespace Privoza.Email
{
    public interface IEmail
    {
        Task<Response> SendBySendGrid(string system, string toEmail, string subject, string html);

        Task Send(string toEmail, string subject, string html);
    }
}
