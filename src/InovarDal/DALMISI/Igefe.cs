// The SubSonic class of the postal codes (MISI tables) that the IGEFE RCA export reads.
using System;
using System.Data;
using SubSonic;

namespace InovarDal.DALMISI
{
    public partial class T_Codigos_Postai : ActiveRecord<T_Codigos_Postai>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public T_Codigos_Postai() { }
        public T_Codigos_Postai(object keyID) { LoadByKey(keyID); }
        public T_Codigos_Postai(string columnName, object columnValue) { LoadByParam(columnName, columnValue); }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("T_CODIGOS_POSTAIS", "Geral");
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Codigo, DbType.AnsiString);
            table.AddColumn(Columns.CP3, DbType.AnsiString);
            table.AddColumn(Columns.Localidade, DbType.AnsiString);
            return table;
        }
        public int Id { get { return GetColumnValue<int>(Columns.Id); } set { SetColumnValue(Columns.Id, value); } }
        public string Codigo { get { return GetColumnValue<string>(Columns.Codigo); } set { SetColumnValue(Columns.Codigo, value); } }
        public string CP3 { get { return GetColumnValue<string>(Columns.CP3); } set { SetColumnValue(Columns.CP3, value); } }
        public string Localidade { get { return GetColumnValue<string>(Columns.Localidade); } set { SetColumnValue(Columns.Localidade, value); } }
        public static TableSchema.TableColumn IdColumn { get { return schema.GetColumn(Columns.Id); } }
        public static TableSchema.TableColumn CodigoColumn { get { return schema.GetColumn(Columns.Codigo); } }
        public static TableSchema.TableColumn CP3Column { get { return schema.GetColumn(Columns.CP3); } }
        public static TableSchema.TableColumn LocalidadeColumn { get { return schema.GetColumn(Columns.Localidade); } }
        public struct Columns
        {
            public const string Id = "ID";
            public const string Codigo = "Codigo";
            public const string CP3 = "CP3";
            public const string Localidade = "Localidade";
        }
    }
    public partial class T_Codigos_PostaiCollection : ActiveList<T_Codigos_Postai, T_Codigos_PostaiCollection> { }
}
