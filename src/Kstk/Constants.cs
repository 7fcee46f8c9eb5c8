/*
 * Holds the column-name strings of the CSV files, the two table aliases and the transformer
 * argument, each value spelled exactly as its name.
 */
namespace galnevex.Integrations.Kstk
{
	/// <summary> Nomes das colunas dos CSV (e os aliases de tabela ESC/ESCGlobal) </summary>
	public static class Constants
	{
		/// <summary>
		/// Names are kept in ordinal alphabetical order, with uppercase before lowercase, which is
		/// why CodigoEscola follows COD_TURMA.
		/// </summary>
		public const string ANO_CURRICULAR = "ANO_CURRICULAR";
		public const string ANO_LECTIVO_MATRICULA = "ANO_LECTIVO_MATRICULA";
		public const string ANO_LETIVO = "ANO_LETIVO";
		public const string CARGA_HORARIA = "CARGA_HORARIA";
		public const string CEI = "CEI";
		public const string CICLO = "CICLO";
		public const string COD_AGRUPAMENTO = "COD_AGRUPAMENTO";
		/// <summary>
		/// Most COD_ names have a matching NOME_ name (ASE, CURSO, DISCIPLINA, ESCOLA, MODULO,
		/// NIVEL_ESCOLAR, RESULTADO_MATRICULA, STATUS_MATRICULA, TURMA, AGRUPAMENTO).
		/// </summary>
		public const string COD_ASE = "COD_ASE";
		public const string COD_CURSO = "COD_CURSO";
		public const string COD_CURSO_ME = "COD_CURSO_ME";
		public const string COD_DISCIPLINA = "COD_DISCIPLINA";
		public const string COD_ESCOLA = "COD_ESCOLA";
		public const string COD_MODULO = "COD_MODULO";
		public const string COD_MODULO_ANQ = "COD_MODULO_ANQ";
		public const string COD_NIVEL_ESCOLAR = "COD_NIVEL_ESCOLAR";
		public const string COD_NIVEL_ESCOLAR_GRUPO = "COD_NIVEL_ESCOLAR_GRUPO";
		public const string COD_RESULTADO_MATRICULA = "COD_RESULTADO_MATRICULA";
		public const string COD_STATUS_MATRICULA = "COD_STATUS_MATRICULA";
		public const string COD_TURMA = "COD_TURMA";
		/// <summary>
		/// This is the only column name written in mixed case, and its text differs from
		/// COD_ESCOLA, so the two name distinct columns.
		/// </summary>
		public const string CodigoEscola = "CodigoEscola";
		/// <summary>
		/// The three date columns go with ASE, the enrolment result and the enrolment status.
		/// </summary>
		public const string DATA_INICIO_ASE = "DATA_INICIO_ASE";
		public const string DATA_RESULTADO_MATRICULA = "DATA_RESULTADO_MATRICULA";
		public const string DATA_STATUS_MATRICULA = "DATA_STATUS_MATRICULA";
		public const string DURACAO = "DURACAO";
		/// <summary>
		/// Three names share the ERPPK_ prefix: ALUNO, EE and MATRICULA.
		/// </summary>
		public const string ERPPK_ALUNO = "ERPPK_ALUNO";
		public const string ERPPK_EE = "ERPPK_EE";
		public const string ERPPK_MATRICULA = "ERPPK_MATRICULA";
		/// <summary>
		/// ESC and ESCGlobal differ only by the suffix.
		/// </summary>
		public const string ESC = "ESC";
		public const string ESCGlobal = "ESCGlobal";
		public const string NEE = "NEE";
		public const string NOME_AGRUPAMENTO = "NOME_AGRUPAMENTO";
		public const string NOME_ASE = "NOME_ASE";
		public const string NOME_CURSO = "NOME_CURSO";
		public const string NOME_DISCIPLINA = "NOME_DISCIPLINA";
		public const string NOME_ESCOLA = "NOME_ESCOLA";
		public const string NOME_MODULO = "NOME_MODULO";
		public const string NOME_NIVEL_ESCOLAR = "NOME_NIVEL_ESCOLAR";
		public const string NOME_NIVEL_ESCOLAR_GRUPO = "NOME_NIVEL_ESCOLAR_GRUPO";
		public const string NOME_RESULTADO_MATRICULA = "NOME_RESULTADO_MATRICULA";
		public const string NOME_STATUS_MATRICULA = "NOME_STATUS_MATRICULA";
		public const string NOME_TURMA = "NOME_TURMA";
		public const string NR_PESSOAS_AGREGADO = "NR_PESSOAS_AGREGADO";
		public const string NUMERO_NA_TURMA = "NUMERO_NA_TURMA";
		public const string ORDEM = "ORDEM";
		public const string REDUZ_TURMA = "REDUZ_TURMA";
		/// <summary>
		/// The TEM_ names are yes/no-style columns, grouped by that prefix.
		/// </summary>
		public const string TEM_COMPUTADOR = "TEM_COMPUTADOR";
		public const string TEM_ENSINO_ARTICULADO = "TEM_ENSINO_ARTICULADO";
		public const string TEM_INTERNET = "TEM_INTERNET";
		public const string TEM_SAIDA_ALMOCO = "TEM_SAIDA_ALMOCO";
		public const string TEM_SAIDA_LIVRE = "TEM_SAIDA_LIVRE";
		public const string TEM_SAIDA_ULT_TEMPO = "TEM_SAIDA_ULT_TEMPO";
		public const string TEM_TRANSPORTE_ESCOLAR = "TEM_TRANSPORTE_ESCOLAR";
		public const string TURMA_PIEF = "TURMA_PIEF";
		/// <summary>
		/// The VALOR_ names are amount columns; NR_PESSOAS_AGREGADO is the one count column.
		/// </summary>
		public const string VALOR_DESPESAS_SAUDE = "VALOR_DESPESAS_SAUDE";
		public const string VALOR_HABITACAO = "VALOR_HABITACAO";
		public const string VALOR_RENDIMENTO = "VALOR_RENDIMENTO";
	}

	/// <summary> Nomes das tabelas passados ao Config.DataTransformer </summary>
	public static class Argumentos
	{
		/// <summary>
		/// The value equals the name, like every constant above.
		/// </summary>
		public const string Matriculas = "Matriculas";
	}
}
