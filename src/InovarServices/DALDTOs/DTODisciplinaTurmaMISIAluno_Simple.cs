namespace InovarServices.DALDTOs
{
    /// <summary>A subject parameter of one pupil in one class.</summary>
    public partial class DTODisciplinaTurmaMISIAluno_Simple
    {
        public int _FKTurma { get; set; }
        public int _FKMatricula { get; set; }
        public int _PKMatriz { get; set; }
        public string _NomeParametro { get; set; }
        public string _Igefe { get; set; }
    }
}
