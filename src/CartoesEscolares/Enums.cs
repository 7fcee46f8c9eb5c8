namespace galnevex.Integrations.CartoesEscolares
{
	public enum CartaoEscolarTipoEntidade
	{
		Aluno = 1,
		Funcionario = 2,
		Docente = 3,
		/// <summary>
		/// Same underlying value as Funcionario, so the two names are interchangeable.
		/// </summary>
		NaoDocente = 2,
		Encarregado = 4
	}

	/// <summary>Tipos de documento de identificação aceites no cartão (códigos de TipoIdentificacaoEnum).</summary>
	public enum TipoIdent
	{
		BI = 1,
		Passaporte = 2,
		CR = 3,
		CC = 5,
		RespMenor = 8
	}
}
