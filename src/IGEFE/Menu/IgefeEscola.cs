using InovarDal.DALIDENT;
using InovarServices.GLOBAL_;
using galnevex.Integrations.IGEFE.RCA;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Identidade da escola na exportação do IGEFE.
    /// </summary>
    public static class IgefeEscola
    {
        public const int IdEscola = 1;

        /// <summary>Primeiro ano letivo da exportação do IGEFE.</summary>
        public const int PrimeiroAnoLetivo = 2026;

        /// <summary>
        /// Código da escola de agrupamento no ano letivo indicado.
        /// </summary>
        public static string GetCodigoEscolaAgrupamento(int anoLetivo)
        {
#if IGEFE_RCA_ENVIO
            return IGEFERcaAutoExportService.ResolveCodigoEscolaAgrupamento(IdEscola, anoLetivo);
#else
            // IGEFERcaAutoExportService (RCA) ainda fora da compilação: a mesma leitura.
            System.Data.DataTable dt = InovarDal.DALENSINOBASICO.DB.Select(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.CodigoEscolaAgrupamento)
                .From(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Schema)
                .Where(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.Fk_Escola).IsEqualTo(IdEscola)
                .And(InovarDal.DALENSINOBASICO.ExportacaoIGEFE.Columns.Ano).IsEqualTo(anoLetivo)
                .ExecuteDataSet().Tables[0];
            string codigo = dt.Rows.Count > 0 ? dt.Rows[0][0] as string : null;
            return string.IsNullOrEmpty(codigo) || codigo == "0" ? new Escola(IdEscola).CodigoEscola : codigo;
#endif
        }

        /// <summary>
        /// Privada quando o tipo de contrato ME da escola é 1 ou quando o serviço de
        /// escolas a dá como privada.
        /// </summary>
        public static bool EscolaPrivada()
        {
            var escola = new Escola(IdEscola);
            return (escola.Fk_TipoContratoMEHasValue && escola.Fk_TipoContratoME == 1) ||
                new EscolaService().VerificaEscolaPrivada(escola.CodigoEscola);
        }

        /// <summary>Rótulo do ano lectivo como aparece no menu: 2026-27.</summary>
        public static string AnoLetivoTexto(int anoLetivo)
        {
            return anoLetivo + "-" + (anoLetivo + 1).ToString().Substring(2);
        }
    }
}
