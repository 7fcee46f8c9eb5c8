// The SubSonic classes (generated DAL) of the professional school database.
using System;
using System.Data;
using SubSonic;

namespace InovarProfissionalDAL.DAL
{
    public partial class Matricula : ActiveRecord<Matricula>
    {
        /// <summary>
        /// Built once by the static initializer before the type is first used, and shared by every
        /// Matricula instance. Static initializers run in textual order, so any static field added
        /// later that reads schema must be declared below this one, or it will see null.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// Loads no row. Unlike EncarregadoEducacao, this class has no constructor that takes a
        /// key, so a record starts with only what its setters or the base class put in.
        /// </summary>
        public Matricula() { }
        /// <summary>
        /// Of the classes here, only Matricula exposes its shared table through a public static
        /// property; the others give it out only through GetSchema.
        /// </summary>
        public static TableSchema.Table Schema { get { return schema; } }
        /// <summary>
        /// Returns the same static table as Schema, so every instance reports one shared object.
        /// Changes made to it through either path are seen by all Matricula records.
        /// </summary>
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Declares a single column, the key. The second constructor argument, "Profissional", is
        /// the same for every table built in this file.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_Matricula", "Profissional");
            // The key column is the only kind added with the two extra true arguments. Every other
            // column in this file is added with just its name and DbType.
            table.AddColumn(Columns.Pk_Matricula, DbType.Int32, true, true);
            return table;
        }
        /// <summary>
        /// The getter and setter reach the value by the name held in Columns.Pk_Matricula
        /// ("PK_Matricula"). Renaming this property leaves the database column unchanged, while
        /// editing the constant changes which column is read and written.
        /// </summary>
        public int Pk_Matricula { get { return GetColumnValue<int>(Columns.Pk_Matricula); } set { SetColumnValue(Columns.Pk_Matricula, value); } }
        /// <summary>
        /// Looks the column up by name in the shared table, so it finds the column object that
        /// BuildSchema added under the same constant.
        /// </summary>
        public static TableSchema.TableColumn Pk_MatriculaColumn { get { return schema.GetColumn(Columns.Pk_Matricula); } }
        /// <summary>
        /// Holds the database column names that the properties use. Their case can differ from the
        /// property names, as with Pk_Matricula and "PK_Matricula".
        /// </summary>
        public struct Columns
        {
            public const string Pk_Matricula = "PK_Matricula";
        }
    }

    public partial class LinhaMatricula : ActiveRecord<LinhaMatricula>
    {
        /// <summary>
        /// One table per class, built once and shared by all LinhaMatricula instances, as with
        /// Matricula.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public LinhaMatricula() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Adds four Int32 columns: the key, two links to other records, and a final
        /// classification.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_LinhaMatricula", "Profissional");
            table.AddColumn(Columns.Pk_LinhaMatricula, DbType.Int32, true, true);
            // "FK_Matricula" has the same name as Matricula's key column, and "FK_OfertaTurno" the
            // same name as OfertaTurno's key column. Here they are plain Int32 columns, and
            // nothing in this class checks that the rows they name exist.
            table.AddColumn(Columns.Fk_Matricula, DbType.Int32);
            // Following the matching names, a line reaches its curriculum in this order:
            // FK_OfertaTurno to OfertaTurno, then FK_OfertaCurricular to OfertaCurricular, then
            // FK_DistribuicaoCurricular to DistribuicaoCurricular, then FK_MatrizCurricular to
            // MatrizCurricular.
            table.AddColumn(Columns.Fk_OfertaTurno, DbType.Int32);
            // Stored as Int32, unlike the per-module Nota in LinhaMatriculaModulo, which is text.
            table.AddColumn(Columns.ClassificacaoFinal, DbType.Int32);
            return table;
        }
        /// <summary>
        /// Every property of this class is a non-nullable int that goes through the base class by
        /// its Columns constant.
        /// </summary>
        public int Pk_LinhaMatricula { get { return GetColumnValue<int>(Columns.Pk_LinhaMatricula); } set { SetColumnValue(Columns.Pk_LinhaMatricula, value); } }
        public int Fk_Matricula { get { return GetColumnValue<int>(Columns.Fk_Matricula); } set { SetColumnValue(Columns.Fk_Matricula, value); } }
        public int Fk_OfertaTurno { get { return GetColumnValue<int>(Columns.Fk_OfertaTurno); } set { SetColumnValue(Columns.Fk_OfertaTurno, value); } }
        public int ClassificacaoFinal { get { return GetColumnValue<int>(Columns.ClassificacaoFinal); } set { SetColumnValue(Columns.ClassificacaoFinal, value); } }
        /// <summary>
        /// The static column accessors read the shared schema, so they can be used without an
        /// instance, for example when building queries.
        /// </summary>
        public static TableSchema.TableColumn Pk_LinhaMatriculaColumn { get { return schema.GetColumn(Columns.Pk_LinhaMatricula); } }
        public static TableSchema.TableColumn Fk_MatriculaColumn { get { return schema.GetColumn(Columns.Fk_Matricula); } }
        public static TableSchema.TableColumn Fk_OfertaTurnoColumn { get { return schema.GetColumn(Columns.Fk_OfertaTurno); } }
        public static TableSchema.TableColumn ClassificacaoFinalColumn { get { return schema.GetColumn(Columns.ClassificacaoFinal); } }
        /// <summary>
        /// The names differ from the properties only in the case of the PK_/FK_ prefix;
        /// ClassificacaoFinal is the same in both.
        /// </summary>
        public struct Columns
        {
            public const string Pk_LinhaMatricula = "PK_LinhaMatricula";
            public const string Fk_Matricula = "FK_Matricula";
            public const string Fk_OfertaTurno = "FK_OfertaTurno";
            public const string ClassificacaoFinal = "ClassificacaoFinal";
        }
    }

    public partial class MatrizCurricular : ActiveRecord<MatrizCurricular>
    {
        /// <summary>
        /// Shared by all MatrizCurricular instances, as with the other classes here.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public MatrizCurricular() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Adds the key, a subject link, an ordering value and an option-group link, all as Int32.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("C_MatrizCurricular", "Profissional");
            table.AddColumn(Columns.Pk_MatrizCurricular, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_Disciplina, DbType.Int32);
            // Ordem is stored as a number, so any ordering by it is numeric: 2 comes before 10.
            table.AddColumn(Columns.Ordem, DbType.Int32);
            // Declared with the same Int32 type as the other links. The matching property is a
            // non-nullable int.
            table.AddColumn(Columns.Fk_GrupoOpcaoDisciplinar, DbType.Int32);
            return table;
        }
        /// <summary>
        /// All four properties read and write through the base class by their Columns constants.
        /// </summary>
        public int Pk_MatrizCurricular { get { return GetColumnValue<int>(Columns.Pk_MatrizCurricular); } set { SetColumnValue(Columns.Pk_MatrizCurricular, value); } }
        public int Fk_Disciplina { get { return GetColumnValue<int>(Columns.Fk_Disciplina); } set { SetColumnValue(Columns.Fk_Disciplina, value); } }
        public int Ordem { get { return GetColumnValue<int>(Columns.Ordem); } set { SetColumnValue(Columns.Ordem, value); } }
        public int Fk_GrupoOpcaoDisciplinar { get { return GetColumnValue<int>(Columns.Fk_GrupoOpcaoDisciplinar); } set { SetColumnValue(Columns.Fk_GrupoOpcaoDisciplinar, value); } }
        /// <summary>
        /// Each accessor returns the column object that BuildSchema registered under the same
        /// constant.
        /// </summary>
        public static TableSchema.TableColumn Pk_MatrizCurricularColumn { get { return schema.GetColumn(Columns.Pk_MatrizCurricular); } }
        public static TableSchema.TableColumn Fk_DisciplinaColumn { get { return schema.GetColumn(Columns.Fk_Disciplina); } }
        public static TableSchema.TableColumn OrdemColumn { get { return schema.GetColumn(Columns.Ordem); } }
        public static TableSchema.TableColumn Fk_GrupoOpcaoDisciplinarColumn { get { return schema.GetColumn(Columns.Fk_GrupoOpcaoDisciplinar); } }
        /// <summary>
        /// Only the key and the two link names take the upper-case PK_/FK_ prefix; "Ordem" matches
        /// its property exactly.
        /// </summary>
        public struct Columns
        {
            public const string Pk_MatrizCurricular = "PK_MatrizCurricular";
            public const string Fk_Disciplina = "FK_Disciplina";
            public const string Ordem = "Ordem";
            public const string Fk_GrupoOpcaoDisciplinar = "FK_GrupoOpcaoDisciplinar";
        }
    }

    public partial class LinhaMatriculaModulo : ActiveRecord<LinhaMatriculaModulo>
    {
        /// <summary>
        /// Shared, once-built table for every LinhaMatriculaModulo instance.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public LinhaMatriculaModulo() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Each row links one enrolment line (FK_LinhaMatricula) to one module distribution
        /// (FK_DistribuicaoModulo), and carries a grade, its date and a situation code.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_LinhaMatriculaModulo", "Profissional");
            table.AddColumn(Columns.Pk_LinhaMatriculaModulo, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_LinhaMatricula, DbType.Int32);
            table.AddColumn(Columns.Fk_DistribuicaoModulo, DbType.Int32);
            // The grade is stored as non-Unicode text (AnsiString), so values are compared and
            // sorted as strings: "10" sorts before "9".
            table.AddColumn(Columns.Nota, DbType.AnsiString);
            // The date is stored as DateTime and exposed as a non-nullable DateTime property.
            table.AddColumn(Columns.DataNota, DbType.DateTime);
            table.AddColumn(Columns.Fk_SituacaoModulo, DbType.Int32);
            return table;
        }
        /// <summary>
        /// The key property stays readable and writable, but this class gives it no static column
        /// accessor like the other columns have.
        /// </summary>
        public int Pk_LinhaMatriculaModulo { get { return GetColumnValue<int>(Columns.Pk_LinhaMatriculaModulo); } set { SetColumnValue(Columns.Pk_LinhaMatriculaModulo, value); } }
        public int Fk_LinhaMatricula { get { return GetColumnValue<int>(Columns.Fk_LinhaMatricula); } set { SetColumnValue(Columns.Fk_LinhaMatricula, value); } }
        public int Fk_DistribuicaoModulo { get { return GetColumnValue<int>(Columns.Fk_DistribuicaoModulo); } set { SetColumnValue(Columns.Fk_DistribuicaoModulo, value); } }
        /// <summary>
        /// Returns whatever text the base class holds for "Nota". To treat it as a number, the
        /// caller has to parse it.
        /// </summary>
        public string Nota { get { return GetColumnValue<string>(Columns.Nota); } set { SetColumnValue(Columns.Nota, value); } }
        /// <summary>
        /// DateTime is a value type, so this getter has no null form for a missing date.
        /// </summary>
        public DateTime DataNota { get { return GetColumnValue<DateTime>(Columns.DataNota); } set { SetColumnValue(Columns.DataNota, value); } }
        public int Fk_SituacaoModulo { get { return GetColumnValue<int>(Columns.Fk_SituacaoModulo); } set { SetColumnValue(Columns.Fk_SituacaoModulo, value); } }
        /// <summary>
        /// The accessors cover the five non-key columns and look each one up by name in the shared
        /// schema.
        /// </summary>
        public static TableSchema.TableColumn Fk_LinhaMatriculaColumn { get { return schema.GetColumn(Columns.Fk_LinhaMatricula); } }
        public static TableSchema.TableColumn Fk_DistribuicaoModuloColumn { get { return schema.GetColumn(Columns.Fk_DistribuicaoModulo); } }
        public static TableSchema.TableColumn NotaColumn { get { return schema.GetColumn(Columns.Nota); } }
        public static TableSchema.TableColumn DataNotaColumn { get { return schema.GetColumn(Columns.DataNota); } }
        public static TableSchema.TableColumn Fk_SituacaoModuloColumn { get { return schema.GetColumn(Columns.Fk_SituacaoModulo); } }
        /// <summary>
        /// The names keep upper-case PK_/FK_ prefixes; Nota and DataNota match their properties
        /// exactly.
        /// </summary>
        public struct Columns
        {
            public const string Pk_LinhaMatriculaModulo = "PK_LinhaMatriculaModulo";
            public const string Fk_LinhaMatricula = "FK_LinhaMatricula";
            public const string Fk_DistribuicaoModulo = "FK_DistribuicaoModulo";
            public const string Nota = "Nota";
            public const string DataNota = "DataNota";
            public const string Fk_SituacaoModulo = "FK_SituacaoModulo";
        }
    }

    public partial class ModuloCurricular : ActiveRecord<ModuloCurricular>
    {
        /// <summary>
        /// One table, built once, shared by every ModuloCurricular.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public ModuloCurricular() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Adds the key, a code, a designation and a Boolean flag.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("C_ModuloCurricular", "Profissional");
            table.AddColumn(Columns.Pk_ModuloCurricular, DbType.Int32, true, true);
            // Codigo and Designacao are AnsiString columns, non-Unicode text in ADO.NET terms.
            table.AddColumn(Columns.Codigo, DbType.AnsiString);
            table.AddColumn(Columns.Designacao, DbType.AnsiString);
            // DoTipoUC is a Boolean column, exposed as a non-nullable bool.
            table.AddColumn(Columns.DoTipoUC, DbType.Boolean);
            return table;
        }
        /// <summary>
        /// DistribuicaoModulo's "FK_ModuloCurricular" has the same name as this key column.
        /// </summary>
        public int Pk_ModuloCurricular { get { return GetColumnValue<int>(Columns.Pk_ModuloCurricular); } set { SetColumnValue(Columns.Pk_ModuloCurricular, value); } }
        public string Codigo { get { return GetColumnValue<string>(Columns.Codigo); } set { SetColumnValue(Columns.Codigo, value); } }
        public string Designacao { get { return GetColumnValue<string>(Columns.Designacao); } set { SetColumnValue(Columns.Designacao, value); } }
        public bool DoTipoUC { get { return GetColumnValue<bool>(Columns.DoTipoUC); } set { SetColumnValue(Columns.DoTipoUC, value); } }
        /// <summary>
        /// Each static accessor finds its column in the shared schema by the constant's value.
        /// </summary>
        public static TableSchema.TableColumn Pk_ModuloCurricularColumn { get { return schema.GetColumn(Columns.Pk_ModuloCurricular); } }
        public static TableSchema.TableColumn CodigoColumn { get { return schema.GetColumn(Columns.Codigo); } }
        public static TableSchema.TableColumn DesignacaoColumn { get { return schema.GetColumn(Columns.Designacao); } }
        public static TableSchema.TableColumn DoTipoUCColumn { get { return schema.GetColumn(Columns.DoTipoUC); } }
        /// <summary>
        /// Only the key column takes the upper-case "PK_" prefix.
        /// </summary>
        public struct Columns
        {
            public const string Pk_ModuloCurricular = "PK_ModuloCurricular";
            public const string Codigo = "Codigo";
            public const string Designacao = "Designacao";
            public const string DoTipoUC = "DoTipoUC";
        }
    }

    public partial class OfertaCurricular : ActiveRecord<OfertaCurricular>
    {
        /// <summary>
        /// Shared table for all OfertaCurricular instances.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public OfertaCurricular() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Joins a class group (FK_Turma) to a curricular distribution (FK_DistribuicaoCurricular),
        /// both held as Int32.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_OfertaCurricular", "Profissional");
            table.AddColumn(Columns.Pk_OfertaCurricular, DbType.Int32, true, true);
            table.AddColumn(Columns.Fk_Turma, DbType.Int32);
            // Has the same name as DistribuicaoCurricular's key column, which is the next step of
            // the chain from an enrolment line toward MatrizCurricular.
            table.AddColumn(Columns.Fk_DistribuicaoCurricular, DbType.Int32);
            return table;
        }
        /// <summary>
        /// All three properties are non-nullable ints reached through the base class by column
        /// name.
        /// </summary>
        public int Pk_OfertaCurricular { get { return GetColumnValue<int>(Columns.Pk_OfertaCurricular); } set { SetColumnValue(Columns.Pk_OfertaCurricular, value); } }
        public int Fk_Turma { get { return GetColumnValue<int>(Columns.Fk_Turma); } set { SetColumnValue(Columns.Fk_Turma, value); } }
        public int Fk_DistribuicaoCurricular { get { return GetColumnValue<int>(Columns.Fk_DistribuicaoCurricular); } set { SetColumnValue(Columns.Fk_DistribuicaoCurricular, value); } }
        /// <summary>
        /// The static accessors return the columns registered in BuildSchema under the same
        /// constants.
        /// </summary>
        public static TableSchema.TableColumn Pk_OfertaCurricularColumn { get { return schema.GetColumn(Columns.Pk_OfertaCurricular); } }
        public static TableSchema.TableColumn Fk_TurmaColumn { get { return schema.GetColumn(Columns.Fk_Turma); } }
        public static TableSchema.TableColumn Fk_DistribuicaoCurricularColumn { get { return schema.GetColumn(Columns.Fk_DistribuicaoCurricular); } }
        /// <summary>
        /// The upper-case PK_/FK_ forms are the names actually sent to the database.
        /// </summary>
        public struct Columns
        {
            public const string Pk_OfertaCurricular = "PK_OfertaCurricular";
            public const string Fk_Turma = "FK_Turma";
            public const string Fk_DistribuicaoCurricular = "FK_DistribuicaoCurricular";
        }
    }

    public partial class OfertaTurno : ActiveRecord<OfertaTurno>
    {
        /// <summary>
        /// Shared table for all OfertaTurno instances.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public OfertaTurno() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Holds only its key and one link.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_OfertaTurno", "Profissional");
            table.AddColumn(Columns.Pk_OfertaTurno, DbType.Int32, true, true);
            // Has the same name as OfertaCurricular's key column. LinhaMatricula points here
            // through "FK_OfertaTurno".
            table.AddColumn(Columns.Fk_OfertaCurricular, DbType.Int32);
            return table;
        }
        /// <summary>
        /// Both properties are non-nullable ints.
        /// </summary>
        public int Pk_OfertaTurno { get { return GetColumnValue<int>(Columns.Pk_OfertaTurno); } set { SetColumnValue(Columns.Pk_OfertaTurno, value); } }
        public int Fk_OfertaCurricular { get { return GetColumnValue<int>(Columns.Fk_OfertaCurricular); } set { SetColumnValue(Columns.Fk_OfertaCurricular, value); } }
        public static TableSchema.TableColumn Pk_OfertaTurnoColumn { get { return schema.GetColumn(Columns.Pk_OfertaTurno); } }
        public static TableSchema.TableColumn Fk_OfertaCurricularColumn { get { return schema.GetColumn(Columns.Fk_OfertaCurricular); } }
        /// <summary>
        /// The constants hold the database names used by the properties and the accessors.
        /// </summary>
        public struct Columns
        {
            public const string Pk_OfertaTurno = "PK_OfertaTurno";
            public const string Fk_OfertaCurricular = "FK_OfertaCurricular";
        }
    }

    public partial class DistribuicaoCurricular : ActiveRecord<DistribuicaoCurricular>
    {
        /// <summary>
        /// Shared table for all DistribuicaoCurricular instances.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public DistribuicaoCurricular() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Holds the key and one link, both Int32.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("C_DistribuicaoCurricular", "Profissional");
            table.AddColumn(Columns.Pk_DistribuicaoCurricular, DbType.Int32, true, true);
            // Has the same name as MatrizCurricular's key column and ends the chain that starts at
            // LinhaMatricula.FK_OfertaTurno.
            table.AddColumn(Columns.Fk_MatrizCurricular, DbType.Int32);
            return table;
        }
        /// <summary>
        /// Both properties go through the base class by their Columns constants.
        /// </summary>
        public int Pk_DistribuicaoCurricular { get { return GetColumnValue<int>(Columns.Pk_DistribuicaoCurricular); } set { SetColumnValue(Columns.Pk_DistribuicaoCurricular, value); } }
        public int Fk_MatrizCurricular { get { return GetColumnValue<int>(Columns.Fk_MatrizCurricular); } set { SetColumnValue(Columns.Fk_MatrizCurricular, value); } }
        public static TableSchema.TableColumn Pk_DistribuicaoCurricularColumn { get { return schema.GetColumn(Columns.Pk_DistribuicaoCurricular); } }
        public static TableSchema.TableColumn Fk_MatrizCurricularColumn { get { return schema.GetColumn(Columns.Fk_MatrizCurricular); } }
        /// <summary>
        /// Only the prefix case differs from the property names.
        /// </summary>
        public struct Columns
        {
            public const string Pk_DistribuicaoCurricular = "PK_DistribuicaoCurricular";
            public const string Fk_MatrizCurricular = "FK_MatrizCurricular";
        }
    }

    public partial class DistribuicaoModulo : ActiveRecord<DistribuicaoModulo>
    {
        /// <summary>
        /// Shared table for all DistribuicaoModulo instances.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        public DistribuicaoModulo() { }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Links to a module and carries an hour load, all as Int32.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("M_DistribuicaoModulo", "Profissional");
            table.AddColumn(Columns.Pk_DistribuicaoModulo, DbType.Int32, true, true);
            // Has the same name as ModuloCurricular's key column. LinhaMatriculaModulo reaches
            // this row through "FK_DistribuicaoModulo".
            table.AddColumn(Columns.Fk_ModuloCurricular, DbType.Int32);
            // The hour load is a whole number, so fractions of an hour cannot be stored here.
            table.AddColumn(Columns.CargaHoraria, DbType.Int32);
            return table;
        }
        /// <summary>
        /// All three properties are non-nullable ints.
        /// </summary>
        public int Pk_DistribuicaoModulo { get { return GetColumnValue<int>(Columns.Pk_DistribuicaoModulo); } set { SetColumnValue(Columns.Pk_DistribuicaoModulo, value); } }
        public int Fk_ModuloCurricular { get { return GetColumnValue<int>(Columns.Fk_ModuloCurricular); } set { SetColumnValue(Columns.Fk_ModuloCurricular, value); } }
        public int CargaHoraria { get { return GetColumnValue<int>(Columns.CargaHoraria); } set { SetColumnValue(Columns.CargaHoraria, value); } }
        public static TableSchema.TableColumn Pk_DistribuicaoModuloColumn { get { return schema.GetColumn(Columns.Pk_DistribuicaoModulo); } }
        public static TableSchema.TableColumn Fk_ModuloCurricularColumn { get { return schema.GetColumn(Columns.Fk_ModuloCurricular); } }
        public static TableSchema.TableColumn CargaHorariaColumn { get { return schema.GetColumn(Columns.CargaHoraria); } }
        /// <summary>
        /// The constants are the database column names used by the properties and accessors.
        /// </summary>
        public struct Columns
        {
            public const string Pk_DistribuicaoModulo = "PK_DistribuicaoModulo";
            public const string Fk_ModuloCurricular = "FK_ModuloCurricular";
            public const string CargaHoraria = "CargaHoraria";
        }
    }

    public partial class EncarregadoEducacao : ActiveRecord<EncarregadoEducacao>
    {
        /// <summary>
        /// Shared table for all EncarregadoEducacao instances.
        /// </summary>
        private static readonly TableSchema.Table schema = BuildSchema();
        /// <summary>
        /// Starts with no row loaded.
        /// </summary>
        public EncarregadoEducacao() { }
        /// <summary>
        /// Loads the row whose key equals keyID through the base class's LoadByKey. This is the
        /// only class in this file with such a constructor.
        /// </summary>
        public EncarregadoEducacao(object keyID) { LoadByKey(keyID); }
        public override TableSchema.Table GetSchema() { return schema; }
        /// <summary>
        /// Adds 23 columns, one for each constant in Columns, so every accessor name has a column
        /// behind it.
        /// </summary>
        private static TableSchema.Table BuildSchema()
        {
            TableSchema.Table table = new TableSchema.Table("D_EncarregadoEducacao", "Profissional");
            table.AddColumn(Columns.Pk_EncarregadoEducacao, DbType.Int32, true, true);
            table.AddColumn(Columns.Nome, DbType.AnsiString);
            // Held as Int32: a nine-digit number, at most 999,999,999, fits under Int32.MaxValue
            // (2,147,483,647). As a number, though, it keeps no leading zero, unlike Sns, Niss and
            // DocIdent, which are stored as text.
            table.AddColumn(Columns.Nif, DbType.Int32);
            table.AddColumn(Columns.Tipo, DbType.Int32);
            table.AddColumn(Columns.Fk_Naturalidade, DbType.Int32);
            table.AddColumn(Columns.Fk_Nacionalidade, DbType.Int32);
            table.AddColumn(Columns.Residencia, DbType.AnsiString);
            table.AddColumn(Columns.Fk_CodigoPostal, DbType.Int32);
            table.AddColumn(Columns.Email, DbType.AnsiString);
            table.AddColumn(Columns.Telefone, DbType.AnsiString);
            table.AddColumn(Columns.Telemovel, DbType.AnsiString);
            table.AddColumn(Columns.Sns, DbType.AnsiString);
            table.AddColumn(Columns.Niss, DbType.AnsiString);
            table.AddColumn(Columns.CodigoEnquadramento, DbType.AnsiString);
            table.AddColumn(Columns.PlataformaConsentimento, DbType.AnsiString);
            // A DateTime column; the matching property is a non-nullable DateTime.
            table.AddColumn(Columns.DataNascimento, DbType.DateTime);
            table.AddColumn(Columns.Sexo, DbType.AnsiString);
            // The document's issuing country is a link held as Int32. Fk_PaisEmissorDocHasValue
            // shows whether it is set.
            table.AddColumn(Columns.Fk_PaisEmissorDoc, DbType.Int32);
            table.AddColumn(Columns.DocIdent, DbType.AnsiString);
            // Distrito, Concelho and Freguesia are three separate Int32 links, with nothing here
            // tying one to another.
            table.AddColumn(Columns.Fk_Distrito, DbType.Int32);
            table.AddColumn(Columns.Fk_Concelho, DbType.Int32);
            table.AddColumn(Columns.Fk_Freguesia, DbType.Int32);
            // The document type is stored as a bare Int32 code.
            table.AddColumn(Columns.TipoDocumentoIdentificacao, DbType.Int32);
            return table;
        }
        public int Pk_EncarregadoEducacao { get { return GetColumnValue<int>(Columns.Pk_EncarregadoEducacao); } set { SetColumnValue(Columns.Pk_EncarregadoEducacao, value); } }
        public string Nome { get { return GetColumnValue<string>(Columns.Nome); } set { SetColumnValue(Columns.Nome, value); } }
        /// <summary>
        /// Since an int cannot be null, this getter cannot show a missing value; NifHasValue is
        /// there for that case.
        /// </summary>
        public int Nif { get { return GetColumnValue<int>(Columns.Nif); } set { SetColumnValue(Columns.Nif, value); } }
        /// <summary>
        /// Reads the raw value untyped and tests it for null, a state that the int-typed Nif getter
        /// cannot report.
        /// </summary>
        public bool NifHasValue { get { return GetColumnValue<object>(Columns.Nif) != null; } }
        public int Tipo { get { return GetColumnValue<int>(Columns.Tipo); } set { SetColumnValue(Columns.Tipo, value); } }
        public int Fk_Naturalidade { get { return GetColumnValue<int>(Columns.Fk_Naturalidade); } set { SetColumnValue(Columns.Fk_Naturalidade, value); } }
        public int Fk_Nacionalidade { get { return GetColumnValue<int>(Columns.Fk_Nacionalidade); } set { SetColumnValue(Columns.Fk_Nacionalidade, value); } }
        public string Residencia { get { return GetColumnValue<string>(Columns.Residencia); } set { SetColumnValue(Columns.Residencia, value); } }
        public int Fk_CodigoPostal { get { return GetColumnValue<int>(Columns.Fk_CodigoPostal); } set { SetColumnValue(Columns.Fk_CodigoPostal, value); } }
        /// <summary>
        /// The database column name is all upper-case ("EMAIL"), unlike the property.
        /// </summary>
        public string Email { get { return GetColumnValue<string>(Columns.Email); } set { SetColumnValue(Columns.Email, value); } }
        public string Telefone { get { return GetColumnValue<string>(Columns.Telefone); } set { SetColumnValue(Columns.Telefone, value); } }
        public string Telemovel { get { return GetColumnValue<string>(Columns.Telemovel); } set { SetColumnValue(Columns.Telemovel, value); } }
        public string Sns { get { return GetColumnValue<string>(Columns.Sns); } set { SetColumnValue(Columns.Sns, value); } }
        public string Niss { get { return GetColumnValue<string>(Columns.Niss); } set { SetColumnValue(Columns.Niss, value); } }
        public string CodigoEnquadramento { get { return GetColumnValue<string>(Columns.CodigoEnquadramento); } set { SetColumnValue(Columns.CodigoEnquadramento, value); } }
        public string PlataformaConsentimento { get { return GetColumnValue<string>(Columns.PlataformaConsentimento); } set { SetColumnValue(Columns.PlataformaConsentimento, value); } }
        /// <summary>
        /// A missing birth date cannot be shown through this non-nullable DateTime.
        /// </summary>
        public DateTime DataNascimento { get { return GetColumnValue<DateTime>(Columns.DataNascimento); } set { SetColumnValue(Columns.DataNascimento, value); } }
        public string Sexo { get { return GetColumnValue<string>(Columns.Sexo); } set { SetColumnValue(Columns.Sexo, value); } }
        public int Fk_PaisEmissorDoc { get { return GetColumnValue<int>(Columns.Fk_PaisEmissorDoc); } set { SetColumnValue(Columns.Fk_PaisEmissorDoc, value); } }
        /// <summary>
        /// Tests the untyped value for null, for the same reason as NifHasValue.
        /// </summary>
        public bool Fk_PaisEmissorDocHasValue { get { return GetColumnValue<object>(Columns.Fk_PaisEmissorDoc) != null; } }
        public string DocIdent { get { return GetColumnValue<string>(Columns.DocIdent); } set { SetColumnValue(Columns.DocIdent, value); } }
        public int Fk_Distrito { get { return GetColumnValue<int>(Columns.Fk_Distrito); } set { SetColumnValue(Columns.Fk_Distrito, value); } }
        public int Fk_Concelho { get { return GetColumnValue<int>(Columns.Fk_Concelho); } set { SetColumnValue(Columns.Fk_Concelho, value); } }
        public int Fk_Freguesia { get { return GetColumnValue<int>(Columns.Fk_Freguesia); } set { SetColumnValue(Columns.Fk_Freguesia, value); } }
        /// <summary>
        /// Like the other links here, it returns a plain int with no null form.
        /// </summary>
        public int TipoDocumentoIdentificacao { get { return GetColumnValue<int>(Columns.TipoDocumentoIdentificacao); } set { SetColumnValue(Columns.TipoDocumentoIdentificacao, value); } }
        /// <summary>
        /// Most names match their properties, except the PK_/FK_ prefixes and the upper-case "NIF"
        /// and "EMAIL".
        /// </summary>
        public struct Columns
        {
            public const string Pk_EncarregadoEducacao = "PK_EncarregadoEducacao";
            public const string Nome = "Nome";
            public const string Nif = "NIF";
            public const string Tipo = "Tipo";
            public const string Fk_Naturalidade = "FK_Naturalidade";
            public const string Fk_Nacionalidade = "FK_Nacionalidade";
            public const string Residencia = "Residencia";
            public const string Fk_CodigoPostal = "FK_CodigoPostal";
            public const string Email = "EMAIL";
            public const string Telefone = "Telefone";
            public const string Telemovel = "Telemovel";
            public const string Sns = "Sns";
            public const string Niss = "Niss";
            public const string CodigoEnquadramento = "CodigoEnquadramento";
            public const string PlataformaConsentimento = "PlataformaConsentimento";
            public const string DataNascimento = "DataNascimento";
            public const string Sexo = "Sexo";
            public const string Fk_PaisEmissorDoc = "FK_PaisEmissorDoc";
            public const string DocIdent = "DocIdent";
            public const string Fk_Distrito = "FK_Distrito";
            public const string Fk_Concelho = "FK_Concelho";
            public const string Fk_Freguesia = "FK_Freguesia";
            public const string TipoDocumentoIdentificacao = "TipoDocumentoIdentificacao";
        }
    }
    public partial class EncarregadoEducacaoCollection : ActiveList<EncarregadoEducacao, EncarregadoEducacaoCollection> { }
}
