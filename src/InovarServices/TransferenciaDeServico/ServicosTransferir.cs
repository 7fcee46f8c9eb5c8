using System;
using InovarMais.Core.Shared;

namespace InovarServices.TransferenciaDeServico
{
    /// <summary>A request to reschedule a teacher's service to another teacher.</summary>
    public partial class PedidoReagendamentoDestino
    {
        /// <summary>
        /// Explicit values; renumbering changes what existing integers mean.
        /// </summary>
        public enum TipoDeServico
        {
            Aula = 1,
            Cargo = 2,
            SemAula = 3
        }
    }

    /// <summary>One service (a class's lessons, or a cargo) passed from a teacher to the one who takes it on.</summary>
    public partial class ServicosTransferir
    {
        public int IDProfessorQueAssumeServico { get; set; }
        public int IDTurma { get; set; }
        /// <summary>The discipline (lessons) or the cargo (non-teaching activity).</summary>
        public int IDAtividade { get; set; }
        public int NumeroDeTurno { get; set; }
        public int FK_ProfessorActividadeNaoLectiva { get; set; }
        public int IDOfertaProfessor { get; set; }
        public DateTime? ApartirDe { get; set; }
        public DateTime? Ate { get; set; }
        public DateTime? DataAtribuicao { get; set; }
        /// <summary>The substitution reason's code.</summary>
        public int Motivo { get; set; }
        public PedidoReagendamentoDestino.TipoDeServico Tipo { get; set; }
        /// <summary>
        /// The school (regular or professional) the service comes from, as in
        /// HorarioEvento.AplicacaoOrigem.
        /// </summary>
        public AppItem AplicacaoOrigem { get; set; }
    }
}
