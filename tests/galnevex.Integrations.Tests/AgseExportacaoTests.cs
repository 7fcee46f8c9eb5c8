using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Integrations.AGSE.Exportacao;
using galnevex.Integrations.Models;
using InovarMais.Core;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using Xunit;
using static galnevex.Integrations.Tests.AgseHorariosTests;

namespace galnevex.Integrations.Tests
{
    /// <summary>The AGSE export: the schedule and lesson payloads, sent to the AGSE EduConnect stand-in.</summary>
    public class AgseExportacaoTests : BaseDados
    {
        public AgseExportacaoTests()
        {
            SQL.X(BdItem.Ident, "UPDATE D_AnoLectivo SET P1DataInicio = '20240912' WHERE Ano = 2024");
        }

        [Fact]
        public void NasaScheduleExportService_gera_o_pedido_os_envios_semanais_e_marca_as_recusas()
        {
            var linhas = Gravar(Linha("A", 7, idDia: "2"), Linha("A", 7, idDia: "4"), Linha("B", 7, inicio: "2024-09-23"));
            linhas[2].IdTurma = "";
            SQL.X(BdItem.Ident, "UPDATE H_ManchaHoraria SET IdTurma = '' WHERE IdHorario = 'B'");

            Dictionary<int, string> ids;
            var pedido = new NasaScheduleExportService().Generate(2024, out ids);
            var json = JsonConvert.SerializeObject(pedido);
            Assert.StartsWith("{\"schoolSchedules\":[{\"schoolYear\":\"24-25\",\"schoolId\":\"1001\",\"schedules\":[{\"scheduleId\":\"A\",\"recruitmentGroup\":\"500\",\"state\":\"1\",\"facultyMember\":{\"facultyMemberId\":210000007,\"facultyMemberName\":\"Carla Mendes\"", json);
            Assert.Equal(new[] { "2", "4" }, pedido.SchoolSchedules.Single().Schedules.Single().Week.Select(d => d.DayId));
            Assert.Equal(new[] { linhas[0].Id, linhas[1].Id }, ids.Keys.OrderBy(x => x));

            var semanas = new NasaScheduleExportService().GenerateSemanas(2024, new DateTime(2024, 9, 25));
            Assert.Equal(new[] { new DateTime(2024, 9, 9), new DateTime(2024, 9, 16), new DateTime(2024, 9, 23) }, semanas.Select(s => s.Item1));
            Assert.Null(semanas[0].Item2);
            Assert.Equal("2024-09-16#2025-06-20", string.Join("#", semanas[1].Item2.SchoolSchedules[0].Schedules[0].Week[0].Events[0].StartDate, semanas[1].Item2.SchoolSchedules[0].Schedules[0].Week[1].Events[0].EndDate));

            var recusa = new ValidationResult<AGSEExportApiResult>(false, "BadRequest", new AGSEExportApiResult
            {
                ParsedResponse = new AGSEExportApiResponse { Status = 400, Errors = new List<AGSEExportApiResponseError> { new AGSEExportApiResponseError { Title = "scheduleId", Detail = "inválido" } } }
            });
            Assert.Equal("A=scheduleId: inválido", string.Join(",", NasaScheduleExportService.EnviarSemana(pedido, p => recusa).Select(kv => kv.Key + "=" + kv.Value)));
            Assert.Empty(NasaScheduleExportService.EnviarSemana(pedido, p => new ValidationResult<AGSEExportApiResult>(true, "", null)));
        }
    }
}
