/*
 * Holds three small helpers: a check on an e-mail address, the mapping of a guardian's
 * relationship type to the RCA code, and the loading of per-pupil MISI subject parameters for a
 * set of classes from the regular database.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.GLOBAL_
{
    public static partial class EmailService
    {
        /// <summary>True for a non-empty address, well formed when <paramref name="validarFormato"/> is set.</summary>
        public static bool EEmailValido(string email, bool validarFormato)
        {
            // A null, empty or all-blank address is rejected even when the format is not checked,
            // so "  " gives false whatever validarFormato is.
            if (string.IsNullOrWhiteSpace(email)) return false;
            if (!validarFormato) return true;
            try
            {
                return new MailAddress(email.Trim()).Address == email.Trim();
            }
            catch (System.FormatException)
            {
                // Input that MailAddress cannot parse counts as invalid instead of throwing.
                return false;
            }
        }
    }

    /// <summary>The guardian's relationship (D_EncarregadoEducacao.Tipo) as the RCA codes it.</summary>
    public static partial class ParentescoEE
    {
        public static string CodigoRCA(int tipo)
        {
            switch (tipo)
            {
                case 1: return "PAI";
                case 2: return "MAE";
                case 3: return "PROPRIO";
                // Any type other than 1, 2 or 3, including 0 and negative values, maps to "OUT".
                default: return "OUT";
            }
        }
    }

    public partial class MISIService
    {
        /// <summary>The per-pupil subject parameters of the classes (table D_DisciplinaTurmaMISIAluno of the regular database).</summary>
        public List<DTODisciplinaTurmaMISIAluno_Simple> GetParametroDisciplinaTurmaMISIAluno(List<int> idsTurma, AppItem app)
        {
            // A null or empty list returns an empty list without querying, so no empty "IN ()"
            // clause is ever built.
            if (idsTurma == null || idsTurma.Count == 0) return new List<DTODisciplinaTurmaMISIAluno_Simple>();
            // The class ids are deduplicated and joined as integers into the IN list, and app is
            // passed as its int value. A NULL column becomes 0 or "" through Try.
            return SQL.Q(BdItem.Regular, "SELECT FK_Turma, FK_Matricula, FK_MatrizCurricular, NomeParametro, Igefe FROM D_DisciplinaTurmaMISIAluno WHERE AppItem = @app AND FK_Turma IN (" + string.Join(",", idsTurma.Distinct()) + ")",
                SQL.Parameter("app", (int)app)).Rows.Cast<System.Data.DataRow>().Select(r => new DTODisciplinaTurmaMISIAluno_Simple
                {
                    _FKTurma = r.Try("FK_Turma", 0),
                    _FKMatricula = r.Try("FK_Matricula", 0),
                    _PKMatriz = r.Try("FK_MatrizCurricular", 0),
                    _NomeParametro = r.Try("NomeParametro", ""),
                    _Igefe = r.Try("Igefe", "")
                }).ToList();
        }
    }
}
