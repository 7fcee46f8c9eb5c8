namespace galnevex.Integrations.CartoesEscolares
{
	public enum CartaoEscolarTipoEntidade
	{
		Aluno = 1,
		Funcionario = 2,
		Docente = 3
	}
}
