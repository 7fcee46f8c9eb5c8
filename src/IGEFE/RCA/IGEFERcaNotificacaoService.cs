/*
 * Emails the supervisors when the automatic RCA export ends with errors. NotificarErros stops
 * quietly when there is no SMTP server or no valid supervisor address. Otherwise it sends the text
 * from ComporMensagem from the school's address. Any returned text or exception is written to the
 * permanent log instead of being thrown.
 */
using InovarDal.DataAcessFactorys;
using InovarDal.DALENSINOBASICO;
using InovarDal.DALIDENT;
using InovarServices.EMAIL;
using InovarServices.GLOBAL_.Mensagens;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace galnevex.Integrations.IGEFE.RCA
{
    public static class IGEFERcaNotificacaoService
    {
        internal const string Assunto = "Exportação automática RCA com erros";

        private const string TagLog = nameof(IGEFERcaNotificacaoService);
        private const string MenuValidacao = "[Diversos » IGEFE]";

        public static void NotificarErros(DateTime dataExportacao, string anoLetivoText)
        {
            try
            {
                // Sem SMTP configurado não há como notificar.
                Configuracao cfg = new Configuracao(1);
                // Both the configuration and the school are read with id 1.
                if (string.IsNullOrWhiteSpace(cfg.Smtp)) return;

                List<string> destinos = DaEmailsSupervisores();
                if (!destinos.Any()) return;

                Escola escola = new Escola(1);

                EmailService emailService = new EmailService();
                Tuple<string, string> nomeAmigavelEmailRespondPara = emailService.Get_EmailNomeAmigavel_EmailRespondPara();

                string resultado = emailService.SendEmail(cfg.Smtp, cfg.LoginSMTP, cfg.PasswSMTP, Assunto, escola.Email, "", ComporMensagem(dataExportacao, anoLetivoText), cfg.SMTPEnableSSL, cfg.PortaSMTP, nomeAmigavelEmailRespondPara.Item1, nomeAmigavelEmailRespondPara.Item2, destinos);
                // A non-empty return from SendEmail is treated as error text and logged.
                if (!string.IsNullOrEmpty(resultado)) RegistarLog(resultado, nameof(NotificarErros));
            }
            catch (Exception ex)
            {
                RegistarLog(ex.ToString(), nameof(NotificarErros));
            }
        }

        internal static string ComporMensagem(DateTime dataExportacao, string anoLetivoText)
        {
            // The month name comes from the export date in Portuguese; for example, month 3 gives
            // "março". The school-year part is added only when text is given, so "2023/2024"
            // becomes " (ano letivo 2023/2024)".
            string mes = CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetMonthName(dataExportacao.Month);
            string anoLetivo = string.IsNullOrWhiteSpace(anoLetivoText) ? "" : " (ano letivo " + anoLetivoText + ")";

            return "A exportação automática RCA de " + mes + anoLetivo + " terminou com erros." + Environment.NewLine +
                   "Aceda a " + MenuValidacao + " para verificar quais os erros.";
        }

        private static List<string> DaEmailsSupervisores()
        {
            // Keeps only the addresses that EEmailValido accepts, so an empty result stops the
            // send.
            return MensagensService.DaEMailsSupervisores().Where(x => InovarServices.GLOBAL_.EmailService.EEmailValido(x, true)).ToList();
        }

        private static void RegistarLog(string texto, string metodo)
        {
            // Logging failures are swallowed, so RegistarLog, which is also called from the catch
            // block in NotificarErros, never lets an exception escape.
            try
            {
                LogPermanenteFactory.Save(TagLog, texto, TagLog + "." + metodo);
            }
            catch
            {
            }
        }
    }
}
