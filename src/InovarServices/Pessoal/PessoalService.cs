/*
 * Reads staff rows and photos from the staff database by id. The list methods return an empty list
 * without querying when no ids are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.Pessoal
{
    /// <summary>Staff lists (table Pessoal of the staff database).</summary>
    public partial class PessoalService
    {
        /// <summary>The staff of the ids, teachers (tipo 1) or non-teaching staff (tipo 2).</summary>
        public List<DTOPessoalSimples> DaListaPessoalPorListaPK(List<int> ids, int tipo)
        {
            if (ids == null || !ids.Any())
            {
                return new List<DTOPessoalSimples>();
            }
            // Tipo 1 selects Docente 'S'; any other tipo selects 'N'.
            return SQL.Q(BdItem.Pessoal, "SELECT PK_Pessoal, Nome, Numproc AS NumProcesso FROM Pessoal WHERE Docente = @docente AND PK_Pessoal IN (" + ids.ToCsv() + ")",
                SQL.Parameter("docente", tipo == 1 ? "S" : "N")).ToTypedList<DTOPessoalSimples>();
        }
    }

    /// <summary>Staff photos (table FotoPessoal of the staff database).</summary>
    public partial class ImagensService
    {
        public byte[] GetFotoPessoal(int idPessoal)
        {
            var dt = SQL.Q(BdItem.Pessoal, "SELECT Foto FROM FotoPessoal WHERE FK_Pessoal = @id", SQL.Parameter("id", idPessoal));
            // The first row's photo is returned. It is null when there is no row or when Foto is
            // NULL, since DBNull cast with as byte[] is null.
            return dt.Rows.Count == 0 ? null : dt.Rows[0]["Foto"] as byte[];
        }

        public string GetFotoPessoalAsBase64(int idPessoal)
        {
            var foto = GetFotoPessoal(idPessoal);
            // With no photo it returns an empty string rather than null.
            return foto == null ? "" : Convert.ToBase64String(foto);
        }

        public static List<int> IdsPessoalComFotos(List<int> idsPessoal)
        {
            if (idsPessoal == null || !idsPessoal.Any())
            {
                return new List<int>();
            }
            // Returns the given ids that have a stored, non-NULL photo.
            return SQL.Q(BdItem.Pessoal, "SELECT FK_Pessoal FROM FotoPessoal WHERE Foto IS NOT NULL AND FK_Pessoal IN (" + idsPessoal.ToCsv() + ")").ColumnAsList();
        }
    }
}
