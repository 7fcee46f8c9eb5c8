using Newtonsoft.Json;

namespace InovarServices.EnsinoBasico
{
    public partial class LogService
    {
        /// <summary>Logs an action with the record as it was (serialised) as its description.</summary>
        public void SetLog(string accao, object registo)
        {
            // Ignoring reference loops lets a record that points back to itself serialise without
            // Json.NET's loop exception. A null record gives an empty description.
            SetLog(accao, registo == null ? "" : JsonConvert.SerializeObject(registo, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
        }

        /// <summary>Logs an action with its description; the record, when given, and the extra text follow it.</summary>
        public void SetLog(string accao, string descricao, object registo, string extra)
        {
            var texto = descricao ?? "";
            // This overload uses Json.NET's default settings, so a record with a reference loop
            // throws here, unlike in the two-argument overload.
            if (registo != null) texto += " " + JsonConvert.SerializeObject(registo);
            if (!string.IsNullOrEmpty(extra)) texto += " " + extra;
            SetLog(accao, texto);
        }
    }
}
