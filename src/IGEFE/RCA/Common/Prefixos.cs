namespace galnevex.Integrations.IGEFE.RCA.Common
{
	/// <summary>
	/// RegularCurso and RegularDisciplina both begin with RegularTurma, and the PRO_ prefixes do
	/// the same. A StartsWith test on "REG_" therefore matches them too, so test the longer
	/// prefixes first.
	/// </summary>
	static class Prefixos
	{
		//* Formatos para códigos que chegam transversalmente ao IGEFE *
		//TURMAS REGULARES
		//Prefixo para o código da turma: REG_{IDTurma}
		public const string RegularTurma = "REG_";
		//Sufixo para o código da turma: REG_{IDTurma}-{IDAnoEscolar}{DesignaçãoTurma}

		//TURMAS PROFISSIONAIS
		//Prefixo para o código da turma: PRO_{IDTurma}
		public const string ProfissionalTurma = "PRO_";
		//Sufixo para o código da turma: PRO_{IDTurma}--{DesignaçãoTurma}

		//CURSOS REGULARES
		public const string RegularCurso = "REG_CURSO_";

		//CURSOS PROFISSIONAIS
		public const string ProfissionalCurso = "PRO_CURSO_";

		//DISCIPLINAS REGULARES
		public const string RegularDisciplina = "REG_DISCIPLINA_";

		//DISCIPLINAS PROFISSIONAIS
		public const string ProfissionalDisciplina = "PRO_DISCIPLINA_";
	}
}
