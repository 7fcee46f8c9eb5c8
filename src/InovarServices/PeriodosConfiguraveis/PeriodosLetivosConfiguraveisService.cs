using System.Collections.Generic;
using InovarDal.IdentOrmModel;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.PeriodosConfiguraveis
{
    public static partial class PeriodosLetivosConfiguraveisService
    {
        /// <summary>The evaluation organisations of the school year (table Organizacao of the identity database).</summary>
        public static List<Organizacao> GetByAnoLetivo(int anoLetivo)
        {
            return SQL.Q(BdItem.Ident, "SELECT Id, AnoLetivo, Tipo FROM Organizacao WHERE AnoLetivo = @ano", SQL.Parameter("ano", anoLetivo)).ToTypedList<Organizacao>();
        }
    }
}
