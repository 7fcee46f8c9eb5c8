/*
 * Corrects pupil, guardian (EE) and school configuration values in the SIGE identification data
 * from requests raised in the IGEFE menu. CorrigirVarios runs each request through Corrigir, which
 * checks permission, validates with Validar and rewrites the value with Normalizar. It then
 * resolves postal code and country references, rejects a NIF or identification number already used
 * by another pupil, and writes to the pupil, the guardian or the configuration row. Pupil writes
 * go through GravarComLog, so the previous state is logged before saving. Normalizar is shared so
 * that validation and writing see the same cleaned value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.DALENSINOBASICO;
using InovarDal.DALIDENT;
using InovarMais.Core;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.EnsinoBasico;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using galnevex.Services.Validacao;

namespace galnevex.Integrations.IGEFE.Menu {
    /// <summary>Um valor a corrigir no SIGE: o aluno ou o EE do aluno.</summary>
    public class PedidoCorrecao {
        public string Campo { get; set; }     // NIF, NISS, NID, NOME, NASCIMENTO, SEXO, NACIONALIDADE, PAISNASC, MORADA, CP, EMAIL, SNS, PAISEMISSOR
        public string Alvo { get; set; }      // "Aluno", "EE" ou "Configuracao"
        public int IdAluno { get; set; }
        public string NumProcesso { get; set; }
        public int App { get; set; }
        /// <summary>
        /// Together with App, this identifies the guardian in Chave; Validar requires it to be
        /// positive when Alvo is "EE".
        /// </summary>
        public int IdEE { get; set; }
        public int AnoLetivo { get; set; }    // ano da validação
        public int TipoDoc { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>Corrige, no SIGE Identificação, um valor que o RCA devolveu mal.</summary>
    public static class IgefeCorrecaoService {

        const string GuidLog = "6f3c2a1e-9b4d-4c7a-8e5f-1a2b3c4d5e6f"; // identifica, no log, as correcções feitas pelo menu do Igefe

        const string MensagemFormatoCodigoPostal = "Código postal inválido (formato 0000-000).";

        /// <summary>Grava as correções uma a uma e devolve os índices das que não ficaram gravadas.</summary>
        public static Result<List<int>> CorrigirVarios(List<PedidoCorrecao> pedidos, ContextoUtilizador u) {
            // Permission is checked here for the whole batch and again inside each Corrigir call.
            if (u == null || !u.PodeExportar)
                return Result<List<int>>.FromError("Sem permissão para corrigir dados no menu IGEFE.");
            // A list holding only null entries counts as empty.
            if (pedidos == null || !pedidos.Any(p => p != null))
                return Result<List<int>>.FromError("Não há correções a gravar.");

            // Results are cached by Chave, which leaves out Valor. A later request for the same
            // field, target and person reuses the first result and is not written again, even if
            // its value differs.
            var resultados = new Dictionary<string, Result>();
            var naoGravadas = new List<int>();
            // Gets one message per distinct key, not per index, because duplicates never reach
            // this point a second time.
            var problemas = new List<string>();
            for (var i = 0; i < pedidos.Count; i++) {
                var p = pedidos[i];
                // Null entries are reported as not written, but no message is added for them.
                if (p == null) { naoGravadas.Add(i); continue; }
                if (!resultados.TryGetValue(Chave(p), out var r)) {
                    r = Corrigir(p, u);
                    resultados[Chave(p)] = r;
                    if (r == null || !r.Ok)
                        problemas.Add(p.NumProcesso + ": " + (r == null ? "erro" : r.Message));
                }
                // Runs for every index, so a duplicate of a failed request is also reported as not
                // written.
                if (r == null || !r.Ok)
                    naoGravadas.Add(i);
            }

            // Counts distinct keys that were written. With three successful requests where two
            // share a key, gravadas is 2.
            var gravadas = resultados.Values.Count(r => r != null && r.Ok);
            var msg = gravadas + (gravadas == 1 ? " correção gravada." : " correções gravadas.");
            if (problemas.Any())
                msg += " " + problemas.Count + " com erro: " + string.Join("; ", problemas.Take(10)) + (problemas.Count > 10 ? "; …" : "");
            // The result is Ok as soon as one correction was written, even if others failed. The
            // indexes that were not written go back in both cases.
            return gravadas > 0
                ? Result<List<int>>.FromOk(msg, naoGravadas)
                : Result<List<int>>.FromError(msg, naoGravadas);
        }

        /// <summary>
        /// For example, Campo "NIF", Alvo "EE", App 2 and IdEE 15 give "NIF|EE|2:15". For a pupil
        /// with IdAluno 42 the key is "NIF|Aluno|42".
        /// </summary>
        internal static string Chave(PedidoCorrecao p) =>
            p.Campo + "|" + p.Alvo + "|" + (p.Alvo == "EE" ? p.App + ":" + p.IdEE : p.IdAluno.ToString());

        public static Result Corrigir(PedidoCorrecao p, ContextoUtilizador u) {
            if (u == null || !u.PodeExportar)
                return Result.FromError("Sem permissão para corrigir dados no menu IGEFE.");
            // Validar normalizes its own copy of the value and leaves p unchanged.
            var erro = Validar(p);
            if (erro != null)
                return Result.FromError(erro);
            // limpa no sítio onde se grava
            p.Valor = Normalizar(p.Campo, p.Valor);
            try {
                var cpId = 0;
                // Validar has already guaranteed the 0000-000 form here, and the SIGE postal code
                // id is stored instead of the text.
                if (p.Campo == "CP") {
                    cpId = ProcurarCodigoPostal(p.Valor);
                    if (cpId == 0)
                        return Result.FromError(MensagemCodigoPostalInexistente(p.Valor));
                }
                // países: o IGEFE envia o ID do país, que tem de existir no SIGE
                if ((p.Campo == "NACIONALIDADE" || p.Campo == "PAISNASC" || p.Campo == "PAISEMISSOR") && !PaisExiste(int.Parse(p.Valor)))
                    return Result.FromError("O país escolhido não existe na tabela de nacionalidades.");
                // Runs only after the postal code and country lookups. It applies only to a
                // pupil's NIF or NID.
                var repetidoNoutroAluno = RepetidoNoutroAluno(p);
                if (repetidoNoutroAluno != null)
                    return Result.FromError(repetidoNoutroAluno);
                // Resolved once and used both as the SubSonic user and in the logs.
                var utilizador = NomeUtilizador(u);
                if (p.Alvo == "Aluno") {
                    GravarAluno(p, utilizador, u, cpId);
                    // After the pupil is saved, the same request and postal code id are passed on
                    // to GravacaoEE.SincronizarProprio.
                    GravacaoEE.SincronizarProprio(p, cpId, utilizador, u.Ip);
                } else if (p.Alvo == "Configuracao") {
                    GravarConfiguracao(p, utilizador, u);
                } else {
                    // Validar allows only three targets, so this branch is the guardian. A
                    // non-null return is the error message.
                    var erroEE = GravacaoEE.Gravar(p, u, utilizador, cpId);
                    if (erroEE != null)
                        return Result.FromError(erroEE);
                }
                return Result.FromOk("Corrigido com sucesso.");
            } catch (Exception ex) {
                InovarDal.DataAcessFactorys.LogPermanenteFactory.Save("IGEFE", ex.ToString(), "IgefeCorrecaoService.Corrigir");
                return Result.FromError("Não foi possível gravar a correção.");
            }
        }

        /// <summary>O que o utilizador pode escrever em cada campo, já depois de "limpo".</summary>
        internal static string Validar(PedidoCorrecao p) {
            if (p == null) return "Pedido inválido.";
            // Targets are compared exactly, so "ee" or "aluno" are rejected.
            if (p.Alvo != "Aluno" && p.Alvo != "EE" && p.Alvo != "Configuracao") return "Pedido inválido.";
            if (p.Alvo == "Aluno" && p.IdAluno <= 0) return "Aluno inválido.";
            if (p.Alvo == "EE" && p.IdEE <= 0) return "EE inválido.";
            if (p.Alvo == "EE" && p.AnoLetivo <= 0) return "Falta o ano letivo da validação.";
            // The same cleaning as in Corrigir, so the value checked is the value that will be
            // written.
            var valor = Normalizar(p.Campo, p.Valor);
            // o email e o n.º de utente podem ficar vazios (apagam o que havia); o resto não
            if (valor == "" && p.Campo != "EMAIL" && p.Campo != "SNS") return "Indique o valor.";
            // Sex, country of birth and email can only be corrected on the pupil.
            if (SoDoAluno(p.Campo) && p.Alvo != "Aluno") return "Campo inválido.";
            // The configuration target accepts only the approver NIF.
            if (p.Alvo == "Configuracao" && p.Campo != "NIF") return "Campo inválido.";
            switch (p.Campo) {
                // limitados pelo SIGE
                case "MORADA": return valor.Length <= 255 ? null : "A morada não pode ter mais de 255 caracteres.";
                case "NOME":   return valor.Length <= 255 ? null : "O nome não pode ter mais de 255 caracteres.";
                // Expects the cleaned form. "1000 001" has already become "1000-001" in
                // Normalizar.
                case "CP":     return FormatoCodigoPostalValido(valor) ? null : MensagemFormatoCodigoPostal;
                case "NIF":    return RegrasDocumentos.NifValido(valor) ? null : "NIF inválido.";
                case "NISS":   return RegrasDocumentos.NissValido(valor) ? null : "NISS inválido (11 algarismos, começa por 1 ou 2, com dígito de controlo).";
                case "NID":
                    // The accepted document types depend on the target, and the number is then
                    // checked against the chosen type.
                    var aceites = p.Alvo == "Aluno" ? RegrasDocumentos.TiposAceitesAluno : RegrasDocumentos.TiposAceitesEE;
                    if (!aceites.Contains(p.TipoDoc)) return "Tipo de documento não aceite pelo RCA.";
                    return RegrasDocumentos.NidValido(p.TipoDoc, valor) ? null : "N.º de identificação inválido para o tipo de documento indicado.";
                case "NASCIMENTO":
                    // The format is exact. "31-02-2010" fails to parse, and "01-01-1900" fails the
                    // year check.
                    if (!DateTime.TryParseExact(valor, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var nascimento) || nascimento.Year <= 1900)
                        return "Data de nascimento inválida (dd-mm-aaaa).";
                    // Compares dates only, so today's date is accepted.
                    return nascimento.Date > DateTime.Today ? "A data de nascimento não pode ser no futuro." : null;
                case "SEXO":   return valor == "M" || valor == "F" ? null : "Sexo inválido (M ou F).";
                case "NACIONALIDADE":
                case "PAISNASC":
                case "PAISEMISSOR":
                    // Only checks for a positive integer id. Corrigir later checks that the
                    // country exists.
                    return int.TryParse(valor, out var pais) && pais > 0 ? null : "Escolha um país da lista.";
                case "EMAIL":  return valor == "" || valor.IsValidEmail() ? null : "Email inválido.";
                case "SNS":    return valor == "" || ValidacaoDocumentos.SnsValido(valor) ? null : "N.º de utente (SNS) inválido (9 algarismos).";
            }
            // Reached for any unknown Campo, including null.
            return "Campo inválido.";
        }

        static bool SoDoAluno(string campo) => campo == "SEXO" || campo == "PAISNASC" || campo == "EMAIL";

        /// <summary>
        /// O mesmo "limpar/arranjar" na ida e na volta - o IGEFE mistura maiúsculas/minúsculas e põe espaços
        /// (p.ex. o NIF do EE veio com espaço no meio), e trata-se no sítio onde se grava, não só onde se pergunta.
        /// </summary>
        public static string Normalizar(string campo, string valor) {
            // Only trims, so inner spaces in addresses, names and emails are kept. Null becomes
            // "".
            if (campo == "MORADA" || campo == "NOME" || campo == "EMAIL") return (valor ?? "").Trim();
            if (campo == "NIF" || campo == "NISS" || campo == "SNS") return ValidacaoDocumentos.Limpar(valor);
            // Removes every space, for example a NID "ab 12 3" becomes "ab123" and then "AB123".
            var v = (valor ?? "").Replace(" ", "").Trim();
            // Seven digits get the dash added: "1000001" becomes "1000-001". Other lengths are
            // left unchanged for Validar to reject.
            if (campo == "CP" && v.Length == 7 && v.All(char.IsDigit)) v = v.Substring(0, 4) + "-" + v.Substring(4);
            return campo == "NID" || campo == "SEXO" ? v.ToUpperInvariant() : v;
        }

        /// <summary>NIF/NID já usados noutro aluno; só se verifica quando o alvo é o aluno.</summary>
        static string RepetidoNoutroAluno(PedidoCorrecao p) {
            // Guardian and configuration values are never checked against other pupils.
            if (p.Alvo != "Aluno" || (p.Campo != "NIF" && p.Campo != "NID"))
                return null;
            if (p.Campo == "NIF")
                return NifDeOutroAluno(p.IdAluno, p.Valor);
            var aluno = new IdentAluno(p.IdAluno);
            // A pupil that does not exist yet has nothing to compare against, so no duplicate is
            // reported.
            if (aluno.IsNew)
                return null;
            var numeroProcesso = Convert.ToInt32(aluno.NumeroProcesso);
            var aluService = new AlunoService();
            if (!aluService.VerificaSeDocIdentAlunoJaExiste(numeroProcesso, p.TipoDoc, p.Valor))
                return null;
            return Repetido("O número de identificação", aluService.DaNomeSeDocIdentAlunoJaExiste(numeroProcesso, p.TipoDoc, p.Valor));
        }

        /// <summary>Mensagem se o NIF já existir noutro aluno; null caso contrário.</summary>
        internal static string NifDeOutroAluno(int idAluno, string nif) {
            var aluno = new IdentAluno(idAluno);
            if (aluno.IsNew)
                return null;
            var numeroProcesso = Convert.ToInt32(aluno.NumeroProcesso);
            var aluService = new AlunoService();
            // Safe after Validar has accepted the NIF, and the current pupil's process number is
            // passed to AlunoService along with it.
            var nifNumero = int.Parse(nif);
            if (!aluService.VerificaSeNIFJaExiste(numeroProcesso, nifNumero))
                return null;
            return Repetido("O NIF", aluService.DaNomeSeNIFAlunoJaExiste(numeroProcesso, nifNumero));
        }

        /// <summary>O nome do utilizador para o log; sem nome, fica o utilizador da sessão.</summary>
        internal static string NomeUtilizador(ContextoUtilizador u) {
            try {
                // Looks up the display name for the user id. Any failure in the lookup is ignored.
                if (InovarServices.GLOBAL_.UtilizadorService.HashNomesUtilizadores(new[] { u.IdUtilizador }).TryGetValue(u.IdUtilizador, out var nome) && !string.IsNullOrWhiteSpace(nome))
                    return nome;
            } catch (Exception) { }
            // Falls back to the session user name when no non-blank name was found.
            return u.Utilizador;
        }

        static string Repetido(string campo, string nomeOutro) =>
            campo + " já existe " + (string.IsNullOrWhiteSpace(nomeOutro) ? "noutro aluno." : "no(a) aluno(a) " + nomeOutro + ".");

        static string MensagemCodigoPostalInexistente(string cp) =>
            "O código postal " + cp + " não existe na tabela de códigos postais.";

        static bool FormatoCodigoPostalValido(string cp) =>
            cp.Length == 8 && cp[4] == '-' && RegrasDocumentos.CodigoPostalValido(cp.Substring(0, 4), cp.Substring(5, 3));

        /// <summary>Id do código postal do SIGE (o que vai no D_IdentAluno.Id_Codigo_Postal). 0 se não existir.</summary>
        static int ProcurarCodigoPostal(string cp) {
            // The two parts are split at fixed positions, which relies on the format Validar
            // checked.
            var lista = new InovarServices.GLOBAL_.UtilService().ValidaCodigoPostal(cp.Substring(0, 4), cp.Substring(5, 3));
            // The first entry must parse to a positive id. Otherwise 0 is returned, which Corrigir
            // reports as a missing postal code.
            return lista.Count > 0 && int.TryParse(lista[0], out var id) && id > 0 ? id : 0;
        }

        static void GravarAluno(PedidoCorrecao p, string utilizador, ContextoUtilizador u, int idCodigoPostal) {
            // Two instances of the same pupil are loaded: novo is changed and saved, while antigo
            // stays as it was for the logs.
            var novo = new IdentAluno(p.IdAluno);
            // The exception is caught in Corrigir and turned into the generic error.
            if (novo.IsNew)
                throw new InvalidOperationException("Aluno " + p.IdAluno + " não encontrado.");
            var antigo = new IdentAluno(p.IdAluno); // só para o log

            switch (p.Campo) {
                case "NIF":           novo.NFiscal = int.Parse(p.Valor); break;
                case "NISS":          novo.SubsidioNumero = p.Valor; break;
                case "NID":           novo.Id_TipoDocIdent = p.TipoDoc; novo.OutroDocIdent = p.Valor; break;
                case "NOME":          novo.Nome = p.Valor; break;
                case "NASCIMENTO":    novo.Nascimento = DateTime.ParseExact(p.Valor, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture); break;
                case "SEXO":          novo.Sexo = p.Valor; break;
                case "NACIONALIDADE": novo.Id_Nacionalidade = int.Parse(p.Valor); break;
                case "PAISNASC":      novo.Id_NaturalidadePais = int.Parse(p.Valor); break;
                case "MORADA":        novo.Residencia = p.Valor; break;
                // Uses the id found by ProcurarCodigoPostal, not the typed text.
                case "CP":            novo.Id_Codigo_Postal = idCodigoPostal; break;
                case "EMAIL":         novo.Email = p.Valor; break;
                case "SNS":           novo.N_Benef = p.Valor; break;
                case "PAISEMISSOR":   novo.Id_PaisEmissorDoc = int.Parse(p.Valor); break;
            }

            GravarComLog(antigo, novo, utilizador, u);
        }

        static bool PaisExiste(int id) {
            var paises = LoaderHelpers.GetNacionalidades();
            // The id must be in the nationality map with a non-blank name.
            return paises.TryGetValue(id, out var nome) && !string.IsNullOrWhiteSpace(nome);
        }

        static void GravarConfiguracao(PedidoCorrecao p, string utilizador, ContextoUtilizador u) {
            var conf = new Configuracao(Configuracao.Columns.Fk_Escola, IgefeEscola.IdEscola);
            // With no configuration row for the school, the NIF is written with a direct update on
            // D_Configuracao instead of saving an object.
            if (conf.IsNew) { // escola sem linha própria: grava o NIF direto na tabela
                SQL.X(BdItem.InovarGlobal, "update D_Configuracao set SubstituicoesAprovadorNIF = @Valor", SQL.Parameter("Valor", p.Valor));
                return;
            }
            conf.SubstituicoesAprovadorNIF = p.Valor;
            conf.Save(UtilService.BuildBySubSonic(utilizador, u.Ip, 255));
        }

        /// <summary>Grava um IdentAluno com o log.</summary>
        internal static void GravarComLog(IdentAluno antigo, IdentAluno novo, string utilizador, ContextoUtilizador u) {
            var log = new LogService(utilizador, u.Ip);
            // The old state is handed to the log before novo is saved, and the change log compares
            // antigo with novo before the write.
            log.SetLog(GuidLog, antigo);
            LogIdentificacao.Log(antigo, novo, null, null, null, null, u.IdUtilizador, u.Ip); // log legível do que mudou no aluno
            novo.Save(UtilService.BuildBySubSonic(utilizador, u.Ip, 255));
        }
    }
}
