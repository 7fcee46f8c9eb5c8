/*
 * Reads the sender's display name and reply-to address from the configuration row, and sends
 * messages over SMTP. SendEmail returns an empty string on success and the exception's message on
 * failure instead of throwing, so callers must check the returned text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EMAIL
{
    /// <summary>Sends the school's e-mail through the SMTP server it is given.</summary>
    public partial class EmailService
    {
        /// <summary>The sender's friendly name and the reply-to address (Configuracao NomeAmigavelEmail, EmailRespondPara).</summary>
        public Tuple<string, string> Get_EmailNomeAmigavel_EmailRespondPara()
        {
            var dt = SQL.Q(BdItem.Regular, "SELECT NomeAmigavelEmail, EmailRespondPara FROM D_Configuracao WHERE PK_Configuracao = 1");
            // Without the configuration row both values are empty, which SendEmail treats as no
            // display name and no reply-to address.
            if (dt.Rows.Count == 0) return Tuple.Create("", "");
            return Tuple.Create(dt.Rows[0].Try("NomeAmigavelEmail", ""), dt.Rows[0].Try("EmailRespondPara", ""));
        }

        /// <summary>Sends one message to the addresses; returns "" or the error.</summary>
        public string SendEmail(string smtp, string login, string password, string assunto, string de, string cc, string corpo, bool ssl, int porta,
            string nomeAmigavel, string respondePara, List<string> destinos)
        {
            try
            {
                using (var message = new MailMessage())
                using (var client = new SmtpClient(smtp, porta > 0 ? porta : 25))
                {
                    // With no display name given, the sender's address is also shown as the name.
                    message.From = new MailAddress(de, string.IsNullOrEmpty(nomeAmigavel) ? de : nomeAmigavel, Encoding.UTF8);
                    // A malformed address throws here, before anything is sent, and its message is
                    // returned by the catch below.
                    foreach (var destino in destinos) message.To.Add(destino);
                    if (!string.IsNullOrWhiteSpace(cc)) message.CC.Add(cc);
                    if (!string.IsNullOrWhiteSpace(respondePara)) message.ReplyToList.Add(respondePara);
                    message.Subject = assunto;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.Body = corpo;
                    message.BodyEncoding = Encoding.UTF8;
                    client.EnableSsl = ssl;
                    // Credentials are set only when a login is given; otherwise the client sends
                    // without authenticating.
                    if (!string.IsNullOrEmpty(login)) client.Credentials = new NetworkCredential(login, password);
                    client.Send(message);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
