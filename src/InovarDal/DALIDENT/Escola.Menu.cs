using System.Data;
using SubSonic;

namespace InovarDal.DALIDENT
{
    /// <summary>The school's contract type with the ministry (1 = private), which the IGEFE menu reads.</summary>
    public partial class Escola
    {
        private static void AddColunasMenu(TableSchema.Table table)
        {
            table.AddColumn(Columns.Fk_TipoContratoME, DbType.Int32);
        }
        public int? Fk_TipoContratoME { get { return GetColumnValue<int?>(Columns.Fk_TipoContratoME); } set { SetColumnValue(Columns.Fk_TipoContratoME, value); } }
        public bool Fk_TipoContratoMEHasValue { get { return Fk_TipoContratoME.HasValue; } }
        public partial struct Columns
        {
            public const string Fk_TipoContratoME = "FK_TipoContratoME";
        }
    }
}
