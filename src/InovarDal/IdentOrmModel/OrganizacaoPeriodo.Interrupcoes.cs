using System;
using System.Collections.Generic;

namespace InovarDal.IdentOrmModel
{
    public partial class OrganizacaoPeriodo
    {
        /// <summary>
        /// GetPeriodos fills this; queries that don't select the column leave it at 0.
        /// </summary>
        public int IdOrganizacao { get; set; }
        /// <summary>The days without lessons inside the period.</summary>
        public IEnumerable<DateTime> Interrupcoes { get; set; }
    }
}
