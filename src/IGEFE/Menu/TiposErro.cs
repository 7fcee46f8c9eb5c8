/*
 * Defines the technical keys for IGEFE validation problems and maps each key to a Portuguese
 * display title. Avisos marks which student problems are only warnings, and OrdemAlunos fixes the
 * order in which student problems are listed. Each constant's value equals its own name, so Titulo
 * can fall back to returning the key. Seven keys describe class-, subject- or teacher-level
 * problems and appear in neither Avisos nor OrdemAlunos. Every one of the remaining 37 student
 * keys appears exactly once in OrdemAlunos, with the 12 warnings placed after all blocking
 * problems.
 */
using System.Collections.Generic;

namespace galnevex.Integrations.IGEFE.Menu
{
    /// <summary>
    /// Identificadores técnicos dos problemas de validação.
    /// </summary>
    public static class TiposErro
    {
        /// <summary>
        /// These seven keys are the general problems. None of them is listed in Avisos or
        /// OrdemAlunos.
        /// </summary>
        public const string DisciplinaSemCorrespondencia = "DisciplinaSemCorrespondencia";
        public const string TurmaSemCodigoME = "TurmaSemCodigoME";
        public const string NifAprovadorSubstituicoes = "NifAprovadorSubstituicoes";
        public const string SemManchasHorarias = "SemManchasHorarias";
        public const string GrupoRecrutamentoPorPreencher = "GrupoRecrutamentoPorPreencher";
        public const string HoraExtraSemAprovador = "HoraExtraSemAprovador";
        public const string DocenteNifInvalido = "DocenteNifInvalido";
        /// <summary>
        /// From here to the end of the constants, every key is a student-level problem included in
        /// OrdemAlunos.
        /// </summary>
        public const string NidAluno = "NidAluno";
        public const string NifAluno = "NifAluno";
        public const string NissAluno = "NissAluno";
        public const string NifAlunoDuplicado = "NifAlunoDuplicado";
        public const string NidAlunoDuplicado = "NidAlunoDuplicado";
        public const string TipoDocAluno = "TipoDocAluno";
        public const string NomeAluno = "NomeAluno";
        public const string NascimentoAluno = "NascimentoAluno";
        public const string SexoAluno = "SexoAluno";
        public const string NacionalidadeAluno = "NacionalidadeAluno";
        public const string PaisNascimentoAluno = "PaisNascimentoAluno";
        public const string MoradaAluno = "MoradaAluno";
        public const string CodigoPostalAluno = "CodigoPostalAluno";
        public const string LocalidadeAluno = "LocalidadeAluno";
        public const string EmailAluno = "EmailAluno";
        public const string AlunoSemEE = "AlunoSemEE";
        public const string TipoDocEE = "TipoDocEE";
        public const string NidEE = "NidEE";
        public const string NifEE = "NifEE";
        public const string NifEERepetido = "NifEERepetido";
        public const string MoradaEE = "MoradaEE";
        public const string CodigoPostalEE = "CodigoPostalEE";
        public const string LocalidadeEE = "LocalidadeEE";
        /// <summary>
        /// The title describes a guardian recorded with differing identification types across
        /// students. It is a blocking problem, since it is not in Avisos.
        /// </summary>
        public const string EETipoDiferente = "EETipoDiferente";
        /// <summary>
        /// The six NaoEnviado keys are in Avisos, and their titles say the invalid value is omitted
        /// rather than blocking the export.
        /// </summary>
        public const string NifAlunoNaoEnviado = "NifAlunoNaoEnviado";
        public const string NissAlunoNaoEnviado = "NissAlunoNaoEnviado";
        public const string SnsAlunoNaoEnviado = "SnsAlunoNaoEnviado";
        public const string NifEENaoEnviado = "NifEENaoEnviado";
        public const string NissEENaoEnviado = "NissEENaoEnviado";
        public const string SnsEENaoEnviado = "SnsEENaoEnviado";
        /// <summary>
        /// The two PaisEmissor keys are warnings, and their titles say the nationality is sent when
        /// the issuing country is missing.
        /// </summary>
        public const string PaisEmissorAlunoNacionalidade = "PaisEmissorAlunoNacionalidade";
        public const string PaisEmissorEENacionalidade = "PaisEmissorEENacionalidade";
        /// <summary>
        /// Both BI check-digit problems are warnings, not blocking errors.
        /// </summary>
        public const string BiEESemDigito = "BiEESemDigito";
        public const string BiEEDigitoErrado = "BiEEDigitoErrado";
        public const string NascimentoEE = "NascimentoEE";
        /// <summary>
        /// A repeated NIF or NISS is blocking, while a repeated SNS number on the next key is only
        /// a warning.
        /// </summary>
        public const string DocumentoRepetido = "DocumentoRepetido";
        public const string SnsRepetido = "SnsRepetido";

        /// <summary>
        /// Título do problema; quando o tipo não é conhecido devolve o próprio tipo.
        /// </summary>
        public static string Titulo(string tipo)
        {
            string titulo;
            // The lookup uses the default ordinal, case-sensitive string comparison. For example,
            // "nifaluno" finds no title and is returned unchanged. A null tipo makes TryGetValue
            // throw ArgumentNullException.
            if (!_titulos.TryGetValue(tipo, out titulo))
            {
                // An unknown key is shown as its own text, so a problem without a title still has
                // a readable label.
                return tipo;
            }

            return titulo;
        }

        /// <summary>
        /// Problemas que são apenas avisos.
        /// </summary>
        public static readonly HashSet<string> Avisos = new()
        {
            EmailAluno, NifAlunoNaoEnviado, NissAlunoNaoEnviado, SnsAlunoNaoEnviado, NifEENaoEnviado,
            NissEENaoEnviado, SnsEENaoEnviado, BiEESemDigito, BiEEDigitoErrado, SnsRepetido,
            PaisEmissorAlunoNacionalidade, PaisEmissorEENacionalidade
        };

        /// <summary>
        /// Ordem em que os problemas dos alunos aparecem.
        /// </summary>
        public static readonly string[] OrdemAlunos =
        [
            TipoDocAluno,
            NidAluno,
            NifAluno,
            NissAluno,
            NifAlunoDuplicado,
            NidAlunoDuplicado,
            NomeAluno,
            NascimentoAluno,
            SexoAluno,
            NacionalidadeAluno,
            PaisNascimentoAluno,
            MoradaAluno,
            CodigoPostalAluno,
            LocalidadeAluno,
            AlunoSemEE,
            TipoDocEE,
            NidEE,
            NifEE,
            NifEERepetido,
            NascimentoEE,
            MoradaEE,
            CodigoPostalEE,
            LocalidadeEE,
            EETipoDiferente,
            DocumentoRepetido,
            EmailAluno,
            NifAlunoNaoEnviado,
            NissAlunoNaoEnviado,
            SnsAlunoNaoEnviado,
            NifEENaoEnviado,
            NissEENaoEnviado,
            SnsEENaoEnviado,
            BiEESemDigito,
            BiEEDigitoErrado,
            SnsRepetido,
            PaisEmissorAlunoNacionalidade,
            PaisEmissorEENacionalidade
        ];

        /// <summary>
        /// This dictionary holds all 44 keys once each. Because the collection initializer adds
        /// entries one by one, adding a duplicate key would throw when the type is initialised.
        /// </summary>
        private static readonly Dictionary<string, string> _titulos = new()
        {
            { DisciplinaSemCorrespondencia, "turmas com disciplinas sem correspondência RCA" },
            { TurmaSemCodigoME, "turmas sem código RCA" },
            { NifAprovadorSubstituicoes, "NIF do aprovador de substituições por definir" },
            { SemManchasHorarias, "Não existem manchas horárias configuradas" },
            { GrupoRecrutamentoPorPreencher, "Disciplinas sem grupo de recrutamento" },
            { HoraExtraSemAprovador, "docentes com horas extra sem NIF e/ou nome do aprovador" },
            { DocenteNifInvalido, "docentes com horário e NIF inválido" },
            { NidAluno, "alunos com n.º de identificação inválido" },
            { NifAluno, "alunos com NIF inválido" },
            { NissAluno, "alunos com NISS inválido" },
            { NifAlunoDuplicado, "alunos com NIF repetido" },
            { NidAlunoDuplicado, "alunos com n.º de identificação repetido" },
            { TipoDocAluno, "alunos com tipo de documento de identificação não aceite ou por preencher (ficam fora da exportação)" },
            { NomeAluno, "alunos com nome por preencher" },
            { NascimentoAluno, "alunos com data de nascimento inválida ou por preencher" },
            { SexoAluno, "alunos com sexo inválido ou por preencher" },
            { NacionalidadeAluno, "alunos com nacionalidade inválida ou por preencher" },
            { PaisNascimentoAluno, "alunos com país de nascimento inválido ou por preencher" },
            { MoradaAluno, "alunos com morada inválida ou por preencher" },
            { CodigoPostalAluno, "alunos com código postal inválido ou por preencher" },
            { LocalidadeAluno, "alunos com localidade da morada inválida ou por preencher" },
            { EmailAluno, "alunos com email inválido (não é enviado)" },
            { AlunoSemEE, "alunos sem encarregado de educação" },
            { TipoDocEE, "alunos com tipo de documento de identificação do EE inválido ou por preencher" },
            { NidEE, "alunos com n.º de identificação do EE inválido" },
            { NifEE, "alunos com NIF do EE inválido" },
            { NifEERepetido, "alunos com NIF do EE repetido em EE diferentes" },
            { MoradaEE, "alunos com morada do EE inválida ou por preencher" },
            { CodigoPostalEE, "alunos com código postal do EE inválido ou por preencher" },
            { LocalidadeEE, "alunos com localidade da morada do EE inválida ou por preencher" },
            { EETipoDiferente, "EE com tipos de identificação diferentes" },
            { NifAlunoNaoEnviado, "alunos com NIF inválido (não é enviado)" },
            { NissAlunoNaoEnviado, "alunos com NISS inválido (não é enviado)" },
            { SnsAlunoNaoEnviado, "alunos com n.º de utente (SNS) inválido (não é enviado)" },
            { NifEENaoEnviado, "alunos com NIF do EE inválido (não é enviado)" },
            { NissEENaoEnviado, "alunos com NISS do EE inválido (não é enviado)" },
            { SnsEENaoEnviado, "alunos com n.º de utente (SNS) do EE inválido (não é enviado)" },
            { PaisEmissorAlunoNacionalidade, "alunos com passaporte ou cartão de cidadão europeu sem país emissor (é enviada a nacionalidade)" },
            { PaisEmissorEENacionalidade, "alunos com passaporte ou cartão de cidadão europeu do EE sem país emissor (é enviada a nacionalidade)" },
            { BiEESemDigito, "alunos com bilhete de identidade do EE sem dígito de controlo" },
            { BiEEDigitoErrado, "alunos com bilhete de identidade do EE com dígito de controlo diferente do calculado" },
            { NascimentoEE, "alunos com data de nascimento do EE inválida ou por preencher" },
            { DocumentoRepetido, "alunos com NIF ou NISS repetido em pessoas diferentes" },
            { SnsRepetido, "alunos com n.º de utente (SNS) repetido em pessoas diferentes" }
        };
    }
}
