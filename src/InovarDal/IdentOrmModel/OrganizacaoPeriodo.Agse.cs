using System;
using System.Collections.Generic;

namespace InovarDal.IdentOrmModel
{
    public partial class OrganizacaoPeriodo
    {
        public int IdOrganizacao { get; set; }
        /// <summary>The days without lessons inside the period.</summary>
        public IEnumerable<DateTime> Interrupcoes { get; set; }
    }

    /// <summary>An evaluation organisation of the school year (C_Organizacao): its periods are in C_OrganizacaoPeriodo.</summary>
    public partial class Organizacao
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Designacao { get; set; }
    }
}
