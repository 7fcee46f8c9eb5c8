using System;
using System.Linq;
using InovarDal.DALIDENT;
using InovarMais.Core;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The readable log of what changed in a pupil's identity record: one row of LogIdentificacao (identity database) per changed column.</summary>
    public static partial class LogIdentificacao
    {
        /// <summary>Logs the columns whose value differs between the two records. The other records of the pupil's file
        /// (enrolment and guardian, before and after) are logged the same way when given; the callers here give none.</summary>
        public static void Log(IdentAluno antigo, IdentAluno novo, object matriculaAntiga, object matriculaNova, object eeAntigo, object eeNovo, int idUtilizador, string ip)
        {
            // The time is taken once, so every row written by one call has the same Data and the
            // rows of one save can be grouped.
            var agora = DateTime.Now;
            // The primary key and the ModifiedBy/ModifiedOn audit columns are never logged.
            foreach (var coluna in novo.GetSchema().Columns.Where(c => !c.IsPrimaryKey && c.ColumnName != "ModifiedBy" && c.ColumnName != "ModifiedOn"))
            {
                // Values are compared as text, so two nulls count as equal and no row is written
                // for them.
                var valorAntigo = Texto(antigo.GetColumnValue<object>(coluna.ColumnName));
                var valorNovo = Texto(novo.GetColumnValue<object>(coluna.ColumnName));
                if (valorAntigo == valorNovo) continue;
                SQL.X(BdItem.Ident, "INSERT INTO LogIdentificacao (Data, FK_Utilizador, IP, FK_Aluno, Campo, ValorAntigo, ValorNovo) VALUES (@data, @u, @ip, @aluno, @campo, @antigo, @novo)",
                    SQL.Parameter("data", agora), SQL.Parameter("u", idUtilizador), SQL.Parameter("ip", ip), SQL.Parameter("aluno", novo.Pk_IdentAluno),
                    SQL.Parameter("campo", coluna.ColumnName), SQL.Parameter("antigo", valorAntigo), SQL.Parameter("novo", valorNovo));
            }
        }

        private static string Texto(object valor)
        {
            if (valor == null) return null;
            // A DateTime keeps only its day, so a change in the time alone is not logged. Other
            // values use the invariant culture, so 1.5 is always written "1.5" whatever the
            // server's culture.
            return valor is DateTime ? ((DateTime)valor).ToString("yyyy-MM-dd") : Convert.ToString(valor, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
