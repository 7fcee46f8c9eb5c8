/*
 * Three SubSonic lookup records over the DB_MISI provider: postal codes, parishes and
 * municipalities. Each builds its table description once into a static schema field and returns it
 * from GetSchema. Only T_Codigos_Postai also exposes that schema statically, names its columns
 * through a Columns struct and has a collection type; the other two use literal column names.
 */
using System.Data;
using SubSonic;

namespace InovarDal.DALMISI
{
    /// <summary>A postal code (table T_CODIGOS_POSTAIS of the MISI lookups), SubSonic generated class.</summary>
    public partial class T_Codigos_Postai : ActiveRecord<T_Codigos_Postai>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public T_Codigos_Postai() { }
        public T_Codigos_Postai(object keyID) { LoadByKey(keyID); }
        public static TableSchema.Table Schema { get { return schema; } }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            // "DB_MISI" is the provider name, shared by all three tables here.
            TableSchema.Table table = new TableSchema.Table("T_CODIGOS_POSTAIS", "DB_MISI");
            // The key gets true, true here, while Freguesias_Misi and Concelhos_Misi pass true,
            // false for theirs.
            table.AddColumn(Columns.Id, DbType.Int32, true, true);
            table.AddColumn(Columns.Codigo, DbType.AnsiString);
            table.AddColumn(Columns.CP3, DbType.AnsiString);
            // Localidade is Unicode String, while Codigo and CP3 are AnsiString.
            table.AddColumn(Columns.Localidade, DbType.String);
            return table;
        }
        public int Id { get { return GetColumnValue<int>(Columns.Id); } set { SetColumnValue(Columns.Id, value); } }
        public string Codigo { get { return GetColumnValue<string>(Columns.Codigo); } set { SetColumnValue(Columns.Codigo, value); } }
        public string CP3 { get { return GetColumnValue<string>(Columns.CP3); } set { SetColumnValue(Columns.CP3, value); } }
        public string Localidade { get { return GetColumnValue<string>(Columns.Localidade); } set { SetColumnValue(Columns.Localidade, value); } }
        /// <summary>
        /// Unlike IdentAluno.Columns, this struct is not partial, so its names can only be added
        /// here.
        /// </summary>
        public struct Columns
        {
            public const string Id = "ID";
            public const string Codigo = "Codigo";
            public const string CP3 = "CP3";
            public const string Localidade = "Localidade";
        }
    }
    public partial class T_Codigos_PostaiCollection : ActiveList<T_Codigos_Postai, T_Codigos_PostaiCollection> { }

    /// <summary>A parish (table freguesias_MISI), SubSonic generated class.</summary>
    public partial class Freguesias_Misi : ActiveRecord<Freguesias_Misi>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public Freguesias_Misi() { }
        public Freguesias_Misi(object keyID) { LoadByKey(keyID); }
        /// <summary>
        /// There is no static Schema property, so this schema is reached through an instance's
        /// GetSchema.
        /// </summary>
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("freguesias_MISI", "DB_MISI");
            // Column names are literals here, so a rename must change both the schema line and the
            // string in the property.
            table.AddColumn("PK_FreguesiasMISI", DbType.Int32, true, false);
            table.AddColumn("CodFreg", DbType.AnsiString);
            table.AddColumn("Freguesia", DbType.String);
            return table;
        }
        /// <summary>
        /// Only Freguesia has a typed property; PK_FreguesiasMISI and CodFreg are reached by name.
        /// </summary>
        public string Freguesia { get { return GetColumnValue<string>("Freguesia"); } set { SetColumnValue("Freguesia", value); } }
    }

    /// <summary>A municipality (table Concelhos_MISI), SubSonic generated class.</summary>
    public partial class Concelhos_Misi : ActiveRecord<Concelhos_Misi>
    {
        private static readonly TableSchema.Table schema = BuildSchema();
        public Concelhos_Misi() { }
        public Concelhos_Misi(object keyID) { LoadByKey(keyID); }
        public override TableSchema.Table GetSchema() { return schema; }
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("Concelhos_MISI", "DB_MISI");
            table.AddColumn("PK_ConcelhosMISI", DbType.Int32, true, false);
            table.AddColumn("CodConc", DbType.AnsiString);
            table.AddColumn("Concelho", DbType.String);
            return table;
        }
        /// <summary>
        /// Same layout as Freguesias_Misi: only the Concelho column is typed.
        /// </summary>
        public string Concelho { get { return GetColumnValue<string>("Concelho"); } set { SetColumnValue("Concelho", value); } }
    }
}
