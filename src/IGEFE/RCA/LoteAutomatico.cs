using InovarMais.Core.Shared;

namespace galnevex.Integrations.IGEFE.RCA
{
	/// <summary>Tipo de lote automático  </summary>
	internal enum LoteAutomatico
	{
		/// <summary>
		/// Nenhum is 0, so an unset value means no automatic batch.
		/// </summary>
		Nenhum = 0,
		Diario = 1,
		DiarioESemanal = 2,
	}
}
