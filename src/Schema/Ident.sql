-- Identity / global database (BdItem Identificacao / Ident / Identificadores / I9Global / DadosUnicos / ProfissionalGeral).
CREATE TABLE I_IdentAluno (
    PK_IdentAluno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NumeroProcesso int NULL,
    NOME nvarchar(200) NULL,
    NFiscal varchar(20) NULL,
    SEXO char(1) NULL,
    NASCIMENTO datetime NULL,
    ID_Nacionalidade int NULL,
    ID_NaturalidadePais int NULL,
    RESIDENCIA nvarchar(400) NULL,
    ID_Codigo_Postal int NULL,
    EMAIL varchar(200) NULL,
    TELEFONE1 varchar(50) NULL,
    SubsidioEntidade int NULL,
    SubsidioNumero varchar(50) NULL,
    Codigo_Nivel_Mae int NULL,
    Codigo_Socio_Mae int NULL,
    ID_SituacaoEmp_Mae int NULL,
    Codigo_Nivel_Pai int NULL,
    Codigo_Socio_Pai int NULL,
    ID_SituacaoEmp_Pai int NULL,
    NElementosAgregado int NULL,
    Id_TipoDocIdent int NULL,
    OutroDocIdent varchar(50) NULL,
    ValidadeDocIdent datetime NULL,
    Data_Bi datetime NULL,
    EmailInstitucional varchar(200) NULL,
    Telemovel varchar(50) NULL,
    Id_Freguesia_Residencia int NULL,
    MyBrivozaID varchar(50) NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL
);
GO
CREATE TABLE D_AnoLectivo (
    Ano int NOT NULL PRIMARY KEY,
    P1DataInicio datetime NULL,
    P1DataFim datetime NULL,
    P2DataInicio datetime NULL,
    P2DataFim datetime NULL,
    P3DataInicio datetime NULL,
    P3DataFim datetime NULL,
    Activo bit NULL
);
GO
CREATE TABLE D_Professor (
    PK_Professor int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    NumeroContribuinte varchar(20) NULL,
    EMAIL varchar(200) NULL,
    Telefone varchar(50) NULL
);
GO
CREATE TABLE D_ProfessorGrupo (
    PK_ProfessorGrupo int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Professor int NOT NULL,
    IdEnumGrupo int NULL
);
GO
CREATE TABLE D_EscolasAgrupamento (
    PK_EscolaAgrupamento int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CodigoEscolaMISI int NULL,
    CodigoEscola varchar(20) NULL,
    NomeEscola nvarchar(200) NULL,
    Sigla varchar(20) NULL,
    Activa bit NULL,
    Fk_EscolaSede int NULL
);
GO
CREATE TABLE D_ESCOLA (
    CodigoEscola varchar(20) NOT NULL PRIMARY KEY,
    NomeEscola nvarchar(200) NULL
);
GO
CREATE TABLE D_NomeAnoEscolar (
    PK_NomeAnoEscolar int NOT NULL PRIMARY KEY,
    NomeAbreviadoParaTurma varchar(20) NULL,
    Designacao varchar(50) NULL,
    FK_NivelEnsino int NULL,
    NomeExtensoParaTurma varchar(100) NULL
);
GO
CREATE TABLE Escola (
    PK_Escola int NOT NULL PRIMARY KEY,
    CodigoEscola varchar(20) NULL,
    Nif varchar(20) NULL,
    UsaSemestres bit NULL,
    AnoInicialSemestres int NULL,
    NomeImpressao nvarchar(200) NULL,
    Morada nvarchar(400) NULL,
    Fk_CodigoPostal int NULL,
    Fk_Concelho int NULL,
    Fk_Freguesia int NULL,
    NifAprovadorSubstituicoes varchar(20) NULL
);
GO
CREATE TABLE Avaliacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Origem varchar(20) NULL,
    AppItem int NULL,
    AnoLetivo int NULL,
    Tipo varchar(10) NULL,
    Aluno varchar(20) NULL,
    Momento varchar(20) NULL,
    Disciplina nvarchar(400) NULL,
    Actividade varchar(20) NULL,
    NotaValor varchar(20) NULL,
    NotaPositiva bit NULL
);
GO
CREATE TABLE ModelPersistence (
    Chave varchar(200) NOT NULL PRIMARY KEY,
    Modelo nvarchar(max) NULL
);
GO
-- School cards: pupils' photos, MyBrivoza request logs and authorisations, TML requisitions and authorisations, the permanent log.
CREATE TABLE FotoAluno (
    FK_Aluno int NOT NULL PRIMARY KEY,
    Foto varbinary(max) NULL
);
GO
CREATE TABLE MyBrivozaResultLog (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPedido varchar(50) NULL,
    NIF varchar(20) NULL,
    AnoLetivo int NOT NULL,
    IdEntidade int NOT NULL,
    TipoEntidade int NOT NULL,
    Data datetime NOT NULL,
    TipoPedido int NOT NULL,
    TipoPedidoBrivoza int NOT NULL,
    Bicas bit NULL,
    Buscas bit NULL,
    MyBrivozaID varchar(50) NULL,
    IdPedidoBrivoza int NOT NULL,
    EstadoPedido int NOT NULL,
    EstadoPedidoDescricao nvarchar(1000) NULL,
    EstadoCriacaoCartao int NOT NULL,
    EstadoCriacaoCartaoErro int NULL,
    EstadoCriacaoCartaoErroDescricao nvarchar(1000) NULL,
    DataEstadoCartao datetime NULL,
    ErroInovar nvarchar(1000) NULL,
    ResultadoSige nvarchar(1000) NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL
);
GO
CREATE TABLE MyBrivozaAutorizacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdAluno int NOT NULL,
    AnoLetivo int NOT NULL,
    Bicas bit NOT NULL,
    Buscas bit NOT NULL,
    AceitaTermosCondicoes bit NOT NULL,
    AceitaResponsabilidade bit NOT NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL,
    DeletedBy varchar(255) NULL,
    DeletedOn datetime NULL
);
GO
CREATE TABLE TMLRequisicao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    Data datetime NOT NULL,
    IdAluno int NOT NULL,
    EnvioJson nvarchar(max) NULL,
    RespostaJson nvarchar(max) NULL,
    Erro bit NOT NULL,
    ErroDescricao nvarchar(max) NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL
);
GO
CREATE TABLE TMLAutorizacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    IdAluno int NOT NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL,
    DeletedBy varchar(255) NULL,
    DeletedOn datetime NULL
);
GO
CREATE TABLE LogPermanente (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    Utilizador varchar(255) NULL,
    Texto nvarchar(max) NULL,
    Origem varchar(100) NULL
);
GO
CREATE TABLE H_ManchaHoraria (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    IdHorario varchar(50) NULL,
    IdEscola varchar(20) NULL,
    GrupoRecrutamento varchar(10) NULL,
    GrupoNecessidade varchar(50) NULL,
    Estado varchar(2) NULL,
    AppItem int NOT NULL,
    IdDia varchar(2) NULL,
    TipoEvento varchar(2) NULL,
    HoraInicio varchar(10) NULL,
    HoraFim varchar(10) NULL,
    Local nvarchar(100) NULL,
    FK_Disciplina int NOT NULL,
    IdDisciplina varchar(20) NULL,
    FK_Turma int NOT NULL,
    IdTurma varchar(20) NULL,
    IdRegime varchar(2) NULL,
    Turno int NOT NULL,
    FK_Professor int NOT NULL,
    FK_ProfessorTitular int NULL,
    FK_ProfessorActividadeNaoLectiva int NULL,
    FK_GrupoOpcaoDisciplinar int NULL,
    DocenteAtribuido bit NOT NULL,
    DocenteId varchar(20) NULL,
    DocenteAtivo varchar(2) NULL,
    DocenteTipo varchar(2) NULL,
    DocenteSubIdMotivo varchar(5) NULL,
    DocenteDataAtribuicao varchar(10) NULL,
    DocenteDataInicio varchar(10) NULL,
    DocenteDataFim varchar(10) NULL,
    EventoDocenteInicio varchar(10) NULL,
    EventoDocenteFim varchar(10) NULL,
    HoraExtraDataAprovacao varchar(10) NULL,
    HoraExtraIdAprovador varchar(20) NULL,
    HoraExtraNomeAprovador nvarchar(200) NULL,
    HoraExtraHorarioInicial varchar(2) NULL,
    HoraExtraPrimeiraHora varchar(2) NULL,
    Periodicidade varchar(30) NULL,
    Ocorrencias varchar(max) NULL,
    IdExportacao int NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL,
    ModifiedOn datetime NULL,
    ModifiedBy nvarchar(250) NULL
);
GO
CREATE TABLE H_ManchaHoraria_Log (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdHorario varchar(50) NULL,
    AnoLetivo int NOT NULL,
    IdEscola varchar(20) NULL,
    GrupoRecrutamento varchar(10) NULL,
    AppItem int NULL,
    FK_Turma int NULL,
    FK_Disciplina int NULL,
    FK_Professor int NULL,
    FK_ProfessorActividadeNaoLectiva int NULL,
    Operacao varchar(50) NULL,
    Mensagem nvarchar(max) NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL
);
GO
CREATE TABLE H_ManchaHoraria_Envio (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    IdHorario varchar(50) NULL,
    Semana datetime NOT NULL,
    Aceite bit NOT NULL,
    IdExportacao int NOT NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL
);
GO
CREATE TABLE H_ManchaHoraria_Estado (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    DataGeracao datetime NOT NULL,
    TotalHorarios int NOT NULL,
    TotalAlterados int NOT NULL,
    TotalNovos int NOT NULL,
    TotalApagados int NOT NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL,
    ModifiedOn datetime NULL,
    ModifiedBy nvarchar(250) NULL
);
GO
CREATE TABLE AGSE_Exportacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    AnoLetivo int NOT NULL,
    CodAgrupamento varchar(20) NULL,
    SwName varchar(100) NULL,
    SwVersion varchar(50) NULL,
    Tipo int NOT NULL,
    Ip varchar(50) NULL,
    Utilizador nvarchar(200) NULL,
    Sucesso bit NOT NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL
);
GO
CREATE TABLE AGSE_ExportacaoLog (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdExportacao int NOT NULL,
    Erros nvarchar(max) NULL,
    Json nvarchar(max) NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL
);
GO
CREATE TABLE C_GrupoRecrutamentoDisciplina (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdDisciplina int NOT NULL,
    IdNivel int NOT NULL,
    GrupoRecrutamento varchar(10) NULL,
    IdTurma int NULL,
    AppItem int NULL,
    AnoLetivo int NULL,
    CreatedOn datetime NULL,
    CreatedBy nvarchar(250) NULL,
    ModifiedOn datetime NULL,
    ModifiedBy nvarchar(250) NULL
);
GO
CREATE TABLE D_MotivosSumarioNaoNumerado (
    Pk_MotivosSumarioNaoNumerado int NOT NULL PRIMARY KEY,
    Descricao nvarchar(200) NULL,
    EstadoNacionalAula varchar(5) NULL
);
GO
CREATE TABLE D_NivelEnsino (
    PK_NivelEnsino int NOT NULL PRIMARY KEY,
    Designacao nvarchar(100) NULL
);
GO
-- IGEFE RCA export
ALTER TABLE Escola ADD Email varchar(200) NULL;
GO
ALTER TABLE Escola ADD FK_Dre int NULL;
GO
ALTER TABLE Escola ADD EscolaE360 bit NULL;
GO
ALTER TABLE Escola ADD Privada bit NULL;
GO
ALTER TABLE Escola ADD IGEFE_ExportacaoAutomatica bit NULL;
GO
ALTER TABLE Escola ADD Fk_TipoContratoME int NULL;
GO
ALTER TABLE D_AnoLectivo ADD Fk_Escola int NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_IGEFE varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD N_BENEF varchar(20) NULL;
GO
ALTER TABLE I_IdentAluno ADD AnonimizarIgefe bit NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_PaisEmissorDoc int NULL;
GO
CREATE TABLE M_ParametroMega (
    IdLinhaMatricula int NOT NULL,
    App int NOT NULL,
    Parametro varchar(100) NULL
);
GO
-- AGSE year generation: the school calendar (holidays, evaluation organisations and their periods).
CREATE TABLE D_Feriado (
    PK_Feriado int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLectivo int NOT NULL,
    Dia datetime NOT NULL
);
GO
CREATE TABLE Organizacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    Tipo int NOT NULL
);
GO
CREATE TABLE OrganizacaoPeriodo (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdOrganizacao int NOT NULL,
    DesignacaoCurta varchar(20) NULL,
    Intercalar bit NOT NULL,
    IdOrganizacaoPeriodoBase int NULL,
    PeriodoClassico int NOT NULL,
    Inicio datetime NULL,
    Fim datetime NULL
);
GO
CREATE TABLE Consentimento (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdEE int NOT NULL,
    App int NOT NULL,
    CodigoConsentimento varchar(50) NULL
);
GO
CREATE TABLE Preferencia (
    Chave varchar(200) NOT NULL PRIMARY KEY,
    Valor nvarchar(max) NULL
);
GO
CREATE TABLE D_Utilizador (
    PK_Utilizador int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    Email varchar(200) NULL,
    Supervisor bit NULL
);
GO
CREATE TABLE TipoIdentificacao (
    PKTipoIdent int NOT NULL PRIMARY KEY,
    TipoIdent nvarchar(100) NULL
);
GO
CREATE TABLE OrganizacaoPeriodoInterrupcao (
    IdOrganizacaoPeriodo int NOT NULL,
    Dia datetime NOT NULL
);
GO
-- IGEFE menu: the parents' details the corrections write; the school of each school of the group
ALTER TABLE D_EscolasAgrupamento ADD FK_Escola int NULL;
GO
ALTER TABLE I_IdentAluno ADD Pai nvarchar(200) NULL;
GO
ALTER TABLE I_IdentAluno ADD Mae nvarchar(200) NULL;
GO
ALTER TABLE I_IdentAluno ADD NFiscalPAI varchar(20) NULL;
GO
ALTER TABLE I_IdentAluno ADD NFiscalMAE varchar(20) NULL;
GO
ALTER TABLE I_IdentAluno ADD NissPai varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD NissMae varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD SnsPai varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD SnsMae varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_PaisEmissorDoc_Pai int NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_PaisEmissorDoc_Mae int NULL;
GO
ALTER TABLE I_IdentAluno ADD DataNascimento_Pai datetime NULL;
GO
ALTER TABLE I_IdentAluno ADD DataNascimento_Mae datetime NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_Nacionalidade_Pai int NULL;
GO
ALTER TABLE I_IdentAluno ADD ID_Nacionalidade_Mae int NULL;
GO
ALTER TABLE I_IdentAluno ADD IdTipoDocPai int NULL;
GO
ALTER TABLE I_IdentAluno ADD IdTipoDocMae int NULL;
GO
ALTER TABLE I_IdentAluno ADD DocIdent_Pai varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD DocIdent_Mae varchar(50) NULL;
GO
ALTER TABLE I_IdentAluno ADD MoradaPai nvarchar(400) NULL;
GO
ALTER TABLE I_IdentAluno ADD MoradaMae nvarchar(400) NULL;
GO
ALTER TABLE I_IdentAluno ADD CP4Pai varchar(4) NULL;
GO
ALTER TABLE I_IdentAluno ADD CP3Pai varchar(3) NULL;
GO
ALTER TABLE I_IdentAluno ADD CPLocalidadePai nvarchar(100) NULL;
GO
ALTER TABLE I_IdentAluno ADD CP4Mae varchar(4) NULL;
GO
ALTER TABLE I_IdentAluno ADD CP3Mae varchar(3) NULL;
GO
ALTER TABLE I_IdentAluno ADD CPLocalidadeMae nvarchar(100) NULL;
GO
CREATE TABLE LogIdentificacao (
    PK_LogIdentificacao int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    FK_Utilizador int NULL,
    IP varchar(50) NULL,
    FK_Aluno int NOT NULL,
    Campo varchar(100) NOT NULL,
    ValorAntigo nvarchar(max) NULL,
    ValorNovo nvarchar(max) NULL
);
GO
