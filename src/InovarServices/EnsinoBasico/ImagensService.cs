using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.EnsinoBasico
{
    /// <summary>Pupils' photos (table FotoAluno of the identity database).</summary>
    public partial class ImagensService
    {
        /// <summary>The photo's bytes, or null when the pupil has none.</summary>
        public byte[] GetFotoAluno(int idAluno)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT Foto FROM FotoAluno WHERE FK_Aluno = @id", SQL.Parameter("id", idAluno));
            // A row whose Foto is NULL also gives null, because `as byte[]` turns DBNull into
            // null.
            return dt.Rows.Count == 0 ? null : dt.Rows[0]["Foto"] as byte[];
        }

        /// <summary>The photo in base64, or "" when the pupil has none.</summary>
        public string GetFotoAlunoAsBase64(int idAluno)
        {
            var foto = GetFotoAluno(idAluno);
            return foto == null ? "" : Convert.ToBase64String(foto);
        }

        /// <summary>
        /// Returns the ids among those given that have a non-NULL photo, matching the cases where
        /// GetFotoAluno returns bytes.
        /// </summary>
        public static List<int> IdsAlunosComFotos(List<int> idsAlunos)
        {
            // A null or empty list returns at once. Without this check the query would get an
            // empty IN () list, which is not valid SQL.
            if (idsAlunos == null || !idsAlunos.Any())
            {
                return new List<int>();
            }
            return SQL.Q(BdItem.Ident, "SELECT FK_Aluno FROM FotoAluno WHERE Foto IS NOT NULL AND FK_Aluno IN (" + idsAlunos.ToCsv() + ")").ColumnAsList();
        }
    }
}
