/*
 * Runs at most one long IGEFE task at a time for the school and keeps its state in a single
 * in-memory slot guarded by _lock. Iniciar claims the slot and returns a copy of it, then hands
 * the work to Agendar. Correr later writes the result back, but only if the slot still holds the
 * same task id. A validation result is kept for TempoEntrega so clients can poll it through
 * Consultar, and then LimparValidacao drops it.
 */
using System;
using System.Threading;
using System.Web.Hosting;
using InovarDal.DataAcessFactorys;
using galnevex.Services.Responses;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Uma tarefa longa de cada vez, na escola. O estado vive na memória do servidor:
    /// é só a informação que o cliente consulta, e o único sítio dela é o próprio
    /// servidor que corre a tarefa.
    /// </summary>
    public static class IgefeTarefasService
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The starting state has Id 0 and EmCurso false, so the first Iniciar is never refused.
        /// </summary>
        private static EstadoTarefa _estado = new EstadoTarefa();
        /// <summary>
        /// Only changed under _lock, so task ids start at 1 and increase with each accepted start.
        /// </summary>
        private static int _ultimoId;

        public static Result<EstadoTarefa> Consultar()
        {
            lock (_lock)
            {
                // Callers get a copy, so changing it does not touch the shared state, although the
                // Validacao object is shared.
                return Result<EstadoTarefa>.FromOk("", Copiar(_estado));
            }
        }

        public static Result<EstadoTarefa> Iniciar(string tipo, int anoLetivo, string utilizador, Func<ResultadoTarefa> trabalho)
        {
            EstadoTarefa estado;
            lock (_lock)
            {
                if (_estado.EmCurso)
                {
                    // Um pedido de validação igual à que está a correr junta-se a ela.
                    if (tipo == "Validar" && _estado.Tipo == tipo && _estado.AnoLetivo == anoLetivo)
                    {
                        return Result<EstadoTarefa>.FromOk("", Copiar(_estado));
                    }

                    // Any other request while a task runs is refused, including an identical
                    // export, and the message describes the running task.
                    return Result<EstadoTarefa>.FromError("Já está em curso: " + Descricao(_estado) + ". Aguarde que termine.");
                }

                estado = new EstadoTarefa()
                {
                    Id = ++_ultimoId,
                    Tipo = tipo,
                    AnoLetivo = anoLetivo,
                    EmCurso = true,
                    Inicio = DateTime.Now,
                    Utilizador = utilizador
                };

                _estado = estado;
            }

            var id = estado.Id;
            // The copy is taken before scheduling, so the reply shows the just-started state even
            // if the work finishes first.
            var instantaneo = Copiar(estado);

            try
            {
                Agendar(() => Correr(id, trabalho));
            }
            catch (Exception e)
            {
                // Sem isto o cadeado ficava fechado e o utilizador seguinte dizia que a tarefa
                // estava EM CURSO sem ela alguma ter corrido.
                try
                {
                    LogPermanenteFactory.Save("IGEFE", e.ToString(), "IgefeTarefasService.Iniciar");
                }
                catch
                {
                }

                var falha = "Não foi possível iniciar a " + NomeTipo(tipo) + ".";
                lock (_lock)
                {
                    // The id check stops this failure from overwriting a state that belongs to
                    // another task.
                    if (_estado.Id == id)
                    {
                        _estado.EmCurso = false;
                        _estado.Fim = DateTime.Now;
                        _estado.Sucesso = false;
                        _estado.Mensagem = falha;
                    }
                }

                return Result<EstadoTarefa>.FromError(falha + " Tente novamente.");
            }

            return Result<EstadoTarefa>.FromOk("", instantaneo);
        }

        private static void Correr(int id, Func<ResultadoTarefa> trabalho)
        {
            ResultadoTarefa resultado;
            try
            {
                // A null result ends as Sucesso false with no message or validation.
                resultado = trabalho();
            }
            catch (Exception e)
            {
                try
                {
                    LogPermanenteFactory.Save("IGEFE", e.ToString(), "IgefeTarefasService");
                }
                catch
                {
                }

                resultado = new ResultadoTarefa()
                {
                    Sucesso = false,
                    Mensagem = "Ocorreu um erro: " + e.Message
                };
            }

            lock (_lock)
            {
                // If the slot now holds another task, for example after Reiniciar, this result is
                // discarded.
                if (_estado.Id != id)
                {
                    return;
                }

                _estado.EmCurso = false;
                _estado.Fim = DateTime.Now;
                _estado.Sucesso = resultado != null && resultado.Sucesso;
                _estado.Mensagem = resultado != null ? resultado.Mensagem : null;
                _estado.Validacao = resultado != null ? resultado.Validacao : null;

                if (_estado.Validacao != null)
                {
                    // The timer is set while the lock is held; its callback takes the lock itself
                    // later, on its own thread.
                    AgendarLimpeza(() => LimparValidacao(id), TempoEntrega);
                }
            }
        }

        /// <summary>
        /// Dá o resultado por entregue e liberta a memória.
        /// </summary>
        private static void LimparValidacao(int id)
        {
            lock (_lock)
            {
                // A timer left from an earlier task cannot clear a newer task's validation,
                // because the id must still match.
                if (_estado.Id == id)
                {
                    _estado.Validacao = null;
                }
            }
        }

        /// <summary>Lança a limpeza depois de um tempo.</summary>
        internal static Action<Action, TimeSpan> AgendarLimpeza = (acao, depois) =>
        {
            // Only one cleanup timer is kept: scheduling a new one disposes the previous one.
            var anterior = _timerLimpeza;
            _timerLimpeza = new Timer(_ => acao(), null, depois, Timeout.InfiniteTimeSpan);
            anterior?.Dispose();
        };

        private static Timer _timerLimpeza;

        /// <summary>
        /// How long a finished validation stays readable through Consultar before it is cleared.
        /// </summary>
        internal static readonly TimeSpan TempoEntrega = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Corre o trabalho em segundo plano, no processo da aplicação.
        /// </summary>
        internal static Action<Action> Agendar = acao =>
            HostingEnvironment.QueueBackgroundWorkItem(_ => acao());

        /// <summary>
        /// Replaces the slot without touching _ultimoId, so later tasks still get new ids and a
        /// Correr still running drops its result.
        /// </summary>
        internal static void Reiniciar()
        {
            lock (_lock)
            {
                _estado = new EstadoTarefa();
            }
        }

        private static string NomeTipo(string tipo)
        {
            switch (tipo)
            {
                case "Validar": return "validação";
                case "Exportar": return "exportação";
                // Any type other than Validar or Exportar is named as file generation.
                default: return "geração dos ficheiros";
            }
        }

        private static string Descricao(EstadoTarefa e)
        {
            // For example, Validar for 2026 started at 14:05 reads "validação de 2026/2027,
            // iniciada por" the user "às 14:05"; the time is left out when Inicio has no value.
            return NomeTipo(e.Tipo) + " de " + e.AnoLetivo + "/" + (e.AnoLetivo + 1)
                + ", iniciada por " + e.Utilizador + (e.Inicio.HasValue ? " às " + e.Inicio.Value.ToString("HH:mm") : "");
        }

        /// <summary>
        /// A shallow copy: the value fields are copied, but Validacao still refers to the same
        /// object.
        /// </summary>
        private static EstadoTarefa Copiar(EstadoTarefa e)
        {
            return new EstadoTarefa()
            {
                Id = e.Id,
                Tipo = e.Tipo,
                AnoLetivo = e.AnoLetivo,
                EmCurso = e.EmCurso,
                Inicio = e.Inicio,
                Fim = e.Fim,
                Utilizador = e.Utilizador,
                Sucesso = e.Sucesso,
                Mensagem = e.Mensagem,
                Validacao = e.Validacao
            };
        }
    }
}
