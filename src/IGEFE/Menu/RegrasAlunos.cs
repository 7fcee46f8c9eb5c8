/*
 * Runs the per-student checks of the IGEFE validation and shapes them into the grouped list the
 * validation screen shows. Aplicar first turns each excluded student into a document-type entry.
 * It then runs the single-student rules (student data, guardian data, fields left out of the send)
 * on every generated student, and finally the rules that compare documents across all students.
 * Every rule builds its entries through Erro, which fills the student's identity and, when there
 * is context and a field, an EditarCampo correction that later rules may switch to a choice
 * between options. Agrupar then collapses, orders and titles the entries by type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using galnevex.Integrations.IGEFE.RCA.Models;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Regras por aluno da validação IGEFE: correm sobre o que os geradores do RCA produziram
    /// (AlunoGerado) e sobre os alunos que ficaram fora (AlunoExcluido), uma regra por tipo de
    /// erro de TiposErro, agrupadas como o ecrã de validação as mostra.
    /// </summary>
    public static class RegrasAlunos
    {
        /// <summary>
        /// The TipoEE value that marks the student as their own guardian. EETiposDiferentes and
        /// DocumentosRepetidos leave such guardians out of their comparisons, and AlunoDoEE reports
        /// it as Proprio.
        /// </summary>
        private const int TipoProprio = 9;
        /// <summary>
        /// The guardian document type for which DoEE checks the control digit itself instead of
        /// calling NidValido.
        /// </summary>
        private const int TipoBI = 1;

        /// <summary>
        /// Null lists are treated as empty, so the result is just an empty list rather than an
        /// exception. Add order matters only for repeats: within a type, Agrupar keeps the first
        /// entry of each student.
        /// </summary>
        public static List<ErroAlunoAgrupado> Aplicar(List<AlunoGerado> alunos, List<AlunoExcluido> excluidos)
        {
            var erros = new List<AlunoComErro>();
            alunos = alunos ?? new List<AlunoGerado>();

            // Each excluded student becomes a TipoDocAluno entry. Its correction opens the NID
            // field with the stored number and document type, and it is built here directly
            // because there is no AlunoGerado to pass to Erro.
            foreach (var e in excluidos ?? new List<AlunoExcluido>())
            {
                erros.Add(new AlunoComErro
                {
                    Tipo = TiposErro.TipoDocAluno,
                    IdAluno = e.IdIdentAluno,
                    NumProcesso = e.NumProcesso,
                    Nome = e.Nome,
                    Turma = e.Turma,
                    App = e.App,
                    Descricao = string.IsNullOrEmpty(e.NumeroDoc) ? "" : e.NumeroDoc,
                    Correcao = new Correcao
                    {
                        Acao = AcoesCorrecao.EditarCampo, Campo = CamposCorrecao.NID, Alvo = AlvosCorrecao.Aluno,
                        ValorAtual = e.NumeroDoc, TipoDocAtual = e.IdTipoDoc, IdAluno = e.IdIdentAluno,
                        NumProcesso = e.NumProcesso, App = e.App, Nome = e.Nome
                    }
                });
            }

            // The per-student rules are lazy iterators; AddRange is what actually runs them.
            foreach (var a in alunos)
            {
                erros.AddRange(DoAluno(a));
                erros.AddRange(DoEE(a));
                erros.AddRange(NaoEnviados(a));
            }

            // The cross-student rules need the whole list, so they run after the loop, over the
            // null-safe copy.
            erros.AddRange(Duplicados(alunos));
            erros.AddRange(EETiposDiferentes(alunos));
            erros.AddRange(DocumentosRepetidos(alunos));

            return Agrupar(erros);
        }

        // ------------------------------------------------------------------ aluno

        internal static IEnumerable<AlunoComErro> DoAluno(AlunoGerado a)
        {
            var ctx = a.Contexto;
            var d = a.Documento;
            var m = a.Morada;
            // Without context the document type passed to NidValido is 0.
            var idTipo = ctx != null ? ctx.IdTipoDocAluno : 0;

            // The NID is checked as number plus control digit, with null parts taken as empty;
            // e.g. n_di "1234567" and n_di_cd "8" are checked as "12345678". Each failing check
            // yields its own entry, so one student can appear under several types.
            if (d != null && !RegrasDocumentos.NidValido(idTipo, (d.n_di ?? "") + (d.n_di_cd ?? "")))
                yield return Erro(a, TiposErro.NidAluno, (d.n_di ?? "") + (d.n_di_cd ?? ""), CamposCorrecao.NID, AlvosCorrecao.Aluno);
            // NIF and NISS are optional: only a non-empty value is validated.
            if (d != null && !string.IsNullOrEmpty(d.nif) && !RegrasDocumentos.NifValido(d.nif))
                yield return Erro(a, TiposErro.NifAluno, d.nif, CamposCorrecao.NIF, AlvosCorrecao.Aluno);
            if (d != null && !string.IsNullOrEmpty(d.niss) && !RegrasDocumentos.NissValido(d.niss))
                yield return Erro(a, TiposErro.NissAluno, d.niss, CamposCorrecao.NISS, AlvosCorrecao.Aluno);
            if (string.IsNullOrWhiteSpace(a.Aluno.nome))
                yield return Erro(a, TiposErro.NomeAluno, "", CamposCorrecao.Nome, AlvosCorrecao.Aluno);
            // DataValida rejects an empty or null birth date as well, so a missing date is
            // reported here.
            if (!DataValida(a.Aluno.dt_nasc))
                yield return Erro(a, TiposErro.NascimentoAluno, a.Aluno.dt_nasc, CamposCorrecao.Nascimento, AlvosCorrecao.Aluno);
            // Only exact upper-case "M" or "F" pass; null, empty or lower case is reported.
            if (a.Aluno.sexo != "M" && a.Aluno.sexo != "F")
                yield return Erro(a, TiposErro.SexoAluno, a.Aluno.sexo, CamposCorrecao.Sexo, AlvosCorrecao.Aluno);
            // Reported when the field is blank, or when the context flags it as missing even
            // though a value is present.
            if (string.IsNullOrWhiteSpace(a.Aluno.nac) || (ctx != null && ctx.NacionalidadeEmFalta))
                yield return Erro(a, TiposErro.NacionalidadeAluno, a.Aluno.nac, CamposCorrecao.Nacionalidade, AlvosCorrecao.Aluno);
            if (string.IsNullOrWhiteSpace(a.Aluno.pais_nasc) || (ctx != null && ctx.PaisNascimentoEmFalta))
                yield return Erro(a, TiposErro.PaisNascimentoAluno, a.Aluno.pais_nasc, CamposCorrecao.PaisNascimento, AlvosCorrecao.Aluno);
            // A missing address block yields all three address entries (address, postal code,
            // locality) with empty values.
            if (m == null || !RegrasDocumentos.MoradaValida(m.morada))
                yield return Erro(a, TiposErro.MoradaAluno, m != null ? m.morada : "", CamposCorrecao.Morada, AlvosCorrecao.Aluno);
            if (m == null || !RegrasDocumentos.CodigoPostalValido(m.cp4, m.cp3))
                yield return Erro(a, TiposErro.CodigoPostalAluno, m != null ? CodigoPostal(m.cp4, m.cp3) : "", CamposCorrecao.CodigoPostal, AlvosCorrecao.Aluno);
            if (m == null || string.IsNullOrWhiteSpace(m.local_mor))
                yield return Erro(a, TiposErro.LocalidadeAluno, m != null ? m.local_mor : "", CamposCorrecao.CodigoPostal, AlvosCorrecao.Aluno);
            // EmailInvalido holds the rejected email itself; null means the email is fine.
            if (ctx != null && ctx.EmailInvalido != null)
                yield return Erro(a, TiposErro.EmailAluno, ctx.EmailInvalido, CamposCorrecao.Email, AlvosCorrecao.Aluno);
            // The extra argument becomes the correction's ValorAtual. It is the suggested issuing
            // country id when positive, otherwise empty, while the description stays empty.
            if (ctx != null && ctx.PaisEmissorEmFalta)
                yield return Erro(a, TiposErro.PaisEmissorAlunoNacionalidade, "", CamposCorrecao.PaisEmissor, AlvosCorrecao.Aluno,
                    ctx.IdPaisEmissorSugerido > 0 ? ctx.IdPaisEmissorSugerido.ToString() : "");
        }

        // ------------------------------------------------------------------ EE

        internal static IEnumerable<AlunoComErro> DoEE(AlunoGerado a)
        {
            var ctx = a.Contexto;
            // A student without a guardian yields only AlunoSemEE and stops. Erro gives that entry
            // no correction because the field is null. When there is context, a Gizmox correction
            // is attached instead; it opens the guardian enrolment, with the enrolment id and app
            // serialized as a JSON payload.
            if (!a.TemEE)
            {
                var semEE = Erro(a, TiposErro.AlunoSemEE, "", null, null);
                if (ctx != null)
                    semEE.Correcao = new Correcao
                    {
                        Acao = AcoesCorrecao.Gizmox, Evento = EventosGizmox.AbrirMatriculaEE, IdAluno = ctx.IdIdentAluno,
                        NumProcesso = a.Aluno.num_al_ext, App = ctx.App, Nome = a.Aluno.nome,
                        Payload = JsonConvert.SerializeObject(new { IdMatricula = ctx.IdMatricula, App = ctx.App })
                    };
                yield return semEE;
                yield break;
            }

            var ee = a.EE;
            var d = a.DocumentoEE;
            var m = a.MoradaEE;
            // The guardian number is n_di_ee plus its control digit, or empty when there is no
            // document.
            var numero = d != null ? (d.n_di_ee ?? "") + (d.n_di_ee_cd ?? "") : "";

            // Exactly one document check applies, taken in order: an unaccepted type; then the BI
            // case for an all-digit number of 8 or 9 characters; then the general NID rule. E.g.
            // "12345678" warns that the digit is missing, and "123456789" compares DigitoBI of the
            // number with 9. A BI number of any other shape falls through to NidValido.
            if (!RegrasDocumentos.TiposAceitesEE.Contains(ctx.IdTipoDocEE))
                yield return Erro(a, TiposErro.TipoDocEE, numero, CamposCorrecao.NID, AlvosCorrecao.EE);
            else if (ctx.IdTipoDocEE == TipoBI && (numero.Length == 8 || numero.Length == 9) && numero.All(char.IsDigit))
            {
                // o BI vale sem o dígito de controlo ou com um dígito diferente do calculado: só avisa
                if (numero.Length == 8)
                    yield return Erro(a, TiposErro.BiEESemDigito, numero, CamposCorrecao.NID, AlvosCorrecao.EE);
                else if (RegrasDocumentos.DigitoBI(numero) != numero[8] - '0')
                    yield return Erro(a, TiposErro.BiEEDigitoErrado, numero, CamposCorrecao.NID, AlvosCorrecao.EE);
            }
            else if (!RegrasDocumentos.NidValido(ctx.IdTipoDocEE, numero))
                yield return Erro(a, TiposErro.NidEE, numero, CamposCorrecao.NID, AlvosCorrecao.EE);

            // Guardian NIF is optional and is only checked when present.
            if (d != null && !string.IsNullOrEmpty(d.nif_ee) && !RegrasDocumentos.NifValido(d.nif_ee))
                yield return Erro(a, TiposErro.NifEE, d.nif_ee, CamposCorrecao.NIF, AlvosCorrecao.EE);
            // Birth date is checked only when guardian data exist, whereas the address checks
            // below also report when the address block is absent.
            if (ee != null && !DataValida(ee.dt_nasc_ee))
                yield return Erro(a, TiposErro.NascimentoEE, ee.dt_nasc_ee, CamposCorrecao.Nascimento, AlvosCorrecao.EE);
            if (m == null || !RegrasDocumentos.MoradaValida(m.morada_ee))
                yield return Erro(a, TiposErro.MoradaEE, m != null ? m.morada_ee : "", CamposCorrecao.Morada, AlvosCorrecao.EE);
            if (m == null || !RegrasDocumentos.CodigoPostalValido(m.cp4_ee, m.cp3_ee))
                yield return Erro(a, TiposErro.CodigoPostalEE, m != null ? CodigoPostal(m.cp4_ee, m.cp3_ee) : "", CamposCorrecao.CodigoPostal, AlvosCorrecao.EE);
            if (m == null || string.IsNullOrWhiteSpace(m.local_mor_ee))
                yield return Erro(a, TiposErro.LocalidadeEE, m != null ? m.local_mor_ee : "", CamposCorrecao.CodigoPostal, AlvosCorrecao.EE);
            // Same pattern as the student's issuing country: the suggestion goes to the
            // correction, not to the description.
            if (ctx.PaisEmissorEEEmFalta)
                yield return Erro(a, TiposErro.PaisEmissorEENacionalidade, "", CamposCorrecao.PaisEmissor, AlvosCorrecao.EE,
                    ctx.IdPaisEmissorSugeridoEE > 0 ? ctx.IdPaisEmissorSugeridoEE.ToString() : "");
        }

        /// <summary>Os NIF/NISS/SNS que os geradores deixaram fora do envio (avisos).</summary>
        internal static IEnumerable<AlunoComErro> NaoEnviados(AlunoGerado a)
        {
            // A student with no context or no list of unsent fields yields nothing.
            if (a.Contexto == null || a.Contexto.CamposNaoEnviados == null) yield break;
            foreach (var c in a.Contexto.CamposNaoEnviados)
            {
                // Only NIF, NISS and SNS map to a type; any other field name is skipped.
                var tipo = TipoNaoEnviado(c.Alvo, c.Campo);
                if (tipo == null) continue;
                // Any target other than EE is treated as the student. The description appends the
                // reason; e.g. value "123" with reason "x" shows "123 (x)".
                var erro = Erro(a, tipo, c.Valor, c.Campo, c.Alvo == AlvosCorrecao.EE ? AlvosCorrecao.EE : AlvosCorrecao.Aluno);
                erro.Descricao = c.Valor + " (" + c.Motivo + ")";
                yield return erro;
            }
        }

        /// <summary>
        /// Maps field name and target to the matching not-sent warning type, or null for fields
        /// that have none.
        /// </summary>
        private static string TipoNaoEnviado(string alvo, string campo)
        {
            var ee = alvo == AlvosCorrecao.EE;
            switch (campo)
            {
                case "NIF": return ee ? TiposErro.NifEENaoEnviado : TiposErro.NifAlunoNaoEnviado;
                case "NISS": return ee ? TiposErro.NissEENaoEnviado : TiposErro.NissAlunoNaoEnviado;
                case "SNS": return ee ? TiposErro.SnsEENaoEnviado : TiposErro.SnsAlunoNaoEnviado;
            }
            return null;
        }

        // ------------------------------------------------------------------ entre alunos

        /// <summary>NIF e n.º de identificação repetidos entre alunos; NIF do EE repetido em EE diferentes.</summary>
        internal static IEnumerable<AlunoComErro> Duplicados(List<AlunoGerado> alunos)
        {
            // Groups students by NIF and reports every member of a group spanning more than one
            // person. Rows of the same person (same IdPessoa) don't count; e.g. two rows of
            // student 7 sharing a NIF give nothing, while students 7 and 8 give one entry each.
            foreach (var g in alunos.Where(a => a.Documento != null && !string.IsNullOrEmpty(a.Documento.nif))
                         .GroupBy(a => a.Documento.nif).Where(g => g.Select(IdPessoa).Distinct().Count() > 1))
                foreach (var a in g)
                    yield return Erro(a, TiposErro.NifAlunoDuplicado, g.Key, CamposCorrecao.NIF, AlvosCorrecao.Aluno);

            // The key includes the document type, so the same number under different types is not
            // grouped. The description shows the number without the type.
            foreach (var g in alunos.Where(a => a.Documento != null && !string.IsNullOrEmpty(a.Documento.n_di))
                         .GroupBy(a => a.Documento.tp_di + "|" + a.Documento.n_di + (a.Documento.n_di_cd ?? ""))
                         .Where(g => g.Select(IdPessoa).Distinct().Count() > 1))
                foreach (var a in g)
                    yield return Erro(a, TiposErro.NidAlunoDuplicado, a.Documento.n_di + (a.Documento.n_di_cd ?? ""), CamposCorrecao.NID, AlvosCorrecao.Aluno);

            // Guardians are counted by app and guardian id, so one guardian shared by siblings is
            // not reported.
            foreach (var g in alunos.Where(a => a.TemEE && a.DocumentoEE != null && !string.IsNullOrEmpty(a.DocumentoEE.nif_ee))
                         .GroupBy(a => a.DocumentoEE.nif_ee).Where(g => g.Select(IdEE).Distinct().Count() > 1))
                foreach (var a in g)
                    yield return Erro(a, TiposErro.NifEERepetido, g.Key, CamposCorrecao.NIF, AlvosCorrecao.EE);
        }

        /// <summary>
        /// O mesmo EE (mesmo NIF ou, sem ele, mesmo nome) com documentos de tipos diferentes nos vários
        /// alunos: escolhe-se um dos documentos, que passa a valer para todos.
        /// </summary>
        internal static IEnumerable<AlunoComErro> EETiposDiferentes(List<AlunoGerado> alunos)
        {
            // Own-guardian entries are left out. Guardians are matched by ChaveEE, and entries
            // with neither NIF nor name (empty key) are skipped.
            var comEE = alunos.Where(a => a.TemEE && a.EE != null && a.Contexto.TipoEE != TipoProprio).ToList();
            foreach (var g in comEE.GroupBy(ChaveEE).Where(g => g.Key != ""))
            {
                // Only a guardian who appears with at least two document types is reported.
                if (g.Select(a => a.Contexto.IdTipoDocEE).Distinct().Count() < 2) continue;
                // There is one option per distinct (type, number) pair, listing the students who
                // hold it. An option can be chosen only if its type is accepted for guardians and
                // its number passes NidValido for that type.
                var opcoes = g.GroupBy(a => Tuple.Create(a.Contexto.IdTipoDocEE, NumeroEE(a)))
                    .Select(o => new OpcaoDocumento
                    {
                        IdTipoDoc = o.Key.Item1,
                        Tipo = o.First().DocumentoEE != null ? o.First().DocumentoEE.tp_di_ee : "",
                        Numero = o.Key.Item2,
                        Nome = o.First().EE.nome_ee,
                        Alunos = o.Select(AlunoDoEE).ToList(),
                        PodeEscolher = RegrasDocumentos.TiposAceitesEE.Contains(o.Key.Item1)
                            && RegrasDocumentos.NidValido(o.Key.Item1, o.Key.Item2)
                    }).ToList();
                // Every student of the group gets an entry sharing the same options list. Its
                // correction switches from editing the field to choosing a document.
                foreach (var a in g)
                {
                    var erro = Erro(a, TiposErro.EETipoDiferente, NumeroEE(a), CamposCorrecao.NID, AlvosCorrecao.EE);
                    erro.Correcao.Acao = AcoesCorrecao.EscolherDocumento;
                    erro.Correcao.Opcoes = opcoes;
                    yield return erro;
                }
            }
        }

        /// <summary>
        /// NIF ou NISS repetido em pessoas diferentes (aluno e EE que não é o próprio aluno; NISS também
        /// entre alunos ou entre EE); SNS repetido em pessoas diferentes (aviso). Escolhe-se de quem é.
        /// </summary>
        internal static IEnumerable<AlunoComErro> DocumentosRepetidos(List<AlunoGerado> alunos)
        {
            // Collects one use per student or guardian for each of NIF, NISS and SNS, tagged with
            // whose it is. Own-guardian documents are not added, so a student who is their own
            // guardian is never compared with themselves.
            var usos = new List<Uso>();
            foreach (var a in alunos)
            {
                var d = a.Documento;
                if (d != null)
                {
                    usos.Add(new Uso(a, false, CamposCorrecao.NIF, d.nif));
                    usos.Add(new Uso(a, false, CamposCorrecao.NISS, d.niss));
                    usos.Add(new Uso(a, false, CamposCorrecao.SNS, d.sns));
                }
                var de = a.TemEE ? a.DocumentoEE : null;
                if (de != null && a.Contexto.TipoEE != TipoProprio)
                {
                    usos.Add(new Uso(a, true, CamposCorrecao.NIF, de.nif_ee));
                    usos.Add(new Uso(a, true, CamposCorrecao.NISS, de.niss_ee));
                    usos.Add(new Uso(a, true, CamposCorrecao.SNS, de.sns_ee));
                }
            }

            // Groups uses by field and value, ignoring empty values. E.g. the same NISS held by
            // one student and by another student's guardian forms a single group.
            foreach (var g in usos.Where(u => !string.IsNullOrEmpty(u.Valor)).GroupBy(u => u.Campo + "|" + u.Valor))
            {
                var pessoas = g.GroupBy(u => u.Pessoa).ToList();
                // A value held by only one person, even across several rows, is not reported.
                if (pessoas.Count < 2) continue;
                var campo = g.First().Campo;
                // NIF entre alunos ou entre EE já tem o seu próprio erro
                if (campo == CamposCorrecao.NIF && (g.All(u => !u.DoEE) || g.All(u => u.DoEE))) continue;

                // SNS repeats get their own type; NIF and NISS share DocumentoRepetido. Given the
                // skip above, a NIF arrives here only when it is held by both a student and a
                // guardian, while a NISS is reported between any two people.
                var tipo = campo == CamposCorrecao.SNS ? TiposErro.SnsRepetido : TiposErro.DocumentoRepetido;
                // One option per person, named after the guardian or the student, with the
                // students behind that person.
                var opcoes = pessoas.Select(p => new OpcaoDocumento
                {
                    Tipo = campo,
                    Numero = p.First().Valor,
                    Nome = p.First().DoEE ? p.First().Aluno.EE.nome_ee : p.First().Aluno.Aluno.nome,
                    Alunos = p.Select(u => AlunoDoEE(u.Aluno)).ToList()
                }).ToList();
                // Each use in the group gets its own entry, and guardian uses add the guardian's
                // name to the description. Without context Erro attaches no correction, so such an
                // entry carries no options.
                foreach (var u in g)
                {
                    var erro = Erro(u.Aluno, tipo, u.Valor, campo, u.DoEE ? AlvosCorrecao.EE : AlvosCorrecao.Aluno);
                    erro.Descricao = campo + " " + u.Valor + (u.DoEE ? " (EE " + u.Aluno.EE.nome_ee + ")" : "");
                    if (erro.Correcao != null)
                    {
                        erro.Correcao.Acao = AcoesCorrecao.EscolherNome;
                        erro.Correcao.Opcoes = opcoes;
                    }
                    yield return erro;
                }
            }
        }

        /// <summary>
        /// The Pessoa key separates students ("A:" + id) from guardians ("EE:" + app:id). A student
        /// and a guardian are therefore never the same person, even with equal ids.
        /// </summary>
        private class Uso
        {
            public Uso(AlunoGerado a, bool doEE, string campo, string valor)
            {
                Aluno = a;
                DoEE = doEE;
                Campo = campo;
                Valor = valor;
                Pessoa = doEE ? "EE:" + IdEE(a) : "A:" + IdPessoa(a);
            }
            public AlunoGerado Aluno;
            public bool DoEE;
            public string Campo;
            public string Valor;
            public string Pessoa;
        }

        // ------------------------------------------------------------------ agrupamento

        internal static List<ErroAlunoAgrupado> Agrupar(List<AlunoComErro> erros)
        {
            // Walks the types in the order of TiposErro.OrdemAlunos, so entries of any type not
            // listed there are dropped. Within a type, entries with the same app, student id,
            // process number and guardian id collapse to the first, then sort by class order, name
            // and process number. The title prefixes the count; e.g. three entries give "3 " plus
            // the type's title.
            return TiposErro.OrdemAlunos
                .Select(tipo => new
                {
                    Tipo = tipo,
                    Alunos = erros.Where(e => e.Tipo == tipo)
                        .GroupBy(e => e.App + ":" + e.IdAluno + ":" + e.NumProcesso + ":" + (e.Correcao != null ? e.Correcao.IdEE : 0))
                        .Select(x => x.First())
                        .OrderBy(e => NomesTurmas.Ordem(e.Turma)).ThenBy(e => e.Nome).ThenBy(e => e.NumProcesso)
                        .ToList()
                })
                .Where(g => g.Alunos.Any())
                .Select(g => new ErroAlunoAgrupado
                {
                    Tipo = g.Tipo,
                    Titulo = g.Alunos.Count + " " + TiposErro.Titulo(g.Tipo),
                    Aviso = TiposErro.Avisos.Contains(g.Tipo),
                    Alunos = g.Alunos
                })
                .ToList();
        }

        // ------------------------------------------------------------------ auxiliares

        private static AlunoComErro Erro(AlunoGerado a, string tipo, string valor, string campo, string alvo, string valorCorrecao = null)
        {
            // Builds the common entry, with ids and app at 0 when there is no context. A
            // correction is attached only with both context and a field. Its ValorAtual prefers
            // valorCorrecao over the shown value, and its document type follows the target,
            // guardian or student.
            var ctx = a.Contexto;
            var erro = new AlunoComErro
            {
                Tipo = tipo,
                IdAluno = ctx != null ? ctx.IdIdentAluno : 0,
                NumProcesso = a.Aluno.num_al_ext,
                Nome = a.Aluno.nome,
                Turma = a.Turma,
                App = ctx != null ? ctx.App : 0,
                Descricao = valor ?? ""
            };
            if (ctx != null && campo != null)
                erro.Correcao = new Correcao
                {
                    Acao = AcoesCorrecao.EditarCampo,
                    Campo = campo,
                    Alvo = alvo,
                    ValorAtual = valorCorrecao ?? valor ?? "",
                    TipoDocAtual = alvo == AlvosCorrecao.EE ? ctx.IdTipoDocEE : ctx.IdTipoDocAluno,
                    IdAluno = ctx.IdIdentAluno,
                    NumProcesso = a.Aluno.num_al_ext,
                    App = ctx.App,
                    IdEE = ctx.IdEE,
                    Nome = a.Aluno.nome,
                    NomeEE = a.EE != null ? a.EE.nome_ee : null
                };
            return erro;
        }

        /// <summary>
        /// The student summary listed inside choice options; Proprio marks a student who is their
        /// own guardian.
        /// </summary>
        private static AlunoDoEE AlunoDoEE(AlunoGerado a)
        {
            return new AlunoDoEE
            {
                IdAluno = a.Contexto != null ? a.Contexto.IdIdentAluno : 0,
                NumProcesso = a.Aluno.num_al_ext,
                Nome = a.Aluno.nome,
                Turma = a.Turma,
                IdEE = a.Contexto != null ? a.Contexto.IdEE : 0,
                App = a.Contexto != null ? a.Contexto.App : 0,
                Proprio = a.Contexto != null && a.Contexto.TipoEE == TipoProprio
            };
        }

        /// <summary>
        /// The person key: the ident id, or the process number when there is no context.
        /// </summary>
        private static string IdPessoa(AlunoGerado a)
        {
            return a.Contexto != null ? a.Contexto.IdIdentAluno.ToString() : a.Aluno.num_al_ext;
        }

        /// <summary>
        /// The guardian key joins app and guardian id, so equal ids in different apps stay
        /// distinct.
        /// </summary>
        private static string IdEE(AlunoGerado a)
        {
            return a.Contexto.App + ":" + a.Contexto.IdEE;
        }

        private static string NumeroEE(AlunoGerado a)
        {
            var d = a.DocumentoEE;
            return d != null ? (d.n_di_ee ?? "") + (d.n_di_ee_cd ?? "") : "";
        }

        /// <summary>
        /// Prefers the NIF. Otherwise it uses the name, trimmed and upper-cased, so names differing
        /// only in case or outer spaces match. It is empty when there is neither.
        /// </summary>
        private static string ChaveEE(AlunoGerado a)
        {
            var nif = a.DocumentoEE != null ? a.DocumentoEE.nif_ee : null;
            if (!string.IsNullOrEmpty(nif)) return "NIF:" + nif;
            var nome = (a.EE.nome_ee ?? "").Trim().ToUpperInvariant();
            return nome == "" ? "" : "NOME:" + nome;
        }

        /// <summary>
        /// E.g. "4000" and "123" give "4000-123"; with cp3 empty the result is just "4000".
        /// </summary>
        private static string CodigoPostal(string cp4, string cp3)
        {
            return (cp4 ?? "") + (string.IsNullOrEmpty(cp3) ? "" : "-" + cp3);
        }

        /// <summary>
        /// Accepts only dd-MM-yyyy in the invariant culture, with a year above 1900 and no date
        /// after today. E.g. "31-02-2010" fails parsing, and "01-01-1900" fails the year test.
        /// </summary>
        private static bool DataValida(string ddMMyyyy)
        {
            DateTime data;
            return DateTime.TryParseExact(ddMMyyyy ?? "", "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out data)
                && data.Year > 1900 && data.Date <= DateTime.Today;
        }
    }
}
