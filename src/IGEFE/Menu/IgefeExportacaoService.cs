/*
 * Backs the IGEFE menu. It loads the menu data in one call, checks an export request, and hands
 * the export to a background task through a closure. Exportar runs in that task and produces the
 * MEGA file, the RCA file or both; each file is either sent or generated as a ZIP that is logged
 * for later download, and both messages are joined into one task result. The remaining methods
 * read the export log for history, report text and the returned file. They also parse reports for
 * error-111 process numbers, which both the history count and LimparIdIgefe use. School identity
 * comes from IgefeEscola throughout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using InovarDal;
using InovarDal.DataAcessFactorys;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.IGEFE.RCA;
using galnevex.Services.Responses;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Serviço do menu IGEFE. Trata carregamento, validação e exportação em background.
    /// </summary>
    public static class IgefeExportacaoService
    {
        /// <summary>
        /// Passed as the software name to every generation and sending call for both RCA and MEGA.
        /// </summary>
        private const string Software = "InovarAlunos 2.0";

        /// <summary>Carrega tudo o que o menu precisa de uma só vez.</summary>
        public static Result<DadosMenuIgefe> GetDados(int anoLetivo, ContextoUtilizador u)
        {
            // An exception from any loader is logged and becomes one generic error, so the menu
            // gets all the data or none. GetPaises is the exception: it catches its own failures
            // and yields an empty list instead.
            try
            {
                return Result<DadosMenuIgefe>.FromOk("", new DadosMenuIgefe
                {
                    CodigoEscolaAgrupamento = IgefeEscola.GetCodigoEscolaAgrupamento(anoLetivo),
                    EInovar = u.EInovar,
                    BdAnonimizada = AnonimizadorBDs.JaCorreu(BdItem.IGEFES),
                    TiposDocumento = GetTiposDocumento(),
                    Paises = GetPaises(),
                    Historico = GetHistorico(anoLetivo)
                });
            }
            catch (Exception e)
            {
                LogPermanenteFactory.Save("IGEFE", e.ToString(), "IgefeExportacaoService.GetDados");
                return Result<DadosMenuIgefe>.FromError("Não foi possível carregar os dados do menu IGEFE.");
            }
        }

        /// <summary>
        /// Valida e inicia uma exportação em background.
        /// </summary>
        public static Result<EstadoTarefa> IniciarExportacao(PedidoExportacao p, ContextoUtilizador u)
        {
            // Validation happens before anything is queued. The anonymisation flag is read here
            // and passed in, so ValidarPedido itself needs no database.
            var erro = ValidarPedido(p, u, AnonimizadorBDs.JaCorreu(BdItem.IGEFES));
            if (erro != null) return Result<EstadoTarefa>.FromError(erro);

            // The task label is "Exportar" when sending and "Gerar" when only generating. The
            // closure captures p, and Exportar later trims p.CodigoEscola in place on that same
            // object.
            return IgefeTarefasService.Iniciar(p.Enviar ? "Exportar" : "Gerar", p.AnoLetivo,
                u.UtilizadorLog, () => Exportar(p, u));
        }

        /// <summary>
        /// Validação do pedido sem tocar na base de dados nem num logger.
        /// </summary>
        /// <param name="p">Pedido a validar.</param>
        /// <param name="u">Contexto de utilizador. Null para cobrir chamadas anónimas.</param>
        /// <param name="bdAnonimizada">true se os dados já foram anonimizados.</param>
        /// <returns>Mensagem de erro da validação ou null se o pedido é válido.</returns>
        internal static string ValidarPedido(PedidoExportacao p, ContextoUtilizador u, bool bdAnonimizada)
        {
            // Checks run in a fixed order and the first failure is returned. For example, a
            // request with month 13 and no files gets "Mês inválido.", because the month is
            // checked before the file choice.
            if (p == null) return "Pedido inválido.";
            if (u == null || !u.PodeExportar) return "Sem permissão para exportar.";
            if (p.AnoLetivo < IgefeEscola.PrimeiroAnoLetivo)
                return "O menu IGEFE só exporta a partir de " + IgefeEscola.PrimeiroAnoLetivo + "/" + (IgefeEscola.PrimeiroAnoLetivo + 1) + ".";
            int codigo;
            // The code must parse as a non-zero integer after trimming, because the export methods
            // later call int.Parse on it. " 0123 " passes, while "0" and "12a" fail.
            if (string.IsNullOrWhiteSpace(p.CodigoEscola) || !int.TryParse(p.CodigoEscola.Trim(), out codigo) || codigo == 0)
                return "Código de Escola/Agrupamento inválido.";
            if (string.IsNullOrWhiteSpace(p.VersaoSoftware)) return "Versão do software em falta.";
            if (p.Mes < 1 || p.Mes > 12) return "Mês inválido.";
            if (!p.MegaAlunos && !p.TemRca) return "Não indicou nenhum ficheiro.";
            // Generating from anonymised data is allowed; only sending is refused.
            if (p.Enviar && bdAnonimizada) return "Não é possível enviar devido a ter dados anonimizados.";
            return null;
        }

        /// <summary>Executado em background. A mensagem e o sucesso aparecem no modal de progresso.</summary>
        private static ResultadoTarefa Exportar(PedidoExportacao p, ContextoUtilizador u)
        {
            // Trimmed once, so the int.Parse calls and the file names built afterwards all use the
            // same value.
            p.CodigoEscola = p.CodigoEscola.Trim();
            IgefeDisciplinasHelper.GarantirCarregadas();
            // One timestamp is shared by both exports of the same run.
            var dataExp = DateTime.Now;
            var mensagens = new List<string>();
            var sucesso = true;

            // MEGA runs before RCA. Each message is prefixed with its file type only when both
            // files were requested.
            if (p.MegaAlunos)
            {
                var mega = ExportarMega(p, u, dataExp);
                mensagens.Add(p.TemRca ? "MEGA" + Environment.NewLine + mega.Item1 : mega.Item1);
                // sucesso stays true only if every requested export succeeded. A MEGA failure does
                // not stop the RCA step.
                sucesso &= mega.Item2;
            }
            if (p.TemRca)
            {
                var rca = ExportarRca(p, u, dataExp);
                // p.TemRca is always true inside this branch, so the prefix depends only on
                // MegaAlunos.
                mensagens.Add(p.TemRca && p.MegaAlunos ? "RCA" + Environment.NewLine + rca.Item1 : rca.Item1);
                sucesso &= rca.Item2;
            }
            if (p.Enviar)
            {
                // Se a escola chegou a enviar, fica com a exportação automática ativa.
                EscolaService.IGEFE_AtivarExportacaoAutomatica(IgefeEscola.IdEscola, true, u.UtilizadorLog, u.Ip);
            }

            // Blank messages are dropped, and the others are separated by an empty line.
            return new ResultadoTarefa
            {
                Sucesso = sucesso,
                Mensagem = string.Join(Environment.NewLine + Environment.NewLine,
                    mensagens.Where(m => !string.IsNullOrWhiteSpace(m)))
            };
        }

        /// <summary>Gera o RCA. Devolve a mensagem a apresentar e se teve sucesso.</summary>
        private static Tuple<string, bool> ExportarRca(PedidoExportacao p, ContextoUtilizador u, DateTime dataExp)
        {
            // Unlike MEGA, RCA always uses the parsed code, even for private schools.
            var codigo = int.Parse(p.CodigoEscola);
            var nome = NomeFicheiro("RCA", p.AnoLetivo, p.CodigoEscola);
            var anoLetivoTexto = IgefeEscola.AnoLetivoTexto(p.AnoLetivo);
            // The school year is mapped to a calendar month. For example, year 2024 and month 3
            // give 1 March 2025, and the class period is taken for that month.
            var sumarios = DataSumarios(p.AnoLetivo, p.Mes);
            var periodo = PeriodoAulas.DoMes(sumarios.Year, sumarios.Month);
            // The version text embeds the month name, e.g. "2.0 (RCA - março)". ClassificarTipo
            // and ExtrairRemessa read this pattern back from the log to tell RCA from MEGA and to
            // recover "RCA - março".
            var versao = $"{p.VersaoSoftware} (RCA - {NomeMes(p.Mes)})";

            if (p.Enviar)
            {
                // When sending, the service call returns the message and the success flag, and no
                // separate generation log is written here.
                var r = RCA.IGEFEAlunosService.EnviarFicheiros(IgefeEscola.IdEscola, dataExp, p.VersaoSoftware, codigo, p.AnoLetivo,
                    anoLetivoTexto, p.Alunos, p.Matriculas, p.Sumarios, p.Calendario, p.Instrumentos,
                    p.Horarios, periodo, nome, u.UtilizadorLog, Software, false, u.Ip, versao);
                return Tuple.Create(r.Item1, r.Item2);
            }

            var bytes = RCA.IGEFEAlunosService.GerarZip(IgefeEscola.IdEscola, dataExp, p.VersaoSoftware, codigo, p.AnoLetivo,
                anoLetivoTexto, p.Alunos, p.Matriculas, p.Sumarios, p.Calendario, p.Instrumentos,
                periodo, u.UtilizadorLog, Software, p.Horarios);
            // A generated-only ZIP is stored in the log with its bytes, so it shows up in the
            // history for download.
            IGEFERcaService.GravarLogGeracao(IgefeEscola.IdEscola, p.AnoLetivo, p.CodigoEscola, versao, bytes, nome, u.Ip, u.UtilizadorLog);
            return Tuple.Create("Ficheiro RCA gerado. Pode descarregá-lo nas exportações anteriores.", true);
        }

        /// <summary>Gera o ficheiro MEGA de alunos. Devolve a mensagem a apresentar e se teve sucesso.</summary>
        private static Tuple<string, bool> ExportarMega(PedidoExportacao p, ContextoUtilizador u, DateTime dataExp)
        {
            // Private schools put code 0 in the MEGA content, while the file name still uses the
            // typed code.
            var codigo = IgefeEscola.EscolaPrivada() ? 0 : int.Parse(p.CodigoEscola);
            var nome = NomeFicheiro("MEGA", p.AnoLetivo, p.CodigoEscola);
            var anoLetivoTexto = IgefeEscola.AnoLetivoTexto(p.AnoLetivo);
            // An export header row is created before branching; only the generation path below
            // writes a log entry against idExportacao.
            var idExportacao = IGEFERcaService.GravaExportacaoIGEFE(IgefeEscola.IdEscola, p.AnoLetivo, p.CodigoEscola, u.UtilizadorLog);

            // Only the first file flag is true and no period is passed, so just the student file
            // is produced.
            if (p.Enviar)
            {
                // o envio do RCA regista-se a si próprio (relatório e ZIP) no log das exportações
                var r = RCA.IGEFEAlunosService.EnviarFicheiros(IgefeEscola.IdEscola, dataExp, p.VersaoSoftware, codigo, p.AnoLetivo,
                    anoLetivoTexto, true, false, false, false, false, false, null, nome, u.UtilizadorLog, Software, u.Ip);
                return Tuple.Create(r.Item1, r.Item2);
            }

            var bytes = RCA.IGEFEAlunosService.GerarZip(IgefeEscola.IdEscola, dataExp, p.VersaoSoftware, codigo, p.AnoLetivo,
                anoLetivoTexto, true, false, false, false, false, null, u.UtilizadorLog, Software);
            // The log entry is marked as not sent and not successful, with an empty report, and it
            // holds the ZIP bytes.
            IGEFERcaService.GravaExportacaoIGEFELOG(idExportacao, p.VersaoSoftware, false, false, null, "",
                bytes, nome, u.Ip, u.UtilizadorLog, u.UtilizadorLog);
            return Tuple.Create("Ficheiro MEGA gerado. Pode descarregá-lo nas exportações anteriores.", true);
        }

        // =========================================================================== //
        //  Consulta / manutenção
        // =========================================================================== //

        /// <summary>Texto do relatório completo de um envio anterior.</summary>
        public static Result<string> GetRelatorio(int idLog)
        {
            // A missing row or a null report gives an empty string, not an error.
            var relatorio = GetRelatorioTexto(idLog);
            return Result<string>.FromOk("", relatorio ?? "");
        }

        /// <summary>Bytes do ficheiro que o IGEFE devolveu, ou null se não existir.</summary>
        public static byte[] GetFicheiro(int idLog)
        {
            var rs = SQL.Q(BdItem.ADN, "select Ficheiro from D_ExportacaoIGEFELog where PK_ExportacaoIGEFELog = @Id",
                SQL.Parameter("Id", idLog));
            // Null is returned both when the row does not exist and when the column is null.
            if (rs.Rows.Count == 0 || rs.Rows[0][0] == DBNull.Value) return null;
            return (byte[])rs.Rows[0][0];
        }

        /// <summary>
        /// Ferramenta da equipa Inovar: corrige os erros 111.
        /// </summary>
        public static Result<int> LimparIdIgefe(int idLog, ContextoUtilizador u)
        {
            // Only Inovar users may run this; everyone else gets an error before any database
            // read.
            if (u == null || !u.EInovar) return Result<int>.FromError("Só disponível para utilizadores Inovar.");

            // Process numbers are taken from the stored report of that log entry. For example, a
            // line "1234 - ... 111:O valor do campo COD_ALUNO_ME..." yields 1234.
            var ids = ProcessosErro111(GetRelatorioTexto(idLog));
            if (!ids.Any()) return Result<int>.FromError("Não existem registos para corrigir.");

            var log = new LogService(u.Utilizador, u.Ip);
            // The audit entry is written before the update runs.
            log.SetLog("DeleteIDIGEFE", "Apagou PKExportacaoIGEFELog: " + idLog, null, "");
            // Clears ID_IGEFE for each student whose process number appears in an error-111 line.
            // The count returned is the number of distinct process numbers, not the number of rows
            // updated.
            SQL.X(BdItem.ADN, "UPDATE I_IdentAluno SET ID_IGEFE = '' WHERE NumeroProcesso in " + InovarServices.GLOBAL_.UtilService.BuildIN(ids, ""));
            return Result<int>.FromOk("", ids.Count);
        }

        /// <summary>Envios já feitos na escola no ano letivo, do mais recente para o mais antigo.</summary>
        internal static List<ExportacaoLogItem> GetHistorico(int anoLetivo)
        {
            // Only non-deleted entries for this school and year are read. Entries with the same
            // CreatedOn are ordered by id, newest first.
            var rs = SQL.Q(BdItem.ADN, @"
                select l.PK_ExportacaoIGEFELog, l.CreatedOn, l.VersaoSoftware, l.Utilizador,
                       l.EnderecoIP, l.EnviouFicheiro, l.EnvioComSucesso, l.NomeFicheiro,
                       l.RelatorioEnvioFicheiro, case when l.Ficheiro is null then 0 else 1 end as TemFicheiro
                from D_ExportacaoIGEFELog l
                join D_ExportacaoIGEFE e on l.FK_ExportacaoIGEFE = e.PK_ExportacaoIGEFE
                where e.FK_Escola = @IdEscola and e.Ano = @Ano
                  and l.DeletedOn is null
                order by l.CreatedOn desc, l.PK_ExportacaoIGEFELog desc",
                SQL.Parameter("IdEscola", IgefeEscola.IdEscola), SQL.Parameter("Ano", anoLetivo));

            return rs.ToTypedList<HistoricoRow>().Select(Mapear).ToList();
        }

        /// <summary>
        /// Null columns become DateTime.MinValue or false. Automatica depends on an exact match
        /// with the automatic-export user name. The error-111 count parses the whole report of each
        /// row.
        /// </summary>
        private static ExportacaoLogItem Mapear(HistoricoRow r)
        {
            return new ExportacaoLogItem
            {
                Id = r.PK_ExportacaoIGEFELog,
                Data = r.CreatedOn ?? DateTime.MinValue,
                Tipo = ClassificarTipo(r.VersaoSoftware),
                Remessa = ExtrairRemessa(r.VersaoSoftware),
                VersaoSoftware = r.VersaoSoftware,
                Utilizador = r.Utilizador,
                EnderecoIP = r.EnderecoIP,
                EnviouFicheiro = r.EnviouFicheiro ?? false,
                Sucesso = r.EnvioComSucesso ?? false,
                Automatica = r.Utilizador == "Exportação Automática IGEFE",
                TemRelatorio = !string.IsNullOrWhiteSpace(r.RelatorioEnvioFicheiro),
                TemFicheiro = r.TemFicheiro == 1,
                NomeFicheiro = r.NomeFicheiro,
                ProcessosErro111 = ProcessosErro111(r.RelatorioEnvioFicheiro).Count
            };
        }

        /// <summary>Relatório guardado num envio.</summary>
        private static string GetRelatorioTexto(int idLog)
        {
            var rs = SQL.Q(BdItem.ADN, "select RelatorioEnvioFicheiro from D_ExportacaoIGEFELog where PK_ExportacaoIGEFELog = @Id",
                SQL.Parameter("Id", idLog));
            if (rs.Rows.Count == 0 || rs.Rows[0][0] == DBNull.Value) return null;
            return rs.Rows[0][0].ToString();
        }

        /// <summary>Tipos de documento que o IGEFE aceita para Encarregados de Educação.</summary>
        private static List<TipoDocumento> GetTiposDocumento()
        {
            // Identification types are filtered to those that RegrasDocumentos.TiposAceitesEE
            // lists for guardians; 0 and an empty string are the defaults passed to Try.
            var rs = new InovarServices.GLOBAL_.UtilService().DaTipoIdentificacao(true);
            return rs.Rows.Cast<DataRow>()
                .Select(r => new TipoDocumento { Id = r.Try("PKTipoIdent", 0), Nome = r.Try("TipoIdent", "") })
                .Where(t => RegrasDocumentos.TiposAceitesEE.Contains(t.Id))
                .ToList();
        }

        /// <summary>Lista de países para a Nacionalidade e o País de naturalidade.</summary>
        private static List<Pais> GetPaises()
        {
            try
            {
                var rs = SQL.Q(BdItem.GESTAO_ESCOLAR,
                    "select Pk_NacionalidadeMISI, Sigla, Nacionalidade from Nacionalidade_MISI");
                // Rows with id 0, or with a blank code after trimming, are dropped, and the
                // countries are sorted by name.
                return rs.Rows.Cast<DataRow>()
                    .Select(r => new Pais
                    {
                        Id = r.Try("Pk_NacionalidadeMISI", 0),
                        Sigla = r.Try("Sigla", "").Trim(),
                        Nome = r.Try("Nacionalidade", "").Trim()
                    })
                    .Where(p => p.Id > 0 && p.Sigla != "")
                    .OrderBy(p => p.Nome)
                    .ToList();
            }
            catch (Exception e)
            {
                LogPermanenteFactory.Save("IGEFE", e.ToString(), "IgefeExportacaoService.GetPaises");
                return new List<Pais>();
            }
        }

        internal static string ClassificarTipo(string versaoSoftware)
        {
            // Any version text containing "(RCA - " counts as RCA; everything else, including
            // null, counts as MEGA.
            return (versaoSoftware ?? "").Contains("(RCA - ") ? "RCA" : "MEGA";
        }

        internal static string ExtrairRemessa(string versaoSoftware)
        {
            var s = versaoSoftware ?? "";
            // Uses an ordinal search for the marker. For "2.0 (RCA - março)" the result is the
            // text between "(" and ")", i.e. "RCA - março". Without a closing ")", everything
            // after "(" is returned.
            var inicio = s.IndexOf("(RCA - ", StringComparison.Ordinal);
            if (inicio < 0) return null;
            var fim = s.IndexOf(')', inicio);
            return fim < 0 ? s.Substring(inicio + 1) : s.Substring(inicio + 1, fim - inicio - 1);
        }

        internal static List<int> ProcessosErro111(string relatorio)
        {
            var erros = new List<int>();
            if (string.IsNullOrEmpty(relatorio)) return erros;
            // Splits on CRLF or LF and keeps only lines with the error-111 text. It takes the
            // number before the first " - ", skips duplicates and keeps the order of first
            // occurrence.
            foreach (var linha in relatorio.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (!linha.Contains(" 111:O valor do campo COD_ALUNO_ME")) continue;
                int numero;
                if (int.TryParse(linha.Split(new[] { " - " }, StringSplitOptions.None)[0].Trim(), out numero)
                    && !erros.Contains(numero))
                    erros.Add(numero);
            }
            return erros;
        }

        /// <summary>
        /// Data a considerar para as horas de aula: dia 1 do mês exportado.
        /// </summary>
        internal static DateTime DataSumarios(int anoLetivo, int mes)
        {
            // The school year starts in September: months 9 to 12 fall in anoLetivo, and months 1
            // to 8 fall in the next calendar year. For example, (2024, 9) gives 1 Sep 2024 and
            // (2024, 2) gives 1 Feb 2025.
            return new DateTime(mes < 9 ? anoLetivo + 1 : anoLetivo, mes, 1);
        }

        internal static string NomeMes(int mes)
        {
            // Gives the month name in European Portuguese, e.g. 3 gives "março".
            return new CultureInfo("pt-PT").DateTimeFormat.GetMonthName(mes);
        }

        /// <summary>
        /// For example, ("RCA", 2024, "123456") gives "A2024123456IGEFE_V25.zip", and any other
        /// type gives "A2024123456IGEFE.zip".
        /// </summary>
        internal static string NomeFicheiro(string tipo, int anoLetivo, string codigoEscola)
        {
            // A{ano letivo}{código da escola}IGEFE.zip e A{ano letivo}{código da escola}IGEFE_V25.zip
            return "A" + anoLetivo + codigoEscola + (tipo == "RCA" ? "IGEFE_V25.zip" : "IGEFE.zip");
        }

        /// <summary>
        /// Its property names match the columns of the history query; TemFicheiro holds the 0 or 1
        /// produced by the query's case expression.
        /// </summary>
        private class HistoricoRow
        {
            public int PK_ExportacaoIGEFELog { get; set; }
            public DateTime? CreatedOn { get; set; }
            public string VersaoSoftware { get; set; }
            public string Utilizador { get; set; }
            public string EnderecoIP { get; set; }
            public bool? EnviouFicheiro { get; set; }
            public bool? EnvioComSucesso { get; set; }
            public string NomeFicheiro { get; set; }
            public string RelatorioEnvioFicheiro { get; set; }
            public int TemFicheiro { get; set; }
        }
    }
}
