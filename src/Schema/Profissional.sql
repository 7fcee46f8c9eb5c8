-- Professional school database (BdItem Profissional / Professional / InovarPlus): the tables the KSTK export reads.
CREATE TABLE M_Turma (
    PK_Turma int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLectivo int NOT NULL,
    FK_Ano int NULL,
    Designacao varchar(50) NULL,
    FK_EscolaAgrupamento int NULL
);
GO
CREATE TABLE M_Matricula (
    PK_Matricula int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Aluno int NOT NULL,
    DataMatricula datetime NULL,
    FK_Averbamento int NULL,
    EscalaoAse varchar(10) NULL,
    TemComputador bit NULL,
    TemInternet bit NULL,
    UsaTransporte bit NULL,
    AutorizaSairLivre bit NULL,
    AutorizaSairAlmoco bit NULL,
    AutorizaSairTempo bit NULL,
    EncarregadoEducacao int NULL,
    AlunoComNEE bit NULL,
    AlunoCEI bit NULL,
    NumeroOrdemTurma int NULL,
    CodigoMISI_Nee int NULL
);
GO
CREATE TABLE M_LinhaMatricula (
    PK_LinhaMatricula int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Matricula int NOT NULL,
    FK_OfertaTurno int NOT NULL,
    FK_SituacaoMatricula int NULL,
    ClassificacaoFinal int NULL
);
GO
CREATE TABLE M_LinhaMatriculaModulo (
    PK_LinhaMatriculaModulo int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatricula int NOT NULL,
    FK_DistribuicaoModulo int NOT NULL,
    Nota int NULL,
    DataNota datetime NULL,
    NotaPorEquivalencia bit NULL
);
GO
CREATE TABLE M_LinhaMatriculaFalta (
    PK_LinhaMatriculaFalta int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatricula int NOT NULL,
    DataFalta datetime NULL,
    HoraInicio varchar(5) NULL,
    HoraTermo varchar(5) NULL
);
GO
CREATE TABLE M_TempoTipoFalta (
    PK_TempoTipoFalta int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_LinhaMatriculaFalta int NOT NULL,
    Tempo int NULL,
    FK_TipoFalta int NULL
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
    FK_Turma int NOT NULL,
    FK_DistribuicaoCurricular int NOT NULL
);
GO
CREATE TABLE M_ProfessorTurno (
    PK_ProfessorTurno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaTurno int NOT NULL,
    FK_Professor int NOT NULL,
    Inicio datetime NULL,
    Fim datetime NULL
);
GO
CREATE TABLE M_DistribuicaoModulo (
    PK_DistribuicaoModulo int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaCurricular int NOT NULL,
    FK_ModuloCurricular int NOT NULL,
    Ordem int NULL,
    CargaHoraria int NULL
);
GO
CREATE TABLE M_Habilitacao (
    PK_Habilitacao int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Matricula int NOT NULL,
    PAP int NULL,
    FCT int NULL,
    MediaCurso int NULL,
    DataCartaCurso datetime NULL,
    AnoLectivoConclusao int NULL
);
GO
CREATE TABLE C_DistribuicaoCurricular (
    PK_DistribuicaoCurricular int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_MatrizCurricular int NOT NULL
);
GO
CREATE TABLE C_MatrizCurricular (
    PK_MatrizCurricular int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Disciplina int NOT NULL,
    FK_Curso int NOT NULL,
    CargaHorariaTotal int NULL
);
GO
CREATE TABLE C_Disciplina (
    PK_Disciplina int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NomeExtenso nvarchar(200) NULL
);
GO
CREATE TABLE C_ModuloCurricular (
    PK_ModuloCurricular int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo varchar(20) NULL,
    Designacao nvarchar(200) NULL
);
GO
CREATE TABLE C_Curso (
    PK_Curso int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    Cod_ME varchar(20) NULL,
    FK_NivelEnsino int NULL
);
GO
CREATE TABLE D_Averbamento (
    PK_Averbamento int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Averbamento varchar(100) NULL
);
GO
CREATE TABLE D_SituacaoMatricula (
    PK_SituacaoMatricula int NOT NULL PRIMARY KEY,
    Abreviatura varchar(10) NULL,
    Descricao varchar(100) NULL
);
GO
CREATE TABLE D_NomeAnoEscolar (
    PK_NomeAnoEscolar int NOT NULL PRIMARY KEY,
    Designacao varchar(50) NULL,
    FK_NivelEnsino int NULL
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
    TipoDocumentoIdentificacao int NULL,
    FK_Distrito int NULL,
    FK_Concelho int NULL,
    FK_Freguesia int NULL
);
GO
CREATE TABLE D_ParentescoMISI (
    ID int NOT NULL PRIMARY KEY,
    Parentesco varchar(50) NULL
);
GO
CREATE TABLE P_ProfessorSumario (
    PK_ProfessorSumario int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_OfertaTurno int NOT NULL,
    FK_Turma int NOT NULL,
    FK_Disciplina int NOT NULL,
    DataSumario datetime NULL
);
GO
CREATE TABLE D_AnoLectivo (
    Ano int NOT NULL PRIMARY KEY,
    P1DataInicio datetime NULL,
    P1DataFim datetime NULL,
    P2DataInicio datetime NULL,
    P2DataFim datetime NULL,
    P3DataInicio datetime NULL,
    P3DataFim datetime NULL
);
GO
CREATE TABLE Configuracao (
    PK_Configuracao int NOT NULL PRIMARY KEY,
    AnoCurricular123 bit NULL
);
GO
-- IGEFE RCA export
ALTER TABLE M_Turma ADD ExportarTurmaParaMISI bit NULL;
GO
ALTER TABLE M_Matricula ADD ExportarMISI bit NULL;
GO
ALTER TABLE M_LinhaMatricula ADD DataSituacao datetime NULL;
GO
ALTER TABLE M_LinhaMatriculaModulo ADD FK_SituacaoModulo int NULL;
GO
ALTER TABLE C_MatrizCurricular ADD FK_GrupoOpcaoDisciplinar int NULL;
GO
ALTER TABLE C_MatrizCurricular ADD Ordem int NULL;
GO
ALTER TABLE C_Disciplina ADD Cod_MISI varchar(20) NULL;
GO
ALTER TABLE C_Disciplina ADD ParametroDisciplinaMISI varchar(100) NULL;
GO
ALTER TABLE C_Disciplina ADD FK_ComponenteFormacao int NULL;
GO
ALTER TABLE C_ModuloCurricular ADD DoTipoUC bit NULL;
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
CREATE TABLE D_Escola (
    PK_Escola int NOT NULL PRIMARY KEY,
    FK_EscolaMISI int NULL
);
GO
-- IGEFE menu: the guardian's opt-out of the name sync
ALTER TABLE D_EncarregadoEducacao ADD IgnoraSincronizacao bit NULL;
GO
ALTER TABLE M_OfertaCurricular ADD CargaHoraria int NULL;
GO
-- AGSE: the professional school's timetable, its teachers' non-teaching activities and the sumários' columns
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
ALTER TABLE P_ProfessorSumario ADD FK_Professor int NULL;
GO
ALTER TABLE P_ProfessorSumario ADD HoraInicio varchar(5) NULL;
GO
ALTER TABLE P_ProfessorSumario ADD HoraTermo varchar(5) NULL;
GO
ALTER TABLE P_ProfessorSumario ADD Descricao nvarchar(4000) NULL;
GO
ALTER TABLE P_ProfessorSumario ADD SemNumeracao bit NULL;
GO
ALTER TABLE P_ProfessorSumario ADD NumeracaoCanceladaPelaGestao bit NULL;
GO
ALTER TABLE P_ProfessorSumario ADD FK_ProfessorQueFoiSubstituido int NULL;
GO
ALTER TABLE P_ProfessorSumario ADD DataEscrita datetime NULL;
GO
