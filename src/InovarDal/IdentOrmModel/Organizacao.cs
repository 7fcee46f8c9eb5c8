namespace InovarDal.IdentOrmModel
{
    /// <summary>An evaluation organisation of a school year (table Organizacao of the identity database).</summary>
    public partial class Organizacao
    {
        public enum TipoOrganizacao
        {
            Periodos = 0,
            Semestre = 1,
            EpocasRecurso = 2
        }

        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public TipoOrganizacao Tipo { get; set; }
    }
}
