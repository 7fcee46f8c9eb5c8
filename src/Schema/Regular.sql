-- Regular school database (BdItem Aluno / Regular / I9 / Recorrente): the tables the KSTK export reads.
CREATE TABLE M_Turma (
    PK_Turma int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLectivo int NOT NULL,
    Designacao varchar(50) NULL,
    FK_Escola int NULL,
    DadosExtra nvarchar(max) NULL,
    FK_Ano int NULL
);
GO
CREATE TABLE M_Matricula (
    PK_Matricula int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Aluno int NOT NULL,
    FK_Turma int NULL,
    FK_EncarregadoEducacao int NULL,
    FK_SituacaoDaMatricula int NULL,
    FK_AnoNaTurma int NULL,
    FK_Nivel int NULL,
    DataMatricula datetime NULL,
    DataSituacaoDaMatricula datetime NULL,
    EscalaoAse varchar(10) NULL,
    AlunoComEnsinoArticulado bit NULL,
    TemComputador bit NULL,
    TemInternet bit NULL,
    UsaTransporte bit NULL,
    AutorizaSairLivre bit NULL,
    AutorizaSairAlmoco bit NULL,
    AutorizaSairTempo bit NULL,
    AlunoComNEE bit NULL,
    CEI bit NULL,
    NumeroOrdemTurma int NULL,
    ReduzTurma int NULL,
    TransitaExtenso varchar(50) NULL
);
GO
CREATE TABLE M_LinhaMatricula (
    PK_LinhaMatricula int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Matricula int NOT NULL,
    FK_OfertaTurno int NOT NULL,
    TransitaAno bit NULL
);
GO
CREATE TABLE M_LinhaMatriculaNotas (
    PK_LinhaMatriculaNota int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatricula int NOT NULL,
    Nota1P varchar(20) NULL,
    Nota2P varchar(20) NULL,
    Nota3P varchar(20) NULL,
    Nota1PPositiva bit NULL,
    Nota2PPositiva bit NULL,
    Nota3PPositiva bit NULL
);
GO
CREATE TABLE M_LinhaMatriculaNotasIntercalares (
    PK_LinhaMatriculaNotasIntercalares int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatricula int NOT NULL,
    Nota1P varchar(20) NULL,
    Nota2P varchar(20) NULL,
    Nota3P varchar(20) NULL,
    Nota1PPositiva bit NULL,
    Nota2PPositiva bit NULL,
    Nota3PPositiva bit NULL
);
GO
CREATE TABLE M_LinhaMatriculaNotasSecundario (
    PK_LinhaMatriculaNotasSecundario int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatriculaNotas int NOT NULL,
    Nota_CIF varchar(10) NULL,
    Nota_CFD varchar(10) NULL,
    Nota_CE_1_1 int NULL,
    Nota_CE_2 int NULL
);
GO
CREATE TABLE M_OfertaTurno (
    PK_OfertaTurno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaCurricular int NOT NULL,
    Numero int NULL
);
GO
CREATE TABLE M_OfertaCurricular (
    PK_OfertaCurricular int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_MatrizCurricular int NOT NULL,
    FK_Turma int NOT NULL
);
GO
CREATE TABLE M_OfertaProfessor (
    PK_OfertaProfessor int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaTurno int NOT NULL,
    FK_Professor int NOT NULL,
    Inicio datetime NULL,
    Fim datetime NULL,
    Fk_MotivoSubstituicao int NULL,
    DataAtribuicao datetime NULL,
    Activo bit NULL,
    FK_OfertaProfessorSubstituido int NULL
);
GO
CREATE TABLE C_MatrizCurricular (
    PK_MatrizCurricular int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Disciplina int NOT NULL,
    FK_Curso int NOT NULL,
    FK_GrupoOpcaoDisciplinar int NULL,
    CargaHorariaSemanal int NULL
);
GO
CREATE TABLE C_Disciplina (
    PK_Disciplina int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NomeExtenso nvarchar(200) NULL
);
GO
CREATE TABLE C_CorrespondenciaTipoDisciplinasSecundario (
    PK_CorrespondenciaTipoDisciplinasSecundario int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_MatrizCurricular int NOT NULL,
    FK_TipoDisciplina int NULL
);
GO
CREATE TABLE C_Curso (
    PK_Curso int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    DecretoLei varchar(100) NULL,
    FK_NivelEnsino int NULL
);
GO
CREATE TABLE D_RegistoExames (
    PK_RegistoExames2_3Ciclo int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Aluno int NOT NULL,
    AnoLectivo int NOT NULL,
    FK_Disciplina int NOT NULL,
    DataExame datetime NULL,
    NotaExame1Fase int NULL,
    NotaExame2Fase int NULL,
    CreatedOn datetime NULL
);
GO
CREATE TABLE M_MatriculaFalta (
    PK_MatriculaFalta int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatricula int NOT NULL,
    DataFalta datetime NULL,
    HoraInicio varchar(5) NULL,
    FK_TipoFalta int NULL,
    HoraTermo varchar(5) NULL
);
GO
CREATE TABLE P_ProfessorSumario (
    PK_ProfessorSumario int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaTurno int NOT NULL,
    FK_Turma int NOT NULL,
    FK_Disciplina int NOT NULL,
    DataSumario datetime NULL,
    FK_Professor int NULL,
    HoraInicio varchar(5) NULL,
    HoraTermo varchar(5) NULL,
    Descricao nvarchar(4000) NULL,
    SemNumeracao bit NULL,
    NumeracaoCanceladaPelaGestao bit NULL,
    FK_MotivoSumarioNaoNumerado int NULL,
    FK_ProfessorQueFoiSubstituido int NULL,
    DataEscrita datetime NULL
);
GO
CREATE TABLE D_EncarregadoEducacao (
    PK_EncarregadoEducacao int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    NIF varchar(20) NULL,
    Tipo int NULL,
    FK_Naturalidade int NULL,
    FK_Nacionalidade int NULL,
    Residencia nvarchar(400) NULL,
    FK_CodigoPostal int NULL,
    EMAIL varchar(200) NULL,
    Telefone varchar(50) NULL,
    FK_FormacaoProfissional int NULL,
    FK_Profissao int NULL,
    FK_SituacaoEmprego int NULL,
    Telemovel varchar(50) NULL,
    DocIdent varchar(50) NULL,
    IdTipoDoc int NULL,
    FK_Distrito int NULL,
    FK_Concelho int NULL,
    FK_Freguesia int NULL
);
GO
CREATE TABLE M_AvaliacaoMatriculaTurma (
    PK_AvaliacaoMatriculaTurma int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Matricula int NOT NULL,
    FK_Turma int NOT NULL,
    FK_AvaliacaoMatricula int NOT NULL
);
GO
CREATE TABLE D_AvaliacaoMatricula (
    PK_AvaliacaoMatricula int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Avaliacao varchar(50) NULL
);
GO
CREATE TABLE SituacaoMatricula (
    PK_SituacaoMatricula int NOT NULL PRIMARY KEY,
    Abreviatura varchar(10) NULL,
    Descricao varchar(100) NULL
);
GO
CREATE TABLE Escolas_MISI (
    Cod_Escola int NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    Agrup_ID int NULL
);
GO
CREATE TABLE Agrupamentos_MISI (
    Cod_Agrupamento int NOT NULL PRIMARY KEY,
    Nome_Agrupamento nvarchar(200) NULL
);
GO
CREATE TABLE Logs (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    Utilizador varchar(100) NULL,
    IP varchar(50) NULL,
    Accao varchar(200) NULL,
    Descricao nvarchar(max) NULL
);
GO
CREATE TABLE D_DisciplinaTurmaMISI (
    PK_DisciplinaTurmaMISI int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_MatrizCurricular int NOT NULL,
    FK_Turma int NOT NULL,
    AppItem int NOT NULL,
    FK_Nivel int NULL,
    Igefe nvarchar(max) NULL,
    CodigoMISI varchar(20) NULL,
    ParametroDisciplinaMISI varchar(20) NULL,
    ExportarParaMISI bit NULL
);
GO
CREATE TABLE M_TurmaAgrupadaParaMISI (
    PK_TurmaAgrupadaParaMISI int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_TurmaPrincipal int NULL,
    FK_TurmaAgrupada int NOT NULL,
    Regular bit NULL,
    Profissional bit NULL
);
GO
CREATE TABLE D_TurmaMISI (
    FK_Turma int NOT NULL,
    AppItem int NOT NULL,
    CodigoDGEstE varchar(20) NULL
);
GO
CREATE TABLE D_ActividadeNaoLectiva (
    PK_ActividadeNaoLectiva int NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL
);
GO
CREATE TABLE P_ProfessorActividadesNaoLectivas (
    PK_ProfessorActividadeNaoLectiva int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Professor int NOT NULL,
    FK_ActividadeNaoLectiva int NOT NULL,
    FK_Turma int NULL,
    AnoLectivo int NOT NULL,
    Inicio datetime NOT NULL,
    Termo datetime NOT NULL
);
GO
CREATE TABLE P_HoraExtraSemanal (
    PK_HoraExtraSemanal int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Professor int NOT NULL,
    AppItem int NOT NULL,
    FK_Turma int NOT NULL,
    FK_Disciplina int NOT NULL,
    NumeroTurno int NOT NULL,
    IdDia varchar(2) NOT NULL,
    HoraInicio varchar(10) NOT NULL,
    DataAprovacao datetime NULL,
    FK_ProfessorAprovador int NULL,
    PrimeiraHora bit NULL
);
GO
-- AGSE year generation: the weekly timetable slots of a class's offer (lesson) or of a teacher's non-teaching activity (cargo).
CREATE TABLE H_Horario (
    PK_Horario int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLectivo int NOT NULL,
    FK_OfertaTurno int NULL,
    FK_ProfessorActividadeNaoLectiva int NULL,
    DiaSemana int NOT NULL,
    HoraInicio varchar(5) NOT NULL,
    HoraTermo varchar(5) NOT NULL,
    Sala nvarchar(50) NULL,
    Inicio datetime NULL,
    Fim datetime NULL
);
GO
-- IGEFE RCA export
ALTER TABLE M_Matricula ADD IDMatriculaMISI varchar(50) NULL;
GO
ALTER TABLE M_Matricula ADD ExportaAlunoMISI bit NULL;
GO
ALTER TABLE M_Matricula ADD NivelPIEF int NULL;
GO
ALTER TABLE M_Matricula ADD AlunoPIEF bit NULL;
GO
ALTER TABLE M_LinhaMatricula ADD FK_SituacaoMatricula int NULL;
GO
ALTER TABLE M_LinhaMatricula ADD DataSituacao datetime NULL;
GO
ALTER TABLE M_LinhaMatriculaNotas ADD NotaCF varchar(20) NULL;
GO
ALTER TABLE M_LinhaMatriculaNotasSecundario ADD FK_Avaliacao int NULL;
GO
ALTER TABLE C_Curso ADD Codigo_Interno int NULL;
GO
ALTER TABLE Escolas_MISI ADD PK_EscolaMISI int NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD Sns varchar(20) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD Niss varchar(20) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD CodigoEnquadramento varchar(20) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD PlataformaConsentimento varchar(50) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD DataNascimento datetime NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD Sexo char(1) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD FK_PaisEmissorDoc int NULL;
GO
CREATE TABLE D_DisciplinaTurmaMISIAluno (
    FK_Turma int NOT NULL,
    FK_Matricula int NOT NULL,
    FK_MatrizCurricular int NOT NULL,
    AppItem int NOT NULL,
    NomeParametro varchar(100) NULL,
    Igefe nvarchar(max) NULL
);
GO
CREATE TABLE C_TipoDisciplinaSecundario (
    Pk_TipoDisciplina int NOT NULL PRIMARY KEY,
    Designacao varchar(100) NULL
);
GO
CREATE TABLE Avaliacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Actividade varchar(20) NULL,
    AnoLectivo int NULL,
    AplicacaoOrigem int NULL,
    Disciplina nvarchar(400) NULL,
    Modulo varchar(20) NULL,
    Aluno varchar(20) NULL,
    Turma varchar(20) NULL,
    Momento int NULL,
    Data datetime NULL,
    NotaId int NULL
);
GO
CREATE TABLE AvaliacaoNotas (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Valor varchar(20) NULL
);
GO
CREATE TABLE V_LinhaMatriculaModuloVocacional (
    FK_LinhaMatricula int NOT NULL,
    FK_MatrizModuloVocacional int NOT NULL
);
GO
CREATE TABLE C_MatrizModuloVocacional (
    PK_MatrizModuloVocacional int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_MatrizCurricular int NOT NULL,
    Cod varchar(20) NULL,
    DoTipoUC bit NULL
);
GO
CREATE TABLE D_ExportacaoIGEFE (
    PK_ExportacaoIGEFE int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Escola int NOT NULL,
    Ano int NOT NULL,
    CodigoEscolaAgrupamento varchar(20) NULL,
    CreatedOn datetime NULL,
    CreatedBy varchar(200) NULL,
    ModifiedOn datetime NULL,
    ModifiedBy varchar(200) NULL
);
GO
CREATE TABLE D_ExportacaoIGEFELog (
    PK_ExportacaoIGEFELog int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_ExportacaoIGEFE int NOT NULL,
    VersaoSoftware varchar(200) NULL,
    EnviouFicheiro bit NULL,
    EnvioComSucesso bit NULL,
    RelatorioEnvioFicheiro nvarchar(max) NULL,
    NomeFicheiro varchar(200) NULL,
    EnderecoIP varchar(50) NULL,
    Utilizador varchar(200) NULL,
    RelatorioErros varbinary(max) NULL,
    Ficheiro varbinary(max) NULL,
    CreatedOn datetime NULL,
    CreatedBy varchar(200) NULL,
    ModifiedOn datetime NULL,
    ModifiedBy varchar(200) NULL
);
GO
CREATE TABLE D_Configuracao (
    PK_Configuracao int NOT NULL PRIMARY KEY,
    Smtp varchar(200) NULL,
    LoginSMTP varchar(200) NULL,
    PasswSMTP varchar(200) NULL,
    SMTPEnableSSL bit NULL,
    PortaSMTP int NULL,
    NomeAmigavelEmail nvarchar(200) NULL,
    EmailRespondPara varchar(200) NULL
);
GO
CREATE TABLE p_professorteste (
    PK_ProfessorTeste int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Turma int NOT NULL,
    FK_Disciplina int NOT NULL,
    FK_GrupoOpcaoDisciplinar int NULL,
    FK_TipoDisciplina int NULL,
    FK_Professor int NOT NULL,
    Data datetime NULL,
    DescricaoInstrumento nvarchar(200) NULL,
    AplicacaoOrigem int NOT NULL
);
GO
CREATE TABLE D_CriteriosAvalV2Avaliacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdTurma int NOT NULL,
    IdDisciplina int NOT NULL,
    IdGrupo int NULL,
    IdTipo int NULL,
    IdProfessor int NOT NULL,
    Data datetime NULL,
    IdInstrumento int NULL
);
GO
CREATE TABLE D_CriteriosAvalV2Instrumento (
    Id int NOT NULL PRIMARY KEY,
    Instrumento nvarchar(200) NULL
);
GO
CREATE TABLE AnonimizacaoBD (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL
);
GO
ALTER TABLE D_ExportacaoIGEFELog ADD DeletedOn datetime NULL;
GO
-- IGEFE menu: the school's row and the NIF of who approves substitutions; the guardian's opt-out of the name sync
ALTER TABLE D_Configuracao ADD FK_Escola int NULL;
GO
ALTER TABLE D_Configuracao ADD SubstituicoesAprovadorNIF varchar(20) NULL;
GO
ALTER TABLE D_EncarregadoEducacao ADD IgnoraSincronizacao bit NULL;
GO
ALTER TABLE D_DisciplinaTurmaMISI ADD ModifiedBy varchar(50) NULL;
GO
