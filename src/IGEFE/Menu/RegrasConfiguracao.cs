using System;
using System.Collections.Generic;
using System.Linq;
using InovarMais.Core.Extensions.Data;
using galnevex.Integrations.IGEFE.RCA.Models;

namespace galnevex.Integrations.IGEFE.Menu
{
	// Regras do lado do cliente sobre a Configuração.

	public static class RegrasConfiguracao
	{
		// Só quando a coluna existe. Assim a mesma DLL corre (e a regra passa) em bases antigas, onde
		// a coluna ainda não existe.
		public static string LerNifAprovadorSubstituicoes()
		{
			if (InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.INOVAR_MAIS, "select case when COL_LENGTH('D_Configuracao', 'SubstituicoesAprovadorNIF') is null then 0 else 1 end", InovarMais.Core.SQL.EmptyParam).FirstCell<int>(0) == 0)
			{
				// Null means the column is absent, so callers can tell it apart from an empty
				// value read from an existing column.
				return null;
			}

			return InovarMais.Core.SQL.Q(InovarMais.Core.Shared.BdItem.INOVAR_MAIS, "select top 1 SubstituicoesAprovadorNIF from D_Configuracao", InovarMais.Core.SQL.EmptyParam).FirstCell<string>(String.Empty);
		}

		public static ErroGeral NifAprovadorSubstituicoes(string nif)
		{
			// Null and blank input both count as empty and get the generic title. A non-empty
			// invalid value is trimmed and shown in the title and in ValorAtual.
			string valor = (nif ?? "").Trim();
			if (valor != "" && RegrasDocumentos.NifValido(valor))
			{
				return null;
			}

			return new ErroGeral
			{
				Tipo = "NifAprovadorSubstituicoes",
				Titulo = valor == "" ? TiposErro.Titulo("NifAprovadorSubstituicoes") : "NIF do aprovador de substituições inválido (" + valor + ")",
				Turmas = new List<TurmaComErro>(),
				Onde = "Diversos » Configurações · Substituições (AGSE)",
				Correcao = new Correcao { Acao = "EditarCampo", Campo = "NIF", Alvo = "Configuracao", ValorAtual = valor }
			};
		}
	}
}
