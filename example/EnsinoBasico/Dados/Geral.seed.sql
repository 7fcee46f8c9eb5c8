INSERT INTO Nacionalidade_MISI (PK_NacionalidadeMISI, Nacionalidade, Sigla) VALUES (620, 'Portuguesa', 'PT');
INSERT INTO Nacionalidade_MISI (PK_NacionalidadeMISI, Nacionalidade, Sigla) VALUES (76, 'Brasileira', 'BR');
INSERT INTO T_CODIGOS_POSTAIS (ID, Codigo, CP3, Localidade) VALUES (1, '4700', '123', 'Braga');
INSERT INTO TipoAbonoFamilia (PK_TipoAbonoFamilia, Descricao) VALUES (1, 'Segurança Social');
INSERT INTO FormacaoAcademica_MISI (PK_FormacaoAcademicaMISI, FormacaoAcademica) VALUES (3, 'Licenciatura');
INSERT INTO ClasseProfissao_MISI (PK_ClasseProfissaoMISI, CodClasseProf, Classe_Profissao) VALUES (2, 2, 'Especialistas das atividades intelectuais e científicas');
INSERT INTO Profissao_MISI (PK_ProfissaoMISI, Profissao, Classe_id) VALUES (11, 'Professora', 2);
INSERT INTO SituacaoEmprego_MISI (PK_SituacaoEmpregoMISI, SituacaoEmp, CodSitEmp) VALUES (1, 'Empregado por conta de outrem', 1);
INSERT INTO Parentesco_MISI (ID, Parentesco) VALUES (2, 'Mãe');
