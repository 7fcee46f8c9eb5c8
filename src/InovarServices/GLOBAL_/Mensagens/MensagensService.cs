using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarMais.Core;
using InovarMais.Core.Extensions.Data;
using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.Mensagens
{
    public static partial class MensagensService
    {
        /// <summary>The e-mail addresses of the supervisors (users marked Supervisor in D_Utilizador of the identity database).</summary>
        public static IEnumerable<string> DaEMailsSupervisores()
        {
            return SQL.Q(BdItem.Ident, "SELECT Email FROM D_Utilizador WHERE Supervisor = 1 AND Email IS NOT NULL")
                .Rows.Cast<DataRow>().Select(r => r.Try("Email", "").Trim()).Where(x => x != "").Distinct().ToList();
        }
    }
}
