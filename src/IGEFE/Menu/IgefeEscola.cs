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
            return IGEFERcaAutoExportService.ResolveCodigoEscolaAgrupamento(IdEscola, anoLetivo);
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
