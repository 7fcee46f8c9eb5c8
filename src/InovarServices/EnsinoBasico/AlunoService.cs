/*
 * Reports whether a pupil's identity document or NIF is already held by another pupil in
 * I_IdentAluno, and gives that pupil's name. The public methods come in pairs over two private
 * queries: the Verifica methods test whether any row came back, and the DaNome methods read the
 * first name. Both queries leave out the pupil's own process number, so saving a pupil with their
 * own document or NIF is not reported as a clash.
 */
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    /// <summary>Checks on the pupils' identity records (I_IdentAluno): a document or NIF already used by another pupil.</summary>
    public partial class AlunoService
    {
        /// <summary>
        /// True when at least one other pupil has this document type and number.
        /// </summary>
        public bool VerificaSeDocIdentAlunoJaExiste(int numeroProcesso, int tipoDocumento, string numero)
        {
            // The number is trimmed before it is compared, so " 123 " is looked up as "123".
            return OutrosComDocumento(numeroProcesso, tipoDocumento, numero).Rows.Count > 0;
        }

        /// <summary>The name of another pupil with that document ("" when none).</summary>
        public string DaNomeSeDocIdentAlunoJaExiste(int numeroProcesso, int tipoDocumento, string numero)
        {
            return OutrosComDocumento(numeroProcesso, tipoDocumento, numero).FirstCell<string>("");
        }

        /// <summary>
        /// True when at least one other pupil has this NIF.
        /// </summary>
        public bool VerificaSeNIFJaExiste(int numeroProcesso, int nif)
        {
            return OutrosComNif(numeroProcesso, nif).Rows.Count > 0;
        }

        /// <summary>The name of another pupil with that NIF ("" when none).</summary>
        public string DaNomeSeNIFAlunoJaExiste(int numeroProcesso, int nif)
        {
            return OutrosComNif(numeroProcesso, nif).FirstCell<string>("");
        }

        /// <summary>
        /// A null number is sent as an empty string and is trimmed like any other.
        /// </summary>
        private static DataTable OutrosComDocumento(int numeroProcesso, int tipoDocumento, string numero)
        {
            // ORDER BY NOME decides which name the DaNome methods return when several pupils share
            // the document: the alphabetically first.
            return SQL.Q(BdItem.Ident, "SELECT NOME FROM I_IdentAluno WHERE NumeroProcesso <> @np AND Id_TipoDocIdent = @tipo AND OutroDocIdent = @num ORDER BY NOME",
                SQL.Parameter("np", numeroProcesso), SQL.Parameter("tipo", tipoDocumento), SQL.Parameter("num", (numero ?? "").Trim()));
        }

        private static DataTable OutrosComNif(int numeroProcesso, int nif)
        {
            // NFiscal is compared as text, so the int is sent through ToString: 123456789 goes as
            // "123456789".
            return SQL.Q(BdItem.Ident, "SELECT NOME FROM I_IdentAluno WHERE NumeroProcesso <> @np AND NFiscal = @nif ORDER BY NOME",
                SQL.Parameter("np", numeroProcesso), SQL.Parameter("nif", nif.ToString()));
        }
    }
}
