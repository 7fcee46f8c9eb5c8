using System;

namespace InovarDal.IdentOrmModel
{
    /// <summary>A period (or intercalar moment, with its base period) of a class's evaluation organisation.</summary>
    public partial class OrganizacaoPeriodo
    {
        public int Id { get; set; }
        public string DesignacaoCurta { get; set; }
        public bool Intercalar { get; set; }
        public int? IdOrganizacaoPeriodoBase { get; set; }
        public int PeriodoClassico { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }

        public bool TemDataFim()
        {
            return Fim > DateTime.MinValue;
        }
    }
}
