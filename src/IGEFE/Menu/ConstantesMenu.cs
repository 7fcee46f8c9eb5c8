/*
 * String keys for task kinds, export kinds, UI events and error sections. As const values, they
 * are copied into each assembly that uses them.
 */
namespace galnevex.Integrations.IGEFE.Menu
{
	public static class TiposTarefa
	{
		public const string Validar = "Validar";
		public const string Exportar = "Exportar";
		public const string Gerar = "Gerar";
	}

	public static class TiposExportacao
	{
		public const string Rca = "RCA";
		public const string Mega = "MEGA";
	}

	public static class EventosGizmox
	{
        public const string AbrirJTurmasIgefe = "AbrirJTurmasIgefe";
        public const string AbrirJEqDisciplinas = "AbrirJEqDisciplinas";
        public const string AbrirMatriculaEE = "AbrirMatriculaEE";
    }

    public static class SeccoesErro
    {
        /// <summary>
        /// These values contain accented letters, unlike the identifier-style keys above.
        /// </summary>
        public const string Correspondencias = "Correspondências";
        public const string Horarios = "Horários";
    }
}
