using System.Data;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.GLOBAL_
{
    /// <summary>The school's data (table Escola of the identity database).</summary>
    public partial class EscolaService
    {
        /// <summary>The school's NIF ("" when it has none).</summary>
        public static string GetNIFEscola(int idEscola, AppItem app)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT Nif FROM Escola WHERE PK_Escola = @id", SQL.Parameter("id", idEscola));
            // A missing school gives "".
            return dt.Rows.Count == 0 ? "" : dt.Rows[0].Try("Nif");
        }

        /// <summary>The school's data (its name, address, codes); an empty one when the school is not found.</summary>
        public InovarDal.DALIDENT.Escola TryGetDadosEscola(int idEscola)
        {
            // No query is made here: the DAL object is built from the id and returned as it
            // stands.
            return new InovarDal.DALIDENT.Escola(idEscola);
        }
    }
}
