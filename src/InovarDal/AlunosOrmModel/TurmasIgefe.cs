namespace InovarDal.AlunosOrmModel
{
    /// <summary>The code the ministry (DGEstE) gave a class (table TurmasIgefe of the identity database).</summary>
    public partial class TurmasIgefe
    {
        public int IdTurma { get; set; }
        public int App { get; set; }
        public string Codigo { get; set; }
    }
}
