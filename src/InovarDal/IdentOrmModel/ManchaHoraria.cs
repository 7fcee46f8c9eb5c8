/*
 * OrmLite models of the identity database, each mapped by [Alias] to its table. Every class has an
 * [AutoIncrement] Id and CreatedBy/CreatedOn properties, and ManchaHoraria, ManchaHorariaEstado
 * and GrupoRecrutamentoDisciplina also have ModifiedBy/ModifiedOn. The OrmLiteFrameworkExtensions
 * writers fill these audit properties by name when a model is saved. ManchaHoraria,
 * ManchaHorariaEnvio and AGSE_ExportacaoLog carry an IdExportacao naming the export they belong
 * to.
 */
using System;
using ServiceStack.DataAnnotations;

namespace InovarDal.IdentOrmModel
{
    /// <summary>A weekly line of an AGSE schedule (mancha horária): one lesson or cargo slot of a teacher, in the version
    /// that is pending (IdExportacao null) or that was exported. Dates are "yyyy-MM-dd" strings.</summary>
    [Alias("H_ManchaHoraria")]
    public class ManchaHoraria
    {
        /// <summary>
        /// An Id of 0 marks an unsaved row: OrmLiteFrameworkExtensions.Save then inserts without
        /// looking the key up, and the generated key is written back into Id.
        /// </summary>
        [AutoIncrement]
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string IdHorario { get; set; }
        public string IdEscola { get; set; }
        public string GrupoRecrutamento { get; set; }
        public string GrupoNecessidade { get; set; }
        public string Estado { get; set; }
        /// <summary>
        /// Holds an AppItem value as a plain number, e.g. 1 for the profissional application and 2
        /// for the regular one.
        /// </summary>
        public int AppItem { get; set; }
        public string IdDia { get; set; }
        public string TipoEvento { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Local { get; set; }
        public int FK_Disciplina { get; set; }
        public string IdDisciplina { get; set; }
        public int FK_Turma { get; set; }
        public string IdTurma { get; set; }
        public string IdRegime { get; set; }
        public int Turno { get; set; }
        public int FK_Professor { get; set; }
        public int? FK_ProfessorTitular { get; set; }
        public int? FK_ProfessorActividadeNaoLectiva { get; set; }
        public int? FK_GrupoOpcaoDisciplinar { get; set; }
        public bool DocenteAtribuido { get; set; }
        public string DocenteId { get; set; }
        public string DocenteAtivo { get; set; }
        public string DocenteTipo { get; set; }
        public string DocenteSubIdMotivo { get; set; }
        public string DocenteDataAtribuicao { get; set; }
        public string DocenteDataInicio { get; set; }
        public string DocenteDataFim { get; set; }
        public string EventoDocenteInicio { get; set; }
        public string EventoDocenteFim { get; set; }
        public string HoraExtraDataAprovacao { get; set; }
        public string HoraExtraIdAprovador { get; set; }
        public string HoraExtraNomeAprovador { get; set; }
        public string HoraExtraHorarioInicial { get; set; }
        public string HoraExtraPrimeiraHora { get; set; }
        public string Periodicidade { get; set; }
        public string Ocorrencias { get; set; }
        /// <summary>
        /// Null keeps the line in the pending version; a number ties it to the rows of
        /// ManchaHorariaEnvio and AGSE_ExportacaoLog that carry the same IdExportacao.
        /// </summary>
        public int? IdExportacao { get; set; }
        /// <summary>
        /// The audit dates are nullable, so an object built in code reads as unset; Save then keeps
        /// the stored CreatedOn, and Set still accepts a DateTime because it checks against the
        /// underlying type.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Shallow copy; every property is a value type or a string, so the copy shares no mutable
        /// state with the source. Id is copied too, so saving an unchanged clone updates the row of
        /// that Id; set Id to 0 to get a new row.
        /// </summary>
        public ManchaHoraria Clone()
        {
            return (ManchaHoraria)MemberwiseClone();
        }
    }

    /// <summary>What a change did to a schedule (generation, manual edit, transfer, error).</summary>
    [Alias("H_ManchaHoraria_Log")]
    public class ManchaHorariaLog
    {
        [AutoIncrement]
        public int Id { get; set; }
        public string IdHorario { get; set; }
        public int AnoLetivo { get; set; }
        public string IdEscola { get; set; }
        public string GrupoRecrutamento { get; set; }
        /// <summary>
        /// Nullable, unlike ManchaHoraria.AppItem, so a log entry need not name an application,
        /// class, subject or teacher.
        /// </summary>
        public int? AppItem { get; set; }
        public int? FK_Turma { get; set; }
        public int? FK_Disciplina { get; set; }
        public int? FK_Professor { get; set; }
        public int? FK_ProfessorActividadeNaoLectiva { get; set; }
        public string Operacao { get; set; }
        public string Mensagem { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>One week of a schedule sent to the AGSE, accepted or refused, in the export IdExportacao.</summary>
    [Alias("H_ManchaHoraria_Envio")]
    public class ManchaHorariaEnvio
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string IdHorario { get; set; }
        public DateTime Semana { get; set; }
        public bool Aceite { get; set; }
        /// <summary>
        /// Not nullable, unlike ManchaHoraria.IdExportacao, so a row saved without it is stored
        /// with 0.
        /// </summary>
        public int IdExportacao { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>The summary of the last generation of a school year's schedules.</summary>
    [Alias("H_ManchaHoraria_Estado")]
    public class ManchaHorariaEstado
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime DataGeracao { get; set; }
        /// <summary>
        /// TotalAlterados, TotalNovos and TotalApagados count the schedules that generation
        /// changed, added and removed.
        /// </summary>
        public int TotalHorarios { get; set; }
        public int TotalAlterados { get; set; }
        public int TotalNovos { get; set; }
        public int TotalApagados { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModifiedBy { get; set; }
    }

    /// <summary>An export sent to the AGSE (schedules or lessons).</summary>
    [Alias("AGSE_Exportacao")]
    public class AGSE_Exportacao
    {
        [AutoIncrement]
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public int AnoLetivo { get; set; }
        public string CodAgrupamento { get; set; }
        public string SwName { get; set; }
        public string SwVersion { get; set; }
        public int Tipo { get; set; }
        public string Ip { get; set; }
        public string Utilizador { get; set; }
        public bool Sucesso { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>The JSON sent in an AGSE export and the errors it got back.</summary>
    [Alias("AGSE_ExportacaoLog")]
    public class AGSE_ExportacaoLog
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int IdExportacao { get; set; }
        public string Erros { get; set; }
        public string Json { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
    }

    /// <summary>The recruitment group of a discipline at a level of teaching, or for one class (IdTurma, AppItem).</summary>
    [Alias("C_GrupoRecrutamentoDisciplina")]
    public class GrupoRecrutamentoDisciplina
    {
        [AutoIncrement]
        public int Id { get; set; }
        public int IdDisciplina { get; set; }
        public int IdNivel { get; set; }
        public string GrupoRecrutamento { get; set; }
        /// <summary>
        /// IdTurma and AppItem are null on level-wide rows. A class id names a row in the database
        /// of its application (DadosExtraTurmaFactory.GetService picks that database by AppItem),
        /// so IdTurma is read together with AppItem.
        /// </summary>
        public int? IdTurma { get; set; }
        public int? AppItem { get; set; }
        public int? AnoLetivo { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ModifiedBy { get; set; }
    }
}
