/*
 * Reads the professional school's enrolments and the guardian tied to an enrolment.
 * ListarIDsMatriculas maps pupils to enrolments through their classes. The other three methods
 * share one step: DaIDEncarregadoEducacao reads the guardian id, and the read and save methods
 * load the guardian record by that id and use IsNew to tell when there is none.
 */
using System;
using System.Collections.Generic;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using ProfDAL = InovarProfissionalDAL.DAL;

namespace InovarServices.GLOBAL_.Profissional
{
    /// <summary>The professional school's enrolments (M_Matricula, its year through its lines' classes) and their guardian.</summary>
    public partial class ProfissionalMatriculaService
    {
        /// <summary>The enrolments of the pupils in the school year (only in those classes, when given): enrolment id → pupil id.</summary>
        public Dictionary<int, int> ListarIDsMatriculas(int[] alunos, int anoLetivo, int[] turmas)
        {
            // With no pupils it returns an empty map without querying, which also avoids building
            // an empty IN () list.
            if (alunos == null || alunos.Length == 0) return new Dictionary<int, int>();
            // The year filter comes from the class reached through line, offer-turno and
            // curricular offer. DISTINCT keeps one row per enrolment even when several of its
            // lines fall in matching classes.
            var sql = "SELECT DISTINCT m.PK_Matricula, m.FK_Aluno FROM M_Matricula m JOIN M_LinhaMatricula lm ON lm.FK_Matricula = m.PK_Matricula "
                + "JOIN M_OfertaTurno ot ON ot.PK_OfertaTurno = lm.FK_OfertaTurno JOIN M_OfertaCurricular oc ON oc.PK_OfertaCurricular = ot.FK_OfertaCurricular "
                + "JOIN M_Turma t ON t.PK_Turma = oc.FK_Turma WHERE t.AnoLectivo = @ano AND m.FK_Aluno IN (" + string.Join(",", alunos) + ")";
            // A null or empty class list leaves the query unfiltered by class.
            if (turmas != null && turmas.Length > 0) sql += " AND t.PK_Turma IN (" + string.Join(",", turmas) + ")";
            // The key is the enrolment, so a pupil with two enrolments that year appears as the
            // value of two entries.
            return SQL.Q(BdItem.Profissional, sql + " ORDER BY m.PK_Matricula", SQL.Parameter("ano", anoLetivo)).ToDictionary<int, int>("PK_Matricula", "FK_Aluno");
        }

        public int DaIDEncarregadoEducacao(int idMatricula)
        {
            // If no enrolment row is found, it returns 0.
            return SQL.Q(BdItem.Profissional, "SELECT EncarregadoEducacao FROM M_Matricula WHERE PK_Matricula = @id", SQL.Parameter("id", idMatricula)).FirstCell<int>(0);
        }

        public DTOEncEducacao DaDadosEncarregadoEducacaoPelaMatricula(int idMatricula)
        {
            var ee = new ProfDAL.EncarregadoEducacao(DaIDEncarregadoEducacao(idMatricula));
            // A missing guardian gives an empty DTO rather than null.
            return ee.IsNew ? new DTOEncEducacao() : DTOEncEducacao.De(ee, ProfDAL.EncarregadoEducacao.Columns.TipoDocumentoIdentificacao, MatriculaService.IgnoraSincronizacao(BdItem.Profissional, ee.Pk_EncarregadoEducacao));
        }

        /// <summary>Saves the guardian's details of the enrolment; the callers here keep the pupil's filiação themselves (<paramref name="sincronizarAluno"/> false).</summary>
        public void GravaDadosMatriculaEncEdu(int idMatricula, DTOEncEducacao dados, string utilizador, string ip, bool sincronizarAluno)
        {
            var ee = new ProfDAL.EncarregadoEducacao(DaIDEncarregadoEducacao(idMatricula));
            // It throws instead of creating a guardian, so only existing guardians are updated.
            if (ee.IsNew) throw new InvalidOperationException("A matrícula " + idMatricula + " não tem encarregado de educação.");
            dados.GravarEm(ee, ProfDAL.EncarregadoEducacao.Columns.TipoDocumentoIdentificacao, InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(utilizador, ip, 255));
        }
    }
}
