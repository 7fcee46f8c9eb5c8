/*
 * Gathers, in one Criar call, the values the export reads again and again. It loads an Escola
 * record and the AnoLectivo row for the year, and decides whether that year runs in semesters.
 * Only in that case does it fetch the organisation periods, keeping those not flagged Intercalar.
 */
using System;
using System.Collections.Generic;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices;

namespace galnevex.Integrations.IGEFE.RCA.Common
{
    #region  Contexto (para evitar DB Hits em cascata)
    internal class ContextoExportacao
    {
        public DateTime DataExportacao { get; set; }
        public string Versao { get; set; }
        public string Software { get; set; }
        public string CodUnidadeOrganica { get; set; }
        public string NIFUnidadeOrganica { get; set; }
        public int AnoLetivo { get; set; }
        public bool TemProfissional { get; set; }
        public bool UsaEduConnect { get; set; }
        public bool Semestres { get; set; }
        public DateTime DataFim1P { get; set; }
        public DateTime DataFim2P { get; set; }
        public DateTime DataFim3P { get; set; }
        public List<OrganizacaoPeriodo> MomentosAvaliacao { get; set; }

        public static ContextoExportacao Criar(int idEscola, string versaoSoftware, int codigoEscola, int anoEconomico, string sw)
        {
            var escola = new InovarDal.DALIDENT.Escola(idEscola);
            var anoLetivo = new InovarDal.DALIDENT.AnoLectivo(InovarDal.DALIDENT.AnoLectivo.Columns.Ano, anoEconomico);
            // Semesters apply only when UsaSemestres is on, a start year above 0 is set, and the
            // export year has reached it. For example, with AnoInicialSemestres 5, year 4 gives
            // false and years 5 or 6 give true.
            bool semestres = escola.UsaSemestres && escola.AnoInicialSemestres > 0 && anoEconomico >= escola.AnoInicialSemestres;

            // Stays empty unless semesters apply, so MomentosAvaliacao is an empty list rather
            // than null in that case.
            List<OrganizacaoPeriodo> listaMomentos = new List<OrganizacaoPeriodo>();
            if (semestres)
            {
                listaMomentos = InovarDal.DataAcessFactorys.OrganizacaoFactory.GetAllPeriodosOrganizacoesDisponiveis(anoEconomico);
                listaMomentos.RemoveAll(x => x.Intercalar);
            }

            // CodUnidadeOrganica comes from the codigoEscola argument, while UsaEduConnect is
            // looked up with the loaded record's own CodigoEscola. DataExportacao is the local
            // clock at this call.
            return new ContextoExportacao()
            {
                AnoLetivo = anoEconomico,
                CodUnidadeOrganica = codigoEscola.ToString(),
                DataExportacao = DateTime.Now,
                Versao = versaoSoftware,
                TemProfissional = SubSistema.TemProfissional(false),
                Software = sw,
                Semestres = semestres,
                DataFim1P = anoLetivo.P1DataFim,
                DataFim2P = anoLetivo.P2DataFim,
                DataFim3P = anoLetivo.P3DataFim,
                MomentosAvaliacao = listaMomentos,
                NIFUnidadeOrganica = escola.Nif,
                UsaEduConnect = IGEFERcaService.UsaEduConnect(escola.CodigoEscola)
            };
        }
    }
    #endregion
}
