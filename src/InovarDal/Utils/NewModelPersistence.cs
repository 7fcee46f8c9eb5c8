using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;

namespace InovarDal.Utils
{
    /// <summary>Settings models kept as JSON under a key (table ModelPersistence of the identity database).</summary>
    public static class NewModelPersistence
    {
        public static void SerializeModel<T>(T model, string key)
        {
            var parametros = new[] { SQL.Parameter("chave", key), SQL.Parameter("modelo", JsonConvert.SerializeObject(model)) };
            if (SQL.X(BdItem.Ident, "UPDATE ModelPersistence SET Modelo = @modelo WHERE Chave = @chave", parametros) == 0)
                SQL.X(BdItem.Ident, "INSERT INTO ModelPersistence (Chave, Modelo) VALUES (@chave, @modelo)",
                    SQL.Parameter("chave", key), SQL.Parameter("modelo", JsonConvert.SerializeObject(model)));
        }

        /// <summary>The stored model, or default(T) when there is none.</summary>
        public static T DeSerializeModel<T>(string key)
        {
            var dt = SQL.Q(BdItem.Ident, "SELECT Modelo FROM ModelPersistence WHERE Chave = @chave", SQL.Parameter("chave", key));
            return dt.Rows.Count == 0 ? default(T) : JsonConvert.DeserializeObject<T>((string)dt.Rows[0]["Modelo"]);
        }
    }
}
