/*
 * Finds a pupil's enrolments in the regular database and reads or saves the guardian linked to one
 * enrolment. Reading and saving both begin with DaIDEncarregadoEducacao. The EncarregadoEducacao
 * record is then loaded by that id, and a record that comes back IsNew means the enrolment has no
 * guardian. IgnoraSincronizacao reads one flag of D_EncarregadoEducacao from whichever database it
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALIDENT;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The regular school's enrolments (M_Matricula, its year through M_Turma) and their guardian (D_EncarregadoEducacao).</summary>
    public partial class MatriculaService
    {
        /// <summary>The enrolments of the pupils in the school year (only in those classes, when given): enrolment id → pupil id.</summary>
        public Dictionary<int, int> ListarIDsMatriculas(int[] alunos, int anoLetivo, int[] turmas)
        {
            // Without pupils the method returns an empty dictionary and runs no query, so the IN
            // list is never empty.
            if (alunos == null || alunos.Length == 0) return new Dictionary<int, int>();
            // The school year is stored on the class, so the join to M_Turma is what filters by
            // year.
            var sql = "SELECT m.PK_Matricula, m.FK_Aluno FROM M_Matricula m JOIN M_Turma t ON t.PK_Turma = m.FK_Turma WHERE t.AnoLectivo = @ano AND m.FK_Aluno IN (" + string.Join(",", alunos) + ")";
            // Null or empty turmas means every class of the year.
            if (turmas != null && turmas.Length > 0) sql += " AND t.PK_Turma IN (" + string.Join(",", turmas) + ")";
            // The key is the enrolment. A pupil with two enrolments in the year appears under
            // both, for example {501 → 12, 733 → 12}.
            return SQL.Q(BdItem.Regular, sql + " ORDER BY m.PK_Matricula", SQL.Parameter("ano", anoLetivo)).ToDictionary<int, int>("PK_Matricula", "FK_Aluno");
        }

        public int DaIDEncarregadoEducacao(int idMatricula)
        {
            // 0 is the fallback when the query yields no guardian.
            return SQL.Q(BdItem.Regular, "SELECT FK_EncarregadoEducacao FROM M_Matricula WHERE PK_Matricula = @id", SQL.Parameter("id", idMatricula)).FirstCell<int>(0);
        }

        /// <summary>The guardian of the enrolment; none: an empty DTO (PK 0).</summary>
        public DTOEncEducacao DaDadosEncarregadoEducacaoPelaMatricula(int idMatricula)
        {
            var ee = new EncarregadoEducacao(DaIDEncarregadoEducacao(idMatricula));
            // The guardian's IgnoraSincronizacao flag is read separately from the regular database
            // and passed into the DTO together with the name of the IdTipoDoc column.
            return ee.IsNew ? new DTOEncEducacao() : DTOEncEducacao.De(ee, EncarregadoEducacao.Columns.IdTipoDoc, IgnoraSincronizacao(BdItem.Regular, ee.Pk_EncarregadoEducacao));
        }

        /// <summary>Saves the guardian's details of the enrolment.</summary>
        public void GravaDadosMatriculaEncEdu(int idMatricula, DTOEncEducacao dados, string utilizador, string ip)
        {
            var ee = new EncarregadoEducacao(DaIDEncarregadoEducacao(idMatricula));
            // Saving never creates a guardian. An enrolment without one throws instead.
            if (ee.IsNew) throw new InvalidOperationException("A matrícula " + idMatricula + " não tem encarregado de educação.");
            // The modifier stamp is "user (ip)", cut to 255 characters.
            dados.GravarEm(ee, EncarregadoEducacao.Columns.IdTipoDoc, UtilService.BuildBySubSonic(utilizador, ip, 255));
        }

        internal static bool IgnoraSincronizacao(BdItem bd, int idEE)
        {
            // false when the guardian has no row.
            return SQL.Q(bd, "SELECT IgnoraSincronizacao FROM D_EncarregadoEducacao WHERE PK_EncarregadoEducacao = @id", SQL.Parameter("id", idEE)).FirstCell<bool>(false);
        }
    }
}
