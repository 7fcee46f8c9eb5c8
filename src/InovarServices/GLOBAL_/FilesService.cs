/*
 * Reads files by their string id and saves them as an upsert: SaveFile first tries an UPDATE and
 * inserts only when no row was changed.
 */
using System.Data;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;

namespace InovarServices.GLOBAL_
{
    /// <summary>The file store: table Ficheiros of the Geral database.</summary>
    public static class FilesService
    {
        /// <summary>The stored file, or an empty Ficheiro (ID "") when there is none.</summary>
        public static Ficheiro GetFile(string id)
        {
            var dt = SQL.Q(BdItem.Geral, "SELECT ID, Nome, Ficheiro FROM Ficheiros WHERE ID = @id", SQL.Parameter("id", id));
            // A missing file gives an empty Ficheiro rather than null: its ID is "" and File is
            // null.
            if (dt.Rows.Count == 0) return new Ficheiro();
            DataRow row = dt.Rows[0];
            // The as casts turn a NULL Nome or content into null, while ID is cast directly and so
            // must be present.
            return new Ficheiro { ID = (string)row["ID"], Nome = row["Nome"] as string, File = row["Ficheiro"] as byte[] };
        }

        public static void SaveFile(Ficheiro ficheiro)
        {
            var parametros = new[] { SQL.Parameter("id", ficheiro.ID), SQL.Parameter("nome", ficheiro.Nome), SQL.Parameter("ficheiro", ficheiro.File) };
            // Zero affected rows means no row has this ID yet, so the file is inserted with the
            // same three values.
            if (SQL.X(BdItem.Geral, "UPDATE Ficheiros SET Nome = @nome, Ficheiro = @ficheiro WHERE ID = @id", parametros) == 0)
                SQL.X(BdItem.Geral, "INSERT INTO Ficheiros (ID, Nome, Ficheiro) VALUES (@id, @nome, @ficheiro)",
                    SQL.Parameter("id", ficheiro.ID), SQL.Parameter("nome", ficheiro.Nome), SQL.Parameter("ficheiro", ficheiro.File));
        }
    }
}
