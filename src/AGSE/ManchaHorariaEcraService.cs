using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE.Models;
using InovarMais.Core.Extensions.Collections;
using ManchaHoraria = InovarDal.IdentOrmModel.ManchaHoraria;

namespace galnevex.Integrations.AGSE
{
    // O ecrã de um horário: os docentes que o tiveram.
    public static class ManchaHorariaEcraService
    {
        /// <summary>
        /// Os docentes atribuídos às linhas do horário, pela data de início: o período de cada um (as datas do docente
        /// ou, na falta delas, as do evento), os seus dados gerais, e qual é o da linha vigente.
        /// </summary>
        public static List<DocenteDoHorario> DocentesDoHorario(List<ManchaHoraria> linhas, ManchaHoraria vigente, Dictionary<int, string> nomes)
        {
            // Rows without an assigned teacher are ignored. There is one entry per FK_Professor,
            // and teachers with no start sort last, then by Id.
            return linhas.Where(x => x.DocenteAtribuido)
                .GroupBy(x => x.FK_Professor)
                .Select(g =>
                {
                    // Per row, teacher dates fall back to event dates. Unreadable dates are
                    // dropped, and with none left Inicio or Fim is null.
                    var inicios = g.Select(x => HorarioBaseManagerService.ParseData(x.DocenteDataInicio ?? x.EventoDocenteInicio)).Where(d => d.HasValue).ToList();
                    var fins = g.Select(x => HorarioBaseManagerService.ParseData(x.DocenteDataFim ?? x.EventoDocenteFim)).Where(d => d.HasValue).ToList();
                    // Rows with a TipoEvento other than "2" sort first, so the general data come
                    // from one of them when there is one.
                    var linha = g.OrderBy(x => x.TipoEvento == "2").First();
                    return new DocenteDoHorario
                    {
                        Id = g.Key,
                        Nome = nomes.Try(g.Key, ""),
                        Inicio = inicios.Any() ? inicios.Min() : null,
                        Fim = fins.Any() ? fins.Max() : null,
                        Atual = vigente != null && vigente.DocenteAtribuido && vigente.FK_Professor == g.Key,
                        Dados = new ManchaHorariaDadosGerais
                        {
                            Estado = linha.Estado,
                            DataAtribuicao = HorarioBaseManagerService.ParseData(linha.DocenteDataAtribuicao),
                            DataInicio = HorarioBaseManagerService.ParseData(linha.DocenteDataInicio),
                            DataFim = HorarioBaseManagerService.ParseData(linha.DocenteDataFim),
                            DocenteAtivo = linha.DocenteAtivo,
                            TipoDocente = linha.DocenteTipo,
                            MotivoSubstituicao = linha.DocenteSubIdMotivo
                        }
                    };
                })
                .OrderBy(d => d.Inicio ?? DateTime.MaxValue)
                .ThenBy(d => d.Id)
                .ToList();
        }
    }
}
