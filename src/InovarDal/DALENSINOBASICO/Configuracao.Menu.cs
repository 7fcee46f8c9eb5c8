/*
 * Extends the Configuracao record with two columns. AddColunasMenu appends them to a table schema,
 * and the two properties read and write them through the Columns name constants.
 */
using System.Data;
using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>The school's row of D_Configuracao and the IGEFE menu's setting: the NIF of who approves substitutions.</summary>
    public partial class Configuracao
    {
        private static void AddColunasMenu(TableSchema.Table table)
        {
            table.AddColumn(Columns.Fk_Escola, DbType.Int32);
            // AnsiString maps to a non-Unicode string column, so the NIF is kept as text rather
            // than as a number.
            table.AddColumn(Columns.SubstituicoesAprovadorNIF, DbType.AnsiString);
        }
        public int Fk_Escola { get { return GetColumnValue<int>(Columns.Fk_Escola); } set { SetColumnValue(Columns.Fk_Escola, value); } }
        public string SubstituicoesAprovadorNIF { get { return GetColumnValue<string>(Columns.SubstituicoesAprovadorNIF); } set { SetColumnValue(Columns.SubstituicoesAprovadorNIF, value); } }
        public partial struct Columns
        {
            public const string Fk_Escola = "FK_Escola";
            public const string SubstituicoesAprovadorNIF = "SubstituicoesAprovadorNIF";
        }
    }
}
