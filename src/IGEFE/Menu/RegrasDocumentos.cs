using System.Linq;
using InovarServices;

namespace galnevex.Integrations.IGEFE.Menu
{
    // Regras dos documentos de identificacao.
    public static class RegrasDocumentos
    {
        // IDs fixos de i_g_documento_identificacao.
        public const string CodigoCartaoCidadao = "CAC";
        public const string CodigoBilheteIdentidade = "BII";

        // O NIF 999999990 e generico e nao e aceite.
        private const string NifGenerico = "999999990";

        // --- NIF -------------------------------------------------------------
        public static bool NifValido(string nif)
        {
            // The number is cleaned first so the generic-NIF comparison and the check-digit test
            // see the same string. The generic value is refused before the check-digit test is
            // consulted.
            string limpo = galnevex.Services.Validacao.ValidacaoDocumentos.Limpar(nif);
            return limpo != NifGenerico && galnevex.Services.Validacao.ValidacaoDocumentos.NifValido(limpo);
        }

        // --- Cartao de Cidadao -----------------------------------------------
        public static bool CcValido(string cc)
        {
            return galnevex.Services.Validacao.ValidacaoDocumentos.CcValido(cc);
        }

        // --- Bilhete de Identidade -------------------------------------------
        public static bool BiValido(string bi)
        {
            // The value is only trimmed, not passed through Limpar, so inner spaces or separators
            // fail the digit test. Null counts as empty and fails the length check.
            string limpo = (bi ?? "").Trim();
            if (limpo.Length < 8 || limpo.Length > 9) return false;
            if (!limpo.All(char.IsDigit)) return false;
            // DigitoBI returns -1 when no digit can be computed. Any other value is accepted; the
            // digit itself is not compared here.
            return DigitoBI(limpo) >= 0;
        }

        // Digito de controlo do BI, ou -1 se nao conseguir calcular.
        public static int DigitoBI(string bi)
        {
            return galnevex.Services.Validacao.ValidacaoDocumentos.DigitoBI(bi);
        }

        // --- Numero de Identificacao da Seguranca Social ----------------------
        public static bool NissValido(string niss)
        {
            return galnevex.Services.Validacao.ValidacaoDocumentos.NissValido(galnevex.Services.Validacao.ValidacaoDocumentos.Limpar(niss));
        }

        // --- SNS --------------------------------------------------------------
        public static bool SnsValido(string sns)
        {
            return galnevex.Services.Validacao.ValidacaoDocumentos.SnsValido(galnevex.Services.Validacao.ValidacaoDocumentos.Limpar(sns));
        }

        // --- Numero de identificacao (NID) -------------------------------------
        // O NID aqui e o numero do proprio documento. So BI (tipo 1) e CC (tipo 5) tem regra
        // de verificacao — nos restantes basta nao estar vazio.
        public static bool NidValido(int idTipo, string numero)
        {
            // Types 1 and 5 use their document rules. Every other type, including unknown ones,
            // only needs a non-blank number.
            if (idTipo == (int)TipoIdentificacaoEnum.BilheteIdentidade) return BiValido(numero);
            if (idTipo == (int)TipoIdentificacaoEnum.CartaoCidadao) return CcValido(numero);
            return !string.IsNullOrWhiteSpace(numero);
        }

        // --- Morada e codigo postal --------------------------------------------
        public static bool MoradaValida(string morada)
        {
            return !string.IsNullOrWhiteSpace(morada);
        }

        // CP4 = 4 digitos (diferente de 0000), CP3 = 3 digitos.
        public static bool CodigoPostalValido(string cp4, string cp3)
        {
            // A null part becomes empty and fails the length test before All is reached. For
            // example, 1000 with 001 passes, while 0000 or any value with a letter fails.
            if ((cp4 ?? "").Length != 4 || !cp4.All(char.IsDigit) || cp4 == "0000") return false;
            if ((cp3 ?? "").Length != 3 || !cp3.All(char.IsDigit)) return false;
            return true;
        }

        // --- Listas de tipos aceites pelo IGEFE ---------------------------------
        public static readonly int[] TiposAceitesAluno = { 3, 4, 5, 6, 55 };
        /// <summary>
        /// The EE list also accepts type 1 (BI) and the student list does not, matching
        /// GetTipoIdentEE and GetTipoIdent.
        /// </summary>
        public static readonly int[] TiposAceitesEE = { 1, 3, 4, 5, 6, 55 };
    }
}
