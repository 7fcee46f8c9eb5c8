/*
 * Persists IGEFE export records and their log entries. Each logging entry point first calls
 * GravaExportacaoIGEFE, which reuses the export row for the school and year or creates one. It
 * then adds a new log row that points at that export row. CriarLog opens a log for a send whose
 * outcome is not yet known, and AtualizarLog later fills in that same row using the id CriarLog
 * returned, so the two must be called in that order. GravarLogGeracao instead records a generated
 * file that was not sent.
 */
using InovarDal.DALENSINOBASICO;
using InovarServices.GLOBAL_;
using System;

namespace galnevex.Integrations.IGEFE.RCA
{
    public static class IGEFERcaService
    {
        /// <summary>
        /// True when EscolaService does not report the school as private.
        /// </summary>
        public static bool UsaEduConnect(string codigoEscola)
        {
            return !new EscolaService().VerificaEscolaPrivada(codigoEscola);
        }
        internal static int CriarLog(int idEscola, int anoLetivo, string codigoEscolaAgrupamento, string versaoSoftware, string relatorio, string nomeFicheiro, string enderecoIp, string utilizador)
        {
            // Marks the file as sent but not successful and stores no content; the real outcome is
            // written afterwards through AtualizarLog.
            return GravaExportacaoIGEFELOG(GravaExportacaoIGEFE(idEscola, anoLetivo, codigoEscolaAgrupamento, utilizador), versaoSoftware, true, false, null, relatorio, null, nomeFicheiro, enderecoIp, utilizador, utilizador);
        }

        internal static void AtualizarLog(int idLog, string relatorio, bool sucesso, byte[] ficheiro, string utilizador)
        {
            var log = new ExportacaoIGEFELog(idLog);

            // An id that matches no existing row loads as a new object; it is rejected here
            // instead of being saved as a fresh log.
            if (log.IsNew)
            {
                throw new InvalidOperationException("Registo da exportação " + idLog + " não encontrado.");
            }

            log.RelatorioEnvioFicheiro = relatorio;
            log.EnvioComSucesso = sucesso;

            // A null file keeps whatever content the row already holds, so a result can be
            // recorded without passing the bytes again.
            if (ficheiro != null)
            {
                log.Ficheiro = ficheiro;
            }

            log.Save(utilizador);
        }

        public static int GravarLogGeracao(int idEscola, int anoLetivo, string codigoEscolaAgrupamento, string versaoSoftwareLog, byte[] ficheiro, string nomeFicheiro, string enderecoIp, string utilizador)
        {
            // Logged as not sent, with an empty report and the generated zip attached.
            return GravaExportacaoIGEFELOG(GravaExportacaoIGEFE(idEscola, anoLetivo, codigoEscolaAgrupamento, utilizador), versaoSoftwareLog, false, false, null, "", ficheiro, nomeFicheiro, enderecoIp, utilizador, utilizador);
        }

        internal static int GravaExportacaoIGEFE(int idEscola, int ano, string codigoEscolaAgrup, string logUtilizadorIP)
        {
            // An id of 0 from the lookup means no row exists yet for this school and year.
            var escolaIGEFE = new ExportacaoIGEFE(DaIdExportacaoIGEFE(idEscola, ano));
            escolaIGEFE.Fk_Escola = idEscola;
            escolaIGEFE.Ano = ano;
            escolaIGEFE.CodigoEscolaAgrupamento = codigoEscolaAgrup;

            escolaIGEFE.Save(logUtilizadorIP);

            // For an existing row, the modification timestamp and user are also written directly,
            // keyed by its primary key.
            if (!escolaIGEFE.IsNew)
            {
                DB.Update<ExportacaoIGEFE>()
                  .Set(ExportacaoIGEFE.Columns.ModifiedOn)
                  .EqualTo(System.DateTime.Now.ToString("yyyyMMdd HH:mm:ss.fff"))
                  .Set(ExportacaoIGEFE.Columns.ModifiedBy)
                  .EqualTo(logUtilizadorIP)
                  .Where(ExportacaoIGEFE.Columns.Pk_ExportacaoIGEFE).IsEqualTo(escolaIGEFE.Pk_ExportacaoIGEFE)
                  .Execute();
            }

            return escolaIGEFE.Pk_ExportacaoIGEFE;
        }

        private static int DaIdExportacaoIGEFE(int idEscola, int ano)
        {
            var ds = DB.Select(ExportacaoIGEFE.Columns.Pk_ExportacaoIGEFE)
                    .From(ExportacaoIGEFE.Schema)
                    .Where(ExportacaoIGEFE.Columns.Fk_Escola).IsEqualTo(idEscola)
                    .And(ExportacaoIGEFE.Columns.Ano).IsEqualTo(ano)
                    .ExecuteDataSet();

            var tabela = ds.Tables[0];
            // Having no row for the school and year, or a null key, both give 0.
            if (tabela.Rows.Count == 0)
            {
                return 0;
            }
            else
            {
                var valor = tabela.Rows[0][ExportacaoIGEFE.Columns.Pk_ExportacaoIGEFE];
                if (valor != DBNull.Value)
                    return Convert.ToInt32(valor);
                else
                    return 0;
            }
        }

        /// <summary>
        /// Builds the log from id 0 and returns the key it has after saving.
        /// </summary>
        internal static int GravaExportacaoIGEFELOG(int idExportacao, string versaoSoftware, bool enviouFicheiro, bool ficheiroEnviadoComSucesso, byte[] pdfErros, string relatorioEnvioFicheiro, byte[] ficheiroZip, string nomeFicheiroZip, string enderecoIp, string utilizador, string logUtilizadorIP)
        {
            var exportacaoIGEFELog = new ExportacaoIGEFELog(0);

            exportacaoIGEFELog.Fk_ExportacaoIGEFE = idExportacao;
            exportacaoIGEFELog.VersaoSoftware = versaoSoftware;
            exportacaoIGEFELog.EnviouFicheiro = enviouFicheiro;
            exportacaoIGEFELog.EnvioComSucesso = ficheiroEnviadoComSucesso;
            exportacaoIGEFELog.RelatorioEnvioFicheiro = relatorioEnvioFicheiro;
            exportacaoIGEFELog.NomeFicheiro = nomeFicheiroZip;
            exportacaoIGEFELog.EnderecoIP = enderecoIp;
            exportacaoIGEFELog.Utilizador = utilizador;
            // The optional binary fields are set only when they are supplied.
            if (pdfErros != null) exportacaoIGEFELog.RelatorioErros = pdfErros;
            if (ficheiroZip != null) exportacaoIGEFELog.Ficheiro = ficheiroZip;

            exportacaoIGEFELog.Save(logUtilizadorIP);

            return exportacaoIGEFELog.Pk_ExportacaoIGEFELog;
        }

    }
}
